/*
 * Implements the B_FixNormals Rhino command, which reorients open surfaces so that their overall
 * normal points upward. The user picks surfaces or polysurfaces and sets a Replace/Copy toggle,
 * and each pick is widened to every member of its groups. Only Breps with at least one naked edge
 * are kept; these are joined at 0.1 tolerance, and each joined result is meshed to get an
 * area-weighted average normal. Results whose normal has a negative Z are flipped. When the toggle
 * is in its off state, labelled Replace, the source objects are deleted, and the joined Breps are
 * then added to the document, largest area first.
 */
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Commands;
using Callavo;

namespace GaltaLio
{
    public class FixNormalsCmd : ExceptionSafeCommand
    {
        public FixNormalsCmd()
        {
            // Stores the instance that Rhino creates so it can be reached through Instance.
            Instance = this;
        }

        ///<summary>The only instance of the FixNormalsCmd command.</summary>
        public static FixNormalsCmd Instance
        {
            get; private set;
        }

        public override string EnglishName => "B_FixNormals";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            bool replace = false;

            using (GetObject go = new GetObject())
            {
                // OptionToggle shows Replace while false and Copy while true; the value starts
                // false.
                OptionToggle replaceOrCopy = new OptionToggle(replace, I18n.RhinoTr("Replace"), I18n.RhinoTr("Copy"));
                go.AddOptionToggle(I18n.RhinoTr("Copy"), ref replaceOrCopy);

                go.SetCommandPrompt(I18n.Tr("Select the object"));

                go.AcceptNothing(false);

                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.PolysrfFilter;
                GetResult res = go.GetMultiple(1, -1);

                // Choosing the option returns Option instead of objects, so selection is asked
                // again until objects are picked or the user cancels.
                while (res == Rhino.Input.GetResult.Option)
                {
                    res = go.GetMultiple(1, -1);
                }

                // Read after the loop so that the last toggle state the user chose is the one
                // used.
                replace = replaceOrCopy.CurrentValue;

                if (res != Rhino.Input.GetResult.Object)
                    return Result.Cancel;

                HashSet<Guid> objsToUse = new HashSet<Guid>();
                HashSet<int> groupToHideIndices = new HashSet<int>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objRef = go.Object(i).Object();

                    objsToUse.Add(objRef.Id);
                    // Group members are merged into one set, so an object reached both through its
                    // own pick and through a group is processed once.
                    objsToUse.UnionWith(GetObjectsInGroups(doc, objRef, groupToHideIndices));
                }


                Dictionary<Guid, Brep> idsAndBrep = new Dictionary<Guid, Brep>();
                BoundingBox bbox = BoundingBox.Empty;

                int borderEdgeCount = 0;

