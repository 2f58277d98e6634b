using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using Misaro.Utils;

namespace Misaro.Floorplan.Tools
{
    /// <summary>
    /// Drag-to-draw tool for rectangular rooms. Corners that fall on existing control points are
    /// highlighted while drawing and welded to them on release, so rooms drawn side by side share
    /// their corners and walls.
    /// </summary>
    public class FPToolRoom : FPToolRectangle
    {
        private static FPToolRoom _instance;
        public static FPToolRoom Instance
        {
            get
            {
                if (_instance == null) {
                    _instance = new FPToolRoom();
                    AddTool(Instance);
                }
                return _instance;
            }
        }

        private FPToolRoom() : base()
        {
            _currentPoly = null;
            _tbCurrent = null;
        }

        /// <summary>
        /// Turns the preview into a room with the footprint's next room name. A drag without width
        /// or height creates nothing.
        /// </summary>
        protected override void EndDraw()
        {
            if (_isDrawing) {
                if (_currentPoly != null) {
                    List<Point> vertices = _currentPoly.Points.ToList();
                    VisualHelper.RemoveFromParent(_currentPoly);
                    _currentPoly = null;
                    if (vertices[0].X != vertices[2].X && vertices[0].Y != vertices[2].Y) {
                        RoomDrawing room = new RoomDrawing(this.GetOrCreateControlPoints(vertices, CurrentFootPrint).ToList(), CurrentFootPrint);
                        CurrentFootPrint.SelectDrawing(room);
                    }
                }
                _isDrawing = false;
            }
            RemoveTempTextBox();
            this.WeldControlPoints(new List<Point>());
        }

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

                // Same corner order as the duct tool: start, (start.X, cur.Y), cur, (cur.X, start.Y).
                _currentPoly.Points.Clear();
                var cPos = GetSnapToGridMousePosition();
                _currentPoly.Points.Add(_startPos);
                _currentPoly.Points.Add(new Point(_startPos.X, cPos.Y));
                _currentPoly.Points.Add(cPos);
                _currentPoly.Points.Add(new Point(cPos.X, _startPos.Y));
                this.WeldControlPoints(_currentPoly.Points);

                if (_tbCurrent == null) {
                    _tbCurrent = new System.Windows.Controls.TextBlock();
                    _tbCurrent.FontSize = 10;
                    CurrentFootPrint.DrawingLayer.Children.Add(_tbCurrent);
                }
                var w = System.Math.Abs(cPos.X - _startPos.X);
                var h = System.Math.Abs(cPos.Y - _startPos.Y);
                _tbCurrent.Text = string.Format("{0:F} x {1:F} m", FPManager.GetMeterFromPixel(w), FPManager.GetMeterFromPixel(h));
                System.Windows.Controls.Canvas.SetLeft(_tbCurrent, (_startPos.X + cPos.X) / 2 - _tbCurrent.ActualWidth / 2);
                System.Windows.Controls.Canvas.SetTop(_tbCurrent, (_startPos.Y + cPos.Y) / 2 - _tbCurrent.ActualHeight / 2);
            }
        }

        /// <summary>
        /// Highlights the control points of the current footprint that lie exactly on one of the
        /// corners and takes the highlight off the ones welded before.
        /// </summary>
        private void WeldControlPoints(IEnumerable<Point> corners)
        {
            _weldedControlPoints.ForEach(cp => cp.IsHighlighted = false);
            _weldedControlPoints.Clear();
            foreach (ControlPoint cp in CurrentFootPrint.GetControlPoints()) {
                if (corners.Contains(cp.Vertix)) {
                    cp.IsHighlighted = true;
                    _weldedControlPoints.Add(cp);
                }
            }
        }
    }
}
