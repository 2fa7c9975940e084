/*
 * Shows a small fixed-size dialog with a prompt, a text box and OK and Cancel buttons, and hands
 * the typed text back to the caller. The constructor is private, so the static ShowInput is the
 * only entry point. ShowInput creates the form, shows it modally and disposes of it once the
 * result has been read. Each button's DialogResult ends the dialog, and AcceptButton and
 * CancelButton map Enter and Escape onto the two buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HomeDMS
{
    /// <summary>
    /// Modal dialog that asks for one line of text.
    /// </summary>
    public class InputForm : Form
    {
        private System.Windows.Forms.Label promptLabel;
        private System.Windows.Forms.TextBox inputText;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;

        /// <summary>
        /// Returns the text entered, or null when the dialog is cancelled.
        /// </summary>
        public static string ShowInput(string prompt, string caption)
        {
            using (InputForm form = new InputForm(prompt, caption))
            {
                // The text is read inside the using block, before disposal. OK with an empty box
                // returns an empty string, not null, so callers can tell a blank answer from a
                // cancel.
                return form.ShowDialog() == DialogResult.OK ? form.inputText.Text : null;
            }
        }

        private InputForm(string prompt, string caption)
        {
            this.promptLabel = new System.Windows.Forms.Label();
            this.inputText = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();

            this.promptLabel.Location = new System.Drawing.Point(12, 9);
            this.promptLabel.Size = new System.Drawing.Size(260, 20);
            this.promptLabel.Text = prompt;
            this.inputText.Location = new System.Drawing.Point(12, 32);
            this.inputText.Size = new System.Drawing.Size(260, 20);
            this.okButton.Location = new System.Drawing.Point(116, 62);
            this.okButton.Text = "OK";
            // A button with a DialogResult closes the modal dialog with that result when clicked,
            // so no Click handler is needed.
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cancelButton.Location = new System.Drawing.Point(197, 62);
            this.cancelButton.Text = "Cancel";
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            // A client width of 284 leaves 12 pixels on each side of the 260-pixel prompt and text
            // box.
            this.ClientSize = new System.Drawing.Size(284, 97);
            this.Controls.AddRange(new Control[] { this.promptLabel, this.inputText, this.okButton, this.cancelButton });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = caption;
        }
    }
}
