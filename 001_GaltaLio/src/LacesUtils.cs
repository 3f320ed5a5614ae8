/*
 * Collects the inputs for lace creation from the Rhino command line and turns them into geometry.
 * AskLacesParametersMacro edits a LaceCreationData and then calls PickSupport to fill its
 * Supports. AskLacesSchema drives LacesCreationGetPoint to collect an ordered list of constraint
 * ends, while AskLacesSchemaMacro and GetConstraintSchema build the same kind of list from picked
 * objects and chosen positions. CreateLacesFromSchema uses that data and schema, with GetLace
 * choosing the cross-section, to build the lace pieces and the optional end pieces.
 * GetUserProfile, GetClosestPoint and AddSubDModifier are standalone helpers for a custom profile,
 * a nearest-surface lookup and SubD smoothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
    internal static class LacesUtils
    {
        /// <summary>
        /// Alternates two prompts: pick a curve or brep, then choose its Position. The enum is
        /// stored as an int keyed by the object id, so an object picked twice keeps only its last
        /// position. Cancel at either prompt returns false, and Enter at either prompt ends with
        /// true.
        /// </summary>
        internal static bool AskLacesSchemaMacro(out Dictionary<Guid, int> positions)
        {
            positions = new Dictionary<Guid, int>();
            using (var loop = new GetObject())
            {
                loop.AcceptNothing(true);
                loop.GeometryFilter = ObjectType.Curve | ObjectType.Brep;

                using (var positionOption = new GetOption())
                {
                    positionOption.AddOptionEnumList<Callavo.LacesConstraint.EPosition>(Callavo.I18n.RhinoTr("Position"), Callavo.LacesConstraint.EPosition.Outside);
                    positionOption.AcceptNothing(true);

                    GetResult get_rc = loop.Get();
                    while(!(get_rc == GetResult.Cancel || get_rc == GetResult.Nothing))
                    {
                        // A result other than Option, Cancel or Nothing asks for the position
                        // again without a new object pick.
                        get_rc = positionOption.Get();
                        if (get_rc == GetResult.Option && loop.Object(0) != null)
                        {
                            positions[loop.Object(0).ObjectId] = (int)positionOption.GetSelectedEnumValue<Callavo.LacesConstraint.EPosition>();
                            // Preselection is turned off after the first pair, so the following
                            // objects are taken from picks made at the prompt.
                            loop.DisablePreSelect();
                            get_rc = loop.Get();
                        }
                    }
                    // Cancel returns false and Enter (Nothing) ends the schema with true, as the
                    // callers read it.
                    if (get_rc == Rhino.Input.GetResult.Cancel)
                    {
                        return false;
                    }
                    else if (get_rc == Rhino.Input.GetResult.Nothing)
                    {
                        return true;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Shows one option prompt for every lace setting and copies all option values back into
        /// laceData after each option click, so the data has already changed if the user cancels
        /// later. The Profile list always starts at Flat, and TypeProfile changes only when that
        /// option itself is clicked. Cancel returns false and skips the support pick; Enter or any
        /// other non-option result accepts the values and moves on to PickSupport.
        /// </summary>
        public static bool AskLacesParametersMacro(ref Callavo.LaceCreationData laceData)
        {
            var dOpt = new OptionDouble(laceData.Thickness);
            var dWidth = new OptionDouble(laceData.Width);
            var iEndings = new OptionInteger(laceData.ExtremitiesIndex);
            var pIn = new OptionToggle(laceData.PiecesInContraints, I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));
            var pJoint = new OptionToggle(laceData.JointPieces, I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));
            var pConvertToSubD = new OptionToggle(laceData.ConvertToSubD, I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));

            using (var option = new GetOption())
            {
                int optionTypeIndex = option.AddOptionEnumList<Callavo.LaceCreationData.ETypeProfile>(Callavo.I18n.RhinoTr("Profile"), Callavo.LaceCreationData.ETypeProfile.Flat);
                option.AddOptionDouble(I18n.RhinoTr("Thickness"), ref dOpt);
                option.AddOptionDouble(I18n.RhinoTr("Width"), ref dWidth);
                option.AddOptionInteger(I18n.RhinoTr("ExtremitiesIndex"), ref iEndings);
                option.AddOptionToggle(I18n.RhinoTr("PiecesInConstraints"), ref pIn);
                option.AddOptionToggle(I18n.RhinoTr("JointPieces"), ref pJoint);
                option.AddOptionToggle(I18n.RhinoTr("ConvertToSubd"), ref pConvertToSubD);

                option.AcceptNothing(true);

                var r = option.Get();
                while (r == GetResult.Option)
                {
                    if (option.OptionIndex() == optionTypeIndex)
                    {
                        laceData.TypeProfile = option.GetSelectedEnumValue<Callavo.LaceCreationData.ETypeProfile>();
                    }

                    laceData.Thickness = dOpt.CurrentValue;
                    laceData.Width = dWidth.CurrentValue;
                    laceData.ExtremitiesIndex = iEndings.CurrentValue;
                    laceData.PiecesInContraints = pIn.CurrentValue;
                    laceData.JointPieces = pJoint.CurrentValue;
                    laceData.ConvertToSubD = pConvertToSubD.CurrentValue;

                    r = option.Get();
                }

                if (r == GetResult.Cancel)
                {
                    return false;
                }
            }

            // The outcome of the support pick is not checked, so true is returned even when no
            // support was chosen.
            PickSupport(ref laceData);

            return true;
        }


        /// <summary>
        /// Asks for one or more point, curve, brep, mesh or SubD objects with no upper limit and
        /// adds each object's geometry to data.Supports under its object id. Entries already
        /// present stay, a repeated id is replaced, and any result other than an object pick leaves
        /// Supports untouched.
        /// </summary>
        public static void PickSupport(ref LaceCreationData data)
        {
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Please select the support object for the lace"));
                go.GeometryFilter = ObjectType.Point | ObjectType.Curve | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
                GetResult get_rc = go.GetMultiple(1, 0);

                if (get_rc != GetResult.Object)
                    return;

                var refs = go.Objects();
                foreach (var oref in refs)
                {
                    if (oref.Geometry() != null)
                    {
                        data.Supports[oref.ObjectId] = oref.Geometry();
                    }
                }
            }
        }


        /// <summary>
        /// Converts the macro's position map into schema form: each stored int is cast back to
        /// EPosition, and ids that HasContraints does not resolve to a constraint are dropped.
        /// Entries come out in the dictionary's enumeration order.
        /// </summary>
        public static List<Tuple<LacesConstraint, LacesConstraint.EPosition>> GetConstraintSchema(Dictionary<Guid, int> positions, LacesObjects laceObject)
        {

            var v = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();
            LacesConstraint constraint;
            foreach (var p in positions)
            {
                if (laceObject.HasContraints(p.Key, out constraint))
                {
                    var t = Tuple.Create<LacesConstraint, LacesConstraint.EPosition>(constraint, (LacesConstraint.EPosition)p.Value);
                    v.Add(t);
                }
            }
            return v;
        }

        /// <summary>
        /// Grid snap is switched off for the whole pick and restored on both the Cancel exit and
        /// the Enter exit. Each accepted pick appends SelectedConstraint to the schema, Undo
        /// removes the last entry and does nothing on an empty list, and Enter ends the loop. The
        /// returned list is the picker's own ConstraintsSchema instance.
        /// </summary>
        internal static bool AskLacesSchema(Callavo.LaceCreationData laceData, LacesObjects lacesObjects, out List<Tuple<LacesConstraint, LacesConstraint.EPosition>> schema)
        {
            var currentGridSnap = Rhino.ApplicationSettings.ModelAidSettings.GridSnap;
            Rhino.ApplicationSettings.ModelAidSettings.GridSnap = false;
            schema = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();
            using (LacesCreationGetPoint gp = new LacesCreationGetPoint(lacesObjects, laceData))
            {
                gp.SetCommandPrompt(I18n.Tr("Select constraint to flow the lace through"));
                gp.PermitObjectSnap(false);
                gp.AcceptNothing(true);
                gp.AcceptUndo(true);
                gp.AcceptEnterWhenDone(true);

                // Get(true) completes on mouse up, after OnMouseDown has already stored the
                // constraint under the cursor, so SelectedConstraint is current when it is read
                // below.
                GetResult rc = gp.Get(true);
                while (rc != GetResult.Nothing)
                {
                    if (rc == GetResult.Cancel)
                    {
                        Rhino.ApplicationSettings.ModelAidSettings.GridSnap = currentGridSnap;
                        return false;
                    }
                    if (rc == GetResult.Undo)
                    {
                        if (gp.ConstraintsSchema.Count >= 1)
                        {
                            gp.ConstraintsSchema.RemoveAt(gp.ConstraintsSchema.Count - 1);
                        }
                    }
                    else if (gp.SelectedConstraint != null && gp.SelectedConstraint.Item1 != null)
                    {
                        // Only reached when the click hit an arrow; misses leave Item1 null and
                        // are skipped.
                        Tuple<LacesConstraint, LacesConstraint.EPosition> tuple = gp.SelectedConstraint;
                        gp.ConstraintsSchema.Add(tuple);
                    }
                    rc = gp.Get(true);
                }

                schema = gp.ConstraintsSchema;
            }
            Rhino.ApplicationSettings.ModelAidSettings.GridSnap = currentGridSnap;
            return true;
        }

        /// <summary>
        /// Keeps prompting until the user cancels, which returns null, or picks a closed curve that
        /// lies in a plane. That curve is turned into a polyline using the document tolerances and
        /// a minimum segment length of 1. It is then shifted so its bounding-box centre lies on the
        /// world Z axis, with Z left unchanged; for a box centre of (10, 4, 2) the polyline moves
        /// by (-10, -4, 0).
        /// </summary>
        internal static Rhino.Geometry.Polyline GetUserProfile(Rhino.RhinoDoc doc)
        {
            Rhino.Geometry.Polyline profile = null;
            using (GetObject gc = new GetObject())
            {
                gc.SetCommandPrompt(I18n.Tr("Select a planar closed curve"));
                gc.AcceptNothing(false);
                gc.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                GetResult rc = gc.Get();
                while (true)
                {
                    if (rc == GetResult.Cancel)
                    {
                        profile = null;
                        break;
                    }
                    else if (rc == GetResult.Object)
                    {
                        if (gc.Object(0).Object().Geometry is Rhino.Geometry.Curve crv) {
                            if (crv.IsClosed && crv.TryGetPlane(out var plane))
                            {
                                var p = crv.ToPolyline(doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceDegrees, 1, 0);
                                var bb = p.GetBoundingBox(true);
                                var center = bb.Center;
                                p.Translate(-center.X, -center.Y, 0);
                                profile = p.ToPolyline();
                                break;
                            }
                            else
                            {
                                // Open curves also reach this message, and the prompt is shown
                                // again.
                                Rhino.RhinoApp.WriteLine(I18n.Tr("The selected curve is not planar"));
                            }
                        }
                    }
                    rc = gc.Get();
                }
            }

            return profile;
        }


        /// <summary>
        /// An empty schema gives an empty list. Otherwise rails are built from the schema and
        /// supports, and pieces are made from the profile. When ExtremitiesIndex is not 0, the two
        /// end pieces are built and their 3D objects are appended after the pieces. The same index,
        /// cast to EEndType, sets the end type, so 0 means no ends. If no pieces come back, the
        /// result stays empty and no ends are built.
        /// </summary>
        internal static List<Rhino.Geometry.GeometryBase> CreateLacesFromSchema(Rhino.RhinoDoc doc, Callavo.LaceCreationData laceData, LacesObjects lacesObjects, List<Tuple<LacesConstraint, LacesConstraint.EPosition>> schema)
        {
            var laces = new List<Rhino.Geometry.GeometryBase>();

            if (schema.Count < 1)
            {
                return laces;
            }

            var thicknessLaces = laceData.ThicknessLaces;
            var laceProfile = GetLace(laceData);

            var schemaBuilder = new LacesSchemaBuilder(laceData.Width, thicknessLaces, laceProfile.IsProfileFoldable);
            schemaBuilder.LacesExtremityType = (LacesExtremity.EEndType)laceData.ExtremitiesIndex;

            schemaBuilder.CreateRails(schema, laceData.Supports);
            var lacePieces = schemaBuilder.CreateLacePieces(laceProfile, laceData.PiecesInContraints, laceData.JointPieces);


            // Pieces
            if (lacePieces != null)
            {
                laces.AddRange(lacePieces);

                // Extremities
                if (laceData.ExtremitiesIndex == 0)
                {
                    return laces;
                }

                schemaBuilder.BuildExtremities(laceProfile);


                // Each end is added only when it exists, its BuildObjects3d succeeds and it yields
                // objects; one end failing does not stop the other.
                if (schemaBuilder.LacesExtr0 != null)
                {
                    if (schemaBuilder.LacesExtr0.BuildObjects3d())
                    {
                        var objects = schemaBuilder.LacesExtr0.Objects3d;
                        if (objects != null)
                        {
                            laces.AddRange(objects);
                        }
                    }
                }
                if (schemaBuilder.LacesExtr1 != null)
                {
                    if (schemaBuilder.LacesExtr1.BuildObjects3d())
                    {
                        var objects = schemaBuilder.LacesExtr1.Objects3d;
                        if (objects != null)
                        {
                            laces.AddRange(objects);
                        }
                    }
                }
            }
            return laces;
        }

        /// <summary>
        /// Chooses the section from TypeProfile: Round uses half the width as its radius, Square
        /// and FlatZero use the width alone, Flat and Stitched also use Thickness, and User takes
        /// the stored UserProfile. A type that has no case returns a Lace with no section set.
        /// </summary>
        internal static Callavo.Lace GetLace(Callavo.LaceCreationData data)
        {
            // Get profile
            var laceProfile = new Callavo.Lace();
            switch (data.TypeProfile)
            {
                case LaceCreationData.ETypeProfile.Round:
                    laceProfile.SetRoundSection(data.Width / 2);
                    break;
                case LaceCreationData.ETypeProfile.Flat:
                    laceProfile.SetFlatSection(data.Width, data.Thickness);
                    break;
                case LaceCreationData.ETypeProfile.Square:
                    laceProfile.SetSquaredSection(data.Width);
                    break;
                case LaceCreationData.ETypeProfile.Stitched:
                    // Stitched uses a third of the width for both of its first two values; a width
                    // of 6 gives 2 and 2, with Thickness as the third value.
                    double w = data.Width / 3;
                    double t = data.Width / 3;
                    laceProfile.SetStitchedSection(w, t, data.Thickness, false);
                    break;
                case LaceCreationData.ETypeProfile.FlatZero:
                    laceProfile.SetFlatZero(data.Width);
                    break;
                case LaceCreationData.ETypeProfile.User:
                    laceProfile.SetUserSection(data.UserProfile);
                    break;
            }

            return laceProfile;
        }

        /// <summary>
        /// Finds the mesh, surface or brep nearest to testPoint and keeps its normal, geometry and
        /// object id; other geometry types are skipped. The 1.0 tolerance is passed as the maximum
        /// distance to the mesh and brep searches and is checked explicitly for surfaces, so only
        /// objects within 1.0 of the point can win. Returns true once any normal has been set, and
        /// false for a null or empty list or when nothing was close enough.
        /// </summary>
        internal static bool GetClosestPoint(List<Rhino.DocObjects.RhinoObject> geoms, Rhino.Geometry.Point3d testPoint, out Rhino.Geometry.Vector3d normal, out Rhino.Geometry.GeometryBase surfGeometry, out Guid surfObjectId)
        {
            normal = Rhino.Geometry.Vector3d.Unset;
            surfGeometry = null;
            surfObjectId = Guid.Empty;

            if (geoms == null)
            {
                return false;
            }

            double tolerance = 1.0;
            double bestDistance = double.MaxValue;

            // Find closest point no matter the object type given
            for (int i = 0; i < geoms.Count; i++)
            {
                GeometryBase geom = geoms[i].Geometry;
                if (geom is Rhino.Geometry.Mesh)
                {
                    var m = geom as Rhino.Geometry.Mesh;
                    var mp = m.ClosestPoint(testPoint, out Rhino.Geometry.Point3d ptOnMesh, out Rhino.Geometry.Vector3d meshVector, tolerance);
                    // mp is the index of the closest face, or -1 when no face lies within the
                    // maximum distance.
                    if (mp != -1 && ptOnMesh.DistanceTo(testPoint) < bestDistance)
                    {
                        bestDistance = ptOnMesh.DistanceTo(testPoint);
                        normal = meshVector;
                        surfGeometry = geom;
                        surfObjectId = geoms[i].Id;
                    }
                }
                else if (geom is Rhino.Geometry.Surface)
                {
                    var s = geom as Rhino.Geometry.Surface;
                    if (s.ClosestPoint(testPoint, out double u, out double v))
                    {
                        double dist = s.PointAt(u, v).DistanceTo(testPoint);
                        if (dist < tolerance && dist < bestDistance)
                        {
                            bestDistance = dist;
                            normal = s.NormalAt(u, v);
                            surfGeometry = geom;
                            surfObjectId = geoms[i].Id;
                        }
                    }
                }
                else if (geom is Rhino.Geometry.Brep)
                {
                    var b = geom as Rhino.Geometry.Brep;
                    if (b.ClosestPoint(testPoint, out Rhino.Geometry.Point3d closestPoint, out Rhino.Geometry.ComponentIndex ci, out double s, out double t, tolerance, out Rhino.Geometry.Vector3d n) && closestPoint.DistanceTo(testPoint) < bestDistance)
                    {
                        bestDistance = closestPoint.DistanceTo(testPoint);
                        normal = n;
                        surfGeometry = geom;
                        surfObjectId = geoms[i].Id;
                    }
                }
            }

            return normal != Rhino.Geometry.Vector3d.Unset;
        }

        /// <summary>
        /// Looks the id up in the document and does nothing when it is missing. Otherwise it reuses
        /// the object's modifier stack, attaching a new one to the object's user data when none
        /// exists. It then appends a subdivision modifier with the given edge smoothing and with
        /// SkipVertexAngle set, so each call adds one more modifier.
        /// </summary>
        internal static void AddSubDModifier(Rhino.RhinoDoc doc, Guid id, bool edgeSmoothing)
        {
            // Our SubdObj to Modify
            var subdObj = doc.Objects.Find(id);
            if (subdObj != null)
            {
                // Retrieve modifier stack or Create it if missing
                var modStack = ModifierStack.Get(subdObj);
                if (modStack == null)
                {
                    modStack = new ModifierStack();
                    subdObj.Attributes.UserData.Add(modStack);
                }
                // SubD subdivision 
                var mod = SubdivisionSurfaceMod.Create(subdObj.Id) as SubdivisionSurfaceMod;
                mod.EdgeSmoothing = edgeSmoothing;
                mod.SkipVertexAngle = true;
                modStack.Modifiers.Add(mod);
            }
        }
    }
}
