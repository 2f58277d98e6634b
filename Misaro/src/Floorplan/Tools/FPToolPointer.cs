/*
 * Selects and moves items on the current footprint. A left click tests the shape under the cursor
 * in the order control point, control line, drawing; hitting a point or line selects the drawings
 * that use it and starts a drag. Structural elements get their own mouse handlers and are marked
 * by a gizmo rectangle in the gizmo layer. While dragging, mouse moves shift the selection by the
 * delta since the last move; a button-up, or a released button seen during a move, ends the drag.
 * Ending a point drag tells each affected drawing's registered tool of the change and runs the
 * auto tools. Delete removes structural elements, points, lines or whole drawings, in that
 * priority, with checks on point and line counts. After selection changes, the properties window
 * shows the one selected element, line or drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using Misaro.Utils;
using BelmeVan;
using BelmeVan.Forms;
using BelmeVan.Collections;
using Misaro.Floorplan.StructuralElements;
using Misaro.Floorplan;
using System.Windows.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Properties;

namespace Misaro.Floorplan.Tools
{
    public class FPToolPointer : FPTool
    {
        private static FPToolPointer _instance;
        private bool _isPointDragging;
        private bool _isLineDragging;
        /// <summary>
        /// Last mouse position already applied to the dragged items; points and lines use
        /// grid-snapped positions, structural elements raw ones.
        /// </summary>
        private Point _cachedMousePos;
        private List<ControlPoint> _currControlPoints;
        private List<ControlLine> _currControlLines;        

        /// <summary>
        /// Set when a structural element handles a mouse down, so that the next footprint mouse
        /// down is skipped once and does not unselect the element just picked.
        /// </summary>
        private bool _structuralElementHandledEvent;
        /// <summary>
        /// Maps each selected FPElement to the gizmo Shape drawn around it.
        /// </summary>
        protected HashCollection _selectedStructuralElements;
        private bool _isStructuralElementDragging;

        public static FPToolPointer Instance
        {
            get
            {
                if (_instance == null) {
                    _instance = new FPToolPointer();
                    AddTool(Instance);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Create a new instance of FPToolPointer.
        /// Usage of singleton is recommended.
        /// </summary>
        private FPToolPointer()
            : base()
        {
            _currControlPoints = new List<ControlPoint>();
            _currControlLines = new List<ControlLine>();

            _structuralElementHandledEvent = false;
            _selectedStructuralElements = new HashCollection();
        }

        private void StartDragControlPoints()
        {
            _isPointDragging = true;
            // Caches the snapped start position so that the first move delta is measured from the
            // grid point, not the raw click.
            _cachedMousePos = this.GetSnapToGridMousePosition();
            FPManager.IsChangedFloorPlan = true;
        }

        private void StartDragControlLines()
        {
            _isLineDragging = true;
            _cachedMousePos = this.GetSnapToGridMousePosition();
            FPManager.IsChangedFloorPlan = true;
        }

        private void StartDragStructuralElement()
        {
            _isStructuralElementDragging = true;
            // Uses the unsnapped position, so structural elements follow the mouse freely rather
            // than the grid.
            _cachedMousePos = Mouse.GetPosition(CurrentFootPrint);
            FPManager.IsChangedFloorPlan = true;
        }

        private void EndDragControlPoint()
        {
            _isPointDragging = false;

            // For each drawing that holds a selected point, its registered tool updates its own
            // data (FPToolDuct copies the vertices). TriggerAutoTools sits inside the loop, so it
            // runs once per drawing and not at all when no drawing is found.
            foreach (var dwg in this.GetDrawingsByActiveControlPoints()) {
                FPTool tool = FPTool.GetRegisteredToolFromType(dwg.CustomToolType);
                if (tool != null) {
                    tool.OnDrawing_Changed(dwg);
                }
                TriggerAutoTools();
            }
        }

        protected void EndDragLines()
        {
            // Only clears the flag; unlike a point drag, no drawing tool is notified here.
            _isLineDragging = false;
        }

        private void EndDragStructuralElement()
        {
            _isStructuralElementDragging = false;
        }

        protected void SelectPoint(ControlPoint cp)
        {
            // The Contains check keeps the list free of duplicates when the same point is selected
            // twice.
            if (!_currControlPoints.Contains(cp))
                _currControlPoints.Add(cp);
            cp.IsSelected = true;
        }

        protected void UnselectPoint(ControlPoint cp)
        {
            if (_currControlPoints.Contains(cp))
                _currControlPoints.Remove(cp);
            cp.IsSelected = false;
        }

        protected void UnselectAllPoints()
        {
            // Removes from the front until empty, clearing each point's selected state on the way.
            while (_currControlPoints.Count > 0) {
                _currControlPoints[0].IsSelected = false;
                _currControlPoints.RemoveAt(0);
            }
            UpdatePropertiesWindow();
        }

        protected void SelectLine(ControlLine cl)
        {
            if (!_currControlLines.Contains(cl))
                _currControlLines.Add(cl);
            cl.IsSelected = true;
        }

        protected void UnselectLine(ControlLine cl)
        {
            if (_currControlLines.Contains(cl))
                _currControlLines.Remove(cl);
            cl.IsSelected = false;
        }

        protected void UnselectAllControlLines()
        {
            while (_currControlLines.Count > 0) {
                _currControlLines[0].IsSelected = false;
                _currControlLines.RemoveAt(0);
            }
            UpdatePropertiesWindow();
        }

        internal override void OnEndTool()
        {
            this.UnselectAll();
        }

        protected IEnumerable<FPDrawing> GetDrawingsByActiveControlPoints()
        {
            return FPDrawing.GetDrawingsByControlPoints(_currControlPoints);
        }

        /// <summary>
        /// Example: with a cached position of (100,100) and a snapped cursor at (120,90), the delta
        /// is (20,-10); every selected point moves by it and the cache becomes (120,90), so the
        /// next delta starts from there.
        /// </summary>
        internal override void OnFootPrint_MouseMove(System.Windows.Input.MouseEventArgs e)
        {
            if (_isPointDragging) {
                // Ends the drag if the button was released where no button-up reached this tool,
                // such as outside the footprint.
                if (Mouse.LeftButton == MouseButtonState.Released) {
                    this.EndDragControlPoint();
                    return;
                }
                var cPos = this.GetSnapToGridMousePosition();
                var cMove = cPos - _cachedMousePos;
                foreach (var cp in _currControlPoints) {
                    cp.MoveTo(cp.X + cMove.X, cp.Y + cMove.Y);
                }
                _cachedMousePos += cMove;
            } else if (_isLineDragging) {
                if (Mouse.LeftButton == MouseButtonState.Released) {
                    this.EndDragLines();
                    return;
                }
                var cPos = this.GetSnapToGridMousePosition();
                var cMove = cPos - _cachedMousePos;
                foreach (var cl in _currControlLines) {
                    // Both end points of each selected line move by the same delta, so the line
                    // shifts without changing length or angle.
                    cl.CP1.MoveTo(cl.CP1.X + cMove.X, cl.CP1.Y + cMove.Y);
                    cl.CP2.MoveTo(cl.CP2.X + cMove.X, cl.CP2.Y + cMove.Y);
                }
                _cachedMousePos += cMove;
            } else if (_isStructuralElementDragging) {
                if (Mouse.LeftButton == MouseButtonState.Released) {
                    this.EndDragStructuralElement();
                    return;
                }
                Vector cMove = Mouse.GetPosition(CurrentFootPrint) - _cachedMousePos;

                // Only a single selected element is moved; with none or several selected, only the
                // cached position advances.
                if (_selectedStructuralElements.Count == 1) {
                    FPElement elm = _selectedStructuralElements.GetKeyAt(0) as FPElement;
                    if (elm != null) {
                        elm.ShiftPosition(cMove);
                        this.UpdateGizmoShapeByStructuralElement(elm);
                    }
                }
                _cachedMousePos += cMove;
            }
        }

        internal override void OnFootPrint_MouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Skips the mouse down that follows a structural element's own handler, and resets the
            // flag for the next click.
            if (_structuralElementHandledEvent) {
                _structuralElementHandledEvent = false;
                return;
            }

            bool isDoubleClick = e.ChangedButton == MouseButton.Left && e.ClickCount == 2;
 
            // Any click first clears all selections, so only the item hit by this click ends up
            // selected.
            this.UnselectAll();
            Shape hitShape = this.GetHitShape(CurrentFootPrint);

            if (hitShape != null) {
                // Control points are tested before lines and drawings, so a point on a line's end
                // wins over the line.
                if (hitShape.Parent == CurrentFootPrint.ControlPointLayer) {
                    var cp = ControlPoint.GetControlPointByShape(hitShape);
                    if (cp != null) {
                        var drawings = CurrentFootPrint.GetDrawingsByControlPoint(cp);
                        if (drawings.Count() > 0) {
                            CurrentFootPrint.SelectDrawings(drawings);
                        }
                        SelectPoint(cp);
                        this.StartDragControlPoints();
                    }
                    // Returns even when no ControlPoint matches the shape, so the drawings are not
                    // unselected.
                    return;
                }
                else if (hitShape.Parent == CurrentFootPrint.ControlLineLayer && hitShape is Line) {
                    CurrentFootPrint.SelectDrawings(CurrentFootPrint.GetDrawingsByControlLineShape((Line)hitShape));
                    ControlLine l = ControlLine.GetControlLineByShape((Line)hitShape);
                    if (l != null) {
                        SelectLine(l);
                        this.StartDragControlLines();
                    }
                    return;
                }
                else if (hitShape.Parent == CurrentFootPrint.DrawingLayer) {
                    FPDrawing d = CurrentFootPrint.GetDrawingByDrawingShape(hitShape);
                    // A double click on a drawing shape also opens its properties, and the drawing
                    // is selected in either case.
                    if (isDoubleClick)
                        FloorplanCommands.DrawingProperties.Execute(d, null);
                    CurrentFootPrint.SelectDrawing(d);
                    return;
                }
            }

            // Nothing relevant was hit, so drawing selection is cleared as well.
            CurrentFootPrint.UnselectAllDrawings();
        }
        
        internal override void OnFootPrint_MouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isPointDragging) {
                EndDragControlPoint();
            }
            if (_isLineDragging) {
                EndDragLines();
            }
            if (_isStructuralElementDragging) {
                this.EndDragStructuralElement();
            }

            // Refreshes the properties window after any drag has ended, so it reflects the final
            // selection.
            UpdatePropertiesWindow();
        }

        internal override void OnControlLineShape_MouseLeftButtonUp(System.Windows.Shapes.Shape sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isPointDragging) {
                this.EndDragControlPoint();
            }
            if (_isLineDragging) {
                EndDragLines();
            }

            UpdatePropertiesWindow();
        }

        protected void RemoveSelectedControlPoints()
        {
            // Deletes selected points one at a time. It stops at the first point that fails
            // CheckNumberOfPoints, so points removed before that stay deleted and the rest remain
            // selected.
            while (_currControlPoints.Count > 0) {
                ControlPoint p = _currControlPoints[0];
                if (CheckNumberOfPoints(p)) {
                    UnselectPoint(p);
                    p.Destroy();
                    FPManager.IsChangedFloorPlan = true;
                }
                else {                    
                    MsgBox.ShowWarning("Cannot delete selected point", Resources.Warning_cannotDelete);
                    break;
                }
            }
        }

        protected void RemoveSelectedControlLines()
        {
            if (!_currControlLines.Any())
                return;

            List<FPDrawing> relatedDrawings = new List<FPDrawing>();
            // Each pass handles the first selected line and stops with a warning at the first one
            // whose drawing has only three lines.
            while (_currControlLines.Count > 0) {
                ControlLine p = _currControlLines[0];
                
                if (!CheckNumberOfLines(p)) {
                    MsgBox.ShowWarning("Cannot delete selected line", Resources.Warning_cannotDelete);
                    break;
                }
                
                _currControlLines.Remove(p);

                relatedDrawings.Clear();
                foreach (FPDrawing drawing in CurrentFootPrint.Drawings) {
                    if (drawing.ControlLines.Contains(p))
                        relatedDrawings.Add(drawing);
                }

                // A line used by more than one drawing marks a shared wall between drawings.
                if (relatedDrawings.Count <= 1) {
                    // no joining with an other drawing, so it simply dissolves the selected control line
                    p.CP2.Destroy();
                } else {
                    // join the connected control lines of all releated drawings
                    List<ControlLine> segments = new List<ControlLine>();
                    // Gathers every other segment of all sharing drawings without duplicates, then
                    // removes those drawings. Example: two rectangles sharing one edge give 4 + 4
                    // - 1 = 7 segments for the combined outline.
                    while (relatedDrawings.Count > 0) {
                        FPDrawing d = relatedDrawings[0];
                        relatedDrawings.RemoveAt(0);
                        foreach (ControlLine segment in d.ControlLines) {
                            if (segment != p && !segments.Contains(segment))
                                segments.Add(segment);
                        }
                        CurrentFootPrint.RemoveDrawing(d, false);
                    }
                    p.Destroy();
                    // ToList forces the lazy iterator, which orders the collected segments into
                    // one loop of points for the new room.
                    RoomDrawing r = new RoomDrawing(this.GetOrderedPointsFromSegments(segments).ToList(), CurrentFootPrint);
                }
            }
        }

        /// <summary>
        /// Walks the segments as a chain starting from the first one's two points, each time taking
        /// the segment that touches the last point yielded. Example: AB, CD, BC, DA yields A, B,
        /// then C via BC, then D via CD; only DA is left, which closes back to A, so the loop
        /// stops. The passed list is emptied as the caller enumerates, and if no segment connects,
        /// the output stops early.
        /// </summary>
        protected IEnumerable<ControlPoint> GetOrderedPointsFromSegments(List<ControlLine> segs)
        {
            var line = segs[0];
            ControlPoint nextP = line.CP2;
            yield return line.CP1;
            yield return line.CP2;

            segs.RemoveAt(0);
            while (segs.Count > 1) {
                bool sFound = false;
                for (int i = 0; i < segs.Count; i++) {
                    line = segs[i];
                    if (line.CP1 == nextP) {
                        nextP = line.CP2;
                        sFound = true;
                        segs.RemoveAt(i);
                        yield return nextP;
                        break;
                    } else if (line.CP2 == nextP) {
                        nextP = line.CP1;
                        sFound = true;
                        segs.RemoveAt(i);
                        yield return nextP;
                        break;
                    }
                }
                if (!sFound) {
                    // something happened that doesn't fit
                    yield break;
                }
            }
        }

        /// <summary>
        /// Only the first drawing found for the point is checked. The result is true when that
        /// drawing has at least four points, so a rectangle may lose one but a triangle may not; it
        /// is false when no drawing uses the point.
        /// </summary>
        protected bool CheckNumberOfPoints(ControlPoint cp)
        {
            var drw = CurrentFootPrint.GetDrawingsByControlPoint(cp);
            foreach (var d in drw) {
                if (d.ControlPoints.Count < 4)
                    return false;
                else
                    return true;
            }
            return false;
        }

        protected bool CheckNumberOfLines(ControlLine cLine)
        {
            // Likewise only the first drawing holding the line is checked, and it must keep more
            // than three lines.
            var drw = CurrentFootPrint.Drawings.FirstOrDefault(d => d.ControlLines.Contains(cLine));
            if (drw != null)
                return drw.ControlLines.Count > 3;
            return false;
        }

        protected void RemoveSelectedStructuralElements()
        {
            while (_selectedStructuralElements.Count > 0) {
                // Unselecting first removes the gizmo from the canvas before the element itself is
                // destroyed.
                FPElement elm = _selectedStructuralElements.GetKeyAt(0) as FPElement;
                this.UnselectStructuralElement(elm);
                elm.Destroy();
            }
        }

        internal override void OnGeneral_Delete()
        {
            // Delete is ignored while points are being dragged, but the auto tools still run.
            if (!_isPointDragging) {
                if (_selectedStructuralElements.Count > 0) {
                    this.RemoveSelectedStructuralElements();
                }
                else if (_currControlPoints.Count > 0) {
                    this.RemoveSelectedControlPoints();
                }
                else if (_currControlLines.Count > 0) {
                    this.RemoveSelectedControlLines();
                }
                else {
                    var lst = CurrentFootPrint.GetSelectedDrawings().ToList();
                    while (lst.Count > 0) {
                        FPDrawing d = lst[0];
                        lst.RemoveAt(0);

                        // Lets the drawing's own tool clean up its data first, such as FPToolDuct
                        // removing the duct from the plan.
                        FPTool tool = FPTool.GetRegisteredToolFromType(d.CustomToolType);
                        if (tool != null) {
                            tool.OnDeleting();
                        }

                        // Passes true only when d is the only drawing found for its control
                        // points, and false when another drawing shares them.
                        if (FPDrawing.GetDrawingsByControlPoints(d.ControlPoints).Count() == 1)
                            CurrentFootPrint.RemoveDrawing(d, true);
                        else
                            CurrentFootPrint.RemoveDrawing(d, false);
                    }
                    // Runs once after all selected drawings are gone.
                    FootPrint.CleanUpControlLayer();
                }
            }
            TriggerAutoTools();
        }

        internal override void OnControlPointShape_MouseEnter(System.Windows.Shapes.Shape sender, System.Windows.Input.MouseEventArgs e)
        {
            // No hover highlight during a point drag, so the fill of dragged points does not
            // flicker.
            if (!_isPointDragging)
                sender.Fill = FPStyleManager.BrushControlPointFillHighlighted;
        }

        internal override void OnControlPointShape_MouseLeave(System.Windows.Shapes.Shape sender, System.Windows.Input.MouseEventArgs e)
        {
            // On leave, a point in the current selection gets the selected fill back; any other
            // point gets the plain fill.
            sender.Fill = _currControlPoints.Count((ControlPoint cp) => cp.Shape == sender) == 0 
                ? FPStyleManager.BrushControlPointFill : FPStyleManager.BrushControlPointFillSelected;
        }

        protected void SelectStructuralElement(FPElement elm)
        {
            // Already selected elements are skipped, so each element has at most one gizmo.
            if (!_selectedStructuralElements.ContainsKey(elm)) {
                Rect r = elm.GetBounds();
                Rectangle gizmo = new Rectangle();

                // The gizmo is sized to the element's bounds only when those bounds are not empty.
                if (!r.IsEmpty) {
                    gizmo.Width = r.Width;
                    gizmo.Height = r.Height;

                }

                gizmo.Fill = FPStyleManager.BrushGizmoSelectionFill;
                gizmo.Stroke = FPStyleManager.BrushGizmoSelectionStroke;
                gizmo.StrokeThickness = FPStyleManager.GizmoSelectionStrokeThickness;
                // Clicks pass through the gizmo to the element beneath it.
                gizmo.IsHitTestVisible = false;
                this.AlignGizmoShapeByStructuralElement(gizmo, elm);

                CurrentFootPrint.GizmoLayer.Children.Add(gizmo);
                _selectedStructuralElements.Add(elm, gizmo);
            }
        }

        protected void UnselectStructuralElement(FPElement elm)
        {
            if (_selectedStructuralElements.ContainsKey(elm)) {
                var gizmo = _selectedStructuralElements.GetValue(elm) as Shape;
                if (gizmo != null) {
                    VisualHelper.RemoveFromParent(gizmo);
                }
                _selectedStructuralElements.Remove(elm);
            }
        }

        protected void UnselectAllStructuralElements()
        {
            while (_selectedStructuralElements.Count > 0) {
                this.UnselectStructuralElement(_selectedStructuralElements.GetKeyAt(0) as FPElement);
            }
        }

        private void AlignGizmoShapeByStructuralElement(Shape gizmo, FPElement elm)
        {
            if (gizmo != null && elm != null) {
                // The gizmo copies the element's transforms and canvas position, so it overlays
                // the element wherever it is dragged.
                gizmo.RenderTransform = elm.RenderTransform;
                gizmo.LayoutTransform = elm.LayoutTransform;
                Canvas.SetLeft(gizmo, elm.X);
                Canvas.SetTop(gizmo, elm.Y);
            }
        }

        private void UpdateGizmoShapeByStructuralElement(FPElement elm)
        {
            if (_selectedStructuralElements.ContainsKey(elm)) {
                var gizmo = _selectedStructuralElements.GetValue(elm) as Shape;
                if (gizmo != null) {
                    this.AlignGizmoShapeByStructuralElement(gizmo, elm);
                }
            }
        }

        protected void UnselectAll()
        {
            UnselectAllPoints();
            UnselectAllControlLines();
            UnselectAllStructuralElements();
            if (CurrentFootPrint != null)
                CurrentFootPrint.UnselectAllDrawings();
            UpdatePropertiesWindow();
        }

        /// <summary>
        /// Update the properties window by the selected object on the canvas.
        /// The selected object must implement the IPropertyControlHandler interface.
        /// </summary>
        protected void UpdatePropertiesWindow()
        {
            // Shows one selected structural element first; otherwise one selected line, taken from
            // ControlLine.GetSelectedLines rather than this tool's list; otherwise one selected
            // drawing; otherwise an empty window.
            if (_selectedStructuralElements.Count == 1) {                
                this.UpdatePropertiesWindow(_selectedStructuralElements.GetKeyAt(0) as IPropertyControlHandler);
            } else {
                List<ControlLine> l = ControlLine.GetSelectedLines().ToList();
                if (l.Count == 1) {                    
                    this.UpdatePropertiesWindow(l[0] as IPropertyControlHandler);
                } else {
                    List<FPDrawing> d = FPDrawing.GetSelectedDrawings().ToList();
                    if (d.Count == 1) {                        
                        this.UpdatePropertiesWindow(d[0] as IPropertyControlHandler);
                    } else {                        
                        FPManager.PropertiesWindow.ContentElement = null;
                    }
                }
            }            
        }

        /// <summary>
        /// A null handler, including an item that does not implement IPropertyControlHandler,
        /// clears the window.
        /// </summary>
        protected void UpdatePropertiesWindow(IPropertyControlHandler ctrlHandler)
        {
            if (ctrlHandler != null)
                FPManager.PropertiesWindow.ContentElement = ctrlHandler.GetPropertyControl();
            else
                FPManager.PropertiesWindow.ContentElement = null;
        }

        internal override void OnStructuralElement_MouseLeftButtonDown(FPElement sender, MouseButtonEventArgs e)
        {
            // Marks the click as handled so the footprint's mouse down that follows does not undo
            // this selection.
            _structuralElementHandledEvent = true;
            this.UnselectAll();
            CurrentFootPrint.UnselectAllDrawings();

            if (sender != null) {
                this.SelectStructuralElement(sender);
                this.StartDragStructuralElement();
            }
        }

        internal override void OnStructuralElement_MouseLeftButtonUp(FPElement sender, MouseButtonEventArgs e)
        {
            if (_isStructuralElementDragging) {
                this.EndDragStructuralElement();
            }
            UpdatePropertiesWindow();
        }

        /// <summary>
        /// A redrawn element loses its selection and gizmo, so no gizmo is left on stale bounds.
        /// </summary>
        internal override void OnStructuralElement_Redrawn(FPElement sender, EventArgs e)
        {
            if (sender != null) {
                this.UnselectStructuralElement(sender);
            }
        }
    }
}
