using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using FormulaTracerVSTO;
using FormulaTracerVSTO.Licensing;
using Excel = Microsoft.Office.Interop.Excel;

namespace Tests
{
    /// <summary>
    /// Starts the add-in as the host program does, and drives its windows: pumping messages,
    /// typing into them, and answering the modal dialogs they open.
    /// </summary>
    internal static class AddInHarness
    {
        private static bool _registered;

        /// <summary>A fresh licence folder; with trial true, a trial started in it.</summary>
        public static void FreshLicense(bool trial)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ftv-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            if (trial)
                LicenseManager.StartTrial();
        }

        /// <summary>
        /// The stand-in Application with a book (Sheet1, then what fill adds) loaded from .xlsx,
        /// ThisAddIn started on it, and the ribbon.
        /// </summary>
        public static MainRibbon Start(out Excel.Application app, Action<XLWorkbook> fill = null, bool trial = true)
        {
            if (!_registered)
            {
                User32StandIn.SendMessageHandler.Register();
                _registered = true;
            }
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            // As on Excel's UI thread, awaits in the add-in come back through the message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            FreshLicense(trial);
            var book = new XLWorkbook();
            book.Worksheets.Add("Sheet1");
            fill?.Invoke(book);
            string path = Path.Combine(Path.GetTempPath(), "ftv-book-" + Guid.NewGuid().ToString("N") + ".xlsx");
            book.SaveAs(path);
            app = new Excel.Application();
            app.Workbooks.Open(path);
            var addIn = new ThisAddIn(app);
            addIn.ThisAddIn_Startup(addIn, EventArgs.Empty);
            return new MainRibbon();
        }

        public static Excel.Worksheet Sheet(Excel.Application app, int index = 1) => app.ActiveWorkbook.Worksheets[index];

        public static void Pump(int milliseconds = 300)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            } while (DateTime.Now < until);
        }

        public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();

        public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true)[0];

        /// <summary>
        /// Presses keys (xdotool names, e.g. "F2", "shift+Down", "ctrl+space") on the control
        /// through the X server, as a user does, letting each settle.
        /// </summary>
        public static void Keys(Control control, params string[] keys)
        {
            Xdotool("windowfocus " + control.Handle.ToInt64());
            Pump(100);
            foreach (var key in keys)
            {
                Xdotool("key " + key);
                Pump(150);
            }
        }

        /// <summary>Types text into the focused control through the X server.</summary>
        public static void TypeText(Control control, string text)
        {
            Xdotool("windowfocus " + control.Handle.ToInt64());
            Pump(100);
            Xdotool("type --delay 20 '" + text + "'");
            Pump(150);
        }

        private static void Xdotool(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            {
                while (!process.HasExited)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// Runs the action; every modal dialog it opens is handed to answer (which must close it),
        /// and its text is collected: a message box's message, another form's title.
        /// </summary>
        public static List<string> AnsweringDialogs(Action action, Action<Form> answer)
        {
            var seen = new List<string>();
            var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !before.Contains(f)).ToList())
                {
                    before.Add(form);
                    seen.Add(form.GetType().Name.Contains("MessageBox") ? MessageText(form) : form.Text);
                    // Answered after the tick, so a dialog that the answer opens is seen too.
                    form.BeginInvoke((Action)(() =>
                    {
                        if (!form.IsDisposed)
                            answer(form);
                    }));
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
            return seen;
        }

        /// <summary>Mono's message box draws its text itself; it keeps it in a private field.</summary>
        private static string MessageText(Form box)
        {
            var field = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return field?.GetValue(box) as string ?? box.Text;
        }
    }
}
