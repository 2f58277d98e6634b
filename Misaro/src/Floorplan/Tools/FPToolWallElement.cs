using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using Misaro.Floorplan.StructuralElements;

namespace Misaro.Floorplan.Tools
{
    /// <summary>
    /// Base of the tools that set an element into a wall: a click on a wall places a new element
    /// centred on the clicked point, as far as the wall's length allows.
    /// </summary>
    public abstract class FPToolWallElement : FPTool
    {
        /// <summary>
        /// Creates the element in the wall, at the wall's start.
        /// </summary>
        protected abstract FPElement CreateElement(Wall wall);

        internal override void OnControlLineShape_MouseLeftButtonUp(Shape sender, MouseEventArgs e)
        {
            // Only walls take elements; lines of ducts are plain control lines.
            Wall wall = ControlLine.GetControlLineByShape(sender as Line) as Wall;
            if (wall != null) {
                Vector dir = wall.CP2.Vertix - wall.CP1.Vertix;
                double length = dir.Length;
                if (length == 0)
                    return;
                dir /= length;
                // Distance in meters from CP1 to the click, measured along the wall.
                double pos = FPManager.GetMeterFromPixel((e.GetPosition(CurrentFootPrint) - wall.CP1.Vertix) * dir);
                FPElement elm = this.CreateElement(wall);
                double maxOffset = Math.Max(0, FPManager.GetMeterFromPixel(length) - elm.ElementWidth);
                elm.Offset = Math.Min(Math.Max(pos - elm.ElementWidth / 2, 0), maxOffset);
                FPManager.IsChangedFloorPlan = true;
            }
        }

        internal override void OnControlLineShape_MouseEnter(Shape sender, MouseEventArgs e)
        {
            CurrentFootPrint.Cursor = Cursors.Cross;
        }

        internal override void OnControlLineShape_MouseLeave(Shape sender, MouseEventArgs e)
        {
            CurrentFootPrint.Cursor = Cursors.Arrow;
        }
    }
}
