/*
 * Extends the standard grid with a header menu for showing and hiding columns, its own mouse and
 * keyboard row selection, optional row numbers, and saving and restoring column layouts.
 * Initialize binds the data, swaps text and bool columns for DataGridViewTextBoxColumnExt, and
 * wires ColumnAdded and the column CollectionChanged event. DataGlobalColumns is the shared layout
 * store: ColumnAdded reads visibility from it, a header menu click writes the toggled column back
 * into it, and the PersistData setter replaces it. KeyDown and KeyUp keep Ctrl and Shift flags
 * that CellMouseDown reads. OnBeforeChange and OnAfterChange are meant to be called as a pair
 * around a data change to keep the current cell.
 */
#region ConfQtLib_namespaces
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using ProductPathInfo;
#endregion

namespace CustomControls
{
    /// <summary>
    /// Grid control that adds column persistence, a header visibility menu, custom row selection
    /// and registry-driven row numbering on top of DataGridView.
    /// </summary>
    public sealed class DataGridViewControl : DataGridView
    {
        #region Designer

        /// <summary>
        /// Owns HeaderMenu, so disposing this container in Dispose also disposes the menu.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// One menu instance is shared by every column header cell; its items are rebuilt each time
        /// it opens.
        /// </summary>
        private ContextMenuStrip HeaderMenu;

        //------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Only on an explicit dispose are the Initialize event handlers detached and the owned
            // components released.
            if (disposing)
            {
                DisposeControl();
                if (components != null)
                {
                    components.Dispose();
                }
            }

            // An exception from the base dispose is written to the trace log and not rethrown.
            try
            {
                base.Dispose(disposing);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        //------------------------------------------------------------------------
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            HeaderMenu = new ContextMenuStrip(components);
            ((ISupportInitialize)this).BeginInit();
            SuspendLayout();
            // 
            // HeaderMenu
            // 
            HeaderMenu.AllowMerge = false;
            HeaderMenu.LayoutStyle = ToolStripLayoutStyle.Table;
            HeaderMenu.Name = "HeaderMenu";
            HeaderMenu.RenderMode = ToolStripRenderMode.Professional;
            HeaderMenu.ShowCheckMargin = true;
            HeaderMenu.ShowImageMargin = false;
            HeaderMenu.ShowItemToolTips = false;
            HeaderMenu.Size = new Size(61, 4);
            HeaderMenu.Opening += new CancelEventHandler(HeaderMenu_Opening);
            HeaderMenu.Click += new EventHandler(HeaderMenu_Click);
            // 
            // DataGridViewControl
            // 
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerStyle.BackColor = SystemColors.Control;
            headerStyle.Font = new Font("Tahoma", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            headerStyle.ForeColor = SystemColors.WindowText;
            headerStyle.SelectionBackColor = SystemColors.Highlight;
            headerStyle.SelectionForeColor = SystemColors.HighlightText;
            headerStyle.WrapMode = DataGridViewTriState.False;
            ColumnHeadersDefaultCellStyle = headerStyle;
            MultiSelect = false;
            RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Sunken;
            KeyDown += new KeyEventHandler(DataGridViewControl_KeyDown);
            KeyUp += new KeyEventHandler(DataGridViewControl_KeyUp);
            CellMouseDown += new DataGridViewCellMouseEventHandler(DataGridViewControl_CellMouseDown);
            ((ISupportInitialize)this).EndInit();
            ResumeLayout(false);
        }

        #endregion

        #region Create form

        //------------------------------------------------------------------------
        public DataGridViewControl()
        {
            // Paints through an off-screen buffer to reduce flicker on redraw.
            SetStyle(ControlStyles.DoubleBuffer, true);

            InitializeComponent();

            // With any DataError handler attached, DataGridView no longer shows its default error
            // dialog, so cell data errors are silently ignored.
            DataError += delegate(object sender, DataGridViewDataErrorEventArgs args)
            {                
            };

        }   // DataGridViewControl

        #endregion

        #region Initialization

        //------------------------------------------------------------------------
        public void Initialize(object _DataSource)
        {
            // Options are set before DataSource is assigned so they are in effect when binding
            // generates the columns.
            AutoGenerateColumns = true;
            AllowUserToOrderColumns = true;
            AllowUserToResizeColumns = true;
            AllowUserToResizeRows = false;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            ColumnAdded += DataGridViewControl_ColumnAdded;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            DataSource = _DataSource;

            AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.LightGray
            };

            // Each bool or text box column is replaced at the same index, so Columns.Count stays
            // fixed and the loop index still points at the next column; for example a bound bool
            // column, normally a check box column, becomes a DataGridViewTextBoxColumnExt.
            for (int i = 0; i < Columns.Count; i++)
            {
                DataGridViewColumn column = Columns[i];

                if (column.ValueType == typeof(bool) || column is DataGridViewTextBoxColumn)
                {
                    // Only header text, data property name, display index and name are copied;
                    // other settings of the generated column, such as width, are not carried over.
                    DataGridViewTextBoxColumnExt ext = new DataGridViewTextBoxColumnExt
                    {
                        HeaderText = column.HeaderText,
                        DataPropertyName = column.DataPropertyName,
                        DisplayIndex = column.DisplayIndex,                        
                        Name = column.Name,
                    };

                    Columns.RemoveAt(i);
                    Columns.Insert(i, ext);
                }
            }

            // Makes every cell default to centred content; the row header cell later overrides
            // this with its own left alignment.
            SetDefaultAlignment();

            // Reads or creates the registry setting on every call to Initialize.
            RowHeadersVisible = IsNeedShowRowNumber();
            if (RowHeadersVisible)
            {
                // Gives the header room for the row numbers drawn by MyDataGridViewRowHeaderCell.
                RowHeadersWidth = 60;
                RowTemplate.HeaderCell = new MyDataGridViewRowHeaderCell
                {
                    Style =
                    {
                        Alignment = DataGridViewContentAlignment.MiddleLeft
                    }
                };
                // Rows that binding has already made get the same header cell.
                foreach (DataGridViewRow it in Rows) it.HeaderCell = (DataGridViewRowHeaderCell)RowTemplate.HeaderCell.Clone();
            }
            // Hooked only after the replacement loop, so the remove and insert calls above do not
            // trigger InitHeaderMenu; until the collection next changes or InitHeaderMenu is
            // called, headers have no menu.
            Columns.CollectionChanged += Columns_CollectionChanged;
        }

