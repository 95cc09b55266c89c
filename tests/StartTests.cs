/*
 * Tests the start of the main window and what it keeps between starts: registry entries, working
 * directories, connection fields per directory, help, message box layout and saved form positions.
 * Each test clears the program's settings, does its window work inside Ui.Run on the shared UI
 * thread, and checks files or registry after that call returns. Dialogs opened during a call are
 * answered from the queue that Ui.Answer fills, so answers are queued before the call that opens
 * them, in the order the dialogs appear.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SqlBuilder.Controls;
using SqlBuilder.Forms;
using Xunit;

namespace SqlBuilder.Tests
{
    /// <summary>Starting the program, its working directories, connection fields and help.</summary>
    public class StartTests
    {
        /// <summary>Starts the main window, with the working directory added through the toolbar.</summary>
        public static frmMain Start(string workDir = null)
        {
            // Messages are pumped for 300 ms so the window's start-up work has run before any
            // handler is called on it.
            var f = new frmMain();
            f.Show();
            Ui.Pump(300);
            if (workDir != null)
            {
                // The path answers the folder dialog that OnToolbarAddWorkDir opens, and Yes
                // answers the message box that follows it. Both are queued first because the
                // dialogs are modal and are answered while the call is still running.
                Ui.Answer(workDir, DialogResult.Yes);
                Ui.Call(f, "OnToolbarAddWorkDir");
                Ui.Pump(100);
            }
            return f;
        }

        [Fact]
        public void StartShowsTheMainWindowAndRegistersTheFileTypes()
        {
            // With the settings cleared, the start runs with none saved. The keys and the desktop
            // file checked below are read only after Ui.Run has returned.
            Ui.ResetRegistry();
            Ui.Run(() =>
            {
                var f = Start();
                Assert.Equal(" SqlBuilder version 5.4", f.Text);
                Assert.True(Ui.Get<ComboBox>(f, "cmbWorkDir").Enabled);
                Assert.NotNull(Ui.Get(f, "mi_UpdateCheck"));
                f.Dispose();
            });
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\SqlBuilder.Editor\\shell\\SqlBuilder\\command"))
                Assert.Contains("-open \"%1\"", (string)key.GetValue(""));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\.sql"))
                Assert.Equal("SqlBuilder.Editor", key.GetValue(""));
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SqlBuilder.url")));
        }

        [Fact]
        public void ANewerVersionIsToldOnce()
        {
            Ui.ResetRegistry();
            // The program reads the offered version from this file under the executable's folder,
            // and 9.1 is newer than the running 5.4. The finally block writes 5.4 back so other
            // tests see no newer version.
            string version = Path.Combine(Functions.ExePath, "UpdateServer", "version.txt");
            File.WriteAllText(version, "9.1");
            try
            {
                Ui.Run(() =>
                {
                    // Settings are not reset between the two runs, so the second start shows no
                    // message.
                    for (int run = 0; run < 2; run++)
                    {
                        Ui.Messages.Clear();
                        var f = Start();
                        // The 1500 ms of pumping gives the version check time to show its box,
                        // which the Ui timer answers with OK and records.
                        Ui.Pump(1500);
                        Assert.Equal(run == 0 ? new[] { "SqlBuilder version 9.1 is available.\nYou are running version 5.4." } : new string[0], Ui.Messages);
                        f.Dispose();
                    }
                });
            }
            finally
            {
                File.WriteAllText(version, "5.4");
            }
        }

        [Fact]
        public void WorkingDirectoriesAreAddedRefusedRemovedAndRemembered()
        {
            Ui.ResetRegistry();
            // dir2 is the parent of dir1: it is added beside it
            string dir2 = Ui.NewDir(), dir1 = Directory.CreateDirectory(Path.Combine(dir2, "work")).FullName;
            Ui.Run(() =>
            {
                // Start gives dir1 to the folder dialog; dir1 then gets Scripts and DatabaseBackup
                // subfolders and becomes the selected entry.
                var f = Start(dir1);
                var combo = Ui.Get<ComboBox>(f, "cmbWorkDir");
                Assert.True(Directory.Exists(Path.Combine(dir1, "Scripts")) && Directory.Exists(Path.Combine(dir1, "DatabaseBackup")));
                Assert.Equal(Functions.Terminate(dir1), combo.Text);
                Ui.Answer(dir2, DialogResult.Yes);
                Ui.Call(f, "OnToolbarAddWorkDir");
                Assert.Equal(Functions.Terminate(dir2), combo.Text);
                // Only the path is queued, because choosing dir1 again stops at the duplicate
                // message, which gets the default OK; the list stays at two.
                Ui.Answer(dir1);
                Ui.Messages.Clear();
                Ui.Call(f, "OnToolbarAddWorkDir");
                Assert.Contains("The directory already exists in the list!", Ui.Messages.Last());
                Assert.Equal(2, combo.Items.Count);
                f.Dispose();

                // A second start without a directory restores both entries and the last selection,
                // dir2, from the registry.
                f = Start();
                combo = Ui.Get<ComboBox>(f, "cmbWorkDir");
                Assert.Equal(2, combo.Items.Count);
                Assert.Equal(Functions.Terminate(dir2), combo.Text);
                Ui.Answer(DialogResult.Yes);
                Ui.Call(f, "OnToolbarDelWorkDir");
                Assert.Single(combo.Items);
                f.Dispose();
            });
            Assert.Equal(new[] { Functions.Terminate(dir1) }, Functions.GetWorkDirectories());
        }

        [Fact]
        public void ConnectionFieldsAreSavedPerWorkingDirectory()
        {
            Ui.ResetRegistry();
            string dir1 = Ui.NewDir(), dir2 = Ui.NewDir();
            Ui.Run(() =>
            {
                var f = Start(dir1);
                var server = Ui.Get<TextBox>(f, "txtServer");
                var password = Ui.Get<PasswordTextBox>(f, "txtPassword");
                var trusted = Ui.Get<CheckBox>(f, "checkTrusted");
                Assert.Equal("sa", password.Text);
                server.Text = "localhost";
                password.Text = "secret";
                Ui.Messages.Clear();
                // Two key-ups in the server box yield a single warning between them.
                Ui.Call(f, "OnTxtServerKeyUp", server, new KeyEventArgs(Keys.A));
                Ui.Call(f, "OnTxtServerKeyUp", server, new KeyEventArgs(Keys.B));
                Assert.Single(Ui.Messages);
                Assert.Contains("If you change the server you do this for ALL objects", Ui.Messages[0]);
                trusted.Checked = true;
                Assert.False(password.Enabled || Ui.Get<TextBox>(f, "txtUser").Enabled);

                // The fields are written to Scripts\SqlBuilder.xml in the working directory; the
                // server appears there, the password text does not.
                string xml = File.ReadAllText(Path.Combine(dir1, "Scripts", "SqlBuilder.xml"));
                Assert.Contains("<Server>localhost</Server>", xml);
                Assert.DoesNotContain("secret", xml);

                // Adding dir2 selects it and shows default fields; selecting dir1 again reloads
                // its own server, password and checkbox state.
                Ui.Answer(dir2, DialogResult.Yes);
                Ui.Call(f, "OnToolbarAddWorkDir");
                Assert.Equal("Sql Server", server.Text);
                Assert.False(trusted.Checked);
                Ui.Get<ComboBox>(f, "cmbWorkDir").SelectedItem = Functions.Terminate(dir1);
                Assert.Equal("localhost", server.Text);
                Assert.Equal("secret", password.GetText(false));
                Assert.True(trusted.Checked);
                f.Dispose();
            });
        }

        [Fact]
        public void ShortcutsAndHelpAreShown()
        {
            Ui.ResetRegistry();
            string chm = Path.Combine(Functions.ExePath, "Help.chm");
            // Help.chm is deleted first, so the file compared after Ui.Run was written during the
            // run and must equal the embedded resource byte for byte.
            File.Delete(chm);
            Ui.Run(() =>
            {
                var f = Start();
                var rtf = Ui.Get<RichTextBoxParser>(f, "rtfBox");
                Ui.Messages.Clear();
                // Ctrl+H and a right click in the editor each show the shortcut list, which gives
                // exactly two recorded messages.
                Ui.Call(f, "OnRtfBoxKeyDown", rtf, new KeyEventArgs(Keys.Control | Keys.H));
                Ui.Call(f, "OnRtfBoxMouseDown", rtf, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                Assert.Equal(2, Ui.Messages.Count);
                Assert.All(Ui.Messages, m => Assert.Contains("CTRL + G -> Goto line", m));
                Ui.Call(f, "OnToolbarHelp");
                f.Dispose();
            });
            Assert.Equal(Functions.ReadBinaryResource("SqlBuilder.Help.Help.chm"), File.ReadAllBytes(chm));
        }

        [Fact]
        public void AMessageBoxShowsItsWholeTextAndEnterAnswersYes()
        {
            string text = "First line\n\n" + string.Join(" ", Enumerable.Repeat("a long line that wraps", 20)) + "\nlast line";
            Ui.Run(() =>
            {
                Label label = null;
                Size needed = Size.Empty;
                Rectangle client = Rectangle.Empty;
                Rectangle[] buttons = null;
                // An Action<frmMsgBox> answer is run on the open box in place of a DialogResult:
                // it records the layout, then sends Enter, which must close the box with Yes for
                // Ask to return true.
                Ui.Answer((Action<frmMsgBox>)(box =>
                {
                    label = box.Controls.OfType<Label>().Single();
                    // Measuring at the label's width with height 0 under WordBreak gives the
                    // height the wrapped text needs.
                    needed = TextRenderer.MeasureText(text, label.Font, new Size(label.Width, 0), TextFormatFlags.WordBreak);
                    client = box.ClientRectangle;
                    buttons = box.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Button>()
                        .Select(b => box.RectangleToClient(b.RectangleToScreen(b.ClientRectangle))).ToArray();
                    Ui.Call(box, "ProcessDialogKey", Keys.Enter);
                }));
                Assert.True(frmMsgBox.Ask(null, text));
                // The label is at most 600 pixels wide yet tall enough for that height, and it and
                // both buttons lie inside the client area.
                Assert.True(label.Width <= 600 && needed.Height <= label.Height, label.Size + " for " + needed);
                Assert.True(client.Contains(label.Bounds), label.Bounds + " in " + client);
                Assert.Equal(2, buttons.Length);
                Assert.All(buttons, b => Assert.True(client.Contains(b), b + " in " + client));
            });
        }

        [Fact]
        public void FormsOpenWhereTheyWereClosed()
        {
            Ui.ResetRegistry();
            Ui.Run(() =>
            {
                var f = new frmSearchResult(new ArrayList(), "x");
                f.Show();
                Ui.Pump(100);
                // Pumping after the move lets the new location be handled before Close, so the
                // next window of this type opens at that saved point.
                f.Location = new Point(123, 145);
                Ui.Pump(100);
                f.Close();
                f = new frmSearchResult(new ArrayList(), "x");
                f.Show();
                Ui.Pump(100);
                Assert.Equal(new Point(123, 145), f.Location);
                f.Close();
            });
        }
    }
}
