/*
 * Runs the jobs that talk to the localhost server as sa and holds the helpers used by the other
 * test classes. NewDatabase creates a uniquely named database with fixed content, and Start opens
 * the main window on a fresh working directory and points txtServer at localhost. AddFile adds and
 * selects an item, and Key sends a key to the editor's handler. The tests cover the Add dialog,
 * CTRL+E execution and storing of objects, deletion that drops objects, and failed logins.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SqlBuilder.Controls;
using SqlBuilder.Forms;
using Xunit;

namespace SqlBuilder.Tests
{
    /// <summary>The jobs that talk to the server, on the SQL Server stand-in at localhost (sa / sa).</summary>
    public class ServerTests
    {
        /// <summary>A new database with the table Person (ID identity, Name primary key) of two rows and the procedure GetAll.</summary>
        public static string NewDatabase()
        {
            // "Db" plus eight hex digits of a new GUID keeps databases from different tests apart
            // on one server.
            string db = "Db" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.NotNull(new SQL(null, "localhost", "master", "sa", "sa").ExecuteSQL("CREATE DATABASE " + db, -1));
            // One script builds the table, inserts Ann (Active 1) and Bob (Active NULL), and after
            // GO creates GetAll. SQL Server needs CREATE PROCEDURE to begin its own batch.
            Assert.NotNull(new SQL(null, "localhost", db, "sa", "sa").ExecuteSQL(
                "CREATE TABLE Person (ID int IDENTITY(1,1) NOT NULL, Name varchar(30) PRIMARY KEY NOT NULL, Active bit NULL)\r\n" +
                "INSERT INTO Person (Name, Active) VALUES ('Ann', 1)\r\nINSERT INTO Person (Name) VALUES ('Bob')\r\nGO\r\n" +
                "CREATE PROCEDURE GetAll AS\r\nSELECT * FROM Person\r\n", -1));
            return db;
        }

        /// <summary>The main window on a new working directory, connected to the stand-in.</summary>
        public static frmMain Start(string dir)
        {
            Ui.ResetRegistry();
            frmMain f = StartTests.Start(dir);
            Ui.Get<TextBox>(f, "txtServer").Text = "localhost";
            return f;
        }

        /// <summary>Puts a file into the list as Add does, and selects it.</summary>
        public static void AddFile(frmMain f, string relPath, string text) => f.AddSysObjectToList(relPath, null, text);

        /// <summary>
        /// Sends the key to the main form's OnRtfBoxKeyDown, as if it had been pressed in rtfBox.
        /// </summary>
        static void Key(frmMain f, Keys k) => Ui.Call(f, "OnRtfBoxKeyDown", Ui.Get(f, "rtfBox"), new KeyEventArgs(k));

        [Fact]
        public void AddListsTheServersObjectsAndAddsThem()
        {
            string db = NewDatabase();
            Ui.Run(() =>
            {
                var f = Start(Ui.NewDir());
                string items = null;
                Ui.Answer((Action<Form>)(d =>
                {
                    var cmbDb = Ui.Get<ComboBox>(d, "cmbDatabase");
                    Assert.Contains("master", cmbDb.Items.Cast<string>());
                    cmbDb.SelectedItem = db;
                    Ui.Get<RadioButton>(d, "radioProcedure").Checked = true;
                    // With the procedure type chosen, the label counts the objects of that type:
                    // GetAll alone gives "1 Items".
                    items = Ui.Get<Label>(d, "lblName").Text;
                    Ui.Get<ComboBox>(d, "cmbObjName").Text = "GetAll";
                    Ui.Get<TextBox>(d, "txtComment").Text = "all persons";
                    Ui.Call(d, "OnButtonAdd", null, EventArgs.Empty);
                }));
                Ui.Call(f, "OnToolbarAddFileList");
                Assert.Equal("Name:  1 Items", items);
                // The .proc file holds the comment, followed by a space, not the script. The
                // script itself is read from the server into the editor.
                Assert.Equal("all persons ", File.ReadAllText(Path.Combine(frmMain.WorkDir, "Scripts", db, "GetAll.proc")));
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                Assert.StartsWith("CREATE PROCEDURE GetAll AS", rtf.Text);
                Assert.Equal("Comment:", Ui.Get<Label>(f, "lblComment").Text);
                Assert.Equal("all persons", Ui.Get<TextBox>(f, "txtComment").Text);
                Ui.Get<TextBox>(f, "txtComment").Text = "every person";
                // The key-up on the comment box writes the new comment to the .proc file at once.
                Ui.Call(f, "OnTextCommentKeyUp", null, new KeyEventArgs(Keys.N));
                Assert.Equal("every person ", File.ReadAllText(Path.Combine(frmMain.WorkDir, "Scripts", db, "GetAll.proc")));

                // a new name asks, then shows the template that CTRL+E creates
                Ui.Answer((Action<Form>)(d =>
                {
                    Ui.Get<RadioButton>(d, "radioTable").Checked = true;
                    Ui.Get<ComboBox>(d, "cmbObjName").Text = "Orders";
                    Ui.Call(d, "OnButtonAdd", null, EventArgs.Empty);
                }), DialogResult.Yes, DialogResult.OK);
                Ui.Messages.Clear();
                Ui.Call(f, "OnToolbarAddFileList");
                Assert.Contains("Do you want to create a new table 'Orders'?", Ui.Messages[0]);
                Assert.Contains("You must hit CTRL + E to create it!", Ui.Messages[1]);
                Assert.StartsWith("IF object_id('Orders') IS NULL", rtf.Text);
                Key(f, Keys.Control | Keys.E);
                Assert.Equal(true, new SQL(null, "localhost", db, "sa", "sa").SysObjectExists("Orders"));

                // a new name that begins an existing one, and the first table of a new database
                Assert.NotNull(new SQL(null, "localhost", "master", "sa", "sa").ExecuteSQL("CREATE DATABASE " + db + "e", -1));
                // "Order" is a prefix of the existing "Orders" and must still count as new. The
                // database with the "e" suffix has no tables, so the name box starts enabled and
                // empty.
                foreach (var (database, name) in new[] { (db, "Order"), (db + "e", "Orders") })
                {
                    bool free = false;
                    Ui.Answer((Action<Form>)(d =>
                    {
                        Ui.Get<ComboBox>(d, "cmbDatabase").SelectedItem = database;
                        Ui.Get<RadioButton>(d, "radioTable").Checked = true;
                        var cmb = Ui.Get<ComboBox>(d, "cmbObjName");
                        free = cmb.Enabled && cmb.Text == "";
                        items = Ui.Get<Label>(d, "lblName").Text;
                        cmb.Text = name;
                        Ui.Call(d, "OnButtonAdd", null, EventArgs.Empty);
                    }), DialogResult.Yes, DialogResult.OK);
                    Ui.Messages.Clear();
                    Ui.Call(f, "OnToolbarAddFileList");
                    Assert.True(free, database);
                    Assert.Contains($"Do you want to create a new table '{name}'?", Ui.Messages[0]);
                    Assert.StartsWith($"IF object_id('{name}') IS NULL", rtf.Text);
                }
                // The label is read in the last loop pass, for the database without tables, hence
                // "0 Items".
                Assert.Equal("Name:  0 Items", items);

                // a file that can't be written is not listed
                Directory.CreateDirectory(Path.Combine(frmMain.WorkDir, "Scripts", db, "locked.sql"));
                foreach (string file in new[] { "locked.sql", "query.sql" })
                {
                    Ui.Answer((Action<Form>)(d =>
                    {
                        Ui.Get<ComboBox>(d, "cmbDatabase").SelectedItem = db;
                        Ui.Get<RadioButton>(d, "radioFile").Checked = true;
                        Ui.Get<TextBox>(d, "txtFileName").Text = file;
                        Ui.Call(d, "OnButtonAdd", null, EventArgs.Empty);
                    }));
                    Ui.Call(f, "OnToolbarAddFileList");
                }
                var list = Ui.Get<ListViewEx>(f, "listFiles");
                Assert.Equal("query.sql", list.SelectedItem.s_FileName);
                Assert.DoesNotContain(list.Items.Cast<ListViewItem>(), i => i.Text == "locked.sql");
                f.Dispose();
            });
        }

        [Fact]
        public void CtrlEExecutesFilesAndShowsResultsAndErrors()
        {
            string db = NewDatabase();
            Ui.Run(() =>
            {
                var f = Start(Ui.NewDir());
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                AddFile(f, db + "\\count.sql", "-- count\r\nSELECT COUNT(*) FROM Person");
                Key(f, Keys.Control | Keys.E);
                // The single value of the result goes to txtComment, and the status shows the time
                // with three decimals.
                Assert.Equal("2", Ui.Get<TextBox>(f, "txtComment").Text);
                Assert.Matches(@"^Executed successfully\.    \(Time: \d+\.\d{3} seconds\)$", Ui.Get<Label>(f, "lblStatus").Text);

                // CTRL+B shows the same value as CTRL+E for this file.
                Key(f, Keys.Control | Keys.B);
                Assert.Equal("2", Ui.Get<TextBox>(f, "txtComment").Text);

                rtf.Text = "SELECT 1\r\nGO\r\nSELECT Name FROM Person\r\nSELECT * FROM Nobody";
                Ui.Messages.Clear();
                Key(f, Keys.Control | Keys.E);
                // The error line counts from the top of the whole text, across GO batches: "SELECT
                // * FROM Nobody" is its fourth line.
                Assert.Contains("Error in line 4:\nInvalid object name 'Nobody'.", Ui.Messages.Single());
                Assert.Equal(Cursors.Default, f.Cursor);
                // The file was saved before the failing run, so it holds the failing text.
                Assert.Contains("SELECT * FROM Nobody", File.ReadAllText(Path.Combine(frmMain.WorkDir, "Scripts", db, "count.sql")));

                // only the selection runs; its rows open the result window
                rtf.Select(rtf.Text.IndexOf("SELECT Name"), "SELECT Name FROM Person".Length);
                Key(f, Keys.Control | Keys.E);
                var query = Ui.Get<frmQuery>(f, "mi_QueryWnd");
                Assert.Equal(2, Ui.Get<DataSet>(query, "mi_DataSet").Tables[0].Rows.Count);
                query.Close();
                rtf.Text = "INSERT INTO Person (Name) VALUES ('Cy')\r\nSELECT Name FROM Person";
                Key(f, Keys.Control | Keys.E);
                // After the INSERT of Cy, the SELECT in the same run sees three rows, as does EXEC
                // GetAll afterwards.
                Assert.Equal(3, Ui.Get<DataSet>(Ui.Get<frmQuery>(f, "mi_QueryWnd"), "mi_DataSet").Tables[0].Rows.Count);
                rtf.Text = "EXEC GetAll";
                Key(f, Keys.Control | Keys.E);
                Assert.Equal(3, Ui.Get<DataSet>(Ui.Get<frmQuery>(f, "mi_QueryWnd"), "mi_DataSet").Tables[0].Rows.Count);

                string newDb = "New" + db;
                // An item under master runs against master, so CREATE DATABASE works there.
                // ListAllDataBases is called with a null database.
                AddFile(f, "master\\create.sql", "CREATE DATABASE " + newDb);
                Key(f, Keys.Control | Keys.E);
                Assert.Contains(newDb, new SQL(null, "localhost", null, "sa", "sa").ListAllDataBases());

                // a file that can't be saved runs, but stays modified
                string create = Path.Combine(frmMain.WorkDir, "Scripts", "master", "create.sql");
                File.Delete(create);
                // With a directory in the file's place, the save fails with one message. The query
                // still runs (txtComment shows 5), and the text stays marked as modified.
                Directory.CreateDirectory(create);
                rtf.Text = "SELECT 5";
                Ui.Messages.Clear();
                Key(f, Keys.Control | Keys.E);
                Assert.StartsWith("Error saving the file", Ui.Messages.Single());
                Assert.Equal("5", Ui.Get<TextBox>(f, "txtComment").Text);
                Assert.True(rtf.TextModified);
                f.Dispose();
            });
        }

        [Fact]
        public void CtrlEStoresServerObjects()
        {
            string db = NewDatabase();
            Ui.Run(() =>
            {
                var f = Start(Ui.NewDir());
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                var sql = new SQL(null, "localhost", db, "sa", "sa");
                f.AddSysObjectToList(db + "\\Adults.view", "CREATE VIEW Adults\r\nAS\r\nSELECT Name FROM Person\r\n", "");
                // CTRL+E on a .view item stores the view on the server instead of showing rows.
                Key(f, Keys.Control | Keys.E);
                Assert.Equal("The view was stored successfully.", Ui.Get<Label>(f, "lblStatus").Text);
                Assert.Equal(2, sql.ExecuteSQL("SELECT * FROM Adults", -1).Tables[0].Rows.Count);

                rtf.Text = "CREATE VIEW Adults\r\nAS\r\nSELECT Name FROM Person WHERE Name = 'Ann'\r\n";
                // A CREATE of the existing view replaces it: after it, Adults holds Ann alone.
                Key(f, Keys.Control | Keys.E);
                Assert.Single(sql.ExecuteSQL("SELECT * FROM Adults", -1).Tables[0].Rows);
                Assert.Contains("WHERE Name = 'Ann'", sql.ReadSysObject("Adults", ListViewEx.eType.VIEW));

                rtf.Text = "CREATE VIEW Other AS SELECT 1";
                Ui.Messages.Clear();
                Key(f, Keys.Control | Keys.E);
                // A CREATE of another name is refused, and the message gives the command the text
                // must start with.
                Assert.Contains("The SQL command must start with:\nCREATE VIEW Adults", Ui.Messages.Single());

                // leaving a modified object asks whether to execute it
                rtf.Text = "CREATE VIEW Adults AS SELECT Name FROM Person WHERE Name = 'Bob'";
                Ui.Messages.Clear();
                // Adding another item while the view text is modified asks first. Yes runs the
                // change, so Adults then returns Bob.
                Ui.Answer(DialogResult.Yes);
                AddFile(f, db + "\\x.sql", "SELECT 1");
                Assert.Contains("Do you want to execute your modifications on the server?", Ui.Messages.Single());
                Assert.Equal("Bob", sql.ExecuteSQL("SELECT * FROM Adults", -1).Tables[0].Rows[0][0]);
                f.Dispose();
            });
        }

        [Fact]
        public void DeleteRemovesFilesAndDropsObjects()
        {
            string db = NewDatabase();
            Ui.Run(() =>
            {
                var f = Start(Ui.NewDir());
                var list = Ui.Get<ListViewEx>(f, "listFiles");
                AddFile(f, db + "\\x.sql", "SELECT 1");
                Ui.Answer(DialogResult.Yes);
                // For a .sql item, one Yes removes both the file and the list item.
                Ui.Call(f, "OnToolbarDelFileList");
                Assert.False(File.Exists(Path.Combine(frmMain.WorkDir, "Scripts", db, "x.sql")));
                Assert.Empty(list.Items);

                f.AddSysObjectToList(db + "\\GetAll.proc", null, "");
                Ui.Messages.Clear();
                // Deleting a .proc item takes three answers. The third message reports the
                // recycle-bin file, and GetAll is dropped from the server.
                Ui.Answer(DialogResult.Yes, DialogResult.Yes, DialogResult.OK);
                Ui.Call(f, "OnToolbarDelFileList");
                Assert.Contains("moved to the recycle bin as \"GetAll.proc.deleted.sql\"", Ui.Messages[2]);
                Assert.Equal(false, new SQL(null, "localhost", db, "sa", "sa").SysObjectExists("GetAll"));
                Assert.Empty(list.Items);
                f.Dispose();
            });
        }

        [Fact]
        public void AWrongPasswordOrNoServerShowsTheError()
        {
            Ui.Run(() =>
            {
                Ui.Messages.Clear();
                // A wrong password and a second server address both give null from
                // ListAllDataBases, and ExecuteSQL with the wrong password also gives null.
                Assert.Null(new SQL(null, "localhost", "master", "sa", "wrong").ListAllDataBases());
                Assert.Null(new SQL(null, "127.0.0.1,1", "master", "sa", "sa").ListAllDataBases());
                Assert.Null(new SQL(null, "localhost", "master", "sa", "wrong").ExecuteSQL("SELECT 1", 1));
                // The first and third messages report the failed login. The second comes from the
                // other address and is not checked.
                Assert.Contains("Login failed for user 'sa'.", Ui.Messages[0]);
                Assert.StartsWith("Login failed for user 'sa'.", Ui.Messages[2]);
            });
        }
    }
}
