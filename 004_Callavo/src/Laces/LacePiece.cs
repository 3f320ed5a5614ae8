/*
 * Models one run of lace between a start and an end constraint, each paired with an inside or
 * outside position, along with the curves it follows and an ordered list of samples. UpdateShrinks
 * scales the first and last sample to the opening of an eyelet or tunnel relative to a
 * cross-section's bounding box. The length helpers turn sample locations into cumulative and
 * normalized arc lengths. GetOffsets combines those with intersection records and the end sides
 * into per-sample signs and crossing offsets. UpdateShrinks and GetOffsets both read m_samples, so
 * Samples must be filled first.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Callavo.Laces
{
    public class LacePiece
    {
        private LacesConstraint m_startConstraint;
        private LacesConstraint m_endConstraint;
        public LacesConstraint StartConstraint => m_startConstraint;
        public LacesConstraint EndConstraint => m_endConstraint;
        
        private LacesConstraint.EPosition m_startPosition = LacesConstraint.EPosition.Unset;
        private LacesConstraint.EPosition m_endPosition = LacesConstraint.EPosition.Unset;
        public LacesConstraint.EPosition StartPosition => m_startPosition;
        public LacesConstraint.EPosition EndPosition => m_endPosition;

        private List<Curve> m_curves = new List<Curve>(); // List of curves going through this piece, for logic we want to allow branching (in case of constraint being also "bent laces")
        
        /// <summary>
        /// Ordered from the start constraint to the end constraint: UpdateShrinks writes the start
        /// shrink into index 0 and the end shrink into the last index.
        /// </summary>
        private List<LacesSampleInfo> m_samples = new List<LacesSampleInfo>();
        
        private Plane m_startPlane = Plane.Unset; // Shrinked Start Plane
        private Plane m_endPlane = Plane.Unset;   // Shrinked End Plane
        public Plane StartPlane
        {
            get => m_startPlane;
            set => m_startPlane = value;
        }
        
        public Plane EndPlane
        {
            get => m_endPlane;
            set => m_endPlane = value;
        }

        /// <summary>
        /// Both components stay 1 until UpdateShrinks replaces them with ratios capped at 1.
        /// </summary>
        private Vector2d m_startShrink = new Vector2d(1,1);
        private Vector2d m_endShrink = new Vector2d(1,1);
        public Vector2d StartShrink => m_startShrink;
        public Vector2d EndShrink => m_endShrink;
        
        private double m_startFoldedAngle;
        private double m_endFoldedAngle;
        private double m_signNormal = 1;
        public double StartFoldedAngle 
        {
            get => m_startFoldedAngle;
            set => m_startFoldedAngle = value;
        }

        public double EndFoldedAngle 
        {
            get => m_endFoldedAngle;
            set => m_endFoldedAngle = value;
        }

        public List<Curve> Curves => m_curves;
        public List<LacesSampleInfo> Samples => m_samples;
        
        public double SignNormal
        {
            get => m_signNormal;
            set => m_signNormal = value;
        }
        
        /// <summary>
        /// Start and end must be non-null, since Item1 and Item2 are read directly. The curve
        /// references are copied into this piece's own list, so later changes to the caller's list
        /// do not reach it. Samples start empty.
        /// </summary>
        public LacePiece(Tuple<LacesConstraint, LacesConstraint.EPosition> start, Tuple<LacesConstraint, LacesConstraint.EPosition> end, List<Curve> curves)
        {
            m_startConstraint = start.Item1;
            m_endConstraint = end.Item1;
            m_startPosition = start.Item2;
            m_endPosition = end.Item2;
            m_curves.AddRange(curves);
        }

        /// <summary>
        /// Returns the running distance from the first sample to each sample. Example: locations
        /// (0,0,0), (3,0,0), (3,4,0) give [0, 3, 7]. No samples give an empty array.
        /// </summary>
        public double[] GetSamplesLengthParameters()
        {
            double[] length = new double[m_samples.Count];
            double acc = 0.0;
            for(int j=0; j<m_samples.Count; j++)
            {
                if (j > 0)
                {
                    acc += m_samples[j].Location.DistanceTo(m_samples[j-1].Location);
                }
                length[j] = acc;
            }

            return length;
        }
        
        /// <summary>
        /// Returns false only for a null section. Other constraint types leave their shrink
        /// untouched. An eyelet or tunnel end needs at least one sample, because index 0 or the
        /// last index is written.
        /// </summary>
        public bool UpdateShrinks(PolylineCurve section)
        {
            if (section == null)
                return false;
            
            var lengths = GetSamplesLengthParameters();
            var pieceBBox = section.GetBoundingBox(true);
            if (m_startConstraint is LacesEyelet)
            {
                var zFrameBb = (m_startConstraint as LacesEyelet).Curve2d.GetBoundingBox(true);
                double diag = Math.Min(zFrameBb.Diagonal.X, zFrameBb.Diagonal.Y);
                // Ratio of the eyelet's smaller 2D bounding-box side to the section's width and
                // height, capped at 1. Example: a radius-2 circle gives diag 4, and a section 10
                // wide and 8 tall gives (0.4, 0.5). A zero section side with a positive diag
                // divides to infinity and is capped to 1.
                double u = Math.Min(diag / pieceBBox.Diagonal.X, 1.0);
                double v = Math.Min(diag / pieceBBox.Diagonal.Y, 1.0);
                m_startShrink = new Vector2d(u, v);
                m_samples[0].Shrink = m_startShrink;
            }
            else if (m_startConstraint is LacesTunnel)
            {
                LacesTunnel tunnel = m_startConstraint as LacesTunnel;
                // A tunnel's opening is its diameter, compared with the section the same way as an
                // eyelet's.
                double diag = 2.0 * tunnel.Radius;
                double u = Math.Min(diag / pieceBBox.Diagonal.X, 1.0);
                double v = Math.Min(diag / pieceBBox.Diagonal.Y, 1.0);
                m_startShrink = new Vector2d(u, v);
                m_samples[0].Shrink = m_startShrink;
            }
            
            if (m_endConstraint is LacesEyelet)
            {
                BoundingBox zFrameBb = (m_endConstraint as LacesEyelet).Curve2d.GetBoundingBox(true);
                double diag = Math.Min(zFrameBb.Diagonal.X, zFrameBb.Diagonal.Y);
                double u = Math.Min(diag / pieceBBox.Diagonal.X, 1.0);
                double v = Math.Min(diag / pieceBBox.Diagonal.Y, 1.0);
                m_endShrink = new Vector2d(u, v);
                m_samples[m_samples.Count-1].Shrink = m_endShrink;
            }
            else if (m_endConstraint is LacesTunnel)
            {
                LacesTunnel tunnel = m_endConstraint as LacesTunnel;
                double diag = 2.0 * tunnel.Radius;
                double u = Math.Min(diag / pieceBBox.Diagonal.X, 1.0);
                double v = Math.Min(diag / pieceBBox.Diagonal.Y, 1.0);
                m_endShrink = new Vector2d(u, v);
                m_samples[m_samples.Count-1].Shrink = m_endShrink;
            }

            return true;
        }
        
        /// <summary>
        /// Like GetSamplesLengthParameters, but each length is divided by the total so parameters
        /// run from 0 to 1, turning [0, 3, 7] into [0, 3/7, 1]. With no samples both outputs are
        /// null, and a single sample yields [0].
        /// </summary>
        public void GetPointSamples(out Point3d[] pts, out double[] param_t) 
        {
            if (m_samples.Count == 0)
            {
                pts = null;
                param_t = null;
                return;
            }
            
            pts = new Point3d[m_samples.Count];
            param_t = new double[m_samples.Count];
            pts[0] = m_samples[0].Location;
            param_t[0] = 0;
            double acc = 0;
            for(int j=1; j<m_samples.Count; j++)
            {
                pts[j] = m_samples[j].Location;
                acc += pts[j].DistanceTo(pts[j-1]);
                param_t[j] = acc;
            }

            for (int j = 1; j < m_samples.Count; j++)
            {
                param_t[j] /= acc;
            }

        }
        
        /// <summary>
        /// With linearInterpolation the result is a straight blend, e.g. Interpolate(-1, 1, 0.25,
        /// true) = -0.5. Otherwise MathUtils.Hermite decides it, called with 0 in its second and
        /// fourth arguments.
        /// </summary>
        public static double Interpolate(double valStart, double valEnd, double t, bool linearInterpolation = false)
        {
            if (linearInterpolation)
            {
                return valStart + (valEnd - valStart) * t;
            }
            
            return MathUtils.Hermite(valStart, 0, valEnd, 0, t);
        }

        /// <summary>
        /// Fills, per sample, signOffset (the side derived from the end positions) and
        /// intersectionOffset (a bump centred where this piece crosses another). Samples must not
        /// be empty, because with none pts comes back null.
        /// </summary>
        public void GetOffsets(List<Tuple<LacePiece, LacePiece, Point3d>> piecesIntersections, out double[] signOffset, out double[] intersectionOffset)
        {
            signOffset = new double[m_samples.Count];
            intersectionOffset = new double[m_samples.Count];
            
            GetPointSamples(out Point3d[] pts, out var lengthSamples);
            
            var polyline  = new Polyline(pts);
            var length = polyline.Length;
            bool isStart = false;
            bool isEnd = false;
            Point3d foundIntersectionPoint = Point3d.Unset;
            // Item1 equal to this marks the piece as the first of a crossing pair, and Item2 marks
            // it as the second. When several entries match, the point of the last match is used.
            foreach(var pieceIntersection in piecesIntersections)
            {
                if (pieceIntersection.Item2 == this) {
                    isEnd = true;
                    foundIntersectionPoint = pieceIntersection.Item3;
                }
                if (pieceIntersection.Item1 == this) {
                    isStart = true;
                    foundIntersectionPoint = pieceIntersection.Item3;
                }
            }
            
            // Stays 0.5 when there is no crossing or the closest-point search fails.
            double percentageIntersection = 0.5;
            if (isEnd | isStart)
            {
                var pl = new PolylineCurve(pts);
                
                if (pl.ClosestPoint(foundIntersectionPoint, out double t))
                {
                    // Fraction of the piece length before the crossing. For example, a piece 10
                    // long whose closest point lies 3 along gives 0.3.
                    percentageIntersection = pl.GetLength(new Interval(pl.Domain.Min, t)) / pl.GetLength();
                }
            }

            // The start sign is -1 unless the start is Outside, and a tunnel start instead takes
            // the sign of its Offset, with 0 counting as +1. The end uses the opposite convention,
            // so Inside at both ends yields -1 and +1.
            double startSign = -1;
            if (StartPosition == LacesConstraint.EPosition.Outside) 
                startSign = 1;
            
            if (m_startConstraint is LacesTunnel)
            {
                startSign = (m_startConstraint as LacesTunnel).Offset >= 0 ? 1.0 : -1.0;
            }
                
            double endSign = 1;
            if (EndPosition == LacesConstraint.EPosition.Outside) 
                endSign = -1;
                
            if (m_endConstraint is LacesTunnel)
            {
                endSign = (m_endConstraint as LacesTunnel).Offset >= 0 ? 1.0 : -1.0;
            }

            for(int j = 0; j < intersectionOffset.Length; j++)
            {
                signOffset[j] = startSign;
                intersectionOffset[j] = 0;
            }
            
            if (isStart)
            {
                // A tent rising from 0 at the start to 0.5 at the crossing and back to 0 at the
                // end. With the crossing at 0.3, a sample at 0.15 gets 0.25, and one at 0.65 gets
                // 0.5*0.35/0.7 = 0.25.
                for(int j = 0; j < intersectionOffset.Length; j++)
                {
                    if (lengthSamples[j] > percentageIntersection)
                    {
                        intersectionOffset[j] = 0.5 * (1-lengthSamples[j]) / (1-percentageIntersection);
                    }
                    else
                    {
                        intersectionOffset[j] = 0.5 * lengthSamples[j] / (percentageIntersection);
                    }
                }
            }
            
            if (isEnd)
            {
                // The second piece of a pair gets the same tent negated, so the two pieces of a
                // crossing get opposite offsets. If both flags are set, this pass overwrites the
                // first.
                for(int j = 0; j < intersectionOffset.Length; j++)
                {
                    if (lengthSamples[j] > percentageIntersection)
                    {
                        intersectionOffset[j] = -0.5 * (1-lengthSamples[j]) / (1-percentageIntersection);
                    }
                    else
                    {
                        intersectionOffset[j] = -0.5 * lengthSamples[j] / (percentageIntersection);
                    }
                }
            }
            
            // When the ends lie on different sides, the sign is blended along the piece. The first
            // loop stores cumulative distances, and the second divides by the total to get t in
            // [0, 1] and interpolates in the default non-linear mode. Example: distances [0, 3, 7]
            // give t = 0, 3/7, 1.
            if(startSign != endSign)
            {
                double acc = 0;
                for(int j = 0; j < m_samples.Count-1; j++)
                {
                    signOffset[j] = acc;
                    double dist = m_samples[j].Location.DistanceTo(m_samples[j+1].Location) ;
                    acc += dist;
                }

                signOffset[m_samples.Count - 1] = acc;

                for (int j = 0; j < signOffset.Length; j++)
                {
                    double t = signOffset[j] / acc;
                    signOffset[j] = Interpolate(startSign, endSign, t);
                }
            }
            
        }
        
        
    }
}
