/*
 * Shows a modal stock warning to the cashier in one of two variants chosen by a single flag. The
 * blocking variant is red and says the item cannot be added; the other is amber and warns of low
 * stock. Callers go through the static ShowAlert, which builds the form, shows it over the owner
 * and disposes it; the constructor is private, so that is the only way to create one. The layout
 * is a one-column table holding a header band, a scrollable read-only message and a footer with a
 * single OK button, and the caller gets nothing back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    internal sealed class StockAlertDialog : Form
    {
        /// <summary>
        /// isBlocking changes only the titles, header wording, colours and default message; the
        /// dialog itself takes no action on the item.
        /// </summary>
        private StockAlertDialog(string message, bool isBlocking)
        {
            Text = isBlocking ? "Stock Unavailable" : "Low Stock Warning";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(640, 340);
            MinimumSize = new Size(560, 300);
            Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.White;
            Icon = SystemIcons.Warning;

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.White
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Header and footer rows have fixed heights, so the message row gets the rest of the
            // 340 client height: 340 - 74 - 78 = 186 before DPI scaling.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));

            Label header = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(24, 0, 24, 0),
                Text = isBlocking ? "ITEM CANNOT BE ADDED" : "LOW STOCK",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 17F, FontStyle.Bold, GraphicsUnit.Point),
                BackColor = isBlocking ? Color.FromArgb(255, 225, 225) : Color.FromArgb(255, 243, 205),
                ForeColor = isBlocking ? Color.FromArgb(145, 24, 24) : Color.FromArgb(112, 72, 0)
            };

            // A read-only multiline TextBox is used instead of a Label so long messages wrap and
            // can scroll vertically; TabStop false keeps it out of the tab order.
            TextBox body = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(24, 18, 24, 12),
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(25, 31, 36),
                Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Point),
                Text = string.IsNullOrWhiteSpace(message)
                    ? (isBlocking ? "There is not enough stock for this item." : "This item is running low.")
                    : message.Trim(),
                TabStop = false
            };

            Panel footer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(24, 12, 24, 14),
                BackColor = Color.FromArgb(244, 246, 248)
            };

            Button okButton = new Button
            {
                Dock = DockStyle.Right,
                Width = 150,
                Text = "OK",
                Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point),
                DialogResult = DialogResult.OK,
                UseVisualStyleBackColor = true
            };

            footer.Controls.Add(okButton);
            root.Controls.Add(header, 0, 0);
            root.Controls.Add(body, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            // The same button is both accept and cancel button, so Enter and Escape both press OK.
            AcceptButton = okButton;
            CancelButton = okButton;
        }

        public static void ShowAlert(IWin32Window owner, string message, bool isBlocking)
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // releases it and its controls once the dialog returns.
            using (StockAlertDialog dialog = new StockAlertDialog(message, isBlocking))
            {
                dialog.ShowDialog(owner);
            }
        }
    }
}