        /// <summary>
        /// Any add, remove or refresh of the column collection reattaches the shared header menu,
        /// so new columns get it too.
        /// </summary>
        void Columns_CollectionChanged(object sender, CollectionChangeEventArgs e)
        {
            InitHeaderMenu();
        }
        
        /// <summary>
        /// Only the stored visibility is applied here; display index and width are applied when
        /// PersistData is set.
        /// </summary>
        void DataGridViewControl_ColumnAdded(object sender, DataGridViewColumnEventArgs e)
        {
            ColumnsData.Init(DataGlobalColumns, e.Column, ColumnsData.DataProps.Visible);
        }

        //------------------------------------------------------------------------
        public void InitHeaderMenu()
        {
            // Attaches the same menu instance to every header cell; the menu itself reads the
            // columns when it opens.
            foreach (DataGridViewColumn it in Columns) it.HeaderCell.ContextMenuStrip = HeaderMenu;
        }

        #endregion

        #region Menu
        
        /// <summary>
        /// Write-only in effect: the getter always returns null, and the setter assigns the menu
        /// only to the columns that exist at that moment.
        /// </summary>
        [Category("Menu")]
        [DisplayName("Grid Body Menu")]
        public ContextMenuStrip Menu
        {
            get { return null; }
            set
            {
                foreach (DataGridViewColumn it in Columns) it.ContextMenuStrip = value;
            }
        }

