/*
 * A dialog that edits a PrintAgentSettings in place. The constructor lays out labelled inputs in a
 * two-column grid, fills both printer lists with the installed Windows printers and copies in the
 * current values, adjusting any that the controls cannot show. Save runs from the Save button and
 * checks only the URL. It then writes every field back to the shared object and to disk, and adds
 * or removes the current user's Windows Run entry.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using Microsoft.Win32;
namespace NORRELIX.PrintAgent
{
    internal sealed class SettingsForm : Form
    {
        private readonly PrintAgentSettings _settings;
        private readonly TextBox _url=new TextBox(),_store=new TextBox(),_deviceId=new TextBox(),_deviceName=new TextBox(),_token=new TextBox{UseSystemPasswordChar=true};
        private readonly ComboBox _kioskPrinter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        private readonly ComboBox _webOrdersPrinter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        private readonly ComboBox _width=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        /// <summary>
        /// The 2–300 range matches the clamp used when loading and keeps the interval at or above
        /// the two-second floor that MainForm enforces.
        /// </summary>
        private readonly NumericUpDown _poll=new NumericUpDown{Minimum=2,Maximum=300}; private readonly CheckBox _auto=new CheckBox{Text="Print automatically",AutoSize=true},_startup=new CheckBox{Text="Start with Windows",AutoSize=true};
        public SettingsForm(PrintAgentSettings settings){_settings=settings;Text="PrinoRia Print Agent Settings";StartPosition=FormStartPosition.CenterScreen;Width=620;Height=485;MinimizeBox=false;MaximizeBox=false;
            var grid=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),ColumnCount=2,RowCount=11,AutoScroll=true};grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,175));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            Add(grid,"Server API URL",_url,0);Add(grid,"Store code",_store,1);Add(grid,"Device ID",_deviceId,2);Add(grid,"Device name",_deviceName,3);Add(grid,"Device token",_token,4);Add(grid,"Kiosk printer",_kioskPrinter,5);Add(grid,"Web Orders / Packing printer",_webOrdersPrinter,6);Add(grid,"Paper width",_width,7);Add(grid,"Poll interval (seconds)",_poll,8);grid.Controls.Add(_auto,1,9);grid.Controls.Add(_startup,1,10);
            // Save sets the OK result, which closes the dialog, only once the URL is accepted, so a
            // refusal keeps the dialog open with what was typed. Enter and Esc trigger Save and Cancel.
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(10)};var save=new Button{Text="Save",Width=100};save.Click+=(s,e)=>Save();var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,Width=100};buttons.Controls.Add(save);buttons.Controls.Add(cancel);Controls.Add(grid);Controls.Add(buttons);AcceptButton=save;CancelButton=cancel;
            // Each printer list preselects its own saved name and falls back to the older single
            // PrinterName. Any paper width other than 58 shows as 80 mm. The poll value is clamped
            // because NumericUpDown rejects values outside its range.
            foreach(string printer in PrinterSettings.InstalledPrinters){ _kioskPrinter.Items.Add(printer); _webOrdersPrinter.Items.Add(printer); }_width.Items.Add("80 mm");_width.Items.Add("58 mm");_url.Text=settings.ApiUrl;_store.Text=settings.StoreCode;_deviceId.Text=settings.DeviceId;_deviceName.Text=settings.DeviceName;_token.Text=settings.DeviceToken;SelectPrinter(_kioskPrinter,string.IsNullOrWhiteSpace(settings.KioskPrinterName)?settings.PrinterName:settings.KioskPrinterName);SelectPrinter(_webOrdersPrinter,string.IsNullOrWhiteSpace(settings.WebOrdersPrinterName)?settings.PrinterName:settings.WebOrdersPrinterName);_width.SelectedItem=settings.PaperWidthMm==58?"58 mm":"80 mm";_poll.Value=Math.Max(2,Math.Min(300,settings.PollSeconds));_auto.Checked=settings.AutoPrint;_startup.Checked=settings.StartWithWindows;
        }
        private static void Add(TableLayoutPanel grid,string label,Control control,int row){control.Dock=DockStyle.Fill;grid.Controls.Add(new Label{Text=label,AutoSize=true,Anchor=AnchorStyles.Left},0,row);grid.Controls.Add(control,1,row);}
        /// <summary>
        /// When the saved name is blank or no longer installed, the first installed printer is
        /// chosen, so saving while any printer is installed always stores a name.
        /// </summary>
        private static void SelectPrinter(ComboBox combo,string printerName){if(!string.IsNullOrWhiteSpace(printerName)&&combo.Items.Contains(printerName))combo.SelectedItem=printerName;else if(combo.Items.Count>0)combo.SelectedIndex=0;}
        /// <summary>
        /// Only the URL is checked, so a blank store code, device ID or token is saved as it is and
        /// MainForm then shows that setup is required. PrinterName copies the web orders printer so
        /// GetPrinterName's last fallback matches it. The Run entry stores the quoted executable
        /// path so paths with spaces still start, and DeleteValue does not throw when the entry is
        /// already absent.
        /// </summary>
        private void Save(){if(!Uri.TryCreate(_url.Text.Trim(),UriKind.Absolute,out _)){MessageBox.Show(this,"Enter a valid Print Agent API URL.");return;}DialogResult=DialogResult.OK;_settings.ApiUrl=_url.Text.Trim();_settings.StoreCode=_store.Text.Trim();_settings.DeviceId=_deviceId.Text.Trim();_settings.DeviceName=_deviceName.Text.Trim();_settings.DeviceToken=_token.Text.Trim();_settings.KioskPrinterName=Convert.ToString(_kioskPrinter.SelectedItem)??"";_settings.WebOrdersPrinterName=Convert.ToString(_webOrdersPrinter.SelectedItem)??"";_settings.PrinterName=_settings.WebOrdersPrinterName;_settings.PaperWidthMm=Convert.ToString(_width.SelectedItem).StartsWith("58")?58:80;_settings.PollSeconds=decimal.ToInt32(_poll.Value);_settings.AutoPrint=_auto.Checked;_settings.StartWithWindows=_startup.Checked;_settings.Save();
            using RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true)!;if(_settings.StartWithWindows)key.SetValue("PrinoRia Print Agent","\""+Application.ExecutablePath+"\"");else key.DeleteValue("PrinoRia Print Agent",false);}
    }
}
