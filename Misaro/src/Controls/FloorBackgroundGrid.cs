using System.Windows;
using System.Windows.Media;
using Misaro.Core;

namespace Misaro.Controls
{
    /// <summary>
    /// The grid drawn behind the plot of a floor. Its lines lie the plan's grid width apart
    /// (PlanManager.GetGridDrawWidth/Height), starting at the floor's top left corner.
    /// </summary>
    public class FloorBackgroundGrid : FrameworkElement
    {
        private static readonly Pen GridPen = CreateGridPen();

        private double _gridWidth;
        private double _gridHeight;

        /// <summary>
        /// Sizes the grid to the drawing area and draws it again with the current grid width.
        /// </summary>
        public void Draw(double width, double height)
        {
            Width = width;
            Height = height;
            _gridWidth = PlanManager.Instance.GetGridDrawWidth();
            _gridHeight = PlanManager.Instance.GetGridDrawHeight();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // A grid width of 0 would never reach the edge, so no lines are drawn then.
            if (double.IsNaN(Width) || double.IsNaN(Height) || !(_gridWidth > 0) || !(_gridHeight > 0))
                return;
            for (double x = _gridWidth; x < Width; x += _gridWidth)
            {
                drawingContext.DrawLine(GridPen, new Point(x, 0), new Point(x, Height));
            }
            for (double y = _gridHeight; y < Height; y += _gridHeight)
            {
                drawingContext.DrawLine(GridPen, new Point(0, y), new Point(Width, y));
            }
        }

        private static Pen CreateGridPen()
        {
            Pen pen = new Pen(new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)), 0.5);
            pen.Freeze();
            return pen;
        }
    }
}
