using System;
using System.Collections.Generic;
using Eto.Drawing;

namespace GaltaLio
{
    /// <summary>
    /// Applies one brush stroke to the texture coordinates of every storage, using the current
    /// mode, strength and hardness; all coordinates are read and written in place as interleaved
    /// x,y floats.
    /// </summary>
    internal class UvWarpController
    {
        /// <summary>
        /// Per-step scale for grow and shrink: at strength 100 and full weight a point moves 5% of
        /// its distance from the center.
        /// </summary>
        const float c_area_factor = 0.05f;
        /// <summary>
        /// Rotation in radians per step at strength 100 and full weight, about 2.3 degrees.
        /// </summary>
        const float c_swirl_factor = 0.04f;
        /// <summary>
        /// Fraction of the cursor movement passed to points: at strength 50 a point under full
        /// weight moves 0.5 * 0.6 = 30% of the cursor delta.
        /// </summary>
        const float c_moving_factor = 0.6f;

        /// <summary>
        /// Must match the dialog's drop-down order, which maps its index to Mode - 1.
        /// </summary>
        public WarpMode Mode { get; set; } = WarpMode.Smooth;

        /// <summary>
        /// PointF.Empty marks "no stroke started yet"; the first move call only records the cursor
        /// here.
        /// </summary>
        public PointF DirectionStart { get; set; } = PointF.Empty;
        /// <summary>
        /// Percentage of the radius inside which the full weight applies, 1 to 100 from the dialog.
        /// </summary>
        public double Hardness { get; set; } = 50.0;
        /// <summary>
        /// Percentage, 1 to 100 from the dialog; scales every mode's displacement.
        /// </summary>
        public double Strength { get; set; } = 50.0;
        /// <summary>
        /// Boundaries of the cache are fixed (connected) or movable
        /// </summary>
        public bool FixBoundaries { get; set; } = true;
        /// <summary>
        /// The enum values start at 1 so the dialog can use (int)Mode - 1 as the drop-down index.
        /// </summary>
        public UvCommandContainer Command;

        internal enum WarpMode { MovePixels=1, GrowArea, ShrinkArea,  SwirlClock,SwirlCounterClock,Smooth}
        
