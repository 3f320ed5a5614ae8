/*
 * Turns a document render texture into mesh displacement, as one modifier kind with its own
 * settings panel and archive keys. Apply first runs the base texture step. It then looks up the
 * texture by the stored id and moves vertices along their normals or along one world axis, scaled
 * by amount and shifted by baseline. The panel controls and SetTexture change those fields, and
 * the panel handlers wrap each change in BeginEdit and Refresh. SetTexture and Read also set up a
 * watcher on the texture's file, and RefreshTexture answers it with another refresh.
 */
using System;
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace GaltaLio
{
    public class DisplacementMod : TextureMod
    {
        /// <summary>
        /// The numeric values matter. The direction drop-down adds its items in this same order and
        /// maps SelectedIndex straight to and from the enum, and Read and Write store it as an
        /// integer. Reordering or inserting members therefore changes both the UI mapping and what
        /// saved files mean.
        /// </summary>
        public enum Direction
        {
            Normal,
            X,
            Y,
            Z
        }

        private double m_baseline;
        /// <summary>
        /// Amount starts at 1, while baseline starts at 0 and emboss is off.
        /// </summary>
        private double m_amount = 1;
        private bool m_emboss;

        public DisplacementMod()
            : base("Displace", Guid.Empty)
        {
        }

        public DisplacementMod(Guid id)
            : base("Displace", id)
        {
        }

        public double Amount
        {
            get { return m_amount; }
            set { m_amount = value; }
        }

        public double Baseline
        {
            get { return m_baseline; }
            set { m_baseline = value; }
        }

        public bool Emboss
        {
            get { return m_emboss; }
            set { m_emboss = value; }
        }

        public Direction Dir { get; set; }

        /// <summary>
        /// Factory that takes the modifier id, with the same static Create shape as the other
        /// modifier kinds here.
        /// </summary>
        public static Modifier Create(Guid id)
        {
            return new DisplacementMod(id);
        }

        public override Kind ModKind
        {
            get { return Kind.Displacement; }
        }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            // The base texture step runs first, and everything below works on its result.
            input = base.Apply(doc, input);
            RenderTexture tex = TextureUtils.FindRenderTexture(doc, m_texid);
            // If no texture is found for the stored id, or the mesh has no texture coordinates,
            // the mesh is returned unchanged.
            if (tex == null)
                return input;

            if (input.TextureCoordinates.Count == 0)
                return input;

            double amount = m_amount;
            double baseline = m_baseline;
            // Emboss flips both signs, so amount 2 and baseline 0.5 become -2 and -0.5.
            if (m_emboss)
            {
                amount = -amount;
                baseline = -baseline;
            }

            if (Dir == Direction.Normal)
                return MeshUtils.DisplaceMesh(input, tex, amount, baseline, -1, -1);

            // X is the fallback, so any Dir that is neither Y nor Z uses the X axis.
            Vector3f dir = Vector3f.XAxis;
            if (Dir == Direction.Y) dir = Vector3f.YAxis;
            else if (Dir == Direction.Z) dir = Vector3f.ZAxis;
            return MeshUtils.DisplaceMeshOnDirection(input, tex, dir, amount, baseline);
        }

        /// <summary>
        /// Builds the texture picker from every render texture in the document, with each texture
        /// id as the item tag. It preselects the item whose id matches the stored one; when none
        /// match, nothing is selected.
        /// </summary>
        private DropDown CreateTextureDropdown(RhinoDoc doc)
        {
            DropDown dropdown = new DropDown();
            int selectedIndex = -1;
            for (int i = 0; i < doc.RenderTextures.Count; i++)
            {
                RenderTexture tex = doc.RenderTextures[i];
                dropdown.Items.Add(new ListItem { Text = tex.Name, Tag = tex.Id });
                if (tex.Id == m_texid)
                    selectedIndex = i;
            }
            if (selectedIndex >= 0)
                dropdown.SelectedIndex = selectedIndex;
            // A new selection goes through SetTexture, so the watched file follows the newly
            // chosen texture.
            dropdown.SelectedIndexChanged += (s, a) =>
            {
                ListItem item = dropdown.Items[dropdown.SelectedIndex] as ListItem;
                if (item != null)
                {
                    BeginEdit(doc);
                    SetTexture(doc, (Guid)item.Tag);
                    Refresh(ModifierOps.Refresh);
                }
            };
            return dropdown;
        }

        /// <summary>
        /// Label for the emboss toggle, chosen from the current emboss flag and passed through
        /// I18n.
        /// </summary>
        private string GetDisplaceName()
        {
            if (m_emboss)
                return I18n.Tr("Displace");
            return I18n.Tr("Emboss");
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            // The amount is limited to 0..500 here; Apply negates it when emboss is on.
            var amountStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = 0.0, MaxValue = 500.0, Increment = 0.1, Value = m_amount };
            amountStepper.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                m_amount = Convert.ToDouble(amountStepper.Value);
                Refresh(ModifierOps.Refresh);
            };

            // The baseline can range from -500 to 500.
            var baselineStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = -500, MaxValue = 500.0, Increment = 0.1, Value = m_baseline };
            baselineStepper.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                m_baseline = Convert.ToDouble(baselineStepper.Value);
                Refresh(ModifierOps.Refresh);
            };

            var embossBtn = new ToggleButton { Text = GetDisplaceName(), Checked = m_emboss };
            embossBtn.Click += (s, e) =>
            {
                BeginEdit(doc);
                // The button text is updated after the flag changes, so the label matches the new
                // state.
                m_emboss = embossBtn.Checked;
                embossBtn.Text = GetDisplaceName();
                Refresh(ModifierOps.Refresh);
            };

            var directionCombo = new DropDown();
            directionCombo.Items.Add(I18n.Tr("Normal"));
            directionCombo.Items.Add(I18n.Tr("X"));
            directionCombo.Items.Add(I18n.Tr("Y"));
            directionCombo.Items.Add(I18n.Tr("Z"));
            directionCombo.SelectedIndex = (int)Dir;
            directionCombo.SelectedIndexChanged += (s, e) =>
            {
                BeginEdit(doc);
                Dir = (Direction)directionCombo.SelectedIndex;
                Refresh(ModifierOps.Refresh);
            };

            DropDown texDropdown = CreateTextureDropdown(doc);

            ModifierLayout layout = new ModifierLayout();
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Baseline"), baselineStepper));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Amount"), amountStepper));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Direction"), TableLayout.HorizontalScaled(5, directionCombo, embossBtn)));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Texture"), texDropdown));
            return layout;
        }

        /// <summary>
        /// Sets the id of the texture to use for displacing
        /// </summary>
        public void SetTexture(RhinoDoc doc, Guid id)
        {
            // The document is kept with the id. The watched file name and the watcher change only
            // when the texture is found, so an unknown id leaves the previous watcher setup in
            // place.
            m_texid = id;
            m_doc = doc;
            RenderTexture tex = TextureUtils.FindRenderTexture(doc, m_texid);
            if (tex != null)
            {
                m_fileToWatchName = tex.Filename;
                SetupWatcher();
            }
        }

        /// <summary>
        /// Answers a texture change by requesting a normal refresh of this modifier.
        /// </summary>
        protected override void RefreshTexture()
        {
            this.Refresh(ModifierOps.Refresh);
        }

        /// <summary>
        /// The as-cast relies on base.Duplicate returning a DisplacementMod before the displacement
        /// settings are copied onto it.
        /// </summary>
        public override Modifier Duplicate()
        {
            DisplacementMod mod = base.Duplicate() as DisplacementMod;
            mod.m_baseline = m_baseline;
            mod.m_amount = m_amount;
            mod.m_emboss = m_emboss;
            mod.m_texid = m_texid;
            mod.Dir = Dir;
            return mod;
        }

        public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
        {
            Name = I18n.Tr("Displacement"),
            Description = I18n.Tr("Apply displacement to the mesh"),
            ModKind = Kind.Displacement
        };

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            // Each key falls back to the current field value, so an archive that lacks a key keeps
            // the default or previous setting.
            m_baseline = dict.GetDouble("displace.baseline", m_baseline);
            m_amount = dict.GetDouble("displace.amount", m_amount);
            m_emboss = dict.GetBool("diplace.emboss", m_emboss);
            m_texid = dict.GetGuid("displace.texture", m_texid);
            Dir = (Direction)dict.GetInteger("displace.direction", (int)Dir);
            m_fileToWatchName = dict.GetString("displace.filename", m_fileToWatchName);
            // The watcher is set up after the file name is read, so it points at the stored
            // texture file.
            SetupWatcher();
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            // These keys must stay identical to the ones Read looks up, spelling included, or
            // saved values will not load back.
            dict.Set("displace.baseline", m_baseline);
            dict.Set("displace.amount", m_amount);
            dict.Set("displace.texture", m_texid);
            dict.Set("diplace.emboss", m_emboss);
            dict.Set("displace.direction", (int)Dir);
            dict.Set("displace.filename", m_fileToWatchName);
        }
    }
}
