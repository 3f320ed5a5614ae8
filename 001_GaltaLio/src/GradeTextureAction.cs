/*
 * Grades the UV texture coordinates of target objects from one source mesh or SubD, anchored at a
 * picked point on that source. Initialize picks the source first and then the anchor point on a
 * mesh built from it. Apply later reads the source id, anchor point, iteration count, relax flag
 * and maximum distance from fields, hands them with both UV meshes to GradingUtils.GradeUvs and
 * writes the result back into the document. The UI panel and Read/Write change or persist those
 * same fields, so every edit feeds the next Apply.
 */
using System;

using Callavo;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.DocObjects;

using Eto.Forms;
using Eto.Drawing;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

using GaltaLio;
using Callavo;
using Rhino.Display;
using Rhino.Collections;

namespace GaltaLio
{
    public class GradeTextureAction : AbstractAction
    {
        public static AbstractAction.Descriptor ThisDesc = new AbstractAction.Descriptor()
        {
            Name = "Grade texture",
            Description = "Grade a digital tooling texture to several surfaces",
            ActionKind = AbstractAction.Kind.GradeTexture
        };

        public override Kind ActionKind => Kind.GradeTexture;

        /// <summary>
        /// Anchor point for the grading; it stays at the origin until SelectSnapPoint succeeds or
        /// Read restores a stored point.
        /// </summary>
        private Point3d m_snapPt = new Point3d();
        private ActionObject m_source;
        public ActionObject Source
        {
            get => m_source;
            set => m_source = value;
        }

        /// <summary>
        /// Defaults passed to GradeUvs are a maximum distance of 50, relaxation on and 5
        /// iterations; the UI steppers and Read overwrite them.
        /// </summary>
        private double m_maxDistance = 50;
        private bool m_relax = true;
        private int m_iterations = 5;

        public GradeTextureAction(Guid source)
        {
            Name = "Grade texture";
            m_source = new ActionObject() { Id = source };
        }

        /// <summary>
        /// Builds a blank action whose source id is Guid.Empty until Initialize, the source button
        /// or Read supplies a real one.
        /// </summary>
        public static AbstractAction Create()
        {
            return new GradeTextureAction(Guid.Empty);
        }

        /// <summary>
        /// Picking is constrained to the mesh when one is given, with false forbidding points off
        /// it, and is free otherwise. Any result other than a point, such as cancel, returns false
        /// and keeps the previous anchor.
        /// </summary>
        bool SelectSnapPoint(Mesh mesh)
        {
            using (GetPoint go = new GetPoint())
            {
                go.SetCommandPrompt(I18n.Tr("Please select the anchor point for the texture grading"));
                if(mesh != null)
                {
                    go.Constrain(mesh, false);
                }
                
                GetResult res = go.Get();

                if (res != GetResult.Point)
                    return false;

                m_snapPt = go.Point();
            }
            return true;
        }

        /// <summary>
        /// Replaces Source with the picked id as a side effect, and ignores pre-selected objects so
        /// the user must pick. Returns null on cancel, leaving Source unchanged.
        /// </summary>
        private ObjRef SelectSourceObject()
        {
            ObjRef objRef = null;

            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Please select the source mesh for the grading"));
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD;
                go.DisablePreSelect();
                GetResult getRes = go.Get();
                if (getRes != GetResult.Object)
                    return null;
                objRef = go.Object(0);
            }
            Source = new ActionObject() { Id = objRef.ObjectId };
            return objRef;
        }

        /// <summary>
        /// Source comes first because the anchor is constrained to its shape. A SubD is turned into
        /// a mesh at density 2 so that GetPoint can constrain to it. Returns false if either pick
        /// is abandoned.
        /// </summary>
        public override bool Initialize(RhinoDoc doc, RunMode mode)
        {
            ObjRef objRef = SelectSourceObject();
            if (objRef == null)
            {
                return false;
            }

            GeometryBase baseGeom = objRef.Geometry();
            Mesh msh = baseGeom as Mesh;
            SubD subd = baseGeom as SubD;
            if(subd != null)
            {
                msh = Mesh.CreateFromSubD(subd, 2);
            }

            return SelectSnapPoint(msh);
        }

        /// <summary>
        /// Both ids must still resolve and both objects must yield a UV mesh; otherwise null is
        /// returned and the document is left unchanged.
        /// </summary>
        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            RhinoObject source = doc.Objects.FindId(m_source.Id);
            RhinoObject target = doc.Objects.FindId(actObj.Id);
            if (source == null || target == null)
                return null;

            var sourceMesh = source.GetCorrectUvMesh();
            var targetMesh = target.GetCorrectUvMesh();
            if (sourceMesh == null || targetMesh == null)
                return null;

            // Canvas size comes from the target's UvInfoUserData, then from the source's, and is
            // 300 otherwise. For example, a target without user data and a source with CanvasSize
            // 500 grades with 500.
            var canvasSize = 300.0;
            var userData = UvInfoUserData.GetUserData(target);
            if(userData != null)
            {
                canvasSize = userData.CanvasSize;
            }
            else
            {
                userData = UvInfoUserData.GetUserData(source);
                if(userData != null)
                {
                    canvasSize = userData.CanvasSize;
                }
            }

