/*
 * Provides soft-edit grips for a mesh or for a SubD control net, with one grip per vertex of a
 * private mesh copy and each grip's list position equal to its vertex index. When grips move,
 * nearby unmoved vertices are pulled along by a falloff chosen by the static Mode. The pull is
 * scaled by the distance to the nearest moved grip, measured in space through an RTree or in edge
 * hops through a breadth-first search, depending on DistanceMode. OnDraw previews this deformation
 * for the selected grips with vertex colours, while NewGeometry builds the final mesh or SubD from
 * the grips' Moved flags. The static settings are shared by every container.
 */
using Callavo;
using Rhino;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GaltaLio;

public class SoftEditGrip : CustomGripObject
{
    /// <summary>
    /// Stays -1 unless set; the constructor stores the vertex index, so each grip maps back to the
    /// vertex it was created from.
    /// </summary>
    public int VertexIndex { get; set; } = -1;


    public SoftEditGrip(Point3f pt, int index)
    {
        OriginalLocation = pt;
        VertexIndex = index;
    }

    public override string ShortDescription(bool plural)
    {
        if (plural)
            return I18n.Tr("mesh points");
        return I18n.Tr("mesh point");
    }
}

public class DependantGrip
{
    /// <summary>
    /// MovingGrip is an index into m_grips for the moved grip whose influence reached this vertex,
    /// and DistanceFromMovingGrip is the number of edge hops from that grip.
    /// </summary>
    public int MovingGrip;
    public int DistanceFromMovingGrip;
}

public class SoftEditGripContainer : CustomObjectGrips
{
    /// <summary>
    /// These static settings are read on each draw and each geometry build, so a change affects
    /// every container on its next redraw.
    /// </summary>
    public static SoftEditMode Mode { get; set; } = SoftEditMode.Smooth;
    public static double Radius { get; set; } = 50;
    public static SoftEditColors ShowColors { get; set; } = SoftEditColors.Selection;
    public static SoftEditDistance DistanceMode { get; set; } = SoftEditDistance.Radius;

    /// <summary>
    /// The outer key is the owning object's id and the inner key is a vertex index, with the weight
    /// as the value; GetWeight consults it only while EnableVertexGroups is true.
    /// </summary>
    public static Dictionary<Guid, Dictionary<int, float>> WeightMap { get; set; } = new();
    public static bool EnableVertexGroups { get; set; } = false;

    bool m_isSubd = false;
    Mesh m_mesh;
    bool m_isGenerating = false;
    RTree m_searchTree = new RTree();
    const int ColoredGripSize = 5;
    Color m_previewColor = Color.Black;
    Color m_activeColor = Color.Yellow;
    List<SoftEditGrip> m_grips = new List<SoftEditGrip>();
    static Random m_random = new Random();


    public SoftEditGripContainer(Mesh mesh)
    {
        m_previewColor = ApplicationSettings.AppearanceSettings.FeedbackColor;
        m_activeColor = ApplicationSettings.AppearanceSettings.SelectedObjectColor;
        // The mesh is duplicated so that edits work on a private copy; grip i is built from vertex
        // i, and the later code relies on these indices matching.
        m_mesh = mesh.DuplicateMesh();
        for (int i = 0; i < m_mesh.Vertices.Count; i++)
        {
            var grip = new SoftEditGrip(m_mesh.Vertices[i], i);
            m_grips.Add(grip);
            this.AddGrip(grip);
        }
    }

    public SoftEditGripContainer(SubD mesh)
    {
        m_previewColor = ApplicationSettings.AppearanceSettings.FeedbackColor;
        m_activeColor = ApplicationSettings.AppearanceSettings.SelectedObjectColor;
        // For a SubD the grips sit on the control-net mesh, and m_isSubd makes OnDraw and
        // NewGeometry rebuild a SubD from that mesh.
        m_mesh = Mesh.CreateFromSubDControlNet(mesh);
        m_isSubd = true;
        for (int i = 0; i < m_mesh.Vertices.Count; i++)
        {
            var grip = new SoftEditGrip(m_mesh.Vertices[i], i);
            m_grips.Add(grip);
            this.AddGrip(grip);
        }
    }

