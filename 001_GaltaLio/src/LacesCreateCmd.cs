/*
 * Builds lace geometry in a Rhino document from the lace constraints it already holds. SafeRun
 * gets or creates the current laces objects and stops if they have no constraints. It then loads
 * the last-used parameters from the command settings and lets the user edit them, through a dialog
 * in interactive runs or command-line prompts in scripted runs. After saving them back, it reads
 * an optional user profile curve and a schema that pairs constraints with positions. It then
 * generates the geometry, optionally turns meshes into SubDs, and adds each result with shared
 * attributes and a SubD modifier.
 */
using Callavo;
using GaltaLio.UX;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System.Collections.Generic;

namespace GaltaLio
{
    /// <summary>
    /// Groups schema options with a LaceCreationData and a list of corner constraints; by default
    /// eyelet rings are off, the pattern is the default one, the radius is 2.0 and there are four
    /// subdivisions.
    /// </summary>
    public class LacesSchemaCreationData
    {
        public bool EyeletsRings = false;

        public string PatternName = LacesSchemaDefaultPatterns.Default;
        public double EyeletsRadius = 2.0;
        public int NumSubdivisions = 4;

        public LaceCreationData CreationData;
        public List<LacesConstraint> CornerConstraints = new List<LacesConstraint>();
    }

    [System.Runtime.InteropServices.Guid("C2E6282B-59B3-4472-AD28-6375CB12B54A")]
    public class LacesCreateCmd : ExceptionSafeCommand
    {

        #region StaticValues
        /// <summary>
        /// Settings keys under which parameters are kept between runs; SafeRun reads them before
        /// prompting and writes them back once the user accepts.
        /// </summary>
        public const string ThicknessKey = "lace-create-thickness";
        public const string EyeletsRadius = "lace-create-eyeletsradius";
        public const string DimensionKey = "lace-create-dimension";
        public const string BuildObjectKey = "lace-create-buildobject";
        public const string TypeProfileKey = "lace-create-typeprofile";
        public const string BuildExtremitiesKey = "lace-create-buildextremities";
        public const string BuildInConstraintsKey = "lace-create-inconstraints";
        public const string ConvertToSubDKey = "lace-create-convertsubd";
        #endregion StaticValues
        /// <summary>
        /// Records the instance Rhino creates, so Instance returns it.
        /// </summary>
        public LacesCreateCmd() { Instance = this; }

        ///<summary>The only instance of the LacesCreateCmd command.</summary>
        public static LacesCreateCmd Instance { get; private set; }


        public override string EnglishName => "B_LacesCreate";

        #region Virtuals
        protected override string OutputName => "lace_piece";

        protected override string CommandContextHelpUrl => "https://lacedocs.example/bxrdocs/utils/#b_lacescreate";

        #endregion Virtuals
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            LacesManager mgr = LacesManager.AcquireFromDoc(doc);
            LacesObjects lo = mgr.Current;
            // A freshly created set still has to pass the constraint check below.
            if (lo == null)
                lo = mgr.CreateLacesObjects(true);


            if (lo.LacesConstraints.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("There are no lace constraints in the model, cannot create a lace"));
                return Result.Failure;
            }

            LaceCreationData data = new LaceCreationData();


            //first read saved values
            data.Width = Settings.GetDouble(DimensionKey, 2.0);
            data.Thickness = Settings.GetDouble(ThicknessKey, 1.0);
            // The profile is stored as an integer and cast back to the enum, so index 0 maps to
            // the enum's zero value.
            data.TypeProfile = (LaceCreationData.ETypeProfile)Settings.GetInteger(TypeProfileKey, 0);
            data.ExtremitiesIndex = Settings.GetInteger(BuildExtremitiesKey, 0);
            data.PiecesInContraints = Settings.GetBool(BuildInConstraintsKey, true);
            data.ConvertToSubD = Settings.GetBool(ConvertToSubDKey, false);

            List<System.Tuple<LacesConstraint, LacesConstraint.EPosition>> schema;
            // Both branches edit the same data object; a cancel in either ends the command before
            // any setting is saved.
            if (mode == RunMode.Interactive)
            {
                LacesCreateDialog dlg = new LacesCreateDialog(data);
                dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
                if (!dlg.DialogResult)
                    return Result.Cancel;
            }
            else
            {

                if (!LacesUtils.AskLacesParametersMacro(ref data))
                    return Result.Cancel;
            }
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            //persist the params
            Settings.SetDouble(DimensionKey, data.Width);
            Settings.SetDouble(ThicknessKey, data.Thickness);
            Settings.SetInteger(TypeProfileKey, (int)data.TypeProfile);
            Settings.SetInteger(BuildExtremitiesKey, data.ExtremitiesIndex);
            Settings.SetBool(BuildInConstraintsKey, data.PiecesInContraints);
            Settings.SetBool(ConvertToSubDKey, data.ConvertToSubD);

            Polyline pl = null;
            // A User profile type needs a closed planar curve picked from the document; without
            // one the command fails and builds nothing.
            if (data.TypeProfile == LaceCreationData.ETypeProfile.User)
            {
                pl = LacesUtils.GetUserProfile(doc);
                if (pl == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Invalid user profile. Select a plane closed curve"));
                    return Result.Failure;
                }
                data.UserProfile = pl;
            }

            if (mode == RunMode.Interactive)
            {
                // Interactive schema picking receives the parameters and the laces objects and
                // returns pairs of constraint and position.
                if (!LacesUtils.AskLacesSchema(data, lo, out schema))
                    return Result.Cancel;
            }
            else
            {
                // Scripted runs collect a map from constraint id to pattern index, which is then
                // resolved against the laces objects into the same pair list.
                if (!LacesUtils.AskLacesSchemaMacro(out Dictionary<System.Guid, int> patIndexConst))
                    return Result.Cancel;

                schema = LacesUtils.GetConstraintSchema(patIndexConst, lo);
            }

            List<GeometryBase> objs = LacesUtils.CreateLacesFromSchema(doc, data, lo, schema);

            //convert to subd candidates

            if (data.ConvertToSubD)
            {
                SubDCreationOptions options = new SubDCreationOptions
                {
                    InterpolateMeshVertices = false,
                    InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge
                };
                // Only Mesh results are replaced, in place at the same index; other geometry is
                // added unchanged.
                for (int i = 0; i < objs.Count; i++)
                {
                    if (objs[i] is Mesh m)
                    {
                        objs[i] = SubD.CreateFromMesh(m, options);
                    }
                }
            }
            // Every profile except FlatZero gets edge smoothing in the SubD modifier.
            bool edgeSmoothing = data.TypeProfile != LaceCreationData.ETypeProfile.FlatZero;
            // One attribute set is built once and shared by every added object.
            ObjectAttributes atts = CreateOutputAttributes(doc, null, "");
            foreach (var g in objs)
            {
                System.Guid newId = doc.Objects.Add(g, atts);
                LacesUtils.AddSubDModifier(doc, newId, edgeSmoothing);
            }
            return Rhino.Commands.Result.Success;
        }

    }
}
