/*
 * Shows the default lace schema patterns as a scrolling grid of named thumbnails, with one panel
 * per Rhino document. Each panel registers itself in a static map keyed by the document's runtime
 * serial number. SetRunningCommand uses that map to hand a running LacesOnSchemaCmd to the right
 * panel, and OnCloseDocument clears the entry. A single click highlights an item and, while a
 * command runs, sets that command's Pattern. A double click stores the pattern name on the
 * command's shared instance and starts the command by script.
 */
using Rhino.UI.Controls;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Rhino.UI;
using Callavo;
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Commands;

namespace GaltaLio.UX
{
    /// <summary>
    /// Form that lets you select the different Laces Schema Presets
    /// </summary>
    [System.Runtime.InteropServices.Guid("0D9E5715-3DA2-41AE-954E-A6841CCD17F2")]
    public class LacesSchemaPanel : Panel
    {
        public static readonly Guid ThisGuid = new Guid("0D9E5715-3DA2-41AE-954E-A6841CCD17F2");

        private Rhino.RhinoDoc m_doc;
        /// <summary>
        /// Holds one entry per document. A second panel for the same document replaces the first,
        /// and entries are removed only by OnCloseDocument.
        /// </summary>
        private static Dictionary<uint, LacesSchemaPanel> s_instances = new Dictionary<uint, LacesSchemaPanel>();