    private Point3f UpdatePoint(int closeId, int thisId, out Color blended, float weight, double dist = -1)
    {   // given a grip and another vertex, return a new one blended if within influence radius
        // A dist of -1 means no distance was given, so the Euclidean distance between the two
        // original positions is used; edge mode passes a hop count instead.
        if (dist == -1)
            dist = m_grips[closeId].OriginalLocation.DistanceTo(m_grips[thisId].OriginalLocation);
        // Example: with Radius 50 and dist 10, dampen is 0.8, so in Linear mode the vertex moves
        // 80% of the weighted offset; a dist equal to Radius gives 0.
        var dampen = 1 - (dist / Radius);
        var thisVertex = m_grips[thisId].OriginalLocation;
        blended = BlendColors(dampen);
        // The offset is the moved grip's displacement, scaled by the weight of the vertex being
        // updated rather than by the moved grip's own weight.
        var dirVec = (m_grips[closeId].CurrentLocation - m_grips[closeId].OriginalLocation) * weight;
        switch (Mode)
        {
            case SoftEditMode.Linear:
                thisVertex = thisVertex + dirVec * dampen;
                break;
            case SoftEditMode.Smooth:
                thisVertex = MathUtils.SmoothStep(thisVertex, thisVertex + dirVec, dampen);
                break;
            case SoftEditMode.Sphere:
                thisVertex = MathUtils.Slerp(thisVertex, thisVertex + dirVec, dampen);
                break;
            case SoftEditMode.Noise:
                // Noise scales the offset by a random factor in [0, 1) from a Random shared by all
                // containers, and each call draws a new factor.
                thisVertex = thisVertex + dirVec * m_random.NextDouble() * dampen;
                break;
            case SoftEditMode.Constant:
                // Constant ignores dampen, so every vertex within reach receives the full weighted
                // offset.
                thisVertex = thisVertex + dirVec;
                break;
        }
        return new Point3f(Convert.ToSingle(thisVertex.X), Convert.ToSingle(thisVertex.Y), Convert.ToSingle(thisVertex.Z));
    }

    private Color BlendColors(double amount)
    {
        // Constant mode has no falloff to show, so Selection returns the flat preview colour and
        // Heatmap returns a fixed blue; None falls through to the blend.
        if (Mode == SoftEditMode.Constant)
        {
            if (ShowColors == SoftEditColors.Selection)
                return m_previewColor;
            else if (ShowColors == SoftEditColors.Heatmap)
                return System.Drawing.Color.Blue;
        }
        return ColorUtils.BlendColors(amount, ShowColors == SoftEditColors.Selection, false, m_previewColor, m_activeColor);
    }

    private Mesh GenerateNewMesh(bool includeColor, HashSet<Guid>? selectedSet)
    {
        if (DistanceMode == SoftEditDistance.Radius)
            return GenerateNewMeshRadiusMode(includeColor, selectedSet);
        return GenerateNewMeshEdgeMode(includeColor, selectedSet);
    }

    private Mesh GenerateNewMeshRadiusMode(bool includeColor, HashSet<Guid>? selectedSet)
    {
        var mesh = m_mesh.DuplicateMesh();
        m_searchTree.Clear();
        mesh.VertexColors.Clear();

        // Every vertex first gets a fully transparent preview colour, so the colour list matches
        // the vertex count before entries are overwritten by index.
        var col = Color.FromArgb(0, m_previewColor);
        for (int i = 0; i < m_grips.Count; i++)
        {
            if (includeColor)
                mesh.VertexColors.Add(col);
            var isMoved = selectedSet?.Contains(m_grips[i].Id) ?? m_grips[i].Moved;
            var weight = GetWeight(i);
            if (isMoved)   // for moved grip update coords
            {
                // A moved vertex lies between its original and current location according to its
                // weight: with weight 0.5, an original of (0,0,0) and a current of (10,0,0) give
                // (5,0,0).
                var vtx = m_grips[i].CurrentLocation * weight + (m_grips[i].OriginalLocation * (1f - weight));
                mesh.Vertices[i] = new Point3f(Convert.ToSingle(vtx.X), Convert.ToSingle(vtx.Y), Convert.ToSingle(vtx.Z));
                // The RTree stores the moved grip's original position together with its index, so
                // the search below measures distances from where the grip started.
                m_searchTree.Insert(m_mesh.Vertices[i], i);
                if (includeColor && ShowColors == SoftEditColors.Selection)
                    mesh.VertexColors[i] = m_activeColor;   // full color since this grip is moved
            }
        }
        for (int i = 0; i < m_grips.Count; i++)
        {   // for each unmoved grip
            // The second pass keeps the nearest moved grip within Radius, measured between
            // original positions; a vertex with no such grip keeps its original place and its
            // transparent colour.
            if (!m_grips[i].Moved)
            {
                int closestIdx = -1;
                double dist = double.MaxValue;
                // find the closest moved grip by searching through Rtree within influence radius
                m_searchTree.Search(new Sphere(m_mesh.Vertices[i], Radius), (s, e) =>
                {
                    var curDist = m_grips[e.Id].OriginalLocation.DistanceTo(m_grips[i].OriginalLocation);
                    if (curDist < dist)
                    {
                        closestIdx = e.Id;
                        dist = curDist;
                    }
                });
                if (closestIdx != -1)
                {   // we can blend
                    var weight = GetWeight(i);
                    mesh.Vertices[i] = UpdatePoint(closestIdx, i, out var blended, weight);
                    if (includeColor)
                        mesh.VertexColors[i] = blended;
                }
            }
        }
        return mesh;
    }

