/*
 * Displaces a mesh along stored vector curves that form a repeating texture tile. The displacement
 * is either baked into geometry or, in preview mode, shown by rendering the tiled curves into a
 * bitmap that a display material draws. Apply and AfterBake split the work by PreviewMode, so
 * during a bake one of the two calls displaces the mesh. The curves and their bound come in
 * through SetFields from a texture or through Read. GetCorrectlyScaledCurves sizes them for the
 * preview bitmap. The UI handlers write each control's value into the matching property, each
 * change wrapped in BeginEdit and Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;

using Eto;
using Eto.Forms;
using Eto.Drawing;

using Rhino.UI;


using Callavo;

namespace GaltaLio
{
    public class VectorDigitalTextureMod: Modifier, IDTmodifier
    {

        #region props

        /// <summary>
        /// Tolerance given to every Remapper built here, and also the lowest value the edge length
        /// stepper accepts.
        /// </summary>
        private const double RemapTolerance = 0.1;
        /// <summary>
        /// Edge length passed to the Remapper in CreateRemapper, and the starting value of
        /// m_edgeLen.
        /// </summary>
        private const double EdgeLenRemapper = 2d;

    public override Kind ModKind
        {
            get { return Kind.VectorizedDT; }
        }


        public string DigitalTextureName { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public double Scale { get; set; } = 1;
        public double Black { get; set; } = Callavo.DigitalTexturesManager.InitialBlack;
        public double White { get; set; } = Callavo.DigitalTexturesManager.InitialWhite;
        public double FadeAmount { get; set; } = 5;
        public double Rotation { get; set; }

        public bool FadeAtBorders { get; set; }

        public bool PreviewMode { get; set;} = Callavo.DigitalTexturesManager.InitialPreviewMode;

        public double EdgeLen
        {
            get { return m_edgeLen; }
        }

        /// <summary>
        /// Set from the edge length stepper, saved under vecdigitaltexture.edgelen and copied on
        /// Duplicate.
        /// </summary>
        double m_edgeLen = EdgeLenRemapper; // remapping resolution

        /// <summary>
        /// Tile curves in the texture's own coordinates; GetCorrectlyScaledCurves scales them to
        /// Width by Height.
        /// </summary>
        List<Curve> m_curves = new List<Curve>();
        /// <summary>
        /// Outline of the tile whose bounding box is the reference the curves are scaled from.
        /// </summary>
        Curve m_bound;

        #endregion  props
        #region construction


        public VectorDigitalTextureMod(Guid id) : base("Vectorized digital texture", id) { }


        public static Modifier Create(Guid id)
        {
            return new VectorDigitalTextureMod(id);
        }

        #endregion construction
        #region main methods

        /// <summary>
        /// Apply the modifier to this packet's mesh
        /// </summary>
        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {

            // Without a texture name there is nothing to apply, so the mesh passes through
            // unchanged.
            if (String.IsNullOrEmpty(DigitalTextureName))
                return input;

            if (PreviewMode)
                return input; // do nothing, display will take care of the displacement in preview mode

            return DisplaceMesh(doc, input);
        }


        Mesh DisplaceMesh(RhinoDoc doc, Mesh input)
        {

            // The owner object supplies the UV meshes that feed the remapper; if it is no longer
            // in the document, the input is returned as is.
            RhinoObject obj = doc.Objects.Find(this.OwnerId);
            if (obj == null)
                return input;

            Remapper remapper = CreateRemapper(obj, input);
            Mesh displacedMesh = DigitalTexturesUtils.DisplaceAlongCurves(obj, input, this, remapper);

            // A failed displacement falls back to the undisplaced input rather than an empty
            // result.
            if (displacedMesh == null)
                return input;

            return displacedMesh;

        }

        /// <summary>
        /// Called after Mod.Apply in the bake process
        /// </summary>
        public override Mesh AfterBake(RhinoDoc doc, Mesh input)
        {

            // Works on a copy so the input mesh stays untouched. With PreviewMode off, Apply
            // already displaced the mesh and only the copy is returned; with it on, Apply skipped
            // the work and it is done here. PreviewMode has to hold the same value across both
            // calls for the mesh to be displaced exactly once.
            Mesh output = input.DuplicateMesh();

            if (this.PreviewMode)
                output = DisplaceMesh(doc, output);
            

            return output;
        }


        /// <summary>
        /// Copies the texture's levels, size and name, and keeps the curve list and bound the
        /// texture returns without duplicating them.
        /// </summary>
        public void SetFields(VectorizedDigitalTexture texture)
        {

            White = texture.White;
            Black = texture.Black;
            Width = texture.WidthInMM;
            Height = texture.HeightInMM;
            DigitalTextureName = texture.Name;
            m_curves = texture.Curves;
            m_bound = texture.Bound;
        }


        public void SetFields(DTcontrols controls)
        {

            DTmodifierUtils.SetFields(this, controls);
            // The edge length stepper belongs only to this modifier, so it is read here after the
            // shared fields; the int cast drops the decimals, turning 2.75 into 2.
            m_edgeLen = (int)controls.EdgeLenUpDown.Value;

        }


        public override Eto.Forms.Control GetUiControl(RhinoDoc doc)
        {
            // create and attach the UI events
            Control layout = CreateControls(doc, out DTcontrols controls);
            AttachUIEvents(doc, controls);

            // return the control
            return layout;
        }


        public Control CreateControls(RhinoDoc doc, out DTcontrols controls)
        {

            // The shared controls come first, and the edge length stepper is added to the same set
            // so AttachUIEvents can wire it up with the rest.
            controls = DTmodifierUtils.CreateControls(this);


            controls.EdgeLenUpDown = new NumericStepper()
            {
                DecimalPlaces = 2,
                MinValue = RemapTolerance
            };

            controls.EdgeLenUpDown.Value = this.EdgeLen;

            DigitalTexturesManager manager = DigitalTexturesManager.Acquire();
            BaseDigitalTexture tex = manager.GetTextureFromName(this.DigitalTextureName);

            // A name the manager does not know is registered from this modifier's own curves and
            // bound, and the textures panel is refreshed so the entry shows; this also gives tex a
            // value for the thumbnail below.
            if (tex == null)
            {
                tex = manager.AddVectorized(this.DigitalTextureName, m_curves, m_bound);
                UX.DigitalTexturesPanel.RefreshTexturesList(doc);
            }

            ImageView previewThumb = new ImageView()
            {
                Size = new Eto.Drawing.Size(145, 145),
                Image = tex.GetSquaredThumbNail().ToEto()
            };

            Label percentLabel = (Label)I18n.Tr("%");

            Label heightLabel = new Label() { Text = I18n.Tr("Height"), Width = 55 };
            Label whiteLabel = new Label() { Text = I18n.Tr("White"), Width = 55 };
            Label scaleLabel = new Label() { Text = I18n.Tr("Scale"), Width = 55 };
            Label exportLabel = new Label() { Text = I18n.Tr("Export"), Width = 55 };

            // The fade toggle sits beside the fade amount stepper, which stretches to fill the
            // remaining width.
            TableRow FadeToggleAndExportRow = new TableRow(
                    controls.FadeToggleBttn,
                    TableLayout.Horizontal(5,
                        new TableCell(controls.FadeUpDown) { ScaleWidth = true })
                    );

            // The null rows act as spacers at the top and bottom.
            var layout = new ModifierLayout
            {
                Padding = 5,
                Rows =
                {
                    null, // spacer
                    new TableRow(
                        I18n.Tr("Texture name"),
                        TableLayout.Horizontal(5,
                            new TableCell(controls.NameTextbox) { ScaleWidth = true },
                            controls.PreviewBttn
                        )),

                    new TableRow(
                        I18n.Tr("Width"),
                        TableLayout.Horizontal(5,
                            controls.WidthTextbox,
                            heightLabel,
                            controls.HeightTextbox)),

                    new TableRow(
                        I18n.Tr("Black"),
                        TableLayout.Horizontal(5,
                            controls.BlackUpDown,
                            whiteLabel,
                            controls.WhiteUpDown)),

                    new TableRow(
                        scaleLabel,
                        new TableCell(controls.ScaleUpDown)),

                    new TableRow(
                        I18n.Tr("Edge Length"),
                            TableLayout.Horizontal(5,
                                controls.EdgeLenUpDown
                                )
                    ),

                    FadeToggleAndExportRow,

                    null


                }
            };

            // Thumbnail on the left, settings table on the right.
            var root = new ModifierLayout()
            {
                Rows ={ new TableRow(
                    previewThumb,
                    layout
                )}

            };


            return root;

        }
        #endregion main methods

        #region preview methods

        
        /// <summary>
        /// Only in preview mode does this supply a material. The tiled curve bitmap is regenerated,
        /// written to the file path the manager gives for this owner, and loaded into a digital
        /// texture display material. When the modifier is inactive or out of preview, it returns
        /// null.
        /// </summary>
        internal override ModifierDisplayMaterial UpdateConduitMaterial(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject obj)
        {
            if (!IsActive) return null;

            if (PreviewMode)
            {
                DigitalTexturesManager manager = Callavo.DigitalTexturesManager.Acquire();
                string previewFilePath = manager.GetTextureImageFilepath(doc, OwnerId);
                System.Drawing.Bitmap previewBitmap = GeneratePreviewBitmap(doc);
                previewBitmap.Save(previewFilePath);
                var displayMat = new DigitalTextureDisplayMaterial();
                displayMat.SetBitmapTexture(previewFilePath, true);
                return displayMat;
            }

            return null;

        }

        /// <summary>
        /// Returns the bitmap containing the curves that need to be repeated on the canvas
        /// </summary>
        public System.Drawing.Bitmap GeneratePreviewBitmap(Rhino.RhinoDoc doc)
        {
            Rhino.DocObjects.RhinoObject obj = doc.Objects.Find(this.OwnerId);
            if (obj == null)
                return null;

            // UV data of the first UV mesh gives the canvas size, the square area over which the
            // tile is repeated.
            List < UvUtils.MeshStorage > uvmeshes = UvUtils.GetUvMeshCoords(obj, false, false);
            UvInfoUserData uvsud = uvmeshes[0].GetUserData();

            double canvasSize = uvsud.CanvasSize;

            int res = DigitalTexturesManager.PreviewResolution;

            // Tile size is Width and Height times Scale, the same size GetCorrectlyScaledCurves
            // scales the curves to.
            List<Curve> repeatedOnCanvas = DigitalTexturesUtils.RepeatCurvesOnCanvas(canvasSize, this.Width * this.Scale, this.Height * this.Scale, GetCorrectlyScaledCurves());

            System.Drawing.Bitmap toRet = new System.Drawing.Bitmap(res, res);

            // Maps canvas units to pixels; a canvas of 100 at a resolution of 512 gives a factor
            // of 5.12.
            double scaleFactor = res / canvasSize;

            // When fading is off this stays a new, fully transparent bitmap, so drawing it later
            // changes nothing.
            System.Drawing.Bitmap mask = new System.Drawing.Bitmap(res, res);
            if (FadeAtBorders)
            {

                // Gray level for zero displacement between Black and White; its blue channel goes
                // to the mask generator together with the fade amount.
                System.Drawing.Color zeroLevelGray = DigitalTexturesUtils.ComputeZeroLevelGray(Black, White);

                mask = UvUtils.GenerateUvMaskTexture(obj, this.FadeAmount, 0, zeroLevelGray.B, res);
            }

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(toRet))
            {

                // A black background means no relief, and each curve is filled white on top of it.
                g.Clear(System.Drawing.Color.Black);

                foreach (Curve c in repeatedOnCanvas)
                {

                    // Tolerance grows with curve length, so a curve 200 long is approximated
                    // within 2 units before it is flattened to a polyline.
                    double tol = c.GetLength() * 0.01;
                    Polyline pl = c.ToPolyline(tol, 1, tol, 100).ToPolyline();

                    System.Drawing.PointF[] vertices = new System.Drawing.PointF[pl.Count];
                    for (int i = 0; i < pl.Count; i++)
                    {
                        // Y is flipped because image rows grow downward: with a factor of 5.12 and
                        // a resolution of 512, point (10, 20) lands at pixel (51.2, 409.6).
                        vertices[i] = new System.Drawing.PointF((float)(pl[i].X * scaleFactor), (float)(res - pl[i].Y * scaleFactor));
                    }

                    g.FillPolygon(System.Drawing.Brushes.White, vertices);
                }

                // The border mask is drawn last so it fades over the filled curves.
                g.DrawImage(mask, new System.Drawing.PointF(0, 0));

            }

            return toRet;
        }


        #endregion preview methods

        /// <summary>
        /// Each handler calls BeginEdit before changing state and Refresh afterwards, so every UI
        /// change goes through the modifier's edit and refresh path.
        /// </summary>
        public void AttachUIEvents(RhinoDoc doc, DTcontrols controls)
        {
            // attach events
            controls.PreviewBttn.CheckedChanged += (s, e) =>
            {
                // Swaps the icon to match the toggle state.
                controls.PreviewBttn.Image = controls.PreviewBttn.Checked ?
                    DTmodifierUtils.s_previewOnIcon : DTmodifierUtils.s_previewOffIcon;

                BeginEdit(doc);
                this.PreviewMode = controls.PreviewBttn.Checked;
                Refresh(ModifierOps.Refresh);
            };

            controls.RotationUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                this.Rotation = controls.RotationUpDown.Value;
                Refresh(ModifierOps.Refresh);
            };

            controls.ScaleUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                this.Scale = Convert.ToDouble(controls.ScaleUpDown.Value);
                Refresh(ModifierOps.Refresh);
            };

            controls.FadeUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                this.FadeAmount = controls.FadeUpDown.Value;
                Refresh(ModifierOps.Refresh);
            };

            controls.FadeToggleBttn.CheckedChanged += (s, e) =>
            {
                BeginEdit(doc);
                this.FadeAtBorders = controls.FadeToggleBttn.Checked;
                Refresh(ModifierOps.Refresh);
                // The fade amount stepper is usable only while fading is on.
                controls.FadeUpDown.Enabled = controls.FadeToggleBttn.Checked;
            };

            controls.WhiteUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                this.White = controls.WhiteUpDown.Value;
                Refresh(ModifierOps.Refresh);
            };

            controls.BlackUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                this.Black = controls.BlackUpDown.Value;
                Refresh(ModifierOps.Refresh);
            };

            controls.EdgeLenUpDown.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                // Unlike SetFields, this keeps the stepper's decimals.
                m_edgeLen = controls.EdgeLenUpDown.Value;
                Refresh(ModifierOps.Refresh);
            };
        }
        
        
        #region utilities


        /// <summary>
        /// Scale the curves to fit the correct width and height
        /// </summary>
        public List<Curve> GetCorrectlyScaledCurves()
        {
            // Scale factors map the bound's bounding box onto the Width by Height tile: a 50 by 25
            // bound with Width and Height of 100 and Scale 1 gives 2 in X and 4 in Y.
            BoundingBox bbox = m_bound.GetBoundingBox(false);
            double sizeX = this.Scale * Width / bbox.Diagonal.X;
            double sizeY = this.Scale * Height / bbox.Diagonal.Y;

            // Scaling about the box's minimum corner keeps the tile's lower-left corner in place.
            Plane cPlane = new Plane(bbox.Min, Vector3d.XAxis, Vector3d.YAxis);

            Transform boundingScaleXform = Transform.Scale(cPlane, sizeX, sizeY, 1.0);

            List<Curve> toRet = new List<Curve>();
            foreach (Curve c in m_curves)
            {
                // Duplicated first so the stored curves keep their original size.
                Curve scaled = c.DuplicateCurve();
                scaled.Transform(boundingScaleXform);
                toRet.Add(scaled);
            }

            return toRet;

        }

        /// <summary>
        /// Uses the owner's UV meshes, appended into one mesh, as the source and the input mesh as
        /// the target. Prepare runs once before the remapper is returned for displacement.
        /// </summary>
        public static Remapper CreateRemapper(Rhino.DocObjects.RhinoObject owner, Mesh input)
        {

            List<UvUtils.MeshStorage> uvmeshes = UvUtils.GetUvMeshCoords(owner, false, false);
            Rhino.Geometry.Mesh uvMesh = new Mesh();
            foreach (UvUtils.MeshStorage s in uvmeshes)
            {
                uvMesh.Append(s.BuildUvMesh());
            }

            Remapper remapper = new Remapper(RemapTolerance, (float)EdgeLenRemapper);
            remapper.SetSourceMesh(uvMesh);
            remapper.SetTargetMesh(input);
            remapper.Prepare();

            return remapper;
        }
        #endregion


        #region duplicate


        public override Modifier Duplicate()
        {
            // The copy shares the same curve list and bound object as this one instead of cloning
            // them.
            VectorDigitalTextureMod newMod = base.Duplicate() as VectorDigitalTextureMod;
            DTmodifierUtils.Duplicate(this, newMod);
            newMod.m_edgeLen = m_edgeLen;
            newMod.m_curves = m_curves;
            newMod.m_bound = m_bound;
            return newMod;
        }

        public bool IsEqualTo(IDTmodifier other)
        {
            VectorDigitalTextureMod vecOther = other as VectorDigitalTextureMod;
            // The curve lists are compared as references, so two modifiers holding equal but
            // separate lists count as different.
            return DTmodifierUtils.IsEqualTo(this, vecOther) &&
                vecOther.EdgeLen == EdgeLen &&
                vecOther.m_curves == m_curves &&
                vecOther.m_bound == m_bound;
        }



        #endregion duplicate

        #region read / write

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            DTmodifierUtils.Read(this, dict);
            // A missing key keeps the current edge length.
            m_edgeLen = dict.GetDouble("vecdigitaltexture.edgelen", m_edgeLen);

            ArchivableDictionary crvs = dict.GetDictionary("vecdigitaltexture.curves");
            // Curves are appended to the existing list in the order the dictionary enumerates
            // them.
            foreach (var item in crvs)
            {
                m_curves.Add(item.Value as Rhino.Geometry.Curve);
            }
            m_bound = dict["vecdigitaltexture.bound"] as Rhino.Geometry.Curve;
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            DTmodifierUtils.Write(this, dict);
            dict.Set("vecdigitaltexture.edgelen", m_edgeLen);
            ArchivableDictionary crvs = new ArchivableDictionary();
            int i = 0;
            foreach (Rhino.Geometry.Curve c in m_curves)
            {
                // Keys run curve.0, curve.1 and so on, one per curve.
                crvs.Set("curve." + i.ToString(), c);
                i++;
            }
            dict.Set("vecdigitaltexture.curves", crvs);
            dict.Set("vecdigitaltexture.bound", m_bound);
        }



        #endregion read / write




        #region descriptor

        /// <summary>
        /// Ties the display name and description to Kind.VectorizedDT.
        /// </summary>
        public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
        {
            Name = I18n.Tr("Vectorized digital texture"),
            Description = I18n.Tr("Apply a digital texture to the mesh"),
            ModKind = Kind.VectorizedDT
        };
        
        #endregion descriptor

    }
}
