/*
 * Lets the user pick points on a mesh, subD, surface or brep and adds an interpolated curve that
 * follows that geometry. The picked object is converted to one mesh once. Both the live preview in
 * DynamicDraw and the final curve are built by InterpolateOnMesh from the same point list, degree
 * and fit tolerance. Picking runs until Enter, Close or Esc, and the chosen degree and fit
 * tolerance are saved to settings afterwards unless the command was cancelled. The added curve
 * carries user data holding the source object id, degree, knot style and picked points.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Collections.Generic;
using System.Drawing;

namespace GaltaLio
{
    public class RefitCurveOnMeshCmd : ExceptionSafeCommand
    {
        public RefitCurveOnMeshCmd()
        {
            Instance = this;
        }
        public static RefitCurveOnMeshCmd Instance { get; private set; }

        public override string EnglishName => "B_DrawCrvOnMesh";
        protected override string CommandContextHelpUrl =>
            "https://docs.example/meshgen/#b_drawcrvonmesh";

        private const string DegreeKey = "draw-degree";
        private const string FitToleranceKey = "draw-fittol";
        /// <summary>
        /// Pull value given to InterpolateOnMesh for the preview only; the final curve passes -1
        /// instead.
        /// </summary>
        internal const int PullTolerance = 20000;
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var feedbackColor = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;

            ObjRef objRef = null;
            // Id of the picked document object, stored in the output curve's user data; it refers
            // to that object, not to the converted mesh.
            System.Guid meshId = System.Guid.Empty;
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select mesh, subD, surface or brep to draw on"));
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Surface | ObjectType.SubD;
                var getResult = go.Get();
                if (getResult != GetResult.Object)
                {
                    return Result.Nothing;
                }
                objRef = go.Object(0);
                meshId = go.Object(0).ObjectId;
            }

            // Non-mesh input is turned into a mesh here, and every later pick and interpolation
            // uses this mesh.
            Mesh mesh = MeshUtils.ToMesh(objRef.Object());
            if (mesh == null) { return Result.Failure; }

            doc.Objects.UnselectAll();

            List<Point3d> points = new List<Point3d>();
            OptionInteger optDegree = new OptionInteger(Settings.GetInteger(DegreeKey, 3));
            // The default fit tolerance is five times the model absolute tolerance, e.g. 0.05 for
            // a tolerance of 0.01.
            OptionDouble optFitTolerance = new OptionDouble(Settings.GetDouble(FitToleranceKey, doc.ModelAbsoluteTolerance * 5.0));
            using (GetPoint gp = new GetPoint())
            {
                gp.DynamicDraw += (s, e) =>
                {
                    if (points.Count != 0)
                    {
                        List<Point3d> tempPoints = new List<Point3d>(points);
                        // The cursor position is appended only if it lies farther than the
                        // absolute tolerance from the last picked point, so hovering over that
                        // point does not feed a duplicate to the interpolation.
                        if (e.CurrentPoint.DistanceTo(points[points.Count - 1]) > doc.ModelAbsoluteTolerance)
                        {
                            tempPoints.Add(e.CurrentPoint);
                        }
                        // At least two points are needed for a curve; with one picked point and
                        // the cursor on it, only the X markers are drawn.
                        if (tempPoints.Count > 1)
                        {
                            Curve crv = MathUtils.InterpolateOnMesh(mesh, tempPoints, optDegree.CurrentValue, CurveKnotStyle.Chord, optFitTolerance.CurrentValue, PullTolerance);
                            if (crv != null)
                            {
                                e.Display.DrawCurve(crv, feedbackColor, 3);
                            }
                        }
                    }
                    e.Display.DrawPoint(e.CurrentPoint, PointStyle.X, 3, System.Drawing.Color.Black);
                    foreach (Point3d item in points)
                    {
                        e.Display.DrawPoint(item, PointStyle.X, 3, System.Drawing.Color.Black);
                    }
                };
                int optionIndex = -1;
                gp.AddOptionInteger(I18n.RhinoTr("Degree"), ref optDegree);
                gp.AddOptionDouble(I18n.RhinoTr("FitTolerance"), ref optFitTolerance);
                gp.AcceptNothing(true);
                gp.AcceptUndo(true);
                // Picks are constrained to the mesh, so every stored point lies on it.
                gp.Constrain(mesh, false);
                GetResult getRes = GetResult.Point;
                // The loop continues only while getRes is Point; Enter returns Nothing and leaves
                // it, keeping the points picked so far.
                while (getRes == GetResult.Point)
                {
                    getRes = gp.Get();
                    if (getRes == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }
                    if (getRes == GetResult.Point)
                    {
                        Point3d pnt = gp.Point();
                        points.Add(pnt);
                        gp.AddSnapPoint(pnt);
                        // Close is added once, when the second point exists; until then
                        // optionIndex stays -1, so no option index can match it.
                        if (points.Count >= 2 && optionIndex < 0)
                        {
                            optionIndex = gp.AddOption(I18n.RhinoTr("Close"));
                        }
                    }
                    else if (getRes == GetResult.Option)
                    {
                        if (gp.OptionIndex() == optionIndex)
                        {
                            // Appending the first point closes the list, e.g. A, B, C becomes A,
                            // B, C, A.
                            points.Add(points[0]);
                            break;
                        }
                        // Degree or FitTolerance was changed through its ref option; resetting
                        // getRes keeps the loop going.
                        getRes = GetResult.Point;
                    }
                    else if (getRes == GetResult.Undo)
                    {
                        if (points.Count > 0)
                        {
                            points.RemoveAt(points.Count - 1);
                        }
                        // When undo drops the count below 2, the options are rebuilt without
                        // Close. Undoing further leaves Close hidden because it is already
                        // gone.
                        if (points.Count < 2 && optionIndex >= 0)
                        {
                            optionIndex = -1;
                            gp.ClearCommandOptions();
                            gp.AddOptionInteger(I18n.RhinoTr("Degree"), ref optDegree);
                            gp.AddOptionDouble(I18n.RhinoTr("FitTolerance"), ref optFitTolerance);
                        }
                        getRes = GetResult.Point;
                    }
                }
            }
            // Reached on Enter or Close; Esc returns earlier and leaves the stored values
            // unchanged.
            Settings.SetInteger(DegreeKey, optDegree.CurrentValue);
            Settings.SetDouble(FitToleranceKey, optFitTolerance.CurrentValue);

            // A single point yields no curve, and the command ends with Nothing.
            if (points.Count > 1)
            {
                Curve crv = MathUtils.InterpolateOnMesh(mesh, points, optDegree.CurrentValue, CurveKnotStyle.Chord, optFitTolerance.CurrentValue, -1);
                if (crv == null) { return Result.Failure; }

                ObjectAttributes att = doc.CreateDefaultAttributes();
                att.UserData.Add(new DrawOnMeshUserData
                {
                    Mesh = meshId,
                    Degree = optDegree.CurrentValue,
                    Style = CurveKnotStyle.Chord,
                    Points = points,
                });

                var guid = doc.Objects.AddCurve(crv, att);
                doc.Objects.Select(guid);
                return Result.Success;
            }
            return Result.Nothing;
        }
    }
}
