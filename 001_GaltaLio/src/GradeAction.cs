/*
 * Grades a set of document objects to another size by scaling them from a reference object called
 * the last. Initialize gathers grading data from the last and sets the current and target size to
 * the size inferred from its length. The panel edits sizes, style, target length and ball
 * perimeter, iteration count, tooling height and mode, and most of these changes call
 * RecomputeScale. RecomputeScale runs ExecuteGrading and caches the total transform. Apply copies
 * each object, scaling the last with that cached transform and every other object through
 * ScaleDependantGeometries, then replaces the result in the document.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using static Callavo.GradingUtils;

namespace GaltaLio
{
    public class GradeAction : AbstractAction
    {
        /// <summary>
        /// Decimal places for the size steppers; the dimension steppers use two, which matches the
        /// two-decimal rounding of targets in OnSizeChanged.
        /// </summary>
        private const int DecimalPlacesSizeUpDown = 1;

        public override AbstractAction.Kind ActionKind => AbstractAction.Kind.Grade;
        private const int DecimalPlacesDimUpDown = 2;

        /// <summary>
        /// Size table that converts sizes into measures; OnStyleChanged and Read choose it among
        /// the UK, French, US and Mondopoint tables, with UK as the fallback.
        /// </summary>
        SizeStyle m_style = UkGradeTable;
        private Callavo.GradingUtils.LastGradingData m_gradingData;
        /// <summary>
        /// Target length and ball perimeter are passed to ExecuteGrading as a Point2d (length,
        /// ball); Initialize sets both to the last's own measures.
        /// </summary>
        private double m_targetLength = -1;
        private double m_targetBall = -1;
        private double m_targetSize;
        private double m_currentSize;
        private bool m_expanded;
        private ActionObject m_last;
        /// <summary>
        /// Cached result of the last grading run; Unset means it must be recomputed, which Apply
        /// does on demand.
        /// </summary>
        private Transform m_totalScale = Transform.Unset;

        private const string LastObjectKey = "gradeact.lastobject";
        private const string TargetSizeKey = "gradeact.targetsize";
        private const string CurrentSizeKey = "gradeact.currentsize";
        private const string StylePresetKey = "gradeact.stylepreset";
        private const string TargetLenKey = "gradeact.targetlen";
        private const string TargetPerimeterKey = "gradeact.targetperimeter";
        private const string TargetHeightKey = "gradeact.targetheight";
        private const string OriginLengthKey = "gradeact.gradingdata.originlength";
        private const string OriginPerimeterKey = "gradeact.gradingdata.originperimeter";
        private const string MaxIterationsKey = "gradeact.gradingdata.maxiterations";
        private const string LastLineKey = "gradeact.gradingdata.lastline";
        private const string MeshPlaneKey = "gradeact.gradingdata.meshplane";
        private const string ToolingUniformScaleKey = "gradeact.gradingdata.toolinghomoscale";
        private const string ExpanderKey = "gradeact.expander";
        public ActionObject Last { get => m_last; set => m_last = value; }

        public static AbstractAction.Descriptor ThisDesc = new AbstractAction.Descriptor()
        {
            Name = "Grade",
            Description = "Grade a set of objects basing on a last",
            ActionKind = AbstractAction.Kind.Grade
        };

        public GradeAction(Guid last) : base()
        {
            Name = "Grade";
            // Only the id is kept; Create passes Guid.Empty and Initialize later replaces it with
            // the picked last.
            m_last = new ActionObject() { Id = last };
        }

        public static new AbstractAction Create()
        {
            return new GradeAction(Guid.Empty);
        }

        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            if (m_last is null || !actObj.IsValid) return null;

            var obj = doc.Objects.Find(actObj.Id);
            if (obj is null) return null;

            // The scale is computed lazily; if grading the last fails, no object is changed and
            // null is returned.
            if (m_totalScale == Transform.Unset && !RecomputeScale(doc)) return null;

            // Transforming the object
            var origGeom = actObj.GetGeometry<GeometryBase>(doc);
            // This directly scaled copy is kept only when the object being graded is the last
            // itself.
            var resultGeom = origGeom.Duplicate();
            resultGeom.Transform(m_totalScale);

            // We scale dependent geometries only if the selected objects does not contain the Last 
            if (actObj.Id != m_last.Id)
            {
                // Other objects are scaled from an unscaled copy by ScaleDependantGeometries,
                // which receives the total scale together with the tooling height and the uniform
                // or cage mode; the list holds just this one geometry.
                List<GeometryBase> originalDependantGeoms = new List<GeometryBase>() { origGeom.Duplicate() };
                ScaleDependantGeometries(ref originalDependantGeoms, m_totalScale, m_gradingData.TargetToolingHeight, m_gradingData.ToolingUniformScale);
                resultGeom = originalDependantGeoms[0];
            }

            AddOrReplaceInRhinoDoc(doc, actObj, resultGeom);

            return Links[actObj];
        }


        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            return null;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            var ui = GradingUI.Create(DecimalPlacesSizeUpDown, DecimalPlacesDimUpDown);
            var table = ui.MeasuresGbx.Content as TableLayout;
            table.Rows.Add(new TableRow(
                ui.TargetHeightLbl,
                TableLayout.HorizontalScaled(5,
                ui.TargetHeightUpDown,
                TableLayout.Horizontal(5, ui.ModeLbl, ui.ModeCombo))));

            // The expander state lives in a field so it survives rebuilding the panel and is saved
            // by Write.
            ui.AdvancedExpander.Expanded = m_expanded;
            ui.AdvancedExpander.ExpandedChanged += (s, e) => { m_expanded = ui.AdvancedExpander.Expanded; };

            ui.TargetSizeUpDown.Value = m_targetSize;
            ui.CurrentSizeUpDown.Value = m_currentSize;
            ui.SizeStyleCombo.SelectedKey = m_style.PresetName;
            ui.MaxIterUpDown.Value = m_gradingData.MaxIterations;
            ui.TargetBallLenUpDown.Value = m_targetBall;
            ui.TargetLenUpDown.Value = m_targetLength;
            ui.TargetHeightUpDown.Value = m_gradingData.TargetToolingHeight;
            ui.CurrBallLenUpDown.Value = m_gradingData.OriginPerimeter;
            ui.CurrLenUpDown.Value = m_gradingData.OriginLength;

            // Each change flips the flag rather than reading the key; with only the two keys
            // Uniform and Cage, a flip matches the new selection.
            ui.ModeCombo.SelectedKey = (m_gradingData.ToolingUniformScale) ? I18n.Tr("Uniform") : I18n.Tr("Cage");
            ui.ModeCombo.SelectedKeyChanged += (s, e) =>
            {
                Edit(() =>
                {
                    m_gradingData.ToolingUniformScale = !m_gradingData.ToolingUniformScale;
                });
            };

            ui.SetNumericSteppers();

            ui.SizeStyleCombo.SelectedKeyChanged += (s, e) =>
            {
                Edit(() =>
                {
                    OnStyleChanged(doc, ui);
                    RecomputeScale(doc);
                });
                // The steppers take the new style's range and sizes once the edit has run, as their
                // own edits cannot be queued while it runs.
                ui.SetNumericSteppers();
                ui.CurrentSizeUpDown.Value = m_currentSize;
                ui.TargetSizeUpDown.Value = m_targetSize;
            };
            // A size change stores the size and then derives target length and ball through
            // OnSizeChanged, overwriting any targets entered by hand.
            ui.CurrentSizeUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_currentSize = ui.CurrentSizeUpDown.Value;
                    OnSizeChanged(doc, ui);
                });
            };
            ui.TargetSizeUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_targetSize = ui.TargetSizeUpDown.Value;
                    OnSizeChanged(doc, ui);
                });
            };
            ui.MaxIterUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_gradingData.MaxIterations = (int)ui.MaxIterUpDown.Value;
                    RecomputeScale(doc);
                });
            };
            // Target length and ball can also be set directly, bypassing the size table; only the
            // scale is recomputed.
            ui.TargetLenUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_targetLength = ui.TargetLenUpDown.Value;
                    RecomputeScale(doc);
                });
            };
            ui.TargetBallLenUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_targetBall = ui.TargetBallLenUpDown.Value;
                    RecomputeScale(doc);
                });
            };
            // Tooling height is stored without a recompute; Apply passes it to
            // ScaleDependantGeometries.
            ui.TargetHeightUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_gradingData.TargetToolingHeight = ui.TargetHeightUpDown.Value;
                });
            };
            // The pick runs outside Edit; only a successful plane fit opens an edit in
            // OnBallPicked.
            ui.BallPickBtn.Click += (s, e) =>
            {
                OnBallPicked(doc);
            };

            return new ModifierLayout()
            {
                Rows =
                {
                    ui.SizeLayout,
                    ui.AdvancedExpander,
                    null
                }
            };
        }

        private void OnBallPicked(RhinoDoc doc)
        {
            // Three points picked on the last mesh define the ball plane; if the fit fails, the
            // grading data is left as it was.
            PickBallPlane(m_last.GetGeometry<Mesh>(doc), out var pa, out var pb, out var pmid);

            var res = Plane.FitPlaneToPoints(new List<Point3d>() { pa, pb, pmid }, out Plane ballplane);
            if (res == PlaneFitResult.Success)
            {
                Edit(() =>
                {
                    m_gradingData.SetBallPlane(ballplane);
                    // The origin perimeter is re-measured against the new plane before the scale
                    // is recomputed, so the targets are compared with the new measure.
                    m_gradingData.OriginPerimeter = GetPerimeter(m_last.GetGeometry<GeometryBase>(doc), m_gradingData);
                    RecomputeScale(doc);
                });
            }
        }

        private void OnStyleChanged(RhinoDoc doc, GradingUI ui)
        {

            SizeStyle style = UkGradeTable;
            // Index 0 and any unlisted index keep the UK table.
            switch (ui.SizeStyleCombo.SelectedIndex)
            {
                case 1: style = FrenchGradeTable; break;
                case 2: style = USGradeTable; break;
                case 3: style = MondoPointGradeTable; break;
            }

            m_style = style;

            // Switching tables re-infers the current size from the last's length and resets the
            // target to it, so a style change starts with target and current size equal.
            m_currentSize = InferCurrentSizeByLength(m_style, m_gradingData.OriginLength);
            m_targetSize = m_currentSize;

            OnSizeChanged(doc, ui);
        }

        /// <summary>
        /// Sizes are read from the fields, which the steppers and the style change both set. Target
        /// length and ball are rounded to two decimals; if the measures are invalid, the previous
        /// targets are kept.
        /// </summary>
        private void OnSizeChanged(RhinoDoc doc, GradingUI ui)
        {
            var res = GetTargetMeasures(m_style, m_currentSize, m_targetSize, m_gradingData.OriginLength, m_gradingData.OriginPerimeter);
            if (res.IsValid)
            {
                // Math.Round rounds half to even by default; for example, 265.456 becomes 265.46
                // and 2.125 becomes 2.12.
                m_targetLength = Math.Round(res.X, 2);
                m_targetBall = Math.Round(res.Y, 2);
            }

            RecomputeScale(doc);
        }

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);

            // The last is replaced only when a dictionary is stored for it; otherwise the current
            // m_last stays.
            if (dict.ContainsKey(LastObjectKey))
            {
                var lastdict = dict.GetDictionary(LastObjectKey);
                if (lastdict is not null)
                {
                    m_last = new ActionObject();
                    m_last.Read(lastdict);
                }
            }

            m_targetSize = dict.GetDouble(TargetSizeKey, m_targetSize);
            m_currentSize = dict.GetDouble(CurrentSizeKey, m_currentSize);

            // An absent or empty name keeps the current style, while an unknown non-empty name
            // falls back to UK.
            string stylename = dict.GetString(StylePresetKey, string.Empty);
            if (!string.IsNullOrEmpty(stylename))
            {
                if (stylename == FrenchGradeTable.PresetName) { m_style = FrenchGradeTable; }
                else if (stylename == USGradeTable.PresetName) { m_style = USGradeTable; }
                else if (stylename == MondoPointGradeTable.PresetName) { m_style = MondoPointGradeTable; }
                else m_style = UkGradeTable;
            }

            // Grading data is rebuilt on each Read from the stored plane, and every later field
            // uses the new object's value as its default.
            Plane meshPlane = DefaultMeshPlane;
            dict.TryGetPlane(MeshPlaneKey, ref meshPlane);
            m_gradingData = new LastGradingData(meshPlane, 0.001, 0);
            m_gradingData.OriginLength = dict.GetDouble(OriginLengthKey, m_gradingData.OriginLength);
            m_gradingData.OriginPerimeter = dict.GetDouble(OriginPerimeterKey, m_gradingData.OriginPerimeter);
            m_gradingData.MaxIterations = dict.GetInteger(MaxIterationsKey, m_gradingData.MaxIterations);
            m_targetLength = dict.GetDouble(TargetLenKey, m_targetLength);
            m_targetBall = dict.GetDouble(TargetPerimeterKey, m_targetBall);
            m_gradingData.TargetToolingHeight = dict.GetDouble(TargetHeightKey, m_gradingData.TargetToolingHeight);
            m_gradingData.ToolingUniformScale = dict.GetBool(ToolingUniformScaleKey, m_gradingData.ToolingUniformScale);
            // The last line is stored as two points under the key suffixed with 0 and 1, matching
            // Write.
            var linePa = dict.GetPoint3d($"{LastLineKey}0");
            var linePb = dict.GetPoint3d($"{LastLineKey}1");
            var lastline = new LineCurve(new Line(linePa, linePb));
            m_gradingData.OriginalLastLine = lastline;

            m_expanded = dict.GetBool(ExpanderKey, m_expanded);
        }

        public override ArchivableDictionary Write()
        {
            var dict = base.Write();

            if (m_last is not null)
            {
                var lastdict = m_last.Write();
                dict.Set(LastObjectKey, lastdict);
            }
            dict.Set(TargetSizeKey, m_targetSize);
            dict.Set(CurrentSizeKey, m_currentSize);
            // An empty preset name is not written, so Read then keeps its current style.
            if (!string.IsNullOrEmpty(m_style.PresetName))
            {
                dict.Set(StylePresetKey, m_style.PresetName);
            }
            dict.Set(OriginLengthKey, m_gradingData.OriginLength);
            dict.Set(OriginPerimeterKey, m_gradingData.OriginPerimeter);
            dict.Set(MaxIterationsKey, m_gradingData.MaxIterations);
            dict.Set(TargetLenKey, m_targetLength);
            dict.Set(TargetPerimeterKey, m_targetBall);
            dict.Set(TargetHeightKey, m_gradingData.TargetToolingHeight);
            dict.Set(ExpanderKey, m_expanded);
            dict.Set($"{LastLineKey}0", m_gradingData.OriginalLastLine.PointAtStart);
            dict.Set($"{LastLineKey}1", m_gradingData.OriginalLastLine.PointAtEnd);
            // The mesh plane is written and Read passes it to the constructor, falling back to
            // DefaultMeshPlane when absent.
            dict.Set(MeshPlaneKey, m_gradingData.MeshPlane);
            dict.Set(ToolingUniformScaleKey, m_gradingData.ToolingUniformScale);
            return dict;
        }

        private bool RecomputeScale(RhinoDoc doc)
        {
            var preview = new List<GeometryBase>();
            // The preview list and the second output are discarded; only the total transform is
            // kept.
            var res = ExecuteGrading(Last.GetGeometry<GeometryBase>(doc), m_gradingData, new Rhino.Geometry.Point2d(m_targetLength, m_targetBall), out preview, out var _, out var totalScale);
            if (!res)
            {
                // Resetting the cache to Unset makes the next Apply try the grading again.
                m_totalScale = Transform.Unset;
                return false;
            }

            m_totalScale = totalScale;
            return true;
        }

        public override bool Initialize(RhinoDoc doc, RunMode mode)
        {
            // Returns false and leaves every field untouched when the grading data cannot be
            // prepared.
            if (!PrepareGradingData(doc, mode, out var lastObj, out var gradingData, out var _, null)) return false;

            // Targets start at the last's own measures, and the target size equals the inferred
            // current size.
            m_targetBall = gradingData.OriginPerimeter;
            m_targetLength = gradingData.OriginLength;
            m_gradingData = gradingData;

            m_currentSize = InferCurrentSizeByLength(m_style, m_gradingData.OriginLength);
            m_targetSize = m_currentSize;

            Last = new ActionObject() { Id = lastObj.Id };

            return true;
        }
    }
}
