/*
 * Grades a last and its dependent geometries to a target size. PrepareGradingData gathers the
 * grading data while a display conduit is alive. The target size and iteration limit come from a
 * semi-modal dialog when run interactively, or from command-line prompts otherwise. ExecuteGrading
 * repeats a scaling step until the error reaches the tolerance or the iteration cap. The transform
 * built up by those steps is then applied to the other selected geometries. The graded copies are
 * added to the document, with modifier data copied and ownership updated for the dependent ones.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;
using Eto.Forms;
using Eto.Drawing;
using static Callavo.GradingUtils;

namespace GaltaLio
{
    /// <summary>
    /// GradeGeometry command
    /// </summary>
    [System.Runtime.InteropServices.Guid("e8d71c49-474e-4337-9dcc-f68148a19bf8")]
    public class GradeGeometryCmd : ExceptionSafeCommand
    {
        // Singleton
        static GradeGeometryCmd _instance;

        // Settings keys
        public const string MaxIterationsKey = "maxiterations";

        /// <summary>
        /// Null means the user is asked whether to accept a grading that did not converge; a value
        /// skips that prompt and is returned as the answer.
        /// </summary>
        protected bool? m_acceptGrading = null;

        /// the only instance of the GradeGeometryCmd command.
        public static GradeGeometryCmd Instance
        {
            get { return _instance; }
        }


        public GradeGeometryCmd()
        {
            // The static Instance points at the object created last.
            _instance = this;
        }

        public override string EnglishName
        {
            get { return "B_GradeGeometry"; }
        }

        protected override string OutputName
        {
            get { return "graded"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return "https://docs.example/last/#b_gradegeometry"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Set up the required grading data for the procedure
            LastGradingData gd = null;
            Mesh lastMesh = null;
            RhinoObject lastObj = null;

            List<SizeItem> targetSizes;

            // A macro run's answer is not kept for the next run.
            m_acceptGrading = null;

            // Create and reside custom conduit
            using (var conduit = new CustomDisplayConduit(doc))
            {
                // Prepare data for grading based on code execution settings
                if (!PrepareGradingData(doc, mode, out lastObj, out gd, out lastMesh, conduit))
                {
                    return Result.Failure;
                }

                Result res;

                // Run the interactive or macro based function
                if (mode == RunMode.Interactive)
                {
                    // Each path fills targetSizes with one item, and only the first item is used
                    // below.
                    res = RunInteractive(doc, gd, lastMesh, out targetSizes);

                }
                else
                {
                    res = RunMacro(doc, gd, out targetSizes);
                }

                if (res != Result.Success)
                {
                    return res;
                }

            } // Conduit disposed

            // Resulting geometries intialization
            List<GeometryBase> gradedOtherGeoms = new List<GeometryBase>();
            // Built in the same order as gd.OtherObjs, so index i below pairs each graded geometry
            // with its source object.
            foreach (var item in gd.OtherObjs)
            {
                gradedOtherGeoms.Add(item.Geometry());
            }

            // The conduit is already disposed here, so no custom display is active while grading
            // runs.
            if (!ExecuteGrading(lastMesh, targetSizes[0], gd, ref gradedOtherGeoms, out GeometryBase gradedLast))
            {
                return Result.Failure;
            }

            if (gradedLast == null)
            {
                return Result.Failure;
            }

            var gradedLastAtt = CreateOutputAttributes(doc, lastObj, targetSizes[0].Name);
            doc.Objects.Add(gradedLast, gradedLastAtt);

            //Add objs
            for (int i = 0; i < gd.OtherObjs.Length; i++)
            {
                var gradedOtherGeom = gradedOtherGeoms[i];
                var gradedGeomAtt = CreateOutputAttributes(doc, gd.OtherObjs[i].Object(), targetSizes[0].Name);

                //copy modifier data over
                Modifier.CopyModifiers(gradedGeomAtt, gd.OtherObjs[i]);

                var gradedGeomId = doc.Objects.Add(gradedOtherGeom, gradedGeomAtt);

                //update ownership
                var gradedGeomObj = doc.Objects.Find(gradedGeomId);
                if (gradedGeomObj != null)
                    Modifier.SetOwner(gradedGeomObj);
            }

            // If we got up to here I would expect things to be ok
            return Result.Success;
        }

        /// <summary>
        /// Gets the target size from the grading dialog. The stored iteration limit (default 50) is
        /// put into gradingData before the dialog opens, and the value gradingData holds after the
        /// dialog is accepted is saved back. Cancelling the dialog saves nothing.
        /// </summary>
        protected virtual Result RunInteractive(RhinoDoc doc, LastGradingData gradingData, Mesh lastgeo, out List<SizeItem> targetSizes)
        {
            targetSizes = new List<SizeItem>();

            // Get other grading info through show-semi-model window
            gradingData.MaxIterations = Settings.GetInteger(MaxIterationsKey, 50);

            using (var dlgShow = new GradeGeometryDialog(lastgeo, gradingData))
            {
                if (!dlgShow.ShowSemiModal(doc, RhinoEtoApp.MainWindow))
                {
                    return Result.Cancel;
                }

                // Grab the result
                targetSizes.Add(dlgShow.TargetSize);
            }

            Settings.SetInteger(MaxIterationsKey, gradingData.MaxIterations);

            return Result.Success;
        }

        protected virtual Result RunMacro(RhinoDoc doc, LastGradingData gradingData, out List<SizeItem> targetSizes)
        {
            // Macro runs cannot answer a dialog, so acceptance is set here and AskAcceptGrading
            // returns it without prompting.
            m_acceptGrading = true;

            targetSizes = new List<SizeItem>();


            // Need objects to grade but those will no longer be poked or moved
            using (var go = new GetObject())
            {
                // Ignores any existing selection so the geometries to grade are always chosen at
                // this prompt.
                go.DisablePreSelect();
                go.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Mesh | ObjectType.SubD;

                go.SetCommandPrompt(Callavo.I18n.Tr("Please select geometries you want to grade like the selected last"));
                GetResult gs = go.GetMultiple(0, 0);

                // Only Cancel stops here; any other result goes on with whatever objects were
                // picked.
                if (gs == GetResult.Cancel)
                {
                    return Result.Cancel;
                }

                gradingData.OtherObjs = go.Objects();
            }

            doc.Objects.UnselectAll();
            doc.Views.Redraw();


            using (var gn = new GetNumber())
            {
                gn.SetCommandPrompt(Callavo.I18n.Tr("Please input maximum number of iterations"));
                GetResult gt = gn.Get();

                if (gt != GetResult.Number)
                {
                    return Result.Cancel;
                }

                // The number is truncated to an int, so entering 12.7 gives 12 iterations.
                gradingData.MaxIterations = (int)gn.Number();
            }

            if(!GetTargetGradingData(out SizeItem targetSize))
            {
                return Result.Cancel;
            }

            targetSizes.Add(targetSize);

            return Result.Success;
        }

        /// <summary>
        /// Reads length and girth from two prompts into a new size item's Measures as (length,
        /// girth), the same order as the grading data's origin measures. Returns false if either
        /// prompt does not return a number.
        /// </summary>
        protected bool GetTargetGradingData(out SizeItem targetSize)
        {
            targetSize = new SizeItem(new Point2d(), false, null);
            double len = 0, perim = 0;
            using (var gn = new GetNumber())
            {
                gn.SetCommandPrompt(Callavo.I18n.Tr("Please input geometry length"));
                GetResult gt = gn.Get();

                if (gt != GetResult.Number)
                    return false;

                len = gn.Number();
            }

            using (var gn = new GetNumber())
            {
                gn.SetCommandPrompt(Callavo.I18n.Tr("Please input target geometry fitting/ball girth"));
                GetResult gt = gn.Get();

                if (gt != GetResult.Number)
                    return false;

                perim = gn.Number();
            }

            targetSize.Measures = new Point2d(len, perim);
            return true;

        }

        /// <summary>
        /// Grades a duplicate of lastGeometry, so the input is left untouched. Each iteration
        /// updates the geometry, the current measures, the last line and the total transform.
        /// Returns false only when the user rejects a result that did not converge.
        /// </summary>
        public bool ExecuteGrading(GeometryBase lastGeometry, SizeItem size, LastGradingData data, ref List<GeometryBase> otherGeoms, out GeometryBase gradedGeometry)
        {
            gradedGeometry = lastGeometry.Duplicate();
            double error = double.PositiveInfinity;
            Transform totalTransform = Transform.Identity;
            var currentMeasures = new Point2d(data.OriginLength, data.OriginPerimeter);
            var lastLine = new LineCurve(data.OriginalLastLine);

            Rhino.UI.StatusBar.ShowProgressMeter(0, data.MaxIterations, "Grading size: " + size.Name, true, true);

            int iteration = 0;
            // The error starts at infinity and the do-while runs at least once; the loop stops
            // when the error is at or below the tolerance or after MaxIterations passes.
            do
            {
                iteration++;
                error = PerformScalingIteration(ref gradedGeometry, ref currentMeasures, size.Measures, ref lastLine, ref totalTransform, data);
                Rhino.UI.StatusBar.UpdateProgressMeter(iteration, true);
            } while (error > data.Tolerance && iteration < data.MaxIterations);

            Rhino.UI.StatusBar.HideProgressMeter();

            // The reached measures are passed so the prompt can show the length and girth that
            // were found.
            if (!AskAcceptGrading(data, iteration, error, currentMeasures.X, currentMeasures.Y))
            {
                return false;
            }

            RhinoApp.WriteLine(" \n \n");

            // Apply the accumulated transformation to the dependant geometries
            ScaleDependantGeometries(ref otherGeoms, totalTransform, data.TargetToolingHeight, true, 1e-05);
            return true;
        }

        /// <summary>
        /// Asks for confirmation only when the loop used every allowed iteration and the error is
        /// still above tolerance; a result that meets the tolerance on the last pass is accepted
        /// without a prompt. Answering No makes ExecuteGrading, and so the command, fail.
        /// </summary>
        protected virtual bool AskAcceptGrading(LastGradingData data, int count, double error, double currLen = 0, double currPer = 0)
        {
            if (m_acceptGrading.HasValue)
            {
                return m_acceptGrading.Value;
            }

            if (count == data.MaxIterations && error > data.Tolerance)
            {
                var answer = Rhino.UI.Dialogs.ShowMessage(
                    "Could not properly find a fitting grading with the given parameters.\n" + Callavo.I18n.Tr("Do you want to use the best grade found? ") + "( " + Callavo.I18n.Tr("length") + "=" + currLen.ToString() + ", " + Callavo.I18n.Tr("fitting") + "=" + currPer.ToString() + ")",
                    Callavo.I18n.Tr("Last grading error"),
                    ShowMessageButton.YesNo,
                    ShowMessageIcon.Information);

                if (answer == ShowMessageResult.No)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
