/*
 * Drives the application's main window from xUnit tests through its visible controls, as a user
 * would. It finds controls by their text and position, clicks buttons, and answers any message
 * boxes that appear. The constructor starts a KkmServer on a local port and fills that port into
 * the form's connection fields. Afterwards, Device.Received shows which XML commands the form
 * sent, and Dispose disconnects, closes the form and stops the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using KkmStub;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Aura3Utility.Tests
{
    /// <summary>
    /// Shows MainForm as Program starts it, in the ru-RU culture, with the connection panel set to
    /// the stand-in on a free port of 127.0.0.1, and answers the message boxes that a click opens.
    /// </summary>
    public sealed class Window : IDisposable
    {
        /// <summary>
        /// Message boxes are found by their runtime type, and their text is read from a non-public
        /// field.
        /// </summary>
        private static readonly Type messageBox = typeof(Form).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm");
        private static readonly FieldInfo messageText = messageBox.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);

        public readonly KkmServer Device;
        private readonly MainForm form;

        static Window()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        public Window()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            // Binding to port 0 lets the OS pick a free port; the listener is released so the
            // KkmServer can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Device = new KkmServer(port, "Admin", "root");
            Device.Start();
            form = new MainForm();
            form.Show();
            Application.DoEvents();
            Field<TextBox>("IP адрес:").Text = "127.0.0.1";
            Field<TextBox>("Порт:").Text = port.ToString();
        }

        public DataGridView Grid { get { return All<DataGridView>().Single(); } }
        public Label Status { get { return All<Label>().First(l => l.Text.StartsWith("Статус:")); } }
        public TextBox Log { get { return All<TextBox>().First(t => t.ReadOnly); } }

        /// <summary>
        /// Walks the tree depth-first, returning each parent before its children.
        /// </summary>
        public IEnumerable<T> All<T>(Control parent = null) where T : Control
        {
            foreach (Control c in (parent ?? form).Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        public T Find<T>(string text, int index = 0) where T : Control
        {
            return All<T>().Where(c => c.Text == text).ElementAt(index);
        }

        /// <summary>The control that follows the label with this text.</summary>
        public T Field<T>(string label, int index = 0) where T : Control
        {
            Label l = Find<Label>(label, index);
            // Relies on the input being the next sibling in the parent's Controls order.
            return (T)l.Parent.Controls[l.Parent.Controls.IndexOf(l) + 1];
        }

        public void AddFromForm()
        {
            // Index 1 takes the second button with this text.
            Click(Find<Button>("ДОБАВИТЬ", 1));
        }

        /// <summary>The last command of this name that the device received.</summary>
        public XElement Sent(string command)
        {
            // Reparses every received string on each call and returns null when no command has
            // this name.
            return Device.Received.Select(r => XElement.Parse(r)).LastOrDefault(x => x.Name == command);
        }

        public string Connect()
        {
            return Click("ПОДКЛЮЧИТЬСЯ");
        }

        public string Click(string button, params DialogResult[] replies)
        {
            return Click(Find<Button>(button), replies);
        }

        public string Click(Button button, params DialogResult[] replies)
        {
            // Selects every enclosing tab page, innermost first, so the button is on a shown tab
            // when clicked.
            for (Control c = button; c != null; c = c.Parent)
                if (c is TabPage) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
            return Answer(button.PerformClick, replies);
        }

        public string PressEnter(TextBox box, params DialogResult[] replies)
        {
            // Calls the protected OnKeyPress with a carriage return, so the box's KeyPress
            // handlers run as if Enter were typed.
            return Answer(() => onKeyPress.Invoke(box, new object[] { new KeyPressEventArgs('\r') }), replies);
        }

        /// <summary>Runs the action and returns the text of each message box it showed, answering
        /// them in turn with the replies given, and with OK past them.</summary>
        private string Answer(Action action, params DialogResult[] replies)
        {
            List<string> shown = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            Queue<DialogResult> queue = new Queue<DialogResult>(replies);
            // A message box shown by the action runs a modal loop that keeps pumping this timer.
            // Each tick can then close the box by setting its DialogResult. For example, with
            // replies [Yes] and two boxes shown, the first gets Yes, the second gets OK, and the
            // result is both texts joined by a newline.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) => {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType() == messageBox).ToArray())
                    {
                        // A box may still be open on the next tick, so it is answered only once.
                        if (!answered.Add(box)) continue;
                        shown.Add((string)messageText.GetValue(box));
                        box.DialogResult = queue.Count > 0 ? queue.Dequeue() : DialogResult.OK;
                    }
                };
                timer.Start();
                action();
            }
            return string.Join("\n", shown);
        }

        public void Dispose()
        {
            Button disconnect = Find<Button>("ОТКЛЮЧИТЬ");
            // Disconnecting before Device.Stop lets the server still answer the disconnect.
            if (disconnect.Enabled) disconnect.PerformClick();
            form.Dispose();
            Device.Stop();
        }
    }
}
