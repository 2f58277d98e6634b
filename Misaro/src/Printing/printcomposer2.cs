/*
 * Builds a print job covering every floor of the plan. For each floor it adds a cover page showing
 * the whole floor with the page outline and the split and overlap lines drawn over it, then rows ×
 * cols tile pages that each show an overlapping share of the floor; without splitting, a floor
 * gets a single scaled page. CreatePrintJob must run first, because it creates _printJob, which
 * CreateVisuals fills through AddPage and ConvertVisualsToPdf sends to the print helper. Every
 * page is a StandardPrintPageTemplate2 whose margins and sizes come from PrintPageProperties,
 * which converts inches to 96-per-inch units and derives the content rectangle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using BelmeVan.Printing;
using Misaro.Core;
using Misaro.Utils;
using Misaro.Properties;

namespace Misaro.Printing
{
    public class PrintComposer2
    {
        /// <summary>
        /// Created by CreatePrintJob and replaced on each call; CreateVisuals and
        /// ConvertVisualsToPdf read it directly, so they depend on CreatePrintJob having run.
        /// </summary>
        MisaroPrintJob _printJob;
        
        /// <summary>
        /// Added to each brush's viewbox height. salt starts at 0 for every floor and grows by this
        /// step after each tile, so no two tiles of one floor get identical viewboxes; the cover
        /// adds a single step of its own.
        /// </summary>
        private const double SALT_STEP = 0.00001d;

        // Methods
        void CreateVisuals()
        {
            // Pages are added to _printJob in order: per floor one cover, then the tiles row by
            // row. With the 2 × 2 split here that is 5 pages per floor, numbered continuously
            // across floors.
            WindowMain window = WindowMain.Instance;

            int rows = 2;
            int cols = 2;
            bool splitPages = (rows > 1) || (cols > 1);

            int pageCount = 0;
            PrintPageProperties printProps = _printJob.PrintProperties;
            Rect contentRect = printProps.ContentRect;
            // With CreatePrintJob's settings the content area is 1002.432 × 598.632 units, so
            // pageRatio ≈ 1.6745.
            Size ps = new Size(contentRect.Width, contentRect.Height);
            double pageRatio = ps.Width / ps.Height;
            int floorIndex = 0;

            foreach (var floor in PlanManager.Instance.Floors)
            {
                Size ds = new Size(floor.DrawingAreaWidth, floor.DrawingAreaHeight);
                double floorRatio = ds.Width / ds.Height;
                floor.UnselectAllElements();
                if (_printJob.UsePrintStyles)
                {
                    floor.ShowGrid = false;
                    floor.PrintStyleEnabled = true;
                }
                window.tabFloors.SelectedIndex = floorIndex++;
                // Lays the floor out at its drawing size before any brush below captures it.
                floor.Measure(ds);
                floor.Arrange(new Rect(new Point(), ds));
                floor.UpdateLayout();

                double salt = 0;
                // Combined content of all tile pages, 2004.864 × 1197.264 with the 2 × 2 split,
                // which has the same ratio as one page.
                Size content_of_pages_size = new Size(cols * contentRect.Width, rows * contentRect.Height);
                // Area around both the combined content and the floor, as returned by
                // GeometryHelper.SizeAround; it sizes the cover image and sets the centring
                // offsets below.
                Size areaAroundAllPages_size = GeometryHelper.SizeAround(content_of_pages_size, ds); // Muss proportional sein zum späteren Pageviewbox

                // Seitenverhältnis der zusammengesetzten Seiten
                double areaAroundAllPagesRatio = areaAroundAllPages_size.Width / areaAroundAllPages_size.Height;
                double areaContentAllPagesRatio = content_of_pages_size.Width / content_of_pages_size.Height;

                // Decides which dimension the floor fills. If the floor is wider than the
                // surrounding area, its width is fitted and it is centred vertically; otherwise
                // its height is fitted and it is centred horizontally.
                bool isWider = floorRatio > areaAroundAllPagesRatio;

                #region Seitenumrisse erzeugen falls prints gesplittet sind werden
                if (splitPages)
                {
                    // Ermittlung der Viewport-Höhe
                    double viewboxHeight;
                    double viewboxWidth;
                    double viewboxTop;
                    double viewboxLeft;
                    if (isWider)
                    {
                        // Breite normieren
                        double horizontalNormalization = ds.Width / contentRect.Width;
                        viewboxHeight = (floorRatio / pageRatio) * horizontalNormalization;
                        viewboxWidth = 1d * horizontalNormalization;
                        // Negative whenever isWider holds, since floorRatio then exceeds
                        // areaAroundAllPagesRatio; the viewbox starts above the floor and the
                        // drawing is pushed down.
                        viewboxTop = 0.5 * ((1d - (floorRatio / areaAroundAllPagesRatio)));
                        viewboxLeft = 0d;
                    }
                    else
                    {
                        double verticalVisualNormalization = ds.Height / contentRect.Height;
                        viewboxHeight = 1d * verticalVisualNormalization;
                        viewboxWidth = (pageRatio / floorRatio) * verticalVisualNormalization;
                        viewboxTop = 0d;
                        // Likewise negative when floorRatio is below areaAroundAllPagesRatio, so
                        // the viewbox starts left of the floor.
                        viewboxLeft = 0.5 * (1 - (areaAroundAllPagesRatio / floorRatio));
                    }

                    // The unit viewport makes the viewbox fill the whole rectangle it paints.
                    VisualBrush vbCover = new VisualBrush(floor)
                    {
                        ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                        ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                        Viewbox = new Rect(viewboxLeft, viewboxTop, viewboxWidth, viewboxHeight + SALT_STEP),
                        Viewport = new Rect(0d, 0d, 1d, 1d)
                    };
                    // The cover image is sized to the area around all pages rather than to a
                    // single page's content.
                    Border borderCover = new Border()
                    {
                        Width = areaAroundAllPages_size.Width,
                        Height = areaAroundAllPages_size.Height,
                        Child = new Rectangle()
                        {
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                            Fill = vbCover
                        }
                    };
                    // Components are added to the content grid in list order, so the outline and
                    // lines that follow are drawn over the floor image.
                    var cover = new List<FrameworkElement>() { borderCover };

                    // Linien wenn Prints gsplittet sind
                    double splitLinesHorizontalDist = contentRect.Width / cols;
                    double splitLinesVerticalDist = contentRect.Height / rows;

                    // Overlap is divided by the page count along each axis, so with Overlap 50
                    // each blue line lies 25 units either side of its split line.
                    double splitLineHorizontalOverlap = printProps.Overlap / cols;
                    double splitLineVerticalOverlap = printProps.Overlap / rows;

                    // Red outline of the content area.
                    cover.Add(new Rectangle()
                    {
                        Width = contentRect.Width,
                        Height = contentRect.Height,
                        Stroke = Brushes.OrangeRed,
                        StrokeThickness = 1,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top
                    });

                    // Overlaps
                    // Overlap-Linien vertikal
                    for (int line = 1; line < rows; line++)
                    {
                        // This loop draws lines of constant y: one red split line per inner row
                        // boundary, with a blue overlap line above and below it. The loop below
                        // draws the matching lines of constant x.
                        double y = line * splitLinesVerticalDist;

                        cover.Add(new Line()
                        {
                            X1 = 0,
                            Y1 = y,
                            X2 = contentRect.Width,
                            Y2 = y,
                            Stroke = Brushes.OrangeRed,
                            StrokeThickness = 1
                        });

                        // Vertikale Overlap-Linienpaare
                        cover.Add(new Line()
                        {
                            X1 = 0,
                            Y1 = y - splitLineVerticalOverlap,
                            X2 = contentRect.Width,
                            Y2 = y - splitLineVerticalOverlap,
                            Stroke = Brushes.Blue,
                            StrokeThickness = 1
                        });
                        cover.Add(new Line()
                        {
                            X1 = 0,
                            Y1 = y + splitLineVerticalOverlap,
                            X2 = contentRect.Width,
                            Y2 = y + splitLineVerticalOverlap,
                            Stroke = Brushes.Blue,
                            StrokeThickness = 1
                        });
                    }
                    // Overlap-Linien horizontal
                    for (int line = 1; line < cols; line++)
                    {
                        double x = line * splitLinesHorizontalDist;

                        cover.Add(new Line()
                        {
                            X1 = x,
                            Y1 = 0,
                            X2 = x,
                            Y2 = contentRect.Height,
                            Stroke = Brushes.OrangeRed,
                            StrokeThickness = 1
                        });

                        // Overlap-Linienpaar
                        cover.Add(new Line()
                        {
                            X1 = x - splitLineHorizontalOverlap,
                            Y1 = 0,
                            X2 = x - splitLineHorizontalOverlap,
                            Y2 = contentRect.Height,
                            Stroke = Brushes.Blue,
                            StrokeThickness = 1
                        });
                        cover.Add(new Line()
                        {
                            X1 = x + splitLineHorizontalOverlap,
                            Y1 = 0,
                            X2 = x + splitLineHorizontalOverlap,
                            Y2 = contentRect.Height,
                            Stroke = Brushes.Blue,
                            StrokeThickness = 1
                        });
                    }

                    // The cover takes the first page number of each floor.
                    _printJob.AddPage(CreatePage(cover.ToArray(), printProps, ++pageCount));
                    #endregion

                    #region Seitenaufteilung für horizontale Ausdehnung größer/schmaler als die Parent-Seite
                    if (isWider)
                    {
                        // Breitere Darstellung
                        double viewWidth = (1d / cols);

                        // Each column shows 1/cols of the floor width, and the height share
                        // follows from the ratios, e.g. (3 / 1.6745) × 0.5 ≈ 0.896 for the 3000 ×
                        // 1000 floor.
                        double viewHeight = (floorRatio / areaContentAllPagesRatio) * viewWidth;
                        // Overlap converted from page units to relative floor units: 50 / 1002.432
                        // × 0.5 ≈ 0.0249 horizontally and 50 / 598.632 × 0.896 ≈ 0.0748
                        // vertically.
                        double overlapHorizontal = printProps.Overlap / printProps.ContentRect.Width * viewWidth;
                        double overlapVertical = (printProps.Overlap / printProps.ContentRect.Height) * viewHeight;
                        // Each row gets an equal slice of the surrounding area's height. topStart
                        // is minus half the difference between that area's height and the floor's,
                        // which centres the floor vertically when the area is taller.
                        double height = areaAroundAllPages_size.Height / rows;
                        double topStart = -0.5 * (areaAroundAllPages_size.Height - ds.Height);

                        for (int row = 0; row < rows; row++)
                        {
                            for (int col = 0; col < cols; col++)
                            {
                                // Each tile is a border of content size with a 1-unit black frame.
                                var page = new Border()
                                {
                                    Width = contentRect.Width,
                                    Height = contentRect.Height,
                                    BorderThickness = new Thickness(1),
                                    BorderBrush = Brushes.Black
                                };

                                double horizontalOverlap;
                                // Inner columns overlap on both sides and are widened by twice the
                                // overlap; the first and last columns are widened by one. With
                                // cols 2, neither column is inner.
                                if (col > 0 && col < cols - 1)
                                    horizontalOverlap = 2 * overlapHorizontal;
                                else
                                    horizontalOverlap = overlapHorizontal;

                                double verticalOverlap;
                                if (row > 0 && row < rows - 1)
                                    verticalOverlap = 2 * overlapVertical;
                                else
                                    verticalOverlap = overlapVertical;

                                // Every row after the first starts one vertical overlap earlier,
                                // so it repeats the bottom strip of the row above; the first row
                                // keeps its computed top.
                                double viewTop = row == 0
                                    ? (topStart + (double)row * height) / ds.Height 
                                    : (topStart + (double)row * height) / ds.Height - verticalOverlap;

                                // With two columns, column 0 spans 0 to 0.5249, and column 1
                                // starts at 0.5 − 0.0249 = 0.4751 and runs to 1.0. Both pages
                                // therefore show the strip 0.4751–0.5249.
                                double viewLeft = col == 0
                                    ? col * viewWidth
                                    : col * viewWidth - horizontalOverlap;

                                // Relative viewbox over the floor's bounds, stretched through the
                                // unit viewport onto the tile; the salt term makes each tile's
                                // height slightly different.
                                var brush = new VisualBrush(floor)
                                {
                                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                                    ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                                    Viewbox = new Rect(viewLeft, viewTop, viewWidth + horizontalOverlap, viewHeight + verticalOverlap + salt),
                                    Viewport = new Rect(0d, 0d, 1d, 1d)
                                };
                                salt += SALT_STEP;

                                // Stretches to fill the framed page, so each tile's share of the
                                // floor is scaled to the content size.
                                Rectangle border = new Rectangle()
                                {
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                                    Fill = brush
                                };

                                page.Child = border;

                                _printJob.AddPage(CreatePage(new FrameworkElement[] { page }, printProps, ++pageCount));
                            }
                        }
                    }
                    else
                    {
                        // Höhere Darstellung
                        double viewHeight = (1d / rows);
                        // Same scheme with the axes swapped: each row shows 1/rows of the floor
                        // height, and the width share follows from the ratios. startX and startY
                        // are the horizontal and vertical overlaps in relative units.
                        double viewWidth = (pageRatio / floorRatio) * viewHeight;
                        double startX = printProps.Overlap / printProps.ContentRect.Width * viewWidth;
                        double startY = (printProps.Overlap / printProps.ContentRect.Height) * viewHeight;
                        double width = areaAroundAllPages_size.Width / cols;
                        // Minus half the excess of the surrounding width over the floor width,
                        // centring the floor horizontally as topStart does vertically.
                        double leftStart = -0.5 * (areaAroundAllPages_size.Width - ds.Width);

                        for (int row = 0; row < rows; row++)
                        {
                            for (int col = 0; col < cols; col++)
                            {
                                var page = new Border()
                                {
                                    Width = contentRect.Width,
                                    Height = contentRect.Height,
                                    BorderThickness = new Thickness(1),
                                    BorderBrush = Brushes.Black
                                };

                                double horizontalOverlap;
                                if (col > 0 && col < cols - 1)
                                    horizontalOverlap = 2 * startX;
                                else
                                    horizontalOverlap = startX;

                                double verticalOverlap;
                                if (row > 0 && row < rows - 1)
                                    verticalOverlap = 2 * startY;
                                else
                                    verticalOverlap = startY;

                                // Columns after the first start one horizontal overlap earlier,
                                // and rows after the first one vertical overlap earlier, so
                                // neighbouring pages share a strip.
                                double viewLeft = col == 0
                                    ? (leftStart + (double)col * width) / ds.Width
                                    : (leftStart + (double)col * width) / ds.Width - horizontalOverlap;
                                double viewTop = row == 0
                                    ? (double)row * viewHeight
                                    : (double)row * viewHeight - verticalOverlap;

                                var brush = new VisualBrush(floor)
                                {
                                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                                    ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                                    Viewbox = new Rect(viewLeft, viewTop, viewWidth + horizontalOverlap, viewHeight + verticalOverlap + salt),
                                    Viewport = new Rect(0d, 0d, 1d, 1d)
                                };
                                salt += SALT_STEP;

                                Rectangle border = new Rectangle()
                                {
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                                    Fill = brush
                                };

                                page.Child = border;

                                _printJob.AddPage(CreatePage(new FrameworkElement[] { page }, printProps, ++pageCount));
                            }
                        }
                    }
                    #endregion
                }
                else
                {
                    // Seitenverhältnis der Etage zur Ausgabeseite muss identisch sein
                    double scale = ds.Width / contentRect.Width;

                    // Without splitting, the relative viewbox is scale × scale, where scale is
                    // floor width over content width, and the page gets a rectangle of the floor's
                    // own drawing size.
                    VisualBrush floorBrush = new VisualBrush(floor)
                    {
                        ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                        ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                        Viewbox = new Rect(0, 0, scale, scale),
                        Viewport = new Rect(0, 0, 1, 1)
                    };
                    
                    _printJob.AddPage(CreatePage(floorBrush, ds.Width, ds.Height, printProps, ++pageCount));
                }
            }
        }

        void Btn_Click(object sender, RoutedEventArgs e)
        {
            ConvertVisualsToPdf();
        }

        void ConvertVisualsToPdf()
        {
            // Writes the job's pages to debug_print.pdf in the process's current working
            // directory, which Environment.CurrentDirectory returns and which need not be the
            // executable's folder. A false result shows a "could not be printed" warning.
            if(!BelmeVan.Printing.PrintHelper.PrintVisualsAsXpsDocument(_printJob.Visuals, PlanManager.Instance.ProjectName,
                (Environment.CurrentDirectory + "\\debug_print.pdf") as object, null))
            {
                BelmeVan.Forms.MsgBox.ShowWarning("Plan konnte nicht gedruckt werden.", Resources.Translation_Warning);
            }
        }

        /// <summary>
        /// Builds a page whose grid tracks take the print margins and the spaces between them, and
        /// pushes the content grid 95 units down with the default info panel. Components are added
        /// in array order, so later ones draw on top. Layout is run at page size so the page is
        /// complete when added to the job.
        /// </summary>
        StandardPrintPageTemplate2 CreatePage(FrameworkElement[] components, PrintPageProperties props, int pageNumber)
        {
            Size pageSize = props.PageSize;

            StandardPrintPageTemplate2 standardTemplate = new StandardPrintPageTemplate2()
            {
                ContentGrid = { Margin = new Thickness(0, props.InfoPanelHeight + props.InfoPanelContentSpacing, 0, 0) },
                MainContentContainer = { Margin = props.MainContentContainerMargin },
                InfoPanel = { Height = props.InfoPanelHeight },                
                TbPageNumber = { Text = $"Seite {pageNumber}" },
                LeftMargin = { Width = new GridLength(props.PrintMargin.Left) },
                HorizontalCenterMargin = { Width = new GridLength(props.HorizontalCenterMargin) },
                RightMargin = { Width = new GridLength(props.PrintMargin.Right) },
                TopMargin = { Height = new GridLength(props.PrintMargin.Top) },
                VerticalCenterMargin = { Height = new GridLength(props.VerticalCenterMargin) },
                BottomMargin = { Height = new GridLength(props.PrintMargin.Bottom) }
            };

            // Receives the full page size and the content rectangle size, 1002.432 × 598.632 with
            // CreatePrintJob's settings.
            standardTemplate.SetSize(pageSize);
            standardTemplate.SetContentSize(props.ContentRect.Size);

            foreach (var component in components)
                standardTemplate.ContentGrid.Children.Add(component);
            
            standardTemplate.Measure(pageSize);
            standardTemplate.Arrange(new Rect(new Point(), pageSize));
            standardTemplate.UpdateLayout();

            return standardTemplate;
        }
        StandardPrintPageTemplate2 CreatePage(VisualBrush vb, double width, double height, PrintPageProperties props, int pageNumber)
        {
            // Wraps the brush in one rectangle of the given size and builds the page from it.
            return CreatePage(new FrameworkElement[] 
                { 
                    new Rectangle() 
                    { 
                        Width = width, 
                        Height = height, 
                        Fill = vb 
                    } 
                }, props, pageNumber);
        }

        public MisaroPrintJob CreatePrintJob()
        {
            // 50-unit print margin on every side and a 50-unit overlap; these feed every page size
            // and overlap worked out above.
            _printJob = new MisaroPrintJob(new PrintPageProperties()
            {
                PageSizeInch = new Size(11.692, 8.267),
                MainContentContainerMargin = new Thickness(0, 0, 20, 0),
                PrintMargin = new Thickness(50),
                Overlap = 50
            });
            _printJob.UsePrintStyles = true;

            CreateVisuals();
            _printJob.Win.Show();
            return _printJob;
        }

        /// <summary>
        /// Test print: builds the job and writes it to debug_print.pdf.
        /// </summary>
        public void PrintFloors()
        {
            CreatePrintJob();
            ConvertVisualsToPdf();
        }
    }

    /// <summary>
    /// Page geometry in device-independent units: inch sizes multiplied by Dpi, and the content
    /// rectangle left over after margins, the info panel and its spacing.
    /// </summary>
    public class PrintPageProperties
    {
        // Fields
        public double Dpi = 96d;
        public Size PageSizeInch;
        public double InfoPanelHeight = 90;
        public double InfoPanelContentSpacing = 5;
        public Thickness MainContentContainerMargin = new Thickness(0, 0, 20, 0);
        /// <summary>
        /// Zero on every side unless set, as in PrintComposer's properties.
        /// </summary>
        public Thickness PrintMargin;

        // Properties
        public double Overlap { get; set; }
        /// <summary>
        /// 11.692 × 8.267 inches at 96 per inch gives 1122.432 × 793.632.
        /// </summary>
        public Size PageSize
        {
            get => new Size(PageSizeInch.Width * Dpi, PageSizeInch.Height * Dpi);
        }
        /// <summary>
        /// The top edge stacks the print margin, container margin, info panel and spacing. With
        /// PrintMargin 50 and the defaults: top 145, left 50, width 1122.432 − 120 = 1002.432,
        /// height 793.632 − 195 = 598.632.
        /// </summary>
        public Rect ContentRect
        {
            get
            {
                Size sPage = PageSize;
                double correctroTop = PrintMargin.Top + MainContentContainerMargin.Top + InfoPanelHeight + InfoPanelContentSpacing;

                return new Rect
                    (
                        PrintMargin.Left + MainContentContainerMargin.Left,
                        correctroTop,
                        sPage.Width
                            - (PrintMargin.Left + PrintMargin.Right + MainContentContainerMargin.Left + MainContentContainerMargin.Right),
                        sPage.Height
                            - (correctroTop + PrintMargin.Bottom + MainContentContainerMargin.Bottom)
                    );
            }
        }
        /// <summary>
        /// Page size minus the outer print margins on one axis: 1122.432 − 100 = 1022.432 and
        /// 793.632 − 100 = 693.632 with a 50-unit margin. PrintComposer2 uses these as the middle
        /// grid track sizes.
        /// </summary>
        public double HorizontalCenterMargin { get => PageSize.Width - PrintMargin.Left - PrintMargin.Right; }
        public double VerticalCenterMargin { get => PageSize.Height - PrintMargin.Top - PrintMargin.Bottom; }
    }
}
