/*
 * Builds and shows a modal single-line text prompt. It returns the trimmed entry when OK is
 * pressed and an empty string otherwise, so callers cannot tell a cancelled prompt from an empty
 * entry.
 */
using System;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    internal static class PromptDialog
    {
        /// <summary>
        /// Same as the three-argument overload with an empty starting value.
        /// </summary>
        public static string Show(string text, string caption)
        {
            return Show(text, caption, string.Empty);
        }

        public static string Show(string text, string caption, string initialValue)
        {
            using (Form prompt = new Form())
            using (Label label = new Label())
            using (TextBox inputBox = new TextBox())
            using (Button okButton = new Button())
            using (Button cancelButton = new Button())
            {
                prompt.Text = caption;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                prompt.Width = 360;
                prompt.Height = 170;

                label.AutoSize = true;
                label.Text = text;
                label.Left = 12;
                label.Top = 15;

                inputBox.Left = 12;
                inputBox.Top = 45;
                inputBox.Width = 320;
                inputBox.Text = initialValue ?? string.Empty;

                okButton.Text = "OK";
                // Buttons are 75 wide with a 10 gap between them. 172+75+10 = 257 and 257+75 =
                // 332, so the Cancel button's right edge lines up with the text box's (12+320).
                okButton.Left = 172;
                okButton.Top = 80;
                okButton.Width = 75;
                okButton.DialogResult = DialogResult.OK;

                cancelButton.Text = "Cancel";
                cancelButton.Left = 257;
                cancelButton.Top = 80;
                cancelButton.Width = 75;
                cancelButton.DialogResult = DialogResult.Cancel;

                prompt.Controls.Add(label);
                prompt.Controls.Add(inputBox);
                prompt.Controls.Add(okButton);
                prompt.Controls.Add(cancelButton);
                // Enter presses OK and Escape presses Cancel, and each closes the dialog with its
                // DialogResult.
                prompt.AcceptButton = okButton;
                prompt.CancelButton = cancelButton;
                // Focus is set only once the form is visible, and the initial value is selected so
                // that typing replaces it.
                prompt.Shown += delegate
                {
                    inputBox.Focus();
                    inputBox.SelectAll();
                };

                return prompt.ShowDialog() == DialogResult.OK
                    ? inputBox.Text.Trim()
                    : string.Empty;
            }
        }
    }
}
