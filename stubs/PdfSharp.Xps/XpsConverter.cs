// Stand-in for PdfSharp.Xps, an XPS-to-PDF converter that no package registry serves.
// It writes a PDF with one page for each page of the XPS document, in the page's size, and
// draws none of the page's content. BelmeVan's PrintHelper calls Convert only.
using System.IO;
using System.Windows.Xps.Packaging;
using System.Xml;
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
                foreach (IXpsFixedDocumentReader document in xps.FixedDocumentSequenceReader.FixedDocuments)
                {
                    foreach (IXpsFixedPageReader page in document.FixedPages)
                    {
                        var reader = page.XmlReader;
                        reader.MoveToContent();
                        // XPS measures in 1/96 inch, PDF in points (1/72 inch).
                        var pdfPage = pdf.AddPage();
                        pdfPage.Width = XUnit.FromPoint(XmlConvert.ToDouble(reader.GetAttribute("Width")) * 72 / 96);
                        pdfPage.Height = XUnit.FromPoint(XmlConvert.ToDouble(reader.GetAttribute("Height")) * 72 / 96);
                    }
                }

                pdf.Save(pdfFilename);
            }
        }
    }
}
