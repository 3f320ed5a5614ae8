/*
 * Shows an object's vertex groups and lets the user add, delete and rename them, pick vertices to
 * assign or remove, and set a soft-selection falloff for the selected group. Each group is changed
 * in place inside the VertexGroupUserData passed in. After every membership or soft-selection
 * change, UpdateSoftSelection recomputes the weights on the object's current geometry and hands
 * the group to a VertexGroupConduit. Selecting a row copies that group's stored settings into the
 * controls while events are suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;
using ImageButton = Rhino.UI.Controls.ImageButton;

using Eto.Drawing;
using Eto.Forms;

using Callavo;



using Button = Eto.Forms.Button;
using CheckBox = Eto.Forms.CheckBox;
using GroupBox = Eto.Forms.GroupBox;
using Mesh = Rhino.Geometry.Mesh;
using Point = Eto.Drawing.Point;
using Rectangle = Eto.Drawing.Rectangle;

// ================================================================================
namespace GaltaLio.UX
{
    public class VertexGroupDialog : Dialog
    {
        /// <summary>
        /// This flag is set while WriteBackSoftSelection fills the soft-selection controls, so
        /// OnSoftSelectionChanged ignores those changes and does not write half-updated control
        /// state back into the group.
        /// </summary>
        bool m_inhibitEvent = false;
        RhinoObject m_rhobj = null;
        VertexGroupUserData m_vertexGroups = null;
        VertexGroupConduit m_conduit;

        // ________________________________________________________________________________ vglist UI controls
        GridView m_groupList = new GridView();
        ImageButton m_addGroupBtn = new ImageButton();
        ImageButton m_delGroupBtn = new ImageButton();
        Button m_assignBtn = new Button();
        Button m_removeBtn = new Button();

        // soft selection UI
        CheckBox m_useSoftSelection = new CheckBox();
        DropDown m_softSelStyle = new DropDown();
        NumericStepper m_distanceSel = new NumericStepper();

        Button m_okBtn = new Button();


        public VertexGroupDialog(RhinoObject rhobj, VertexGroupUserData vertexGroups)        
        {
            // InitializeComponents only builds controls and never reads m_rhobj, so it can run
            // first. FillForm must come last because it reads the group store and wires the
            // events.
            InitializeComponents();

            // needed for future operations
            m_rhobj = rhobj;
            m_vertexGroups = vertexGroups;

            RhinoDoc doc = m_rhobj.Document;
            GeometryBase geometry = doc.Objects.FindGeometry(m_rhobj.Id);

            m_conduit = new VertexGroupConduit(doc);
            // The conduit draws for as long as the dialog is open. If the geometry is neither a
            // mesh nor a SubD, the conduit gets no geometry and its cloud stays empty.
            m_conduit.Enabled = true;

            if (geometry is Mesh mesh)
            {
                m_conduit.Mesh = mesh;
            }
            else if (geometry is SubD subd)
            {
                m_conduit.SubD = subd;
            }

            FillForm();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Turning the conduit off stops the group's points from being drawn after the dialog
            // goes away.
            if (disposing)
            {
                m_conduit.Enabled = false;
            }
        }

        private void FillForm()
        {
            // update groups list from existing sidecar data
            RefreshGroups();

            // events

            // vglist
            m_groupList.SelectedItemsChanged += OnSelectedGroupChanged;

            // soft selection
            m_softSelStyle.Items.Add(I18n.Tr("Smooth"));
            m_softSelStyle.Items.Add(I18n.Tr("Linear"));
            m_softSelStyle.Items.Add(I18n.Tr("Noise"));
            m_softSelStyle.Items.Add(I18n.Tr("Inverse Ramp"));

            // ui
            m_addGroupBtn.Click += OnAddGroupClicked;
            m_delGroupBtn.Click += OnDeleteGroupClicked;

            m_assignBtn.Click += OnAssignClicked;
            m_removeBtn.Click += OnRemoveClicked;

            // All three soft-selection controls share one handler, so a change to any of them
            // recomputes the weights from the full current control state.
            m_useSoftSelection.CheckedChanged += OnSoftSelectionChanged;
            m_softSelStyle.SelectedIndexChanged += OnSoftSelectionChanged;
            m_distanceSel.ValueChanged += OnSoftSelectionChanged;

            // OK only closes the dialog, because every edit has already been applied to the groups
            // as it was made.
            m_okBtn.Click += (s, e) => { Close(); };
        }

        private void OnSelectedGroupChanged(object sender, EventArgs e)
        {
            // SelectedRow is -1 when no row is selected.
            if (m_groupList.SelectedRow < 0) return;

            // update conduit
            m_conduit.Current = m_vertexGroups.Groups[m_groupList.SelectedRow];

            RhinoDoc doc = m_rhobj.Document;
            // The group is shown as it is stored: its weights are not recomputed here, only copied
            // into the controls.
            VertexGroup vg = m_vertexGroups.Groups[m_groupList.SelectedRow];
            WriteBackSoftSelection(vg);
            doc.Views.Redraw();
        }

        private void OnSoftSelectionChanged(object sender, EventArgs e)
        {
            if ((m_groupList.SelectedRow < 0) || (m_inhibitEvent)) return;

            // update active vertex group
            VertexGroup vgroup = m_vertexGroups.Groups[m_groupList.SelectedRow];
            RhinoDoc doc = m_rhobj.Document;
            UpdateSoftSelection(vgroup);

            doc.Views.Redraw();
        }

        /// <summary>
        /// The dropdown order is Smooth, Linear, Noise, Inverse Ramp. UpdateSoftSelection uses the
        /// same mapping in reverse, so a saved group reads back the value it was stored with.
        /// </summary>
        private void WriteBackSoftSelection(VertexGroup group)
        {
            // Without this flag, setting Checked below would fire OnSoftSelectionChanged while the
            // previous group's style still sits in the dropdown.
            m_inhibitEvent = true;

            m_useSoftSelection.Checked = (group.Attenuation != VertexGroup.SoftAttenuation.None);
            m_distanceSel.Value = group.AttenuationRadius;

            // None matches no case, so the dropdown keeps its last index while the checkbox shows
            // unchecked.
            switch (group.Attenuation)
            {
                case VertexGroup.SoftAttenuation.Smooth:
                    m_softSelStyle.SelectedIndex = 0;
                    break;

                case VertexGroup.SoftAttenuation.Linear:
                    m_softSelStyle.SelectedIndex = 1;
                    break;

                case VertexGroup.SoftAttenuation.Noise:
                    m_softSelStyle.SelectedIndex = 2;
                    break;

                case VertexGroup.SoftAttenuation.InverseRamp:
                    m_softSelStyle.SelectedIndex = 3;
                    break;
            }

            m_inhibitEvent = false;
        }

        private void UpdateSoftSelection(VertexGroup group)
        {
            // Checked is a nullable bool, so an indeterminate checkbox also counts as off.
            if (m_useSoftSelection.Checked != true)
            {
                group.Attenuation = VertexGroup.SoftAttenuation.None;
            }
            else
            {
                // For example, index 2 gives Noise. An index of -1 (nothing chosen) matches no
                // case and leaves the attenuation unchanged.
                switch (m_softSelStyle.SelectedIndex)
                {
                    case 0:
                        group.Attenuation = VertexGroup.SoftAttenuation.Smooth;
                        break;

                    case 1:
                        group.Attenuation = VertexGroup.SoftAttenuation.Linear;
                        break;

                    case 2:
                        group.Attenuation = VertexGroup.SoftAttenuation.Noise;
                        break;

                    case 3:
                        group.Attenuation = VertexGroup.SoftAttenuation.InverseRamp;
                        break;
                }
            }

            RhinoDoc doc = m_rhobj.Document;
            GeometryBase geometry = doc.Objects.FindGeometry(m_rhobj.Id);

            // The geometry is fetched again here, so the weights are computed from the object as
            // it is now, with the stepper value as the radius.
            if (geometry is Mesh mesh)
            {
                group.PerformSoftSelection(mesh, m_distanceSel.Value);
            }
            else if (geometry is SubD subd)
            {
                group.PerformSoftSelection(subd, m_distanceSel.Value);
            }
            else
            {
                // For any other geometry type, the old radius is kept and the display is not
                // refreshed.
                return;
            }

            group.AttenuationRadius = m_distanceSel.Value;
            // Reassigning Current rebuilds the displayed cloud from the recomputed weights.
            m_conduit.Current = group;
        }

        private void OnRemoveClicked(object sender, EventArgs args)
        {
            if (m_groupList.SelectedRow < 0) return;

            this.PushPickButton((s, e) =>
            {
                // The result is keyed by object id, so picks on other objects are ignored by the
                // lookup below.
                var selection = CommonUtils.GetVerticesFromSubObject(I18n.Tr("Select vertices, edges or faces to add"), ObjectType.None);

                if (selection.TryGetValue(m_rhobj.Id, out HashSet<int> pieceSet))
                {
                    VertexGroup vg = m_vertexGroups.Groups[m_groupList.SelectedRow];

                    m_rhobj.Document.Objects.UnselectAll();

                    HashSet<int> remainIndices = new HashSet<int>(vg.Indices);
                    HashSet<int> toRemove = new HashSet<int>(pieceSet);
                    // Only vertices that are both in the group and picked get removed. For
                    // example, Indices [4, 7, 9] with a pick of {7, 12} leaves {7}, and IndexOf
                    // finds it at position 1.
                    remainIndices.IntersectWith(toRemove);

                    foreach (var vidx in remainIndices)
                    {
                        int iidx = vg.Indices.IndexOf(vidx);
                        // Removing at the same position from both lists keeps Indices and Weights
                        // aligned, so Indices becomes [4, 9] in the example.
                        vg.Indices.RemoveAt(iidx);
                        vg.Weights.RemoveAt(iidx);
                    }

                    UpdateSoftSelection(vg);
                }
            });

            // Reassigning the DataStore makes the grid reload, so the Count column shows the new
            // size.
            RefreshGroups();
        }

        private void OnAssignClicked(object sender, EventArgs args)
        {
            if (m_groupList.SelectedRow < 0) return;

            this.PushPickButton((s, e) =>
            {
                HashSet<int> pieceSet = CommonUtils.GetVertices(m_rhobj);
                // On a null result the group is left unchanged.
                if (pieceSet == null) return;

                VertexGroup vg = m_vertexGroups.Groups[m_groupList.SelectedRow];

                // drop vertices that are assigned again
                HashSet<int> remainIndices = new HashSet<int>(vg.Indices);
                HashSet<int> toAssign = new HashSet<int>(pieceSet);
                // Vertices already in the group are dropped first, so each index appears once
                // after appending. For example, Indices [4, 7] with Weights [0.5, 1] and an
                // assignment of {7, 8} gives Indices [4, 7, 8] with Weights [0.5, 1, 1].
                remainIndices.IntersectWith(toAssign);

                foreach (var vidx in remainIndices)
                {
                    int iidx = vg.Indices.IndexOf(vidx);
                    vg.Indices.RemoveAt(iidx);
                    vg.Weights.RemoveAt(iidx);
                }

                // push new group
                m_rhobj.Document.Objects.UnselectAll();
                // Vertices are appended in the set's enumeration order.
                foreach (var vidx in pieceSet)
                {
                    vg.Indices.Add(vidx);
                    // Each newly assigned vertex starts at weight 1 before UpdateSoftSelection
                    // recomputes the weights.
                    vg.Weights.Add(1.0f);
                }

                UpdateSoftSelection(vg);
                m_rhobj.Document.Views.Redraw();
            });

            RefreshGroups();
        }

        private void RefreshGroups()
        {
            // This assigns the live Groups list itself, so the grid shows whatever the store holds
            // at the moment it runs.
            m_groupList.DataStore = m_vertexGroups.Groups;
        }

        private void OnDeleteGroupClicked(object sender, EventArgs e)
        {
            if (m_groupList.SelectedRow < 0) return;

            VertexGroup vg = m_vertexGroups.Groups[m_groupList.SelectedRow];
            ShowMessageResult result = Dialogs.ShowMessage(I18n.Tr("Delete group") + ": " + vg.Name, I18n.Tr("Delete vertex group"), ShowMessageButton.YesNo, ShowMessageIcon.Question);

            // Only a Yes answer removes the group.
            if (result == ShowMessageResult.Yes)
            {
                m_vertexGroups.Groups.RemoveAt(m_groupList.SelectedRow);
                RefreshGroups();
            }
        }

        private void OnAddGroupClicked(object sender, EventArgs e)
        {
            // Count is read before Add runs, so with two groups the new one is named "Vertex Group
            // 2". After a deletion, the same name can come up again.
            m_vertexGroups.Groups.Add(new VertexGroup()
            {
                Name = "Vertex Group " + m_vertexGroups.Groups.Count.ToString()
            });

            RefreshGroups();
        }

        private void InitializeComponents()
        {
            // UI
            Title = I18n.Tr("Vertex groups");

            BuildGridView();
            m_groupList.Width = 300;

            m_addGroupBtn.Image = Resources.AddIcon;
            m_delGroupBtn.Image = Resources.BinIcon;
            m_assignBtn.Text = I18n.Tr("Assign");
            m_removeBtn.Text = I18n.Tr("Remove");
            m_useSoftSelection.Text = I18n.Tr("Use soft selection");
            // A minimum of 0 stops the radius from going negative.
            m_distanceSel.MinValue = 0.0;
            m_distanceSel.DecimalPlaces = 1;
            m_okBtn.Text = I18n.Tr("OK");

            // DefaultButton lets Enter activate OK.
            DefaultButton = m_okBtn;

            // layouts
            var softSelGll = new GroupBox
            {
                Padding = 5,
                Content = new TableLayout
                {
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        m_useSoftSelection,
                        m_softSelStyle,
                        m_distanceSel,
                    }
                }
            };

            var finalTl = new TableLayout
            {
                Padding = 5,
                Spacing = new Size(5, 5)
            };

            // The null cell is a spacer that pushes Assign and Remove to the right of the add and
            // delete icons.
            finalTl.Rows.Add(TableLayout.Horizontal(5, m_addGroupBtn, m_delGroupBtn, null, m_assignBtn, m_removeBtn));
            finalTl.Rows.Add(m_groupList);
            finalTl.Rows.Add(softSelGll);
            // The null spacer right-aligns OK.
            finalTl.Rows.Add(TableLayout.Horizontal(5, null, m_okBtn));

            Content = finalTl;
        }

        private void BuildGridView()
        {
            m_groupList.Height = 150;

            // This column is editable with a property binding, so typing in the cell renames the
            // group itself.
            m_groupList.Columns.Add(new GridColumn
            {
                // optional: define a name for the header
                HeaderText = I18n.Tr("Name"),

                // map the value from a property of your data store using Binding.Property
                // must be a string for this to work
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<VertexGroup, string>(p => p.Name)
                },
                Editable = true,
                AutoSize = true,
                Resizable = false,
                Expand= true,
            });
            // The count is derived from Indices, so this column only displays it and has nothing
            // to write back to.
            m_groupList.Columns.Add(new GridColumn
            {
                // optional: define a name for the header
                HeaderText = I18n.Tr("Count"),
                Width = 80,
                Resizable = false,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<VertexGroup, string>(p => p.Indices.Count.ToString())
                }
            });
        }
    }
}
