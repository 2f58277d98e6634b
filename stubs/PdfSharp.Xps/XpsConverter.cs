// Stand-in for PdfSharp.Xps, an XPS-to-PDF converter that no package registry serves.
// It writes a PDF with one page for each page of the XPS document, in the page's size, and
// draws the page's content on it as a 300 dpi image (no text or vector graphics). Before a page
// is drawn, the dispatcher runs what is queued, so that the page's visual brushes are laid out.
// BelmeVan's PrintHelper calls Convert only.
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        /// <summary>
        /// Converts the XPS file into a PDF file of the same name, in the same folder, with the
        /// extension .pdf.
        /// </summary>
        public static void Convert(string xpsFilename)
        {
            var pdfFilename = Path.ChangeExtension(xpsFilename, ".pdf");
            using (var xps = new XpsDocument(xpsFilename, FileAccess.Read))
            using (var pdf = new PdfDocument())
            {
                var paginator = xps.GetFixedDocumentSequence().DocumentPaginator;
                for (var i = 0; i < paginator.PageCount; i++)
                {
                    var page = paginator.GetPage(i);
                    // A VisualBrush lays out its visual in a callback queued on the dispatcher;
                    // an empty call at a lower priority lets that callback run first.
                    page.Visual.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                    // XPS measures in 1/96 inch, PDF in points (1/72 inch).
                    var bitmap = new RenderTargetBitmap((int)(page.Size.Width * 300 / 96), (int)(page.Size.Height * 300 / 96), 300, 300, PixelFormats.Pbgra32);
                    bitmap.Render(page.Visual);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));

                    var pdfPage = pdf.AddPage();
                    pdfPage.Width = XUnit.FromPoint(page.Size.Width * 72 / 96);
                    pdfPage.Height = XUnit.FromPoint(page.Size.Height * 72 / 96);
                    using (var png = new MemoryStream())
                    using (var gfx = XGraphics.FromPdfPage(pdfPage))
                    {
                        encoder.Save(png);
                        png.Position = 0;
                        gfx.DrawImage(XImage.FromStream(png), 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                    }
                }

                pdf.Save(pdfFilename);
            }
        }
    }
}
