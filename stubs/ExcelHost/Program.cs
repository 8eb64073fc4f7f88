// Stand-in for Excel the program: creates the stand-in Application, opens the book given on the
// command line (or a new one with Sheet1), loads the add-in as Excel does (ThisAddIn and its
// startup, MainRibbon) and shows the host window. It holds none of the add-in's own logic.
using System;
using System.IO;
using System.Threading;
using FormulaTracerVSTO;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            User32StandIn.SendMessageHandler.Register();
            System.Windows.Forms.Application.EnableVisualStyles();

            var app = new Excel.Application();
            if (args.Length > 0)
                app.Workbooks.Open(Path.GetFullPath(args[0]));
            else
                app.Workbooks.Add();

            var addIn = new ThisAddIn(app);
            addIn.ThisAddIn_Startup(addIn, EventArgs.Empty);

            // Excel hands every key of the add-in's windows to their handlers, Alt+arrows among
            // them. Mono's Application.Run takes Alt+arrows for dialog navigation before that, so
            // the host pumps the messages itself.
            var window = new HostWindow(app, new MainRibbon());
            window.Show();
            while (!window.IsDisposed)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
