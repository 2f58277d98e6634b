/*
 * Inserts a control point where the user releases the mouse on a control line. The line under the
 * cursor is destroyed, and each drawing that used it gets a new grid-snapped point between the
 * line's old end points. Each drawing is then passed to its registered tool's OnDrawing_Changed,
 * the auto tools run, and the affected drawings are selected. The cursor shows a cross while over
 * a control line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using Misaro.Utils;
using Misaro.Floorplan.StructuralElements;
using Misaro.Floorplan;


namespace Misaro.Floorplan.Tools
{
    public class FPToolRefine : FPTool
    {
        private static FPToolRefine _instance;
        public static FPToolRefine Instance
        {
            get
            {
                if (_instance == null){
                    _instance = new FPToolRefine();
                    AddTool(Instance);
                }
                return _instance;
            }
        }

        private FPToolRefine() : base()
        {
        }

        internal override void OnFootPrint_MouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Hit testing is limited to the control line layer, so clicks on points or drawings do
            // nothing here.
            Shape hitShape = this.GetHitShape(CurrentFootPrint.ControlLineLayer);
            if (hitShape != null && hitShape is Line) {
                ControlLine l = ControlLine.GetControlLineByShape((Line)hitShape);
                if (l != null) {
                    Point pos = this.GetSnapToGridMousePosition();
                    ControlPoint cp = new ControlPoint(CurrentFootPrint.CreateControlPointShape(pos), pos);
                    // ToList captures the drawings now, while the line still exists.
                    List<FPDrawing> dwgs = CurrentFootPrint.GetDrawingsByControlLineShape((Line)hitShape).ToList();
                    // The end points are kept because the line is destroyed before the new point
                    // is inserted between them.
                    ControlPoint oldCP1 = l.CP1;
                    ControlPoint oldCP2 = l.CP2;
                    l.Destroy();
                    foreach (FPDrawing dwg in dwgs) {
                        if (dwg.InsertPointBetween(oldCP1, oldCP2, cp)) {
                            FPManager.IsChangedFloorPlan = true;
                        }
                        else {
                            // If a drawing does not accept the insertion, the new point is
                            // destroyed.
                            cp.Destroy();
                        }
                        FPTool tool = FPTool.GetRegisteredToolFromType(dwg.CustomToolType);
                        if (tool != null) {
                            tool.OnDrawing_Changed(dwg);
                        }
                        // Runs once per affected drawing, inside the loop.
                        TriggerAutoTools();
                    }
                    CurrentFootPrint.SelectDrawings(dwgs);                    
                }
            }            
        }

        internal override void OnControlLineShape_MouseEnter(System.Windows.Shapes.Shape sender, System.Windows.Input.MouseEventArgs e)
        {
            CurrentFootPrint.Cursor = Cursors.Cross;
        }

        internal override void OnControlLineShape_MouseLeave(System.Windows.Shapes.Shape sender, System.Windows.Input.MouseEventArgs e)
        {
            CurrentFootPrint.Cursor = Cursors.Arrow;
        }
    }
}
