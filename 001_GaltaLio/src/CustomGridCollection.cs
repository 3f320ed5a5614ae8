/*
 * Shows a scrollable grid of item controls built from an observable data store, and tracks a
 * multi-item selection changed by mouse clicks, Ctrl+A and arrow keys. Controls are created lazily
 * by GenerateControl during layout and kept in m_controlCache, whose entries line up by index with
 * m_dataStore. Changes to the data store call UpdateControl on each cached control, while
 * selection changes raise SelectedItemsChanged and recolor controls. m_inhibitEvents is set around
 * each Clear so that only the Adds that follow update the visuals. The layout is rebuilt when the
 * grid is shown, resized, or an item is added or removed.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.ApplicationSettings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GaltaLio
{
    public class CustomGridCollection<T> : Scrollable, ISelectionPreserver, IDisposable where T : class
    {
        private static readonly Size DefaultItemSize = new Size(20, 20);

        /// <summary>
        /// One entry per data store item, in the same order; null means no control has been
        /// generated yet for that index.
        /// </summary>
        List<Control> m_controlCache;

        /// <summary>
        /// Static, so a change applies to every grid; used on MouseEnter.
        /// </summary>
        public static Color HoverColor = Colors.LightSteelBlue;

        /// <summary>
        /// Static like HoverColor; background of each control whose item is in the selection.
        /// </summary>
        public static Color SelectionColor = Color.FromArgb(0, 120, 215, 255);

        Size m_itemSize = DefaultItemSize;

        /// <summary>
        /// While true, OnDataStoreChanged and UpdateItems do nothing and OnSelectionChanged skips
        /// recoloring.
        /// </summary>
        bool m_inhibitEvents = false;

        /// <summary>
        /// After UpdateLayout this includes one extra filler column, so the number of item columns
        /// is m_columnCount - 1; the arrow-key code relies on this.
        /// </summary>
        int m_columnCount;

        int m_rowCount;

        ObservableCollection<T> m_dataStore = new ObservableCollection<T>();

        /// <summary>
        /// Read only when a control is generated, so changing it later leaves cached controls as
        /// they are.
        /// </summary>
        public bool HoverEffect = true;

        ObservableCollection<T> m_selectedItems = new ObservableCollection<T>();

        public Func<object, EventArgs> HandlerFunction;

        /// <summary>
        /// Holds the set last assigned to SelectedIndices; the getter recomputes indices from
        /// m_selectedItems instead.
        /// </summary>
        HashSet<int> m_selectedIndices = new HashSet<int>();

        public Size ItemSize
        {
            get { return m_itemSize; }
            set { m_itemSize = value; }
        }

        public event EventHandler SelectedItemsChanged;

        public void SetItem(int index, T value)
        {
            // An index at or past the end is ignored; a replacement raises the store's change
            // event, which reruns UpdateControl for every cached control.
            if (index < m_dataStore.Count)
                m_dataStore[index] = value;
        }

        public void AddItem(T value)
        {
            // The store grows before the cache, so the change handler sees a cache no longer than
            // the store and can index both with the same i.
            m_dataStore.Add(value);
            m_controlCache.Add(null);
            UpdateLayout();
        }

        public void RemoveItem(T value)
        {
            int index = m_dataStore.IndexOf(value);
            // The cache entry goes first so that, when the store's removal raises its event,
            // UpdateItems never reads past the store's end.
            m_controlCache.RemoveAt(index);
            m_dataStore.RemoveAt(index);
            UpdateLayout();
        }

        public void ClearDataStore()
        {
            // The store empties before the cache, so the change handler must not run in between
            // and index the empty store.
            m_inhibitEvents = true;
            m_dataStore.Clear();
            m_controlCache.Clear();
            m_inhibitEvents = false;
            UpdateItems();
            UpdateLayout();
        }

        /// <summary>
        /// Called as (store, index, itemSize) to build one item's control; handlers are attached to
        /// the result at once.
        /// </summary>
        public Func<ObservableCollection<T>, int, Size, Control> GenerateControl
        {
            get; set;
        }

        /// <summary>
        /// Called as (control, store, index, isSelected); the control is null for an index not yet
        /// generated.
        /// </summary>
        public Action<Control, ObservableCollection<T>, int, bool> UpdateControl
        {
            get; set;
        }

        public IEnumerable<object> SelectedItems
        {
            get
            {
                // Returns a copy, so changing the returned list does not change the selection.
                List<T> items = new List<T>();
                foreach (T item in m_selectedItems)
                {
                    items.Add(item);
                }
                return items;
            }
            set
            {
                m_inhibitEvents = true;
                m_selectedItems.Clear();
                m_inhibitEvents = false;
                // Values that are not T are skipped, and items are not checked against the data
                // store; each Add raises SelectedItemsChanged and recolors controls.
                foreach (object item in value)
                {
                    T itemAsListItem = item as T;
                    if (itemAsListItem != null)
                        m_selectedItems.Add(itemAsListItem);
                }

            }
        }

        /// <summary>
        /// The getter returns the data store index of each selected item. The setter
        /// indexes the data store directly, so every index must be in range.
        /// </summary>
        public HashSet<int> SelectedIndices
        {
            get
            {
                HashSet<int> selectedIndices = new HashSet<int>();
                foreach (T item in m_selectedItems)
                {
                    int index = m_dataStore.IndexOf(item);
                    if (index != -1)
                        selectedIndices.Add(index);
                }
                return selectedIndices;
            }
            set
            {
                m_selectedIndices = value;

                m_inhibitEvents = true;
                m_selectedItems.Clear();
                m_inhibitEvents = false;
                foreach (int item in m_selectedIndices)
                {
                    m_selectedItems.Add(m_dataStore[item]);
                }
            }
        }

        public delegate void ItemClickHandler(object sender, ItemClickEventArgs e);

        public event ItemClickHandler ItemDoubleClick;

        public CustomGridCollection(List<T> items, Size itemSize, Func<ObservableCollection<T>, int, Size, Control> generator, Action<Control, ObservableCollection<T>, int, bool> updater)
        {
            m_dataStore = new ObservableCollection<T>(items);
            m_itemSize = itemSize;

            ScrollSize = new Size(200, -1);

            m_controlCache = new List<Control>();
            // One null per item, so every control is generated on the first layout.
            for (int i = 0; i < m_dataStore.Count; i++)
            {
                m_controlCache.Add(null);
            }
            
            GenerateControl = generator;
            UpdateControl = updater;

            m_dataStore.CollectionChanged += OnDataStoreChanged;
            m_selectedItems.CollectionChanged += OnSelectionChanged;
            BackgroundColor = Color.FromArgb(AppearanceSettings.CommandPromptBackgroundColor.ToArgb());
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Rebuilds columns and rows from the width the grid has when shown.
            UpdateLayout();
        }

        private void UpdateVisualSelection()
        {
            // Stops at the first index with no generated control; controls after it keep their
            // current color.
            for (int i = 0; i < m_controlCache.Count; i++)
            {
                Control control = m_controlCache[i];
                if (control == null)
                    return;

                var isSelected = m_selectedItems.Contains(m_dataStore[i]);
                control.BackgroundColor = isSelected ? SelectionColor : Colors.Transparent;
            }
        }

        private void UpdateItems()
        {
            if (m_inhibitEvents)
                return;

            for (int i = 0; i < m_controlCache.Count; i++)
            {
                Control control = m_controlCache[i];
                var isSelected = m_selectedItems.Contains(m_dataStore[i]);
                UpdateControl?.Invoke(control, m_dataStore, i, isSelected);
            }
        }

        void UpdateLayout(bool clearCahe = false)
        {
            if (clearCahe)
            {
                // The old controls are dropped, so new ones are generated with fresh handlers
                // below.
                for (int i = 0; i < m_dataStore.Count; i++)
                {
                    m_controlCache[i] = null;
                }
            }

            var padding = new Size(10, 10);
            var externalPadding = 10;
            // Counts how many items fit across. For example a width of 200 with 20-pixel items
            // gives (200 - 20 + 10) / 30 = 6 columns. A width too small for one item still
            // counts as one column.
            m_columnCount = Math.Max(1, (Width - (2 * externalPadding) + padding.Width) / (m_itemSize.Width + padding.Width));
            // For example 13 items in 6 columns gives ceil(13 / 6.0) = 3 rows.
            m_rowCount = (int)Math.Ceiling(m_dataStore.Count / (float)m_columnCount);
            // Adds an empty filler cell at the right end of each row that takes the spare width,
            // keeping items packed to the left.
            m_columnCount++;

            int itemIndex = 0;

            var table = new TableLayout
            {
                Spacing = padding,
                Padding = externalPadding,
            };

            for (int r = 0; r < m_rowCount; r++)
            {

                TableCell[] cells = new TableCell[m_columnCount];

                for (int c = 0; c < m_columnCount; c++)
                {

                    // The last column is reserved for the filler; cells after the final item in
                    // the last row stay empty.
                    if (itemIndex < m_dataStore.Count && c != m_columnCount - 1)
                    {
                        if (m_controlCache[itemIndex] == null)
                        {
                            // Generated once per index and reused on later layouts unless the
                            // cache is cleared.
                            var ctrl = GenerateControl?.Invoke(m_dataStore, itemIndex, m_itemSize);
                            AttachEventsToItemControl(ctrl);
                            m_controlCache[itemIndex] = ctrl;
                        }

                        cells[c] = new TableCell(m_controlCache[itemIndex]);

                        itemIndex++;
                    }
                    else
                    {
                        cells[c] = new TableCell(null, c == m_columnCount - 1);
                    }
                }
                table.Rows.Add(new TableRow(cells));
            }

            // A null row after the items takes the spare height, keeping the rows at the top.
            table.Rows.Add(null);
            Content = table;
        }

        private void AttachEventsToItemControl(Control ctrl)
        {
            if (HoverEffect)
            {

                ctrl.MouseEnter += (sender, e) =>
                {
                    var control = sender as Control;
                    control.BackgroundColor = HoverColor;
                };

                ctrl.MouseLeave += (sender, e) =>
                {
                    var control = sender as Control;
                    // The index is looked up in the cache to restore the selection color; a
                    // control no longer cached keeps the hover color.
                    var index = m_controlCache.IndexOf(control);
                    if (index != -1)
                    {
                        var isSelected = m_selectedItems.Contains(m_dataStore[index]);
                        control.BackgroundColor = isSelected ? SelectionColor : Colors.Transparent;
                    }
                };
            }

            ctrl.MouseUp += (sender, e) =>
            {
                var control = sender as Control;
                if (control != null)
                {
                    int index = m_controlCache.IndexOf(control);

                    // Exact comparison: only Ctrl on its own toggles; Ctrl with Shift or another
                    // modifier falls through to single selection.
                    if (e.Modifiers == Keys.Control)
                    {
                        if (m_selectedItems.Contains(m_dataStore[index]))
                        {
                             m_selectedItems.Remove(m_dataStore[index]);
                        }
                        else
                        {
                            m_selectedItems.Add(m_dataStore[index]);
                        }
                    }
                    else
                    {
                        m_inhibitEvents = true;
                        m_selectedItems.Clear();
                        m_inhibitEvents = false;
                        m_selectedItems.Add(m_dataStore[index]);
                    }
                    e.Handled = true;
                }
            };

            ctrl.MouseDoubleClick += (s, e) =>
            {
                // The index is looked up at click time, so it follows removals that shift items.
                int index = m_controlCache.IndexOf(ctrl);

                ItemDoubleClick?.Invoke(ctrl, new ItemClickEventArgs(m_dataStore[index]));
            };
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Releasing the mouse on the grid itself clears the selection.
            m_selectedItems.Clear();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateLayout();
        }

        private void OnDataStoreChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            UpdateItems();
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // Raised even while inhibited, so listeners also see the Clear that precedes a
            // replacement; only the recolor is skipped.
            SelectedItemsChanged?.Invoke(sender, e);

            if (m_inhibitEvents)
                return;


            UpdateVisualSelection();
        }

        public void PerformKeyDown(object sender, KeyEventArgs e, Keys modifiers = Keys.None)
        {
            // Every key is marked handled, including ones this method ignores.
            e.Handled = true;
            var keysToMoveGridAroundFocuedItem = new List<Keys>() { Keys.Right, Keys.Up, Keys.Left, Keys.Down };
            if (e.Key == Keys.A && modifiers == Keys.Control)
            {
                // "selectAll" or ctrl+a at this moment will select all items in items in this grid.
                m_inhibitEvents = true;
                m_selectedItems.Clear();
                m_inhibitEvents = false;

                foreach (T item in m_dataStore)
                {
                    m_selectedItems.Add(item);
                }
            }
            else if (keysToMoveGridAroundFocuedItem.Contains(e.Key))
            {
                // Stays 0 when nothing is selected, so the first item gets selected.
                int index = 0;
                if (m_dataStore.Count == 0)
                    return;
                int SelectedItemIndex = -1;
                // The most recently added selected item is the anchor for movement.
                if (m_selectedItems.Count != 0) { SelectedItemIndex = m_dataStore.IndexOf(m_selectedItems[m_selectedItems.Count - 1]); }
                if (SelectedItemIndex != -1)
                {
                    if (e.Key == Keys.Right)
                    {
                        // With 6 item columns, index 5 gives 6 % 6 == 0, the end of its row, so
                        // Right does nothing.
                        if ((SelectedItemIndex + 1) % (m_columnCount - 1) == 0)
                        {
                            return;
                        }
                        else if (SelectedItemIndex == m_dataStore.Count - 1)
                        {
                            return;
                        }
                        else
                        {
                            index = SelectedItemIndex + 1;
                        }
                    }
                    else if (e.Key == Keys.Up)
                    {
                        // With 6 item columns, index 8 moves up to 2; indices 0 to 5 form the top
                        // row and stay.
                        if ((SelectedItemIndex - (m_columnCount - 1)) < 0)
                        {
                            return;
                        }
                        else
                        {
                            index = SelectedItemIndex - m_columnCount + 1;
                        }
                    }
                    else if (e.Key == Keys.Left)
                    {
                        // Indices that are multiples of the item column count start a row.
                        if (SelectedItemIndex % (m_columnCount - 1) == 0)
                        {
                            return;
                        }
                        else
                        {
                            index = SelectedItemIndex - 1;
                        }
                    }
                    else if (e.Key == Keys.Down)
                    {
                        // With 6 item columns and 13 items, index 8 would go to 14, past the last
                        // index 12, so it stays; index 6 goes to 12.
                        if ((SelectedItemIndex + (m_columnCount - 1)) > (m_dataStore.Count - 1))
                        {
                            return;
                        }
                        else
                        {
                            index = SelectedItemIndex + m_columnCount - 1;
                        }
                    }

                }
                m_inhibitEvents = true;
                m_selectedItems.Clear();
                m_inhibitEvents = false;
                m_selectedItems.Add(m_dataStore[index]);
                // The cached control is read as a Panel for its position; the view scrolls down
                // until its bottom edge is visible, or up to its top edge.
                var temp = m_controlCache[index] as Panel;

                if ((temp.Location.Y + temp.Size.Height - ScrollPosition.Y) > Bounds.Height)
                {
                    ScrollPosition = new Point(0, temp.Location.Y + temp.Size.Height - Bounds.Height);
                }
                else if (ScrollPosition.Y > temp.Location.Y)
                {
                    ScrollPosition = new Point(0, temp.Location.Y);
                }
            }
            // Recolors for every key, even when the selection did not change.
            UpdateVisualSelection();
        }
    }

    public class ItemClickEventArgs : EventArgs
    {
        public object Item;

        public ItemClickEventArgs(object item)
        {
            Item = item;
        }
    }
}
