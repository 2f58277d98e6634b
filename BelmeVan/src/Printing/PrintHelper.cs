using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using PdfSharp.Xps;
using BelmeVan.Forms;
using BelmeVan;
using System.Linq;
using System.Management;
using System.IO;
using System.IO.Packaging;

namespace BelmeVan.Printing {
    /// <summary>
    /// Static helpers for printer lookup, page fitting, XPS printing and preview, and PDF export.
    /// All state is held in static fields that every caller shares.
    /// </summary>
    public static class PrintHelper {

        /// <summary>
        /// Every queue query uses these types, so local queues and connected network printers are
        /// both listed.
        /// </summary>
        private static EnumeratedPrintQueueTypes[] _pqt = new EnumeratedPrintQueueTypes[] {
            EnumeratedPrintQueueTypes.Local, 
            EnumeratedPrintQueueTypes.Connections
        };
        /// <summary>
        /// Created on the first access to Server and reused after that.
        /// </summary>
        private static LocalPrintServer? _server = null;
        /// <summary>
        /// Gets the LocalPrintServer. If none is provides, a new LocalPrintServer will be created
        /// </summary>
        public static LocalPrintServer Server => _server ??= new LocalPrintServer();
        private static PrintQueue? _queue = null;

        /// <summary>
        /// Gets all Printers available
        /// </summary>
        /// <returns></returns>
        public static PrintQueueCollection GetPrintQueues() {
            // Each call queries the print server again. The collection is not cached.
            return Server.GetPrintQueues(_pqt); 
        }

        /// <summary>
        /// Gets all Printers available as a collection ordered by the Queue name
        /// </summary>
        /// <returns></returns>
        public static IOrderedEnumerable< PrintQueue> GetOrderedPrintQueues() {
            // Sorted by FullName so that lists of printers keep a stable order.
            return GetPrintQueues().OrderBy(q => q.FullName);
        }

        /// <summary>
        /// Gets a Printer by given Name or the first one if no Item has found.
        /// Returns null if no printer is available
        /// </summary>
        /// <param name="name">The name of the printer</param>
        /// <returns></returns>
        public static PrintQueue? GetQueueByName(string name) {
            return GetQueueByName(GetOrderedPrintQueues(), name);
        }

        /// <summary>
        /// Gets a Printer by given Name or the first one if no Item has found in the given IOrderedEnumerable
        /// Returns null if no printer is available
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static PrintQueue? GetQueueByName(IEnumerable queues, string name) {
            // The name is matched only when the collection is an IOrderedEnumerable<PrintQueue>
            // and the name is not empty. Any other collection goes straight to the fallback. name
            // must not be null, because Length is read.
            if (queues is IOrderedEnumerable<PrintQueue> && name.Length > 0) {
                // The match is exact and case-sensitive against FullName.
                var q = ((IOrderedEnumerable<PrintQueue>)queues)
                    .FirstOrDefault(q => q.FullName == name);
                if (q != null)
                    return q;
            }
            // The fallback ignores the given collection and takes the first queue from a fresh,
            // unsorted query. It returns null when the server reports no queues.
            return GetPrintQueues().ElementAtOrDefault(0);
        }

        /// <summary>
        /// Gets the Default printer name. The default printer will be the only one, not the system default one.
        /// Returns an empty string (""), if no default printer has found
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultPrinterName() {
            // The WQL filter limits the results to printers flagged Default, and the first match's
            // Name is returned.
            ManagementObjectSearcher printers = new ManagementObjectSearcher(
                new ObjectQuery("SELECT * FROM Win32_Printer WHERE Default = 1"));
            foreach (ManagementObject printer in printers.Get()) {
                var printerProperties = printer.Properties;
                if ((bool)printer["Default"]) {
                    return printer["Name"].ToString();
                }
            }
            // Returns an empty string, not null, when no printer is flagged Default.
            return "";
        }

