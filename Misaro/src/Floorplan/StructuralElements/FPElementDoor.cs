using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Misaro.Floorplan.Controls;

namespace Misaro.Floorplan.StructuralElements
{
    /// <summary>
    /// Door in a wall, drawn as a gap with the door leaf and its swing.
    /// </summary>
    public class FPElementDoor : FPElement, IPropertyControlHandler
    {
        public const double DefaultWidth = 0.9;
        public const double DefaultHeight = 2.0;

        public FPElementDoor(ControlLine parentControlLine, double offset)
            : base(parentControlLine, offset, DefaultWidth, DefaultHeight)
        {
        }

        public UserControl GetPropertyControl()
        {
            return FPDoorControl.GetInstance(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect r = GetBounds();
            if (r.IsEmpty)
                return;
            drawingContext.DrawRectangle(FPStyleManager.BrushDoor, ElementPen, r);
            // The leaf stands open at the start of the door; the swing runs from its end back to
            // the far side of the gap.
            Point hinge = new Point(0, r.Height);
            Point leafEnd = new Point(0, r.Height + r.Width);
            drawingContext.DrawLine(ElementPen, hinge, leafEnd);
            StreamGeometry swing = new StreamGeometry();
            using (StreamGeometryContext ctx = swing.Open())
            {
                ctx.BeginFigure(leafEnd, false, false);
                ctx.ArcTo(new Point(r.Width, r.Height), new Size(r.Width, r.Width), 0, false, SweepDirection.Counterclockwise, true, false);
            }
            swing.Freeze();
            drawingContext.DrawGeometry(null, ElementPen, swing);
        }
    }
}
