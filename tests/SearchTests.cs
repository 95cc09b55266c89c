/*
 * Tests the object search of the main window. Search returns a handler that picks the database,
 * enters the text and clicks btnSearch, then runs the optional after step on the same dialog.
 * Finds are shown in frmSearchResult, and activating a find adds the object to the file list or
 * selects it if it is already there.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SqlBuilder.Controls;
using SqlBuilder.Forms;
using Xunit;

namespace SqlBuilder.Tests
{
    /// <summary>Searching the server's objects and putting the finds into the file list.</summary>
    public class SearchTests
    {
        static Action<Form> Search(string db, string text, Action<Form> after = null) => d =>
        {
            Ui.Get<ComboBox>(d, "cmbDatabase").SelectedItem = db;
            Ui.Get<TextBox>(d, "txtFind").Text = text;
            Ui.Get<Button>(d, "btnSearch").PerformClick();
            after?.Invoke(d);
        };

        [Fact]
        public void FindsAreListedAndAddedToTheFileList()
        {
            string db = ServerTests.NewDatabase();
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                // The view gives a second kind of find beside the table, whose column is called
                // Name.
                new SQL(null, "localhost", db, "sa", "sa").ExecuteSQL("CREATE VIEW Names AS SELECT Name FROM Person", -1);
                // "Name" is in the view's name, the procedure's code (no) and the table's columns
                Ui.Answer(Search(db, "name"));
                Ui.Call(f, "OnToolbarSearch");
                var result = Application.OpenForms.OfType<frmSearchResult>().Single();
                var list = Ui.Get<ListView>(result, "listResult");
                // Each result row joins database, type and name. The lower-case "name" matches
                // Name, so the search ignores case.
                Assert.Equal(new[] { db + " Table Person", db + " View Names" },
                    list.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));

                list.Items[1].Selected = true;
                Ui.Call(result, "OnItemActivate", null, EventArgs.Empty);
                var files = Ui.Get<ListViewEx>(f, "listFiles");
                // Activating the view's row adds Names.view, selects it and shows its CREATE
                // script.
                Assert.Equal("Names.view", files.SelectedItem.s_FileName);
                Assert.StartsWith("CREATE VIEW Names", Ui.Get<RichTextBoxParser>(f, "rtfBox").Text);

                ServerTests.AddFile(f, db + "\\x.sql", "SELECT 1");
                Ui.Messages.Clear();
                Ui.Call(result, "OnItemActivate", null, EventArgs.Empty);
                // With another item selected, a second activation of the same find is refused, and
                // the existing Names.view item is selected again.
                Assert.Contains("The specified object has already been added!", Ui.Messages.Single());
                Assert.Equal("Names.view", files.SelectedItem.s_FileName);
                result.Close();

                string status = null;
                // The after step reads lblStatus and closes the dialog. With nothing found, no
                // frmSearchResult is left open.
                Ui.Answer(Search(db, "50%_off", d => { status = Ui.Get<Label>(d, "lblStatus").Text; d.Close(); }));
                Ui.Call(f, "OnToolbarSearch");
                Assert.Equal("\"50%_off\" was not found.", status);
                Assert.Empty(Application.OpenForms.OfType<frmSearchResult>());
                f.Dispose();
            });
        }
    }
}
