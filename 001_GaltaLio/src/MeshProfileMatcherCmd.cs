/*
 * Matches a mesh to a second curve in one solve, in place of the interactive edit loop. It reuses
 * the base command's mesh, region, handle and deformer setup and overrides only HandleDeformation.
 * That method picks a target curve, aligns its direction with the profile, flows every handle from
 * profile to target and deforms once. The result, with the temporary caps removed and normals
 * rebuilt, replaces the mesh object in the document.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Morphs;
using Rhino.Input;

namespace GaltaLio
{
    public class MeshProfileMatcherCmd : MeshProfileDeformerCmd
    {
        public MeshProfileMatcherCmd()
        {
            Instance = this;
        }

        public static MeshProfileMatcherCmd Instance { get; private set; }

        protected override string CommandContextHelpUrl
        {
            get { return "https://help.example/docs/meshgen/#b_meshprofilematcher"; }
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "B_MeshProfileMatcher";

        protected override bool HandleDeformation(RhinoDoc doc, CommandData data, Stack<LocalUndo> localUndos, SplitMeshDrawData splitMeshData)
        {
            Result res;
            res = SelectCurve(I18n.Tr("Please select the target curve to match"), false, false, out CurveObject matchCrvObj);
            if (res != Result.Success)
            {
                return false;
            }
            Curve matchCrv = matchCrvObj.Geometry as Curve;
            if (null == matchCrv)
            {
                return false;
            }

            Curve original = data.CurveObj.Geometry as Curve;
            if (null == original)
            {
                return false;
            }
            // Reversing the target when the directions disagree keeps the start of the profile
            // mapped to the start of the target.
            if (!Curve.DoDirectionsMatch(original, matchCrv))
            {
                matchCrv.Reverse();
            }
            List<Point3d> newHandlePositions = GetTargetPoints(original, matchCrv, data.HandlePositions, out List<int> meshIndices);

            // Positions and mesh indices are paired by list order, since GetTargetPoints fills
            // both lists together.
            data.Deformer.Deform(newHandlePositions, meshIndices, out Mesh outputMesh);

            // delete only the interior faces
            if (outputMesh != null && data.FillHolesFaces.Count > 0)
            {
                outputMesh.Faces.DeleteFaces(data.FillHolesFaces);
            }
            if (outputMesh == null)
            {
                return false;
            }

            outputMesh.RebuildNormals();
            doc.Objects.Replace(data.MeshId, outputMesh);
            return true;
        }

        /// <summary>
        /// Rebuilds each handle in world space from its stored parameter and local coordinates on
        /// the original curve, then flows it onto the target. The false argument allows stretching
        /// along the target instead of preserving the original length.
        /// </summary>
        private List<Point3d> GetTargetPoints(Curve original, Curve target, Dictionary<int, Tuple<double, Point3d>> handlePositions, out List<int> meshIndices)
        {
            FlowSpaceMorph morph = new FlowSpaceMorph(original, target, false);
            meshIndices = new List<int>();
            var newHandlePositions = new List<Point3d>();
            Vector3d fixedAxis = -ProfileDeformerUtils.GetSkewNormal(original);
            fixedAxis.Unitize();
            foreach (var kv in handlePositions)
            {
                Plane plane = ProfileDeformerUtils.GetPlaneAt(original, fixedAxis, kv.Value.Item1);
                Point3d pt = plane.PointAt(kv.Value.Item2.X, kv.Value.Item2.Y, kv.Value.Item2.Z);
                Point3d oldPt = morph.MorphPoint(pt);
                meshIndices.Add(kv.Key);
                newHandlePositions.Add(oldPt);
            }

            return newHandlePositions;
        }
    }
}
