/*
 * Checks that the settings dialog, when Save is pressed with a URL that is not valid, shows a
 * refusal box and stays open with the typed URL and store code intact. The dialog runs modally
 * while a 300 ms WinForms timer does the work around it: it closes the refusal box, records the
 * dialog's state on the next tick and then cancels the dialog so ShowDialog returns and the
 * asserts run.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NORRELIX.PrintAgent.Tests
{
    public class PrintAgentSettingsFormTests
    {
        [Fact]
        public void Save_WithAnInvalidUrl_KeepsTheDialogOpenWithWhatWasTyped()
        {
            using (var form = new SettingsForm(new PrintAgentSettings()))
            using (var timer = new Timer { Interval = 300 })
            {
                // Field reads the dialog's private text boxes by reflection, so the test depends
                // on the field names _url and _store.
                TextBox Field(string name) => (TextBox)typeof(SettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                bool refused = false;
                string openAfterRefusal = null;
                int ticks = 0;
                // Save is pressed once the dialog shows; the timer answers the refusal's message box
                // and then looks at the dialog.
                form.Shown += (s, e) => form.BeginInvoke((MethodInvoker)(() => { Field("_url").Text = "not a url"; Field("_store").Text = "S77"; ((Button)form.AcceptButton).PerformClick(); }));
                timer.Tick += (s, e) =>
                {
                    // Any open form other than the dialog is taken to be the refusal's message
                    // box.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    // Closing the box lets the Save handler return. The next tick finds no box and
                    // captures the state, and the tick after that ends the dialog. If no box ever
                    // appears, 41 empty ticks (about 12 s) cancel the dialog so the test fails
                    // instead of hanging.
                    if (box != null) { refused = true; box.Close(); }
                    else if (refused && openAfterRefusal == null) openAfterRefusal = form.Visible + " " + Field("_url").Text + " " + Field("_store").Text;
                    else if (refused || ++ticks > 40) { timer.Stop(); form.DialogResult = DialogResult.Cancel; }
                };
                timer.Start();
                form.ShowDialog();
                Assert.True(refused, "no refusal was shown");
                // The expected text is the three captured values joined by spaces: visibility,
                // then the URL, then the store code.
                Assert.Equal("True not a url S77", openAfterRefusal);
            }
        }
    }
}