        //------------------------------------------------------------------------
        void HeaderMenu_Opening(object sender, CancelEventArgs e)
        {
            // Items are cleared and rebuilt so the list always matches the current columns and
            // their visibility.
            e.Cancel = false;

            HeaderMenu.Items.Clear();

            // When exactly one column is visible, its checked item is disabled so the last column
            // cannot be hidden; for example with columns A visible and B hidden, the A item is
            // greyed out.
            bool isOnlyOneVisible = VisibleColumnsCount() == 1;

            foreach (DataGridViewColumn it in Columns)
            {                
                var menuItem = new ToolStripMenuItem
                {
                    CheckOnClick = true,
                    Checked = it.Visible,
                    Text = it.HeaderText
                };

                if (menuItem.Checked)
                {
                    if (isOnlyOneVisible)
                    {
                        menuItem.Enabled = false;
                    }
                }

                // Items carry only the header text, which HeaderMenu_Click uses to find the column
                // again.
                HeaderMenu.Items.Add(menuItem);
            }
        }

        //------------------------------------------------------------------------
        void HeaderMenu_Click(object sender, EventArgs e)
        {
            // The handler relies on the Click event arguments being MouseEventArgs, whose
            // coordinates are relative to the menu, to find the item under the pointer.
            ContextMenuStrip menu = (ContextMenuStrip)sender;

            MouseEventArgs mouse = (MouseEventArgs)e;
            ToolStripItem clickedItem = menu.GetItemAt(mouse.X, mouse.Y);
            // A click on a disabled item, such as the last visible column, or between items does
            // nothing.
            if (clickedItem != null && clickedItem.Enabled)
            {
                foreach (DataGridViewColumn it in Columns)
                {
                    // Columns are matched by header text, so with two columns sharing the same
                    // text only the first is toggled.
                    if (it.HeaderText == clickedItem.Text)
                    {
                        DataGridViewTextBoxColumnExt textBoxColumnExt = it as DataGridViewTextBoxColumnExt;

                        if (textBoxColumnExt != null)
                        {
                            // Extended columns are toggled through VisibleExt rather than Visible.
                            textBoxColumnExt.VisibleExt = !textBoxColumnExt.VisibleExt;
                        }
                        else
                        {
                            it.Visible = !it.Visible;
                        }
                        // Records the column's new visibility, display index and width into
                        // DataGlobalColumns, adding an entry if the name is new.
                        ColumnsData.Save(DataGlobalColumns, it);
                        
                        return;
                    }
                }
            }
        }

        //------------------------------------------------------------------------
        int VisibleColumnsCount()
        {
            // Counts columns by their Visible property only.
            int ret = 0;
            foreach (DataGridViewColumn it in Columns) if (it.Visible == true) ret++;

            return ret;
        }
       
        #endregion

        #region Multi Selection

        //------------------------------------------------------------------------
        void DataGridViewControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Flags are raised on KeyDown and dropped on KeyUp once the modifier is no longer
            // held, so they reflect the keys only while the grid receives key events.
            if (e.Control) ctrl_mod = true;
            if (e.Shift) shift_mod = true;
        }

        //------------------------------------------------------------------------
        void DataGridViewControl_KeyUp(object sender, KeyEventArgs e)
        {
            if (!e.Control) ctrl_mod = false;
            if (!e.Shift) shift_mod = false;
        }

