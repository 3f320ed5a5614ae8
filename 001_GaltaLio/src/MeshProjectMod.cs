/*
 * Presses a mesh onto other objects, the colliders, along a chosen direction. Apply picks the
 * direction from an integer mode. It evaluates each collider through ModifierApplier, so the
 * collider's own modifiers are included, and then projects a copy of the input onto the results.
 * The settings panel adds and removes collider ids through interactive picks, keeps the owner's
 * own id out of the list, and sets the mode with four toggles. Each of these changes ends in
 * Refresh. Colliders and mode are copied on duplicate and kept in the archive under two keys.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace GaltaLio
{
    /// <summary>
    /// Projects a mesh along a direction
    /// </summary>
    class MeshProjectMod : Modifier
    {
        /// <summary>
        /// Archive keys for the collider ids and the integer direction mode.
        /// </summary>
        const string ColliderMeshKey = "project.colliders";
        const string ProjectionDirKey = "project.direction";
        /// <summary>
        /// These four values are stored as they are in the archive and compared in Apply and the
        /// toggles, so changing them changes what saved files mean.
        /// </summary>
        const int NaturalMeshDir = 0; // The mesh will be pressed along it's average normal direction
        const int XMeshDir = 1; // Use the X axis
        const int YMeshDir = 2; // Use the Y axis
        const int ZMeshDir = 3; // Use the Z axis
        int m_projectionDir = NaturalMeshDir;
        /// <summary>
        /// Collider object ids. The pick handler never adds the owner's own id, and Apply skips it
        /// again.
        /// </summary>
        List<Guid> m_colliders = new List<Guid>();


        public override Kind ModKind => Kind.MeshProject;

        public List<Guid> Colliders
        {
            get { return m_colliders; }
            set { m_colliders = value; }
        }

        /// <summary>
        /// Raw integer mode using the constants above; set does no range check.
        /// </summary>
        public int Direction
        {
            get { return m_projectionDir; }
            set { m_projectionDir = value; }
        }

        public static Modifier Create(Guid id)
        {
            return new MeshProjectMod(id);
        }

        /// <summary>
        /// Private, so id-bound instances are created only through Create.
        /// </summary>
        private MeshProjectMod(Guid id) : base("Project", id) { }

        public MeshProjectMod() : base("Project", Guid.Empty) { }

        public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
        {
            Name = I18n.Tr("Project"),
            Description = I18n.Tr("Project mesh along its average normal"),
            ModKind = Kind.MeshProject
        };

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            // Every direction is negated, so the Z mode projects along -Z. X mode has no branch of
            // its own and keeps this starting value, as does any integer outside 0..3.
            Vector3d direction = -Vector3d.XAxis;
            if (m_projectionDir == NaturalMeshDir)
            {
                // Natural mode uses the input's average normal, reversed.
                direction = -MeshUtils.GetAverageNormal(input);
            }
            else if (m_projectionDir == YMeshDir)
            {
                direction = -Vector3d.YAxis;
            } else if (m_projectionDir == ZMeshDir)
            {
                direction = -Vector3d.ZAxis;
            }

            // With no colliders, the input is returned as it is.
            if (m_colliders.Count > 0)
            {
                // Apply any modifiers to collider meshes
                List<Mesh> colliders = new List<Mesh>();
                foreach (var id in m_colliders)
                {
                    // Don't modifier the same as the original mesh
                    if (id == this.OwnerId)
                        continue;

                    // Each collider is looked up by id and evaluated with its modifiers; a null
                    // result is left out of the list.
                    var rhobj = doc.Objects.FindId(id);
                    Mesh mesh = ModifierApplier.Apply(rhobj, false);
                    if (mesh != null)
                        colliders.Add(mesh);
                }
                // The projection works on a duplicate, so the incoming mesh object is not passed
                // in. Normals are rebuilt afterwards because vertex positions have changed.
                Mesh projectedMesh = MeshUtils.Project(input.DuplicateMesh(), colliders, direction, null);
                projectedMesh.RebuildNormals();
                return projectedMesh;
            }
            return input;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            Button pickButton = new Button();
            Button removeButton = new Button();
            Button removeAllButton = new Button();

            pickButton.Text = I18n.Tr("Add");
            pickButton.Image = Resources.PickIcon;
            pickButton.Click += OnPickMeshesClicked;

            removeButton.Text = I18n.Tr("Remove");
            removeButton.Click += OnRemoveMeshesClicked;

            removeAllButton.Text = I18n.Tr("Remove all");
            removeAllButton.Click += OnRemoveAllMeshesClicked;

            Label meshLabel = new Label();
            meshLabel.Text = I18n.Tr("Colliders");

            // The add button shows the current count; for example, three colliders give "Add (3)".
            if (m_colliders.Count > 0)
            {
                pickButton.Text += " (" + m_colliders.Count.ToString() +")";
            }

            var natural = new ToggleButton
            {
                Text = I18n.Tr("Natural"),
                Checked = m_projectionDir == NaturalMeshDir,
            };
            // Each toggle sets its own direction when it becomes checked; unchecking it changes
            // nothing. The other toggles are not unchecked by this code.
            natural.CheckedChanged += (s, e) => { if (natural.Checked == true) SetProjectionDirection(NaturalMeshDir); };

            var xdir = new ToggleButton
            {
                Text = "X",
                Checked = m_projectionDir == XMeshDir,
            };
            xdir.CheckedChanged += (s, e) => { if (xdir.Checked == true) SetProjectionDirection(XMeshDir); };

            var ydir = new ToggleButton
            {
                Text = "Y",
                Checked = m_projectionDir == YMeshDir,
            };
            ydir.CheckedChanged += (s, e) => { if (ydir.Checked == true) SetProjectionDirection(YMeshDir); };

            var zdir = new ToggleButton
            {
                Text = "Z",
                Checked = m_projectionDir == ZMeshDir,
            };
            zdir.CheckedChanged += (s, e) => { if (zdir.Checked == true) SetProjectionDirection(ZMeshDir); };

            var layout = new ModifierLayout()
            {
                Rows =
                {
                    ModifierLayout.CreateRow(I18n.Tr("Colliders"), new StackLayout()
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        Items =
                        {
                            new StackLayoutItem(pickButton, true),
                            new StackLayoutItem(removeButton, true),
                            new StackLayoutItem(removeAllButton, true),
                        }
                    }),

                    ModifierLayout.CreateRow(I18n.Tr("Direction"), new StackLayout()
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        Items =
                        {
                            new StackLayoutItem(natural, true),
                            new StackLayoutItem(xdir, true),
                            new StackLayoutItem(ydir, true),
                            new StackLayoutItem(zdir, true)
                        }
                    })
                }
            };
            return layout;
        }

        /// <summary>
        /// Shared by the four direction toggles: stores the mode, then refreshes.
        /// </summary>
        void SetProjectionDirection(int dir)
        {
            m_projectionDir = dir;
            this.Refresh(ModifierOps.Refresh);
        }

        private void OnPickMeshesClicked(object sender, EventArgs e)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the meshes to project to"));
                // Meshes, surfaces and polysurfaces can all be picked as colliders.
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.PolysrfFilter;
                go.DisablePreSelect();
                // At least one pick is required; a cancel or any other result leaves the list as
                // it is.
                var res = go.GetMultiple(1, 0);
                if (res != Rhino.Input.GetResult.Object)
                    return;

                RhinoDoc doc = null;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objRef = go.Object(i);
                    doc = objRef.Object().Document;
                    // Ids already present and the owner itself are skipped, so repeated picks add
                    // nothing twice and the mesh never projects onto itself.
                    if (m_colliders.Contains(objRef.ObjectId) || OwnerId == objRef.ObjectId)
                        continue;
                    m_colliders.Add(objRef.ObjectId);
                }
                // The owner is selected again because the pick changed the selection.
                doc.Objects.Select(this.OwnerId);
            }
            Refresh(ModifierOps.Refresh);
        }

        private void OnRemoveMeshesClicked(object sender, EventArgs e)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the meshes colliders to remove"));
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.PolysrfFilter;
                go.DisablePreSelect();
                var res = go.GetMultiple(1, 0);
                if (res != Rhino.Input.GetResult.Object)
                    return;

                RhinoDoc doc = null;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objRef = go.Object(i);
                    doc = objRef.Object().Document;
                    // Only ids currently in the list are removed; any other picked objects are
                    // ignored.
                    if (!m_colliders.Contains(objRef.ObjectId) || OwnerId == objRef.ObjectId)
                        continue;
                    m_colliders.Remove(objRef.ObjectId);
                }
                doc.Objects.Select(this.OwnerId);
            }
            Refresh(ModifierOps.Refresh);
        }

        private void OnRemoveAllMeshesClicked(object sender, EventArgs e)
        {
            // Clears every collider at once, without a prompt.
            m_colliders.Clear();
            Refresh(ModifierOps.Refresh);
        }

        public override Modifier Duplicate()
        {
            MeshProjectMod mod = base.Duplicate() as MeshProjectMod;
            mod.m_projectionDir = m_projectionDir;
            // Each collider id is appended to the copy's collider list.
            for (int i = 0; i < m_colliders.Count; i++)
                mod.m_colliders.Add(m_colliders[i]);

            return mod;
        }

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            // A missing direction key keeps the current mode.
            m_projectionDir = dict.GetInteger(ProjectionDirKey, m_projectionDir);
            // A colliders entry that is not a Guid array makes Read return with the current list
            // kept; otherwise the stored ids replace the list.
            if (dict.ContainsKey(ColliderMeshKey))
            {
                Guid[] colliders = dict[ColliderMeshKey] as Guid[];
                if (colliders == null)
                    return;

                m_colliders.Clear();
                foreach (Guid id in colliders)
                    m_colliders.Add(id);
            }
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            dict.Set(ProjectionDirKey, m_projectionDir);
            // Both values are stored under the keys that Read checks.
            dict.Set(ColliderMeshKey, m_colliders);
        }
    }
}
