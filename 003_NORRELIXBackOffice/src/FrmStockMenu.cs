/*
 * Builds an inventory-tools screen with a scrolling, wrapping panel of icon buttons above a footer
 * that holds a Back button. Each task goes through AddButtonIfAllowed, which checks the permission
 * and, only if it is granted, has MakeButton create a button whose click opens the task's form
 * through TabHost. LoadIcon reads a PNG from the icons folder beside the executable or uses a
 * system icon, and ScaleImage fits either one into 24x24. One shared resize action sets button
 * widths whenever the panel changes size, and again when the form is shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace NORRELIX.BackOffice
{
    internal class FrmStockMenu : Form
    {
        public FrmStockMenu()
        {
            

            Text = "Inventory Tools"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(620, 520);
            MinimumSize = new Size(440, 360);

            // Row 0 gives all remaining height to the button panel and row 1 fits the footer, so
            // Back stays visible while the panel scrolls.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = true,
                Margin = new Padding(0)
            };
            // The factory lambdas mean no form is built until its button is clicked. Each task's
            // type full name is passed as its key.
            AddButtonIfAllowed(panel, "Stock Adjustment", "stock.adjust", typeof(FrmStockAdjust).FullName, LoadIcon("stockadjust.png", SystemIcons.Warning.ToBitmap()), () => new FrmStockAdjust());
            AddButtonIfAllowed(panel, "Stock Transfer", "stock.transfer", typeof(FrmStockTransfer).FullName, LoadIcon("stocktransfer.png", SystemIcons.Shield.ToBitmap()), () => new FrmStockTransfer());
            AddButtonIfAllowed(panel, "Low Stock", "stock.low_stock", typeof(FrmLowStockReport).FullName, LoadIcon("stockreport.png", SystemIcons.Exclamation.ToBitmap()), () => new FrmLowStockReport());
            AddButtonIfAllowed(panel, "Product Movements", "stock.movements", typeof(FrmStockMovementsStore).FullName, LoadIcon("stockmovement.png", SystemIcons.Question.ToBitmap()), () => new FrmStockMovementsStore());
            AddButtonIfAllowed(panel, "Minimum Stock Levels", "stock.min_levels", typeof(FrmMinStockBulkEdit).FullName, LoadIcon("stockbulk.png", SystemIcons.Asterisk.ToBitmap()), () => new FrmMinStockBulkEdit());

            var btnBack = new Button
            {
                Text = "Back",
                Size = new Size(110, 38),
                Image = LoadIcon("back.png", SystemIcons.Hand.ToBitmap()),
                TextImageRelation = TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };
            btnBack.Click += (s, e) => TabHost.CloseFor(this);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(16, 10, 16, 10),
                Margin = new Padding(0)
            };
            footer.Controls.Add(btnBack);

            // Picks 1 to 3 columns from the usable width, which is the panel width minus padding
            // and a reserved scroll bar width. Example: a usable width of 571 gives 2 columns and
            // (571 - 2*6*2) / 2 = 273 pixels per button.
            Action resizeButtons = () =>
            {
                int availableWidth = panel.ClientSize.Width - panel.Padding.Left - panel.Padding.Right - SystemInformation.VerticalScrollBarWidth;
                if (availableWidth <= 0) return;
                const int margin = 6;
                int columns = availableWidth >= 720 ? 3 : (availableWidth >= 450 ? 2 : 1);
                int buttonWidth = Math.Max(150, (availableWidth - (columns * margin * 2)) / columns);
                foreach (Control child in panel.Controls)
                {
                    if (child is Button button)
                    {
                        // Replaces the 140x50 size and default margin from MakeButton, so buttons
                        // only get their final size after a resize pass.
                        button.Width = buttonWidth;
                        button.Height = 58;
                        button.Margin = new Padding(margin);
                    }
                }
            };
            panel.SizeChanged += (s, e) => resizeButtons();
            root.Controls.Add(panel, 0, 0);
            root.Controls.Add(footer, 0, 1);
            Controls.Add(root);
            // Runs once more when shown, so the widths match the panel's size after layout.
            Shown += (s, e) => resizeButtons();
        }

        
        private Button MakeButton(string text, string key, Image icon, Func<Form> formFactory)
        {
            var b = new Button { Text = text, Width = 140, Height = 50, Image = icon, TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = System.Drawing.ContentAlignment.MiddleLeft };
            // The key falls back to the caption when it is null. In this file every caller passes
            // a type's full name.
            b.Click += (s, e) => TabHost.Open(key ?? text, text, formFactory);
            return b;
        }

        private void AddButtonIfAllowed(Control parent, string text, string permissionKey, string key, Image icon, Func<Form> formFactory)
        {
            // Without the permission no button is created, so the task never appears.
            if (!BackOfficePermissions.HasPermission(permissionKey)) return;
            parent.Controls.Add(MakeButton(text, key, icon, formFactory));
        }

        /// <summary>
        /// Returns a 24x24 bitmap made from the named file if it exists and decodes. Otherwise it
        /// returns the scaled fallback. Any exception while reading or decoding is swallowed and
        /// also leads to the fallback.
        /// </summary>
        private Image LoadIcon(string fileName, Image fallback)
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons", fileName);
                if (File.Exists(path))
                {
                    // Decoding from an in-memory copy keeps the file itself from being held open
                    // by the image.
                    var bytes = File.ReadAllBytes(path);
                    using (var ms = new MemoryStream(bytes))
                    using (var img = Image.FromStream(ms))
                    {
                        // Scaling happens inside the using blocks because an image from
                        // Image.FromStream needs its stream to stay open. The returned bitmap is a
                        // separate copy.
                        return ScaleImage(img, 24, 24);
                    }
                }
            }
            catch
            {
                // ignore and fallback
            }
            return ScaleImage(fallback, 24, 24);
        }

        /// <summary>
        /// Fits the image inside the target box, keeps its aspect ratio, and centers it on a
        /// transparent bitmap. A null image returns null. Example: a 48x32 image gives scale
        /// min(0.5, 0.75) = 0.5 and is drawn at 24x16 at offset (0, 4).
        /// </summary>
        private Image ScaleImage(Image image, int targetWidth, int targetHeight)
        {
            if (image == null) return null;

            double scale = Math.Min((double)targetWidth / image.Width, (double)targetHeight / image.Height);
            int scaledWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
            int scaledHeight = Math.Max(1, (int)Math.Round(image.Height * scale));

            var bitmap = new Bitmap(targetWidth, targetHeight);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                int x = (targetWidth - scaledWidth) / 2;
                int y = (targetHeight - scaledHeight) / 2;
                g.DrawImage(image, x, y, scaledWidth, scaledHeight);
            }
            return bitmap;
        }
    }
}
