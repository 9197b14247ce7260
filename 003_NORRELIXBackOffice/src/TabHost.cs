/*
 * Hosts the Back Office screens as pages of the main window's tab control. Init binds the tab
 * control once; Open shows a screen under a key, and a second Open with the same key only brings
 * the existing page to the front instead of building the screen again. The generic Open uses the
 * form type's full name as the key, the same key the sub-menus pass as typeof(X).FullName. A screen
 * leaves its tab through CloseFor, or by closing itself, which removes the page as well.
 */
using System;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal static class TabHost
    {
        private static TabControl _tabs;

        public static void Init(TabControl tabs)
        {
            _tabs = tabs;
        }

        public static void Open<T>(string title, Func<T> formFactory) where T : Form
        {
            Open(typeof(T).FullName, title, () => formFactory());
        }

        /// <summary>
        /// The factory runs only when no page holds the key yet.
        /// </summary>
        public static void Open(string key, string title, Func<Form> formFactory)
        {
            if (_tabs == null || _tabs.IsDisposed)
                throw new InvalidOperationException("TabHost.Init must be called before a screen is opened.");

            key = key ?? title ?? string.Empty;
            foreach (TabPage existing in _tabs.TabPages)
            {
                if (string.Equals(existing.Name, key, StringComparison.Ordinal))
                {
                    _tabs.SelectedTab = existing;
                    return;
                }
            }

            Form form = formFactory == null ? null : formFactory();
            if (form == null)
                return;

            var page = new TabPage(title ?? key) { Name = key, Tag = form };
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            form.FormClosed += (s, e) => RemovePage(page);
            form.Disposed += (s, e) => RemovePage(page);
            page.Controls.Add(form);

            _tabs.TabPages.Add(page);
            _tabs.SelectedTab = page;
            form.Show();
        }

        /// <summary>
        /// Closes the tab that holds the form; a form that is not in a tab is simply closed.
        /// </summary>
        public static void CloseFor(Form form)
        {
            if (form == null)
                return;

            TabPage page = FindPage(form);
            if (page == null)
            {
                form.Close();
                return;
            }

            form.Close();
            RemovePage(page);
            if (!form.IsDisposed)
                form.Dispose();
        }

        private static TabPage FindPage(Form form)
        {
            if (_tabs == null || _tabs.IsDisposed)
                return null;

            foreach (TabPage page in _tabs.TabPages)
            {
                if (ReferenceEquals(page.Tag, form))
                    return page;
            }

            return null;
        }

        private static void RemovePage(TabPage page)
        {
            if (_tabs == null || _tabs.IsDisposed || page.IsDisposed || !_tabs.TabPages.Contains(page))
                return;

            // The form is taken out first, so disposing the page never disposes a form that is
            // still running its own close.
            if (page.Tag is Form form && page.Controls.Contains(form))
                page.Controls.Remove(form);
            _tabs.TabPages.Remove(page);
            page.Tag = null;
            page.Dispose();
        }
    }
}
