/*
 * Builds a four-row table with a text, an int and a bool column and binds it to a
 * DataGridViewControl that fills a form. It then adds the header menu and runs the form as the
 * application's message loop.
 */
using System;
using System.Data;
using System.Windows.Forms;
using CustomControls;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Count", typeof(int));
            table.Columns.Add("Done", typeof(bool));
            table.Rows.Add("Apples", 3, true);
            table.Rows.Add("Pears", 5, false);
            table.Rows.Add("Plums", 8, true);
            table.Rows.Add("Cherries", 13, false);

            Form form = new Form { Text = "CustomControls example" };
            DataGridViewControl grid = new DataGridViewControl { Dock = DockStyle.Fill };
            form.Controls.Add(grid);
            // Initialize comes after the grid is placed on the form, and InitHeaderMenu comes
            // after Initialize, the same order the tests use.
            grid.Initialize(table);
            grid.InitHeaderMenu();
            Application.Run(form);
        }
    }
}
