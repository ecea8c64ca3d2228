using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PowerPointHost;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodedSlide.Tests
{
    /// <summary>
    /// Points the add-in's data folders at a fresh temporary folder before any CodedSlide type is
    /// used, and empties it before each test.
    /// </summary>
    public abstract class AddInTest : IDisposable
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "CodedSlide.Tests." + Guid.NewGuid().ToString("N"));
        protected static readonly string RoamingDir = Path.Combine(Root, "config", "CodedSlide");
        protected static readonly string LocalDir = Path.Combine(Root, "data", "CodedSlide");
        private readonly List<Form> openedForms = new List<Form>();

        static AddInTest()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        protected AddInTest()
        {
            foreach (var dir in new[] { RoamingDir, LocalDir })
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        /// <summary>Starts the add-in in the stand-in host, with one blank presentation open.</summary>
        protected HostWindow StartHost(out PowerPoint.Application app)
        {
            app = new PowerPoint.Application();
            app.Presentations.Add();
            var host = new HostWindow(app, new ThisAddIn(app));
            host.Show();
            openedForms.Add(host);
            return host;
        }

        protected T Track<T>(T form) where T : Form
        {
            openedForms.Add(form);
            return form;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            foreach (var form in openedForms)
                form.Dispose();
        }

        protected static CodeEditorTaskPane Pane => (CodeEditorTaskPane)Globals.ThisAddIn.CustomTaskPanes.Single().Control;

        protected static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        protected static void Raise(Control control, string onEvent, EventArgs args)
        {
            typeof(Control).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        protected static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T found && match(found))
                    return found;
                var inner = Find(child, match);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        protected static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

        /// <summary>Clicks a ribbon control of the stand-in host by its label, or an item of its menu.</summary>
        protected static void ClickRibbon(HostWindow host, string label, string menuItem = null)
        {
            var bar = host.Controls.OfType<ToolStrip>().Single();
            var item = bar.Items.Cast<ToolStripItem>().First(i => i.Text == label && i.Available);
            if (menuItem != null)
                ((ToolStripSplitButton)item).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == menuItem).PerformClick();
            else if (item is ToolStripSplitButton split)
                split.PerformButtonClick();
            else
                item.PerformClick();
        }

        /// <summary>The labels of the ribbon's buttons that show.</summary>
        protected static string[] RibbonButtons(HostWindow host)
        {
            var bar = host.Controls.OfType<ToolStrip>().Single();
            return bar.Items.Cast<ToolStripItem>().Where(i => i.Available && (i is ToolStripButton || i is ToolStripSplitButton)).Select(i => i.Text).ToArray();
        }

        protected static PromptHistoryItem[] ReadHistory() =>
            Newtonsoft.Json.JsonConvert.DeserializeObject<PromptHistoryItem[]>(File.ReadAllText(Path.Combine(RoamingDir, "history.json")));

        protected static void WriteInstallDate(DateTime installDate)
        {
            Directory.CreateDirectory(RoamingDir);
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new { InstallDate = installDate, LastRunDate = installDate });
            File.WriteAllText(Path.Combine(RoamingDir, "sys_config.dat"), Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>Right-clicks a list row and clicks an item of the context menu that opens.</summary>
        protected static void ClickContextMenu(ListBox list, int index, string itemText)
        {
            var row = list.GetItemRectangle(index);
            Raise(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, row.X + 5, row.Y + 5, 0));
            // Mono's ToolStripManager keeps every tool strip; the menu just shown is the visible one
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var menu = strips.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == itemText).PerformClick();
            menu.Close();
        }

        protected static void DoubleClick(ListBox list, int index)
        {
            list.SelectedIndex = index;
            Raise(list, "OnDoubleClick", EventArgs.Empty);
        }

        protected static void PumpUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for the UI");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>A modal dialog that the code under test showed: its caption and its text.</summary>
    public class ShownDialog
    {
        public string Caption;
        public string Text;
        public override string ToString() => Caption + ": " + Text;
    }

    /// <summary>
    /// Runs an action that may show modal dialogs and answers them in turn. An answer is the text of
    /// a button to click; for a dialog with a text or file name box it is the text to enter before
    /// OK, Save or Open (null cancels); an Action&lt;Form&gt; works with the dialog, which is then
    /// closed. Dialogs beyond the answers are cancelled.
    /// </summary>
    public static class Modal
    {
        // Shared by nested calls, so that an inner call leaves the dialog of an outer one alone
        private static readonly HashSet<Form> handled = new HashSet<Form>();

        public static List<ShownDialog> Answer(Action action, params object[] answers)
        {
            var shown = new List<ShownDialog>();
            var pending = new Queue<object>(answers);
            Exception failure = null;
            bool busy = false;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                if (busy) return;
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !handled.Contains(f));
                if (form == null) return;
                handled.Add(form);
                var messageField = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                string text = messageField != null
                    ? (string)messageField.GetValue(form)
                    : string.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text));
                shown.Add(new ShownDialog { Caption = form.Text, Text = text });
                busy = true;
                try
                {
                    Respond(form, pending.Count > 0 ? pending.Dequeue() : null);
                }
                catch (Exception ex)
                {
                    failure = failure ?? ex;
                    form.Close();
                }
                finally
                {
                    busy = false;
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            if (failure != null)
                throw new Exception("Answering a dialog failed: " + failure.Message, failure);
            return shown;
        }

        private static void Respond(Form form, object answer)
        {
            if (answer is Action<Form> work)
            {
                work(form);
                form.Close();
                return;
            }
            var buttons = form.Controls.OfType<Button>().ToList();
            var named = buttons.FirstOrDefault(b => b.Text == (string)answer);
            var input = (Control)form.Controls.OfType<TextBox>().FirstOrDefault() ?? form.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (named != null)
                named.PerformClick();
            else if (answer != null && input != null)
            {
                input.Text = (string)answer;
                buttons.First(b => b.Text == "OK" || b.Text == "Save" || b.Text == "Open").PerformClick();
            }
            else
                form.DialogResult = DialogResult.Cancel;
        }
    }
}
