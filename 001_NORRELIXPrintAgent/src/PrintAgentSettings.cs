/*
 * Holds the server connection details, printer choices and polling options, stored as JSON in the
 * machine-wide application data folder. Load falls back to defaults when the file is missing or
 * unreadable, and Save writes the object back. The device token is kept encrypted with Windows
 * data protection for the current user. IsConfigured holds back polling until the URL, the
 * identifiers, a token that can be decrypted and at least one printer are all present.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace NORRELIX.PrintAgent
{
    internal sealed class PrintAgentSettings
    {
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinoRia", "PrintAgent", "settings.json");
        public string ApiUrl { get; set; } = "";
        public string StoreCode { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string EncryptedToken { get; set; } = "";
        /// <summary>
        /// Decryption is tied to the Windows user who saved the token, so under another account, or
        /// with broken Base64, the getter returns an empty string and IsConfigured turns false.
        /// </summary>
        [ScriptIgnore] public string DeviceToken { get { try { return string.IsNullOrWhiteSpace(EncryptedToken)?"":Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(EncryptedToken),null,DataProtectionScope.CurrentUser)); } catch { return ""; } } set { EncryptedToken = string.IsNullOrWhiteSpace(value)?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser)); } }
        public string PrinterName { get; set; } = "";
        public string KioskPrinterName { get; set; } = "";
        public string WebOrdersPrinterName { get; set; } = "";
        /// <summary>
        /// Kiosk jobs use the kiosk printer when one is set. Everything else, including kiosk jobs
        /// with no kiosk printer, goes to the web orders printer and then to PrinterName; for
        /// example, "KIOSK" with KioskPrinterName blank and WebOrdersPrinterName "P2" gives "P2".
        /// </summary>
        public string GetPrinterName(string destination){ return string.Equals(destination,"kiosk",StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(KioskPrinterName) ? KioskPrinterName : (string.IsNullOrWhiteSpace(WebOrdersPrinterName) ? (PrinterName ?? "") : WebOrdersPrinterName); }
        public int PaperWidthMm { get; set; } = 80;
        public int PollSeconds { get; set; } = 3;
        public bool AutoPrint { get; set; } = true;
        public bool StartWithWindows { get; set; } = false;
        public bool IsConfigured { get { return Uri.TryCreate(ApiUrl,UriKind.Absolute,out _) && !string.IsNullOrWhiteSpace(StoreCode) && !string.IsNullOrWhiteSpace(DeviceId) && !string.IsNullOrWhiteSpace(DeviceToken) && (!string.IsNullOrWhiteSpace(PrinterName) || !string.IsNullOrWhiteSpace(KioskPrinterName) || !string.IsNullOrWhiteSpace(WebOrdersPrinterName)); } }
        public static PrintAgentSettings Load(){ try{return !File.Exists(FilePath)?new PrintAgentSettings():new JavaScriptSerializer().Deserialize<PrintAgentSettings>(File.ReadAllText(FilePath))??new PrintAgentSettings();}catch{return new PrintAgentSettings();} }
        public void Save(){ Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath,new JavaScriptSerializer().Serialize(this)); }
    }
}
