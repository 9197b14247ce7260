/*
 * Test helper for working a Back Office screen as a user does: its boxes, lists and buttons are the
 * form's private fields, read by name. Dialogs, from a WinForms timer (which ticks inside a modal
 * loop), answers the message boxes the screen shows (Mono's MessageBoxForm) and keeps their texts,
 * cancels file and print dialogs, and works the screen's own dialogs as the test tells it (When).
 * LoginAndShowMain starts behind the licence check as Program.cs does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace NORRELIX.BackOffice.Tests
{
    internal static class ScreenScript
    {
        public static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        public static void Set(object owner, string textBox, string text)
        {
            Field<Control>(owner, textBox).Text = text;
        }

        public static void Click(object owner, string button)
        {
            Field<Button>(owner, button).PerformClick();
            Application.DoEvents();
        }

        /// <summary>Clicks the button that shows the given text.</summary>
        public static void Press(Control owner, string text)
        {
            AllControls(owner).OfType<Button>().Single(b => b.Text == text).PerformClick();
            Application.DoEvents();
        }

        public static IEnumerable<Control> AllControls(Control owner)
        {
            foreach (Control child in owner.Controls)
            {
                yield return child;
                foreach (Control inner in AllControls(child))
                    yield return inner;
            }
        }

        /// <summary>
        /// Starts as Program.cs does once the licence check has passed: Admin/1234 logs in and the
        /// main window opens.
        /// </summary>
        public static FrmMain LoginAndShowMain()
        {
            using (var conn = DbHelper.Open())
            {
                DbHelper.GetOrCreateDefaultStoreId(conn);
                Assert.True(DbHelper.EnsureDefaultAdminUser(conn));
            }
            using (var login = new FrmLogin())
            {
                login.Show();
                Set(login, "txtUser", "Admin");
                Set(login, "txtPin", "1234");
                Field<Button>(login, "btnLogin").PerformClick();
                Assert.Equal(DialogResult.OK, login.DialogResult);
            }
            var main = new FrmMain();
            main.Show();
            Application.DoEvents();
            return main;
        }

        /// <summary>Runs the message loop until done gives true; false after the timeout.</summary>
        public static bool PumpUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Selects the list row whose first column is the given text.</summary>
        public static void Select(ListView list, string firstColumn)
        {
            list.SelectedItems.Clear();
            list.Items.Cast<ListViewItem>().Single(i => i.Text == firstColumn).Selected = true;
            Application.DoEvents();
        }

        internal sealed class Dialogs : IDisposable
        {
            private static readonly Type BoxType = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic);
            private static readonly FieldInfo BoxText = BoxType.GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            private readonly Timer _timer = new Timer { Interval = 20 };
            private readonly Func<string, DialogResult> _answer;
            private readonly Dictionary<Type, Action<Form>> _dialogs = new Dictionary<Type, Action<Form>>();
            private readonly HashSet<Form> _filled = new HashSet<Form>();
            private readonly List<Exception> _failures = new List<Exception>();

            public List<string> Texts { get; } = new List<string>();

            /// <summary>Each message box as its caption, ": " and its text.</summary>
            public List<string> Messages { get; } = new List<string>();

            /// <summary>Works each dialog of type T the screen opens from now on, once, with fill.</summary>
            public Dialogs When<T>(Action<T> fill) where T : Form
            {
                _filled.UnionWith(Application.OpenForms.OfType<T>());
                _dialogs[typeof(T)] = form => fill((T)form);
                return this;
            }

            /// <summary>Answers every box with OK, or with what answer gives for its text.</summary>
            public Dialogs(Func<string, DialogResult> answer = null)
            {
                _answer = answer ?? (text => DialogResult.OK);
                _timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        if (box.GetType() == BoxType)
                        {
                            string text = (string)BoxText.GetValue(box);
                            Texts.Add(text);
                            Messages.Add(box.Text + ": " + text);
                            box.DialogResult = _answer(text);
                        }
                        else if (_dialogs.TryGetValue(box.GetType(), out Action<Form> fill) && _filled.Add(box))
                        {
                            // Run from the message loop, not this tick, so that the timer still
                            // answers the message boxes the dialog shows. A failure closes the
                            // dialog; Dispose throws it again.
                            box.BeginInvoke(new Action(() =>
                            {
                                try { fill(box); }
                                catch (Exception ex) { _failures.Add(ex); box.DialogResult = DialogResult.Cancel; }
                            }));
                        }
                        else if (box.GetType().DeclaringType == typeof(CommonDialog))
                        {
                            // A file or print dialog: cancelled, kept as "dialog: " and its title.
                            Texts.Add("dialog: " + box.Text);
                            box.DialogResult = DialogResult.Cancel;
                        }
                    }
                };
                _timer.Start();
            }

            public void Dispose()
            {
                _timer.Dispose();
                if (_failures.Count > 0) ExceptionDispatchInfo.Capture(_failures[0]).Throw();
            }
        }
    }
}
