/*
 * Sets up draft-angle colouring of selected objects relative to a pull direction.
 * InitWithSelectedObjects expands the selection to every member of any group it belongs to. It
 * gathers the render meshes and computes a unit normal for every face. Each object gets a
 * display-mode override, and the document's conduit receives the direction, split flag, pattern
 * and meshes before it is enabled. Each document has one conduit. UpdateAnalysis reconfigures that
 * conduit without collecting meshes again. The dialog values are saved and loaded with
 * PersistentSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace GaltaLio
{
    public static class MoldAngleAnalysisUtils
    {
        /// <summary>
        /// Stored in settings as its integer value, so the member order fixes what saved numbers
        /// mean. Custom takes its vector from the caller.
        /// </summary>
        public enum Direction
        {
            PlusX,
            PlusY,
            PlusZ,
            MinusX,
            MinusY,
            MinusZ,
            Custom
        }

        /// <summary>
        /// Keys shared by StoreSettings and ReadSettings; both must use the same names for saved
        /// values to round-trip.
        /// </summary>
        private const string TolKey = "callavo.moldtol";
        private const string SplitKey = "callavo.moldsplit";
        private const string DirectionKey = "callavo.molddir";
        private const string CustomDirXKey = "callavo.molddirx";
        private const string CustomDirYKey = "callavo.molddiry";
        private const string CustomDirZKey = "callavo.molddirz";
        private const string PatternIdxKey = "callavo.moldpattern";
        private const string ShowDirectionKey = "callavo.moldshowdir";
        
        
        //---------------------------Conduit-------------------------------------------
        static Dictionary<uint, MoldAnglesConduit> s_conduits = new Dictionary<uint, MoldAnglesConduit>();

        /// <summary>
        /// Shared list that the pattern index arguments point into; an index outside it throws.
        /// </summary>
        public static List<MoldAngleAnalysisPattern> Patterns = MoldAngleAnalysisPattern.GetDefaultPatterns();

        /// <summary>
        /// Finds the document's conduit by RuntimeSerialNumber or creates and stores one. Entries
        /// are never removed here, so repeated calls for one document return the same conduit and
        /// the result is never null.
        /// </summary>
        public static MoldAnglesConduit Acquire(RhinoDoc doc)
        {
            MoldAnglesConduit conduit;
            if (!s_conduits.TryGetValue(doc.RuntimeSerialNumber, out conduit))
            {
                conduit = new MoldAnglesConduit(doc);
                s_conduits[doc.RuntimeSerialNumber] = conduit;
            }
            return conduit;
        }

        public static void Reset(RhinoDoc doc)
        {
            var conduit = Acquire(doc);
            conduit.ResetMeshes(doc);
            doc.Views.Redraw();
        }

        public static void InitWithSelectedObjects(RhinoDoc doc, Direction dir, Vector3d vec, bool split, bool showDirection, int patternidx)
        {
            // A set, so an object that is both selected and reached through a group is analysed
            // once.
            HashSet<Guid> selectedObjsIncludingGroup = new HashSet<Guid>();
            HashSet<int> groupToHideIndices = new HashSet<int>();
            // Lights and grips are excluded from the selection.
            foreach (var item in doc.Objects.GetSelectedObjects(false, false))
            {
                selectedObjsIncludingGroup.Add(item.Id);
                // An ungrouped object comes back as just itself, and a grouped one brings along
                // every member of its groups.
                selectedObjsIncludingGroup.UnionWith(GetObjectsInGroups(doc, item, groupToHideIndices));
            }

            if (selectedObjsIncludingGroup.Count == 0)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("Please select at least one object to analyze."));
                return;
            }

            // Each render mesh is paired with a list that the next loop fills, so normal i belongs
            // to face i.
            List<Tuple<Mesh, List<Vector3d>>> meshesNormalsOnFace = new List<Tuple<Mesh, List<Vector3d>>>();

            foreach (var guid in selectedObjsIncludingGroup)
            {
                var obj = doc.Objects.FindId(guid);
                if (obj != null)
                {
                    // One object can give several meshes, and each is analysed separately.
                    var meshes = Callavo.MeshUtils.GetRenderMeshes(obj);
                    foreach (var mesh in meshes)
                    {
                        meshesNormalsOnFace.Add(new Tuple<Mesh, List<Vector3d>>(mesh, new List<Vector3d>()));
                    }
                }
            }
            foreach (var item in meshesNormalsOnFace)
            {
                Mesh mesh = item.Item1;
                List<Vector3d> normalsOnFace = item.Item2;

                mesh.TextureCoordinates.Clear();   // remove old texture coord, as baking will fail if old tex coord exists

                for (int idxFace = 0; idxFace < mesh.Faces.Count; ++idxFace)
                {
                    Vector3d normal;
                    // The returned flag is ignored; every face adds exactly one normal.
                    GetFaceNormal(mesh, idxFace, out normal);
                    normalsOnFace.Add(normal);
                }
            }

            foreach (var guid in selectedObjsIncludingGroup)
            {
                var obj = doc.Objects.FindId(guid);
                if (obj != null)
                {
                    // Rhino doesn't allow shaded-rendering a mesh with only texcoord (there has to be at least one material info)
                    // so, let's use AmbientOcclusion (without ao). It displays not much different from shaded.
                    var displayMode = split ?
                        DisplayModeDescription.GetDisplayMode(DisplayModeDescription.WireframeId) :
                        DisplayModeDescription.GetDisplayMode(DisplayModeDescription.AmbientOcclusionId);
                    // Split mode shows the object as wireframe; otherwise it uses the
                    // shaded-looking mode named in the comment above.
                    obj.Attributes.SetDisplayModeOverride(displayMode);
                    // The attribute change takes effect only after CommitChanges.
                    obj.CommitChanges();
                }
            }

            var pattern = Patterns[patternidx];
            var conduit = Acquire(doc);
            // A Custom vector is passed as given, without unitizing.
            conduit.SetDirection(dir == Direction.Custom ? vec : GetDirection(dir), showDirection);
            conduit.Split = split;
            conduit.SetPattern(pattern);
            // Direction, split and pattern are set before the meshes, and UpdateMeshWithTexture
            // then applies all of them together.
            conduit.SetMeshesToAnalyze(selectedObjsIncludingGroup, meshesNormalsOnFace);
            conduit.UpdateMeshWithTexture();

            conduit.Enabled = true;
            doc.Views.Redraw();

            return;
        }

        /// <summary>
        /// Reuses the meshes stored by the last InitWithSelectedObjects and changes only direction,
        /// split, visibility of the direction and pattern.
        /// </summary>
        public static void UpdateAnalysis(RhinoDoc doc, Direction dir, Vector3d vec, bool split, bool showDirection, int patternIndex)
        {
            var conduit = Acquire(doc);
            if (conduit != null)
            {
                conduit.SetDirection(dir == Direction.Custom ? vec : GetDirection(dir), showDirection);
                conduit.Split = split;
                var pattern = Patterns[patternIndex];
                conduit.SetPattern(pattern);
                conduit.UpdateMeshWithTexture();

                conduit.Enabled = true;
            }

            doc.Views.Redraw();
        }

        public static void StoreSettings(PersistentSettings settings, double tol, bool split, Direction dir, Vector3d customDir, bool showDirection, int patternIdx)
        {
            settings.SetDouble(TolKey, tol);
            settings.SetBool(SplitKey, split);
            settings.SetInteger(DirectionKey, (int)dir);
            // The custom vector is saved one component per key.
            settings.SetDouble(CustomDirXKey, customDir.X);
            settings.SetDouble(CustomDirYKey, customDir.Y);
            settings.SetDouble(CustomDirZKey, customDir.Z);
            settings.SetBool(ShowDirectionKey, showDirection);
            settings.SetInteger(PatternIdxKey, patternIdx);
        }

        /// <summary>
        /// Any missing key falls back to its default. A fresh profile gives tolerance 1.0, no
        /// split, MinusZ, a zero custom vector, direction shown and pattern 0.
        /// </summary>
        public static void ReadSettings(PersistentSettings settings, out double tol, out bool split, out Direction dir, out Vector3d customDir, out bool showDirection, out int patternIdx)
        {
            tol = settings.GetDouble(TolKey, 1.0);
            split = settings.GetBool(SplitKey, false);
            dir = (Direction)settings.GetInteger(DirectionKey, (int)Direction.MinusZ);
            customDir = new Vector3d(settings.GetDouble(CustomDirXKey, 0.0), settings.GetDouble(CustomDirYKey, 0.0), settings.GetDouble(CustomDirZKey, 0.0));
            showDirection = settings.GetBool(ShowDirectionKey, true);
            patternIdx = settings.GetInteger(PatternIdxKey, 0);
        }

        /// <summary>
        /// Every branch overwrites the initial Z axis. Custom, or any unknown stored integer,
        /// reaches the default branch and gets the unit diagonal (1,1,1)/√3 ≈ (0.577, 0.577,
        /// 0.577).
        /// </summary>
        public static Vector3d GetDirection(Direction direction)
        {
            Vector3d vec = new Vector3d(Vector3d.ZAxis);
            switch (direction)
            {
                case Direction.PlusX:
                    vec = new Vector3d(Vector3d.XAxis);
                    break;
                case Direction.PlusY:
                    vec = new Vector3d(Vector3d.YAxis);
                    break;
                case Direction.PlusZ:
                    vec = new Vector3d(Vector3d.ZAxis);
                    break;
                case Direction.MinusX:
                    vec = -new Vector3d(Vector3d.XAxis);
                    break;
                case Direction.MinusY:
                    vec = -new Vector3d(Vector3d.YAxis);
                    break;
                case Direction.MinusZ:
                    vec = -new Vector3d(Vector3d.ZAxis);
                    break;
                default:
                    vec = new Vector3d(1, 1, 1);
                    vec.Unitize();
                    break;
            }
            return vec;
        }

        /// <summary>
        /// Always returns true. Triangles use one cross product of two edges from corner A. Quads
        /// sum the cross products of consecutive corner vectors taken from the face centre. For the
        /// square (0,0,0),(1,0,0),(1,1,0),(0,1,0), each term is (0,0,0.5), the sum is (0,0,2) and
        /// the unit normal is (0,0,1).
        /// </summary>
        private static bool GetFaceNormal(Mesh mesh, int idxFace, out Vector3d normal)
        {
            MeshFace face = mesh.Faces[idxFace];

            // The fourth slot is filled only for quads, after the triangle case has returned.
            Point3d[] points = new Point3d[] {
                mesh.Vertices[face.A],
                mesh.Vertices[face.B],
                mesh.Vertices[face.C],
                Point3d.Unset
            };

            if (face.IsTriangle)
            {
                // for triangle, normal is directly calculated using cross product
                normal = Vector3d.CrossProduct(points[1] - points[0], points[2] - points[0]);
                normal.Unitize();
                return true;
            }

            points[3] = mesh.Vertices[face.D];

            Point3d faceCenter = mesh.Faces.GetFaceCenter(idxFace);

            // face normal = sum of the normals of the face parts around the face center
            normal = Vector3d.Zero;
            for (int i = 0; i < 4; ++i)
            {
                Vector3d objCenter = points[i] - faceCenter;
                Vector3d nextObjCenter = points[(i + 1) % 4] - faceCenter;
                normal += Vector3d.CrossProduct(objCenter, nextObjCenter);
            }
            normal.Unitize();

            return true;
        }

        // get other objects in a same group as selected obj
        private static HashSet<Guid> GetObjectsInGroups(RhinoDoc doc, RhinoObject obj, HashSet<int> groupToHideIndices)
        {
            HashSet<Guid> objectsInGroups = new HashSet<Guid>();
            if (obj.GroupCount == 0)
            {
                objectsInGroups.Add(obj.Id);
                return objectsInGroups;
            }

            foreach (Group group in doc.Groups)
            {
                var groupIdx = group.Index;
                var members = doc.Groups.GroupMembers(groupIdx);
                foreach (RhinoObject member in members)
                {
                    if (member.Id != obj.Id)
                        continue;
                    foreach (RhinoObject m in members)
                    {
                        objectsInGroups.Add(m.Id);
                    }
                    groupToHideIndices.Add(group.Index);
                    // Stops scanning this group's members once obj is found and moves on to the
                    // next group.
                    break;
                }
            }
            return objectsInGroups;
        }
    }
}
