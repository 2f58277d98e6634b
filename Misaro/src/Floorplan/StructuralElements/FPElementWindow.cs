using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Misaro.CoolingLoad;
using Misaro.Floorplan.Controls;

namespace Misaro.Floorplan.StructuralElements
{
    /// <summary>
    /// Window in a wall. Its size and shading go into the room's cooling load; in the plan it is
    /// drawn as a glazed gap in the wall.
    /// </summary>
    public class FPElementWindow : FPElement, IPropertyControlHandler
    {
        public const double DefaultWidth = 1.0;
        public const double DefaultHeight = 1.2;

        private CLPropertyItem _windowShading;

        /// <summary>
        /// Starts with the default item of the "WindowShading" category.
        /// </summary>
        public CLPropertyItem WindowShading
        {
            get { return _windowShading; }
            set { _windowShading = value; FPManager.IsChangedFloorPlan = true; }
        }

        public FPElementWindow(ControlLine parentControlLine, double offset)
            : base(parentControlLine, offset, DefaultWidth, DefaultHeight)
        {
            CoolingLoadManager.Init();
            _windowShading = CLProperty.GetPropertyByKey("WindowShading").DefaultItem;
        }

        public UserControl GetPropertyControl()
        {
            return FPWindowControl.GetInstance(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect r = GetBounds();
            if (r.IsEmpty)
                return;
            drawingContext.DrawRectangle(FPStyleManager.BrushWindow, ElementPen, r);
            // The pane runs along the middle of the wall.
            drawingContext.DrawLine(ElementPen, new Point(0, r.Height / 2), new Point(r.Width, r.Height / 2));
        }
    }
}