        /// <summary>
        /// Sets a printer as Default. Does not set the system default printer
        /// </summary>
        /// <param name="printerName"></param>
        public static void SetDefaultPrinterName(string printerName) {
            // Queries all printers because the Name match is done on the client side. The
            // comparison is exact and case-sensitive.
            ManagementObjectSearcher printers = new ManagementObjectSearcher(
                new ObjectQuery("SELECT * FROM Win32_Printer"));
            foreach (ManagementObject printer in printers.Get()) {
                var printerProperties = printer.Properties;
                Console.WriteLine("p: " + printer["Name"].ToString());
                if (printer["Name"].ToString() == printerName) {
                    // Calls the Win32_Printer SetDefaultPrinter method on every printer whose Name
                    // matches.
                    printer.InvokeMethod("SetDefaultPrinter", new Object[] { });
                }
            }
        }
        
        /// <summary>
        /// Split a given flow document into pages for printing.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="border"></param>
        /// <param name="pageSize"></param>
        /// <param name="addTransforms"></param>
        /// <returns></returns>
        public static List<Visual> FitFlowDocumentToPage(FlowDocument doc, Thickness border, PageSize pageSize, bool addTransforms) {
            // This is the FlowDocument's own paginator, so setting PageSize also changes how the
            // document itself paginates.
            DocumentPaginator dp = (doc as IDocumentPaginatorSource).DocumentPaginator;
            var allVisuals = new List<Visual>();
            dp.PageSize = pageSize.PrintSize;
            // Forces full pagination so that PageCount is final before the loop reads it.
            dp.ComputePageCount();
            for (int i = 0; i < dp.PageCount; i++) {
                DocumentPage dpage = dp.GetPage(i);
                ContainerVisual vc = new ContainerVisual();
                // Each page visual is wrapped in its own container so that a transform can be set
                // without touching the paginator's visual.
                vc.Children.Add(dpage.Visual);
                if (addTransforms) {
                    var dpContentWidth = pageSize.PrintWidth - border.Left - border.Right;
                    var dpContentHeight = pageSize.PrintHeight - border.Top - border.Bottom;
                    var dpSize = dpage.ContentBox;
                    // Uniform scale taken from the tighter dimension. Example: content area
                    // 700x1000 and page box 800x1000 give min(0.875, 1.0) = 0.875.
                    var scale = Math.Min(dpContentWidth / dpSize.Width, dpContentHeight / dpSize.Height);
                    var transformGruppe = new TransformGroup();
                    // Only ever shrinks. A page that already fits keeps scale 1.
                    if (scale < 1)
                        transformGruppe.Children.Add(new ScaleTransform(scale, scale));

                    // Added after the scale, so the offset is not scaled. It is the border plus
                    // the origin of the imageable area, in page units.
                    transformGruppe.Children.Add(new TranslateTransform(border.Left + pageSize.PrintOrigin.X, border.Top + pageSize.PrintOrigin.Y));
                    vc.Transform = transformGruppe;
                }
                allVisuals.Add(vc);
            }
            return allVisuals;
        }
        /// <summary>
        /// Fits a given FrameworkElement on a paper. 
        /// **Deprecated** Use FitFrameworkElementToPage(element, size, centerToPage, borderThickness, scaleUp) instead to free the `scaleUp` parameter. The `landscape` parameter doesn't work well.
        /// </summary>
        /// <param name="fe"></param>
        /// <param name="size"></param>
        /// <param name="landscape"></param>
        public static void FitFrameworkElementToPage(FrameworkElement fe, PageSize size, bool landscape) {
            // The landscape argument is not forwarded. This overload always fits without rotation,
            // centering, border or upscaling.
            FitFrameworkElementToPage(fe, size, false, false, new Thickness(0), false);
        }