        // This is the entry point for the UV warping. The warping is done on all parts.
        public void PerformWarping(List<UvUtils.MeshStorage> uvstorages, Eto.Drawing.PointF circleCenter, double circleRadius)
        {
            // An unknown mode changes nothing.
            switch (Mode)
            {
                case WarpMode.MovePixels: PerformMovePixelsWarping(uvstorages, circleCenter, circleRadius);
                    break;
                case WarpMode.GrowArea: PerformAreaWarping(uvstorages, circleCenter,circleRadius, false);
                    break;
                case WarpMode.ShrinkArea: PerformAreaWarping(uvstorages, circleCenter, circleRadius, true);
                    break;
                case WarpMode.SwirlClock: PerformSwril(uvstorages, circleCenter, circleRadius, true);
                    break;
                case WarpMode.SwirlCounterClock: PerformSwril(uvstorages, circleCenter, circleRadius, false);
                    break;
                case WarpMode.Smooth: PerformSmooth(uvstorages, circleCenter, circleRadius);
                    break;
                default:
                    return;
            }
        }
       
     
        /// <summary>
        /// Moves the affected coordinates in the direction of the cursor movement, weighted by their distance to the circle center. 
        /// </summary>
        /// <param name="uvstorages">The storages holding the coordinates.</param>
        /// <param name="center">The circle center in 2d.</param>
        /// <param name="radius">The circle radius.</param>
        private void PerformMovePixelsWarping(List<UvUtils.MeshStorage> uvstorages, Eto.Drawing.PointF center, double radius)
        {
            // A stroke needs two cursor positions to give a direction, so the first call only
            // stores the start.
            if (DirectionStart == PointF.Empty)
            {
                DirectionStart = center;
                return;
            }
            // The direction is the cursor movement since the last call, not since the stroke
            // began.
            PointF dirRaw = (center - DirectionStart) ;
            if (dirRaw.Length == 0)
                return;
            PointF dir = dirRaw * (float)Strength * 0.01f * c_moving_factor;

            double hardnessRadius = radius * Hardness * 0.01;
            foreach (UvUtils.MeshStorage uvstorage in uvstorages)
            {
                for (int vert = 0; vert < uvstorage.Uvs.VertexCount; vert++)
                {
                    float x = uvstorage.Uvs.Uvs[vert * 2];
                    float y = uvstorage.Uvs.Uvs[vert * 2 + 1];
                    PointF coord = new PointF(x, y);

                    // Get the distance between cursor and coordinate. 
                    float len = center.Distance(coord);
                    // Points on or outside the brush circle are left untouched and not recorded as
                    // warped.
                    if (len >= radius)
                    {
                        continue;
                    }
                    // Boundary points inside the brush are still recorded as warped, even though
                    // they are not moved.
                    uvstorage.WarpedVerts.Add(vert);

                    if(FixBoundaries)
                        if(uvstorage.EdgeCache[vert])
                            continue;

                    // Weight is 1 up to the hardness radius and falls linearly outside it; e.g.
                    // radius 10, hardness 50: a point at distance 8 gives 1 - (8 - 5)/10 = 0.7.
                    double ratio = len - hardnessRadius;
                    float weight = Math.Min(1f, (float)(1.0 - ratio/radius));

                    uvstorage.Uvs.Uvs[vert * 2] = x + dir.X * weight;
                    uvstorage.Uvs.Uvs[vert * 2 + 1] = y + dir.Y * weight;
                }
            }
            // Advances the start so the next call moves points only by the new cursor delta.
            DirectionStart = center;
        }
        /// <summary>
        /// Get the new position of a texture coordinate depending on the parameter shrink it grows or shrinks the affected area.
        /// </summary>
        /// <param name="uvstorages">The storages holding the coordinates.</param>
        /// <param name="center">The circle center in 2d.</param>
        /// <param name="radius">The circle radius.</param>
        /// <param name="shrink">if set to <c>true</c> the texture will shrink.</param>
        private void PerformAreaWarping(List<UvUtils.MeshStorage> uvstorages, Eto.Drawing.PointF center, double radius, bool shrink)
        {
            // The hardness radius sets where the weight begins to fall; see the weight example in
            // the move warping.
            double hardnessRadius = radius * Hardness * 0.01;
            foreach (UvUtils.MeshStorage uvstorage in uvstorages)
            {
                for (int vert = 0; vert < uvstorage.Uvs.VertexCount; vert++)
                {
                    float x = uvstorage.Uvs.Uvs[vert * 2];
                    float y = uvstorage.Uvs.Uvs[vert * 2 + 1];
                    PointF coord = new PointF(x, y);

                    // Get the distance between cursor and coordinate. 
                    float len = center.Distance(new PointF(x, y));
                    if (len >= radius)
                    {
                        continue;
                    }
                    // Recorded before the boundary check, so fixed boundary points count as warped
                    // too.
                    uvstorage.WarpedVerts.Add(vert);
                    if (FixBoundaries)
                        if (uvstorage.EdgeCache[vert])
                            continue;

                    // Create the direction depending on growing or shrinking
                    PointF dir = shrink ? (center - coord) : (coord - center);
                    // A point exactly at the center has no direction and stays put.
                    if (dir.Length == 0)
                        continue;
                    // Scale by strength.
                    dir *= (float)(Strength * 0.01 * c_area_factor);

                    // Same falloff as moving: full weight inside the hardness radius, linear
                    // decline to the rim.
                    double ratio = len - hardnessRadius;
                    float weight = Math.Min(1.0f, (float)(1.0 - ratio/radius));

                    uvstorage.Uvs.Uvs[vert * 2] = x + dir.X * weight;
                    uvstorage.Uvs.Uvs[vert * 2 + 1] = y + dir.Y * weight;
                }
            }
        }
        /// <summary>
        /// Get the new position of a texture coordinate depending on the parameter clockwise it swirls clockwise or counter clockwise.
        /// </summary>
        /// <param name="uvstorages">The storages holding the coordinates.</param>
        /// <param name="center">The circle center in 2d.</param>
        /// <param name="radius">The circle radius.</param>
        /// <param name="clockwise">if set to <c>true</c> the texture will be rotated clockwise.</param>
        private void PerformSwril(List<UvUtils.MeshStorage> uvstorages, Eto.Drawing.PointF center, double radius, bool clockwise)
        {
            double hardnessRadius = radius * Hardness * 0.01;
            foreach (UvUtils.MeshStorage uvstorage in uvstorages)
            {
                for (int vert = 0; vert < uvstorage.Uvs.VertexCount; vert++)
                {
                    float x = uvstorage.Uvs.Uvs[vert * 2];
                    float y = uvstorage.Uvs.Uvs[vert * 2 + 1];
                    PointF coord = new PointF(x, y);
                    // Get the distance between cursor and coordinate.

                    float len = center.Distance(new PointF(x, y));
                    if (len >= radius)
                        continue;

                    uvstorage.WarpedVerts.Add(vert);

                    if (FixBoundaries)
                        if (uvstorage.EdgeCache[vert])
                            continue;

                    // Weight is 1 inside the hardness radius and falls off toward the rim, so the
                    // center twists more than the edge.
                    double ratio = len - hardnessRadius;
                    float weight = Math.Min(1.0f, (float)(1.0 - ratio / radius));

                    // At strength 50 and full weight the angle is 0.04 * 0.5 = 0.02 radians.
                    double angle = c_swirl_factor * Strength * 0.01 * weight;
                    if (clockwise)
                        angle *= -1.0f;

                    // Rotates around the brush center rather than the origin by shifting, rotating
                    // and shifting back.
                    coord -= center;
                    PointF p = new PointF((float)Math.Cos(angle) * coord.X - (float)Math.Sin(angle) * coord.Y,
                                               (float)Math.Sin(angle) * coord.X + (float)Math.Cos(angle) * coord.Y);
                    p += center;

                    uvstorage.Uvs.Uvs[vert * 2] = p.X;
                    uvstorage.Uvs.Uvs[vert * 2 + 1] = p.Y;
                }
            }
        }
        /// <summary>
        /// Moves each point under the brush toward the average of its mesh neighbours; needs
        /// OriginalMesh vertex indices to match the UV vertex indices.
        /// </summary>
        private void PerformSmooth(List<UvUtils.MeshStorage> uvstorages, Eto.Drawing.PointF center, double radius)
        {
            double hardnessRadius = radius * Hardness * 0.01;
            foreach (UvUtils.MeshStorage uvstorage in uvstorages)
            {
                Rhino.Geometry.Mesh mesh = uvstorage.OriginalMesh;
                // Neighbours are averaged from this snapshot, so points already smoothed in this
                // pass do not affect later ones.
                List<float> uvsCopy = new List<float>(uvstorage.Uvs.Uvs);
                for (int index = 0; index < uvstorage.Uvs.VertexCount; index++)
                {
                    float x = uvstorage.Uvs.Uvs[index * 2];
                    float y = uvstorage.Uvs.Uvs[index * 2 + 1];
                    float len = center.Distance(new PointF(x, y));
                    if (len >= radius)
                        continue;

                    // Unlike the other modes, boundary points are recorded here, while moved
                    // points are recorded only if they stay inside the circle.
                    if (FixBoundaries && uvstorage.EdgeCache[index])
                    {
                        uvstorage.WarpedVerts.Add(index);
                        continue;
                    }
                    // Get all the connected vertices of the current vertex.
                    int[] cj = mesh.Vertices.GetConnectedVertices(index);
                    // A vertex with no connected vertices would divide by zero and set its
                    // coordinates to NaN.
                    int numVertices = cj.Length;
                    float xSmooth = 0;
                    float ySmooth = 0;

                    // Calculate the average value for each coordinate.
                    foreach (int i in cj)
                    {
                        xSmooth += uvsCopy[i * 2];
                        ySmooth += uvsCopy[i * 2 + 1];
                    }
                    xSmooth /= numVertices;
                    ySmooth /= numVertices;

                    double ratio = len - hardnessRadius;
                    float weight = Math.Min(1f, (float)(1.0 - ratio /  radius));
                 
                    // Strength is squared, so 50 gives 0.25 and 100 gives 1; at full weight and
                    // strength 100 the point jumps to the neighbour average.
                    float smoothAmount = weight * (float)Math.Pow((float)Strength*0.01f,2);
                    xSmooth = (x * (1 - smoothAmount) + smoothAmount * xSmooth);
                    ySmooth = (y * (1 - smoothAmount) + smoothAmount * ySmooth);

                    uvstorage.Uvs.Uvs[index * 2] = xSmooth;
                    uvstorage.Uvs.Uvs[index * 2 + 1] = ySmooth;

                    if (center.Distance(new PointF(xSmooth, ySmooth)) < radius)
                        uvstorage.WarpedVerts.Add(index);
                }
            }
        }
    }
}
