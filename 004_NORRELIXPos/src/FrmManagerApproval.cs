/*
 * Asks for a manager's sign-off on one till action. When the dialog opens it records a pending
 * request through RemoteManagerApprovalService, so a manager elsewhere can approve it, and polls
 * that request every two seconds. A manager standing at the till can instead type a PIN: the PIN
 * is hashed as the login hashes it and must belong to an active user holding the manager role;
 * the request is then marked approved locally. The dialog closes with OK and Approved set only on
 * one of those two approvals. Closing it any other way cancels a request that is still pending.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal class FrmManagerApproval : Form
    {
        private readonly string _action;
        private readonly string _description;
        private readonly TextBox txtPin = new TextBox();
        private readonly Label lblRemote = new Label();
        private readonly Label lblStatus = new Label();
        private readonly Button btnApprove = new Button();
        private readonly Button btnCancel = new Button();
        private readonly Timer _pollTimer = new Timer();
        /// <summary>
        /// 0 while no remote request exists, either before the dialog is shown or because the
        /// request could not be recorded.
        /// </summary>
        private long _requestId;
        /// <summary>
        /// Set once the request has left 'pending', so closing the dialog does not cancel it.
        /// </summary>
        private bool _requestResolved;

        /// <summary>
        /// Approved has a private setter and is set to true only in Approve, which also sets
        /// DialogResult to OK before closing.
        /// </summary>
        public bool Approved { get; private set; }

        public FrmManagerApproval(string action, string description)
        {
            // A null action or description becomes empty, so the title still reads " requires
            // manager approval" and CreateRequest gets empty strings instead of null.
            _action = action ?? string.Empty;
            _description = description ?? string.Empty;

            Text = "Manager Approval";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(460, 300);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var title = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 4),
                Text = _action + " requires manager approval"
            };
            var descriptionLabel = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(0, 0, 0, 10),
                Text = _description
            };
            var pinLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
                Text = "Manager PIN"
            };

            txtPin.Dock = DockStyle.Fill;
            txtPin.Font = new Font("Segoe UI", 12F);
            txtPin.UseSystemPasswordChar = true;
            txtPin.Margin = new Padding(0, 0, 0, 8);

            lblRemote.Dock = DockStyle.Fill;
            lblRemote.AutoSize = true;
            lblRemote.MaximumSize = new Size(420, 0);
            lblRemote.ForeColor = Color.DimGray;
            lblRemote.Margin = new Padding(0, 0, 0, 4);

            lblStatus.Dock = DockStyle.Fill;
            lblStatus.AutoSize = true;
            lblStatus.MaximumSize = new Size(420, 0);
            lblStatus.Margin = new Padding(0, 0, 0, 4);

            btnApprove.Text = "Approve";
            btnApprove.Size = new Size(110, 38);
            btnApprove.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnApprove.Click += (s, e) => ApproveWithPin();
            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(110, 38);
            // When the dialog is shown modally, this closes it with Cancel without a click
            // handler; OnFormClosed then cancels a request that is still pending.
            btnCancel.DialogResult = DialogResult.Cancel;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 8, 0, 0)
            };
            // Right-to-left flow puts Cancel at the right edge and Approve to its left.
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnApprove);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(16)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Seven row styles for seven rows: rows 0 to 4 size to their content, row 5
            // (lblStatus) takes whatever height is left in the fixed 460x300 client area, and row
            // 6 sizes to the buttons, which keeps them at the bottom.
            for (int i = 0; i < 5; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(title, 0, 0);
            root.Controls.Add(descriptionLabel, 0, 1);
            root.Controls.Add(pinLabel, 0, 2);
            root.Controls.Add(txtPin, 0, 3);
            root.Controls.Add(lblRemote, 0, 4);
            root.Controls.Add(lblStatus, 0, 5);
            root.Controls.Add(buttons, 0, 6);
            Controls.Add(root);

            // Enter in the PIN box runs ApproveWithPin through btnApprove, and Esc acts as
            // btnCancel.
            AcceptButton = btnApprove;
            CancelButton = btnCancel;

            // A Windows Forms timer raises Tick on the UI thread, so PollRemoteRequest can update
            // the labels directly; with this interval it runs every two seconds.
            _pollTimer.Interval = 2000;
            _pollTimer.Tick += (s, e) => PollRemoteRequest();
            // The request is recorded on Shown rather than in the constructor, so a dialog that is
            // built but never shown leaves _requestId at 0 and has nothing to poll or cancel.
            Shown += (s, e) =>
            {
                txtPin.Focus();
                StartRemoteRequest();
            };
        }

        /// <summary>
        /// A failure to record the request leaves only the PIN path open.
        /// </summary>
        private void StartRemoteRequest()
        {
            try
            {
                RemoteManagerApprovalSnapshot snapshot = RemoteManagerApprovalService.CreateRequest(_action, _action, _description);
                if (snapshot == null)
                {
                    lblRemote.Text = "Remote approval is not available. Enter a manager PIN.";
                    return;
                }

                // A positive id enables polling, lets ApproveWithPin mark the request approved,
                // and lets OnFormClosed cancel it. The timer starts only after the id is stored,
                // so the first tick always has it.
                _requestId = snapshot.Id;
                lblRemote.Text = "Approval request #" + _requestId + " sent. A manager can approve it remotely, or enter a manager PIN here.";
                _pollTimer.Start();
            }
            catch (Exception ex)
            {
                // _requestId stays 0 here, so PollRemoteRequest returns at once and OnFormClosed
                // has nothing to cancel.
                lblRemote.Text = "Remote approval is not available (" + ex.Message + "). Enter a manager PIN.";
            }
        }

        /// <summary>
        /// An approval from elsewhere closes the dialog as approved; a rejection, cancellation or
        /// expiry stops the polling and leaves the PIN path open. A failed read is retried on the
        /// next tick.
        /// </summary>
        private void PollRemoteRequest()
        {
            // This guard also drops a tick that arrives after a PIN approval has already resolved
            // the request.
            if (_requestId <= 0 || _requestResolved)
                return;

            RemoteManagerApprovalSnapshot snapshot;
            try
            {
                snapshot = RemoteManagerApprovalService.GetRequest(_requestId);
            }
            catch
            {
                return;
            }

            if (snapshot == null)
                return;

            // The status is trimmed and lower-cased, so " Approved " and "APPROVED" both match
            // "approved".
            string status = (snapshot.Status ?? string.Empty).Trim().ToLowerInvariant();
            if (status == "pending")
                return;

            // This flag is set before Approve runs, so the Close inside Approve does not make
            // OnFormClosed cancel the request. After a rejection it also stops a later close from
            // cancelling a request that is no longer pending.
            _requestResolved = true;
            _pollTimer.Stop();
            if (status == "approved")
            {
                // The audit entry records the remote approver's name and is written before Approve
                // closes the form.
                AuditLogger.Log("manager_approval_remote", string.Format("action={0};request_id={1};manager={2}", _action, _requestId, snapshot.ResolvedByName));
                Approve();
                return;
            }

            // For example, status "expired" with no name and no note gives "Request #12 was
            // expired. Enter a manager PIN to approve here."
            lblRemote.Text = "Request #" + _requestId + " was " + status
                + (string.IsNullOrWhiteSpace(snapshot.ResolvedByName) ? string.Empty : " by " + snapshot.ResolvedByName)
                + (string.IsNullOrWhiteSpace(snapshot.ResolvedNote) ? "." : ": " + snapshot.ResolvedNote)
                + " Enter a manager PIN to approve here.";
            lblRemote.ForeColor = Color.Maroon;
        }

        private void ApproveWithPin()
        {
            // Surrounding spaces are ignored, so a PIN made only of spaces counts as empty.
            string pin = (txtPin.Text ?? string.Empty).Trim();
            if (pin.Length == 0)
            {
                ShowStatus("Enter a manager PIN.", Color.Maroon);
                txtPin.Focus();
                return;
            }

            try
            {
                long managerId = 0;
                string managerName = string.Empty;
                // The typed PIN is compared by its hash, never as plain text. If one user has
                // several roles, the role filter together with ORDER BY and LIMIT 1 still yields a
                // single row: the manager with the lowest id. If no row matches, managerId stays
                // 0.
                using (var conn = PosDatabase.OpenConnection())
                using (var cmd = new MySqlCommand(@"
SELECT u.id, u.display_name, u.username
FROM users u
JOIN user_roles ur ON ur.user_id = u.id
JOIN roles r ON r.id = ur.role_id
WHERE u.active = 1 AND u.pin_hash = @pin AND LOWER(TRIM(r.name)) = 'manager'
ORDER BY u.id
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@pin", Program.HashPin(pin));
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            managerId = reader.GetInt64(0);
                            var displayName = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            var username = reader.IsDBNull(2) ? "" : reader.GetString(2);
                            // The display name falls back to the username when it is null or
                            // blank; if both are null, the name is empty.
                            managerName = string.IsNullOrWhiteSpace(displayName) ? username : displayName;
                        }
                    }
                }

                // This check covers both the case where no row was found and a row whose id is 0.
                if (managerId <= 0)
                {
                    ShowStatus("That PIN does not belong to an active manager.", Color.Maroon);
                    // Clearing a wrong PIN makes the cashier type the whole PIN again.
                    txtPin.Clear();
                    txtPin.Focus();
                    return;
                }

                // The request is marked only if it exists and has not already been resolved, for
                // example by a remote rejection. If MarkApprovedLocally throws, the catch below
                // shows the error and leaves _requestResolved unset and the dialog unapproved.
                if (_requestId > 0 && !_requestResolved)
                {
                    RemoteManagerApprovalService.MarkApprovedLocally(_requestId, managerId, managerName, "Approved on " + AppSession.PosCode);
                    _requestResolved = true;
                }

                // Both approval paths end here.
                Approve();
            }
            catch (Exception ex)
            {
                // A database or service error is shown in the status label, and the dialog stays
                // open so the cashier can try again.
                ShowStatus("Approval failed. " + ex.Message, Color.Maroon);
            }
        }

        private void Approve()
        {
            // Stopping the timer first means no poll can run during the close. Close then triggers
            // OnFormClosed, which skips the cancellation because Approved is already true.
            _pollTimer.Stop();
            Approved = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowStatus(string text, Color color)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _pollTimer.Stop();
            // The request is cancelled only when the dialog closes unapproved, a request exists,
            // and this form has not seen it resolved. The flag is set first, and any service error
            // is swallowed, so closing the dialog cannot fail because of the service.
            if (!Approved && _requestId > 0 && !_requestResolved)
            {
                _requestResolved = true;
                try
                {
                    RemoteManagerApprovalService.CancelRequest(_requestId, "Cancelled on till");
                }
                catch
                {
                }
            }

            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is created directly rather than added to a components container, so it
                // has to be disposed here.
                _pollTimer.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