        /// <summary>
        /// Fit the give element to the page.
        /// </summary>
        /// <param name="fe"></param>
        /// <param name="size"></param>
        /// <param name="landscape">**Deprecated** Rotates the element by 90 deg. Causes some issues when used with `centerToPage`</param>
        /// <param name="centerToPage">If true, centers the element on the `size`</param>
        /// <param name="borderThickness"></param>
        /// <param name="scaleUp">If true, scales up the element to fit `size` - keeps ratio</param>
        public static void FitFrameworkElementToPage(this FrameworkElement fe, PageSize size, bool landscape, bool centerToPage, Thickness borderThickness, bool scaleUp) {
            // Rotation and scale go into LayoutTransform so that layout sees the transformed
            // bounds. The centering offset goes into RenderTransform, which is applied after
            // layout.
            var transformGruppe = new TransformGroup();

            if (landscape) {
                transformGruppe.Children.Add(new RotateTransform(90));
            } else if (fe.Parent == null && fe.Width / fe.Height > size.AspectRatio) {
                fe.Height = fe.Width / size.AspectRatio;
            }
            var dpContentWidth = size.PrintWidth - borderThickness.Left - borderThickness.Right;
            var dpContentHeight = size.PrintHeight - borderThickness.Top - borderThickness.Bottom;
            // After a 90 degree rotation the element's height lies along the page width, so the
            // dimensions are swapped. Example: content 700x1000 and element 1400x500 unrotated
            // give min(0.5, 2) = 0.5.
            var scale = landscape ? Math.Min(dpContentWidth / fe.Height, dpContentHeight / fe.Width) : Math.Min(dpContentWidth / fe.Width, dpContentHeight / fe.Height);
            // With scaleUp, a scale above 1 is also applied. Otherwise scaling happens only when
            // shrinking.
            if (scaleUp || scale < 1) {
                transformGruppe.Children.Add(new ScaleTransform(scale, scale));
                // Centering uses the scaled size: the border plus half the space left over.
                // Example: content width 700 and element width 1400 at 0.5 give an X offset of
                // border.Left + 0.
                if (centerToPage) {
                    fe.RenderTransform = (landscape) ?
                        new TranslateTransform(borderThickness.Left + (dpContentWidth - scale * fe.Height) / 2, borderThickness.Top + (dpContentHeight - scale * fe.Width) / 2) :
                        new TranslateTransform(borderThickness.Left + (dpContentWidth - scale * fe.Width) / 2, borderThickness.Top + (dpContentHeight - scale * fe.Height) / 2);
                }
            } else if (centerToPage) {
                // No scaling here, so the element is centered at its natural size.
                fe.RenderTransform = (landscape) ?
                    new TranslateTransform(borderThickness.Left + (dpContentWidth - fe.Height) / 2, borderThickness.Top + (dpContentHeight - fe.Width) / 2) :
                    new TranslateTransform(borderThickness.Left + (dpContentWidth - fe.Width) / 2, borderThickness.Top + (dpContentHeight - fe.Height) / 2);
            }

            // Replaces any earlier LayoutTransform. RenderTransform is replaced only when
            // centering.
            fe.LayoutTransform = transformGruppe;
            // The element is measured and arranged against the printable area so it has a final
            // layout when printed off-screen. UpdateLayout forces that pass to finish.
            fe.Measure(size.PrintSize);
            fe.Arrange(new Rect(size.PrintOrigin, size.PrintSize));
            fe.UpdateLayout();
        }

