/*
 * Checks the main window's file list (order, drag and drop, sorting, selection across restarts)
 * and its editor (highlighting, saving, reload, CTRL+Tab, per-file undo), plus the standalone
 * frmEditor's find, replace and goto keys. MakeWorkDir supplies three files with a known body, and
 * Names and Select read and set the list through each item's ListViewEx.cItem tag. In the first
 * test, later starts call StartTests.Start without a directory, and the list order, selection and
 * sort of the previous window must carry over to them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SqlBuilder.Controls;
using SqlBuilder.Forms;
using Xunit;

namespace SqlBuilder.Tests
{
    /// <summary>The file list and the SQL editor, on files of a working directory.</summary>
    public class EditorTests
    {
        /// <summary>A working directory with Scripts\Shop\a.sql, b.sql and c.tabl, written in that order.</summary>
        static string MakeWorkDir()
        {
            // Each file gets the same four-line body: a comment, a string literal, a GO and a
            // dotted column name, which the highlighting test checks piece by piece. The write
            // times are one day apart, in the order of names.
            string dir = Ui.NewDir();
            string db = Path.Combine(dir, "Scripts", "Shop");
            Directory.CreateDirectory(db);
            string[] names = { "a.sql", "b.sql", "c.tabl" };
            for (int i = 0; i < names.Length; i++)
            {
                string file = Path.Combine(db, names[i]);
                File.WriteAllText(file, "-- file " + names[i] + "\r\nSELECT 'text' FROM Person\r\nGO\r\nSELECT o.Id\r\n", Encoding.Unicode);
                File.SetLastWriteTime(file, new DateTime(2020, 1, 1).AddDays(i));
            }
            return dir;
        }

        /// <summary>
        /// Reads s_FileName from each item's Tag cast to ListViewEx.cItem, so the list's display
        /// text plays no part.
        /// </summary>
        static string[] Names(ListViewEx list) => list.Items.Cast<ListViewItem>().Select(i => ((ListViewEx.cItem)i.Tag).s_FileName).ToArray();

        /// <summary>
        /// First throws if no item carries that file name, so a missing file fails the test at this
        /// point.
        /// </summary>
        static void Select(ListViewEx list, string name) =>
            list.Items.Cast<ListViewItem>().First(i => ((ListViewEx.cItem)i.Tag).s_FileName == name).Selected = true;

        [Fact]
        public void TheListKeepsItsOrderAndSelection()
        {
            Ui.ResetRegistry();
            string dir = MakeWorkDir();
            Ui.Run(() =>
            {
                var f = StartTests.Start(dir);
                var list = Ui.Get<ListViewEx>(f, "listFiles");
                Assert.Equal(new[] { "a.sql", "b.sql", "c.tabl" }, Names(list));

                // drag and drop: c.tabl onto a.sql
                ListViewItem c = list.Items[2];
                // The drop point lies three pixels inside a.sql's top-left corner, converted to
                // screen coordinates because DragEventArgs carries screen positions.
                Point p = list.PointToScreen(list.Items[0].Bounds.Location + new Size(3, 3));
                var data = new DataObject(c);
                Ui.Call(list, "OnDragDrop", new DragEventArgs(data, 0, p.X, p.Y, DragDropEffects.Move, DragDropEffects.Move));
                // Dropping c.tabl onto a.sql puts it in front of that item: a, b, c becomes c, a,
                // b.
                Assert.Equal(new[] { "c.tabl", "a.sql", "b.sql" }, Names(list));
                Select(list, "b.sql");
                f.Dispose();

                // A file made while no window is open is appended after the kept order, and the
                // saved selection (b.sql) comes back.
                File.WriteAllText(Path.Combine(dir, "Scripts", "Shop", "0new.sql"), "SELECT 3");
                f = StartTests.Start();
                list = Ui.Get<ListViewEx>(f, "listFiles");
                Assert.Equal(new[] { "c.tabl", "a.sql", "b.sql", "0new.sql" }, Names(list));
                Assert.Equal("b.sql", list.SelectedItem.s_FileName);

                Ui.Call(f, "OnToolbarSort");
                // The sort is by file name, so "0new.sql" comes first because '0' sorts before
                // 'a'.
                Assert.Equal(new[] { "0new.sql", "a.sql", "b.sql", "c.tabl" }, Names(list));
                f.Dispose();
                f = StartTests.Start();
                Assert.Equal(new[] { "0new.sql", "a.sql", "b.sql", "c.tabl" }, Names(Ui.Get<ListViewEx>(f, "listFiles")));
                f.Dispose();
            });
        }

        [Fact]
        public void AFileIsShownHighlightedEditedAndSaved()
        {
            Ui.ResetRegistry();
            string dir = MakeWorkDir();
            string a = Path.Combine(dir, "Scripts", "Shop", "a.sql");
            Ui.Run(() =>
            {
                var f = StartTests.Start(dir);
                var list = Ui.Get<ListViewEx>(f, "listFiles");
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                Select(list, "a.sql");
                // Five lines: the four text lines each end in a line break, which leaves an empty
                // fifth line.
                Assert.StartsWith("SQL file: a.sql  (5 lines, ", Ui.Get<Label>(f, "lblRtfHeading").Text);
                Assert.Equal("Result:", Ui.Get<Label>(f, "lblComment").Text);
                // Selects the first character of the word's first occurrence and reads its color.
                Color ColorOf(string word) { rtf.Select(rtf.Text.IndexOf(word), 1); return rtf.SelectionColor; }
                Assert.Equal(Color.Green.ToArgb(), ColorOf("-- file").ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), ColorOf("SELECT").ToArgb());
                Assert.Equal(Color.Red.ToArgb(), ColorOf("'text'").ToArgb());
                // Table names and dotted column names stay black. Only comments, keywords and
                // string literals are colored.
                Assert.Equal(Color.Black.ToArgb(), ColorOf("Person").ToArgb());
                Assert.Equal(Color.Black.ToArgb(), ColorOf("o.Id").ToArgb());
                Assert.False(rtf.TextModified);

                rtf.Select(0, 0);
                rtf.SelectedText = "-- changed\n";
                Assert.True(rtf.TextModified);
                Select(list, "b.sql");
                // Selecting b.sql saved a.sql. The "\n" typed into the editor is written to the
                // file as "\r\n".
                Assert.StartsWith("-- changed\r\n-- file a.sql\r\nSELECT 'text' FROM Person\r\nGO\r\nSELECT o.Id", File.ReadAllText(a));

                // F5 asks before it throws changes away
                rtf.SelectedText = "junk ";
                // F5 reloads from disk only after a Yes. With No, the typed "junk" stays; with
                // Yes, the text goes back to the saved file.
                Ui.Answer(DialogResult.No);
                Ui.Call(f, "OnRtfBoxKeyDown", rtf, new KeyEventArgs(Keys.F5));
                Assert.Contains("junk", rtf.Text);
                Ui.Answer(DialogResult.Yes);
                Ui.Call(f, "OnRtfBoxKeyDown", rtf, new KeyEventArgs(Keys.F5));
                Assert.DoesNotContain("junk", rtf.Text);
                f.Dispose();
            });
        }

        [Fact]
        public void CtrlTabTogglesAndUndoIsKeptPerFile()
        {
            Ui.ResetRegistry();
            string dir = MakeWorkDir();
            Ui.Run(() =>
            {
                var f = StartTests.Start(dir);
                var list = Ui.Get<ListViewEx>(f, "listFiles");
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                Select(list, "a.sql");
                Select(list, "b.sql");
                // Selecting a, b and c in this order makes c the current file, with b and a before
                // it.
                Select(list, "c.tabl");
                // the editor takes CTRL+Tab as its own key, so the form doesn't move the focus with it
                Assert.True((bool)Ui.Call(rtf, "IsInputKey", Keys.Control | Keys.Tab));
                void CtrlTab() => Ui.Call(rtf, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Tab));
                // While Control stays down, each CTRL+Tab steps one further back: from c to b,
                // then from b to a.
                CtrlTab();
                Assert.Equal("b.sql", list.SelectedItem.s_FileName);
                CtrlTab();
                Assert.Equal("a.sql", list.SelectedItem.s_FileName);
                // Releasing Control ends the run. The next CTRL+Tab goes from a back to the file
                // shown before it, which is c.
                Ui.Call(rtf, "OnKeyUp", new KeyEventArgs(Keys.ControlKey));
                CtrlTab();
                Assert.Equal("c.tabl", list.SelectedItem.s_FileName);

                // an edit of b.sql is undone after coming back to it; caret and selection come back
                Select(list, "b.sql");
                string original = rtf.Text;
                rtf.Select(0, 0);
                rtf.SelectedText = "-- edit\n";
                // A selection of four characters from offset 3 must be restored exactly when b.sql
                // is shown again.
                rtf.Select(3, 4);
                Select(list, "a.sql");
                Select(list, "b.sql");
                Assert.Equal(3, rtf.SelectionStart);
                Assert.Equal(4, rtf.SelectionLength);
                // Undo still reverts the edit after two file switches, so undo history is kept per
                // file. Redo (CTRL+Y) brings the edit back.
                Ui.Call(rtf, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
                Assert.Equal(original, rtf.Text);
                Ui.Call(rtf, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Y));
                Assert.StartsWith("-- edit", rtf.Text);
                f.Dispose();
            });
        }

        [Fact]
        public void EditorKeysFindReplaceAndGotoLine()
        {
            Ui.Run(() =>
            {
                string file = Path.Combine(Ui.NewDir(), "e.sql");
                File.WriteAllText(file, "select a\r\nfrom b\r\nwhere a = 'A'\r\n");
                var f = new frmEditor(file);
                f.Show();
                Ui.Pump(200);
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                var status = Ui.Get<StatusInfo>(f, "lblStatus");
                void Key(Keys k) => Ui.Call(rtf, "OnKeyDown", new KeyEventArgs(k));

                Ui.Answer("3");
                Key(Keys.Control | Keys.G);
                Assert.Equal(2, rtf.GetLineFromCharIndex(rtf.SelectionStart));
                Ui.Answer("a");
                Key(Keys.Control | Keys.F);
                Assert.Equal("\"a\" found in line 3.", status.Text);
                Key(Keys.F3);
                Assert.Equal("\"a\" found in line 3.", status.Text);
                Key(Keys.F3);
                Assert.Equal("\"a\" not found.", status.Text);
                Key(Keys.F4);
                Assert.Equal("\"a\" found in line 3.", status.Text);
                Ui.Answer("zzz");
                Key(Keys.Control | Keys.F);
                Assert.Equal("\"zzz\" not found.", status.Text);

                Ui.Answer("a", "x");
                Key(Keys.Control | Keys.R);
                Assert.Equal("3 times replaced.", status.Text);
                Assert.Equal("select x\nfrom b\nwhere x = 'x'\n", rtf.Text);
                Key(Keys.Control | Keys.A);
                Assert.Equal(rtf.Text, rtf.SelectedText);
                rtf.Text = "select 1\rselect 2";
                // CTRL+P turns the lone "\r" into a real line break, which leaves two lines.
                Key(Keys.Control | Keys.P);
                Assert.Equal("Line breaks parsed.", status.Text);
                Assert.Equal(2, rtf.Lines.Length);

                Ui.Answer(DialogResult.Yes);
                // Closing asks to save, and the Yes answer writes the file with "\r\n" breaks and
                // a trailing space after "select 2".
                f.Close();
                Assert.Equal("select 1\r\nselect 2 ", File.ReadAllText(file));
            });
        }
    }
}
