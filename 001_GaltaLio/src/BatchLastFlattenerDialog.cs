using System;
using System.Collections.Generic;
using Eto.Forms;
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
    /// LastFlattenerDialog for several lasts. Each last is added with its own bottom curve and
    /// centre lines; Bake all then flattens them in turn with the one set of options in the dialog
    /// and bakes each last's curves to its own layer, numbered after the flatten layer.
    /// </summary>
    public class BatchLastFlattenerDialog : LastFlattenerDialog
    {
        readonly List<(Mesh Last, Curve Bottom, LineCurve LastCenter, LineCurve HeelCenter)> m_lasts = new List<(Mesh, Curve, LineCurve, LineCurve)>();
        ListBox m_lastList;
        Button m_addBtn;
        Button m_removeBtn;
        Button m_bakeAllBtn;
        RhinoDoc m_batchDoc;
        bool m_batchIsLeft;

        public BatchLastFlattenerDialog(RhinoDoc doc, Mesh last, bool isLeft, PersistentSettings settings) : base(doc, last, isLeft, settings)
        {
            m_batchDoc = doc;
            m_batchIsLeft = isLeft;
            DefaultButton = m_bakeAllBtn;
            m_addBtn.Click += (s, e) => AddLast();
            m_removeBtn.Click += (s, e) =>
            {
                var index = m_lastList.SelectedIndex;
                if (index < 0) return;
                m_lasts.RemoveAt(index);
                m_lastList.Items.RemoveAt(index);
            };
            m_bakeAllBtn.Click += (s, e) => BakeAll();
        }

        /// <summary>
        /// The single-last picks, fine tuning, preview and bake make way for the list of lasts and
        /// Bake all.
        /// </summary>
        protected override void InitializeComponent()
        {
            base.InitializeComponent();
            m_lastList = new ListBox { Height = 80 };
            m_addBtn = new Button { Text = I18n.Tr("Add last"), Height = 22 };
            m_removeBtn = new Button { Text = I18n.Tr("Remove"), Height = 22 };
            pickGroup.Text = I18n.Tr("Lasts");
            pickGroup.Content = new TableLayout { Padding = 5, Spacing = new Eto.Drawing.Size(5, 5), Rows = { new TableRow(new TableCell(m_lastList, true), new TableLayout { Spacing = new Eto.Drawing.Size(5, 5), Rows = { m_addBtn, m_removeBtn, null } }) } };
            fineTuneExp.Visible = false;
            m_genBtn.Visible = false;
            m_bakeBtn.Visible = false;
            m_bakeAllBtn = new Button { Text = I18n.Tr("Bake all"), Height = 24 };
            lastLayout.Rows[0].Cells.Add(m_bakeAllBtn);
            Title = I18n.Tr("Batch last flattening options");
        }

        /// <summary>
        /// Asks for a last mesh, its bottom curve, last centre line and heel centre line. A last in
        /// the wrong position or a centre line that isn't linear within 0.05 is not added.
        /// </summary>
        void AddLast()
        {
            ObjRef lastRef = null, bottomRef = null, lastCenterRef = null, heelCenterRef = null;
            this.PushPickButton((s, e) =>
            {
                if (RhinoGet.GetOneObject(I18n.Tr("Get last mesh"), false, ObjectType.Mesh, out lastRef) != Rhino.Commands.Result.Success ||
                    RhinoGet.GetOneObject(I18n.Tr("Get bottom curve"), false, ObjectType.Curve, out bottomRef) != Rhino.Commands.Result.Success ||
                    RhinoGet.GetOneObject(I18n.Tr("Get last center line"), false, ObjectType.Curve, out lastCenterRef) != Rhino.Commands.Result.Success)
                    lastRef = null;
                else
                    RhinoGet.GetOneObject(I18n.Tr("Get heel center line"), false, ObjectType.Curve, out heelCenterRef);
            });
            m_batchDoc.Objects.UnselectAll();
            m_batchDoc.Views.Redraw();
            var last = lastRef?.Mesh();
            if (last == null || heelCenterRef == null)
                return;
            if (!GradingUtils.CheckShoeLastPosition(last))
            {
                RhinoApp.WriteLine(GradingUtils.WrongInputString);
                return;
            }
            var lastCenter = ToLine(lastCenterRef.Curve());
            var heelCenter = ToLine(heelCenterRef.Curve());
            if (lastCenter == null || heelCenter == null)
                return;
            m_lasts.Add((last, bottomRef.Curve(), lastCenter, heelCenter));
            m_lastList.Items.Add(I18n.Tr("Last") + " " + m_lasts.Count);
        }

        /// <summary>The same check LastFlattenerDialog makes on its centre lines.</summary>
        static LineCurve ToLine(Curve crv)
        {
            if (crv is LineCurve line)
                return line;
            if (crv.IsLinear(0.05))
                return new LineCurve(crv.PointAtStart, crv.PointAtEnd);
            RhinoApp.WriteLine(I18n.Tr("Selected curve isn't linear"));
            return null;
        }

        /// <summary>
        /// Flattens each last with the dialog's options and bakes it to "layer n" through the
        /// conduit, as Bake does for one last; a last that fails is reported and skipped. The dialog
        /// closes after the last one.
        /// </summary>
        void BakeAll()
        {
            if (m_lasts.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Please add the lasts to flatten"));
                return;
            }
            for (int i = 0; i < m_lasts.Count; i++)
            {
                var item = m_lasts[i];
                m_flattener = new LastFlattener(item.Last, item.Bottom, item.LastCenter, item.HeelCenter)
                {
                    IsLeftShoe = m_batchIsLeft,
                    Height = m_heightStep.Value,
                    Thickness = m_thickStep.Value,
                    FrontNotchDistance = m_frontNotchStep.Value,
                    HeelNotchDistance = m_heelNotchStep.Value,
                    DistanceBlendToTween = (int)m_tweenDistStep.Value,
                    HeelAvgCurve = (int)m_tweenHeelStep.Value,
                    ToeAvgCurve = (int)m_tweenToeStep.Value,
                    HeelHeight = m_heelHeightStep.Value,
                    LeftCollarHeight = m_leftCollarHeightStep.Value,
                    RightCollarHeight = m_rightCollarHeightStep.Value,
                    DistanceFromFront = m_collarDistFrontStep.Value,
                    FitMirrorLine = (int)m_fitMirrorStep.Value,
                    MoveMirrorLine = m_moveMirrorStep.Value,
                    EyestayToeDist = m_eyestayDistToeStep.Value,
                    EyestayRadius = m_eyestayRadiusStep.Value
                };
                bool generated = false;
                try
                {
                    generated = m_flattener.Generate();
                }
                catch (Exception ex)
                {
                    Error($"{ex.Message}\n{ex.StackTrace}");
                }
                finally
                {
                    StatusBar.HideProgressMeter();
                }
                if (!generated)
                {
                    RhinoApp.WriteLine(I18n.Tr("Could not flatten") + " " + m_lastList.Items[i].Text);
                    continue;
                }
                m_upperRotStep.Value = Math.Round(m_flattener.MirrorRotation);
                m_preview.Enabled = true;
                m_preview.AllCurves = m_flattener.Curves;
                m_preview.Meshes = m_flattener.Meshes;
                m_preview.FirstPoint = m_flattener.FirstIntersect;
                m_preview.SecondPoint = m_flattener.SecondIntersect;
                // The conduit places the curves that Bake adds when it draws.
                m_batchDoc.Views.Redraw();
                BakeClick(m_batchDoc, UISettings.LastFlattenLayerName + " " + (i + 1), false);
            }
            Close();
        }
    }
}
