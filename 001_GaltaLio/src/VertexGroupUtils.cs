/*
 * Links modifiers that implement IVertexGroupController to the vertex groups stored as user data
 * on their owner object. CreateVertexGroupUI builds a row with a group dropdown and a lock toggle
 * and writes the choices back into GroupsIds and Invert. AppendVertexGroupUI adds that row to a
 * layout and also refreshes the modifier on each change. GetWeightMap turns the chosen group into
 * per-vertex weights and falls back to a uniform map whenever a lookup fails. ReadGroup and
 * WriteGroup store the same two settings under fixed keys in an ArchivableDictionary.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace GaltaLio
{
    static class VertexGroupUtils
    {
        /// <summary>
        /// Only the first entry of GroupsIds sets the starting selection. It is matched against the
        /// keys VertexGroupsUI gives each group, which are the group Id strings.
        /// </summary>
        public static VertexGroupsUI CreateVertexGroupUI(this IVertexGroupController mod, RhinoDoc doc, Guid objId)
        {
            var vGroupUI = new VertexGroupsUI(doc.Objects.Find(objId), doc);
            if (mod.GroupsIds == null || mod.GroupsIds.Length == 0 || mod.GroupsIds[0] == Guid.Empty)
                // listcontrol index must be 0-based
                vGroupUI.Combo.SelectedIndex = 0;
            else
                vGroupUI.Combo.SelectedKey = mod.GroupsIds[0].ToString();

            // The owner is looked up again on every change, and the group is found by its display
            // name. When either the user data or the group is missing, GroupsIds becomes a single
            // Guid.Empty, which GetWeightMap treats as the whole mesh.
            vGroupUI.Combo.SelectedKeyChanged += (s, e) =>
            {
                var obj = doc.Objects.Find(objId);
                var vGroupMeta = VertexGroupUserData.Get(obj);
                if (vGroupMeta is null)
                {
                    mod.GroupsIds = new Guid[] { Guid.Empty };
                    return;
                }
                var g = vGroupMeta.FindFromName(vGroupUI.Combo.SelectedValue.ToString());
                if (g is null)
                {
                    mod.GroupsIds = new Guid[] { Guid.Empty };
                    return;
                }
                mod.GroupsIds = new Guid[] { g.Id };
            };

            // A checked lock button corresponds to Invert being true.
            vGroupUI.LockBtn.Checked = mod.Invert;
            vGroupUI.LockBtn.CheckedChanged += (s, e) =>
            {
                mod.Invert = vGroupUI.LockBtn.Checked;
            };

            return vGroupUI;
        }

        public static void AppendVertexGroupUI(IVertexGroupController vgController, Modifier mod, TableLayout layout, RhinoDoc doc)
        {
            // These handlers are subscribed after the ones in CreateVertexGroupUI, so the
            // controller is updated before Refresh runs.
            var vGroupUI = CreateVertexGroupUI(vgController, doc, mod.OwnerId);
            layout.Rows.Add(vGroupUI);

            var combo = vGroupUI.Combo;
            combo.SelectedKeyChanged += (s, e) =>
            {
                mod.Refresh(ModifierOps.Refresh);
            };

            vGroupUI.LockBtn.CheckedChanged += (s, e) =>
            {
                mod.Refresh(ModifierOps.Refresh);
            };
        }

        /// <summary>
        /// Starts from a map that gives every vertex weight 1, or 0 when invert is true. That
        /// uniform map is returned unchanged when there is no group Id, owner, user data or
        /// matching group, or when the group does not fit this mesh. So with invert false and no
        /// group, every vertex gets weight 1.
        /// </summary>
        public static Dictionary<int, float> GetWeightMap(RhinoDoc doc, Guid ownerId, Mesh mesh, Guid vertexGroupId, bool invert)
        {
            var map = VertexGroup.InitWeightMap(mesh, invert ? 0f : 1);
            if (vertexGroupId == Guid.Empty)
                return map;

            var obj = doc.Objects.Find(ownerId);

            if (obj is null)
                return map;

            var userData = VertexGroupUserData.Get(obj);
            if (userData is null)
                return map;

            var vg = userData.FindFromId(vertexGroupId);
            if (vg is null)
                return map;

            if (!vg.IsValidFor(mesh))
                return map;

            // A SubD owner is mapped through its SubD with tolerance 0.01; any other case, or a
            // SubD owner whose geometry is not a SubD, uses the mesh overload.
            bool isSubD = obj.ObjectType == ObjectType.SubD;
            if (isSubD)
            {
                var subd = obj.Geometry as SubD;
                if (!(subd is null)) // dynamic from mod stack
                    return vg.GetIndexToWeightMap(subd, mesh, invert, 0.01);
            }
            return vg.GetIndexToWeightMap(mesh, invert);
        }

        /// <summary>
        /// Carries the group selection and the invert flag over to a replacement modifier.
        /// </summary>
        public static void CopyData(this IVertexGroupController oldMod, IVertexGroupController newMod)
        {
            newMod.GroupsIds = oldMod.GroupsIds;
            newMod.Invert = oldMod.Invert;
        }

        /// <summary>
        /// Reads the count key, then selgroupid0 to selgroupid(count-1). A missing count key leaves
        /// GroupsIds as it was, and a missing lock key leaves Invert as it was.
        /// </summary>
        public static void ReadGroup(this IVertexGroupController mod, ArchivableDictionary dict)
        {
            if (dict.TryGetInteger("vertex.group.mod.groupscount", out int groupsCount))
            {
                mod.GroupsIds = new Guid[groupsCount];
                for (int i = 0; i < groupsCount; i++)
                {
                    mod.GroupsIds[i] = dict.GetGuid("vertex.group.mod.selgroupid" + i.ToString());
                }
            }
            if (dict.TryGetBool("vertex.group.mod.lock", out bool invert))
            {
                mod.Invert = invert;
            }
        }

        /// <summary>
        /// Writes the layout ReadGroup expects. GroupsIds must not be null, since its Length is
        /// read here.
        /// </summary>
        public static void WriteGroup(this IVertexGroupController mod, ArchivableDictionary dict)
        {
            dict.Set("vertex.group.mod.groupscount", mod.GroupsIds.Length);
            for (int i = 0; i < mod.GroupsIds.Length; i++)
            {
                dict.Set("vertex.group.mod.selgroupid" + i.ToString(), mod.GroupsIds[i]);
            }
            dict.Set("vertex.group.mod.lock", mod.Invert);
        }
    }

    /// <summary>
    /// Table row showing a Target label beside a dropdown and a lock toggle. The first dropdown
    /// item, Whole mesh, has no key; each vertex group follows under its name, keyed by its Id
    /// string.
    /// </summary>
    public class VertexGroupsUI : TableRow
    {
        const int ThisSpacing = 5;

        public DropDown Combo;
        public ToggleButton LockBtn;
        public Label Label;

        public VertexGroupsUI(RhinoObject obj, RhinoDoc doc = null)
        {
            Combo = new DropDown();
            Combo.Items.Add(I18n.Tr("Whole mesh"));
            // listcontrol index must be 0-based
            Combo.SelectedIndex = 0;

            Label = ModifierLayout.CreateLabel(I18n.Tr("Target"));
            LockBtn = new ToggleButton { Width = 23, Height = 23 };
            // The icon follows the toggle: the locked icon when checked, the move icon otherwise.
            LockBtn.Image = LockBtn.Checked ? Resources.LockedIcon : Resources.MoveVertexGroupIcon;
            LockBtn.CheckedChanged += (s, e) =>
            {
                LockBtn.Image = LockBtn.Checked ? Resources.LockedIcon : Resources.MoveVertexGroupIcon;
            };
            LockBtn.ToolTip = I18n.Tr("Move or lock vertex group");

            var ctrlLayout = TableLayout.Horizontal(ThisSpacing, new TableCell(Combo, true), LockBtn);

            Cells.Add(Label);
            Cells.Add(new TableCell(ctrlLayout, true));

            // With no object, only the Whole mesh entry is offered.
            if (obj is null) return;

            var vGroupMeta = VertexGroupUserData.Get(obj);
            if (vGroupMeta != null)
            {
                foreach (var g in vGroupMeta.Groups)
                {
                    Combo.Items.Add(g.Name, g.Id.ToString());
                }
            }
        }
    }
}
