/*
 * Shows a fixed-size, screen-centred dialog saying that no PostScript printer driver was found,
 * with one button that calls the given Program's add_printer_wizard and one that closes the
 * dialog. Enter presses the wizard button and Escape presses Close.
 */
namespace InstallPrinter
{
    using System.Drawing;
    using System.Windows.Forms;

    public class PrinterWizardWarningForm : Form
    {
        /// <summary>
        /// Kept only so the wizard button's click handler can reach the program.
        /// </summary>
        private readonly Program _program;

        public PrinterWizardWarningForm(Program program)
        {
            _program = program;

            //
            // No PostScript driver was found, so the printer can't be added. Offer the Add Printer
            // wizard to install one, or just close.
            //
            var warning_label = new Label
            {
                Text = "No PostScript printer driver was found, so the printer can't be added. "
                    + "Printing won't work until a PostScript printer driver is installed.\n\n"
                    + "Use the Add Printer wizard to install one.",
                Location = new Point(12, 12),
                Size = new Size(360, 80)
            };

            var wizard_button = new Button
            {
                Text = "Add Printer Wizard...",
                Location = new Point(12, 100),
                Size = new Size(160, 28)
            };
            // The handler does not close the form, so after the wizard it stays open until Close,
            // Escape or the window frame ends it.
            wizard_button.Click += (sender, e) => _program.add_printer_wizard();

            var close_button = new Button
            {
                Text = "Close",
                Location = new Point(272, 100),
                Size = new Size(100, 28)
            };
            close_button.Click += (sender, e) => Close();

            Text = "Printer Setup Warning";
            ClientSize = new Size(384, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            AcceptButton = wizard_button;
            CancelButton = close_button;
            Controls.Add(warning_label);
            Controls.Add(wizard_button);
            Controls.Add(close_button);
        }
    }
}
