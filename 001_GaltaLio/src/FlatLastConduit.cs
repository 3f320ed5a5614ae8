/*
 * Draws keyed groups of curves and meshes in a Rhino viewport after objects are drawn, plus up to
 * two marker points. Callers fill AllCurves and Meshes by key, and each key selects its color from
 * AllColors and its material from AllMaterials, both built in the constructor. Curves are drawn as
 * rotated and optionally mirrored copies, and each redraw rebuilds PlacedCurves from those copies
 * so other code can read what was last shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Callavo;
using Point3d = Rhino.Geometry.Point3d;
using RectangleF = System.Drawing.RectangleF;
using Size = Eto.Drawing.Size;

namespace GaltaLio
{
    public class FlatLastConduit : CallavoDisplayConduit, IDisposable
    {
        /// <summary>
        /// Curves under the "Bottom" key rotate about BotRotCenter; all other curves, and the
        /// marker points, rotate about UppRotCenter.
        /// </summary>
        public static readonly Point3d UppRotCenter = new Point3d(250, 0, 0);
        public static readonly Point3d BotRotCenter = new Point3d(250, -100, 0);

        public DisplayMaterial BasicDisplayMat;
        /// <summary>
        /// Angles are passed to RhinoCommon rotation calls, so they are in radians.
        /// </summary>
        public double UpperRotation;
        public double BottomRotation;
        public bool MirrorVertical;
        public bool ShowPreTweenCurves;
        public bool MirrorHorizontal;
        /// <summary>
        /// Plane(origin, normal) with a Y normal reflects across y = -100, so a point at y = -50
        /// maps to y = -150.
        /// </summary>
        private Plane m_vertMirrorPlane;
        /// <summary>
        /// X normal through x = 400 reflects across that line, so a point at x = 250 maps to x =
        /// 550.
        /// </summary>
        private Plane m_horzMirrorPlane;

        /// <summary>
        /// Every key used in AllCurves must exist here, because drawing indexes AllColors directly
        /// and would throw on an unknown key.
        /// </summary>
        public Dictionary<string, System.Drawing.Color> AllColors = new Dictionary<string, System.Drawing.Color>();
        public Dictionary<string, DisplayMaterial> AllMaterials = new Dictionary<string, DisplayMaterial>();
        public Dictionary<string, List<Curve>> AllCurves = new Dictionary<string, List<Curve>>();
        public Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        public List<(Curve, System.Drawing.Color)> PlacedCurves = new List<(Curve, System.Drawing.Color)>();

        public bool ShowConstruction = true;
        public Point3d FirstPoint = Point3d.Unset;
        public Point3d SecondPoint = Point3d.Unset;

        public FlatLastConduit(RhinoDoc doc) : base(doc)
        {
            AllColors["Lateral"] = UISettings.FlatLateralColor.ToSystemDrawing();
            AllColors["Medial"] = UISettings.FlatMedialColor.ToSystemDrawing();
            AllColors["Bottom"] = UISettings.FlatBottomColor.ToSystemDrawing();
            AllColors["Curve"] = UISettings.FlatOtherColor.ToSystemDrawing();
            AllColors["ConstructionCrv"] = UISettings.FlatConstructionColor.ToSystemDrawing();
            AllColors["OriginalCurvesToTween"] = UISettings.FlatConstructionColor.ToSystemDrawing();
            AllColors["MirrorCrv"] = UISettings.FlatConstructionColor.ToSystemDrawing();
            // Materials get 0.2 transparency and share keys with the colors; a mesh whose key has
            // no material is skipped when drawing.
            foreach (var item in AllColors)
            {
                AllMaterials[item.Key] = new DisplayMaterial(item.Value, 0.2);
            }

            BasicDisplayMat = new DisplayMaterial(System.Drawing.Color.Gray);

            m_vertMirrorPlane = new Plane(new Point3d(400, -100, 0), Vector3d.YAxis);
            m_horzMirrorPlane = new Plane(new Point3d(400, 0, 0), Vector3d.XAxis);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!IsValidDoc(e))
            {
                return;
            }

            base.PostDrawObjects(e);
            // A fresh list per redraw leaves any list a caller already holds unchanged.
            PlacedCurves = new List<(Curve, System.Drawing.Color)>();
            foreach (var kvp in AllCurves)
            {
                var key = kvp.Key;
                var crvs = kvp.Value;

                //Skip construction curves if the user doesn't want to show them.
                if (!ShowConstruction && key == "ConstructionCrv")
                {
                    continue;
                }
                // Skip the curves selected to tween unless they should be shown.
                if (!ShowPreTweenCurves && key == "OriginalCurvesToTween")
                {
                    continue;
                }

                foreach (var origCrv in crvs)
                {
                    if (origCrv == null)
                    {
                        continue;
                    }

                    // Transforming a duplicate keeps stored curves untouched, so rotations do not
                    // pile up over repeated redraws.
                    var crv = origCrv.DuplicateCurve();
                    if (key != "Bottom")
                    {
                        crv.Rotate(UpperRotation, Vector3d.ZAxis, UppRotCenter);
                    }
                    else
                    {
                        crv.Rotate(BottomRotation, Vector3d.ZAxis, BotRotCenter);
                        // The vertical mirror applies only to "Bottom" curves and comes after
                        // their rotation. The horizontal mirror below applies to every key.
                        if (MirrorVertical)
                        {
                            crv.Transform(Transform.Mirror(m_vertMirrorPlane));
                        }
                    }

                    if (MirrorHorizontal)
                    {
                        crv.Transform(Transform.Mirror(m_horzMirrorPlane));
                    }

                    e.Display.DrawCurve(crv, AllColors[key], 3);
                    PlacedCurves.Add((crv, AllColors[key]));
                }
            }

            foreach (var kvp in Meshes)
            {
                if (AllMaterials.TryGetValue(kvp.Key, out var mat))
                {
                    // Meshes are drawn as stored, with no rotation or mirroring. Their naked edges
                    // are outlined in the "Curve" color.
                    e.Display.DrawMeshShaded(kvp.Value, mat);

                    foreach (var item in kvp.Value.GetNakedEdges())
                    {
                        e.Display.DrawPolyline(item, AllColors["Curve"], 3);
                    }
                }
            }

            if (FirstPoint != Point3d.Unset)
            {
                DrawPoint(e.Display, FirstPoint);
            }
            if (SecondPoint != Point3d.Unset)
            {
                DrawPoint(e.Display, SecondPoint);
            }
        }

        /// <summary>
        /// Applies the current rotation (upper or lower) to a copy of a curve without drawing it.
        /// </summary>
        public Curve TransformCurve(Curve crv, bool isUpper = true)
        {
            // Only the rotation is applied here. Neither mirror is included, so the result can
            // differ from what PostDrawObjects draws when mirroring is on.
            crv = crv.DuplicateCurve();
            crv.Rotate(isUpper ? UpperRotation : BottomRotation, Vector3d.ZAxis, isUpper ? UppRotCenter : BotRotCenter);
            return crv;
        }

        public void DrawPoint(DisplayPipeline display, Point3d pt)
        {
            // Point3d is a struct, so the caller's point is not changed. Points always use the
            // upper rotation and are never mirrored.
            pt.Transform(Transform.Rotation(UpperRotation, Vector3d.ZAxis, UppRotCenter));
            display.DrawPoint(pt, PointStyle.RoundSimple, 5, System.Drawing.Color.White);
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (!IsValidDoc(e))
            {
                return;
            }

            base.CalculateBoundingBox(e);

            foreach (var kvp in AllCurves)
            {
                foreach (var crv in kvp.Value)
                {
                    if (crv != null)
                    {
                        // The box comes from the stored curves before any rotation or mirroring.
                        // Meshes and points are not added.
                        e.IncludeBoundingBox(crv.GetBoundingBox(accurate: false));
                    }
                }
            }
        }

        /// <summary>
        /// Only the curves are cleared. Meshes, colors and materials stay in place, and setting
        /// Enabled to false stops the conduit from drawing.
        /// </summary>
        public void Dispose()
        {
            AllCurves.Clear();
            Enabled = false;
        }
    }
}
