/*
 * Base for tools that draw a shape by press, drag and release. Mouse down records the snapped
 * start point and sets _isDrawing, mouse up calls EndDraw, and subclasses supply the mouse-move
 * preview and the EndDraw that creates the drawing. The class holds the preview polygon and size
 * label for those subclasses, shows a cross cursor while the tool is current, and highlights
 * control points on hover. A helper turns vertices into control points and reuses a highlighted
 * point at the same spot, so a new shape can share corners with existing ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using Misaro.Utils;
using BelmeVan;
using BelmeVan.Collections;
using Misaro.Data;
using System.Windows.Controls;   

namespace Misaro.Floorplan.Tools
{
    public class FPToolRectangle : FPTool
    {
        protected List<ControlPoint> _weldedControlPoints = new List<ControlPoint>();
        protected bool _isDrawing;
        protected Point _startPos;
        protected Polygon _currentPoly;
        protected TextBlock _tbCurrent;

        protected void BeginDraw()
        {
            _weldedControlPoints.Clear();
            _isDrawing = true;
            // The start point is snapped to the grid; subclasses build the shape from it and the
            // snapped cursor.
            _startPos = this.GetSnapToGridMousePosition();
        }

        /// <summary>
        /// Empty here, so a left button up on this base class draws nothing.
        /// </summary>
        protected virtual void EndDraw()
        {
            // implementation has to be provided by derived classes
        }

        protected void RemoveTempTextBox()
        {
            VisualHelper.RemoveFromParent(_tbCurrent);
            // Cleared so the next drag creates a fresh label.
            _tbCurrent = null;
        }

        /// <summary>
        /// Lazy iterator. With no highlighted control points, every vertex gets a new point.
        /// Otherwise, each vertex reuses a highlighted point at exactly that position, or gets a
        /// new one when none matches.
        /// </summary>
        protected virtual IEnumerable<ControlPoint> GetOrCreateControlPoints(IEnumerable<Point> vertices, FootPrint parentFootPrint)
        {
            IEnumerable<ControlPoint> highlightedCPs = ControlPoint.HighlightedControlPoints;
            if (highlightedCPs.Count() == 0) {
                foreach (var vertix in vertices)
                    yield return new ControlPoint(parentFootPrint.CreateControlPointShape(vertix), vertix);
            } else {
                foreach (var vertix in vertices)
                    yield return this.FindOrCreateControlPointByVertix(highlightedCPs, vertix, parentFootPrint);
            }
        }

        protected ControlPoint FindOrCreateControlPointByVertix(IEnumerable<ControlPoint> cpsToSearchIn, Point vertix, FootPrint parentFootPrint)
        {
            foreach (var cp in cpsToSearchIn) {
                // Point.Equals compares X and Y exactly, with no tolerance.
                if (cp.Vertix.Equals(vertix))
                    return cp;
            }

            return new ControlPoint(parentFootPrint.CreateControlPointShape(vertix), vertix);
        }

        internal override void OnSetCurrent()
        {
            CurrentFootPrint.Cursor = Cursors.Cross;
        }

        internal override void OnEndTool()
        {
            CurrentFootPrint.Cursor = Cursors.Arrow;
        }

        internal override void OnFootPrint_MouseMove(System.Windows.Input.MouseEventArgs e)
        {
            // implementation has to be provided by derived classes
        }

        internal override void OnFootPrint_MouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            BeginDraw();
        }
        
        internal override void OnFootPrint_MouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            EndDraw();
        }

        internal override void OnControlPointShape_MouseEnter(System.Windows.Shapes.Shape sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender != null)
                sender.Fill = FPStyleManager.BrushControlPointFillHighlighted;
        }

        internal override void OnControlPointShape_MouseLeave(System.Windows.Shapes.Shape sender, System.Windows.Input.MouseEventArgs e)
        {
            // Resets to the plain fill on leave, whatever fill was set before.
            if (sender != null && sender.Fill != FPStyleManager.BrushControlPointFill)
                sender.Fill = FPStyleManager.BrushControlPointFill;
        }
    }
}