        //------------------------------------------------------------------------
        void DataGridViewControl_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Left clicks on a data row are routed by the modifier flags; a column header click
            // has RowIndex -1 and is skipped, and Ctrl alone leaves selection to the grid.
            if (e.Button == MouseButtons.Left)
            {
                if (-1 != e.RowIndex)
                {
                    // With no modifier, the click toggles or replaces the selection in
                    // ChangeSelection.
                    if (!ctrl_mod && !shift_mod)
                    {
                        ChangeSelection(e);
                    }
                    else if (shift_mod && SelectedRows.Count > 0)
                    {
                        // Shift extends only when a row is already selected, since ExtendSelection
                        // reads SelectedRows[0] as its anchor.
                        ExtendSelection(e);
                    }
                }
            }
            else
            {
                //For right-click behavior
                if (e.RowIndex >= 0)
                {
                    // A right click on a row that is already selected keeps the whole current
                    // selection; any other row becomes the only selection.
                    if (SelectedRows.Count > 0 && SelectedRows.Contains(Rows[e.RowIndex]))
                    {
                        return; //do nothing
                    }
                    ClearSelection();
                    Rows[e.RowIndex].Selected = true;
                }
            }
        }

        //------------------------------------------------------------------------
        void ExtendSelection(DataGridViewCellMouseEventArgs e)
        {
            //select rows from lastSelectedRow to currentRow
            var firstRowIndex = SelectedRows[0].Index;
            // Rows between the anchor and the clicked row are selected in either direction,
            // without clearing other rows; for example anchor 7 and click on row 3 swap to the
            // range 3 to 7, selecting rows 3, 4, 5, 6 and 7.
            var lastRowIndex = e.RowIndex;                

            if (firstRowIndex > e.RowIndex)
            {
                lastRowIndex = firstRowIndex;
                firstRowIndex = e.RowIndex;
            }

            for (int index = firstRowIndex; index <= lastRowIndex; index++)
            {
                Rows[index].Selected = true;
            }
        }

        //------------------------------------------------------------------------
        void ChangeSelection(DataGridViewCellMouseEventArgs e)
        {
            // Clicking a row that is already selected flips it to unselected while other rows stay
            // selected; clicking any other row clears everything and selects just that row.
            if (SelectedRows.Count > 0 && SelectedRows.Contains(Rows[e.RowIndex]))
            {
                Rows[e.RowIndex].Selected = !Rows[e.RowIndex].Selected;
            }
            else
            {
                ClearSelection();
                Rows[e.RowIndex].Selected = true;
            }
        }

        //------------------------------------------------------------------------
        void SetDefaultAlignment()
        {
            // Applies to all cells unless a column or row style overrides it.
            DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }
        #endregion

        #region Operation
        
        //------------------------------------------------------------------------
        public void ScrollToBegin()
        {
            // Only ApplicationException is caught here; other exceptions from setting the scroll
            // position propagate.
            try
            {
                if (Rows.Count > 0)
                {
                    FirstDisplayedScrollingRowIndex = 0;
                }
            }
            catch (System.ApplicationException)
            {                
            }
        }

        //------------------------------------------------------------------------
        public void OnAfterChange()
        {
            // Nothing is restored when the grid is empty or no cell was saved by OnBeforeChange.
            if (Rows.Count == 0 || Columns.Count == 0)
                return;

            if (m_prev_CurCell == null)
                return;

            // The saved cell is restored only while its row and column still exist.
            if (m_prev_CurCell.Value.Key < Rows.Count && m_prev_CurCell.Value.Value < Columns.Count)
                CurrentCell = Rows[m_prev_CurCell.Value.Key].Cells[m_prev_CurCell.Value.Value];
        }

        //------------------------------------------------------------------------
        public void OnBeforeChange()
        {
            // With no rows the previously saved cell is kept unchanged rather than cleared.
            if (Rows.Count == 0)
                return;

            try
            {
                // Stores the current cell as (row index, column index), or null when there is no
                // current cell.
                m_prev_CurCell = (CurrentCell == null)
                                     ? null
                                     : new KeyValuePair<int, int>?(new KeyValuePair<int, int>(
                                                                       CurrentCell.RowIndex, CurrentCell.ColumnIndex
                                                                       ));
            }
            catch (System.ApplicationException)
            {
                return;
            }
        }


        #endregion

        #region Row numbers

        /// <summary>
        /// Row header cell whose value is the one-based row number computed from the row index
        /// instead of any stored value.
        /// </summary>
        private class MyDataGridViewRowHeaderCell : DataGridViewRowHeaderCell
        {
            protected override object GetValue(int rowIndex)
            {
                // Shows the row number in the row header, so the first row reads 1.
                return (rowIndex + 1).ToString(CultureInfo.CurrentUICulture);
            }
        }

        //------------------------------------------------------------------------
        static bool IsNeedShowRowNumber()
        {
            // Opens the key for writing, creating it under the current user hive if it is missing.
            RegistryKey builder_reg = Registry.CurrentUser.OpenSubKey(KeyName, true) ??
                              Registry.CurrentUser.CreateSubKey(KeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (builder_reg != null)
            {
                object show = builder_reg.GetValue("NeedShowRowNumber");
                if (show != null)
                {
                    // The stored value is read as an int, and only 1 turns row numbers on.
                    return ((int)show) == 1;
                }
                else
                {
                    // A missing value is written as 0, so the setting exists in the registry with
                    // numbering off.
                    builder_reg.SetValue("NeedShowRowNumber", 0);
                }
            }
            return false;
        }

        //------------------------------------------------------------------------
        static string KeyName
        {
            // Subkey path under the product's registry path where grid settings are kept.
            get { return ProductPathInfo.ProductPathInfo.RegisterPath + @"\DataGridView"; }
        }
        #endregion
        
        #region Data Persistence

        /// <summary>
        /// Layout store read when columns are added and updated by the header menu; the PersistData
        /// setter replaces it.
        /// </summary>
        public ColumnsData DataGlobalColumns = new ColumnsData();

        //--------------------------------------------------------------------------
        public ColumnsData PersistData
        {
            get
            {
                // Builds a fresh snapshot of every current column keyed by name, independent of
                // DataGlobalColumns.
                return ColumnsData.Save(this);
            }

            set
            {
                // A null value (no saved layout yet) changes nothing.
                if (value != null)
                {
                    // The loaded layout becomes the store for later column additions and menu
                    // toggles, and is applied in full to columns that already exist.
                    DataGlobalColumns = value;
                    ColumnsData.Load(value, this);
                }
            }
        }

        //--------------------------------------------------------------------------
        [Serializable]
        public sealed class ColumnsData
        {
            public ColumnsData() { }

            /// <summary>
            /// Keyed by column Name; columns with an empty name are never stored by the
            /// single-column Save.
            /// </summary>
            readonly Dictionary<string, ColumnData> Columns = new Dictionary<string, ColumnData>();

            //--------------------------------------------------------------------------
            public enum DataProps
            {
                /// <summary>
                /// All is 0 and means every property; the others are bit flags that can be
                /// combined, for example Visible | Width, value 5, applies visibility and width but
                /// not display index.
                /// </summary>
                All = 0,
                Visible = 1,
                DisplayIndex = 2,
                Width = 4,
            }

            //--------------------------------------------------------------------------
            [Serializable]
            public class ColumnData
            {
                public bool Visible;
                public int DisplayIndex;
                public int Width;

                //--------------------------------------------------------------------------
                public void Init(DataGridViewColumn _Column)
                {
                    Init(_Column, ColumnsData.DataProps.All);
                }

                //--------------------------------------------------------------------------
                public void Init(DataGridViewColumn _Column, ColumnsData.DataProps props)
                {
                    if (_Column == null)
                        return;

                    // Extended columns receive the stored visibility through VisibleExt instead of
                    // Visible.
                    if ((props == ColumnsData.DataProps.All) || ((props & ColumnsData.DataProps.Visible) == ColumnsData.DataProps.Visible))
                    {
                        DataGridViewTextBoxColumnExt colEx = _Column as DataGridViewTextBoxColumnExt;
                        if (colEx != null)
                        {
                            colEx.VisibleExt = Visible;
                        }
                        else
                        {
                            _Column.Visible = Visible;
                        }
                    }

                    if ((props == ColumnsData.DataProps.All) ||
                            ((props & ColumnsData.DataProps.DisplayIndex) == ColumnsData.DataProps.DisplayIndex))
                    {
                        // An invalid stored display index, such as one beyond the current column
                        // count, is ignored and the column keeps its position.
                        try
                        {
                            _Column.DisplayIndex = DisplayIndex;
                        }
                        catch (Exception)
                        {                            
                        }
                    }

                    if ((props == ColumnsData.DataProps.All) ||
                            ((props & ColumnsData.DataProps.Width) == ColumnsData.DataProps.Width))
                        _Column.Width = Width;
                }

                //--------------------------------------------------------------------------
                public static ColumnData Make(DataGridViewColumn _Column)
                {
                    // Captures a new snapshot, reading VisibleExt for extended columns so their
                    // stored visibility matches what the menu toggles.
                    return new ColumnData
                    {
                        Visible = _Column is DataGridViewTextBoxColumnExt ? ((DataGridViewTextBoxColumnExt)_Column).VisibleExt : _Column.Visible,
                        DisplayIndex = _Column.DisplayIndex,
                        Width = _Column.Width,
                    };
                }

                //--------------------------------------------------------------------------
                public static void Make(ColumnData data, DataGridViewColumn _Column)
                {
                    // Same capture as above, but overwrites an existing entry in place.
                    data.Visible = _Column is DataGridViewTextBoxColumnExt ? ((DataGridViewTextBoxColumnExt)_Column).VisibleExt : _Column.Visible;
                    data.DisplayIndex = _Column.DisplayIndex;
                    data.Width = _Column.Width;
                }
            }

            //--------------------------------------------------------------------------
            public static ColumnsData Save(DataGridView view)
            {
                // Entries are keyed by column name, so a later column with the same name
                // overwrites an earlier one.
                ColumnsData data = new ColumnsData();

                foreach (DataGridViewColumn it in view.Columns)
                {
                    data.Columns[it.Name] = ColumnData.Make(it);
                }

                return data;
            }

            //--------------------------------------------------------------------------
            public static void Load(ColumnsData _this, DataGridView view)
            {
                Load(_this, view, ColumnsData.DataProps.All);
            }

            //--------------------------------------------------------------------------
            static public void Load(ColumnsData _this, DataGridView view, ColumnsData.DataProps props)
            {
                // An entry whose lookup raises ArgumentException is skipped and the rest still
                // load; Init itself returns on a null column.
                foreach (KeyValuePair<string, ColumnData> it in _this.Columns)
                {
                    try
                    {
                        it.Value.Init(view.Columns[it.Key], props);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                }
            }

            //--------------------------------------------------------------------------
            static public void Init(ColumnsData data, DataGridViewColumn column)
            {
                Init(data, column, ColumnsData.DataProps.All);
            }

            //--------------------------------------------------------------------------
            static public void Init(ColumnsData data, DataGridViewColumn column, ColumnsData.DataProps props)
            {
                // Applies stored properties only when the column has a name and an entry for that
                // name exists; otherwise the column is left unchanged.
                if (column != null && data != null)
                    if (!string.IsNullOrEmpty(column.Name) && data.Columns.ContainsKey(column.Name))
                        data.Columns[column.Name].Init(column, props);
            }

            //--------------------------------------------------------------------------
            static public void Save(ColumnsData data, DataGridViewColumn column)
            {
                // Adds an entry for a new column name or refreshes the existing one in place;
                // unnamed columns are not recorded.
                if (column != null && data != null)
                    if (!string.IsNullOrEmpty(column.Name))
                    {
                        if (!data.Columns.ContainsKey(column.Name))
                            data.Columns.Add(column.Name, ColumnData.Make(column));
                        else
                            ColumnData.Make(data.Columns[column.Name], column);
                    }
            }
        }
        #endregion

        #region Routines

        //--------------------------------------------------------------------------
        protected void DisposeControl()
        {
            // Detaches the two handlers that Initialize attached.
            ColumnAdded -= DataGridViewControl_ColumnAdded;
            Columns.CollectionChanged -= Columns_CollectionChanged;
        }
        #endregion

        #region Private

        /// <summary>
        /// Modifier state kept by the key handlers and read on each mouse down.
        /// </summary>
        bool ctrl_mod = false;
        bool shift_mod = false;

        /// <summary>
        /// Row and column index saved by OnBeforeChange, or null when none was saved.
        /// </summary>
        KeyValuePair<int, int>? m_prev_CurCell = null;
        #endregion
    }
}
