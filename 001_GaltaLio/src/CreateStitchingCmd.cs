/*
 * Generates stitch meshes along curves on a chosen surface, polysurface, SubD or mesh. One
 * GetObject first takes the host object and is then reconfigured to take stitch curves until
 * Enter, while its options set pattern, style, diameter, projection, maximum distance and holes. A
 * display conduit draws the picked curves during selection. Afterwards the option values are saved
 * to settings, a non-mesh host is turned into a brep, and a StitchingBuilder runs per curve with
 * the current pattern, adding its main mesh and any second mesh with output attributes made for
 * the host.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;

using Callavo;
using GaltaLio.UX;

namespace GaltaLio
{
    public class CreateStitchingCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Draws the picked stitch curves after normal objects, in the selected-object color at
        /// thickness 2, and only for a valid document.
        /// </summary>
        private class StitchConduit : CallavoDisplayConduit
        {
            /// <summary>
            /// The command replaces this list with its own curvesToStitch, so curves added during
            /// selection are drawn on the next redraw.
            /// </summary>
            public List<Curve> CurvesToDraw = new List<Curve>();

            public StitchConduit(RhinoDoc doc) : base(doc)
            {
                // Enabled when constructed, so it draws as soon as it exists; the command disables
                // it when selection ends or is cancelled.
                Enabled = true;
            }

            protected override void PostDrawObjects(Rhino.Display.DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                    return;

                base.PostDrawObjects(e);

                foreach (var c in CurvesToDraw)
                {
                    e.Display.DrawCurve(c, Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor, 2);
                }
            }

            public void Clear()
            {
                CurvesToDraw.Clear();
            }
        }

        public CreateStitchingCmd()
        {
            Instance = this;
        }

        public static CreateStitchingCmd Instance { get; private set; }

        private const string StyleKey = "setting-stitchstyle";
        private const string DiameterKey = "setting-stitchdiameter";
        private const string ProjectKey = "setting-stitchproject";
        private const string MaxDistanceKey = "setting-stitchmaxdist";
        private const string HolesKey = "setting-stitchholes";
        /// <summary>
        /// Static, starting at the default pattern name, so the chosen pattern is kept across runs.
        /// </summary>
        private static string s_currPattern = StitchingDefaultPatterns.DefaultPatternName;

        public override string EnglishName => "B_StitchCreate";
        protected override string OutputName => "stitching";
        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/utils/#b_stitchcreate";
        
        /// <summary>
        /// The setter stores a sanitized name, matching the sanitized names in patternsList so
        /// IndexOf can find it.
        /// </summary>
        public static string CurrentPattern
        {
            get
            {
                return s_currPattern;
            }
            set
            {
                s_currPattern = StitchingManager.SanitizePatternName(value);
            }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var patternsList = new List<string>();

            var sMgr = StitchingManager.Acquire(doc);

            // Names go through the same sanitizing as CurrentPattern, so list entries and the
            // current name compare equal.
            foreach(var kvp in sMgr.Patterns)
            {
                patternsList.Add(StitchingManager.SanitizePatternName(kvp.Value.Name));
            }
            

            // Set default pattern if exists
            int currIndex = patternsList.IndexOf(CurrentPattern);
            // When the current pattern is not in the document, only the list option's initial
            // choice falls back to the first entry; CurrentPattern keeps its value until the user
            // picks from the list.
            if (currIndex == -1)
            {
                currIndex = 0;
            }

            // Defaults when no setting exists: rounded style, no projection, diameter 0.250,
            // maximum distance 2.0, no holes.
            var style = Settings.GetEnumValue(StyleKey, Stitching.EStyle.Rounded);
            bool project = Settings.GetBool(ProjectKey, false);
            double diam = Settings.GetDouble(DiameterKey, 0.250);
            double maxdist = Settings.GetDouble(MaxDistanceKey, 2.0);
            bool holes = Settings.GetBool(HolesKey, false);
            
            var optionDiam = new OptionDouble(diam);
            var optionProj = new OptionToggle(project, "No", "Yes");
            var optionMaxDist = new OptionDouble(maxdist);
            var optionHoles = new OptionToggle(holes, "No", "Yes");

            Rhino.Geometry.Brep brep = null;
            Rhino.Geometry.Mesh mesh = null;
            ObjRef surfaceObjRef = null;
            var curvesToStitch = new List<Curve>();
            var conduit = new StitchConduit(doc);
            conduit.CurvesToDraw = curvesToStitch;
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(Callavo.I18n.Tr("Select surface or mesh"));
                // Each Add call returns an option index that is compared with the clicked option's
                // Index in the loop below.
                int listOpt = go.AddOptionList((string)Callavo.I18n.RhinoTr("Pattern"), patternsList, currIndex);
                int methodOpt = go.AddOptionEnumList(Callavo.I18n.RhinoTr("BUTTON_MODE"), style);
                int diamOpt = go.AddOptionDouble(Callavo.I18n.RhinoTr("Diameter"), ref optionDiam);
                int projOpt = go.AddOptionToggle(Callavo.I18n.RhinoTr("ProjectOnMesh"), ref optionProj);
                int maxProjOpt = go.AddOptionDouble(Callavo.I18n.RhinoTr("ProjectionMaxDistance"), ref optionMaxDist);
                int holesOpt = go.AddOptionToggle(Callavo.I18n.RhinoTr("Holes"), ref optionHoles);

                go.AcceptNothing(false);
                go.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.SubD | ObjectType.Mesh;
                
                var resObject = go.Get();
                while (true)
                {
                    if (resObject == GetResult.Cancel)
                    {
                        conduit.Enabled = false;
                        return Result.Cancel;
                    }

                    if (resObject == GetResult.Option)
                    {
                        int optionIndex = go.OptionIndex();
                        // Option() returns the option that was clicked; its Index tells which one,
                        // and a list option also carries the chosen entry.
                        var listOptValue = go.Option();
                        if (listOptValue.Index == listOpt)
                        {
                            currIndex = listOptValue.CurrentListOptionIndex;
                            CurrentPattern = patternsList[currIndex];
                        }
                        else if (listOptValue.Index == diamOpt)
                        {
                            diam = optionDiam.CurrentValue;
                        }
                        else if (listOptValue.Index == projOpt)
                        {
                            project = optionProj.CurrentValue;
                        }
                        else if (listOptValue.Index == maxProjOpt)
                        {
                            maxdist = optionMaxDist.CurrentValue;
                        }
                        else if (listOptValue.Index == methodOpt)
                        {
                            // The enum list has no backing option object, so its value is read
                            // from the getter.
                            style = go.GetSelectedEnumValue<Stitching.EStyle>();
                        }
                        else if (listOptValue.Index == holesOpt)
                        {
                            holes = optionHoles.CurrentValue;
                        }

                        resObject = go.Get();
                        continue;
                    }

                    // The first object pick is the host; the same getter is then switched to
                    // curves, with preselection disabled and Enter allowed, so every later Object
                    // result is a stitch curve.
                    if (resObject == GetResult.Object && surfaceObjRef == null)
                    {
                        surfaceObjRef = go.Object(0);
                        if (surfaceObjRef == null)
                            return Result.Failure;

                        go.DisablePreSelect();
                        go.AcceptNothing(true);
                        go.GeometryFilter = ObjectType.Curve;
                        go.SetCommandPrompt(Callavo.I18n.Tr("Select stitch curve. Press enter to confirm."));

                        resObject = go.Get();
                        continue;
                    }

                    if (resObject == GetResult.Object)
                    {
                        var id = go.Object(0).ObjectId;
                        // Picked curves are selected to stay highlighted; everything is unselected
                        // after the loop.
                        doc.Objects.Select(id);
                        Curve curve = go.Object(0).Geometry() as Curve;
                        if (curve == null)
                        {
                            resObject = go.Get();
                            continue;
                        }

                        // A curve already in the list, as decided by List.Contains, is not added a
                        // second time.
                        if (curvesToStitch.Contains(curve))
                        {
                            resObject = go.Get();
                            continue;
                        }

                        curvesToStitch.Add(curve);
                        resObject = go.Get();
                        continue;
                    }

                    // Enter before any curve is picked is ignored and the prompt repeats; Enter
                    // with at least one curve ends selection.
                    if (resObject == GetResult.Nothing)
                    {
                        if (curvesToStitch.Count == 0)
                        {
                            resObject = go.Get();
                            continue;
                        }
                        break;
                    }

                }
                doc.Objects.UnselectAll();
                conduit.Enabled = false;
            }

            // Save prefs
            Settings.SetBool(ProjectKey, optionProj.CurrentValue);
            Settings.SetDouble(DiameterKey, optionDiam.CurrentValue);
            Settings.SetDouble(MaxDistanceKey, optionMaxDist.CurrentValue);
            // The style is saved from the local variable, since the enum option has no backing
            // object to read from.
            Settings.SetEnumValue(StyleKey, style);
            Settings.SetBool(HolesKey, optionHoles.CurrentValue);

            var rObj = surfaceObjRef.Object();

            if (rObj.Geometry as Curve != null)
            {
                conduit.Enabled = false;
                return Result.Failure;
            }
            
            if(rObj.Geometry as Rhino.Geometry.Mesh != null)
            {
                mesh = rObj.Geometry as Rhino.Geometry.Mesh;
            }
            else
            {
                var b = rObj.Geometry as Rhino.Geometry.Brep;
                // Extrusions and SubDs are converted to a brep; any other non-mesh geometry that
                // isn't a brep ends the command with Failure.
                if (b == null && rObj.Geometry as Rhino.Geometry.Extrusion != null)
                {
                    b = (rObj.Geometry as Rhino.Geometry.Extrusion).ToBrep();
                }
                else if (b == null && rObj.Geometry as Rhino.Geometry.SubD != null)
                {
                    b = (rObj.Geometry as Rhino.Geometry.SubD).ToBrep();
                }
                if (b == null)
                {
                    return Result.Failure;
                }
                brep = b;
            }
            
            // While false, the main result is added as a mesh and the SubD branch below is not
            // taken.
            bool createSubD = false;

            // Looked up once by sanitized name; when it returns null, no curve is built but the
            // command still returns Success.
            var p = sMgr.GetPatternFromSanitizedName(CurrentPattern);
            foreach (var crv in curvesToStitch)
            {
                if (p != null)
                {
                    var settings = new Stitching();
                    settings.ThreadDiam = diam;
                    settings.Style = style;
                    settings.Pattern = p;
                    settings.ProjectOnMesh = project;
                    settings.ProjectionMaxDistance = maxdist;
                    // Depth is minus half the thread diameter: a diameter of 0.250 gives -0.125.
                    settings.Depth = -0.5 * settings.ThreadDiam;
                    settings.Holes = holes;

                    Mesh m = null;
                    Mesh m2 = null;

                    var b = new StitchingBuilder();

                    if (brep != null)
                    {
                        // The builder returns the main mesh and, through m2, an optional second
                        // mesh; both are added with the same attributes, and nothing is added when
                        // the main mesh is null.
                        m = b.Build(brep, crv, settings, out m2);
                    }
                    else
                    {
                        m = b.Build(mesh, crv, settings, out m2);
                    }
                    if (m != null)
                    {
                        var att = CreateOutputAttributes(doc, rObj);
                        if (createSubD)
                        {
                            var subD = SubD.CreateFromMesh(m);
                            doc.Objects.AddSubD(subD, att);
                        }
                        else
                        {
                            doc.Objects.AddMesh(m, att);
                        }
                        if (m2 != null)
                        {
                            doc.Objects.AddMesh(m2, att);
                        }
                    }
                }
            }
            return Result.Success;
        }
    }
}
