/*
 * Lets the user drag out an axis-aligned rectangle on the current footprint and turns it into a
 * duct. Mouse down in the base class records the snapped start point. Each mouse move then
 * rebuilds a temporary polygon and a size label in meters. On release, EndDraw builds a
 * DuctDrawing from the polygon's four corners and removes the temporary shapes. UpdateDrawings
 * then makes every footprint show one drawing per entry in DuctData.Ducts and removes duct
 * drawings whose data is gone. Point edits made by other tools are copied back into the duct data,
 * and deleting selected ducts goes through PlanManager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Misaro.Core;
using Misaro.Data;
using Misaro.Floorplan;
using Misaro.Floorplan.StructuralElements;
using Misaro.Properties;
using Misaro.Utils;
using BelmeVan;
using BelmeVan.Forms;

namespace Misaro.Floorplan.Tools
{
    public class FPToolDuct : FPToolRectangle, IAutoDrawingHandler
    {
        /// <summary>
        /// Lazily created single instance; the Instance getter registers it with AddTool on first
        /// access.
        /// </summary>
        private static FPToolDuct _instance;
        public static FPToolDuct Instance
        {
            get
            {
                if (_instance == null) {
                    _instance = new FPToolDuct();
                    // Calling Instance here re-enters the getter, but _instance is already set, so
                    // the tool is created and registered just once.
                    AddTool(Instance);
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// Private, so the Instance getter is the only way to get the tool; the temporary polygon
        /// and label start out absent.
        /// </summary>
        private FPToolDuct() : base()
        {
            _currentPoly = null;
            _tbCurrent = null;
        }

        /// <summary>
        /// Wraps the given corner points in a new DuctData and returns it.
        /// </summary>
        private DuctData CreateAndRegisterDuctDataFromVertices(List<Point> points, FootPrint fp)
        {
            return new DuctData()
            {
                Vertices = points
            };
        }

        /// <summary>
        /// Runs on left button up through the base class. It creates the duct only if a mouse move
        /// has built the preview polygon, so a plain click creates nothing.
        /// </summary>
        protected override void EndDraw()
        {
            if (_isDrawing) {
                if (_currentPoly != null) {
                    // The vertices are the preview corners in the order start, (start.X,
                    // cursor.Y), cursor, (cursor.X, start.Y); ToList makes a separate list, so the
                    // preview can be removed afterwards.
                    var roomD = DuctDrawing.CreateFromData(this.CreateAndRegisterDuctDataFromVertices(_currentPoly.Points.ToList(), CurrentFootPrint), CurrentFootPrint);
                    if (CurrentFootPrint.DrawingLayer.Children.Contains(_currentPoly))
                    {
                        CurrentFootPrint.DrawingLayer.Children.Remove(_currentPoly);
                    }
                    CurrentFootPrint.SelectDrawing(roomD);
                    _currentPoly = null;
                }
                // Drawing mode ends even when no polygon was built, and the cleanup below runs in
                // every case.
                _isDrawing = false;
            }
            RemoveTempTextBox();
            UnHighlightTempShapes();
            // Synchronises duct drawings across all footprints after the new duct exists.
            this.UpdateDrawings();
        }

        /// <summary>
        /// Clears the highlight flag on every control point, not only on those of this footprint.
        /// </summary>
        protected void UnHighlightTempShapes()
        {
            ControlPoint.AllControlPoints.ForEach(cp => cp.IsHighlighted = false);
        }

        /// <summary>
        /// Example: start (10,20), cursor (40,5) gives corners (10,20), (10,5), (40,5), (40,20) and
        /// a label of 30 by 15 pixels converted to meters.
        /// </summary>
        internal override void OnFootPrint_MouseMove(System.Windows.Input.MouseEventArgs e)
        {
            if (_isDrawing) {
                if (_currentPoly == null) {
                    _currentPoly = new Polygon();
                    _currentPoly.StrokeThickness = FPStyleManager.ControlRectangleLineThickness;
                    _currentPoly.Stroke = FPStyleManager.BrushControlRectangleStroke;
                    _currentPoly.Fill = FPStyleManager.BrushControlRectangleFill;
                    CurrentFootPrint.DrawingLayer.Children.Add(_currentPoly);
                }

                // The points are rebuilt from scratch on every move, so the preview always matches
                // the current cursor.
                _currentPoly.Points.Clear();
                var cPos = GetSnapToGridMousePosition();

                var pt2 = new Point(_startPos.X, cPos.Y);
                var pt4 = new Point(cPos.X, _startPos.Y);

                _currentPoly.Points.Add(_startPos);
                _currentPoly.Points.Add(pt2);
                _currentPoly.Points.Add(cPos);
                _currentPoly.Points.Add(pt4);

                if (_tbCurrent == null) {
                    _tbCurrent = new System.Windows.Controls.TextBlock();
                    _tbCurrent.FontSize = 10;
                    CurrentFootPrint.DrawingLayer.Children.Add(_tbCurrent);
                }
                var w = System.Math.Abs(cPos.X - _startPos.X);
                var h = System.Math.Abs(cPos.Y - _startPos.Y);
                _tbCurrent.Text = string.Format("{0:F} x {1:F} m", FPManager.GetMeterFromPixel(w), FPManager.GetMeterFromPixel(h));
                // Centres the label between start and cursor; ActualWidth and ActualHeight are
                // zero until WPF has laid out a newly created TextBlock, so the first frame is
                // offset.
                System.Windows.Controls.Canvas.SetLeft(_tbCurrent, (System.Math.Abs(_startPos.X) + System.Math.Abs(cPos.X)) / 2 - _tbCurrent.ActualWidth / 2);
                System.Windows.Controls.Canvas.SetTop(_tbCurrent, (System.Math.Abs(_startPos.Y) + System.Math.Abs(cPos.Y)) / 2 - _tbCurrent.ActualHeight / 2);
            }
        }

        /// <summary>
        /// Builds a drawing of the given duct data on the given footprint.
        /// </summary>
        private DuctDrawing DrawDuctOnFootPrint(FootPrint fp, DuctData ductData)
        {
            return DuctDrawing.CreateFromData(ductData, fp);
        }

        /// <summary>
        /// Two passes. The first adds a DuctDrawing to each footprint that lacks one for a duct, so
        /// a duct created on one footprint appears on all of them. The second removes any duct
        /// drawing whose duct is no longer in DuctData.Ducts.
        /// </summary>
        public void UpdateDrawings()
        {
            foreach (var duct in DuctData.Ducts) {
                foreach (var fp in FootPrint.AllFootPrints) {
                    if (fp.Drawings.Count(d => d is DuctDrawing && ((DuctDrawing)d).Duct == duct) == 0) {
                        DuctDrawing.CreateFromData(duct, fp);
                    }
                }
            }
            foreach (var d in DuctDrawing.AllDuctDrawings) {
                if (!DuctData.Ducts.Contains(d.Duct)) {
                    d.ParentFootPrint.RemoveDrawing(d, true);
                }
            }
        }

        /// <summary>
        /// Called by other tools after a drawing's points move or a point is inserted; it copies
        /// the polygon's current points into the duct's vertices so the data follows the shape.
        /// </summary>
        internal override void OnDrawing_Changed(FPDrawing sender)
        {
            var d = sender as DuctDrawing;
            if (d != null) {
                d.Duct.Vertices = d.Drawing.Points.ToList();
            }
        }

        /// <summary>
        /// Acts only when this tool is not the active one, such as when a delete comes through the
        /// pointer tool. Each selected duct drawing's duct is removed through PlanManager.
        /// </summary>
        internal override void OnDeleting()
        {
            if (IsActive == false) {
                {
                    var ds = CurrentFootPrint.GetSelectedDrawings().OfType<DuctDrawing>().ToList();
                    while (ds.Count > 0) {
                        var d = ds[0];
                        ds.RemoveAt(0);
                        PlanManager.Instance.RemoveDuct(d.Duct);
                    }
                }
            }
        }
    }
}
