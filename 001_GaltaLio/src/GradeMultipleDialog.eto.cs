/*
 * Builds the dialog's controls and layout and defines the grid that shows and edits the graded
 * sizes. InitializeComponent places the general settings, the table overrides and Refresh in a
 * left column, the grid on the right, and Cancel and OK along the bottom. SizeGrid has three
 * columns (size name, length and width) fed with SizeGridItem rows. Its custom cells bind to those
 * rows in both directions, so edits land in the items that OnOkClicked later reads. When several
 * rows are selected, an edit in one row is copied to the others in the same column.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using Callavo;
using static Callavo.GradingUtils;

#nullable enable

namespace GaltaLio
{
    partial class GradeMultipleDialog
    {
        /// <summary>
        /// Creates every control field, so it must run before any other method touches them.
        /// LocalizeForm replaces most of the texts set here; the max iterations label and the grid
        /// group title keep theirs, and FillForm overwrites the starting iteration value of 50.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Grade Multiple";
            MinimumSize = new Size(100, 100);
            Padding = 5;
            Resizable = true;

            m_sizeStyleLbl = new Label { Text = "Size style:" };
            m_sizeStyleCombo = new DropDown();
            m_sampleSize = new Label { Text = "Sample size:" };
            m_sampleSizeUpDown = new NumericStepper { DecimalPlaces = DecimalPlacesSizeUpDown };
            m_maxIterLbl = new Label { Text = "Max iterations:" };
            m_maxIterUpDown = new NumericStepper { DecimalPlaces = 0, Increment = 1, Value = 50 };
            m_pickLbl = new Label { Text = "Objects to scale: " };
            m_pickBtn = new Button
            {
                Text = "Pick, 0 selected",
                Image = Resources.PickIcon
            };

            m_gradeGbox = new GroupBox
            {
                Content = new TableLayout
                {
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        new TableRow(m_sizeStyleLbl, m_sizeStyleCombo),
                        new TableRow(m_sampleSize, m_sampleSizeUpDown),
                        new TableRow(m_maxIterLbl, m_maxIterUpDown),
                        new TableRow(m_pickLbl, m_pickBtn)
                    }
                }
            };

            m_minSizeLbl = new Label { Text = "Min Size:" };
            m_minSizeUpDown = new NumericStepper { DecimalPlaces = 2, Increment = 0.1 };
            m_maxSizeLbl = new Label { Text = "Max Size:" };
            m_maxSizeUpDown = new NumericStepper { DecimalPlaces = 2, Increment = 0.1 };
            m_incLbl = new Label { Text = "Size increment:" };
            m_incrementUpDown = new NumericStepper { DecimalPlaces = 2, Increment = 0.1 };
            m_lengthIncLbl = new Label { Text = "Length increment:" };
            m_lengthIncUpDown = new NumericStepper { DecimalPlaces = 2, Increment = 0.1 };
            m_ballIncLbl = new Label { Text = "Ball increment:" };
            m_ballIncUpDown = new NumericStepper { DecimalPlaces = 2, Increment = 0.1 };

            m_overrideGbx = new GroupBox
            {
                Content = new TableLayout
                {
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        new TableRow(m_minSizeLbl, m_minSizeUpDown),
                        new TableRow(m_maxSizeLbl, m_maxSizeUpDown),
                        new TableRow(m_incLbl, m_incrementUpDown),
                        new TableRow(m_lengthIncLbl, m_lengthIncUpDown),
                        new TableRow(m_ballIncLbl, m_ballIncUpDown)
                    }
                }
            };

            m_refreshBttn = new Button
            {
                Text = "Refresh",
                ImagePosition = ButtonImagePosition.Right,
                Image = Resources.RefreshIcon
            };

            TableLayout leftLayout = new TableLayout
            {
                Width = LeftColumnWidth,
                Spacing = new Size(5, 5),
                Rows =
                {
                    m_gradeGbox,
                    m_overrideGbx,
                    TableLayout.Horizontal(null, m_refreshBttn),
                    new TableRow { ScaleHeight = true }
                }
            };

            m_overrideGrid = new SizeGrid();
            m_overrideGrid.Size = TableSize;

            GroupBox gridGroup = new GroupBox
            {
                Content = new TableRow(m_overrideGrid) { ScaleHeight = true }
            };
            gridGroup.Text = I18n.Tr("Override single sizes");

            m_cancBtn = new Button { Text = "Cancel" };
            m_okBtn = new Button { Text = "OK" };

            Content = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(TableLayout.Horizontal(5, leftLayout, new TableCell(gridGroup, false) { ScaleWidth = true })) { ScaleHeight = true },
                    new TableRow(TableLayout.Horizontal(5, null, m_cancBtn, m_okBtn)) { ScaleHeight = false }
                }
            };

            DefaultButton = m_okBtn;
        }

        #region SizeGrid Class

        /// <summary>
        /// The grid expects its DataStore to be a list of SizeGridItem, as assigned by
        /// SetDataStore.
        /// </summary>
        public class SizeGrid : GridView
        {
            #region private members

            /// <summary>
            /// Column widths in pixels for the name, length and width columns.
            /// </summary>
            private const int m_sizeColWidth = 60;
            private const int m_lenColWidth = 110;
            private const int m_widthColWidth = 110;
            /// <summary>
            /// True while an edit is being copied to the other selected rows, so the reloads it
            /// triggers do not start another copy.
            /// </summary>
            private bool m_isediting;
            private const int m_gridHeight = 320;

            #endregion

            #region public enums

            /// <summary>
            /// The values follow the order in which the constructor adds the columns, so casting a
            /// member gives the column index used by OnCellEdited and IncrementCell.
            /// </summary>
            public enum ColumnIndexes
            {
                SizeColumn,
                LengthColumn,
                WidthColumn
            }

            #endregion

            #region public methods

            /// <summary>
            /// Columns are added in ColumnIndexes order; FillTable relies on this when it sets the
            /// headers by index.
            /// </summary>
            public SizeGrid()
            {
                this.ShowHeader = true;
                this.Border = BorderType.Line;
                this.GridLines = GridLines.None;
                // Multiple selection is what lets OnCellEdited spread one value over several rows.
                this.AllowMultipleSelection = true;

                // Size column
                Columns.Add(new GridColumn
                {
                    Width = m_sizeColWidth,
                    DataCell = new SizeNameCell(),
                    Editable = false
                });

                // Length column
                IncrementCell sizeLengthCell = new IncrementCell((int)ColumnIndexes.LengthColumn);

                // The column is marked not editable; values change through the text box that
                // IncrementCell creates, which is bound two-way to the item.
                Columns.Add(new GridColumn
                {
                    Width = m_lenColWidth,
                    DataCell = sizeLengthCell,
                    Editable = false
                });

                // Width column
                IncrementCell sizeWidthCell = new IncrementCell((int)ColumnIndexes.WidthColumn);

                Columns.Add(new GridColumn
                {
                    Width = m_widthColWidth,
                    DataCell = sizeWidthCell,
                    Editable = false
                });
            }

            /// <summary>
            /// Wraps each SizeItem together with its position (the third item gets index 2 and a
            /// light grey row) and replaces the DataStore in one assignment. An empty table gives
            /// an empty grid.
            /// </summary>
            public void SetDataStore(List<SizeItem> table)
            {
                List<SizeGridItem> gridItemList = new List<SizeGridItem>();
                int index = 0;
                foreach (SizeItem size in table)
                {
                    SizeGridItem storeItem = new SizeGridItem(size, index);
                    gridItemList.Add(storeItem);
                    index++;
                }

                this.DataStore = gridItemList;
            }

            #endregion

            #region private methods

            /// <summary>
            /// Copies the value just edited to every other selected row in the same column. For
            /// example, with three rows selected and the middle length set to 270, the other two
            /// rows also get 270 and are redrawn.
            /// </summary>
            protected override void OnCellEdited(GridViewCellEventArgs e)
            {
                base.OnCellEdited(e);
                // Skips while a copy is running or the grid still reports an edit in progress, and
                // also when no row is selected.
                if (m_isediting || this.IsEditing) return;
                if (this.SelectedRow < 0) return;

                // Any column other than length is treated as width; the name column has no
                // editable control.
                bool isLengthEditing = e.Column == (int)ColumnIndexes.LengthColumn;
                SizeGridItem? editedItem = e.Item as SizeGridItem;
                if (editedItem == null) return;

                m_isediting = true;
                int sIndex = -1;
                foreach (var item in this.SelectedItems)
                {
                    SizeGridItem? selectedSizeItem = item as SizeGridItem;
                    if (selectedSizeItem == null) return;
                    // sIndex is the grid row of the selected item within the data store.
                    sIndex = (this.DataStore as IList<SizeGridItem>)?.IndexOf(selectedSizeItem) ?? -1;
                    // The edited row already holds the new value, so only the other rows are
                    // changed.
                    if (selectedSizeItem == editedItem) continue;
                    if (isLengthEditing)
                    {
                        selectedSizeItem.Length = editedItem.Length;
                    }
                    else
                    {
                        selectedSizeItem.Width = editedItem.Width;
                    }

                    // Redraws only that row; an index of -1, which occurs when the store is not an
                    // IList of SizeGridItem, skips the redraw.
                    if (sIndex >= 0) this.ReloadData(sIndex);
                }
                m_isediting = false;
            }

            #endregion

            #region SizeNameCell Class

            /// <summary>
            /// Shows the size name as a label, in bold for the sample size.
            /// </summary>
            public class SizeNameCell : CustomCell
            {
                protected override Control OnCreateCell(CellEventArgs e)
                {
                    Label view = new Label();
                    // Binds by property name, so the row item acts as the label's data context.
                    view.BindDataContext<string>("Text", nameof(SizeGridItem.SizeName), DualBindingMode.TwoWay);
                    view.UpdateBindings();
                    return view;
                }

                protected override void OnConfigureCell(CellEventArgs e, Control control)
                {
                    base.OnConfigureCell(e, control);
                    SizeGridItem? item = e.Item as SizeGridItem;
                    if (item == null) return;

                    Label? label = control as Label;

                    // Highlights color
                    if (item.IsSampleSize)
                    {
                        label.Font = new Font(label.Font.FamilyName, label.Font.Size, FontStyle.Bold);
                    }
                    else
                    {
                        label.Font = new Font(label.Font.FamilyName, label.Font.Size, FontStyle.None);
                    }

                    // Selection colours take precedence over the size colour.
                    if (e.CellState == CellStates.Selected)
                    {
                        label.BackgroundColor = SystemColors.Highlight;
                        label.TextColor = SystemColors.HighlightText;
                        return;
                    }

                    label.BackgroundColor = item.SizeColor;
                    // The text colour is derived from the background so the name stays readable on
                    // every size colour.
                    label.TextColor = Callavo.ColorUtils.GetForeColorFromBack(item.SizeColor);
                }

                protected override string OnGetIdentifier(CellEventArgs args)
                {
                    SizeGridItem? item = args.Item as SizeGridItem;
                    // An item that is not a SizeGridItem gets an empty identifier.
                    return item?.SizeName ?? "";
                }
            }

            #endregion

            #region IncrementCell Class

            /// <summary>
            /// A numeric text box cell whose bound property depends on the column index it is
            /// given.
            /// </summary>
            public class IncrementCell : CustomCell
            {
                /// <summary>
                /// The index of the column to set values
                /// </summary>
                private int m_colIndex;

                /// <summary>
                /// Constructor of the cell
                /// <param name="index">
                /// The integer index of the column where this cell is placed
                /// <list type="bullet">
                /// <item>0: Size name column</item>
                /// <item>1: Length column</item>
                /// <item>2: Width column</item>
                /// </list>
                /// </param>
                /// </summary>
                public IncrementCell(int index)
                {
                    m_colIndex = index;
                }

                protected override Control OnCreateCell(CellEventArgs e)
                {
                    // The decimal separator is fixed to '.', whatever the culture, so 265.5 is
                    // typed the same way everywhere.
                    var ret = new MaskedTextBox<double> { ShowBorder = false, Provider = new NumericMaskedTextProvider<double> { DecimalCharacter = '.' } };

                    // Binds the Length property of the SizeGridItem class to the textbox in case of m_colIndex = 1
                    // and the Width property in case of m_colIndex = 2
                    if (m_colIndex == (int)ColumnIndexes.LengthColumn)
                    {
                        ret.BindDataContext<string>("Value", nameof(SizeGridItem.Length), DualBindingMode.TwoWay);
                    }
                    else if (m_colIndex == (int)ColumnIndexes.WidthColumn)
                    {
                        ret.BindDataContext<string>("Value", nameof(SizeGridItem.Width), DualBindingMode.TwoWay);
                    }

                    // Pushes the bound value into the box once, when the box is created.
                    ret.UpdateBindings();
                    return ret;
                }

                protected override void OnConfigureCell(CellEventArgs e, Control control)
                {
                    base.OnConfigureCell(e, control);

                    SizeGridItem? item = e.Item as SizeGridItem;
                    if (item == null) return;

                    IncrementCell? cell = e.Cell as IncrementCell;
                    MaskedTextBox<double>? textBox = control as MaskedTextBox<double>;
                    if (textBox == null) return;

                    // Highlights
                    if (item.IsSampleSize)
                    {
                        textBox.Font = new Font(textBox.Font.FamilyName, textBox.Font.Size, FontStyle.Bold); 
                    }
                    else
                    {
                        textBox.Font = new Font(textBox.Font.FamilyName, textBox.Font.Size, FontStyle.None);
                    }

                    // Precedence: selection colours come first, then the size colour for the
                    // sample row, and otherwise the alternating row colour with black text.
                    if (e.CellState == CellStates.Selected)
                    {
                        textBox.BackgroundColor = SystemColors.Highlight;
                        textBox.TextColor = SystemColors.HighlightText;
                        return;
                    }

                    if (item.IsSampleSize)
                    {
                        textBox.BackgroundColor = item.SizeColor;
                        textBox.TextColor = Callavo.ColorUtils.GetForeColorFromBack(item.SizeColor);
                        return;
                    }

                    textBox.BackgroundColor = item.RowColor;
                    textBox.TextColor = Colors.Black;
                }

                protected override string OnGetIdentifier(CellEventArgs args)
                {
                    SizeGridItem? item = args.Item as SizeGridItem;
                    return item?.SizeName ?? "";
                }
            }

            #endregion
        }

        #endregion

        #region SizeGridItem Class

        public class SizeGridItem : GridItem
        {
            #region public members

            /// <summary>
            /// The non-empty string identifying this size 
            /// </summary>
            public string SizeName { get { return m_sizeName; } }

            /// <summary>
            /// The <see cref="double"/> value representing this size's length
            /// </summary>
            public double Length { get => m_length; set => m_length = value; }

            /// <summary>
            /// The <see cref="double"/> value representing this size's width
            /// </summary>
            public double Width { get => m_width; set => m_width = value; }

            /// <summary>
            /// The <see cref="Eto.Drawing.Color"/> of this size
            /// </summary>
            public Color SizeColor { get { return m_color; } }

            /// <summary>
            /// A bool value: True if this size is the sample size of a grading process
            /// </summary>
            public bool IsSampleSize { get { return m_isSampleSize; } }

            /// <summary>
            /// The <see cref="Eto.Drawing.Color"/> to paint this row, it depends on the index, colour white for even index and light grey for odd
            /// </summary>
            public Color RowColor
            {
                get
                {
                    if (m_index % 2 != 0) return Colors.LightGrey;
                    return Colors.White;
                }
            }

            public bool WasEdited { get => m_wasEdited; set => m_wasEdited = value; }

            #endregion

            #region private members

            private Color m_color;
            /// <summary>
            /// Row position passed in by SetDataStore; it only drives RowColor.
            /// </summary>
            private int m_index;
            private bool m_isSampleSize;
            private bool m_wasEdited;
            private double m_length;
            private double m_width;
            private string m_sizeName;

            #endregion

            #region public methods

            /// <summary>
            /// Copies the values out of the SizeItem; no reference to it is kept.
            /// </summary>
            public SizeGridItem(Callavo.GradingUtils.SizeItem sizeItem, int index)
            {
                m_sizeName = sizeItem.Name;
                m_index = index;
                m_isSampleSize = sizeItem.IsCurrentSize;
                m_color = sizeItem.SizeColor;
                // Measures are rounded to three decimals, so 265.12345 becomes 265.123, and OK
                // returns the rounded value even for rows the user never touched.
                m_length = Math.Round(sizeItem.Measures.X, 3);
                m_width = Math.Round(sizeItem.Measures.Y, 3);
            }

            #endregion
        }

        #endregion
    }
}
