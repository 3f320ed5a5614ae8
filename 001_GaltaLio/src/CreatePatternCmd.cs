/*
 * Builds a shape-based stitching pattern from a leading line and planar curves, and stores it by
 * name in the document's stitching manager. The user picks the line's start and end, changing the
 * static DashLength option along the way if wanted, then names the pattern and selects curves.
 * Only curves lying in the world XY plane are kept. The stored pattern becomes the stitch
 * command's current pattern and the panel list is refreshed.
 */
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
    public class CreatePatternCmd : Command
    {
        public CreatePatternCmd()
        {
            Instance = this;
        }

        public static CreatePatternCmd Instance { get; private set; }


        public override string EnglishName => "B_StitchPatternCreate";

        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/utils/#b_stitchpatterncreate";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            var sMgr = StitchingManager.Acquire(doc);

            var getBasePoint = new GetPoint();
            // Accepting nothing lets Enter end the first prompt; resBasePoint is then Nothing, the
            // loop exits and the command cancels.
            getBasePoint.AcceptNothing(true);
            getBasePoint.AcceptEnterWhenDone(true);
            var optDash = new OptionDouble(DashLength);
            int dashListI = getBasePoint.AddOptionDouble(Callavo.I18n.RhinoTr("DashLength"), ref optDash);
            getBasePoint.SetCommandPrompt("Start of leading line: choose the start of the line you want the pattern shape to lay on");
            var resBasePoint = getBasePoint.Get();
            // Repeats while the user changes options: a picked point breaks out, Enter leaves with
            // Nothing, and a non-success CommandResult, such as from Escape, is returned as it is.
            while(resBasePoint != GetResult.Nothing)
            {
                if(getBasePoint.CommandResult() != Result.Success)
                {
                    return getBasePoint.CommandResult();
                }
                int optionIndex = getBasePoint.OptionIndex();
                // The option index is checked before the point result, so a DashLength change only
                // stores the new value and prompts again.
                if (optionIndex == dashListI)
                {
                    DashLength = optDash.CurrentValue;
                }
                else if (resBasePoint == GetResult.Point)
                {
                    break;
                }
                resBasePoint = getBasePoint.Get();
            }

            if (resBasePoint != GetResult.Point)
            {
                return Result.Cancel;
            }
            Point3d basePoint = getBasePoint.Point();
            getBasePoint.SetCommandPrompt("End of leading line");
            // Reusing the same getter keeps the DashLength option on the end-point prompt and
            // draws a dynamic line from the start point.
            getBasePoint.SetBasePoint(basePoint, false);
            getBasePoint.DrawLineFromPoint(basePoint, true);
            var resSecondPoint = getBasePoint.Get();
            // Option changes at the second prompt also update DashLength; any other result drops
            // to the checks below.
            while (resSecondPoint == GetResult.Option && getBasePoint.OptionIndex() == dashListI)
            {
                DashLength = optDash.CurrentValue;
                resSecondPoint = getBasePoint.Get();
            }
            if (getBasePoint.CommandResult() != Result.Success)
            {
                return getBasePoint.CommandResult();
            }
            if (resSecondPoint != GetResult.Point)
            {
                return Result.Cancel;
            }
            Point3d secondPoint = getBasePoint.Point();
            var baseLine = new Line(basePoint, secondPoint);

            var getName = new GetString();
            getName.SetCommandPrompt("Pattern name");
            getName.Get();
            if (getName.CommandResult() != Result.Success)
            {
                return getName.CommandResult();
            }
            var name = getName.StringResult();

            if (sMgr.Patterns.ContainsKey(name))
            {
                RhinoApp.WriteLine("Pattern already exists");
                return Result.Failure;
            }

            // Nothing may be selected; in that case no curves are found and the command ends as
            // cancelled.
            if (RhinoGet.GetMultipleObjects("Select stitch patterns", true, ObjectType.Curve, out ObjRef[] refObjs) == Result.Success)
            {
                if (refObjs != null && refObjs.Length > 0)
                {
                    List<Curve> planarCurves = new List<Curve>();
                    foreach (ObjRef objRef in refObjs)
                    {
                        Curve rc = objRef.Object().Geometry as Curve;
                        // Curves not lying in world XY are dropped without a message; if none
                        // remain, nothing is stored and the result is Cancel.
                        if (rc.IsInPlane(Plane.WorldXY))
                            planarCurves.Add(rc);
                    }
                    if (planarCurves.Count > 0)
                    {
                        // DashLength is read after both point prompts, so a change made at either
                        // prompt is used here.
                        var stitchPattern = StitchingPattern.CreateShape(baseLine, planarCurves.ToArray(), DashLength);
                        stitchPattern.Name = name;
                        sMgr.Patterns[name] = stitchPattern;
                        CreateStitchingCmd.CurrentPattern = name;
                        StitchingPanel.RefreshPatternList(doc);
                        return Result.Success;
                    }
                }
            }

            return Result.Cancel;
        }

        /// <summary>
        /// Static, so the last dash length is kept across runs of the command in the same session.
        /// </summary>
        public static double DashLength { get; set; } = 1.0;
    }
}
