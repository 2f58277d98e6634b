using System.Printing;
using System.Windows;

namespace BelmeVan.Printing {
    /// <summary>
    /// Wraps a queue's PrintCapabilities and a ticket. Values are in WPF device-independent units,
    /// 1/96 inch.
    /// </summary>
    public class PageSize {

        public PrintTicket PrintTicket { get; }

        /// <summary>
        /// When _pc or its imageable area is null, the printable sizes and the origin fall back to
        /// 0.
        /// </summary>
        private PrintCapabilities _pc;
        /// <summary>
        /// These margins shrink the imageable area and shift PrintOrigin. Example: imageable width
        /// 700 with left 20 and right 30 gives PrintWidth 650, and origin X moves by 20.
        /// </summary>
        public Thickness AdditionalMargins;

        /// <summary>
        /// The printable height (real measurement)
        /// </summary>
        public double PrintHeight => (_pc?.PageImageableArea?.ExtentHeight ?? 0) - AdditionalMargins.Top - AdditionalMargins.Bottom;
        /// <summary>
        /// The printable width (real measurement)
        /// </summary>
        public double PrintWidth => (_pc?.PageImageableArea?.ExtentWidth ?? 0) - AdditionalMargins.Left - AdditionalMargins.Right;
        /// <summary>
        /// The size of the printable area like it would be displayed (UIElement.measure)
        /// </summary>
        public Size PrintSize => new Size(PrintWidth, PrintHeight);

        /// <summary>
        /// The print size with margins (Paper size)
        /// </summary>
        public Size PrintSizeWithMargins => new Size(_pc.OrientedPageMediaWidth ?? 0, _pc.OrientedPageMediaHeight ?? 0);

        /// <summary>
        /// Point to start painting (element.arrange)
        /// </summary>
        public Point PrintOrigin => new Point((_pc?.PageImageableArea?.OriginWidth ?? 0) + AdditionalMargins.Left, (_pc?.PageImageableArea?.OriginHeight ?? 0) + AdditionalMargins.Top);
        
        /// <summary>
        /// Aspect ratio of the printable area
        /// </summary>
        public double AspectRatio => PrintWidth / PrintHeight;
        public void SetAdditionalMargins(Thickness margins) => AdditionalMargins = margins;

        public PageSize(PrintCapabilities pc, PrintTicket printTicket) {
            PrintTicket = printTicket;
            _pc = pc;
        }

        /// <summary>
        /// Converts the PrintSize to a window.Size
        /// </summary>
        /// <returns></returns>
        public Size ToWindowsSize() => new Size(PrintWidth, PrintHeight);

        /// <summary>
        /// Gets the Margins of the printable area
        /// </summary>
        /// <returns></returns>
        public Thickness GetMargins() {
            // Each margin is the paper size minus the printable size and origin. Example: paper
            // width 816, origin X 48 and PrintWidth 720 give a right margin of 816-720-48 = 48.
            var size = PrintSizeWithMargins;
            var origin = PrintOrigin;
            return new Thickness(origin.X, origin.Y, size.Width - PrintWidth - origin.X, size.Height - PrintHeight - origin.Y);
        }
    }
}
