// Stand-in for Excel the program: creates the stand-in Application, opens the book given on the
// command line (or a new one with Sheet1), loads the add-in as Excel does (ThisAddIn and its
// startup, MainRibbon) and shows the host window. It holds none of the add-in's own logic.
using System;
using System.IO;
using System.Windows.Forms;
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

            System.Windows.Forms.Application.AddMessageFilter(new AltArrowFilter());
            System.Windows.Forms.Application.Run(new HostWindow(app, new MainRibbon()));
        }
    }

    /// <summary>
    /// Excel hands Alt+Left/Right to the add-in's windows; Mono's Application.Run would take them
    /// for dialog navigation first, so they go straight to the focused control.
    /// </summary>
    internal class AltArrowFilter : IMessageFilter
    {
        private const int WM_SYSKEYDOWN = 0x104;

        public bool PreFilterMessage(ref Message m)
        {
            var key = (Keys)m.WParam.ToInt32();
            var control = Control.FromHandle(m.HWnd);
            if (m.Msg != WM_SYSKEYDOWN || (key != Keys.Left && key != Keys.Right) || control == null)
                return false;
            control.WindowTarget.OnMessage(ref m);
            return true;
        }
    }
}
