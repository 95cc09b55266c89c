/*
 * Runs all test UI work on one background STA thread that consumes queued actions, so forms are
 * created and used on a single thread. Run blocks the test until its action ends and rethrows any
 * error. A 50 ms timer on that thread answers modal dialogs from the queue that Answer fills, and
 * records message box texts in Messages. Get and Call reach private fields and handlers by
 * reflection. Parallel tests are off because the queue, Messages and the registry are shared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SqlBuilder;
using SqlBuilder.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SqlBuilder.Tests
{
    /// <summary>
    /// Runs the tests' UI work on one thread and answers the dialogs that open on the way,
    /// as a user would: message boxes, the folder dialog and the program's input boxes.
    /// </summary>
    public static class Ui
    {
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        static readonly Queue<object> Answers = new Queue<object>();
        public static readonly List<string> Messages = new List<string>();

        static Ui()
        {
            // The timer is made on the UI thread so it ticks there. Ticks run only while that
            // thread pumps messages, inside a modal loop or Pump, not while it waits for work.
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => AnswerDialogs();
                timer.Start();
                foreach (Action a in Work.GetConsumingEnumerable()) a();
            });
            thread.IsBackground = true;
            // Windows Forms and its common dialogs need STA, and a background thread does not keep
            // the process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static void Run(Action action)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            // An error from the action is rethrown on the test thread. On a two-minute timeout the
            // recorded messages help show which dialog is still open.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the UI did not finish in time; messages: " + string.Join(" | ", Messages));
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>The next dialogs get these answers: a DialogResult for a message box, a
        /// string for an input box or the folder dialog, an Action&lt;Form&gt; for a dialog of the program
        /// (an Action&lt;frmMsgBox&gt; for a message box).</summary>
        public static void Answer(params object[] answers)
        {
            lock (Answers) foreach (object a in answers) Answers.Enqueue(a);
        }

        public static void Pump(int ms = 200)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        }

        static void AnswerDialogs()
        {
            // The list is copied because answering a dialog closes it, which changes
            // Application.OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible || !f.Modal) continue;
                if (f is frmMsgBox)
                {
                    Messages.Add(string.Join("\n", f.Controls.OfType<Label>().Select(l => l.Text)));
                    // A message box takes the next answer of any kind; an empty queue or any other
                    // answer type gives OK, which is why answers are queued in the order the
                    // dialogs open.
                    object a = Next() ?? DialogResult.OK;
                    if (a is Action<frmMsgBox> look) look((frmMsgBox)f);
                    else f.DialogResult = a is DialogResult r ? r : DialogResult.OK;
                }
                else if (Peek() is Action<Form> act)
                {
                    // another dialog of the program: once it is loaded, the test works it
                    if (!Seen.ContainsKey(f)) Seen[f] = DateTime.Now;
                    // For example, a form first seen at t runs on the first tick at t+400 ms or
                    // later. MinValue marks it so later ticks skip it, and BeginInvoke runs the
                    // action after this tick returns.
                    if (DateTime.Now - Seen[f] < TimeSpan.FromMilliseconds(400) || Seen[f] == DateTime.MinValue) continue;
                    Seen[f] = DateTime.MinValue;
                    Next();
                    f.BeginInvoke(act, f);
                }
                else if (f.GetType().FullName.Contains("DialogForm"))
                {
                    // the folder or file dialog: the path goes to the dialog, then OK
                    var owner = (CommonDialog)f.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                    string path = Next() as string;
                    if (path == null) { f.DialogResult = DialogResult.Cancel; continue; }
                    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
                    if (owner is FileDialog)
                    {
                        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(owner)).Text = path;
                        // This handler closes the file dialog itself; a folder dialog instead gets
                        // its selectedPath set and OK.
                        typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Private).Invoke(owner, new object[] { null, EventArgs.Empty });
                        continue;
                    }
                    owner.GetType().GetField("selectedPath", Private).SetValue(owner, path);
                    f.DialogResult = DialogResult.OK;
                }
                else if (f.GetType() == typeof(Form) && f.Controls.OfType<TextBox>().Count() == 1)
                {
                    string text = Next() as string;
                    if (text == null) { f.DialogResult = DialogResult.Cancel; continue; }
                    f.Controls.OfType<TextBox>().First().Text = text;
                    f.DialogResult = DialogResult.OK;
                }
            }
        }

        static readonly Dictionary<Form, DateTime> Seen = new Dictionary<Form, DateTime>();

        static object Peek()
        {
            lock (Answers) return Answers.Count > 0 ? Answers.Peek() : null;
        }

        static object Next()
        {
            lock (Answers) return Answers.Count > 0 ? Answers.Dequeue() : null;
        }

        /// <summary>
        /// Only fields found on the runtime type are returned; for a missing name, GetValue is
        /// called on null and throws.
        /// </summary>
        public static object Get(object o, string field) =>
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        public static T Get<T>(object o, string field) => (T)Get(o, field);

        /// <summary>
        /// The first method with that name and parameter count is taken, so overloads with the same
        /// count are not told apart by type.
        /// </summary>
        public static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sqlb_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Forgets all the program's settings.</summary>
        public static void ResetRegistry()
        {
            // DeleteSubKeyTree throws ArgumentException when the key does not exist, which here
            // only means nothing was saved.
            try { Registry.CurrentUser.DeleteSubKeyTree("Software\\SqlBuilder"); } catch (ArgumentException) { }
        }
    }
}