    private Mesh GenerateNewMeshEdgeMode(bool includeColor, HashSet<Guid>? selectedSet)
    {
        var mesh = m_mesh.DuplicateMesh();
        var movingGrips = new HashSet<int>();
        mesh.VertexColors.Clear();

        var col = Color.FromArgb(0, m_previewColor);
        for (int i = 0; i < m_grips.Count; i++)
        {
            if (includeColor)
                mesh.VertexColors.Add(col);
            var isMoved = selectedSet?.Contains(m_grips[i].Id) ?? m_grips[i].Moved;
            var weight = GetWeight(i);
            if (isMoved)   // for moved grip update coords
            {
                var vtx = m_grips[i].CurrentLocation * weight + (m_grips[i].OriginalLocation * (1f - weight));
                mesh.Vertices[i] = new Point3f(Convert.ToSingle(vtx.X), Convert.ToSingle(vtx.Y), Convert.ToSingle(vtx.Z));
                movingGrips.Add(i);
                if (includeColor && ShowColors == SoftEditColors.Selection)
                    mesh.VertexColors[i] = m_activeColor;   // full color since this grip is moved
            }
        }
        // Each vertex reached within Radius hops takes the moving grip that reached it first, and
        // its hop count stands in for the distance passed to UpdatePoint.
        var vertsGrips = GetVertsGripsMap(movingGrips);
        foreach (var pair in vertsGrips)
        {
            var dGrip = pair.Value;
            var key = pair.Key;

            var weight = GetWeight(key);
            mesh.Vertices[key] = UpdatePoint(dGrip.MovingGrip, key, out var blended, weight, dGrip.DistanceFromMovingGrip);
            if (includeColor)
                mesh.VertexColors[key] = blended;
        }
        return mesh;
    }

    private Dictionary<int, DependantGrip> GetVertsGripsMap(HashSet<int> movingGrips)
    {
        var result = new Dictionary<int, DependantGrip>();
        var toVisit = new Queue<int>();
        // Moving grips start out as visited, so they act as the sources of the search and never
        // get an entry in the result.
        var visited = new HashSet<int>(movingGrips);

        foreach (int i in movingGrips)
            toVisit.Enqueue(i);

        while (toVisit.Count > 0)
        {
            int dist = 0;
            var idx = toVisit.Dequeue();
            // the distance we need to store in the hashset is the dist moving grip -> idx
            var movingGrip = idx;
            // A source has no entry and starts at distance 0, while any other vertex passes on the
            // moving grip and the hop count it was reached with.
            if (result.TryGetValue(idx, out var val))
            {
                dist = val.DistanceFromMovingGrip;
                movingGrip = val.MovingGrip;
            }

            dist++; // increment distance to distance of next neighbour

            // With Radius 2, a moving grip's neighbours get 1 and the next ring gets 2; a vertex
            // dequeued at 2 becomes 3 and stops, so rings further out stay untouched.
            if (dist > Radius)
                continue;

            var nearby = m_mesh.Vertices.GetConnectedVertices(idx);
            foreach (var near in nearby)
            {
                if (!visited.Contains(near))
                {
                    toVisit.Enqueue(near);
                    visited.Add(near);
                    result[near] = new DependantGrip() { MovingGrip = movingGrip, DistanceFromMovingGrip = dist };
                }
            }
        }
        return result;
    }

