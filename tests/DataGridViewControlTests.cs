/*
 * Tests DataGridViewControl with xunit facts, each of which builds a form holding a grid bound to
 * a small table and then checks one behaviour. The behaviours are binding and styling,
 * registry-driven row numbers, the header visibility menu, layout persistence, mouse selection,
 * the context menu, current-cell restoration, scrolling and the column extension's guard on
 * visibility. Protected handlers are raised by reflection instead of real input. Parallel runs are
 * disabled, so the registry test's changes to a shared per-user value cannot overlap another test.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CustomControls;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DataGridViewControlTests
{
    // A grid on the form, bound by Initialize to a table with a text, an int and a bool column.
    static DataGridViewControl Grid(Form form, int rows)
    {
        DataTable table = new DataTable();
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Count", typeof(int));
        table.Columns.Add("Done", typeof(bool));
        // Row i holds "row i", i, and true only for even i, so with three rows Done reads true,
        // false, true.
        for (int i = 0; i < rows; i++) table.Rows.Add("row " + i, i, i % 2 == 0);
        DataGridViewControl grid = new DataGridViewControl { Dock = DockStyle.Fill };
        form.Controls.Add(grid);
        grid.Initialize(table);
        return grid;
    }

    // Raises a protected On... method, as Windows Forms itself does.
    static void Call(object target, string name, EventArgs args)
    {
        // Picks the first non-public instance method with that name whose single parameter accepts
        // the argument's runtime type, so a MouseEventArgs matches an EventArgs parameter; First
        // throws if nothing fits.
        target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .First(m => m.Name == name && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(args))
            .Invoke(target, new object[] { args });
    }

    [Fact]
    public void InitializeReplacesTextAndBoolColumns()
    {
        using (Form form = new Form())
        {
            DataGridViewControl grid = Grid(form, 3);
            foreach (string name in new[] { "Name", "Done" })
            {
                // Both the string and the bool column must come back as
                // DataGridViewTextBoxColumnExt, keeping the column name as header text and data
                // property; Count is not checked.
                DataGridViewTextBoxColumnExt column = Assert.IsType<DataGridViewTextBoxColumnExt>(grid.Columns[name]);
                Assert.Equal(name, column.HeaderText);
                Assert.Equal(name, column.DataPropertyName);
            }
            Assert.Equal(DataGridViewContentAlignment.MiddleCenter, grid.DefaultCellStyle.Alignment);
            Assert.Equal(Color.LightGray, grid.AlternatingRowsDefaultCellStyle.BackColor);
            Assert.Equal(DataGridViewSelectionMode.FullRowSelect, grid.SelectionMode);
            Assert.False(grid.AllowUserToAddRows);
            Assert.False(grid.AllowUserToDeleteRows);
        }
    }

    [Fact]
    public void RowNumbersFollowTheRegistryValue()
    {
        // Works on the real per-user key and keeps the prior value, so the finally block can
        // restore it or delete it if it was absent.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductPathInfo.ProductPathInfo.RegisterPath + @"\DataGridView"))
        {
            object before = key.GetValue("NeedShowRowNumber");
            try
            {
                // With the value absent, the grid keeps row headers hidden and writes 0 back as
                // the stored default.
                key.DeleteValue("NeedShowRowNumber", false);
                using (Form form = new Form())
                {
                    Assert.False(Grid(form, 3).RowHeadersVisible);
                    Assert.Equal(0, key.GetValue("NeedShowRowNumber"));
                }

                key.SetValue("NeedShowRowNumber", 1);
                using (Form form = new Form())
                {
                    DataGridViewControl grid = Grid(form, 3);
                    // Row numbers are one-based, so row 0 shows "1"; the check is repeated after
                    // Show to confirm the number survives handle creation.
                    Assert.Equal("1", grid.Rows[0].HeaderCell.Value);
                    form.Show();
                    Assert.True(grid.RowHeadersVisible);
                    Assert.Equal(60, grid.RowHeadersWidth);
                    Assert.Equal("1", grid.Rows[0].HeaderCell.Value);
                }
            }
            finally
            {
                if (before == null) key.DeleteValue("NeedShowRowNumber", false);
                else key.SetValue("NeedShowRowNumber", before);
            }
        }
    }

    [Fact]
    public void HeaderMenuShowsAndHidesColumns()
    {
        using (Form form = new Form())
        {
            DataGridViewControl grid = Grid(form, 3);
            grid.InitHeaderMenu();
            ContextMenuStrip menu = grid.Columns[0].HeaderCell.ContextMenuStrip;
            menu.Show(grid, Point.Empty);
            // There is one item per column, in column order, all checked while every column is
            // visible.
            Assert.Equal(new[] { "Name", "Count", "Done" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.All(menu.Items.Cast<ToolStripMenuItem>(), i => Assert.True(i.Checked));

            // The menu is shown again before each click so item bounds are laid out; clicks land
            // two pixels inside the item.
            foreach (int index in new[] { 0, 1, 2 })
            {
                menu.Show(grid, Point.Empty);
                Rectangle bounds = menu.Items[index].Bounds;
                Call(menu, "OnClick", new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 2, bounds.Y + 2, 0));
            }
            // Name and Count get hidden, but the click on Done leaves it visible and its item
            // disabled, so the last visible column stays shown.
            Assert.False(grid.Columns[0].Visible);
            Assert.False(grid.Columns[1].Visible);
            Assert.True(grid.Columns[2].Visible);
            Assert.False(menu.Items[2].Enabled);

            // A column added after InitHeaderMenu still receives the same header menu instance.
            grid.Columns.Add("Extra", "Extra");
            Assert.All(grid.Columns.Cast<DataGridViewColumn>(), c => Assert.Same(menu, c.HeaderCell.ContextMenuStrip));
            menu.Close();
        }
    }

    [Fact]
    public void RecordedVisibilityReachesAColumnAddedLater()
    {
        using (Form form = new Form())
        {
            DataGridViewControl grid = Grid(form, 3);
            grid.InitHeaderMenu();
            ContextMenuStrip menu = grid.Columns[0].HeaderCell.ContextMenuStrip;
            menu.Show(grid, Point.Empty);
            Rectangle bounds = menu.Items[1].Bounds;
            // Clicking item 1 hides Count through the menu.
            Call(menu, "OnClick", new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 2, bounds.Y + 2, 0));
            menu.Close();

            grid.Columns.Remove("Count");
            // A new column reusing the name Count is added after removal, and it arrives hidden,
            // so the recorded state follows the name and not the column object.
            grid.Columns.Add(new DataGridViewTextBoxColumnExt { Name = "Count", HeaderText = "Count" });
            Assert.False(grid.Columns["Count"].Visible);
        }
    }

    [Fact]
    public void PersistDataRestoresTheLayout()
    {
        using (Form form = new Form())
        {
            DataGridViewControl grid = Grid(form, 3);
            int width = grid.Columns["Name"].Width;
            // Captured before any change, so assigning it back restores Count's visibility and
            // Name's original width.
            DataGridViewControl.ColumnsData saved = grid.PersistData;

            ((DataGridViewTextBoxColumnExt)grid.Columns["Count"]).VisibleExt = false;
            grid.Columns["Name"].Width = width + 40;
            grid.PersistData = saved;
            Assert.True(grid.Columns["Count"].Visible);
            Assert.Equal(width, grid.Columns["Name"].Width);

            grid.Columns["Name"].Width = width + 40;
            // Assigning null leaves the widened column alone, and DataGlobalColumns still holds
            // the very object saved earlier.
            grid.PersistData = null;
            Assert.Equal(width + 40, grid.Columns["Name"].Width);
            Assert.Same(saved, grid.DataGlobalColumns);
        }
    }

    [Fact]
    public void MouseSelectsRows()
    {
        using (Form form = new Form())
        {
            DataGridViewControl grid = Grid(form, 5);
            form.Show();
            // Every click hits column 0 at offset 1,1; only the button and row vary.
            Action<MouseButtons, int> click = (button, row) =>
                Call(grid, "OnCellMouseDown", new DataGridViewCellMouseEventArgs(0, row, 1, 1, new MouseEventArgs(button, 1, 1, 1, 0)));
            Func<int[]> selected = () => grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToArray();

            click(MouseButtons.Left, 1);
            Assert.Equal(new[] { 1 }, selected());
            // A second left click on the only selected row clears the selection.
            click(MouseButtons.Left, 1);
            Assert.Empty(selected());

            click(MouseButtons.Left, 1);
            // Holding Shift between the two clicks makes the click on row 3 extend the selection
            // from row 1, giving rows 1 to 3.
            Call(grid, "OnKeyDown", new KeyEventArgs(Keys.ShiftKey | Keys.Shift));
            click(MouseButtons.Left, 3);
            Call(grid, "OnKeyUp", new KeyEventArgs(Keys.ShiftKey));
            Assert.Equal(new[] { 1, 2, 3 }, selected());

            // A right click inside the selection keeps it, while a right click outside replaces it
            // with that single row.
            click(MouseButtons.Right, 2);
            Assert.Equal(new[] { 1, 2, 3 }, selected());
            click(MouseButtons.Right, 0);
            Assert.Equal(new[] { 0 }, selected());
        }
    }

    [Fact]
    public void MenuReachesEveryColumn()
    {
        using (Form form = new Form())
        using (ContextMenuStrip menu = new ContextMenuStrip())
        {
            DataGridViewControl grid = Grid(form, 3);
            grid.Menu = menu;
            Assert.All(grid.Columns.Cast<DataGridViewColumn>(), c => Assert.Same(menu, c.ContextMenuStrip));
        }
    }

    [Fact]
    public void CurrentCellComesBackAfterADataChange()
    {
        using (Form form = new Form())
        {
            DataGridViewControl grid = Grid(form, 4);
            form.Show();
            grid.CurrentCell = grid.Rows[2].Cells[1];
            // The swap to a copy with one extra row is bracketed by these calls, and afterwards
            // the current cell is back at row 2, column 1.
            grid.OnBeforeChange();
            DataTable next = ((DataTable)grid.DataSource).Copy();
            next.Rows.Add("row 4", 4, true);
            grid.DataSource = next;
            grid.OnAfterChange();
            Assert.Equal(2, grid.CurrentCell.RowIndex);
            Assert.Equal(1, grid.CurrentCell.ColumnIndex);

            grid.CurrentCell = grid.Rows[0].Cells[2];
            grid.OnBeforeChange();
            // Removing the column that holds the current cell only checks that OnAfterChange
            // completes without throwing.
            grid.Columns.RemoveAt(2);
            grid.OnAfterChange();
        }
    }

    [Fact]
    public void ScrollToBeginShowsTheFirstRow()
    {
        // A short form makes the 30 rows overflow, so the first displayed row can really move to
        // 10.
        using (Form form = new Form { Height = 150 })
        {
            DataGridViewControl grid = Grid(form, 30);
            form.Show();
            grid.FirstDisplayedScrollingRowIndex = 10;
            grid.ScrollToBegin();
            Assert.Equal(0, grid.FirstDisplayedScrollingRowIndex);
        }
    }

    [Fact]
    public void ColumnExtUndoesAnOutsideVisibilityChange()
    {
        using (Form form = new Form())
        {
            DataGridViewTextBoxColumnExt column = (DataGridViewTextBoxColumnExt)Grid(form, 3).Columns["Name"];
            column.VisibleExt = false;
            Assert.False(column.Visible);
            column.Visible = true;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 300) Application.DoEvents();
            Assert.False(column.Visible);

            // Made on a thread with no synchronization context, it restores all the same.
            System.Threading.Thread thread = new System.Threading.Thread(() => column = new DataGridViewTextBoxColumnExt());
            thread.Start();
            thread.Join();
            column.VisibleExt = false;
            column.Visible = true;
            // Nothing pumps messages here; the sleep alone gives the restore time to run.
            System.Threading.Thread.Sleep(300);
            Assert.False(column.Visible);
        }
    }
}
