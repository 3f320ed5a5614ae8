/*
 * Sets the UV canvas size on the selected meshes, SubDs or polysurfaces, either scaling their UVs
 * to the new size or only replacing the stored size. The starting value comes from the objects'
 * stored UV info. In an interactive run, an Eto dialog asks for the size and whether to scale. In
 * a scripted run, only a number is read and scaling stays on. Each object's rebuilt UV info is
 * then written back to that object.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Eto;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;

namespace GaltaLio
{
    [System.Runtime.InteropServices.Guid("7dedb63d-7221-4c56-bdb7-b574ef1a7272")]
    public class ScaleUvCanvasCmd : ExceptionSafeCommand
    {
        static ScaleUvCanvasCmd _instance;
        public ScaleUvCanvasCmd()
        {
            _instance = this;
        }

        public static ScaleUvCanvasCmd Instance => _instance;

        public override string EnglishName => "B_ScaleUvCanvas";

        protected override string CommandContextHelpUrl => "http://uv-plugin-docs.example/docs/uvedit/#b_scaleuvcanvas";

        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var objs = new List<RhinoObject>();
            // Used when none of the selected objects carries UV info.
            double canvasSize = 500.0;
            bool scaleUvs = true;

            using (var go = new GetObject())
            {
                go.SetCommandPrompt("Please select the meshes to scale the objects");
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD | ObjectType.Brep;
                var geCommand = GetResult.Option;
                while (geCommand == GetResult.Option)
                    geCommand = go.GetMultiple(0, 0);

                if (geCommand != GetResult.Object)
                    return Rhino.Commands.Result.Nothing;
                var count = go.ObjectCount;
                for (int i = 0; i < count; i++)
                {
                    objs.Add(go.Object(i).Object());
                    // Each object that has user data overwrites canvasSize, so the last such
                    // object sets the dialog's starting value; e.g. sizes 200 then 800 give 800.
                    var ud = UvInfoUserData.GetUserData(objs[i]);
                    if (ud != null)
                        canvasSize = ud.CanvasSize;
                }
            }
            // Scripted runs skip the dialog, so scaleUvs keeps its initial value of true.
            if (mode == RunMode.Interactive)
            {
                var dlg = new CanvasSizeDialog(canvasSize);
                dlg.ShowModal();
                // Closing the dialog any way other than OK leaves Result at Cancel, so the command
                // cancels.
                if (dlg.Result != DialogResult.Ok)
                    return Result.Cancel;
                canvasSize = dlg.CanvasSize;
                scaleUvs = dlg.ScaleUv;
            }
            else
            {
                using (var gn = new GetNumber())
                {
                    gn.SetCommandPrompt("Provide canvas size");
                    var geres = gn.Get();
                    // A number is used as given; cancel cancels, and any other result, such as
                    // Enter with no number, fails the command.
                    if (geres == GetResult.Number)
                    {
                        canvasSize = gn.Number();
                    }
                    else if (geres == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }
                    else
                    {
                        return Result.Failure;
                    }
                }

            }

            // Both branches write back per object and differ only in which UvUtils call builds the
            // UV info.
            if (scaleUvs)
            {
                for (int i = 0; i < objs.Count; i ++)
                {
                    var uvInfos = UvUtils.ScaleCanvas(objs[i], canvasSize);
                    UvUtils.ReplaceUvs(doc, objs[i], uvInfos);
                }
            }
            else
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    var uvInfos = UvUtils.SetCanvasSize(objs[i], canvasSize);
                    UvUtils.ReplaceUvs(doc, objs[i], uvInfos);
                }
            }

            return Rhino.Commands.Result.Success;
        }


    }
    /// <summary>
    /// Modal Eto form that returns a canvas size and a scale-UVs flag. The caller reads Result to
    /// tell OK apart from any other way of closing the form.
    /// </summary>
    class CanvasSizeDialog : Dialog
    {
        /// <summary>
        /// Starts at Cancel; only OnOkClicked sets it to Ok.
        /// </summary>
        public DialogResult Result { get; set; } = DialogResult.Cancel;
        Label m_canvasLbl = new Label();
        NumericStepper m_canvasStep = new NumericStepper();
        CheckBox m_scaleCheck = new CheckBox();
        Button m_okBtn = new Button();
        Button m_cancelBtn = new Button();

        void InitComponent(double canvasSize)
        {
            Title = Callavo.I18n.Tr("Set canvas size");
            m_canvasLbl.Text = Callavo.I18n.Tr("Canvas size");
            // Seeded with the size read from the objects, or with the default.
            m_canvasStep.Value = canvasSize;
            m_scaleCheck.Text = Callavo.I18n.Tr("Scale UVs");
            // Checked by default, which matches the scripted path, where scaling always happens.
            m_scaleCheck.Checked = true;
            m_cancelBtn.Text = Callavo.I18n.Tr("Cancel");
            m_okBtn.Text = Callavo.I18n.Tr("OK");
            var stack = new StackLayout();
            stack.Padding = 5;
            stack.Spacing = 5;
            stack.Items.Add(TableLayout.Horizontal(5, m_canvasLbl, m_canvasStep)); 
            stack.Items.Add(m_scaleCheck);
            // The null cell takes the spare width, so the buttons sit at the right.
            stack.Items.Add(TableLayout.Horizontal(5, null, m_cancelBtn, m_okBtn));
            Content = stack;
            // Pressing Enter triggers OK.
            DefaultButton = m_okBtn;
        }
        public double CanvasSize =>  m_canvasStep.Value;
        /// <summary>
        /// An unchecked or indeterminate box both read as false.
        /// </summary>
        public bool ScaleUv => m_scaleCheck.Checked.GetValueOrDefault();

        public CanvasSizeDialog(double canvasSize)
        {
            InitComponent(canvasSize);
            m_okBtn.Click += OnOkClicked;
            m_cancelBtn.Click += OnCancelClicked;
        }

        void OnCancelClicked(object sender, EventArgs e)
        {
            Close();
        }

        void OnOkClicked(object sender, EventArgs e)
        {
            Result = DialogResult.Ok;
            Close();
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus goes to the stepper once the form is shown, so the size can be typed at once.
            m_canvasStep.Focus();
        }
    }

}
