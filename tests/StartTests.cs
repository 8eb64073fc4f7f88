/*
 * Checks that starting the add-in exposes the same Excel application through Globals.ThisAddIn,
 * and that the licence ribbon button shows the licence dialog.
 */
using FormulaTracerVSTO;
using Xunit;
using static Tests.AddInHarness;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void Startup_makes_the_add_in_reachable_and_a_ribbon_command_opens_its_dialog()
        {
            var ribbon = Start(out var app);
            Assert.Same(app, Globals.ThisAddIn.Application);

            var shown = AnsweringDialogs(() => ribbon.btnLicense_Click(null, System.EventArgs.Empty), d => d.Close());
            Assert.Equal(new[] { "ExcelTraceX License" }, shown);
        }
    }
}
