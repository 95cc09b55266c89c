/*
 * Drives the main window's backup and compound-script features against a fresh database on the
 * localhost server. Backup and Build return form handlers: one leaves a single database checked in
 * the backup dialog and starts it, the other picks the script source and either starts the build
 * or closes the dialog. Each test creates its database with ServerTests.NewDatabase and opens the
 * window on a new working directory with ServerTests.Start. It then calls toolbar handlers by name
 * and checks the files under frmMain.WorkDir together with Ui.Messages. The second test makes its
 * own backup before it builds from one.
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
    /// <summary>The database backup and the compound script, from the server and from the backup.</summary>
    public class BackupTests
    {
        /// <summary>
        /// Checks db in ListBoxDataBases and unchecks every other item. It then calls
        /// OnListBoxMouseUp with null arguments, clicks btnStart and closes the dialog, whether or
        /// not the backup succeeded.
        /// </summary>
        static Action<Form> Backup(string db) => d =>
        {
            var list = Ui.Get<CheckedListBox>(d, "ListBoxDataBases");
            for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, (string)list.Items[i] == db);
            Ui.Call(d, "OnListBoxMouseUp", null, null);
            Ui.Get<Button>(d, "btnStart").PerformClick();
            d.Close();
        };

        /// <summary>
        /// btnStart is clicked only while it is enabled; otherwise the dialog is closed. The
        /// handler therefore ends either way, including the case where no valid backup exists yet.
        /// </summary>
        static Action<Form> Build(bool fromBackup) => d =>
        {
            Ui.Get<RadioButton>(d, fromBackup ? "radioBackup" : "radioServer").Checked = true;
            if (Ui.Get<Button>(d, "btnStart").Enabled) Ui.Get<Button>(d, "btnStart").PerformClick();
            else d.Close();
        };

        [Fact]
        public void BackupWritesEveryObjectWithItsDate()
        {
            string db = ServerTests.NewDatabase();
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                string backup = Path.Combine(frmMain.WorkDir, "DatabaseBackup");
                // File.WriteAllText does not create folders, so DatabaseBackup must already exist
                // right after Start. The assertion further down that old.sql is gone shows that a
                // backup clears earlier content of the folder.
                File.WriteAllText(Path.Combine(backup, "old.sql"), "old");
                Ui.Messages.Clear();
                Ui.Answer(Backup(db));
                Ui.Call(f, "OnToolbarBackup");
                Assert.StartsWith("Saved: (total)\n\n", Ui.Messages.Single());
                // The new database holds one procedure (GetAll), one table (Person) and no view,
                // which gives the counts 1, 1 and 0.
                Assert.All(new[] { "1  \tProcedures\n", "1  \tTables\n", "0  \tViews\n" }, m => Assert.Contains(m, Ui.Messages[0]));
                Assert.False(File.Exists(Path.Combine(backup, "old.sql")));
                // Backup files are laid out as DatabaseBackup, then the database, then a plural
                // type folder, then the object name with .sql.
                string proc = Path.Combine(backup, db, "Procedures", "GetAll.sql");
                Assert.StartsWith("CREATE PROCEDURE GetAll AS", File.ReadAllText(proc));
                string table = File.ReadAllText(Path.Combine(backup, db, "Tables", "Person.sql"));
                Assert.Contains("CONSTRAINT [PK_Person] PRIMARY KEY ([Name])", table);
                // the saved table makes the same table anew
                var copy = new SQL(null, "localhost", "master", "sa", "sa");
                // The table script is run after CREATE DATABASE and USE batches split by GO.
                // ReadSysObject on the copy must then give back the identical text, so the backup
                // writes what ReadSysObject reads.
                Assert.NotNull(copy.ExecuteSQL("CREATE DATABASE " + db + "Copy\r\nGO\r\nUSE " + db + "Copy\r\nGO\r\n" + table, -1));
                Assert.Equal(table, new SQL(null, "localhost", db + "Copy", "sa", "sa").ReadSysObject("Person", ListViewEx.eType.TABLE));
                var date = (DateTime)new SQL(null, "localhost", db, "sa", "sa").ExecuteSQL("SELECT modify_date FROM sys.objects WHERE name = 'GetAll'", -1).Tables[0].Rows[0][0];
                // The file's write time is compared with the procedure's modify_date to the
                // second, through the sortable "s" format.
                Assert.Equal(date.ToString("s"), File.GetLastWriteTime(proc).ToString("s"));
                string xml = File.ReadAllText(Path.Combine(backup, "Backup.xml"));
                Assert.Contains("<Server>localhost</Server>", xml);
                Assert.Contains("<Date>" + DateTime.Today.ToString("dd.MM.yyyy") + "</Date>", xml);

                // a file that can't be written aborts the backup, which then is not marked valid
                File.Delete(proc);
                // A directory with the procedure file's path makes writing that file fail.
                Directory.CreateDirectory(proc);
                Ui.Messages.Clear();
                Ui.Answer(Backup(db));
                Ui.Call(f, "OnToolbarBackup");
                Assert.StartsWith("Error saving the file", Ui.Messages.Single());
                // The earlier Backup.xml is gone and no new one is written, so a failed run leaves
                // no valid backup behind.
                Assert.False(File.Exists(Path.Combine(backup, "Backup.xml")));

                // the databases come checked as last time; none checked is refused
                Ui.Messages.Clear();
                // The dialog opens with exactly the database checked in the previous run.
                // Unchecking it leaves nothing checked for Start.
                Ui.Answer((Action<Form>)(d =>
                {
                    var list = Ui.Get<CheckedListBox>(d, "ListBoxDataBases");
                    Assert.Equal(new[] { db }, list.CheckedItems.Cast<string>());
                    list.SetItemChecked(list.Items.IndexOf(db), false);
                    Ui.Get<Button>(d, "btnStart").PerformClick();
                    d.Close();
                }));
                Ui.Call(f, "OnToolbarBackup");
                Assert.Contains("Select the databases to be backed up!", Ui.Messages.Single());
                f.Dispose();
            });
        }

        [Fact]
        public void TheCompoundScriptRecreatesTheObjects()
        {
            string db = ServerTests.NewDatabase();
            Ui.Run(() =>
            {
                var f = ServerTests.Start(Ui.NewDir());
                string compound = Path.Combine(frmMain.WorkDir, "Scripts", "CompoundScript.sql");
                // GetAll.proc is added with null text and an empty comment. Missing.proc names no
                // object on the server, so the script later counts it as missing.
                f.AddSysObjectToList(db + "\\GetAll.proc", null, "");
                ServerTests.AddFile(f, db + "\\rows.sql", "INSERT INTO Person (Name) VALUES ('Cid')\r\nGO\r\n");
                f.AddSysObjectToList(db + "\\Missing.proc", null, "");

                Ui.Messages.Clear();
                Ui.Answer(Build(true));
                Ui.Call(f, "OnToolbarBuildScript");
                // No backup has been made in this working directory yet, so the build from the
                // backup is refused and CompoundScript.sql is not written.
                Assert.Contains("There is no valid database backup available", Ui.Messages.Single());
                Assert.False(File.Exists(compound));

                Ui.Messages.Clear();
                Ui.Answer(Build(false));
                Ui.Call(f, "OnToolbarBuildScript");
                // Of the three items, only Missing.proc has no server object, which gives "1
                // system objects are missing!".
                Assert.Contains(Ui.Messages, m => m.Contains("The compound script has been created but it is incomplete!\n1 system objects are missing!"));
                string script = File.ReadAllText(compound);
                // The header carries today's date in dd.MM.yyyy and the server name in capitals:
                // localhost becomes LOCALHOST.
                Assert.StartsWith("-- Script Creation: " + DateTime.Today.ToString("dd.MM.yyyy") + "\r\n-- Script Source: LOCALHOST\r\n", script);
                Assert.Contains("Procedure  GetAll\r\n--\r\n--****", script);
                // Each procedure is wrapped: USE [db], a drop guarded by object_id, GO, then its
                // CREATE text and a closing GO.
                Assert.Matches("USE \\[" + db + "]\r\nIF object_id\\('GetAll'\\) IS NOT NULL\r\n  DROP PROCEDURE \\[GetAll]\r\nGO\r\nCREATE PROCEDURE GetAll AS\r\nSELECT \\* FROM Person\\s+GO\r\n", script);
                Assert.Contains("-- ****** !!!! MISSING !!!! *****", script);

                // run as a .sql item, the script makes the objects anew
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                // The script becomes the text of a new .sql item of db and runs with CTRL+E. An
                // empty Ui.Messages means no batch failed. GetAll is dropped and created again,
                // and the INSERT taken from rows.sql adds Cid once.
                ServerTests.AddFile(f, db + "\\compound.sql", "");
                rtf.Text = script;
                Ui.Messages.Clear();
                Ui.Call(f, "OnRtfBoxKeyDown", rtf, new KeyEventArgs(Keys.Control | Keys.E));
                Assert.Empty(Ui.Messages);
                var sql = new SQL(null, "localhost", db, "sa", "sa");
                Assert.Equal(true, sql.SysObjectExists("GetAll"));
                Assert.Single(sql.ExecuteSQL("SELECT * FROM Person WHERE Name = 'Cid'", -1).Tables[0].Rows);

                // from the backup: its date and server are named, its files are taken
                Ui.Answer(Backup(db));
                Ui.Call(f, "OnToolbarBackup");
                string saved = Path.Combine(frmMain.WorkDir, "DatabaseBackup", db, "Procedures", "GetAll.sql");
                // An extra line is appended to the saved procedure, written as UTF-16. It turns up
                // in the next compound script only if the build reads the backup file rather than
                // the server.
                File.WriteAllText(saved, File.ReadAllText(saved) + "-- from the backup\r\n", System.Text.Encoding.Unicode);
                Ui.Answer(Build(true));
                Ui.Call(f, "OnToolbarBuildScript");
                script = File.ReadAllText(compound);
                Assert.Contains("-- Script Source: Backup created on " + DateTime.Today.ToString("dd.MM.yyyy") + " from server LOCALHOST.", script);
                Assert.Contains("-- from the backup", script);
                f.Dispose();
            });
        }
    }
}
