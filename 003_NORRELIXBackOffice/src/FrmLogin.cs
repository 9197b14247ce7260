/*
 * Shows a modal sign-in dialog and, on success, stores the authenticated user in a process-wide
 * static session. Login validates the trimmed inputs, opens a connection, asks
 * DbHelper.TryAuthenticateUser to check the username and PIN, and then refuses any user whose
 * permission set is null or empty. Only after both checks pass does it call
 * BackOfficeSession.SetUser, set DialogResult to OK and close, so the caller can read the session
 * once ShowDialog returns OK. SetBusy locks every input and button while the check runs, and the
 * _busy flag blocks a second Login from starting during that time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NORRELIX.SharedBranding;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Back Office login: username + PIN, granted only when the user has Back Office permissions.
    /// </summary>
    internal class FrmLogin : Form
    {
        private readonly TextBox txtUser = new TextBox();
        private readonly TextBox txtPin = new TextBox();
        private readonly Button btnLogin = new Button();
        private readonly Button btnCancel = new Button();
        /// <summary>
        /// True while a login check is running; Login returns at once when it is set.
        /// </summary>
        private bool _busy;

        public FrmLogin()
        {
            Text = "PrinoRia - Back Office Login";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(500, 340);
            MinimumSize = new Size(460, 320);

            // If no icon can be loaded, the form keeps the default Windows Forms icon.
            var icon = BrandingHelper.LoadAppIconOrNull();
            if (icon != null) Icon = icon;

            BuildLayout();

            AcceptButton = btnLogin;
            CancelButton = btnCancel;

            // Focus is set in Shown rather than in the constructor because the controls cannot
            // take focus until the form is visible.
            Shown += (s, e) =>
            {
                txtUser.Focus();
                txtUser.SelectAll();
            };
        }

        private void BuildLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 1,
                RowCount = 5,
                BackColor = Color.White
            };

            // Row 3 is never filled and takes all the spare height, which pushes the button row to
            // the bottom edge of the dialog.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = BuildHeader();
            var userRow = BuildInputRow("Username", txtUser);
            var pinRow = BuildInputRow("PIN", txtPin);

            txtUser.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            txtUser.Dock = DockStyle.Fill;
            txtUser.Margin = new Padding(0);
            txtUser.MaxLength = 100;

            txtPin.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            txtPin.Dock = DockStyle.Fill;
            txtPin.Margin = new Padding(0);
            txtPin.UseSystemPasswordChar = true;
            txtPin.MaxLength = 100;
            // Enter in the PIN box starts the login directly, and AcceptButton also makes Enter
            // anywhere on the form click Login.
            txtPin.KeyDown += TxtPin_KeyDown;

            btnLogin.Text = "Login";
            btnLogin.Size = new Size(110, 38);
            btnLogin.Margin = new Padding(8, 0, 0, 0);
            btnLogin.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnLogin.Click += (s, e) => Login();

            btnCancel.Text = "Exit";
            btnCancel.Size = new Size(110, 38);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            // With RightToLeft flow, the first control added sits at the right edge, so Exit ends
            // up rightmost and Login appears to its left.
            var buttonsRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0)
            };
            buttonsRow.Controls.Add(btnCancel);
            buttonsRow.Controls.Add(btnLogin);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(userRow, 0, 1);
            root.Controls.Add(pinRow, 0, 2);
            root.Controls.Add(buttonsRow, 0, 4);

            Controls.Add(root);
        }

        /// <summary>
        /// Builds a two-column header with a fixed 64-pixel logo column and a stretching column
        /// that stacks three text labels.
        /// </summary>
        private Control BuildHeader()
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 24),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 64F),
                    new ColumnStyle(SizeType.Percent, 100F)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.AutoSize)
                }
            };

            var logo = new PictureBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 14, 0),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = BrandingHelper.LoadLogoOrNull(),
                TabStop = false
            };

            var textRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0)
            };

            textRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            textRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            textRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            textRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = "PrinoRia",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                AutoEllipsis = true
            };

            var subtitle = new Label
            {
                Text = "Back Office Login",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 0),
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                AutoEllipsis = true
            };

            var powered = new Label
            {
                Text = "Powered by Caldavel",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 0),
                Font = new Font("Segoe UI", 8.25F, FontStyle.Regular),
                ForeColor = Color.FromArgb(110, 118, 128),
                AutoEllipsis = true
            };

            textRow.Controls.Add(title, 0, 0);
            textRow.Controls.Add(subtitle, 0, 1);
            textRow.Controls.Add(powered, 0, 2);

            grid.Controls.Add(logo, 0, 0);
            grid.Controls.Add(textRow, 1, 0);

            return grid;
        }

        /// <summary>
        /// Wraps a caption and an input in a two-column row; the caption column is fixed at 100
        /// pixels and the input fills the rest.
        /// </summary>
        private static Control BuildInputRow(string labelText, Control input)
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 14),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 100F),
                    new ColumnStyle(SizeType.Percent, 100F)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.AutoSize)
                }
            };

            var label = new Label
            {
                Text = labelText,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 12, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            grid.Controls.Add(label, 0, 0);
            grid.Controls.Add(input, 1, 0);

            return grid;
        }

        private void TxtPin_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return is handled; suppressing the key press stops the TextBox from acting on
            // the key after Login has started.
            if (e.KeyCode != Keys.Return) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            Login();
        }

        private void Login()
        {
            if (_busy) return;

            // Both values are trimmed, so a PIN typed as " 1234 " is checked as "1234", and an
            // input made only of spaces counts as empty.
            var username = (txtUser.Text ?? string.Empty).Trim();
            var pin = (txtPin.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show("Enter a username.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtUser.Focus();
                txtUser.SelectAll();
                return;
            }

            if (string.IsNullOrWhiteSpace(pin))
            {
                MessageBox.Show("Enter a PIN.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtPin.Focus();
                txtPin.SelectAll();
                return;
            }

            // Every return inside the try still runs the finally block, so the form always leaves
            // the busy state.
            SetBusy(true);
            try
            {
                using (var c = DbHelper.Open())
                {
                    AuthUser au;
                    string msg;
                    if (!DbHelper.TryAuthenticateUser(c, username, pin, out au, out msg))
                    {
                        // The failure text comes from TryAuthenticateUser; a generic message is
                        // used only when it supplies none.
                        MessageBox.Show(msg ?? "Login failed.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtPin.Clear();
                        txtPin.Focus();
                        return;
                    }

                    // A correct username and PIN is not enough: a user with a null or empty
                    // permission set is refused and nothing is stored in the session.
                    if (au.Permissions == null || au.Permissions.Count == 0)
                    {
                        MessageBox.Show(
                            "This user has no Back Office permissions assigned.",
                            "Login",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        txtPin.Clear();
                        txtPin.Focus();
                        return;
                    }

                    // The session must be filled before DialogResult is set, because the caller
                    // reads BackOfficeSession after the dialog closes.
                    BackOfficeSession.SetUser(au);
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from opening the connection, is reported with its
                // message, and the PIN box is cleared for another attempt.
                MessageBox.Show("Login failed. " + ex.Message, "Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtPin.Clear();
                txtPin.Focus();
            }
            finally
            {
                // After a successful Close the form may already be disposed, so its controls are
                // only re-enabled while it still exists.
                if (!IsDisposed) SetBusy(false);
            }
        }

        /// <summary>
        /// The Exit button is disabled as well, so the dialog cannot be dismissed from it while a
        /// check is in progress.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            UseWaitCursor = busy;
            txtUser.Enabled = !busy;
            txtPin.Enabled = !busy;
            btnLogin.Enabled = !busy;
            btnCancel.Enabled = !busy;
        }
    }

    /// <summary>
    /// Static state shared by the whole process: it holds one signed-in user at a time and is
    /// replaced by SetUser and emptied by Clear.
    /// </summary>
    internal static class BackOfficeSession
    {
        public static long UserId { get; private set; }
        public static string Username { get; private set; }
        public static string DisplayName { get; private set; }
        public static string Roles { get; private set; }
        public static bool IsManager { get; private set; }
        /// <summary>
        /// The default and the cleared sets compare keys without regard to case, so "Debtors.View"
        /// and "debtors.view" match.
        /// </summary>
        public static HashSet<string> Permissions { get; private set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by RequestLogout and reset only by SetUser; Clear leaves it unchanged.
        /// </summary>
        public static bool LogoutRequested { get; private set; }

        public static void SetUser(AuthUser user)
        {
            // A null user is ignored, so whichever user was stored before stays in place.
            if (user == null) return;
            UserId = user.Id;
            Username = user.Username;
            DisplayName = user.DisplayName;
            Roles = user.Roles;
            IsManager = user.IsManager;
            // The user's own set is stored as given, so case handling follows that set's comparer;
            // an empty set stands in only when the user has none.
            Permissions = user.Permissions ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LogoutRequested = false;
        }

        public static bool HasPermission(string key)
        {
            // A null key is looked up as an empty string, so it matches only if an empty key was
            // granted.
            return Permissions != null && Permissions.Contains(key ?? string.Empty);
        }

        public static void RequestLogout()
        {
            LogoutRequested = true;
        }

        public static void Clear()
        {
            UserId = 0;
            Username = null;
            DisplayName = null;
            Roles = null;
            IsManager = false;
            Permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
