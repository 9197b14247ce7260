/*
 * Shows the customer display as a form that fills the chosen screen's working area. The form is
 * created on first use and shown again if hidden. Every show call goes through EnsureForm, which
 * moves onto the owner form's UI thread when needed. With no screen, all show calls do nothing.
 */
using System;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    internal sealed class SecondScreenCustomerDisplayService : ICustomerDisplayService, IDisposable
    {
        private readonly Form _owner;
        private readonly Screen _screen;
        private FrmCustomerDisplay _displayForm;

        public SecondScreenCustomerDisplayService(Form owner, Screen screen)
        {
            _owner = owner;
            _screen = screen;
        }

        /// <summary>
        /// A null screen disables the service; every show call checks this first.
        /// </summary>
        public bool IsEnabled => _screen != null;

        public void Start()
        {
            if (!IsEnabled || _owner == null || _owner.IsDisposed)
                return;

            EnsureForm();
        }

        public void ShowState(CustomerDisplayState state)
        {
            if (!IsEnabled || state == null)
                return;

            EnsureForm();
            _displayForm?.Render(state);
        }

        public void ShowIdle(CustomerDisplayState state)
        {
            if (!IsEnabled || state == null)
                return;

            EnsureForm();
            _displayForm?.Render(state);
        }

        public void ShowMessage(string message)
        {
            if (!IsEnabled)
                return;

            EnsureForm();
            _displayForm?.ShowMessage(message);
        }

        public void Clear()
        {
            if (_displayForm == null || _displayForm.IsDisposed)
                return;

            // Clear never creates the form; it only redraws an existing one with the idle READY
            // state.
            _displayForm.Render(CustomerDisplayCoordinator.BuildIdleState("READY"));
        }

        public void Dispose()
        {
            if (_displayForm != null && !_displayForm.IsDisposed)
            {
                _displayForm.Close();
                _displayForm.Dispose();
            }
        }

        private void EnsureForm()
        {
            if (_owner == null || _owner.IsDisposed)
                return;

            // The form must be created on the owner's UI thread, so a call from another thread is
            // rerun there through Invoke, which waits for it to finish.
            if (_owner.InvokeRequired)
            {
                _owner.Invoke(new Action(EnsureForm));
                return;
            }

            // A live form is reused; a disposed one is replaced below.
            if (_displayForm != null && !_displayForm.IsDisposed)
            {
                if (!_displayForm.Visible)
                    _displayForm.Show();
                return;
            }

            _displayForm = new FrmCustomerDisplay();
            // Manual placement lets Bounds put the form on the target screen instead of a default
            // location.
            _displayForm.StartPosition = FormStartPosition.Manual;
            _displayForm.Bounds = _screen.WorkingArea;
            _displayForm.Show();
            _displayForm.BringToFront();
        }
    }
}
