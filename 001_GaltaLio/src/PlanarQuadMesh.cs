/*
 * Two commands turn closed planar curves into triangle meshes. PlanarTriMeshCmd keeps the
 * quad-mesh command's flow and only overrides GenerateMesh, which hands the boundary, holes,
 * guides and edge length to TriangulateMesh with the exterior-only guide flag set.
 * DebugPlanarTriMeshCmd is hidden and collects closed curves itself. It treats the first curve as
 * the exterior and the rest as holes, and meshes them at a fixed edge length of 2.0. It tries a
 * polyline-based triangulation first and falls back to TriangulateMesh when any curve does not
 * convert to a polyline.
 */
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;


using static Callavo.I18n;

namespace GaltaLio
{
    public class PlanarTriMeshCmd : PlanarQuadMeshCmd
    {
        private static PlanarTriMeshCmd _instance;

        /// <summary>
        /// Passes 1 to the quad-mesh base constructor and keeps the most recently created instance
        /// in the static field.
        /// </summary>
        public PlanarTriMeshCmd() : base(1)
        {
            _instance = this;
        }

        public static PlanarTriMeshCmd Instance => _instance;

        public override string EnglishName => "B_PlanarTriMesh";
        protected override string CommandContextHelpUrl =>
            "https://docs.example/meshgen/#b_planarquadmesh-b_planartrimesh";

        /// <summary>
        /// Called from the base command's flow with the prepared curves; true is passed for the
        /// exterior-only guide flag, the opposite of the debug command's fallback.
        /// </summary>
        protected override Mesh GenerateMesh(Curve crv, List<Curve> holes, List<Curve> guides, double edgeLength, double tolerance)
        {
            bool onlyUseExteriorGuides = true;
            return Callavo.AM_API.TriangulateMesh(crv, holes, guides, edgeLength, out _, onlyUseExteriorGuides);
        }
    }

    [CommandStyle(Style.Hidden)]
    public class DebugPlanarTriMeshCmd : ExceptionSafeCommand
    {
        private static DebugPlanarTriMeshCmd _instance;

        public static DebugPlanarTriMeshCmd Instance => _instance;

        public override string EnglishName => "B_DebugPlanarTriMesh";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<Curve> crvs = new List<Curve>();
            // Select closed curves
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(Tr("Please select closed curve to mesh"));
                go.GeometryFilter = ObjectType.Curve;
                go.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
                // A minimum of one and a maximum of zero lets any number of curves be picked; any
                // result other than an object, such as Enter or Esc, ends with Nothing.
                GetResult getRes = go.GetMultiple(1, 0);
                if (getRes != GetResult.Object)
                {
                    return Result.Nothing;
                }

                int skipped = 0;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    Curve crv = go.Object(i).Curve();
                    // Check closed
                    if (!crv.IsClosed)
                    {
                        // Rejected curves are only counted, so a single summary line is printed
                        // instead of one per curve.
                        skipped++;
                        continue;
                    }
                    crvs.Add(crv);
                }
                if (skipped > 0)
                {
                    RhinoApp.WriteLine(Tr("Some curves were skipped"));
                }
            }
            // Reached when every picked curve was open.
            if (crvs.Count == 0)
            {
                return Result.Cancel;
            }

            // Selection order decides roles: the first picked curve is the outer boundary and each
            // later one is a hole, e.g. picking A, B, C meshes A with holes B and C.
            List<Curve> holes = new List<Curve>();
            for (int i = 1; i < crvs.Count; i++)
            {
                holes.Add(crvs[i]);
            }

            // No guides are passed, and the edge length is fixed at 2.0 model units.
            Mesh mesh = DebugGenerateMesh(crvs[0], holes, new List<Curve>(), 2.0);

            doc.Objects.Add(mesh);
            return Result.Success;
        }

        private Mesh DebugGenerateMesh(Curve crv, List<Curve> holes, List<Curve> guides, double edgeLength)
        {
            bool useFilledTriMethod = true;
            // The polyline path runs only when the exterior converts to a polyline; a null curve
            // also skips it and goes to the fallback.
            if (useFilledTriMethod && crv != null && crv.TryGetPolyline(out Polyline exterior))
            {
                List<Polyline> polylineHoles = new List<Polyline>();
                List<Polyline> allGuides = new List<Polyline>();
                // One hole or guide that is not a polyline is enough to abandon the whole polyline
                // path, so a partial list is never triangulated.
                bool success = true;
                foreach (var item in holes)
                {
                    if (!item.TryGetPolyline(out Polyline pl))
                    {
                        success = false;
                        break;
                    }
                    polylineHoles.Add(pl);
                }
                foreach (var item in guides)
                {
                    if (!item.TryGetPolyline(out Polyline pl))
                    {
                        success = false;
                        break;
                    }
                    allGuides.Add(pl);
                }

                if (success)
                {
                    // The face index set is passed by ref and then discarded.
                    HashSet<int> noTrisFaceIndices = new HashSet<int>();
                    return Callavo.AM_API.TriangulateMeshFromPolylines(exterior, polylineHoles, allGuides, edgeLength, ref noTrisFaceIndices);
                }
            }

            // Fallback for curved input; it passes false for the exterior-only guide flag.
            bool onlyUseExteriorGuides = false;
            return Callavo.AM_API.TriangulateMesh(crv, holes, guides, edgeLength, out _, onlyUseExteriorGuides);
        }
    }
}
