/*
 * Defines a document action that carries geometry between two picked objects, a source and a
 * target, through a cached Remapper looked up by their ids. Initialize asks the user for both
 * objects and picks a strategy. Apply maps an object's geometry forward from source to target and
 * writes it into the Rhino document. ApplyInverse maps the other way and can pull far-moved mesh
 * vertices back with a confidence test. Both directions first try a brep morph, fall back to
 * remapping the geometry, and can then sync modifiers between the paired objects. The settings
 * both passes share are edited in the Eto panel built by GetUiControl and are saved and loaded
 * with the 3dm archive by Write and Read under fixed keys.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

using Eto.Drawing;
using Eto.Forms;
using Callavo;

namespace GaltaLio
{
    ////////////////////////////////////////////////////////////////////////
    /// <summary>
    ///  Action that remaps surfaces one to another.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////
    public class RemapAction : AbstractAction
    {
        ////////////////////////////////////////////////////////////////
        /// <summary>Action descriptor</summary>
        ////////////////////////////////////////////////////////////////
        public static Descriptor ThisDesc = new Descriptor
        {
            Name = "Remap",
            Description = "Remap from one surface to another",
            ActionKind = Kind.Remap
        };
        ////////////////////////////////////////////////////////////////
        /// <summary>Action kind</summary>
        ////////////////////////////////////////////////////////////////
        override public Kind ActionKind
        { get { return Kind.Remap; } }

        /// <summary>
        /// Each end holds only an object id, and Apply and ApplyInverse return null while either
        /// end is null.
        /// </summary>
        private ActionObject m_target;
        /// <summary>Target Object of action</summary>
        public ActionObject Target
        {
            get { return m_target; }
            set { m_target = value; }
        }

        private ActionObject m_source;
        /// <summary>Source Object for action</summary>
        public ActionObject Source
        {
            get { return m_source; }
            set { m_source = value; }
        }

        /// <summary>
        /// Apply and ApplyInverse read these mapping settings on every call, and the panel, Read
        /// and Initialize change them. m_tolerance and m_curveTolerance reach RemapGeo only when
        /// the brep morph declines the geometry.
        /// </summary>
        private Remapper.Strategy m_strategy = Remapper.Strategy.UvMap;
        private bool m_smooth = true;
        private double m_tolerance = 0.02;
        private float m_curveTolerance = 5.0f;
        private bool m_useConfidence = true;
        private double m_confidenceLevel = 5;
        private double m_confidenceMin = 10;

        /// <summary>
        /// When true, both directions call ModifierStack.Sync between the mapped object and its
        /// counterpart after the result is written.
        /// </summary>
        private bool m_syncModifiers = true;

        /// <summary>
        /// These are kept so OnPickMeshClicked can tell which button raised the click. GetUiControl
        /// replaces them on each call, so only the latest pair is matched.
        /// </summary>
        private Button m_sourceBtn;
        private Button m_targetBtn;

        //////////////////////////////////////////////////////////////////////
        /// <summary>Contructor</summary>
        //////////////////////////////////////////////////////////////////////
        public RemapAction(Guid source, Guid target)
        {
            // Only the ids are stored here, and no geometry is looked up until Apply or
            // ApplyInverse runs.
            Name = "Remap";
            m_source = new ActionObject { Id = source };
            m_target = new ActionObject { Id = target };
        }
        ///<summary>Do not call!</summary>
        public static AbstractAction Create()
        { return new RemapAction(Guid.Empty, Guid.Empty); }

        ////////////////////////////////////////////////////////////////
        /// <summary>Get accessories</summary>
        /// <returns>Returns accessories</returns>
        ////////////////////////////////////////////////////////////////
        public override HashSet<ActionObject> GetAccessories()
        {
            // Adds both ends to the base set so they count as accessories. The null checks matter
            // because Edit or Read may have replaced an end.
            var accs = base.GetAccessories();
            if (m_source != null)
                accs.Add(m_source);
            if (m_target != null)
                accs.Add(m_target);

            return accs;
        }

        ////////////////////////////////////////////////////////////////
        //// Reset remapper caches
        ////////////////////////////////////////////////////////////////
        public override void ResetCache()
        {
            // Apply caches under (source, target) and ApplyInverse under (target, source), so both
            // keys are cleared to keep either direction from reusing a stale remapper.
            RemapperCache.DeleteCache(m_source.Id, m_target.Id);
            RemapperCache.DeleteCache(m_target.Id, m_source.Id);
        }
        ////////////////////////////////////////////////////////////////
        /// <summary>Get remapper instance and perform remapper metric.</summary>
        /// <returns>Returns new object of source object.</returns>
        ////////////////////////////////////////////////////////////////
        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            // A missing end or an invalid input object returns null without touching the document.
            if (m_source == null || m_target == null || !actObj.IsValid)
                return null;

            // The forward direction keys the cache by (source, target), and a null from the cache
            // ends the call.
            Remapper remapper = RemapperCache.AcquireRemapper(doc, m_source.Id, m_target.Id);
            if (remapper == null)
                return null;

            RhinoObject rhObj = doc.Objects.Find(actObj.Id);
            if (rhObj == null)
                return null;

            // Settings are pushed on every call because the remapper comes from a cache keyed only
            // by the two ids and may still carry settings from an earlier call.
            remapper.SetSmooth(m_smooth);
            remapper.SetStrategy(m_strategy);

            RemapperMorph morph = new RemapperMorph(remapper);
            GeometryBase inGeo = rhObj.Geometry;
            // When MorhpBrep returns true, the geometry object read from rhObj goes on as the same
            // reference. Otherwise RemapGeo is tried and only its first result is kept, so a remap
            // that yields several pieces writes just one.
            if (!morph.MorhpBrep(inGeo))
            {
                GeometryBase[] outGeo = remapper.RemapGeo(inGeo, m_tolerance, m_curveTolerance);
                if (outGeo == null || outGeo.Length == 0)
                    return null;
                else
                    inGeo = outGeo[0];
            }

            if (inGeo == null)
                return null;
            // The result is written first, and both the modifier sync and the returned value then
            // go through Links[actObj].
            AddOrReplaceInRhinoDoc(doc, actObj, inGeo);

            if (m_syncModifiers)
            {
                // A missing link skips the sync without a message. A link whose id finds no
                // object, or a failed sync, only logs a warning, and neither case stops the
                // return.
                var actLink = Links[actObj];
                if (actLink != null)
                {
                    var rhModObj = doc.Objects.FindId(actLink.Id);
                    if (rhModObj == null || !ModifierStack.Sync(rhObj, rhModObj))
                        Log.Warn("Cannot sync modifiers");
                }
            }

            // Returns the entry Links holds for actObj, not actObj itself.
            return Links[actObj];
        }
        ////////////////////////////////////////////////////////////////
        /// <summary>Get inverse remapper instance and perform inverse remapper metric.</summary>
        /// <returns>Returns new object of source object.</returns>
        ////////////////////////////////////////////////////////////////
        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            if (m_source == null || m_target == null || !actObj.IsValid)
                return null;

            // The inverse direction keys the cache the other way round, as (target, source), so it
            // uses a separate remapper from Apply.
            Remapper tarMap = RemapperCache.AcquireRemapper(doc, m_target.Id, m_source.Id);
            if (tarMap == null)
                return null;

            RhinoObject rhTarObj = doc.Objects.Find(actObj.Id);
            if (rhTarObj == null)
                return null;

            // IsTransformed must report true and hands back, through rhSrcObj, the object that
            // ReplaceInverse overwrites; otherwise nothing is done.
            var rhSrcObj = actObj;
            if (!IsTransformed(actObj, out rhSrcObj))
                return null;

            tarMap.SetSmooth(m_smooth);
            tarMap.SetStrategy(m_strategy);

            RemapperMorph morph = new RemapperMorph(tarMap);
            GeometryBase newGeo = rhTarObj.Geometry;
            if (!morph.MorhpBrep(newGeo))
            {
                GeometryBase[] mapGeo = tarMap.RemapGeo(newGeo, m_tolerance, m_curveTolerance);
                if (mapGeo == null || mapGeo.Length == 0)
                    return null;
                else
                    newGeo = mapGeo[0];
            }

            if (newGeo == null)
                return null;

            // The confidence pass compares the new mesh vertex by vertex with rhSrcObj's current
            // mesh before ReplaceInverse overwrites it. It has no effect when the result is not a
            // mesh.
            if (m_useConfidence)
            {
                CheckConfidenceLevel(doc, rhSrcObj, newGeo);
            }

            ReplaceInverse(doc, rhSrcObj, newGeo);

            if (m_syncModifiers)
            {
                // The object is looked up again by id after ReplaceInverse, so the sync works on
                // the document's current object for rhSrcObj.
                var rhSrcObj_reallybad = doc.Objects.FindId(rhSrcObj.Id);
                if (rhSrcObj_reallybad == null || !ModifierStack.Sync(rhTarObj, rhSrcObj_reallybad))
                    Log.Warn("Cannot sync modifiers");
            }

            // Returns the object obtained from IsTransformed, not actObj.
            return rhSrcObj;
        }
        ////////////////////////////////////////////////////////////////
        ///<sumary>Fix the remapped mesh</sumary>
        ////////////////////////////////////////////////////////////////
        private bool CheckConfidenceLevel(RhinoDoc doc, ActionObject actobj, GeometryBase newGeo)
        {
            // Goes on only when the inverse result is a Mesh and the source yields a mesh through
            // GetGeometry. Otherwise it returns false and leaves newGeo as it was.
            var newMesh = newGeo as Mesh;
            if (newMesh != null)
            {
                var srcMesh = actobj.GetGeometry<Mesh>(doc);
                if (srcMesh != null)
                {
                    return FixMeshWithConfidence(srcMesh, newMesh);
                }
            }
            return false;
        }
        ////////////////////////////////////////////////////////////////
        ///<sumary>Fix the inverse remapped mesh</sumary>
        ////////////////////////////////////////////////////////////////
        private bool FixMeshWithConfidence(Mesh original, Mesh remapped)
        {
            // Vertices are paired by index, so differing counts end the pass with nothing changed.
            if (original.Vertices.Count != remapped.Vertices.Count)
                return false;

            // The first pass finds the mean distance that each vertex moved between the two
            // meshes.
            double mean = 0, count = 0;
            for (int i = 0; i < original.Vertices.Count; i++)
            {
                double d = original.Vertices[i].DistanceTo(remapped.Vertices[i]);
                mean += d;
                count++;
            }

            mean = mean / count;
            // The floor keeps small average shifts from making the threshold tiny. With the
            // defaults, shifts of 1, 2 and 3 give a mean of 2, which is raised to 10, so the
            // threshold is 10 × 5 = 50. A mean of 20 gives a threshold of 100.
            mean = Math.Max(mean, m_confidenceMin);
            double thres = mean * m_confidenceLevel;

            // The second pass puts any vertex moved farther than the threshold back at its
            // original position, changing the remapped mesh in place. With no vertices neither
            // loop changes anything, and the method still returns true.
            for (int i = 0; i < original.Vertices.Count; i++)
            {
                double d = original.Vertices[i].DistanceTo(remapped.Vertices[i]);
                if (d > thres)
                {
                    remapped.Vertices[i] = original.Vertices[i];
                }
            }

            // Normals are rebuilt because vertices may have been moved back above.
            remapped.RebuildNormals();
            return true;
        }
        ////////////////////////////////////////////////////////////////
        /// <summary>Fired when the user want to pick the source or target</summary>
        ////////////////////////////////////////////////////////////////
        private void OnPickMeshClicked(object sender, EventArgs e)
        {
            // One handler serves both pick buttons. The sender is compared by reference with the
            // stored buttons to decide which end to replace.
            Button button = sender as Button;
            if (button == null)
                return;

            Guid id = Guid.Empty;
            using (GetObject go = new GetObject())
            {
                if (button == m_sourceBtn)
                    go.SetCommandPrompt(I18n.Tr("Select the source mesh"));
                else if (button == m_targetBtn)
                    go.SetCommandPrompt(I18n.Tr("Select the target mesh"));

                // Meshes, breps and polysurfaces are accepted. Pre-selection is off, so the user
                // must pick after the prompt appears.
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.PolysrfFilter;
                go.DisablePreSelect();

                GetResult rc = go.Get();
                // A cancel or any other result leaves both ends unchanged.
                if (rc != GetResult.Object)
                    return;

                ObjRef objref = go.Object(0);
                id = objref.ObjectId;
            }

            if (button == m_sourceBtn)
            {
                // The new end is set inside Edit, and a fresh ActionObject replaces the old one
                // rather than having its id changed.
                Edit(delegate { m_source = new ActionObject { Id = id }; });
            }

            if (button == m_targetBtn)
            {
                Edit(delegate { m_target = new ActionObject { Id = id }; });
            }
        }
        //////////////////////////////////////////////////////////////////
        /// <summary>Construct the UI controls.</summary>
        ////////////////////////////////////////////////////////////////
        public override Control GetUiControl(RhinoDoc doc)
        {
            m_sourceBtn = new Button();
            m_targetBtn = new Button();

            // Every value control writes back through PauseAndEdit, so each change to a setting
            // goes through the base class edit path.
            NumericStepper toleranceUpdDown = new NumericStepper
            {
                Increment = 0.1, DecimalPlaces = 2,
                Value = m_tolerance, MinValue = 0
            };
            toleranceUpdDown.ValueChanged += (s, e) =>
                PauseAndEdit(delegate { m_tolerance = (float)toleranceUpdDown.Value; });

            // MinValue keeps the curve tolerance above zero, while the surface tolerance may be
            // set to zero.
            NumericStepper curveTolUpDown = new NumericStepper
            {
                Increment = 0.1, DecimalPlaces = 2,
                Value = (double)m_curveTolerance, MinValue = 0.00001,
            };
            curveTolUpDown.ValueChanged += (s, e) =>
                PauseAndEdit(delegate { m_curveTolerance = (float)curveTolUpDown.Value; });

            // The captions come from CommonUtils, built from the current end and a default label.
            m_sourceBtn.Text = CommonUtils.GetPickButtonText(doc, m_source, I18n.Tr("Source"));
            m_sourceBtn.Image = Resources.PickIcon;
            m_sourceBtn.ImagePosition = ButtonImagePosition.Left;

            m_targetBtn.Text = CommonUtils.GetPickButtonText(doc, m_target, I18n.Tr("Target"));
            m_targetBtn.Image = Resources.PickIcon;
            m_targetBtn.ImagePosition = ButtonImagePosition.Left;

            m_sourceBtn.Click += OnPickMeshClicked;
            m_targetBtn.Click += OnPickMeshClicked;

            var stratCombo = new DropDown();
            stratCombo.Items.Add(I18n.Tr("UV map"));
            stratCombo.Items.Add(I18n.Tr("Skinning"));

            // A strategy other than the two listed leaves the drop-down without a selection. The
            // switch below maps indexes 0 and 1 back to strategies and ignores any other index.
            if (m_strategy == Remapper.Strategy.UvMap)
                stratCombo.SelectedIndex = 0;
            else if (m_strategy == Remapper.Strategy.Skinning)
                stratCombo.SelectedIndex = 1;

            stratCombo.SelectedIndexChanged += (s, e) =>
                PauseAndEdit(delegate
                {
                    switch (stratCombo.SelectedIndex)
                    {
                        case 0: m_strategy = Remapper.Strategy.UvMap; break;
                        case 1: m_strategy = Remapper.Strategy.Skinning; break;
                    }
                });

            var modifierCombo = new DropDown();
            modifierCombo.Items.Add(I18n.Tr("Synchronize"));
            modifierCombo.Items.Add(I18n.Tr("Do nothing"));
            // Index 0 means synchronize, so the field maps to and from the index with one
            // comparison.
            modifierCombo.SelectedIndex = m_syncModifiers ? 0 : 1;
            modifierCombo.SelectedIndexChanged += (s, e) =>
            {
                PauseAndEdit(delegate
                {
                    m_syncModifiers = modifierCombo.SelectedIndex == 0;
                });
            };

            var smoothBtn = new ToggleButton { Checked = m_smooth };
            smoothBtn.Text = I18n.Tr("Smooth");
            smoothBtn.CheckedChanged += (s, e) =>
                PauseAndEdit(delegate { m_smooth = smoothBtn.Checked; });

            var confidenceToggle = new ToggleButton
            {
                Text = I18n.Tr("Confidence"),
                Checked = m_useConfidence
            };
            confidenceToggle.CheckedChanged += (s, e) =>
                PauseAndEdit(delegate { m_useConfidence = confidenceToggle.Checked; });

            // The multiplier is limited to 0 through 50 and the floor to 1 through 10000. A
            // multiplier of 0 makes the threshold 0, so every vertex that moved at all is reset.
            var confUpdown = new NumericStepper
            {
                Value = m_confidenceLevel, MinValue = 0, MaxValue = 50,
            };
            confUpdown.ValueChanged += (s, e) =>
                PauseAndEdit(delegate { m_confidenceLevel = confUpdown.Value; });

            var confminUpDown = new NumericStepper
            {
                Value = m_confidenceMin, MinValue = 1, MaxValue = 10000,
            };
            confminUpDown.ValueChanged += (s, e) =>
                PauseAndEdit(delegate { m_confidenceMin = confminUpDown.Value; });

            // Sets the width of the inline labels and the gap between cells in the rows below.
            int label_width = 75;
            int spc_width = 5;

            var tolLayout = TableLayout.Horizontal(spc_width,
                new TableCell(toleranceUpdDown, true),
                new Label { Text = I18n.Tr("Curve"), Width = label_width },
                new TableCell(curveTolUpDown, true));

            var confidenceArrayTolLayout = TableLayout.Horizontal(spc_width,
                new TableCell(confUpdown, true),
                new Label { Text = I18n.Tr("Min"), Width = label_width },
                new TableCell(confminUpDown, true));

            var pickBtnLayout = TableLayout.HorizontalScaled(spc_width,
                m_sourceBtn, m_targetBtn);

            var stratLayout = TableLayout.HorizontalScaled(spc_width, stratCombo, smoothBtn);

            // Rows appear in this order: tolerances, confidence, strategy, modifiers, picking. The
            // confidence toggle serves as the label of its own row.
            var layout = new ModifierLayout();

            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Tolerance"), tolLayout));
            layout.Rows.Add(ModifierLayout.CreateRow(confidenceToggle, confidenceArrayTolLayout));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Strategy"), stratLayout));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Modifiers"), modifierCombo));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Pick"), pickBtnLayout));
            return layout;
        }

        ////////////////////////////////////////////////////////////////
        /// <summary>Keys used in the 3dm archive</summary>
        ////////////////////////////////////////////////////////////////
        private const string SourceKey = "remapact.sourcekey";
        private const string TargetKey = "remapact.targetkey";
        /// <summary>
        /// These strings are the stored format, so renaming one makes archives written with the old
        /// key fall back to defaults for that setting. ConfidenceThresKey holds m_confidenceMin and
        /// ConfidenceAmountKey holds m_confidenceLevel, in both Read and Write.
        /// </summary>
        private const string ToleranceKey = "remapact.tolerancekey";
        private const string CurveToleranceKey = "remapact.curvetolerancekey";
        private const string SmoothKey = "remapact.smooth";
        private const string StrategyKey = "remapact.strat";
        private const string UseConfidenceKey = "remapact.useconf";
        private const string ConfidenceThresKey = "remapact.confthres";
        private const string ConfidenceAmountKey = "remapact.confamount";
        private const string SyncModifiersKey = "remapact.syncmods";
        ////////////////////////////////////////////////////////////////
        /// <summary>Read from 3dm</summary>
        ////////////////////////////////////////////////////////////////
        override public void Read(Rhino.Collections.ArchivableDictionary dict)
        {
            // Read the inherited AbstractAction properties
            base.Read(dict);
            // Read your custom RemapAction properties from the given read
            var sourceDict = dict.GetDictionary(SourceKey, new Rhino.Collections.ArchivableDictionary());
            // A missing source or target entry gives an empty dictionary, so the end is still
            // created and read from it rather than left null.
            m_source = new ActionObject();
            m_source.Read(sourceDict);

            var targetDict = dict.GetDictionary(TargetKey, new Rhino.Collections.ArchivableDictionary());
            m_target = new ActionObject();
            m_target.Read(targetDict);

            // Each setting falls back to its current value when its key is absent.
            m_tolerance = dict.GetDouble(ToleranceKey, m_tolerance);
            m_curveTolerance = dict.GetFloat(CurveToleranceKey, m_curveTolerance);
            m_smooth = dict.GetBool(SmoothKey, m_smooth);
            // The strategy is stored as its integer value and cast back to the enum.
            m_strategy = (Remapper.Strategy)dict.GetInteger(StrategyKey, (int)m_strategy); ;

            m_useConfidence = dict.GetBool(UseConfidenceKey, m_useConfidence);
            m_confidenceMin = dict.GetDouble(ConfidenceThresKey, m_confidenceMin);
            m_confidenceLevel = dict.GetDouble(ConfidenceAmountKey, m_confidenceLevel);

            // Unlike the other settings, a missing sync key gives false, so an archive without it
            // turns modifier syncing off.
            m_syncModifiers = dict.GetBool(SyncModifiersKey, false);
        }
        ////////////////////////////////////////////////////////////////
        /// <summary>Save to 3dm</summary>
        ////////////////////////////////////////////////////////////////
        override public Rhino.Collections.ArchivableDictionary Write()
        {
            // Grab the inherited properties
            var dict = base.Write();
            // Set values to this new dictionary
            var sourceDict = m_source.Write();
            // Each end is nested as its own dictionary under SourceKey and TargetKey, which is the
            // layout Read expects.
            dict.Set(SourceKey, sourceDict);

            var targetDict = m_target.Write();
            dict.Set(TargetKey, targetDict);

            // The curve tolerance is written as a float and read back with GetFloat, so both sides
            // must keep the same type.
            dict.Set(ToleranceKey, m_tolerance);
            dict.Set(CurveToleranceKey, m_curveTolerance);
            dict.Set(SmoothKey, m_smooth);
            dict.Set(StrategyKey, (int)m_strategy);

            dict.Set(UseConfidenceKey, m_useConfidence);
            dict.Set(ConfidenceThresKey, m_confidenceMin);
            dict.Set(ConfidenceAmountKey, m_confidenceLevel);

            dict.Set(SyncModifiersKey, m_syncModifiers);
            // return the new Dict after adding everything
            return dict;
        }

        ////////////////////////////////////////////////////////////////
        /// <summary>Initialize the action.</summary>
        ////////////////////////////////////////////////////////////////
        public override bool Initialize(RhinoDoc doc, RunMode mode)
        {
            // One GetObject serves both prompts, and each Get runs with pre-selection disabled.
            // Cancelling either pick returns false before Source or Target is set.
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Please select the source mesh for the mapping"));
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.PolysrfFilter;
                go.DisablePreSelect();
                var rc = go.Get();
                if (rc != GetResult.Object)
                    return false;
                var srcObjId = go.Object(0);
                // The mesh is used only to choose the strategy; when ObjRef.Mesh yields none, the
                // strategy is left unchanged.
                var srcMesh = go.Object(0).Mesh();
                // Get target
                go.SetCommandPrompt(I18n.Tr("Please select the target mesh for the mapping"));
                go.DisablePreSelect();
                rc = go.Get();
                if (rc != GetResult.Object)
                    return false;
                var tarObjId = go.Object(0);
                var tarMesh = go.Object(0).Mesh();
                // When both picks are meshes with equal vertex and face counts, Skinning is
                // chosen. For example, 1200 vertices and 2000 faces on both picks selects
                // Skinning. Otherwise m_strategy keeps its current value, which is UvMap unless
                // Read or the panel changed it.
                if (srcMesh != null && tarMesh != null && 
                    srcMesh.Vertices.Count == tarMesh.Vertices.Count &&
                    srcMesh.Faces.Count == tarMesh.Faces.Count)
                {
                    m_strategy = Remapper.Strategy.Skinning;
                }
                // Only the ids are kept; the meshes read above served only the strategy choice.
                Source = new ActionObject { Id = srcObjId.ObjectId };
                Target = new ActionObject { Id = tarObjId.ObjectId };
            }
            return true;
        }
    }
}
