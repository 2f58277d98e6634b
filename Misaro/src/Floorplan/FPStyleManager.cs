using System.Windows.Media;

namespace Misaro.Floorplan
{
    /// <summary>
    /// Brushes and line thicknesses of the room plan. The brushes are frozen and created once, so
    /// callers may compare a shape's brush with them by reference.
    /// </summary>
    public static class FPStyleManager
    {
        #region Drawings
        public static Brush BrushWall { get; } = CreateBrush(0xFF, 0x40, 0x40, 0x40);
        public static Brush BrushRoomInside { get; } = CreateBrush(0x60, 0xF5, 0xF0, 0xE1);
        public static Brush BrushDuctInside { get; } = CreateBrush(0x60, 0xB0, 0xC4, 0xDE);
        public static Brush BrushDrawingSelectedFill { get; } = CreateBrush(0x60, 0xFF, 0xD7, 0x00);
        public static double WallThickness { get; } = 6;
        #endregion

        #region Control lines and points
        /// <summary>
        /// Transparent rather than null, so the line still takes the mouse over the wall it lies on.
        /// </summary>
        public static Brush BrushControlLineStroke { get; } = CreateBrush(0x00, 0xFF, 0xFF, 0xFF);
        public static Brush BrushControlLineStrokeHighlighted { get; } = CreateBrush(0xA0, 0xFF, 0x8C, 0x00);
        /// <summary>
        /// A little wider than the wall, so the line catches clicks on the whole wall stroke.
        /// </summary>
        public static double ControlLineThickness { get; } = 8;
        public static Brush BrushControlPointFill { get; } = CreateBrush(0xFF, 0x46, 0x82, 0xB4);
        public static Brush BrushControlPointFillHighlighted { get; } = CreateBrush(0xFF, 0xFF, 0x8C, 0x00);
        public static Brush BrushControlPointFillSelected { get; } = CreateBrush(0xFF, 0xDC, 0x14, 0x3C);
        #endregion

        #region Tools
        public static Brush BrushControlRectangleFill { get; } = CreateBrush(0x40, 0x46, 0x82, 0xB4);
        public static Brush BrushControlRectangleStroke { get; } = CreateBrush(0xFF, 0x46, 0x82, 0xB4);
        public static double ControlRectangleLineThickness { get; } = 1;
        public static Brush BrushGizmoSelectionFill { get; } = CreateBrush(0x40, 0xFF, 0x8C, 0x00);
        public static Brush BrushGizmoSelectionStroke { get; } = CreateBrush(0xFF, 0xFF, 0x8C, 0x00);
        public static double GizmoSelectionStrokeThickness { get; } = 1;
        #endregion

        #region Structural elements
        public static Brush BrushWindow { get; } = CreateBrush(0xFF, 0xE0, 0xF0, 0xFF);
        public static Brush BrushDoor { get; } = CreateBrush(0xFF, 0xFF, 0xFF, 0xFF);
        #endregion

        private static Brush CreateBrush(byte a, byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
