/*
 * Pulls a mesh's vertices onto a curve and adds or replaces the mesh with the result. The user
 * picks a mesh and then a curve. Both prompts register the same SnapDistance and Copy option
 * objects, so a value set at either prompt carries over. SnapVertices hands the work to
 * MeshUtils.EdgeSnap and then cleans up the mesh. With Copy on, the result is added as a new
 * object; otherwise it replaces the picked mesh under the same Id.
 */
using System;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
    public class SnapVerticesCmd : ExceptionSafeCommand
    {
        public static SnapVerticesCmd Instance { get; private set; }

        public SnapVerticesCmd()
        {
            Instance = this;
        }

        public override string EnglishName => "B_SnapVertices";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            MeshObject meshObj = null;
            // Default snap distance of 10, which the user can change at either prompt.
            var opt_snapDist = new OptionDouble(10);
            var opt_copy = new OptionToggle(false, I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));
            using (var getmesh = new GetObject())
            {
                getmesh.SetCommandPrompt(I18n.Tr("Please select mesh to snap its vertices"));
                getmesh.AddOptionDouble(I18n.RhinoTr("SnapDistance"), ref opt_snapDist);
                getmesh.AddOptionToggle(I18n.RhinoTr("Copy"), ref opt_copy);
                getmesh.GeometryFilter = ObjectType.Mesh;
                // Seeded with Option so the loop runs at least once; every option click shows the
                // prompt again until an object is picked or the prompt ends some other way.
                var meshRes = GetResult.Option;
                while (meshRes == GetResult.Option) meshRes = getmesh.Get();
                if (meshRes != GetResult.Object) return Result.Nothing;

                // The cast gives null for anything that is not a MeshObject, which is handled just
                // below.
                meshObj = getmesh.Object(0).Object() as MeshObject;
            }

            if (meshObj == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected object cannot be snapped"));
                return Result.Nothing;
            }

            Curve crv = null;
            using (var getcurve = new GetObject())
            {
                getcurve.SetCommandPrompt(I18n.Tr("Please select the curve to snap to"));
                getcurve.AddOptionDouble(I18n.RhinoTr("SnapDistance"), ref opt_snapDist);
                getcurve.AddOptionToggle(I18n.RhinoTr("Copy"), ref opt_copy);
                // CommonUtils.CurveCustomFilter decides which objects count as a curve here.
                getcurve.SetCustomGeometryFilter(CommonUtils.CurveCustomFilter);
                var curveRes = GetResult.Option;
                while (curveRes == GetResult.Option) curveRes = getcurve.Get();
                if (curveRes != GetResult.Object) return Result.Nothing;

                crv = getcurve.Object(0).Curve();
            }

            // The mesh is passed straight to SnapVertices, and the object it returns is the one
            // added or replaced.
            var m = SnapVertices(meshObj.MeshGeometry, crv, opt_snapDist.CurrentValue);
            if (opt_copy.CurrentValue) doc.Objects.Add(m);
            else doc.Objects.Replace(meshObj.Id, m);
            return Result.Success;
        }

        void SimpleSnap(Mesh mesh, Curve crv, double snapDist)
        {
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                double t;
                if (crv.ClosestPoint(mesh.Vertices[i], out t, snapDist))
                {
                    var p = crv.PointAt(t);
                    mesh.Vertices[i] = new Point3f(Convert.ToSingle(p.X), Convert.ToSingle(p.Y), Convert.ToSingle(p.Z));
                }
            }
        }

        /// <summary>
        /// When EdgeSnap reports failure, a message is printed and the mesh is returned untouched.
        /// SafeRun still adds it or replaces the original with it.
        /// </summary>
        Mesh SnapVertices(Mesh mesh, Curve crv, double snapDist)
        {
            if (!MeshUtils.EdgeSnap(mesh, crv, snapDist))
            {
                RhinoApp.WriteLine(I18n.Tr("Failed to snap the given mesh"));
                return mesh;
            }

            int count = 0;
            // Snapping can squash faces, so the faces are collapsed by area and zero-area faces
            // removed. Compact drops unused vertices, and normals are rebuilt for the moved
            // vertices.
            mesh.CollapseFacesByArea(0.001, 1e9);
            mesh.Faces.RemoveZeroAreaFaces(ref count);
            mesh.Compact();
            mesh.RebuildNormals();
            return mesh;
        }
    }
}