        /// <summary>
        /// Writes the XPS to the printer queue
        /// </summary>
        /// <param name="vc"></param>
        /// <param name="description"></param>
        /// <param name="target"></param>
        /// <param name="printTicket">Optional, null</param>
        /// <returns></returns>
        public static bool PrintVisualsAsXpsDocument(List<Visual> vc, string description, object target, PrintTicket? printTicket = null) {
            // With no visuals nothing is written or printed and true is returned. A target that is
            // neither a PrintDialog nor a string also returns true.
            var result = true;
            if (vc.Count > 0) {
                // This URI is registered in the process-wide PackageStore, and ShowPreviewXps uses
                // the same URI. AddPackage rejects a URI that is already registered, so calls must
                // not overlap.
                Uri packageUri = new Uri("pack://temp.xps");
                using (var XPSms = new MemoryStream()) {
                    // The XPS package exists only in memory. The stream is copied out later for
                    // PDF export.
                    Package package = Package.Open(XPSms, FileMode.Create, FileAccess.ReadWrite);
                    PackageStore.AddPackage(packageUri, package);
                    using (XpsDocument xpsd = new XpsDocument(package, System.IO.Packaging.CompressionOption.NotCompressed, packageUri.AbsoluteUri)) {
                        // Each visual becomes one fixed page. EndBatchWrite must follow the last
                        // Write so the document is complete before it is read back.
                        if (XpsDocument.CreateXpsDocumentWriter(xpsd).CreateVisualsCollator() is VisualsToXpsDocument xpsdCollator) {
                            // When a ticket is given, it is applied to every page.
                            if (printTicket != null) {
                                foreach (var visual in vc) {
                                    xpsdCollator.Write(visual, printTicket);
                                }
                            } else {
                                foreach (var visual in vc) {
                                    xpsdCollator.Write(visual);
                                }
                            }

                            xpsdCollator.EndBatchWrite();
                        }

                        //print for WPF
                        if (target is PrintDialog pdial && xpsd.GetFixedDocumentSequence() is FixedDocumentSequence fds) {
                            try {
                                fds.DocumentPaginator.PageSize = new Size(pdial.PrintableAreaWidth, pdial.PrintableAreaHeight);
                                fds.PrintTicket = (PrintTicket)pdial.PrintTicket;
                                pdial.PrintDocument(fds.DocumentPaginator, description);
                            } catch (System.Printing.PrintSystemException e) {
                                Console.WriteLine(e.InnerException);
                                result = false;
                            }
                        }
                    }
                    package.Close();

                    //save as PDF file
                    if (target is string path) {
                        // Runs after package.Close(), so the stream holds the complete package.
                        // Here result is replaced by the outcome of the export.
                        result = ExportPdf(XPSms, path);
                        if (!result)
                            MsgBox.ShowError($"PDF konnte nicht gespeichert werden.{Environment.NewLine}Bitte prüfen Sie ob im angegebenen Ordner geschrieben werden kann oder ob die Datei geöffnet ist:{Environment.NewLine}{path}", "Speichern nicht möglich");
                    }
                }
                // Unregistered so that later calls can register the same URI again.
                PackageStore.RemovePackage(packageUri);
            }
            return result;
        }

        /// <summary>
        /// Export the given Visuals as PDF file
        /// </summary>
        /// <param name="vc"></param>
        /// <param name="description"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool ExportAsPdf(List<Visual> vc, string description, string filePath) {
            // The target is a string, so only the PDF branch runs and nothing is printed.
            return PrintVisualsAsXpsDocument(vc, description, filePath);
        }

        public static void ConvertToPdf(string xpsFile) {
            XpsConverter.Convert(xpsFile);
        }

