/*
 * Turns a PrintJob into a single printed slip through the Windows print system. Print picks the
 * printer from the job's destination, checks that it exists and hooks Render to the PrintPage
 * event. Render then draws the header, the items and the total from top to bottom with fixed
 * vertical steps. Render never sets HasMorePages, so the whole slip goes on one page. PrintTest
 * sends a job with no lines through the same path.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
namespace NORRELIX.PrintAgent
{
    internal static class PrintAgentPrinter
    {
        public static void Print(PrintAgentSettings settings,PrintJob job)
        {
            string printerName=settings.GetPrinterName(job==null?"":job.destination);
            using PrintDocument doc=new PrintDocument(); doc.PrinterSettings.PrinterName=printerName;
            // IsValid is false when no installed printer has this name, so the job throws here
            // before anything is sent to the printer.
            if(!doc.PrinterSettings.IsValid)throw new InvalidOperationException("The selected Windows printer for "+(job==null?"this job":job.destination)+" is not available: "+printerName);
            // Margins are in hundredths of an inch, so 16 is about 4 mm on each side and 8 is
            // about 2 mm at the top and bottom.
            doc.DefaultPageSettings.Margins=new Margins(16,16,8,8);
            // The slip is as wide as the paper width setting (58 mm is 228 hundredths of an inch).
            doc.DefaultPageSettings.PaperSize=new PaperSize("Slip",(int)Math.Round(settings.PaperWidthMm/0.254),doc.DefaultPageSettings.PaperSize.Height);
            doc.PrintPage+=(sender,e)=>Render(e,job);
            doc.Print();
        }
        /// <summary>
        /// "test" is not "kiosk", so the test slip goes to the web orders printer, or to
        /// PrinterName when that is blank, and prints no items and a zero total.
        /// </summary>
        public static void PrintTest(PrintAgentSettings settings){Print(settings,new PrintJob{formatted_order_number="TEST",store_name=settings.StoreCode,destination="test",created_at=DateTime.Now.ToString("yyyy-MM-dd HH:mm")});}
        private static void Render(PrintPageEventArgs e,PrintJob job)
        {
            var clip=e.Graphics!.VisibleClipBounds;RectangleF margin=e.MarginBounds;if(clip.IsEmpty){e.Graphics.PageUnit=GraphicsUnit.Point;e.Graphics.ScaleTransform(0.72f,0.72f);clip=new RectangleF(0,0,e.PageBounds.Width,e.PageBounds.Height);}
            // The drawable band is where the margin bounds and the printer's visible area overlap,
            // inset by 4 units; for example, a margin left of 16 with a clip left of 20 gives 24.
            // Mono's print graphics report an empty visible area and draw a unit as a point, so there
            // the page stands in for it and hundredths of an inch are scaled to points.
            var left=Math.Max(margin.Left,clip.Left)+4;
            var right=Math.Min(margin.Right,clip.Right)-4;
            if(right<=left)throw new InvalidOperationException("The selected printer reported an invalid printable area.");
            int x=(int)Math.Ceiling(left),y=(int)Math.Ceiling(Math.Max(margin.Top,clip.Top))+4;
            float width=right-x;
            using Font title=new Font("Arial",14,FontStyle.Bold),number=new Font("Arial",28,FontStyle.Bold),normal=new Font("Arial",10),bold=new Font("Arial",12,FontStyle.Bold);
            using StringFormat far=new StringFormat{Alignment=StringAlignment.Far,FormatFlags=StringFormatFlags.NoClip};
            e.Graphics.DrawString(string.Equals(job.destination,"packing",StringComparison.OrdinalIgnoreCase)?"PACKING ORDER":"ORDER",title,Brushes.Black,x,y);y+=30;
            e.Graphics.DrawString(job.formatted_order_number??"",number,Brushes.Black,x,y);y+=48;
            e.Graphics.DrawString(job.store_name??"",normal,Brushes.Black,x,y);y+=18;
            e.Graphics.DrawString("Created: "+job.created_at,normal,Brushes.Black,x,y);y+=22;
            // Each item takes 38 units of height: the description, then quantity and unit price on
            // one row with the line total right-aligned on the same row. Quantity shows up to four
            // decimals with no trailing zeros, so 2 prints "2" and 1.25 prints "1.25".
            if(job.lines!=null){foreach(var line in job.lines){e.Graphics.DrawString(line.description??"Item",normal,Brushes.Black,x,y);y+=18;e.Graphics.DrawString(string.Format("{0:0.####} x R {1:0.00}",line.quantity,line.unit_price),normal,Brushes.Black,x,y);e.Graphics.DrawString(string.Format("R {0:0.00}",line.line_total),normal,Brushes.Black,new RectangleF(x,y,width,18),far);y+=20;}y+=4;}
            e.Graphics.DrawString("ORDER TOTAL",bold,Brushes.Black,x,y);e.Graphics.DrawString(string.Format("R {0:0.00}",job.total),bold,Brushes.Black,new RectangleF(x,y,width,22),far);y+=28;
            e.Graphics.DrawString("Please keep this slip.",normal,Brushes.Black,x,y);
        }
    }
}
