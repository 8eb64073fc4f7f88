using System;
using FormulaTracerVSTO.Licensing;
using Excel = Microsoft.Office.Interop.Excel;

namespace FormulaTracerVSTO
{
    /// <summary>
    /// The add-in itself: Excel hands it its Application and runs its startup, which makes it
    /// reachable through Globals and hooks what the add-in listens to.
    /// </summary>
    public partial class ThisAddIn
    {
        public ThisAddIn(Excel.Application application)
        {
            Application = application;
        }

        public Excel.Application Application { get; }

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Globals.ThisAddIn = this;
            // Every selection made in Excel becomes a place that Alt+Left/Right can go back to.
            Application.SheetSelectionChange += NavigationHistory.Record;
            // A subscription not verified for a week is checked again; the check never blocks
            // startup.
            _ = LicenseManager.VerifySubscriptionAsync();
        }
    }

    public static class Globals
    {
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}
