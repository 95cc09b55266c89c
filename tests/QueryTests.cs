/*
 * Checks frmQuery, the result window opened when CTRL+E returns rows. The window's table selector,
 * column headers, cell search, per-table scroll position, comparison of two results and the Excel,
 * HTML and XML exports are covered. Run adds the code as a .sql item of the database, presses
 * CTRL+E on rtfBox and fetches the window from the main form's mi_QueryWnd field. Each test opens
 * the main window on its own directory and database.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SqlBuilder.Controls;
using SqlBuilder.Forms;
using Xunit;

namespace SqlBuilder.Tests
{
    /// <summary>The result window that CTRL+E opens for rows or several result sets.</summary>
    public class QueryTests
    {
        /// <summary>Runs the code as a .sql file of the database and gives the result window.</summary>
        static frmQuery Run(frmMain f, string db, string code)
        {
            // Six hex digits of a new GUID give each run a file name of its own, for example
            // q3fa91c.sql.
            ServerTests.AddFile(f, db + "\\q" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".sql", code);
            Ui.Call(f, "OnRtfBoxKeyDown", Ui.Get(f, "rtfBox"), new KeyEventArgs(Keys.Control | Keys.E));
            Ui.Pump(200);
            return Ui.Get<frmQuery>(f, "mi_QueryWnd");
        }

        [Fact]
        public void TheResultWindowShowsEachTable()
        {
            string db = ServerTests.NewDatabase();
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                // Two SELECTs give two result tables, listed as "Table 1" and "Table 2". The first
                // has 3 columns and 2 rows (Ann and Bob).
                var q = Run(f, db, "SELECT ID, Name, Active FROM Person\r\nSELECT Name FROM Person WHERE Name = 'Bob'");
                Assert.Equal(" SQL Result View", q.Text);
                var combo = Ui.Get<ComboBox>(q, "comboTables");
                Assert.Equal(new[] { "Table 1", "Table 2" }, combo.Items.Cast<string>());
                Assert.Matches(@"^3 columns,  2 rows,  Total SQL Execution time: \d+\.\d{3} seconds$", Ui.Get<Label>(q, "lblTableInfo").Text);
                var grid = Ui.Get<DataGridEx>(q, "dataGrid");
                var columns = grid.TableStyles[0].GridColumnStyles.Cast<DataGridColumnStyle>().ToList();
                // Headers show the column name and its .NET type, and Bob's null Active shows as
                // "(NULL)".
                Assert.Equal(new[] { "ID -- Int32", "Name -- String", "Active -- Boolean" }, columns.Select(c => c.HeaderText));
                Assert.All(columns, c => Assert.Equal("CustomGridColumn", c.GetType().Name));
                Assert.Equal("(NULL)", columns[2].NullText);
                combo.SelectedIndex = 1;
                // Choosing the second table refreshes the info label: one column, and one row for
                // Bob.
                Assert.StartsWith("1 columns,  1 rows", Ui.Get<Label>(q, "lblTableInfo").Text);

                // search in the cells
                var status = Ui.Get<StatusInfo>(q, "lblStatus");
                combo.SelectedIndex = 0;
                Ui.Answer("bob");
                grid.OnGridAction(new KeyEventArgs(Keys.Control | Keys.F));
                // The search ignores case: "bob" matches Bob, which is row 2 when rows are counted
                // from 1.
                Assert.Equal("\"bob\" found in row 2, column Name.", status.Text);
                Ui.Answer("nobody");
                grid.OnGridAction(new KeyEventArgs(Keys.Control | Keys.F));
                Assert.Equal("\"nobody\" not found.", status.Text);

                // each table keeps its scroll position
                var rows = Run(f, db, "SELECT a.Name FROM Person a, Person b, Person c, Person d, Person e, Person g\r\nSELECT 1 AS x, 2 AS y");
                Assert.True(q.IsDisposed);
                q = rows;
                grid = Ui.Get<DataGridEx>(q, "dataGrid");
                combo = Ui.Get<ComboBox>(q, "comboTables");
                // Scroll position 20 of table 1 is restored after a visit to table 2, which opens
                // at 0.
                grid.VertScrollPos = 20;
                combo.SelectedIndex = 1;
                Assert.Equal(0, grid.VertScrollPos);
                combo.SelectedIndex = 0;
                Assert.Equal(20, grid.VertScrollPos);

                Ui.Messages.Clear();
                Ui.Call(q, "OnToolbarButton", null, new ToolBarButtonClickEventArgs(Ui.Get<ToolBarButton>(q, "tbButtonHelp")));
                Assert.Contains("Keyboard shortcuts for Result View", Ui.Messages.Single());

                q.Close();
                f.Dispose();
            });
        }

        [Fact]
        public void CompareFindsTheRowsThatDiffer()
        {
            string db = ServerTests.NewDatabase();
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                var q = Run(f, db, "SELECT Name FROM Person\r\nSELECT Name FROM Person");
                Ui.Messages.Clear();
                Ui.Call(q, "OnButtonCompare");
                // Two results with the same rows are reported as identical in a single message,
                // with no further question.
                Assert.Contains("exactly identical", Ui.Messages.Single());
                q.Close();

                q = Run(f, db, "SELECT Name, ID FROM Person\r\nSELECT Name FROM Person WHERE Name = 'Ann'");
                Ui.Messages.Clear();
                // The first answer closes the common-columns notice and the second confirms the
                // comparison.
                Ui.Answer(DialogResult.OK, DialogResult.Yes);
                Ui.Call(q, "OnButtonCompare");
                Assert.Contains("Only the following columns will be compared which both tables have in common :\nName", Ui.Messages[0]);
                Assert.Contains("There are 1 rows which are different", Ui.Messages[1]);
                var tables = Ui.Get<DataSet>(q, "mi_DataSet").Tables;
                // After comparing, each table keeps only its rows that the other lacks: Bob
                // remains in the first table, and the second (only Ann) is emptied.
                Assert.Equal("Bob", tables[0].Rows.Cast<DataRow>().Single()["Name"]);
                Assert.Empty(tables[1].Rows);
                q.Close();

                // Each pair gives query code and the refusal it must cause: no shared column, a
                // shared name with a different type (varchar against int), an empty result, and
                // three results instead of two.
                var errors = new[]
                {
                    ("SELECT Name FROM Person\r\nSELECT ID FROM Person", "don't have even one column in common"),
                    ("SELECT Name FROM Person\r\nSELECT ID AS Name FROM Person", "don't have an identical datatype in column 'Name'"),
                    ("SELECT Name FROM Person\r\nSELECT Name FROM Person WHERE ID = 0", "You cannot compare an empty query result!"),
                    ("SELECT Name FROM Person\r\nSELECT Name FROM Person\r\nSELECT 1", "The query result contains 3 tables."),
                };
                foreach (var (code, message) in errors)
                {
                    q = Run(f, db, code);
                    Ui.Messages.Clear();
                    Ui.Call(q, "OnButtonCompare");
                    Assert.Contains(message, Ui.Messages.Single());
                    q.Close();
                }
                f.Dispose();
            });
        }

        [Fact]
        public void ResultsAreExported()
        {
            string db = ServerTests.NewDatabase();
            string xml = Path.Combine(Ui.NewDir(), "export.xml");
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                var q = Run(f, db, "SELECT Name, Active FROM Person\r\nSELECT 'x<y' AS Text");
                string temp = Path.GetTempPath();
                // The old export is deleted first, so reading it afterwards proves that
                // OnButtonExcel wrote it anew.
                File.Delete(Path.Combine(temp, "QueryResult.xls"));
                Ui.Call(q, "OnButtonExcel");
                string xls = File.ReadAllText(Path.Combine(temp, "QueryResult.xls"));
                // Splitting on "<table" gives one more part than there are tables: 3 parts for the
                // 2 results.
                Assert.Equal(2, xls.Split(new[] { "<table" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("<td>Bob</td><td>(NULL)</td>", xls);

                Ui.Call(q, "OnButtonHtml");
                string htm = File.ReadAllText(Path.Combine(temp, "QueryResult.htm"));
                Assert.Contains("<span style=\"color:#0000FF\">SELECT</span>", htm);
                // The HTML export carries the highlighted SQL, and cell text is escaped, so x<y
                // becomes x&lt;y.
                Assert.Contains("<td>x&lt;y</td>", htm);

                Ui.Answer(xml);
                Ui.Call(q, "OnButtonXml");
                q.Close();
                f.Dispose();
            });
            // The file at xml is read after Ui.Run has returned. It must hold the query text and
            // the row data of Ann.
            string saved = File.ReadAllText(xml);
            Assert.Contains("<SqlQuery>SELECT Name, Active FROM Person", saved);
            Assert.Contains("<Name>Ann</Name>", saved);
        }
    }
}
