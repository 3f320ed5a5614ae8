/*
 * Thickens the mesh by Amount, with a per-vertex weight map from the first vertex group,
 * optionally capping the open borders. Capped and Amount are stored under the "thicken.*" keys,
 * and the group selection is stored through VertexGroupUtils. The UI has a row for the amount and
 * the cap setting, followed by vertex-group rows, and each handler runs BeginEdit, then the
 * change, then Refresh.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Geometry;
using Rhino.Collections;

using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

using Callavo;

namespace GaltaLio
{
    class ThickenMod : Modifier, IVertexGroupController
    {
        public const string CappedKey = "thicken.capped";
        public const string AmountKey = "thicken.amount";

        public override Kind ModKind => Kind.Thicken;

        public bool Capped { get; set; }
        /// <summary>
        /// Passed to GetWeightMap together with the group id; it has no control in this UI.
        /// </summary>
        public bool Invert { get; set; }
        public double Amount { get; set; } = 1.0;

        public static Modifier Create(Guid id)
        {
            return new ThickenMod(id);
        }

        /// <summary>
        /// Holds a single element, and Apply reads only index 0.
        /// </summary>
        public Guid[] GroupsIds { get; set; } = new Guid[] { Guid.Empty };

        private ThickenMod(Guid id) : base("Thicken", id)
        { }

        public ThickenMod() : base("Thicken", Guid.Empty)
        { }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            // The weights come from the group at index 0 of GroupsIds, looked up through the owner
            // object in the document.
            var weightMap = VertexGroupUtils.GetWeightMap(doc, OwnerId, input, GroupsIds[0], Invert);

            // The extension takes a float, so Amount is converted and loses double precision.
            var thicken = input.Thicken(Convert.ToSingle(Amount), Capped, weightMap, true);
            return thicken;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            NumericStepper amount = new NumericStepper();
            amount.Value = Amount;
            amount.DecimalPlaces = 2;
            amount.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                Amount = amount.Value;
                Refresh(ModifierOps.Refresh);
            };

            CheckBox capCheck = new CheckBox();
            capCheck.Checked = Capped;
            capCheck.CheckedChanged += (s, e) =>
            {
                BeginEdit(doc);
                // CheckBox.Checked is a nullable bool, and the indeterminate state counts as not
                // capped.
                Capped = capCheck.Checked.GetValueOrDefault();
                Refresh(ModifierOps.Refresh);
            };

            var amountLayout = TableLayout.Horizontal(5,
                new TableCell(amount, true),
                I18n.Tr("Capped"),
                capCheck
            );

            ModifierLayout l = new ModifierLayout()
            {
                Rows =
                {
                    ModifierLayout.CreateRow( I18n.Tr("Amount"), amountLayout)
                }
            };
            // The vertex-group rows are added after the Amount row, in the same layout.
            AppendVertexGroupUI(OwnerId, l, doc);
            return l;
        }

        public override Modifier Duplicate()
        {
            var tm = base.Duplicate() as ThickenMod;
            tm.Capped = Capped;
            tm.Amount = Amount;
            // Group ids and related data are copied by VertexGroupUtils and not field by field
            // here.
            VertexGroupUtils.CopyData(this, tm);
            return tm;
        }

        /// <summary>
        /// The group data is read before the two values; each value keeps its current setting when
        /// its key is missing.
        /// </summary>
        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            VertexGroupUtils.ReadGroup(this, dict);
            Capped = dict.GetBool(CappedKey, Capped);
            Amount = dict.GetDouble(AmountKey, Amount);
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            VertexGroupUtils.WriteGroup(this, dict);
            dict.Set(CappedKey, Capped);
            dict.Set(AmountKey, Amount);
        }

        public void AppendVertexGroupUI(Guid objId, TableLayout control, RhinoDoc doc)
        {
            // Hands the work to VertexGroupUtils, passing this modifier for two parameters.
            VertexGroupUtils.AppendVertexGroupUI(this, this, control, doc);
        }

        public static Descriptor ThisDesc = new Descriptor
        {
            Name = I18n.Tr("Thicken"),
            Description = I18n.Tr("Thicken the render mesh along its normals"),
            ModKind = Kind.Thicken,
        };
    }
}
