/*
 * SafeRun collects closed curves, and SortAndTransformCurves groups them into outer boundaries,
 * each with its nested holes, its plane and two plane transforms. A second prompt loops: on every
 * pass it rebuilds a wireframe preview for each boundary and attaches any picked curve that lies
 * inside a boundary as a guide. Enter ends the loop, and the meshes are generated again, moved
 * back to their planes and added; Escape adds nothing. GenerateMesh is virtual, so a derived
 * command can change the mesher while keeping this flow.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using Callavo;

namespace GaltaLio
{
    // '평면 사각형 메쉬 생성' 명령은 입력된 닫힌 커브로 평면 메쉬를 생성하는 역할을 합니다.
    // 이는 MeshUtils.CreatePlanarQuadMesh 및 관련 함수들을 활용해 지정된 커브(외곽선 및 구멍)로부터 메쉬를 만들어냅니다.
    // 사용자는 닫힌 커브와 가이드 커브를 선택하고, 메쉬 밀도(간격)를 입력하여 미리보기를 확인합니다.
    // 미리보기 및 결과 생성 과정에서 각 커브의 평면을 계산하여 좌표 변환을 거칩니다.
    public class PlanarQuadMeshCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Holds the most recently constructed instance; only the public constructor sets it.
        /// </summary>
        static PlanarQuadMeshCmd _instance;

        public PlanarQuadMeshCmd()
        {
            _instance = this;
        }

        // 상속받는 Command(가령 PlanarTriMeshCmd)가 PlanarQuadMeshCmd._instance를 덮어쓰지 않게
        // protected 빈 base 생성자로 우회.
        protected PlanarQuadMeshCmd(int _) { }


        ///<summary>The only instance of the B_PlanarQuadMesh command.</summary>
        public static PlanarQuadMeshCmd Instance => _instance;

        public override string EnglishName => "B_PlanarQuadMesh";

        protected override string CommandContextHelpUrl => "https://plugin-docs.example/docs/meshgen/#b_planarquadmesh-b_planartrimesh";

        /// <summary>
        /// The boundary, holes and guides arrive already moved into world XY; the caller moves the
        /// mesh back with WorldToPlane.
        /// </summary>
        protected virtual Mesh GenerateMesh(Curve crv, List<Curve> holes, List<Curve> guides, double edgeLength, double tolerance)
        {
            return MeshUtils.CreatePlanarQuadMesh(crv, holes, guides, edgeLength, tolerance);
        }

        // crvA가 crvB를 포함하는지 판정 — crvB 시작점이 내부 또는 경계 위에 있고 두 곡선이 교차하지 않아야 함.
        public bool CurveContains(Curve crvA, Curve crvB, Plane cplane, double tolerance)
        {
            // Only the start point of crvB is classified, so the collision test is what rejects
            // partial overlap. For example, a loop whose start lies inside crvA but which crosses
            // crvA's edge collides and returns false.
            var containment = crvA.Contains(crvB.PointAtStart, cplane, tolerance);
            if ((containment == PointContainment.Inside ||
                containment == PointContainment.Coincident) &&
                !Rhino.Geometry.Curve.PlanarCurveCollision(crvA, crvB, cplane, tolerance))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // 곡선 정리 부분
        private Dictionary<Curve, CurveTransformData> SortAndTransformCurves(List<Curve> input, double tolerance)
        {
            // Keys are curves already moved to world XY; the matching OriginalCurve stays in its
            // own plane for later containment tests.
            Dictionary<Curve, CurveTransformData> dict = new Dictionary<Curve, CurveTransformData>();
            // The loop runs backward so removing entries ahead of i does not shift curves that are
            // still to be visited.
            for (int i = input.Count - 1; i >= 0; i--)
            {
                Curve curA = input[i];
                bool removed = false;
                // A curve that is not planar is skipped here and again in the second loop, so it
                // gets no mesh.
                if (curA.TryGetPlane(out Plane cplane))
                {
                    Rhino.Geometry.Transform toXY = Rhino.Geometry.Transform.PlaneToPlane(cplane, Plane.WorldXY);
                    Rhino.Geometry.Transform fromXY = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, cplane);
                    Curve cur = curA.Duplicate() as Curve;

                    if (cur != null)
                    {
                        cur.Transform(toXY);

                        for (int j = input.Count - 1; j >= 0; j--)
                        {
                            if (i != j)
                            {
                                // A duplicate is used because ContainsProjected may swap it for a
                                // projected copy, which is then stored as the hole.
                                Curve curB = input[j].Duplicate() as Curve;
                                if (ContainsProjected(curA, ref curB, cplane, tolerance))
                                {
                                    input.RemoveAt(j);
                                    // Removing an entry before i shifts curA down by one, so i is
                                    // decremented to keep pointing at curA.
                                    if (j < i) i--;

                                    curB.Transform(toXY);

                                    // cur is created once per outer iteration, so the first hole
                                    // found creates the entry and later holes of the same curA are
                                    // appended to it.
                                    if (dict.TryGetValue(cur, out var d))
                                    {
                                        var hs = d.Holes;
                                        hs.Add(curB);
                                    }
                                    else
                                    {
                                        dict[cur] = new CurveTransformData
                                        {
                                            OriginalCurve = curA,
                                            Holes = new List<Curve> { curB },
                                            Plane = cplane,
                                            WorldToPlane = fromXY,
                                            PlaneToWorld = toXY
                                        };
                                        // Marks curA to be removed from input, so the second loop
                                        // does not add it again as a boundary without holes.
                                        removed = true;
                                    }
                                }
                            }
                        }
                        if (removed)
                        {
                            input.RemoveAt(i);
                        }
                    }
                }
            }

            // Add remaining outer curves
            for (int i = 0; i < input.Count; i++)
            {
                Curve curOut = input[i];
                if (curOut.TryGetPlane(out Plane cplane))
                {
                    Rhino.Geometry.Transform toXY = Rhino.Geometry.Transform.PlaneToPlane(cplane, Plane.WorldXY);
                    Rhino.Geometry.Transform fromXY = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, cplane);

                    // OriginalCurve is copied before the transform. The input curve itself is then
                    // moved to XY in place and used as the key.
                    var data = new CurveTransformData
                    {
                        OriginalCurve = curOut.Duplicate() as Curve,
                    };

                    curOut.Transform(toXY);

                    data.Holes = new List<Curve>();
                    data.Plane = cplane;
                    data.WorldToPlane = fromXY;
                    // PlaneToWorld holds the plane-to-XY transform and WorldToPlane the reverse,
                    // and the rest of the class uses them in that sense.
                    data.PlaneToWorld = toXY;

                    dict[curOut] = data;
                }
            }

            return dict;
        }

        /// <summary>
        /// littleCurve is passed by ref so the caller keeps the projected version when a projection
        /// was needed.
        /// </summary>
        bool ContainsProjected(Curve bigCurve, ref Curve littleCurve, Plane plane, double tol)
        {
            // 곡선이 평면 위에 있지 않으면 평면에 투영.
            if (!littleCurve.IsInPlane(plane))
            {
                littleCurve = Rhino.Geometry.Curve.ProjectToPlane(littleCurve, plane);
            }

            if (CurveContains(bigCurve, littleCurve, plane, tol))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// One entry per boundary: its plane, its holes and guides in XY, and the transforms
        /// between the curve's plane and XY.
        /// </summary>
        class CurveTransformData
        {
            // Input
            public Curve OriginalCurve;
            public List<Curve> Holes = new List<Curve>();
            public List<Curve> GuideCurves = new List<Curve>();
            public Plane Plane;

            // Output
            public Transform PlaneToWorld;
            public Transform WorldToPlane;
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<Curve> crvs = new List<Curve>();

            // Select closed curves
            using (GetObject getCurve = new GetObject())
            {
                getCurve.SetCommandPrompt(I18n.Tr("Please select closed curve to mesh"));

                getCurve.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                getCurve.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;

                // At least one curve is required, with no upper limit, because a maximum of 0
                // means no limit.
                GetResult bres = getCurve.GetMultiple(1, 0);
                if (bres != GetResult.Object)
                {
                    return Result.Nothing;
                }
                int nongoods = 0;
                for (int i = 0; i < getCurve.ObjectCount; i++)
                {
                    var c = getCurve.Object(i).Curve();
                    // Curves that fail IsClosed are counted and skipped, and a single message
                    // reports that some were left out.
                    if (!c.IsClosed)
                    {
                        nongoods++;
                        continue;
                    }
                    crvs.Add(c);
                }

                if (nongoods > 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("Some curves were skipped"));
                }
            }

            // crvs is changed in place: curves taken as holes are removed from it.
            Dictionary<Curve, CurveTransformData> objCurves = SortAndTransformCurves(crvs, doc.ModelAbsoluteTolerance);

            // Edge length comes from settings with a default of 2.0.
            OptionDouble edgeLength = new OptionDouble(Settings.GetDouble(EdgeLengthKey, 2.0));

            using (GetObject getCurves = new GetObject())
            using (PreviewConduit conduit = new PreviewConduit(doc))
            {
                // Accepting nothing lets Enter return Nothing, which ends the loop and leads to
                // the final generation.
                getCurves.AcceptNothing(true);
                getCurves.GeometryFilter = ObjectType.Curve;
                getCurves.SetCommandPrompt(I18n.Tr("Select edge loop curves"));

                getCurves.AddOptionDouble(I18n.RhinoTr("EdgeLength"), ref edgeLength);
            

                GetResult gres = GetResult.Option;

                // Option and Object results keep the loop going, so each option change or guide
                // pick rebuilds the preview on the next pass.
                while (gres != GetResult.Cancel && gres != GetResult.Nothing)
                {

                    getCurves.DisablePreSelect();

                    // The previous preview is cleared first, then every boundary is meshed again
                    // with the current edge length and guides.
                    conduit.PreviewMeshes.Clear();
                    foreach (var kvp in objCurves)
                    {
                        Mesh mesh = GenerateMesh(kvp.Key, kvp.Value.Holes, kvp.Value.GuideCurves, edgeLength.CurrentValue, doc.ModelAbsoluteTolerance);
                        if (mesh != null)
                        {
                            // The mesh is built in XY, so it is moved back onto the boundary's
                            // plane before it is shown.
                            mesh.Transform(kvp.Value.WorldToPlane);
                            conduit.PreviewMeshes.Add(mesh);
                        }
                    }

                    doc.Views.Redraw();

                    gres = getCurves.GetMultiple(1, 0);
                    if (gres == GetResult.Object)
                    {
                        for (int i = 0; i < getCurves.ObjectCount; i++)
                        {
                            Curve cur = getCurves.Object(i).Curve();

                            foreach (var kvp in objCurves)
                            {
                                Curve curDup = cur.Duplicate() as Curve;
                                // A fixed tolerance of 0.01 is used here instead of the model
                                // tolerance. A picked curve is tested against every boundary and
                                // is added to each boundary that contains it.
                                if (ContainsProjected(kvp.Value.OriginalCurve, ref curDup, kvp.Value.Plane, 0.01))
                                {
                                    // The guide is moved into the same XY frame as the boundary
                                    // and holes it will be meshed with.
                                    curDup.Transform(kvp.Value.PlaneToWorld);
                                    kvp.Value.GuideCurves.Add(curDup);
                                }
                            }
                        }
                    }
                }
                // Cancel returns before the edge length is saved and before any mesh is added.
                if (gres == GetResult.Cancel)
                {
                    return Result.Nothing;
                }
            }

            // 마지막 사용한 옵션 저장
            Settings.SetDouble(EdgeLengthKey, edgeLength.CurrentValue);

            foreach (var kvp in objCurves)
            {
                Curve curve = kvp.Key;
                // The meshes are regenerated rather than taken from the preview, so they use the
                // final edge length and guides.
                var mesh = GenerateMesh(curve, kvp.Value.Holes, kvp.Value.GuideCurves, edgeLength.CurrentValue, doc.ModelAbsoluteTolerance);
                if (mesh != null)
                {
                    mesh.Transform(kvp.Value.WorldToPlane);
                    doc.Objects.Add(mesh);
                }
            }

            return Rhino.Commands.Result.Success;
        }


        const string EdgeLengthKey = "edge_length";

        /// <summary>
        /// Draws the preview wireframes while the command runs. Dispose only turns the conduit off,
        /// which is what the using block in SafeRun relies on.
        /// </summary>
        class PreviewConduit : CallavoDisplayConduit, System.IDisposable
        {
            public List<Mesh> PreviewMeshes = new List<Mesh>();
            public System.Drawing.Color PreviewColor;

            public PreviewConduit(RhinoDoc doc) : base(doc)
            {
                Enabled = true;
                // The feedback color is read once, when the conduit is created.
                PreviewColor = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;
            }

            public void Dispose()
            {
                this.Enabled = false;
            }

            protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
            {
                if (!IsValidDoc(e)) return;
                base.CalculateBoundingBox(e);

                foreach (var m in PreviewMeshes)
                {
                    // Each preview mesh's box is added so the view does not clip the preview.
                    e.IncludeBoundingBox(m.GetBoundingBox(false));
                }
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;
                base.PostDrawObjects(e);

                foreach (var m in PreviewMeshes)
                {
                    // Only wireframes are drawn, in the feedback color, so the preview stays
                    // separate from real objects.
                    e.Display.DrawMeshWires(m, PreviewColor);
                }
            }
        }
    }
}