                foreach (Guid idObjInSel in objsToUse)
                {
                    RhinoObject objInSel = doc.Objects.FindId(idObjInSel);
                    if (objInSel == null)
                        continue;
                    bbox.Union(objInSel.Geometry.GetBoundingBox(false));
                    Brep brep = null;


                    // Polysurfaces come through as Brep and a plain surface is converted with
                    // ToBrep; any other geometry leaves brep null and is skipped.
                    Brep tmpBrep = objInSel.Geometry as Brep;
                    if (tmpBrep != null)
                    {
                        brep = tmpBrep;
                    }
                    else
                    {
                        Surface tmpSurface = objInSel.Geometry as Surface;
                        if (tmpSurface != null)
                        {
                            brep = tmpSurface.ToBrep();
                        }
                    }
                    if (brep != null)
                    {
                        int borderEdgeCntForThisObj = 0;
                        foreach (var edgeBrep in brep.Edges)
                        {
                            if (edgeBrep.Valence == EdgeAdjacency.Naked)
                                borderEdgeCntForThisObj++;
                        }
                        // Breps without naked edges, such as closed solids, are left out of
                        // joining, deleting and re-adding.
                        if (borderEdgeCntForThisObj > 0)
                            idsAndBrep[objInSel.Id] = brep;
                        borderEdgeCount += borderEdgeCntForThisObj;
                    }

                }
                List<Tuple<Brep, Vector3d, double>> resList = new List<Tuple<Brep, Vector3d, double>>();
                if (idsAndBrep.Count > 0)
                {

                    // Joining uses a fixed 0.1 tolerance, independent of the document's tolerance.
                    double tolerance = 0.1;
                    Brep[] breps = idsAndBrep.Values.ToArray();
                    Brep[] joinedBreps = Brep.JoinBreps(breps, tolerance);

                    if (joinedBreps != null)
                    {
                        foreach (Brep joinedBrep in joinedBreps)
                        {
                            double sum;
                            Vector3d nrm = GetAverageNormal(joinedBrep, out sum);
                            resList.Add(Tuple.Create(joinedBrep, nrm, sum));
                        }
                    }


                    // With the toggle off, labelled Replace, the source objects that went into
                    // joining are deleted; with Copy they stay.
                    if (!replace)
                    {
                        foreach (var tupleIdBrep in idsAndBrep)
                        {
                            RhinoObject objInSel = doc.Objects.FindId(tupleIdBrep.Key);
                            if (objInSel == null)
                                continue;
                            doc.Objects.Delete(objInSel, true);
                        }

                    }
                    // Sorted by total mesh area, largest first, so larger results are added to the
                    // document before smaller ones.
                    resList.Sort((a, b) => b.Item3.CompareTo(a.Item3));
                    foreach (var t in resList)
                    {
                        // Flipping reverses the Brep's orientation, so a negative-Z average normal
                        // ends up pointing upward.
                        if (t.Item2.Z < 0)
                            t.Item1.Flip();
                    }
                    foreach (var a in resList)
                    {
                        doc.Objects.Add(a.Item1);

                    }

                }

            }
            return Result.Success;
        }


        /// <summary>
        /// Computes the area of a triangle given three 3D points.
        /// </summary>
        /// <param name="a">First vertex of the triangle.</param>
        /// <param name="b">Second vertex of the triangle.</param>
        /// <param name="c">Third vertex of the triangle.</param>
        /// <returns>The area of the triangle.</returns>
        private static double TriArea(Point3d a, Point3d b, Point3d c)
        {
            // Half the length of the cross product of two edge vectors; for example, (0,0,0),
            // (1,0,0) and (0,1,0) give a cross product of (0,0,1), length 1, so the area is 0.5.
            Vector3d ab = b - a;
            Vector3d ac = c - a;
            // Use cross product magnitude / 2
            Vector3d cross = Vector3d.CrossProduct(ab, ac);
            return cross.Length / 2.0;
        }

        /// <summary>
        /// Computes the area and average normal of a mesh face.
        /// For triangular faces, calculates area and normal directly.
        /// For quadrilateral faces, splits into two triangles, computes their areas and average normals, combines them.
        /// </summary>
        /// <param name="mesh">The mesh containing the face.</param>
        /// <param name="idxFace">The index of the face to evaluate.</param>
        /// <param name="normal">[Out] The unit normal vector of the face.</param>
        /// <returns>The total area of the face.</returns>
        private static double GetFaceAreaAndNormal(Mesh mesh, int idxFace, out Vector3d normal)
        {

            var face = mesh.Faces[idxFace];

            Point3d p0 = (Point3d)mesh.Vertices[face.A];
            Point3d p1 = (Point3d)mesh.Vertices[face.B];
            Point3d p2 = (Point3d)mesh.Vertices[face.C];



            if (face.IsTriangle)
            {
                // The normal direction follows the face's vertex order A, B, C by the right-hand
                // rule.
                normal = Vector3d.CrossProduct(p1 - p0, p2 - p0);
                normal.Unitize();
                return TriArea(p0, p1, p2);
            }
            else
            {
                // quad
                Point3d p3 = (Point3d)mesh.Vertices[face.D];

                // The quad is split along the diagonal p0–p2. n1 and n2 are not unitized and their
                // lengths are twice each triangle's area, so their average is already
                // area-weighted before Unitize.
                Vector3d n1 = Vector3d.CrossProduct(p1 - p0, p2 - p0);
                Vector3d n2 = Vector3d.CrossProduct(p2 - p0, p3 - p0);

                normal = (n1 + n2) / 2.0;
                normal.Unitize();
                return TriArea(p0, p1, p2) + TriArea(p0, p2, p3);
            }
        }

        /// <summary>
        /// Meshes the Brep with default parameters, sums each face's unit normal times its area,
        /// then divides by the total area. The result is not unitized and the caller checks only
        /// its Z sign. For example, faces of area 3 with normal (0,0,1) and area 1 with normal
        /// (0,0,-1) give (0,0,0.5) with areaSum 4.
        /// </summary>
        private Vector3d GetAverageNormal(Brep brep, out double areaSum)
        {
            Vector3d normal = Vector3d.Zero;
            areaSum = 0f;
            Mesh[] meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);

            foreach (Mesh mesh in meshes)
            {
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    double idxArea = GetFaceAreaAndNormal(mesh, i, out Vector3d idxNorm);
                    normal += idxArea * idxNorm;
                    areaSum += idxArea;
                }
            }

            normal /= areaSum;

            return normal;
        }


        /// <summary>
        /// Returns the ids of all members of every group containing obj, which includes obj itself,
        /// and records those group indices in groupToHideIndices; an ungrouped object yields only
        /// its own id.
        /// </summary>
        private static HashSet<Guid> GetObjectsInGroups(RhinoDoc doc, RhinoObject obj, HashSet<int> groupToHideIndices)
        {
            HashSet<Guid> allItemsIds = new HashSet<Guid>();
            int nbGroup = obj.GroupCount;
            if (nbGroup != 0)
            {
                foreach (Group grp in doc.Groups)
                {
                    int grpIdx = grp.Index;
                    var grpObjs = doc.Groups.GroupMembers(grpIdx);
                    foreach (var o in grpObjs)
                    {
                        // Once obj is found in a group, all of that group's members are taken and
                        // the scan moves on to the next group.
                        if (o.Id == obj.Id)
                        {
                            foreach (var gObj in grpObjs)
                            {
                                allItemsIds.Add(gObj.Id);
                            }
                            groupToHideIndices.Add(grp.Index);
                            break;
                        }
                    }
                }
            }
            else
            {
                allItemsIds.Add(obj.Id);
            }

            return allItemsIds;
        }


    }
}