        /// <summary>
        /// Does nothing when no panel exists for the document; otherwise the command is kept for
        /// later clicks.
        /// </summary>
        public static void SetRunningCommand(Rhino.RhinoDoc doc, LacesOnSchemaCmd cmd)
        {
            LacesSchemaPanel form;
            if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out form))
            {
                form.m_cmd = cmd;
                form.UpdateUi();
            }

        }

        const float k_imagePadding = 10;
        LacesOnSchemaCmd m_cmd;

        Color m_thumbColor = Color.FromArgb(29, 34, 41, 255);
        /// <summary>
        /// Maps a pattern key to its loaded bitmap, so later refreshes reuse it instead of
        /// reloading the resource.
        /// </summary>
        Dictionary<string, Bitmap> m_patternImageDic = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Each item is 125×192, and the grid cell adds 5 to each dimension, giving 130×197.
        /// </summary>
        const int ImageWidth = 125;
        const int ImageHeight = 192;

        #region Ui Controls

        private ControlGridLayout m_patternView;

        private Scrollable m_scroll;

        /// <summary>
        /// Grid cell for one pattern, with the thumbnail row taking the spare height above a
        /// centred name. The pattern name is also the tooltip and the identity the click handlers
        /// compare.
        /// </summary>
        public class LacesSchemaItem2 : Panel
        {
            public LacesSchemaItem2(LacesSchemaPattern pattern, int width, int height, Image thumb)
            {
                Image = thumb;
                m_pattern = pattern;
                this.ToolTip = pattern.Name;

                this.Size = new Size(width, height);

                this.Content = new TableLayout
                {
                    Spacing = new Size(3, 3),
                    Rows =
                    {
                        new TableRow(thumb){ScaleHeight = true},
                        new TableRow(new Label(){Text =pattern.Name, TextAlignment = TextAlignment.Center})
                    }
                };
            }

            #region Members
            LacesSchemaPattern m_pattern;
            #endregion
            public Image Image { get; private set; }

            public string Name
            {
                get { return m_pattern.Name; }
            }
        }
        #endregion


        public LacesSchemaPanel(Rhino.RhinoDoc doc)
        {
            s_instances[doc.RuntimeSerialNumber] = this;
            m_doc = doc;
            InitializeComponent();

            // Needs m_patternView from InitializeComponent, so these two calls must stay in this
            // order.
            RefreshPatternList2();

            // Set the other UI fields.
            FillForm();
            LocalizeForm();

            // Register the event handlers the wire everything up.
            MapEvents();

            // Update / configure our UI
            UpdateUi();

        }
        private void FillForm()
        {
            var creationData = new LacesSchemaCreationData();
        }

        /// <summary>
        /// Rebuilds the default pattern set on each call and appends one item per pattern, without
        /// clearing the grid first.
        /// </summary>
        private void RefreshPatternList2()
        {
            var patternDic = LacesSchemaDefaultPatterns.CreateDefaultPatterns();
            foreach (var pattern in patternDic)
            {
                Bitmap image;
                if (m_patternImageDic.ContainsKey(pattern.Key))
                {
                    image = m_patternImageDic[pattern.Key];
                }
                else
                {
                    image = GetPatternThumbnail(pattern.Value);
                    m_patternImageDic[pattern.Key] = image;
                }
                var schemaItem = new LacesSchemaItem2(pattern.Value, ImageWidth
                                                    , ImageHeight, image);

                schemaItem.MouseDown += OnGridItemClick;
                schemaItem.MouseDoubleClick += OnGridItemDoubleClick;

                m_patternView.Items.Add(schemaItem);
            }

        }

        private void MapEvents()
        {
        }

        private void UpdateUi()
        {
        }

        private void LocalizeForm()
        {
        }

        private Bitmap GetPatternThumbnail(LacesSchemaPattern pattern)
        {
            // The resource name is the fixed prefix plus the pattern's file name, so "A.png" gives
            // "Icons.LaceSchema.A.png".
            var bitmap = Resources.BitmapFromResource("Icons.LaceSchema." + pattern.PatternImageFilename);
            return bitmap;
        }

        private void OnGridItemDoubleClick(object sender, EventArgs ev)
        {
            LacesSchemaItem2 patternItem = sender as LacesSchemaItem2;
            if (patternItem == null)
                return;

            LacesSchemaCreationData data = new LacesSchemaCreationData()
            {
                PatternName = patternItem.Name,
            };

            // The data is placed on the shared instance before the script runs, so the command
            // sees the double-clicked pattern name.
            if (LacesOnSchemaCmd.Instance != null)
            {
                LacesOnSchemaCmd.Instance.SchemaCreationData = data;            
            }

            // The underscore prefix asks for the English command name, and the trailing space
            // submits it. Passing false turns off echoing.
            Rhino.RhinoApp.RunScript($"_{LacesOnSchemaCmd.Instance.EnglishName} ", false);
        }


        private void OnGridItemClick(object sender, MouseEventArgs ev)
        {
            LacesSchemaItem2 patternItem = sender as LacesSchemaItem2;
            if (patternItem == null)
                return;

            // Items are matched by name, so any other item with the same name keeps its previous
            // colour.
            patternItem.BackgroundColor = SystemColors.Selection;

            foreach (Control c in m_patternView.Items)
            {
                LacesSchemaItem2 childPatternItem = c as LacesSchemaItem2;
                if (childPatternItem == null)
                    continue;
                if (childPatternItem.Name != patternItem.Name)
                    childPatternItem.BackgroundColor = Eto.Drawing.Colors.White;
            }

            // With no running command, or none supplied through SetRunningCommand, a click only
            // changes the highlight.
            if (Rhino.Commands.Command.InCommand() && m_cmd != null)
            {
                m_cmd.Pattern = patternItem.Name;
            }
        }

        internal static void OnCloseDocument(Rhino.RhinoDoc document)
        {
            LacesSchemaPanel form;
            if (s_instances.TryGetValue(document.RuntimeSerialNumber, out form))
            {
                s_instances.Remove(document.RuntimeSerialNumber);
            }

        }

        /// <summary>
        /// The grid wraps fixed-size cells into rows inside a Scrollable, and the single layout row
        /// scales to the panel's height.
        /// </summary>
        void InitializeComponent()
        {
            Padding = 5;

            

            Func<ObservableCollection<ImageListItem>, int, Size, Control> createItemCell = (coll, index, size) =>
            {
                return new Panel()
                {
                    Content = new TableLayout()
                    {
                        Padding = 5,
                        Spacing = new Size(5, 5),
                        Rows =
                    {
                        new TableRow()
                        {
                            Cells =
                                    {
                                        new ImageView
                                        {
                                            ID = $"m_image_{index}",
                                            Image = coll[index].Image
                                        }
                                    }
                        },
                        new TableRow()
                        {
                            Cells =
                                    {
                                        new Label
                                        {
                                            ID =    $"m_label_{index}",
                                            Text = coll[index].Text,
                                            Width = 60,
                                        }
                                    }
                        }
                    }
                    }
                };
            };


            Action<Control, ObservableCollection<ImageListItem>, int, bool> updateItemCell = (ctrl, coll, index, selected) =>
            {
                Panel panel = ctrl as Panel;
                if (panel == null)
                    return;

                var imgView = panel.FindChild<ImageView>($"m_image_{index}");
                imgView.Image = coll[index].Image;

                var label = panel.FindChild<Label>($"m_label_{index}");
                label.Text = coll[index].Text;
            };


            m_patternView = new ControlGridLayout
            {
                Size = new Size(-1, -1),
                ItemSize = new Size(ImageWidth + 5, ImageHeight + 5),
                ArrangeControls = true,
                GridWrapMode = GridWrapMode.WrapPanel,
                ItemPadding = 5,
                CenterAlign = false,
                BackgroundColor = Eto.Drawing.Colors.White,
            };

            m_scroll = new Scrollable()
            {
                Content = m_patternView
            };


            Content = new TableLayout
            {
                Spacing = new Size(3, 3),
                Rows =
                {
                    new TableRow(new TableCell(m_scroll, true)){ScaleHeight = true}
                }
            };
        }

    }
}
