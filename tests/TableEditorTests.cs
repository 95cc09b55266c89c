/*
 * Tests the table editor on Person in a fresh database. Each test queues an Action<Form> with
 * Ui.Answer and then calls OnToolbarEditTable. The editor opens inside that call, and the action
 * edits its grid and DataTable and closes it. The changes come back as SQL in rtfBox, which Ctrl+E
 * runs on the server.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using SqlBuilder.Controls;
using SqlBuilder.Forms;
using Xunit;

namespace SqlBuilder.Tests
{
    /// <summary>The table editor on the table Person of a new database.</summary>
    public class TableEditorTests
    {
        [Fact]
        public void ChangesBecomeSqlThatCtrlEMakesOnTheServer()
        {
            string db = ServerTests.NewDatabase();
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                f.AddSysObjectToList(db + "\\Person.tabl", null, "");
                Ui.Answer((Action<Form>)(t =>
                {
                    var grid = Ui.Get<DataGridEx>(t, "dataGrid");
                    var table = Ui.Get<DataTable>(t, "mi_Table");
                    var columns = grid.TableStyles[0].GridColumnStyles.Cast<DataGridColumnStyle>().ToList();
                    // Headers show each column's name and type. The ID column cannot be edited,
                    // while Name can.
                    Assert.Equal(new[] { "ID -- int", "Name -- varchar(30)", "Active -- bit" }, columns.Select(c => c.HeaderText));
                    Assert.Equal(Defaults.GridBackColor(true, false, false), (System.Drawing.Color)Ui.Get(columns[1], "mc_BackColor"));
                    Assert.False(grid.IsEditAllowed(0, 0));
                    Assert.True(grid.IsEditAllowed(0, 1));

                    // a click or Space on a bool cell goes NULL, false, true
                    grid.CurrentCell = new DataGridCell(1, 2);
                    // Row 1's Active starts as NULL, so one Space moves it to false, the first
                    // step of the cycle.
                    Ui.Call(grid, "OnKeyDown", new KeyEventArgs(Keys.Space));
                    Assert.Equal(false, table.Rows[1]["Active"]);
                    // Tab from the last column of row 1 moves to the first column of row 2.
                    grid.OnGridAction(new KeyEventArgs(Keys.Tab));
                    Assert.Equal(new DataGridCell(2, 0), grid.CurrentCell);

                    // These three changes give the three statements checked below. Each WHERE
                    // finds the row by its old Name, and the insert leaves out the NULL ID.
                    table.Rows[0]["Name"] = "Anna";
                    table.Rows.Add(DBNull.Value, "Cid", true);
                    table.Rows[1].Delete();
                    t.Close();
                }));
                Ui.Call(f, "OnToolbarEditTable", false);
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                Assert.Contains("UPDATE [Person] SET [Name] = N'Anna' WHERE [Name] = N'Ann'", rtf.Text);
                Assert.Contains("DELETE FROM [Person] WHERE [Name] = N'Bob'", rtf.Text);
                Assert.Contains("INSERT INTO [Person] ([Name], [Active]) VALUES (N'Cid', 1)", rtf.Text);

                Ui.Call(f, "OnRtfBoxKeyDown", rtf, new KeyEventArgs(Keys.Control | Keys.E));
                // Read back through a separate connection, Bob is gone, Ann is now Anna, and Cid
                // has ID 3.
                var rows = new SQL(null, "localhost", db, "sa", "sa").ExecuteSQL("SELECT ID, Name FROM Person ORDER BY ID", -1).Tables[0].Rows;
                Assert.Equal(new object[] { 1, "Anna", 3, "Cid" }, rows.Cast<DataRow>().SelectMany(r => r.ItemArray));

                // no change appends nothing; TOP 10 loads at most 10 rows
                string before = rtf.Text;
                int loaded = -1;
                Ui.Answer((Action<Form>)(t => { loaded = Ui.Get<DataTable>(t, "mi_Table").Rows.Count; t.Close(); }));
                Ui.Call(f, "OnToolbarEditTable", true);
                // With TOP 10 the two remaining rows load, and closing without a change leaves the
                // editor text unchanged.
                Assert.Equal(2, loaded);
                Assert.Equal(before, rtf.Text);

                ServerTests.AddFile(f, db + "\\x.sql", "SELECT 1");
                Ui.Messages.Clear();
                // With a script file added to the list, the table button shows a message instead
                // of opening the editor.
                Ui.Call(f, "OnClickToolbarFileList", null, new ToolBarButtonClickEventArgs(Ui.Get<ToolBarButton>(f, "tbButtonEditTable")));
                Assert.Contains("To open a table in the table editor you first have to select it", Ui.Messages.Single());
                f.Dispose();
            });
        }

        [Fact]
        public void TypedNullIsStoredAsNull()
        {
            string db = ServerTests.NewDatabase();
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                f.AddSysObjectToList(db + "\\Person.tabl", null, "");
                Ui.Answer((Action<Form>)(t =>
                {
                    var grid = Ui.Get<DataGridEx>(t, "dataGrid");
                    var table = Ui.Get<DataTable>(t, "mi_Table");
                    grid.CurrentCell = new DataGridCell(0, 1);
                    // Typing (null) into the Name cell and ending the edit stores DBNull, which
                    // becomes SET [Name] = NULL.
                    var name = (DataGridTextBoxColumn)grid.TableStyles[0].GridColumnStyles[1];
                    grid.BeginEdit(name, 0);
                    name.TextBox.Text = "(null)";
                    grid.EndEdit(name, 0, false);
                    Assert.Equal(DBNull.Value, table.Rows[0]["Name"]);
                    t.Close();
                }));
                Ui.Call(f, "OnToolbarEditTable", false);
                Assert.Contains("UPDATE [Person] SET [Name] = NULL WHERE [Name] = N'Ann'", Ui.Get<RichTextBoxParser>(f, "rtfBox").Text);
                f.Dispose();
            });
        }
    }
}