            Mesh graded = GradingUtils.GradeUvs(sourceMesh, targetMesh, m_snapPt, canvasSize, m_iterations, m_relax, m_maxDistance);

            AddOrReplaceInRhinoDoc(doc, actObj, graded);

            // The object linked to actObj in Links receives the source's modifier stack and is
            // also what Apply returns. A failed lookup or sync only logs a warning and does not
            // stop the return.
            ActionObject settingObj = Links[actObj];
            RhinoObject settingsObj = doc.Objects.FindId(settingObj.Id);

            if (settingsObj == null || !ModifierStack.Sync(source, settingsObj))
            {
                // shouldn't happen, source objects UVs are assumed to be valid
                Log.Warn("Cannot sync modifiers");
            }

            return Links[actObj];
        }

        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            return null;
        }


        #region UI
        /// <summary>
        /// Every control writes straight into the fields that Apply reads: source and anchor picks
        /// share one row, distance takes the next, and the relax toggle sits beside the iteration
        /// count.
        /// </summary>
        public override Control GetUiControl(RhinoDoc doc)
        {
            Button buttonSource = new Button()
            {
                Text = CommonUtils.GetPickButtonText(doc, m_source, I18n.Tr("Source")),
                Image = Resources.PickIcon,
                ImagePosition = ButtonImagePosition.Left
            };
            buttonSource.Click += (s, e) =>
            {
                PauseAndEdit(() => { SelectSourceObject(); });
            };

            Button buttonSnapPt = new Button()
            {
                ToolTip = I18n.Tr("Select new snap point"),
                Image = Resources.PointerIcon,
                ImagePosition = ButtonImagePosition.Left
            };
            buttonSnapPt.Click += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    // Re-picks the anchor on the current source geometry, converted from SubD the
                    // same way as in Initialize. If the id resolves to neither a mesh nor a SubD,
                    // msh is null and the point is picked unconstrained.
                    GeometryBase bglocal = doc.Objects.FindGeometry(m_source.Id);
                    Mesh msh = bglocal as Mesh;
                    SubD subD = bglocal as SubD;
                    if (subD != null)
                    {
                        msh = Mesh.CreateFromSubD(subD, 2);
                    }
                    SelectSnapPoint(msh);
                });
            };

            NumericStepper stepperDistance = new NumericStepper() { Value = m_maxDistance, DecimalPlaces = 1 };
            // Like the other controls, the distance change is wrapped in PauseAndEdit.
            stepperDistance.ValueChanged += (s, e) => { PauseAndEdit(() => { m_maxDistance = stepperDistance.Value; }); };

            ToggleButton relaxToggle = new ToggleButton() { Text = I18n.Tr("Relax"), Checked = m_relax };
            relaxToggle.Click += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    // Checked is nullable, so an indeterminate state counts as off.
                    m_relax = relaxToggle.Checked == true;
                });
            };

            NumericStepper itStepper = new NumericStepper() { Value = m_iterations, DecimalPlaces = 0 };
            // Convert.ToInt32 rounds any fractional stepper value to the nearest integer, with
            // halves going to the even one.
            itStepper.ValueChanged += (s, e) => { PauseAndEdit(() => { m_iterations = Convert.ToInt32(itStepper.Value); }); };

            var menu = new ModifierLayout();
            menu.Rows.Add(
                ModifierLayout.CreateRow(
                    I18n.Tr("Surface"),
                    TableLayout.Horizontal(
                        new TableCell(buttonSource, true),
                        buttonSnapPt
                    )
                ));
            menu.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Distance"), stepperDistance));
            menu.Rows.Add(
                ModifierLayout.CreateRow(
                    new Control[] { relaxToggle, itStepper }));
            return menu;
        }
        #endregion

        #region Read and Write
        /// <summary>
        /// Read and Write must use the same key strings, or stored values fall back to the current
        /// field values.
        /// </summary>
        private static readonly string SourceIdKey = "gradetex.source_id";
        private static readonly string SnapPointKey = "gradetex.snap_point";
        private static readonly string IterationsKey = "gradetex.it";
        private static readonly string RelaxKey = "gradetex.relax";
        private static readonly string DistanceKey = "gradetex.dist";

        /// <summary>
        /// Each Get call falls back to the field's current value when its key is absent. A missing
        /// source entry yields an ActionObject read from an empty dictionary.
        /// </summary>
        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);

            var actionDict = dict.GetDictionary(SourceIdKey, new ArchivableDictionary());
            m_source = new ActionObject();
            m_source.Read(actionDict);


            m_iterations = dict.GetInteger(IterationsKey, m_iterations);
            m_maxDistance = dict.GetDouble(DistanceKey, m_maxDistance);
            m_relax = dict.GetBool(RelaxKey, m_relax);
            m_snapPt = dict.GetPoint3d(SnapPointKey, m_snapPt);
        }

        public override ArchivableDictionary Write()
        {
            var actionDict = base.Write();

            actionDict.Set(SourceIdKey, m_source.Write());

            actionDict.Set(IterationsKey, m_iterations);
            actionDict.Set(DistanceKey, m_maxDistance);
            actionDict.Set(RelaxKey, m_relax);
            actionDict.Set(SnapPointKey, m_snapPt);

            return actionDict;
        }
        #endregion
    }
}