        /// <summary>
        /// Writes the stream to a hidden temporary XPS file in the target folder, converts it, and
        /// renames the resulting PDF to the target name. Returns false when the folder is missing
        /// or a file cannot be deleted or moved.
        /// </summary>
        private static bool ExportPdf(Stream ms, string filePath) {
            var basePath = Path.GetDirectoryName(filePath);
            // A path without a directory part, or a folder that does not exist, fails before
            // anything is written.
            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(basePath))
                return false;
            var result = true;
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            // The converter's output is expected under this same name with the .pdf extension, in
            // the same folder.
            var tempFilename = @"3cdf0205-e2b4-4819-bc19-19d18dd475e0";
            var xpsFilePath = Path.Combine(basePath, tempFilename + ".xps");
            var pdfFilePath = Path.Combine(basePath, tempFilename + ".pdf");
            try {
                // delete files if they exist
                if (File.Exists(xpsFilePath))
                    File.Delete(xpsFilePath);
                if (File.Exists(pdfFilePath))
                    File.Delete(pdfFilePath);
            } catch (Exception) {
                // A leftover file that cannot be deleted stops the export before any writing.
                return false;
            }
            try {
                using (var fileStream = new FileStream(xpsFilePath, FileMode.Create)) {
                    File.SetAttributes(xpsFilePath, FileAttributes.Hidden);
                    // Rewound because the stream was left at its end after the package was written.
                    ms.Position = 0;
                    ms.CopyTo(fileStream);
                    fileStream.Close();
                }
            } catch (Exception) {
                return false;
            }
            XpsConverter.Convert(xpsFilePath);
            if (File.Exists(pdfFilePath)) {
                // The target's own extension is replaced by .pdf, and an existing file with that
                // name is overwritten.
                string newPdfFilePath = Path.Combine(basePath, fileNameWithoutExtension + ".pdf");
                try {
                    if (File.Exists(newPdfFilePath))
                        File.Delete(newPdfFilePath);
                    File.Move(pdfFilePath, newPdfFilePath);
                } catch (Exception) {
                    result = false;
                }
            }
            // Removing the temporary XPS file is best-effort. A failure here does not change
            // result.
            if (File.Exists(xpsFilePath)) {
                try {
                    File.Delete(xpsFilePath);
                } catch (Exception) {
                }
            }
            return result;
        }


        /// <summary>
        /// **Deprecated** Use PrintVisualsAsXpsDocument instread. This method doe not respect all Properties of the PrintTicket
        /// </summary>
        /// <param name="pd"></param>
        /// <param name="uiElements"></param>
        /// <returns></returns>
        public static bool PrintVisualsAsXpsDocument2(PrintDialog pd, List<UIElement> uiElements) {
            // Writes straight to the dialog's queue. No dialog is shown.
            XpsDocumentWriter xpsdw = PrintQueue.CreateXpsDocumentWriter(pd.PrintQueue);
            // PageMediaSize Width and Height are nullable, and the cast throws if the ticket has
            // no media size.
            var pageWidth = (double)pd.PrintTicket.PageMediaSize.Width;
            var pageHeight = (double)pd.PrintTicket.PageMediaSize.Height;
            FixedDocument d = new FixedDocument {
                DocumentPaginator = { PageSize = new Size(pageWidth, pageHeight) }
            };
            foreach (var ui_element in uiElements) {
                var fp = new FixedPage { Width = pageWidth, Height = pageHeight };
                var pc = new PageContent();
                // A UIElement can have only one parent, so an element already in a tree cannot be
                // added here.
                fp.Children.Add(ui_element);
                pc.Child = fp;
                d.Pages.Add(pc);
            }
            xpsdw.Write(d);

            return true;
        }

        /// <summary>
        /// Shows the given FrameworkElements as print preview and sets the Page Size
        /// </summary>
        /// <param name="vc"></param>
        /// <param name="pageSize"></param>
        /// <param name="description"></param>
        /// <param name="showDialogHook"></param>
        /// <returns></returns>
        public static bool ShowPreviewXps(List<Visual> vc, System.Windows.Size pageSize, string? description, Action<FixedDocumentSequence>? showDialogHook) {
            // Builds nothing and returns false when there is no hook or no visuals.
            if (showDialogHook != null && vc.Any()) {
                Uri packageUri = new Uri("pack://temp.xps");
                using (var ms = new MemoryStream()) {
                    Package package = Package.Open(ms, FileMode.Create, FileAccess.ReadWrite);
                    PackageStore.AddPackage(packageUri, package);
                    using (XpsDocument doc = new XpsDocument(package, System.IO.Packaging.CompressionOption.NotCompressed, packageUri.AbsoluteUri)) {
                        if(XpsDocument.CreateXpsDocumentWriter(doc).CreateVisualsCollator() is VisualsToXpsDocument collator) {
                            vc.ForEach(collator.Write);
                            collator.EndBatchWrite();

                            doc.CoreDocumentProperties.Title = description;
                            doc.CoreDocumentProperties.Description = description;
                            doc.CoreDocumentProperties.Identifier = description;
                            doc.CoreDocumentProperties.Subject = description;
                            // Page sizes are set on the pages read back from the same package.
                            var sequence = doc.GetFixedDocumentSequence();
                            // PageContent holds a loaded page only weakly, so the resized pages are
                            // kept here until the hook has shown them.
                            var sizedPages = new List<FixedPage>();
                            if (sequence != null) {
                                foreach (var documentReference in sequence.References) {
                                    foreach (var page in documentReference.GetDocument(false).Pages.Select(p => p.GetPageRoot(false))) {
                                        page.Width = pageSize.Width;
                                        page.Height = pageSize.Height;
                                        sizedPages.Add(page);
                                    }
                                }
                            }
                            // The hook runs synchronously while the package is open. The document
                            // must be used, for example shown modally, before the hook returns,
                            // because the package is closed and unregistered afterwards.
                            showDialogHook(sequence!);
                            GC.KeepAlive(sizedPages);
                        } else {
                            return false;
                        }
                    }
                    package.Close();
                }
                PackageStore.RemovePackage(packageUri);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the LayoutTransform and RenderTransform of the given visuals.
        /// **Note** that this will remove all user-set transformations
        /// </summary>
        /// <param name="vc"></param>
        public static void RemovePrintTransformations(List<Visual> vc) {
            // Only FrameworkElements are reset, so the transforms set by FitFrameworkElementToPage
            // are undone. Other visuals are skipped.
            foreach (FrameworkElement el in vc.OfType<FrameworkElement>()) {
                el.RenderTransform = null;
                el.LayoutTransform = null;
            }
        }


        /// <summary>
        /// Opens the Printer Properties dialog (not Document Properties)
        /// </summary>
        /// <param name="printerSettings"></param>
        /// <param name="pHandle">A safe handle. Use PresentationSource.FromDependencyObject(some element within your window).CompositionTarget.Handle</param>
        public static void OpenPrinterPropertiesDialog(PrinterSettings printerSettings, IntPtr pHandle) {
            // GetHdevmode returns a global memory copy that the caller owns. It is released below
            // with GlobalFree.
            IntPtr hDevMode = printerSettings.GetHdevmode();
            IntPtr pDevMode = GlobalLock(hDevMode);
            int fMode = 0;
            // With fMode 0 and no output buffer, the call returns the size in bytes of this
            // driver's DEVMODE.
            var sizeNeeded = DocumentProperties(pHandle, IntPtr.Zero, printerSettings.PrinterName, pDevMode, pDevMode, fMode);
            // Sized from the driver's answer and freed only after both SetHdevmode calls have read
            // it.
            IntPtr devModeData = Marshal.AllocHGlobal(sizeNeeded);
            fMode = DM_OUT_BUFFER;
            // The second call fills devModeData from the current DEVMODE according to the
            // DM_OUT_BUFFER flags.
            DocumentProperties(pHandle, IntPtr.Zero, printerSettings.PrinterName, devModeData, pDevMode, fMode);
            GlobalUnlock(hDevMode);
            // Both the printer settings and the default page settings take the new DEVMODE.
            printerSettings.SetHdevmode(devModeData);
            printerSettings.DefaultPageSettings.SetHdevmode(devModeData);
            GlobalFree(hDevMode);
            Marshal.FreeHGlobal(devModeData);
        }

        private const int DM_OUT_BUFFER = 14;
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalFree(IntPtr hMem);
        /// <summary>
        /// Retrieves or modifies printer initialization information or the printer driver settings.
        /// </summary>
        /// <param name="hwnd">Handle to the caller's window.</param>
        /// <param name="hPrinter">Handle to the printer object for which to get driver settings.</param>
        /// <param name="pDeviceName">Points to a null-terminated string that specifies the name of the printer device.</param>
        /// <param name="pDevModeOutput">Points to a buffer to receive the initialized DEVMODE structure. 
        /// If this parameter is zero, the function returns the number of bytes required by the printer driver's DEVMODE structure.</param>
        /// <param name="pDevModeInput">Points to a DEVMODE structure.</param>
        /// <param name="fMode">Specifies a mode that the function will perform. If this parameter is zero, the function returns the corresponding value 
        /// for the fMode parameter in the Win32 ExtDeviceMode() function. If fMode is the number one (1) the function will attempt to open a printer configuration 
        /// property sheet that is identified by the hWnd parameter. Any other non-zero value for the fMode parameter is a combination of values.</param>
        /// <returns></returns>
        [DllImport(@"winspool.Drv", EntryPoint = @"DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int DocumentProperties(
            IntPtr hwnd,
            IntPtr hPrinter,
            [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName,
            IntPtr pDevModeOutput,
            IntPtr pDevModeInput,
            int fMode
        );
    }
}