    private HashSet<Guid> GetSelectedGrips()
    {
        var result = new HashSet<Guid>();
        foreach (var grip in m_grips)
        {
            // Both selection helpers use this same test; GetSelectIndices returns list positions,
            // which equal vertex indices, while this one returns grip ids for the preview.
            if (grip.IsSelected(true) > 0)
                result.Add(grip.Id);
        }
        return result;
    }

    public List<int> GetSelectIndices()
    {
        var idxs = new List<int>();
        for (int i = 0; i < m_grips.Count; ++i)
        {
            var grip = m_grips[i];
            if (grip.IsSelected(true) > 0)
                idxs.Add(i);
        }
        return idxs;
    }

    protected override void OnDraw(GripsDrawEventArgs args)
    {
        // Drawing is skipped while NewGeometry is generating, since both paths go through
        // GenerateNewMesh and the m_searchTree it clears and refills.
        if (m_isGenerating)
            return;

        if (EnableVertexGroups)
        {
            const int size = ColoredGripSize;   // note we draw point with this size (instead of grip.DrawSize)
            for (int i = 0; i < m_grips.Count; i++)
            {
                float weight = GetWeight(i);
                // With vertex groups on, each grip is drawn as a fixed-size point coloured between
                // red and green by its weight, at the same weighted position the mesh uses.
                var color = ColorUtils.BlendColors(weight, true, false, System.Drawing.Color.Red, System.Drawing.Color.Green);
                var pt = m_grips[i].CurrentLocation * weight + (m_grips[i].OriginalLocation * (1f - weight));
                    args.Display.DrawPoint(pt, Rhino.Display.PointStyle.RoundActivePoint, size, color);
            }
        }
        else
        {
            base.OnDraw(args);
        }

        var selected = GetSelectedGrips();
        if (selected.Count != 0)
        {   // at least 1 grip moved
            // The preview treats the selected grips as the moved ones, so it shows the falloff
            // around the current selection along with colours.
            var mesh = GenerateNewMesh(true, selected);
            if (ShowColors != SoftEditColors.None)
                args.Display.DrawMeshFalseColors(mesh);
            args.Display.DrawMeshWires(mesh, m_previewColor);
            // Besides the control-net wires, a moved SubD also draws the mesh of a SubD rebuilt
            // from the deformed net, using the same options as NewGeometry at density 2.
            if (m_isSubd && GripsMoved)
            {   // redraw additional wires on subd so that it smoothed out mesh is correctly drawn.
                var opt = new SubDCreationOptions() { InterpolateMeshVertices = false, InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge };
                var newsub = SubD.CreateFromMesh(mesh, opt);
                var submesh = Mesh.CreateFromSubD(newsub, 2);
                args.Display.DrawMeshWires(submesh, m_previewColor);
            }
        }
        else if (m_isSubd)
        {   // when no ars are moved...
            // With no grip selected, a SubD still shows its control-net wires.
            args.Display.DrawMeshWires(m_mesh, m_previewColor);
        }
    }

    float GetWeight(int i)
    {
        float weight = 1;
        // The weight is 1 unless vertex groups are enabled and the map has an entry for this owner
        // and vertex, so by default moved grips take their full displacement.
        if (EnableVertexGroups && WeightMap.TryGetValue(OwnerObject.Id, out var subMap)
            && subMap.TryGetValue(i, out var repl))
            weight = repl;
        return weight;
    }

    protected override GeometryBase? NewGeometry()
    {
        Mesh? mesh = null;
        // mesh stays null when no grip has moved, and null is then returned.
        if (GripsMoved)
        {
            m_isGenerating = true;
            mesh = GenerateNewMesh(false, null);
            m_isGenerating = false;
            // A null selected set makes GenerateNewMesh rely on each grip's Moved flag; for a SubD
            // the result is rebuilt from the deformed control net and returned before any normals
            // are rebuilt.
            if (m_isSubd)
            {
                var opt = new SubDCreationOptions() { InterpolateMeshVertices = false, InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge };
                return SubD.CreateFromMesh(mesh, opt);
            }
        }
        // Normals are rebuilt only on the mesh path, because the vertex positions have changed.
        mesh?.RebuildNormals();
        return mesh;
    }
}
