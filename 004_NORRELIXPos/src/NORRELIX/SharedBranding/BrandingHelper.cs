/*
 * Supplies fixed display strings and loads the logo image and window icon from a branding folder
 * beside the running executable. Both loaders return null for a missing file or any failure, so
 * callers must handle null and go on without the image or icon.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NORRELIX.SharedBranding
{
    internal static class BrandingHelper
    {
        private const string LogoRelativePath = @"branding\prinorialogo.png";
        private const string AppIconRelativePath = @"branding\prinoria_app.ico";

        public const string ProductName = "PrinoRia";
        public const string PoweredByText = "Powered by Caldavel";
        public const string BackOfficeName = "PrinoRia - Back Office";
        public const string ManagerDashboardName = "PrinoRia Manager Dashboard";

        public static Image LoadLogoOrNull()
        {
            try
            {
                var basePath = System.Windows.Forms.Application.StartupPath;
                var logoPath = Path.Combine(basePath, LogoRelativePath);
                if (!File.Exists(logoPath))
                    return null;

                // FileShare.ReadWrite lets the file open even while another process holds it for
                // writing. The image is copied into a new Bitmap because an image made by
                // Image.FromStream needs its stream kept open; the copy outlives the disposed
                // stream and belongs to the caller.
                using (var stream = new FileStream(logoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var source = Image.FromStream(stream))
                {
                    return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }

        public static Icon LoadAppIconOrNull()
        {
            try
            {
                var appIconPath = Path.Combine(
                    System.Windows.Forms.Application.StartupPath,
                    AppIconRelativePath);
                if (!File.Exists(appIconPath))
                    return null;

                using (var stream = new FileStream(appIconPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new Icon(stream);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
