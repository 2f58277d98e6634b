/*
 * Renders every floor of the current plan into a list of page visuals and passes them to the print
 * helper, either for a file or for a printer picked in a dialog. CreateVisuals first snapshots
 * each floor's grid and print-style flags into savedFloorStyles. It then switches the floors to
 * print styling, forces their layout and paints them through VisualBrush into page templates built
 * by CreatePage. Because the brushes paint the live floors, the flags stay switched until printing
 * returns, and only then do PrintVisuals and TestPrint call RestoreFloorStyles to put the snapshot
 * back. The main window's floor tab selection is changed while pages are composed and restored at
 * the end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using BelmeVan.Forms;
using BelmeVan.Printing;
using Misaro.Core;
using Misaro.Properties;
using System.Printing;

namespace Misaro.Printing
{
    public class PrintComposer
    {
        /// <summary>
        /// One (ShowGrid, PrintStyleEnabled) pair per floor, in the order
        /// PlanManager.Instance.Floors enumerates them; CreateVisuals fills it and
        /// RestoreFloorStyles consumes and empties it.
        /// </summary>
        private readonly List<Tuple<bool, bool>> savedFloorStyles = new List<Tuple<bool, bool>>();

        /// <summary>
        /// Pairs saved entries with floors by position, so it is only correct if the floors are
        /// enumerated in the same order as when CreateVisuals ran. Extra floors keep their print
        /// styling and extra entries are ignored. Clearing at the end makes a second call do
        /// nothing.
        /// </summary>
        private void RestoreFloorStyles()
        {
            int i = 0;
            foreach (var floor in PlanManager.Instance.Floors)
            {
                if (i >= savedFloorStyles.Count)
                    break;
                floor.ShowGrid = savedFloorStyles[i].Item1;
                floor.PrintStyleEnabled = savedFloorStyles[i].Item2;
                i++;
            }
            savedFloorStyles.Clear();
        }

        /// <summary>
        /// When splitting, each floor yields one cover page plus rows × cols tile pages; otherwise
        /// it yields one page. Pages are numbered continuously across floors, so rows 1 and cols 2
        /// give three pages per floor. The floors are left in print styling, and the caller must
        /// call RestoreFloorStyles after printing.
        /// </summary>
        public List<Visual> CreateVisuals()
        {
            // Page settings
            bool usePrintStyles = true;
            // At 96 units per inch this page is about 1122.4 × 793.6 units. With no print margin,
            // a 20-unit right container margin and the 90 + 5 unit info band, ContentRect becomes
            // (0, 95, 1102.432, 698.632).
            PrintPageProperties printProps = new PrintPageProperties()
            {
                PageSizeInch = new Size(11.692, 8.267),
                MainContentContainerMargin = new Thickness(0, 0, 20, 0),
                Overlap = 50
            };

            int rows = 1;
            int cols = 2;
            bool splitPages = (rows > 1) || (cols > 1);
            List<Visual> result = new List<Visual>();

            WindowMain window = WindowMain.Instance;
            // Captured before any floor is laid out, so the window can be measured again at its
            // own size at the end.
            Size ws = new Size(window.ActualWidth, window.ActualHeight);
            int floorIndex = 0;

            // Remembered so the user's tab is selected again after every floor has been selected
            // in turn below.
            int selectedFloorIndex = window.tabFloors.SelectedIndex;

            Rect contentRect = printProps.ContentRect;
            int pageCount = 0;

            // Snapshot taken before any floor is changed, in enumeration order, so
            // RestoreFloorStyles can pair entries back by index.
            savedFloorStyles.Clear();
            foreach (var floor in PlanManager.Instance.Floors)
                savedFloorStyles.Add(Tuple.Create(floor.ShowGrid, floor.PrintStyleEnabled));

            if (splitPages)
            {
                foreach (var floor in PlanManager.Instance.Floors)
                {
                    Size ds = new Size(floor.DrawingAreaWidth, floor.DrawingAreaHeight);

                    // A region with the content rectangle's aspect ratio and the floor's height,
                    // in floor units.
                    Size floorAreaAbstractPage = new Size(ds.Height / printProps.ContentRect.Height * printProps.ContentRect.Width, ds.Height);

                    // Ratio of floor height to content height; a 2000 × 1000 floor on
                    // 698.632-unit-high content gives about 1.431.
                    double factors = ds.Height / printProps.ContentRect.Height;

                    // The viewbox is enlarged by that factor while the viewport stays at floor
                    // size, which shrinks the drawing by the same factor. The floor's height then
                    // fits the content height exactly: the 2000 × 1000 floor is drawn at about
                    // 1397.3 × 698.6.
                    Rect floorRect = new Rect(0, 0, factors * ds.Width, factors * ds.Height);

                    // Clears the selection and, with print styles on, hides the grid so neither
                    // appears on paper; both flags were saved above.
                    floor.UnselectAllElements();
                    if (usePrintStyles)
                    {
                        floor.ShowGrid = false;
                        floor.PrintStyleEnabled = true;
                    }
                    // Selects this floor's tab, then runs measure, arrange and layout at the
                    // floor's drawing size so the brush captures the floor laid out at that size.
                    window.tabFloors.SelectedIndex = floorIndex++;
                    floor.Measure(ds);
                    floor.Arrange(new Rect(new Point(), ds));
                    floor.UpdateLayout();

                    // Cover page: the whole shrunken floor sits at the top left of the content
                    // area, and anything wider than the page's content rectangle is not drawn.
                    VisualBrush vbCover = new VisualBrush(floor)
                    {
                        ViewboxUnits = BrushMappingMode.Absolute,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewbox = floorRect,
                        Viewport = new Rect(0, 0, ds.Width, ds.Height)
                    };

                    // Pre-increment makes the first page number 1.
                    Visual spCover = CreatePage(vbCover, printProps, ++pageCount);

                    result.Add(spCover);

                    // Left offset that centres the shrunken floor across the combined width of all
                    // columns: with two 1102.432-wide columns and the 1397.3-wide floor, (2204.864
                    // − 1397.3) / 2 ≈ 403.8.
                    double offsetWidth = 0.5 * (cols * printProps.ContentRect.Width - ds.Width / factors);
                    int offsetHeight = 0;

                    for (int row = 0; row < rows; row++)
                    {
                        // Each column moves the viewport left by one content width. The column 0
                        // page draws the floor from x ≈ 403.8, and the column 1 page starts it at
                        // ≈ −698.6, continuing where the first page ended.
                        for (int column = 0; column < cols; column++)
                        {
                            VisualBrush vb = new VisualBrush(floor)
                            {
                                ViewboxUnits = BrushMappingMode.Absolute,
                                ViewportUnits = BrushMappingMode.Absolute,
                                Viewbox = floorRect,
                                Viewport = new Rect(
                                    offsetWidth - column * printProps.ContentRect.Width,
                                    offsetHeight + row * floorAreaAbstractPage.Height,
                                    ds.Width,
                                    ds.Height)
                            };

                            Visual spFloor = CreatePage(vb, printProps, ++pageCount);

                            result.Add(spFloor);
                        }
                    }
                }
            }
            else
            {
                foreach (var floor in PlanManager.Instance.Floors)
                {
                    // Seitenverhältnis der Etage zur Ausgabeseite muss identisch sein
                    Size ds = new Size(floor.DrawingAreaWidth, floor.DrawingAreaHeight);
                    double scale = ds.Width / printProps.ContentRect.Width;

                    floor.UnselectAllElements();
                    if (usePrintStyles)
                    {
                        floor.ShowGrid = false;
                        floor.PrintStyleEnabled = true;
                    }
                    window.tabFloors.SelectedIndex = floorIndex++;
                    floor.Measure(ds);
                    floor.Arrange(new Rect(new Point(), ds));
                    floor.UpdateLayout();

                    // The viewbox width is scale × floor width, so the floor's width maps onto the
                    // content width. Starting the viewbox at x = −100 shifts the drawing right by
                    // 100 floor units before scaling.
                    VisualBrush vbFloor = new VisualBrush(floor)
                    {
                        ViewboxUnits = BrushMappingMode.Absolute,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewbox = new Rect(-100, 0, scale * ds.Width, scale * ds.Height),
                        Viewport = new Rect(0, 0, ds.Width, ds.Height)
                    };

                    result.Add(CreatePage(vbFloor, printProps, ++pageCount));

                }
            }

            // Returns the tab selection to what it was and re-measures the main window at its
            // captured size now that the floors have been laid out at drawing size.
            window.tabFloors.SelectedIndex = selectedFloorIndex;
            window.Measure(ws);

            return result;
        }

        /// <summary>
        /// Builds one full-size page whose content rectangle is painted by the brush and pushed
        /// below the info panel, by 95 units with the default panel values. Layout is run here so
        /// the page has its final size before printing. The page label is "Seite" followed by the
        /// number.
        /// </summary>
        Visual CreatePage(VisualBrush vb, PrintPageProperties props, int pageNumber)
        {
            Size pageSize = props.PageSize;

            StandardPrintPageTemplate spFloor = new StandardPrintPageTemplate()
            {
                Width = pageSize.Width,
                Height = pageSize.Height,
                ContentRectangle =
                {
                    Fill = vb,
                    Margin = new Thickness(0, props.InfoPanelHeight + props.InfoPanelContentSpacing, 0, 0)
                },
                MainContainer = { Margin = props.PrintMargin },
                MainContentContainer = { Margin = props.MainContentContainerMargin },
                InfoPanel = { Height = props.InfoPanelHeight },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                TbPageNumber = { Text = $"Seite {pageNumber}" }
            };

            spFloor.Measure(pageSize);
            spFloor.Arrange(new Rect(new Point(), pageSize));
            spFloor.UpdateLayout();

            return spFloor;
        }

        /// <summary>
        /// Sends the pages to the helper with a landscape A4 ticket and a file path in the
        /// application's base directory. Floor styles are restored only after the helper returns,
        /// because restoring earlier would change what the brushes paint.
        /// </summary>
        public void PrintVisuals()
        {
            PrintTicket pt = new PrintTicket()
            {
                PageOrientation = PageOrientation.Landscape,
                PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4)
            };

            PrintHelper.PrintVisualsAsXpsDocument(CreateVisuals(), "test", AppDomain.CurrentDomain.BaseDirectory + "\\Debug_Print_318c5e0c-ed70-4da9-b31c-9dc28129ddaa.pdf", pt);
            RestoreFloorStyles();
        }
        public void TestPrint()
        {
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no.
            PrintDialog pDialog = new PrintDialog();

            // Prompt the user to select a printer.
            if (pDialog.ShowDialog() == true)
            {
                // Looks the selected queue up again through its hosting print server by full name;
                // if the dialog's queue or its server is null, printer is null and nothing is
                // printed.
                var printer = pDialog.PrintQueue
                    ?.HostingPrintServer
                    ?.GetPrintQueue(pDialog.PrintQueue.FullName);

                if (printer != null)
                {
                    var pageSize = new PageSize(printer.GetPrintCapabilities(pDialog.PrintTicket), pDialog.PrintTicket);

                    // Each floor contributes at least one page, so the list is empty only when
                    // there are no floors; then no styles were changed, and the early return
                    // leaves nothing to restore. The warnings read that the plan has no printable
                    // content and that it could not be printed.
                    List<Visual> visualsToPrint = CreateVisuals();

                    if (visualsToPrint.Count < 1)
                    {
                        MsgBox.ShowWarning("Der Plan enthält keine druckbaren Inhalte.", Resources.Translation_Note);

                        return;
                    }
                    else if (!PrintHelper.PrintVisualsAsXpsDocument(visualsToPrint, PlanManager.Instance.ProjectName, pDialog, null))
                        MsgBox.ShowWarning("Plan konnte nicht gedruckt werden.", Resources.Translation_Warning);

                    // Runs whether or not printing succeeded, once the helper is done with the
                    // live brushes.
                    RestoreFloorStyles();
                }
            }
        }

        private void DebugWin_Loaded(object sender, RoutedEventArgs e)
        {
            PrintPageProperties props = new PrintPageProperties();
            props.PageSizeInch = new Size(11.692d, 8.267d);
            props.Overlap = 50;
        }
    }
}
