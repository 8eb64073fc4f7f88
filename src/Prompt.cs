/*
 * Builds a fixed-size modal dialog with a label, a text box prefilled with the default, and OK and
 * Cancel buttons, and returns the typed text only when OK closes it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FormulaTracerVSTO
{
    /// <summary>
    /// A small modal input box: OK gives the typed text, Cancel (or closing) the default.
    /// </summary>
    public static class Prompt
    {
        public static string ShowDialog(string text, string caption, string defaultValue)
        {
            // The using block disposes the form and its controls, so box.Text has to be read
            // inside it, as the return does.
            using (var form = new Form())
            {
                var label = new Label { Left = 12, Top = 12, Width = 360, Text = text };
                var box = new TextBox { Left = 12, Top = 36, Width = 360, Text = defaultValue };
                // A button's DialogResult closes the modal form with that result, so no click
                // handlers are needed.
                var ok = new Button { Text = "OK", Left = 216, Top = 70, Width = 75, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 297, Top = 70, Width = 75, DialogResult = DialogResult.Cancel };

                form.Text = caption;
                form.ClientSize = new Size(384, 106);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.TopMost = true;
                form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // Enter presses OK and Esc presses Cancel; closing from the title bar also gives
                // Cancel, so the default comes back.
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                return form.ShowDialog() == DialogResult.OK ? box.Text : defaultValue;
            }
        }
    }
}
