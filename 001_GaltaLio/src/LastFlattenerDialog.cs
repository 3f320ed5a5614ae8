/*
 * Drives an interactive flattening of a shoe last inside Rhino: the user picks a bottom curve and
 * two centre lines on the given last mesh, sets options in steppers, and previews the result
 * before baking it to a layer. GenPreview builds a LastFlattener from the picks, copies every
 * option into it, runs Generate and hands the resulting curves, meshes and intersection points to
 * a FlatLastConduit that draws them. Each new pick sets m_flattener to null, so the next preview
 * rebuilds it, while the view controls only change how the conduit draws. Baking needs a generated
 * flattener and takes one of two paths, depending on whether the Zalmedex bridge is active.
 * Stepper values are loaded from and saved to PersistentSettings under fixed keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using Callavo;
using static Callavo.Log;

namespace GaltaLio
{
    /// <summary>
    /// A modal-style Eto dialog; the layout fields are protected and InitializeComponent is
    /// virtual, so a subclass can rearrange or extend the controls.
    /// </summary>
    public class LastFlattenerDialog : Dialog
    {
        protected GroupBox pickGroup;
        protected Expander fineTuneExp;
        protected GroupBox viewGroup;
        protected TableLayout lastLayout;
        protected Button m_pickBottomBtn;
        Button m_pickLastCenterBtn;
        Button m_pickHeelCenterBtn;
        Button m_editBottomBtn;
        Button m_resetBottomBtn;
        protected NumericStepper m_heightStep;
        protected NumericStepper m_thickStep;
        protected NumericStepper m_frontNotchStep;
        protected NumericStepper m_heelNotchStep;
        protected NumericStepper m_tweenDistStep;
        protected NumericStepper m_tweenHeelStep;
        protected NumericStepper m_tweenToeStep;

        protected NumericStepper m_eyestayDistToeStep;
        protected NumericStepper m_eyestayRadiusStep;

        protected NumericStepper m_collarDistFrontStep;
        protected NumericStepper m_bottomRotStep;
        protected NumericStepper m_upperRotStep;
        protected CheckBox m_mirrorBottomCheck;
        protected NumericStepper m_heelHeightStep;
        protected NumericStepper m_leftCollarHeightStep;
        protected NumericStepper m_rightCollarHeightStep;
        protected CheckBox m_showConstrCheck;
        protected CheckBox m_showPretweenCheck;
        protected NumericStepper m_fitMirrorStep;
        protected NumericStepper m_moveMirrorStep;
        protected CheckBox m_showEyestayCollarCheck;
        protected CheckBox m_meshBakeCheck;

        protected Button m_genBtn;
        protected Button m_bakeBtn;

        /// <summary>
        /// The mesh passed to the constructor; the flattener is built on it and bottom-curve edits
        /// are drawn and interpolated on it.
        /// </summary>
        Mesh m_lastMesh;
        Curve m_bottomCrv;
        /// <summary>
        /// Stays null until a linear curve is picked, and GenPreview does nothing while it is null.
        /// </summary>
        LineCurve m_lastCenterCrv;
        LineCurve m_heelCenterCrv;
        RhinoDoc m_doc;

        /// <summary>
        /// Passed on to the flattener as IsLeftShoe each time a flattener is built.
        /// </summary>
        bool m_isLeft;

        /// <summary>
        /// Draws the preview; DisposePreview sets it to null when the dialog closes.
        /// </summary>
        protected FlatLastConduit m_preview;
        /// <summary>
        /// Null until the first successful preview setup and reset to null by every pick; the
        /// height and thickness handlers and the fine-tuning buttons do nothing while it is null.
        /// </summary>
        protected LastFlattener m_flattener;

        /// <summary>
        /// Builds all controls and groups them into pick, size, pattern, tween, fine-tuning, view
        /// and action rows; the stepper ranges set here bound every value the flattener receives.
        /// The edit button starts disabled and is enabled only when GenPreview builds a flattener.
        /// </summary>
        protected virtual void InitializeComponent()
        {
            m_pickBottomBtn = new Button { Text = I18n.Tr("Bottom curve"), Height = 22 };
            m_pickLastCenterBtn = new Button { Text = I18n.Tr("Last center line"), Height = 22 };
            m_pickHeelCenterBtn = new Button { Text = I18n.Tr("Heel center line"), Height = 22 };
            var pickLayout = new TableLayout { Padding = 5, Spacing = new Size(5, 8) };
            pickLayout.Rows.Add(new TableRow(m_pickBottomBtn, m_pickLastCenterBtn, m_pickHeelCenterBtn));
            foreach (var cell in pickLayout.Rows[0].Cells)
                cell.ScaleWidth = true;
            pickGroup = new GroupBox { Text = I18n.Tr("Pick"), Content = pickLayout };

            //last preparation
            var heightLabel = new Label { Text = I18n.Tr("Height") };
            var thickLabel = new Label { Text = I18n.Tr("Thickness") };
            m_heightStep = new NumericStepper { DecimalPlaces = 1, MinValue = -100, MaxValue = 100 };
            m_thickStep = new NumericStepper { DecimalPlaces = 1, MinValue = 0, MaxValue = 100 };
            var prepLayout = new TableLayout { Padding = 2, Spacing = new Size(10, 5) };
            prepLayout.Rows.Add(new TableRow(heightLabel, m_heightStep));
            prepLayout.Rows.Add(new TableRow(thickLabel, m_thickStep));
            var prepGroup = new GroupBox { Text = I18n.Tr("Last preparation"), Content = prepLayout, Padding = 5 };

            //notches
            var frontLabel = new Label { Text = I18n.Tr("Front") };
            var heelLabel = new Label { Text = I18n.Tr("Heel") };
            m_frontNotchStep = new NumericStepper { DecimalPlaces = 2, MinValue = 0, MaxValue = 200 };
            m_heelNotchStep = new NumericStepper { DecimalPlaces = 2, MinValue = 0, MaxValue = 200 };
            var notchLayout = new TableLayout { Padding = 2, Spacing = new Size(10, 5) };
            notchLayout.Rows.Add(new TableRow(frontLabel, m_frontNotchStep));
            notchLayout.Rows.Add(new TableRow(heelLabel, m_heelNotchStep));
            var notchGroup = new GroupBox { Text = I18n.Tr("Notch distances"), Content = notchLayout, Padding = 5 };

            var sizeLayout = TableLayout.HorizontalScaled(5, prepGroup, notchGroup);
            var sizeExp = new Expander { Header = new Label { Text = I18n.Tr("Size options") }, Content = sizeLayout };

            //collar
            m_heelHeightStep = new NumericStepper { DecimalPlaces = 2, MinValue = 1, MaxValue = 100, Increment = 0.5 };
            m_leftCollarHeightStep = new NumericStepper { DecimalPlaces = 2, MinValue = 1, MaxValue = 100, Increment = 0.5 };
            m_rightCollarHeightStep = new NumericStepper { DecimalPlaces = 2, MinValue = 1, MaxValue = 100, Increment = 0.5 };
            m_collarDistFrontStep = new NumericStepper { DecimalPlaces = 0, MinValue = 0, MaxValue = 50 };
            m_showConstrCheck = new CheckBox { Text = I18n.Tr("Show construction curves"), Checked = true };
            var collarLayout = new TableLayout { Padding = 5, Spacing = new Size(10, 5) };
            collarLayout.Rows.Add(new TableRow(new Label { Text = I18n.Tr("Heel height") }, m_heelHeightStep));
            collarLayout.Rows.Add(new TableRow(new Label { Text = I18n.Tr("Lateral collar height") }, m_leftCollarHeightStep));
            collarLayout.Rows.Add(new TableRow(new Label { Text = I18n.Tr("Medial collar height") }, m_rightCollarHeightStep));
            collarLayout.Rows.Add(new TableRow(new Label { Text = I18n.Tr("Distance from front") }, m_collarDistFrontStep));
            collarLayout.Rows.Add(null);
            var collarGroup = new GroupBox { Text = I18n.Tr("Collar curves"), Content = collarLayout };

            //mirror
            m_fitMirrorStep = new NumericStepper { DecimalPlaces = 0, MinValue = 1, MaxValue = 10 };
            m_moveMirrorStep = new NumericStepper { DecimalPlaces = 2, MinValue = -10, MaxValue = 10, Increment = 0.1 };
            var mirrorStepLayout = new TableLayout { Padding = 5, Spacing = new Size(10, 5) };
            var mirrorLayout = new TableLayout { Padding = 5, Spacing = new Size(10, 5) };
            mirrorStepLayout.Rows.Add(new TableRow(new Label { Text = I18n.Tr("Fit mirror line") }, m_fitMirrorStep));
            mirrorStepLayout.Rows.Add(new TableRow(new Label { Text = I18n.Tr("Move mirror line") }, m_moveMirrorStep));
            mirrorLayout.Rows.Add(new TableRow(m_showConstrCheck));
            mirrorLayout.Rows.Add(mirrorStepLayout);
            mirrorLayout.Rows.Add(null);
            var mirrorGroup = new GroupBox { Text = I18n.Tr("Medial mirror"), Content = mirrorLayout };

            //eyestay
            m_eyestayDistToeStep = new NumericStepper { DecimalPlaces = 0, MinValue = 10, MaxValue = 200 };
            m_eyestayRadiusStep = new NumericStepper { DecimalPlaces = 2, MinValue = 1, MaxValue = 20 };
            var eyestayLayout = TableLayout.Horizontal(5, I18n.Tr("Distance from toe"), m_eyestayDistToeStep, I18n.Tr("Radius"), m_eyestayRadiusStep);
            eyestayLayout.Padding = 5;
            var eyestayGroup = new GroupBox { Text = I18n.Tr("Eyestay"), Content = eyestayLayout };

            var patternLayout = new TableLayout();
            patternLayout.Rows.Add(TableLayout.HorizontalScaled(5, collarGroup, mirrorGroup));
            patternLayout.Rows.Add(eyestayGroup);
            var patternExp = new Expander { Header = new Label { Text = I18n.Tr("Pattern options") }, Content = patternLayout };

            //tween
            var tweenDistLabel = new Label { Text = I18n.Tr("Distance blend to tween") };
            var tweenHeelLabel = new Label { Text = I18n.Tr("Heel average curve") };
            var tweenToeLabel = new Label { Text = I18n.Tr("Toe average curve") };
            m_tweenDistStep = new NumericStepper { DecimalPlaces = 0, MinValue = 1, MaxValue = 200 };
            m_tweenHeelStep = new NumericStepper { DecimalPlaces = 0, MinValue = 1, MaxValue = 200 };
            m_tweenToeStep = new NumericStepper { DecimalPlaces = 0, MinValue = 1, MaxValue = 200 };
            var tweenAvgLayout = new TableLayout { Spacing = new Size(10, 5) };
            tweenAvgLayout.Rows.Add(new TableRow(tweenToeLabel, m_tweenToeStep));
            tweenAvgLayout.Rows.Add(new TableRow(tweenHeelLabel, m_tweenHeelStep));
            var tweenDistLayout = new TableLayout { Spacing = new Size(10, 5) };
            tweenDistLayout.Rows.Add(new TableRow(tweenDistLabel, m_tweenDistStep));
            tweenDistLayout.Rows.Add(null);
            var tweenGroup = new GroupBox
            {
                Content = TableLayout.HorizontalScaled(5, tweenAvgLayout, tweenDistLayout),
                Padding = 5
            };
            var tweenExp = new Expander { Content = tweenGroup, Header = new Label { Text = I18n.Tr("Tween options") } };

            //fine tuning
            m_editBottomBtn = new Button { Text = I18n.Tr("Edit"), Height = 22, Enabled = false };
            m_resetBottomBtn = new Button { Text = I18n.Tr("Reset"), Height = 22 };
            var editGroup = new GroupBox
            {
                Content = TableLayout.HorizontalScaled(5, m_editBottomBtn, m_resetBottomBtn, null),
                Padding = 5,
                Text = "Edit bottom curve"
            };
            fineTuneExp = new Expander { Content = editGroup, Header = new Label { Text = "Fine tuning" } };

            //view control
            m_bottomRotStep = new NumericStepper { DecimalPlaces = 0, MinValue = -180, MaxValue = 180, Value = 0 };
            m_upperRotStep = new NumericStepper { DecimalPlaces = 0, MinValue = -180, MaxValue = 180, Value = 0 };
            m_mirrorBottomCheck = new CheckBox { Text = I18n.Tr("Mirror bottom") };
            m_showPretweenCheck = new CheckBox { Text = I18n.Tr("Show original curves") };
            m_showEyestayCollarCheck = new CheckBox { Text = I18n.Tr("Add collar and eyestay") };
            m_meshBakeCheck = new CheckBox { Text = I18n.Tr("Add meshes") };
            var viewLayout = new TableLayout { Padding = 2, Spacing = new Size(10, 5) };
            viewLayout.Rows.Add(new TableRow(new Label { Text = I18n.Tr("Upper rotation") }, m_upperRotStep, new Label { Text = I18n.Tr("Bottom rotation") }, m_bottomRotStep));
            viewLayout.Rows.Add(new TableRow(m_mirrorBottomCheck, m_showPretweenCheck));
            viewGroup = new GroupBox { Text = I18n.Tr("View controls"), Content = viewLayout, Padding = 2 };

            //generate & bake
            m_genBtn = new Button { Text = I18n.Tr("Preview"), Height = 24 };
            m_bakeBtn = new Button { Text = I18n.Tr("Bake"), Height = 24 };
            lastLayout = TableLayout.Horizontal(5, m_showEyestayCollarCheck, m_meshBakeCheck, null, m_genBtn, m_bakeBtn);
            lastLayout.Padding = 5;

            var mainLayout = new TableLayout { Padding = 5 };
            mainLayout.Rows.Add(pickGroup);
            mainLayout.Rows.Add(sizeExp);
            mainLayout.Rows.Add(patternExp);
            mainLayout.Rows.Add(tweenExp);
            mainLayout.Rows.Add(fineTuneExp);
            mainLayout.Rows.Add(viewGroup);
            mainLayout.Rows.Add(lastLayout);
            Content = mainLayout;
            Title = I18n.Tr("Last flattening options");
        }

        /// <summary>
        /// Keys under which ReadSettings and WriteSettings store the stepper values.
        /// </summary>
        readonly string HeightKey = "lastflat.height";
        readonly string ThincknessKey = "lastflat.thickness";

        readonly string FrontNotchKey = "lastflat.frontnotch";
        readonly string HeelNotchKey = "lastflat.heelnotch";

        readonly string TweenDistKey = "lastflat.tweendist";
        readonly string TweenHeelKey = "lastflat.tweenheel"; 
        readonly string TweenToeKey = "lastflat.tweentoe";

        readonly string HeelHeightKey = "lastflat.heelheight";
        readonly string LeftCollarKey = "lastflat.leftcollar";
        readonly string RightCollarKey = "lastflat.rightcollar";
        readonly string FrontDistCollarKey = "lastflat.frontdistcollar";

        readonly string FitMirrorKey = "lastflat.fitmirror";
        readonly string MoveMirrorKey = "lastflat.movemirror";

        readonly string EyestayDistKey = "lastflat.eyestaydist";
        readonly string EyestayRadiusKey = "lastflat.eyestayradius";

        public LastFlattenerDialog(RhinoDoc doc, Mesh lastMesh, bool isLeft, PersistentSettings settings)
        {
            // Runs first because every statement below uses the controls it creates.
            InitializeComponent();
            AutoSize = true;
            DefaultButton = this.m_genBtn;

            m_lastMesh = lastMesh;
            m_isLeft = isLeft;
            // Coloured buttons mark picks still missing; each pick handler sets its button back to
            // the dialog background.
            m_pickBottomBtn.BackgroundColor = Colors.IndianRed;
            m_pickLastCenterBtn.BackgroundColor = Colors.CornflowerBlue;
            m_pickHeelCenterBtn.BackgroundColor = Colors.Magenta; 

            m_doc = doc;

            // Loaded before any ValueChanged handler is attached, so filling the steppers triggers
            // no flattener or preview updates.
            ReadSettings(settings);

            //pattern creator
            m_preview = new FlatLastConduit(doc);
            // Updates only the existing flattener and clears the drawn curves so an outdated
            // outline is not shown; the new shape appears on the next Preview, not here.
            m_heightStep.ValueChanged += (s, e) =>
            {
                if (m_flattener == null) return;
                m_flattener.Height = m_heightStep.Value;
                m_preview?.AllCurves?.Clear();
                m_doc.Views.Redraw();
            };

            m_thickStep.ValueChanged += (s, e) =>
            {
                if (m_flattener == null) return;
                m_flattener.Thickness = m_thickStep.Value;
                m_preview?.AllCurves?.Clear();
                m_doc.Views.Redraw();
            };

            //pick components
            m_pickBottomBtn.Click += (s, e) =>
            {
                // A cancelled pick returns null and leaves the earlier curve and state unchanged.
                var objref = PickComponents(I18n.Tr("Get bottom curve"), ObjectType.Curve);
                if (objref != null)
                {
                    m_bottomCrv = objref.Curve();
                    m_pickBottomBtn.BackgroundColor = BackgroundColor;
                    // Dropping the flattener makes the next GenPreview build a fresh one from the
                    // new curve.
                    m_flattener = null;
                }
            };

            m_pickLastCenterBtn.Click += (s, e) =>
            {
                var objref = PickComponents(I18n.Tr("Get last center line"),ObjectType.Curve);
                if (objref != null)
                {
                    m_pickLastCenterBtn.BackgroundColor = BackgroundColor;
                    m_flattener = null;
                    // A non-LineCurve pick is accepted if it is linear within 0.05 and is replaced
                    // by the straight segment between its ends; otherwise the field stays null and
                    // previewing stays blocked, although the button colour has already been reset.
                    m_lastCenterCrv = objref.Curve() as LineCurve;
                    if (m_lastCenterCrv == null)
                    {
                        var crv = objref.Curve();
                        if (crv.IsLinear(0.05))
                        {
                            m_lastCenterCrv = new LineCurve(crv.PointAtStart, crv.PointAtEnd);
                        }
                        else RhinoApp.WriteLine(I18n.Tr("Selected curve isn't linear"));
                    }
                }
            };

            m_pickHeelCenterBtn.Click += (s, e) =>
            {
                var objref = PickComponents(I18n.Tr("Get heel center line"), ObjectType.Curve);
                if (objref != null)
                {
                    m_pickHeelCenterBtn.BackgroundColor = BackgroundColor;
                    m_flattener = null;
                    m_heelCenterCrv = objref.Curve() as LineCurve;
                    if (m_heelCenterCrv == null)
                    {
                        var crv = objref.Curve();
                        if (crv.IsLinear(0.05))
                        {
                            m_heelCenterCrv = new LineCurve(crv.PointAtStart, crv.PointAtEnd);
                        }
                        else RhinoApp.WriteLine(I18n.Tr("Selected curve isn't linear"));
                    }
                }
            };

            //view control
            m_bottomRotStep.ValueChanged += (s, e) =>
            {
                if (m_preview != null)
                {
                    // The stepper is in degrees and the conduit takes radians, for example 90
                    // becomes about 1.5708.
                    m_preview.BottomRotation = RhinoMath.ToRadians(m_bottomRotStep.Value);
                    m_doc.Views.Redraw();
                }
            };

            m_upperRotStep.ValueChanged += (s, e) =>
            {
                if (m_preview != null)
                {
                    m_preview.UpperRotation = RhinoMath.ToRadians(m_upperRotStep.Value);
                    m_doc.Views.Redraw();
                }
            };

            m_showConstrCheck.CheckedChanged += (s, e) =>
            {
                m_preview.ShowConstruction = m_showConstrCheck.Checked.Value;
                m_doc.Views.Redraw();
            };

            m_mirrorBottomCheck.CheckedChanged += (s, e) =>
            {
                m_preview.MirrorVertical = m_mirrorBottomCheck.Checked.Value;
                m_doc.Views.Redraw();
            };

            m_showPretweenCheck.CheckedChanged += (s, e) =>
            {
                m_preview.ShowPreTweenCurves = m_showPretweenCheck.Checked.Value;
                m_doc.Views.Redraw();
            };

            //generate & bake
            m_genBtn.Click += GenPreview;
            // Uses the layer name from UISettings and closes the dialog after baking.
            m_bakeBtn.Click += (s, e) => BakeClick(m_doc, UISettings.LastFlattenLayerName);

            //fine tunning
            m_editBottomBtn.Click += FineTuneClick;
            m_resetBottomBtn.Click += ResetBottomClick;

            //dispose
            this.Closed += (s, e) => DisposePreview();
        }
        public void DisposePreview()
        {
            if (m_preview != null)
            {
                m_preview.Dispose();
                m_preview = null;
            }
        }

        public void ReadSettings(PersistentSettings settings)
        {
            // The second argument is the value used when the key has not been stored yet.
            m_heightStep.Value = settings.GetInteger(HeightKey, -7);
            m_thickStep.Value = settings.GetDouble(ThincknessKey, 1);
            m_frontNotchStep.Value = settings.GetInteger(FrontNotchKey, 63);
            m_heelNotchStep.Value = settings.GetInteger(HeelNotchKey, 52);

            m_tweenDistStep.Value = settings.GetInteger(TweenDistKey, 5);
            m_tweenHeelStep.Value = settings.GetInteger(TweenHeelKey, 11);
            m_tweenToeStep.Value = settings.GetInteger(TweenToeKey, 6);

            m_heelHeightStep.Value = settings.GetInteger(HeelHeightKey, 80);
            m_leftCollarHeightStep.Value = settings.GetInteger(LeftCollarKey, 66);
            m_rightCollarHeightStep.Value = settings.GetInteger(RightCollarKey, 61);
            m_collarDistFrontStep.Value = settings.GetInteger(FrontDistCollarKey, 18);
            m_fitMirrorStep.Value = settings.GetInteger(FitMirrorKey, 1);
            m_moveMirrorStep.Value = settings.GetInteger(MoveMirrorKey, 0);
            m_eyestayDistToeStep.Value = settings.GetDouble(EyestayDistKey, 80);
            m_eyestayRadiusStep.Value = settings.GetDouble(EyestayRadiusKey, 9);
        }
        public void WriteSettings(PersistentSettings settings)
        {
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so a stepper value
            // of 2.5 is stored as 2.
            settings.SetInteger(HeightKey, Convert.ToInt32(m_heightStep.Value));
            settings.SetDouble(ThincknessKey, m_thickStep.Value);
            settings.SetInteger(FrontNotchKey, Convert.ToInt32(m_frontNotchStep.Value));
            settings.SetInteger(HeelNotchKey, Convert.ToInt32(m_heelNotchStep.Value));

            settings.SetInteger(TweenDistKey, Convert.ToInt32(m_tweenDistStep.Value));
            settings.SetInteger(TweenHeelKey, Convert.ToInt32(m_tweenHeelStep.Value));
            settings.SetInteger(TweenToeKey, Convert.ToInt32(m_tweenToeStep.Value));

            settings.SetInteger(HeelHeightKey, Convert.ToInt32(m_heelHeightStep.Value));
            settings.SetInteger(LeftCollarKey, Convert.ToInt32(m_leftCollarHeightStep.Value));
            settings.SetInteger(RightCollarKey, Convert.ToInt32(m_rightCollarHeightStep.Value));
            settings.SetDouble(FrontDistCollarKey, m_collarDistFrontStep.Value);

            settings.SetInteger(FitMirrorKey, Convert.ToInt32(m_fitMirrorStep.Value));
            settings.SetInteger(MoveMirrorKey, Convert.ToInt32(m_moveMirrorStep.Value));

            settings.SetDouble(EyestayDistKey, m_eyestayDistToeStep.Value);
            settings.SetDouble(EyestayRadiusKey, m_eyestayRadiusStep.Value);
        }
        /// <summary>
        /// PushPickButton hides the dialog while the user picks one object of the given type in the
        /// viewport; the selection is then cleared so the picked object does not stay highlighted.
        /// </summary>
        ObjRef PickComponents(string msg,ObjectType type)
        {
            ObjRef picked = null;
            this.PushPickButton((sender, evt) => { RhinoGet.GetOneObject(msg, false, type, out picked); });
            m_doc.Objects.UnselectAll();
            m_doc.Views.Redraw();
            return picked;
        }

        /// <summary>
        /// Does nothing until the mesh, bottom curve and both centre lines are set. The flattener
        /// is built from the current picks and built again after a new pick; the option values
        /// are copied in on every call.
        /// </summary>
        void GenPreview(object s = null, EventArgs e = null)
        {
            if (m_lastMesh == null || m_bottomCrv == null || m_lastCenterCrv == null || m_heelCenterCrv == null)
                return;
            if (m_flattener == null)
            {
                m_flattener = new LastFlattener(m_lastMesh, m_bottomCrv, m_lastCenterCrv, m_heelCenterCrv);
                m_flattener.IsLeftShoe = m_isLeft;
                m_editBottomBtn.Enabled = true;
            }
            // Every option is copied on each call, so changes made since the last preview take
            // effect without rebuilding the flattener.
            m_flattener.Height = m_heightStep.Value;
            m_flattener.Thickness = m_thickStep.Value;
            m_flattener.FrontNotchDistance = m_frontNotchStep.Value;
            m_flattener.HeelNotchDistance = m_heelNotchStep.Value;
            m_flattener.DistanceBlendToTween = (int)m_tweenDistStep.Value;
            m_flattener.HeelAvgCurve = (int)m_tweenHeelStep.Value;
            m_flattener.ToeAvgCurve = (int)m_tweenToeStep.Value;

            m_flattener.HeelHeight = m_heelHeightStep.Value;
            m_flattener.LeftCollarHeight = m_leftCollarHeightStep.Value;
            m_flattener.RightCollarHeight = m_rightCollarHeightStep.Value;
            m_flattener.DistanceFromFront = m_collarDistFrontStep.Value;
            m_flattener.FitMirrorLine = (int)m_fitMirrorStep.Value;
            m_flattener.MoveMirrorLine = m_moveMirrorStep.Value;

            m_flattener.EyestayToeDist = m_eyestayDistToeStep.Value;
            m_flattener.EyestayRadius = m_eyestayRadiusStep.Value;
            try
            {
                // When Generate returns false, the conduit keeps whatever it showed before.
                if (m_flattener.Generate())
                {
                    // Setting the stepper fires its ValueChanged handler, which converts the value
                    // to radians and passes it to the conduit as UpperRotation.
                    m_upperRotStep.Value = Math.Round(m_flattener.MirrorRotation);
                    m_preview.Enabled = true;
                    // ToDictionary gives the conduit its own dictionary, so clearing AllCurves in
                    // the height and thickness handlers leaves the flattener's Curves intact.
                    m_preview.AllCurves = m_flattener.Curves.ToDictionary(kv => kv.Key, kv => kv.Value);
                    m_preview.Meshes = m_flattener.Meshes;
                    m_preview.FirstPoint = m_flattener.FirstIntersect;
                    m_preview.SecondPoint = m_flattener.SecondIntersect;
                }
            }
            catch (Exception ex)
            {
                Error($"{ex.Message}\n{ex.StackTrace}");
                // After a failed Generate the conduit is hidden; the next successful Generate
                // shows it again.
                m_preview.Enabled = false;
            }
            finally
            {
                // In finally so the progress meter is hidden and the view redrawn after both
                // success and an exception.
                StatusBar.HideProgressMeter();
                m_doc.Views.Redraw();
            }
        }
        /// <summary>
        /// Lets the user reshape the projected bottom curve on the mesh, then rebuilds it and
        /// regenerates the preview.
        /// </summary>
        void FineTuneClick(object s, EventArgs e)
        {
            if (m_flattener == null) return;

            var curve = m_flattener.ProjectedBottomCurve;
            if (curve == null) return;
            // If division fails, pts is null and the lines below throw.
            curve.DivideByCount(35, true, out var pts);
            var points = new List<Point3d>(pts);
            // The first point is appended again so the point list closes on itself, matching the
            // periodic interpolation below.
            points.Add(pts[0]);

            bool confirmed = false;
            this.PushPickButton((p, pp) =>
            {
                // The dialog is hidden during editing; points is interpolated afterwards, so the
                // edit takes effect through this list.
                confirmed = DrawOnMeshUtils.EditCurveOnMesh(m_doc, curve, points, m_lastMesh, curve.Degree);
            });

            if (confirmed)
            {
                // Rebuilt through the edited points on the mesh with the original degree,
                // chord-length periodic knots and tolerance 0.01.
                curve = MathUtils.InterpolateOnMesh(m_lastMesh, points, curve.Degree, CurveKnotStyle.ChordPeriodic, 0.01, -1);
                m_flattener.ProjectedBottomCurve = curve;
                GenPreview();
            }
        }
        void ResetBottomClick(object s, EventArgs e)
        {
            if (m_flattener == null)
                return;
            // Clearing the stored bottom curve discards the hand edit before regenerating.
            m_flattener.ProjectedBottomCurve = null;
            GenPreview();
        }

        /// <summary>
        /// Zalmedex style adds notches and mirrors via ZalmedexBridge; otherwise the conduit's placed
        /// curves are added with their colours.
        /// </summary>
        protected void BakeClick(RhinoDoc doc, string layerName, bool closeDialog = true)
        {
            // Both objects must exist, which means Preview has run at least once since the last
            // pick.
            if (m_preview == null || m_flattener == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Please check your data and preview the curves before baking"));
                return;
            }
            // The layer named by layerName is obtained from CommonUtils before anything is added.
            var layer = CommonUtils.AcquireLayer(doc, layerName);

            if (Callavo.Zalmedex.ZalmedexBridge.IsActive)
                BakeZalmedexStyle(doc, layer);
            else
                BakeCallavoStyle(layer);

            // Meshes are added only when the checkbox is ticked; flat upper and bottom meshes get
            // the conduit's current rotations about its rotation centres, so they line up with the
            // curves baked from the conduit.
            if (m_meshBakeCheck.Checked.GetValueOrDefault())
            {
                foreach(var kvp in m_flattener.Meshes)
                {
                    var attr = doc.CreateDefaultAttributes();
                    attr.LayerIndex = layer.Index;
                    var mesh = kvp.Value;
                    if(kvp.Key == "FlatLeft" || kvp.Key == "FlatRight")
                    {
                        mesh.Rotate(m_preview.UpperRotation, Vector3d.ZAxis, FlatLastConduit.UppRotCenter);
                    }
                    if(kvp.Key == "FlatBottom")
                    {
                        mesh.Rotate(m_preview.BottomRotation, Vector3d.ZAxis, FlatLastConduit.BotRotCenter);
                    }
                    // Each mesh gets a history record tied to the flatten command instance.
                    doc.Objects.AddMesh(mesh, attr, new HistoryRecord(DetlefsFlattenLastCmd.Instance, 0),false,false);
                }
            }

            doc.Views.Redraw();
            // A subclass can pass closeDialog false to bake and keep the dialog open.
            if (closeDialog) Close();
        }

        /// <summary>
        /// Adds each curve the conduit has placed, with its own colour on the target layer.
        /// </summary>
        void BakeCallavoStyle(Layer layer)
        {
            foreach (var (curve, color) in m_preview.PlacedCurves)
            {
                var attr = m_doc.CreateDefaultAttributes();
                attr.LayerIndex = layer.Index;
                attr.ColorSource = ObjectColorSource.ColorFromObject;
                attr.ObjectColor = color;
                var id = m_doc.Objects.Add(curve, attr);
                var obj = m_doc.Objects.FindId(id);
                // If the curve was not added with these attributes, it is added again with default
                // attributes.
                if (obj == null)
                    m_doc.Objects.Add(curve);
            }
        }

        /// <summary>
        /// Adds the bottom, lateral and medial curve sets with notches, adds the shaft curves, and
        /// mirrors the medial and shaft curves across the mirror line through the Zalmedex bridge.
        /// </summary>
        void BakeZalmedexStyle(RhinoDoc doc, Layer layer)
        {
            var objattr = doc.CreateDefaultAttributes();
            // The last curve in each list is the reference; every other curve is added and notched
            // where it crosses that curve. The shared objattr takes the colour given, and its
            // layer and colour source are set before the first call.
            List<Guid> AddLineAndNotches(List<Curve> curves,System.Drawing.Color color, bool isUpper)
            {
                var guids = new List<Guid>();
                var lastidx = curves.Count - 1;
                var lastcrv = curves[lastidx];
                objattr.ObjectColor = color;
                var longerGuid = doc.Objects.Add(m_preview.TransformCurve(lastcrv, isUpper), objattr);
                guids.Add(longerGuid);
                for (int i = 0; i < lastidx; i++)
                {
                    var crv = curves[i];
                    var guid = doc.Objects.Add(m_preview.TransformCurve(crv, isUpper), objattr);
                    guids.Add(guid);
                    var notchGuid = Callavo.Zalmedex.ZalmedexBridge.Creator.CreateNotchIntersection(doc, longerGuid, guid, 4, 4);
                    // Guid.Empty means no notch was made, so there is nothing to restyle.
                    if (notchGuid != Guid.Empty)
                    {
                        doc.Objects.ModifyAttributes(notchGuid, objattr, true);
                    }
                }
                return guids;
            }
            objattr.LayerIndex = layer.Index;
            objattr.ColorSource = ObjectColorSource.ColorFromObject;
            var upperGuids = new List<Guid>();
            if (m_preview != null && m_flattener != null)
            {
                // false selects the bottom placement in TransformCurve; the lateral and medial
                // sets use the upper placement.
                AddLineAndNotches(m_flattener.Curves["Bottom"], m_preview.AllColors["Bottom"],false);
                AddLineAndNotches(m_flattener.Curves["Lateral"], m_preview.AllColors["Lateral"],true);
                // Only the medial set's ids are kept, so only medial curves, not lateral or
                // bottom, are mirrored below.
                upperGuids.AddRange(AddLineAndNotches(m_flattener.Curves["Medial"], m_preview.AllColors["Medial"],true));
                objattr.ObjectColor = m_preview.AllColors["Curve"];
                var crvs = m_flattener.Curves["Curve"];
                foreach(var crv in crvs)
                {
                    var guid = doc.Objects.Add(m_preview.TransformCurve(crv, true), objattr);
                    upperGuids.Add(guid);
                }
                // Construction curves are added only when the checkbox is ticked and are not put
                // in upperGuids, so they are not mirrored.
                if (m_showEyestayCollarCheck.Checked.GetValueOrDefault())
                {
                    foreach (var crv in m_flattener.Curves["ConstructionCrv"])
                    {
                        doc.Objects.AddCurve(m_preview.TransformCurve(crv,true), objattr);
                    }
                }
                // Only the first MirrorCrv curve is used as the mirror line.
                var crvline = m_flattener.Curves["MirrorCrv"][0];
                var lineGuid = doc.Objects.Add(m_preview.TransformCurve(crvline,true), objattr);
                // Each collected medial and shaft curve is mirrored across the line just added; a
                // mirror that was created gets the shared attributes.
                foreach (var upper in upperGuids)
                {
                    var mirrorGuid = Callavo.Zalmedex.ZalmedexBridge.Creator.CreateMirror(doc, lineGuid, upper);

                    if (mirrorGuid != Guid.Empty)
                    {
                        doc.Objects.ModifyAttributes(mirrorGuid, objattr, true);
                    }
                }
            }
        }
    }
}
