/*
 * Displaces a mesh by a render texture, or in preview mode shows that texture as a display
 * material and leaves the geometry alone. Apply runs the base texture step first, then subdivides
 * and displaces through DisplaceMesh unless preview or image export is on. When preview had
 * skipped it, AfterBake adds the displacement. CreateControls builds the Eto panel and
 * AttachUIEvents wires it, so each edit calls BeginEdit, sets a property, then calls Refresh with
 * an operation code. Read and Write persist the texture id, subdivision counts and watched mask
 * path, and UndoTextureManager re-saves preview bitmaps for a queued modifier.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Input.Custom;

using Rhino.UI.Controls;

using Callavo;

using Eto.Forms;
using Eto.Drawing;
using Rhino.Render;

namespace GaltaLio
{
    public class DigitalTextureMod : TextureMod, IDTmodifier
    {
        /// <summary>
        /// Static, so it is shared by every instance; while true, Apply returns the mesh without
        /// displacement, just as preview mode does.
        /// </summary>
        public static bool ExportingImages { get; set; } = false;

        public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
        {
            Name = I18n.Tr("Digital texture"),
            Description = I18n.Tr("Apply a digital texture to the mesh"),
            ModKind = Modifier.Kind.DigitalTexture
        };

        const int RefreshBttnWidth = 24;

        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// Black and White reach MeshUtils.DisplaceMesh as the span White - Black and the base
        /// Black; for example, Black 0.5 and White 2.0 pass a span of 1.5 and a base of 0.5.
        /// </summary>
        public double Black { get; set; } = DigitalTexturesManager.InitialBlack;
        public double White { get; set; } = DigitalTexturesManager.InitialWhite;
        public double FadeAmount { get; set; } = 5.0;
        public bool PreviewMode { get; set; } = DigitalTexturesManager.InitialPreviewMode;
        public DigitalTextureMod(Guid id) : base("Digital texture", id)
        {
        }

        public string DigitalTextureName { get; set; }
        public Guid TextureId => m_texid;
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Number of Bezier subdivision passes used for normal display; m_exportSubds below is used
        /// instead while Modifier.Exporting is set.
        /// </summary>
        private int m_subdivisions = 2;
        private int m_exportSubds = 4;
        public int Subdivions { get => m_subdivisions; set => m_subdivisions = value; } 
        public int ExportSubds { get => m_exportSubds; set => m_exportSubds = value; } 


        public double Rotation { get; set; } = 0.0;

        public bool FadeAtBorders {
            get;
            set;
        } = false;

        /// <summary>
        /// Returns the path set by SetMaskBitmapPath or Read, which stays null until one of them
        /// runs.
        /// </summary>
        public string MaskFilepath {
            get => m_fileToWatchName;
        }

        public static Modifier Create(Guid id) => new DigitalTextureMod(id);
        public override Modifier.Kind ModKind => Modifier.Kind.DigitalTexture;

        /// <summary>
        /// base.Apply runs before the preview check, so the inherited texture step happens in every
        /// mode; only the displacement is skipped while previewing or exporting images.
        /// </summary>
        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            input = base.Apply(doc, input);
            if (PreviewMode || ExportingImages)
                {return input;}
            return DisplaceMesh(doc, input);
            
        }

        /// <summary>
        /// Returns the input unchanged when the render texture is missing, or when there are no
        /// texture coordinates or not exactly one per vertex. Both checks come before subdivision,
        /// so the later early returns (owner object or digital texture not found) hand back the
        /// subdivided but undisplaced mesh.
        /// </summary>
        private Mesh DisplaceMesh(RhinoDoc doc, Mesh input)
        {
            RenderTexture tex = TextureUtils.FindRenderTexture(doc, m_texid);
            if (tex is null || input.TextureCoordinates.Count == 0 || input.TextureCoordinates.Count != input.Vertices.Count)
                {return input;}

            //We use a denser mesh for the displacement effect.
            int subds = Modifier.Exporting ? m_exportSubds : m_subdivisions;
            // Each pass refines the whole mesh, so the vertex count grows fast with subds; with
            // subds 0 the loop is skipped and the input is displaced as is.
            for (int i = 0; i < subds; i++)
            {
                input = MeshMultiResolution.BezierSubdivide(input);
            }
            // Normals are rebuilt once, after all passes, so they match the final subdivided
            // vertices.
            input.RebuildNormals();

            RhinoObject obj = doc.Objects.Find(OwnerId);
            if (obj is null) { return input; }

            var texMan = DigitalTexturesManager.Acquire();
            DigitalTexture tex2 = texMan.GetTextureFromName(DigitalTextureName) as DigitalTexture;
            if (tex2 is null) {return input;}

            List<RhinoObject> base_objs = new List<RhinoObject>{obj};
            double area_sq_mm;
            int mask_size = UvUtils.ComputeMaskSize(base_objs, DigitalTexturesManager.FadePixelSize, out area_sq_mm); //NOTE: We compute mask size only for the main object, not the whole meta stack.

            // One mask pixel spans 1/mask_size in UV space; the two lines below scale that by the
            // mask image size. For example, mask_size 256 gives 0.00390625, and an image 4 pixels
            // wide makes uOffset 0.0009765625.
            double uOffset = 1.0 / mask_size;
            double vOffset = uOffset;

            //This compensates for the aspect ratio of the mask bitmap:
            uOffset /= tex2.Image.Width;
            vOffset /= tex2.Image.Height; 

            return MeshUtils.DisplaceMesh(input, tex, White - Black, Black, uOffset, vOffset);
        }

        /// <summary>
        /// Works on a copy so the caller's mesh is not changed. Displacement is added here only in
        /// preview mode, because otherwise Apply has already displaced the mesh; ExportingImages is
        /// not checked here.
        /// </summary>
        public override Mesh AfterBake(RhinoDoc doc, Mesh input)
        {
            var mesh = input.DuplicateMesh();
            if (PreviewMode)
                {mesh = DisplaceMesh(doc, mesh);}
            return mesh;
        }

        /// <summary>
        /// Returns null when the modifier is inactive or not previewing. In preview it saves the
        /// render texture as a square image of PreviewResolution pixels at 32 bits, to a path keyed
        /// by the owner object, and points a new material at that file. If the render texture is
        /// missing, the file is not rewritten but the material still names the path.
        /// </summary>
        internal override ModifierDisplayMaterial UpdateConduitMaterial(RhinoDoc doc, RhinoObject obj)
        {
            if (!IsActive)
                {return null;}
            var digiTexMan = DigitalTexturesManager.Acquire();
            RenderTexture rtex = TextureUtils.FindRenderTexture(doc, m_texid);
            if (PreviewMode)
            {
                string filepath = digiTexMan.GetTextureImageFilepath(doc, obj.Id);
                if (rtex != null)
                {
                    rtex.SaveAsImage(filepath, DigitalTexturesManager.PreviewResolution, DigitalTexturesManager.PreviewResolution, 32);                   
                }

                var mat = new DigitalTextureDisplayMaterial();
                mat.SetBitmapTexture(filepath, true);

                return mat;
            }
            return null;
        }

        /// <summary>
        /// Equal only when the other modifier is a DigitalTextureMod, the shared fields match
        /// through DTmodifierUtils, and both subdivision counts match.
        /// </summary>
        public bool IsEqualTo(IDTmodifier other)
        {
            return other is DigitalTextureMod tex &&
                DTmodifierUtils.IsEqualTo(this, tex) && tex.ExportSubds == ExportSubds && tex.Subdivions == Subdivions;
        }

        /// <summary>
        /// Builds the controls first, then wires their events; CreateControls stays separate so a
        /// caller can build the layout without attaching handlers.
        /// </summary>
        public override Control GetUiControl(RhinoDoc doc)
        {
            var ctls = CreateControls(doc, out var controls);
            AttachUIEvents(doc, controls);
            return ctls;
        }

        //For Edit menu (some controls are not needed here since they are hidden)
        public Control CreateControls(RhinoDoc doc, out DTcontrols controls)
        {
            controls = DTmodifierUtils.CreateControls(this);

            var texManager = DigitalTexturesManager.Acquire();
            var dig_tex = texManager.GetTextureFromName(DigitalTextureName) as DigitalTexture;
            // When the name is not registered with the manager, the texture is rebuilt from the
            // render texture using the stored Width and Height, and the panel list is refreshed.
            // The result can still be null, and GetPreview draws a placeholder in that case.
            if (dig_tex is null)
            {
                dig_tex = texManager.RegenerateFromRenderTexture(m_texid, doc, Width, Height);
                UX.DigitalTexturesPanel.RefreshTexturesList(doc);
            }

            var imageView = new ImageView {
                Size = new Eto.Drawing.Size(DTmodifierUtils.PreviewSize, DTmodifierUtils.PreviewSize),
                Image = GetPreview(dig_tex),
            };

            controls.RefreshBttn = new ImageButton {
                Image = Resources.RefreshMaskIcon,
                Width = RefreshBttnWidth,
                ToolTip = I18n.Tr("Regenerate mask"),
            };

            var ScaleLabel = new Label { Text = I18n.Tr("Scale"), Width = DTmodifierUtils.LabelWidth };
            // MinValue 0 keeps subdivision counts from going negative through the UI; no maximum
            // is set.
            controls.SubDUpDown = new NumericStepper { Width = DTmodifierUtils.TextboxWidth, Value = m_subdivisions, Increment = 1, MinValue = 0, DecimalPlaces = 0 };
            var ExportSubdLabel = new Label { Text = I18n.Tr("Export"), Width = DTmodifierUtils.LabelWidth };
            controls.ExportSubdUpDown = new NumericStepper { Width = DTmodifierUtils.TextboxWidth, Value = m_exportSubds, Increment = 1, MinValue = 0, DecimalPlaces = 0 };
            var HeightLabel = new Label { Text = I18n.Tr("Height"), Width = DTmodifierUtils.LabelWidth };
            var WhiteLabel = new Label { Text = I18n.Tr("White"), Width = DTmodifierUtils.LabelWidth };


            var openFolderBttn = new ImageButton {
                Image = Resources.BrowseIcon,
                ToolTip = I18n.Tr("Open texture mask folder")
            };
            openFolderBttn.Click += OpenCacheFolder;

            var openFileBttn = new ImageButton {
                Image = Resources.OpenIcon,
                ToolTip = I18n.Tr("Open mask file with an editor")
            };
            // Opens the watched mask file with the executable name that the manager supplies.
            openFileBttn.Click += (s, e) =>
            {
                var exe = texManager.AcquireMaskEditorName();
                FileUtils.OpenWithExe(m_fileToWatchName, exe);
            };

            // The fade row puts the fade toggle first, then the fade amount (which takes the spare
            // width), the regenerate button and the two fixed-size file buttons.
            var fadeLayout = new TableRow(
                controls.FadeToggleBttn,
                Eto.Forms.TableLayout.Horizontal(5,
                    new TableCell(controls.FadeUpDown, false) { ScaleWidth = true },
                    controls.RefreshBttn,
                    new TableCell(openFolderBttn, false) { ScaleWidth = false },
                    new TableCell(openFileBttn, false) { ScaleWidth = false }
                )
            );

            var layoutRows = new ModifierLayout
            {
                Padding = 5,
                Rows =
                {
                    null,
                    new TableRow(I18n.Tr("Texture name"), Eto.Forms.TableLayout.Horizontal(5, new TableCell(controls.NameTextbox, false) { ScaleWidth = true }, controls.PreviewBttn)),
                    new TableRow(I18n.Tr("Width"), Eto.Forms.TableLayout.Horizontal(5, controls.WidthTextbox, HeightLabel, controls.HeightTextbox)),
                    
                    new TableRow(I18n.Tr("Black"), Eto.Forms.TableLayout.Horizontal(5, controls.BlackUpDown, WhiteLabel, controls.WhiteUpDown)),
                    new TableRow(I18n.Tr("Rotation"), Eto.Forms.TableLayout.Horizontal(5, controls.RotationUpDown, ScaleLabel, new TableCell(controls.ScaleUpDown, false) { ScaleWidth = true })),
                    new TableRow(I18n.Tr("Subdivisions"), Eto.Forms.TableLayout.Horizontal(5, controls.SubDUpDown, ExportSubdLabel, controls.ExportSubdUpDown)),

                    fadeLayout,
                    null
                }
            };

            // Wraps the property rows in an outer layout, with the preview image to their left.
            layoutRows = new ModifierLayout
            {
                Rows =
                {
                    new TableRow(imageView, layoutRows)
                }
            };

            return layoutRows;
        }

        public void AttachUIEvents(RhinoDoc doc, DTcontrols controls)
        {
            // Every handler follows the same order: BeginEdit, then the property change, then
            // Refresh. The operation code says what to redo: EditDigitalTexture for look changes,
            // EditAndRegenerateMask for fade and mask changes, Refresh for subdivision counts,
            // RotateDigitalTexture for rotation.
            controls.PreviewBttn.CheckedChanged += (s, e) =>
            {
                controls.PreviewBttn.Image = controls.PreviewBttn.Checked ? DTmodifierUtils.s_previewOnIcon : DTmodifierUtils.s_previewOffIcon;
                BeginEdit(doc);
                PreviewMode = controls.PreviewBttn.Checked;
                Refresh(ModifierOps.EditDigitalTexture);
                };

            controls.RefreshBttn.Click += (s, e) =>
            {
                BeginEdit(doc);
                Refresh(ModifierOps.EditAndRegenerateMask);
            };

            // The rotation handler is attached only if the render texture exists when the UI is
            // built; otherwise rotation edits change nothing.
            var tex = TextureUtils.FindRenderTexture(doc, m_texid);
            if (tex != null)
            {
                controls.RotationUpDown.ValueChanged += (s, e) =>
                {
                    BeginEdit(doc);
                    Rotation = controls.RotationUpDown.Value;
                    Refresh(ModifierOps.RotateDigitalTexture);
                };
            }

            controls.ScaleUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                Scale = Convert.ToDouble(controls.ScaleUpDown.Value);
                Refresh(ModifierOps.EditDigitalTexture);
            };

            controls.SubDUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                // The field is written directly, so the new count is used on the next Apply
                // triggered by Refresh.
                m_subdivisions = Convert.ToInt32(controls.SubDUpDown.Value);
                Refresh(ModifierOps.Refresh);
            };

            controls.ExportSubdUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                m_exportSubds = Convert.ToInt32(controls.ExportSubdUpDown.Value);
                Refresh(ModifierOps.Refresh);
            };


            controls.FadeUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                FadeAmount = controls.FadeUpDown.Value;
                Refresh(ModifierOps.EditAndRegenerateMask);
            };

            controls.FadeToggleBttn.CheckedChanged += (s, e) =>
            {
                BeginEdit(doc);
                FadeAtBorders = controls.FadeToggleBttn.Checked;
                Refresh(ModifierOps.EditAndRegenerateMask);
                // The fade amount stepper is enabled only while fading is on; it is updated after
                // Refresh has run.
                controls.FadeUpDown.Enabled = controls.FadeToggleBttn.Checked;
            };

            controls.WhiteUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                White = controls.WhiteUpDown.Value;
                Refresh(ModifierOps.EditDigitalTexture);
            };

            controls.BlackUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                Black = controls.BlackUpDown.Value;
                Refresh(ModifierOps.EditDigitalTexture);
            };
        }

        /// <summary>
        /// A null texture produces a black square with "Preview not available" centred in 7-point
        /// Arial. The text sits at half of (PreviewSize minus the text size) on each axis.
        /// </summary>
        private Bitmap GetPreview(DigitalTexture tex)
        {
            if (tex is null)
            {
                var errBmp = new Bitmap(DTmodifierUtils.PreviewSize, DTmodifierUtils.PreviewSize, PixelFormat.Format24bppRgb);
                using (Graphics graphic = new Graphics(errBmp))
                {
                    graphic.FillRectangle(Brushes.Black, new RectangleF(0, 0, DTmodifierUtils.PreviewSize, DTmodifierUtils.PreviewSize));
                    Eto.Drawing.SizeF fontSize = graphic.MeasureString(new Eto.Drawing.Font("Arial", 7, FontStyle.None, FontDecoration.None), I18n.Tr("Preview not available"));
                    graphic.DrawText(new Eto.Drawing.Font("Arial", 7, FontStyle.None, FontDecoration.None), Colors.White, (DTmodifierUtils.PreviewSize - fontSize.Width) * 0.5f, ((DTmodifierUtils.PreviewSize - fontSize.Height) * 0.5f), I18n.Tr("Preview not available"));
                }
                return errBmp;
            }

            return Rhino.UI.EtoExtensions.ToEto(tex.GetSquaredThumbNail());
        }

        /// <summary>
        /// Does nothing when no mask path is set or the file does not exist; otherwise opens the
        /// folder that holds the mask.
        /// </summary>
        private void OpenCacheFolder(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(m_fileToWatchName)) {return;}
            if (!System.IO.File.Exists(m_fileToWatchName)) {return;}
            string folder = System.IO.Path.GetDirectoryName(m_fileToWatchName);
            FileUtils.OpenFolder(folder);
        }

        /// <summary>
        /// Returns only the file name, without folder or extension; picking paint.exe yields
        /// "paint". It returns false and leaves exe null if the dialog is cancelled.
        /// </summary>
        public bool AskExeFile(out string exe)
        {
            exe = null;
            var openFileDialog = new Rhino.UI.OpenFileDialog();
            openFileDialog.Filter = "EXE files (*.exe)|*.exe";
            openFileDialog.DefaultExt = "exe";
            if (!openFileDialog.ShowOpenDialog()) {return false;}
            exe = System.IO.Path.GetFileNameWithoutExtension(openFileDialog.FileName);
            return true;
        }

        /// <summary>
        /// Copies size, levels and name from a DigitalTexture and stores the document and render
        /// texture id; the subdivision counts and mask path are left as they were.
        /// </summary>
        public void SetFields(DigitalTexture texture, RhinoDoc doc, Guid id)
        {   
            Width = texture.WidthInMM;
            Height = texture.HeightInMM;
            White = texture.White;
            Black = texture.Black;
            DigitalTextureName = texture.Name;
            m_doc = doc;
            m_texid = id;
        }

        /// <summary>
        /// The casts truncate the stepper values, which is harmless because the steppers use zero
        /// decimal places.
        /// </summary>
        public void SetFields(DTcontrols controls)
        {
            DTmodifierUtils.SetFields(this, controls);
            Subdivions = (int)controls.SubDUpDown.Value;
            ExportSubds = (int)controls.ExportSubdUpDown.Value;
        }

        /// <summary>
        /// Stores the new path, then calls SetupWatcher so the watcher follows it.
        /// </summary>
        public void SetMaskBitmapPath(string maskFilepath)
        {
            m_fileToWatchName = maskFilepath;
            SetupWatcher();
        }

        /// <summary>
        /// Maps the base class texture refresh onto the RefreshDigitalTexture operation.
        /// </summary>
        protected override void RefreshTexture()
        {
            Refresh(ModifierOps.RefreshDigitalTexture);
        }

        public override Modifier Duplicate()
        {
            // The base copy is cast to this type; the shared fields come from DTmodifierUtils and
            // the two subdivision counts are copied here as well.
            var mesh_mod = base.Duplicate() as DigitalTextureMod;
            DTmodifierUtils.Duplicate(this, mesh_mod);
            mesh_mod.m_subdivisions = m_subdivisions;
            mesh_mod.m_exportSubds = m_exportSubds;
            return mesh_mod;
        }

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);

            DTmodifierUtils.Read(this, dict);           
            // Each key falls back to the current field value when it is absent, so older data
            // keeps the defaults; SetupWatcher runs only after the path has been read.
            m_texid = dict.GetGuid("digitaltexture.id", m_texid);      
            m_subdivisions = dict.GetInteger("digitaltexture.subd", m_subdivisions);
            m_exportSubds = dict.GetInteger("digitaltexture.exportsubds", m_exportSubds);
            m_fileToWatchName = dict.GetString("digitaltexture.filetowatch", m_fileToWatchName);
            SetupWatcher();   
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);

            DTmodifierUtils.Write(this, dict);
            dict.Set("digitaltexture.id", m_texid);
            dict.Set("digitaltexture.subd", m_subdivisions);
            dict.Set("digitaltexture.exportsubds", m_exportSubds);
            // The path is written only when set; on Read, a missing key keeps the existing value.
            if (m_fileToWatchName != null)
                {dict.Set("digitaltexture.filetowatch", m_fileToWatchName);}
        }
    }

    /// <summary>
    /// A display material whose validity depends on its bitmap texture existing and on that image
    /// file being on disk, the file that UpdateConduitMaterial writes.
    /// </summary>
    class DigitalTextureDisplayMaterial : ModifierDisplayMaterial
    {
        internal override bool IsValid()
        {
            Rhino.DocObjects.Texture tex = GetBitmapTexture(true);
            if (tex is null) {return false;}
            if (System.IO.File.Exists(tex.FileName)) {return true;}
            return false;
        }
    }

    //IMPORTANT: Undo is not working here (modifiers do not use undo), so this is currently obsolete:
    //Since the Undo mechanism in Rhino is not available via SDK, we need to regenerate any change made to texture modifiers if the user reverts
    //the bitmaps automatically (so that the texture modifiers are regenerated only on undo and not at every single change.)
    //Theoretically the total number of Undo operations in a file is limited to 1M (right-click Rhino Undo in command prompt to see the stack)
    //so we could theoretically only free RenderTextures in doc, but not on normal file save. The default maximum of stacks is 100, so it is highly unlikely that we will have
    //bitmaps floating around forever. This is the most resource friendly workflow IMO.
    public class UndoTextureManager
    {
        private static UndoTextureManager s_instance;
        public static UndoTextureManager Acquire()
        {
            // Created lazily on first use and reused after that.
            if (s_instance is null) {s_instance = new UndoTextureManager();}
            return s_instance;
        }

        /// <summary>
        /// Holds at most one modifier, because Enqueue clears the list before adding.
        /// </summary>
        List<DigitalTextureMod> m_lateRigenerateMemo = new List<DigitalTextureMod>();

        /// <summary>
        /// Replaces any modifier queued earlier, so only the latest one is regenerated.
        /// </summary>
        public void Enqueue(DigitalTextureMod mod)
        {
            m_lateRigenerateMemo.Clear();
            m_lateRigenerateMemo.Add(mod);
        }

        /// <summary>
        /// Regenerates the queued modifier's bitmap and then empties the queue, so a second call
        /// does nothing until Enqueue runs again.
        /// </summary>
        public void LateRigenerateBitmap(RhinoDoc doc)
        {
            foreach (var mod in m_lateRigenerateMemo)
            {
                RigenerateTextureBitmap(doc, mod);
            }
            m_lateRigenerateMemo.Clear();
        }

        public static void RigenerateTextureBitmap(RhinoDoc doc, DigitalTextureMod mod)
        {
            //Only needed at preview mode.
            if (!mod.PreviewMode) {return;}

            var rtex = TextureUtils.FindRenderTexture(doc, mod.TextureId);
            if (rtex is null) {return;}

            var texMan = DigitalTexturesManager.Acquire();
            // Uses the same per-owner path and the same resolution as UpdateConduitMaterial, so
            // the existing display material picks up the rewritten image.
            string filepath = texMan.GetTextureImageFilepath(doc, mod.OwnerId);
            rtex.SaveAsImage(filepath, DigitalTexturesManager.PreviewResolution, DigitalTexturesManager.PreviewResolution, 32);
        }
    }
}
