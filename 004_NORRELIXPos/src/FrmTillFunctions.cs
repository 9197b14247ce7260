/*
 * Shows a modal menu of till functions as grouped buttons and reports which one the cashier
 * pressed. The constructor lays out a title, a grid of group boxes and a Close footer. CreateGroup
 * fills each group with a sub-grid of buttons whose Tag holds the action text. Every button shares
 * the SelectAction handler, which stores the tag in SelectedAction, sets the result to OK and
 * closes. Read SelectedAction only when ShowDialog returns OK, because Close or Escape returns
 * Cancel and leaves it null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    internal sealed class FrmTillFunctions : Form
    {
        /// <summary>
        /// Holds the exact caption of the chosen button, for example "Z Report", and stays null
        /// until a button is pressed.
        /// </summary>
        public string SelectedAction { get; private set; }

        public FrmTillFunctions()
        {
            Text = "Till Functions";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(820, 600);
            MinimumSize = new Size(700, 520);
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(238, 241, 244);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(16),
                Margin = new Padding(0),
                BackColor = Color.FromArgb(238, 241, 244)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The title and footer rows are fixed at 64 and 58; the section grid takes the
            // remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));

            Label title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Till Functions",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(24, 39, 52),
                Margin = new Padding(4, 0, 4, 8)
            };

            TableLayoutPanel sections = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            sections.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            sections.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // The three row shares add up to 100 percent, and the smallest share goes to the
            // bottom row, which holds only the operations group with its single row of two
            // buttons.
            sections.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
            sections.RowStyles.Add(new RowStyle(SizeType.Percent, 43F));
            sections.RowStyles.Add(new RowStyle(SizeType.Percent, 23F));

            // The second argument is the number of button columns inside the group, so with 1
            // these three actions stack as three rows.
            sections.Controls.Add(CreateGroup("Customer", 1,
                "Return",
                "Account",
                "Lay-By Payment"), 0, 0);
            sections.Controls.Add(CreateGroup("Cash", 1,
                "Expense",
                "Cash In/Out",
                "Open Drawer"), 1, 0);
            sections.Controls.Add(CreateGroup("Receipts", 1,
                "Receipt Copy",
                "Receipt Search",
                "Receipt On/Off"), 0, 1);
            sections.Controls.Add(CreateGroup("Reports", 2,
                "X Report",
                "Z Report",
                "Reports",
                "Journal"), 1, 1);
            // The operations group is kept in a variable so it can be spanned after it is added.
            GroupBox operations = CreateGroup("Operations and Administration", 2,
                "Packing Status",
                "Back Office");
            sections.Controls.Add(operations, 0, 2);
            // The span makes the group fill both columns of the bottom row; without it the group
            // would sit in the left half only.
            sections.SetColumnSpan(operations, 2);

            FlowLayoutPanel footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0, 10, 0, 0)
            };
            // Because the button has a Cancel DialogResult, pressing it closes the modal form
            // without a handler; setting it as CancelButton also maps Escape to it.
            Button closeButton = new Button
            {
                Text = "Close",
                Size = new Size(140, 42),
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                DialogResult = DialogResult.Cancel
            };
            footer.Controls.Add(closeButton);

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(sections, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            CancelButton = closeButton;
        }

        private GroupBox CreateGroup(string title, int columns, params string[] actions)
        {
            GroupBox group = new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                Padding = new Padding(10, 12, 10, 10),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(40, 55, 68),
                BackColor = Color.White
            };

            // The row count is the ceiling of actions divided by columns: 4 actions in 2 columns
            // give 2 rows, and 3 in 2 would also give 2, leaving one cell empty; columns must be
            // positive.
            int rows = (int)Math.Ceiling(actions.Length / (double)columns);
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = columns,
                RowCount = rows,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            for (int column = 0; column < columns; column++)
            {
                // Columns and rows get equal percentage shares, for example 50 each for two
                // columns.
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
            }
            for (int row = 0; row < rows; row++)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rows));
            }

            for (int i = 0; i < actions.Length; i++)
            {
                string action = actions[i];
                Button button = new Button
                {
                    Dock = DockStyle.Fill,
                    Text = action,
                    Tag = action,
                    Margin = new Padding(4),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(70, 80, 90),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                    UseVisualStyleBackColor = false
                };
                button.FlatAppearance.BorderSize = 0;
                button.Click += SelectAction;
                // Buttons fill the grid row by row at column i % columns and row i / columns, so
                // in Reports "Journal", at index 3, lands in column 1, row 1.
                panel.Controls.Add(button, i % columns, i / columns);
            }

            group.Controls.Add(panel);
            return group;
        }

        private void SelectAction(object sender, EventArgs e)
        {
            // A sender that is not a Button, or a blank tag, is ignored and the form stays open
            // with no selection.
            string action = Convert.ToString((sender as Button)?.Tag);
            if (string.IsNullOrWhiteSpace(action))
            {
                return;
            }

            SelectedAction = action;
            // OK tells the caller that SelectedAction now holds a choice.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
