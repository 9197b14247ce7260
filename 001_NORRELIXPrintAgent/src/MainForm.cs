/*
 * Runs as a tray application in which a one-second timer drives the poll, print and acknowledge
 * cycle. Each tick calls PollAsync, which returns at once unless setup is complete, printing is
 * on, no poll is running and the next scheduled time has passed. Every outcome, including
 * failures, goes into a short recent-jobs list that the tray menu shows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace NORRELIX.PrintAgent
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Set while a poll is in flight, because the timer keeps ticking during the awaits and the
        /// async handler would otherwise start overlapping polls.
        /// </summary>
        private bool _polling;
        private PrintAgentSettings _settings=PrintAgentSettings.Load();
        private readonly PrintAgentApiClient _api=new PrintAgentApiClient();
        private readonly Timer _timer=new Timer{Interval=1000};
        private readonly Label _state=new Label{Dock=DockStyle.Top,Height=70,TextAlign=ContentAlignment.MiddleCenter};
        private readonly List<string> _recent=new List<string>();
        private DateTime _nextPoll=DateTime.MinValue;
        private readonly NotifyIcon _tray=new NotifyIcon();

        public MainForm()
        {
            Text="PrinoRia Print Agent"; Width=410; Height=170; StartPosition=FormStartPosition.CenterScreen; Controls.Add(_state);
            var menu=new ContextMenuStrip();
            menu.Items.Add("Open",null,(s,e)=>ShowAgent());
            // Flips AutoPrint either way and saves it, so the same item also resumes printing.
            menu.Items.Add("Pause Printing",null,(s,e)=>{_settings.AutoPrint=!_settings.AutoPrint;_settings.Save();RefreshState();});
            menu.Items.Add("Test Printer",null,(s,e)=>TestPrint());
            menu.Items.Add("Settings",null,(s,e)=>EditSettings());
            menu.Items.Add("Recent Jobs",null,(s,e)=>MessageBox.Show(this,_recent.Count==0?"No print jobs yet.":string.Join(Environment.NewLine,_recent),"Recent Jobs"));
            menu.Items.Add("Exit",null,(s,e)=>{_tray.Visible=false;Application.Exit();});
            _tray.Icon=SystemIcons.Application; _tray.Text="PrinoRia Print Agent"; _tray.ContextMenuStrip=menu; _tray.DoubleClick+=(s,e)=>ShowAgent(); _tray.Visible=true;
            // When the user closes the window it only hides, which keeps the timer and tray icon
            // running; Exit on the tray menu is the way to quit.
            FormClosing+=(s,e)=>{if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};
            _timer.Tick+=async(s,e)=>await PollAsync(); _timer.Start(); RefreshState();
        }
        private void ShowAgent(){Show();WindowState=FormWindowState.Normal;Activate();}
        private void RefreshState()
        {
            _state.Text=!_settings.IsConfigured?"Setup required. Open Settings to configure the printers.":(!_settings.AutoPrint?"Printing paused.":"Ready: "+_settings.DeviceId+Environment.NewLine+"Kiosk: "+_settings.GetPrinterName("kiosk")+" | Web Orders: "+_settings.GetPrinterName("packing"));
        }
        /// <summary>
        /// SettingsForm edits and saves the same object, so on OK the settings are reread from the
        /// file it just wrote.
        /// </summary>
        private void EditSettings(){using SettingsForm form=new SettingsForm(_settings);if(form.ShowDialog(this)==DialogResult.OK){_settings=PrintAgentSettings.Load();RefreshState();}}
        private void TestPrint(){try{PrintAgentPrinter.PrintTest(_settings);AddRecent("Test print sent.");}catch(Exception ex){MessageBox.Show(this,ex.Message,"Print Agent");}}
        private async Task PollAsync()
        {
            if(_polling||!_settings.IsConfigured||!_settings.AutoPrint||DateTime.UtcNow<_nextPoll)return;_polling=true;
            // The job is acknowledged only after Print returns. If printing or a request throws,
            // the error goes into the recent list, and the finally block always schedules the next
            // poll at least 2 seconds ahead; for example, PollSeconds 3 waits 3 seconds after this
            // poll ends.
            try{var job=await _api.PollAsync(_settings);if(job!=null){PrintAgentPrinter.Print(_settings,job);await _api.AcknowledgeAsync(_settings,"printed",job.job_id,null);AddRecent("Printed "+job.formatted_order_number+" (job "+job.job_id+")");}}
            catch(Exception ex){AddRecent("Error: "+ex.Message);}finally{_nextPoll=DateTime.UtcNow.AddSeconds(Math.Max(2,_settings.PollSeconds));_polling=false;}
        }
        /// <summary>
        /// Keeps the newest entry first and drops the oldest once the list passes 20 entries.
        /// </summary>
        private void AddRecent(string text){_recent.Insert(0,DateTime.Now.ToString("HH:mm:ss")+" "+text);if(_recent.Count>20)_recent.RemoveAt(_recent.Count-1);}
    }
}
