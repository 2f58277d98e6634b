/*
 * Represents one polygon on a footprint, defined by an ordered ring of control points, with
 * control lines joining each point to the next and the last back to the first. Every constructed
 * drawing joins a static registry, which the static lookups search to find drawings by shape,
 * control point, control line or structural element, until Destroy removes it. Point events drive
 * updates: a change triggers Redraw, which rebuilds the polygon from the point list, redraws the
 * lines, lets subclasses arrange extras and raises Redrawn; a removal also rebuilds the lines
 * first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;
using System.Linq;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using Misaro.Utils;
using BelmeVan.Imaging;

namespace Misaro.Floorplan
{
    public class FPDrawing
    {
        /// <summary>
        /// Shared by all drawings and subclasses; filled by the constructor and emptied only by
        /// Destroy, so a drawing that is never destroyed is still found by every static lookup.
        /// </summary>
        static protected List<FPDrawing> AllDrawings = new List<FPDrawing>();
        private Polygon _drawing;
        /// <summary>
        /// Set once Create has styled the polygon and added it to the footprint, so a later Create
        /// call only replaces and subscribes the control points.
        /// </summary>
        protected bool _drawingCreated;
        protected bool _selected;

        /// <summary>
        /// Created on first access, so the getter returns null only if null was assigned through
        /// the setter.
        /// </summary>
        public Polygon Drawing
        {
            get
            {
                if (_drawing == null)
                    _drawing = new Polygon();
                return _drawing;
            }
            set { _drawing = value; }
        }
        public FootPrint ParentFootPrint { get; private set; }
        public List<ControlPoint> ControlPoints { get; private set; }
        public List<ControlLine> ControlLines { get; private set; }
        /// <summary>
        /// Setting goes through the virtual SetSelect, so subclasses can restyle; the getter
        /// returns the flag SetSelect stores.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set { SetSelect(value); }
        }

        /// <summary>
        /// Fabric method
        /// </summary>
        public static FPDrawing CreateFromRawData(List<ControlPointRawData> pointData, FootPrint parentFootPrint)
        {
            return new FPDrawing(CreateControlPoints(pointData, parentFootPrint), parentFootPrint);
        }

        /// <summary>
        /// Order matters: Create fills ControlPoints, which CreateControlLines needs, and the
        /// context menu and double-click binding attach to the polygon Create has styled. Create
        /// runs before ControlLines is assigned, so an override of Create cannot use ControlLines.
        /// The binding passes this drawing as parameter to the DrawingProperties command.
        /// </summary>
        public FPDrawing(IEnumerable<ControlPoint> points, FootPrint parentFootPrint)
        {
            ParentFootPrint = parentFootPrint;
            this.Create(points);
            this.ControlLines = new List<ControlLine>();
            this.CreateControlLines();
            _selected = false;
            AllDrawings.Add(this);
            CreateContextMenu();
            // Add mouse bindings for the drawing
            MouseBinding mb = new MouseBinding(FloorplanCommands.DrawingProperties, new MouseGesture(MouseAction.LeftDoubleClick));
            mb.CommandParameter = this;
            Drawing.InputBindings.Add(mb);
        }

        /// <summary>
        /// Reuses an existing menu, appends Delete, then lets subclasses add their entries after
        /// it.
        /// </summary>
        private void CreateContextMenu()
        {
            if (Drawing.ContextMenu == null)
            {
                Drawing.ContextMenu = new ContextMenu();
                Drawing.ContextMenu.SnapsToDevicePixels = true;
            }
            AddCommandContextMenuItem(ApplicationCommands.Delete, string.Empty, "/Images/DeleteHS.png");
            CreateCustomContextMenuEntries();
        }

        protected virtual void CreateCustomContextMenuEntries()
        {
        }

        /// <summary>
        /// With an empty header, WPF's MenuItem falls back to the RoutedUICommand's text. The
        /// single-space InputGestureText keeps the item from showing the command's key gesture. The
        /// command's binding is attached to the item itself, with this drawing as the command
        /// parameter.
        /// </summary>
        protected void AddCommandContextMenuItem(RoutedUICommand command, string header, string icon)
        {
            MenuItem mi = new MenuItem();
            mi.SnapsToDevicePixels = true;
            mi.Command = command;
            mi.CommandParameter = this;
            mi.CommandBindings.Add(FloorplanCommandBindings.GetCommandBinding(command));
            if (header != null && header != string.Empty)
                mi.Header = header;
            if (icon != null && icon != string.Empty)
                mi.Icon = ImageHelper.GetImageFromLocalAssembly(icon);
            mi.InputGestureText = " ";
            Drawing.ContextMenu.Items.Add(mi);
        }

        protected void AddContextMenuSeparator()
        {
            Separator s = new Separator();
            s.SnapsToDevicePixels = true;
            Drawing.ContextMenu.Items.Add(s);
        }
        
        /// <summary>
        /// Takes a list copy of the given points, then subscribes to each point's Changed and
        /// Removed events and appends its vertex to the polygon.
        /// </summary>
        protected virtual void Create(IEnumerable<ControlPoint> controlPoints)
        {
            if (!_drawingCreated)
            {
                Drawing.Points.Clear();

                Drawing.Stroke = FPStyleManager.BrushWall;
                Drawing.Fill = FPStyleManager.BrushRoomInside;
                Drawing.StrokeThickness = FPStyleManager.WallThickness;
                Drawing.StrokeStartLineCap = PenLineCap.Round;
                Drawing.StrokeEndLineCap = PenLineCap.Round;

                ParentFootPrint.AddDrawing(this);

                _drawingCreated = true;
            }

            ControlPoints = controlPoints.ToList();

            foreach (ControlPoint cp in ControlPoints)
            {
                this.InitControlPoint(cp);
            }
        }

        /// <summary>
        /// Appends the vertex at the end of the polygon's points; callers inserting mid-list rely
        /// on a later Redraw to restore the order.
        /// </summary>
        protected void InitControlPoint(ControlPoint cp)
        {
            cp.Changed += ControlPoint_Changed;
            cp.Removed += ControlPoint_Removed;
            this.Drawing.Points.Add(cp.Vertix);
        }

        /// <summary>
        /// Keeps each raw entry's id, unlike the overload taking plain points; each point gets a
        /// new shape from the footprint.
        /// </summary>
        protected static List<ControlPoint> CreateControlPoints(IEnumerable<ControlPointRawData> pointData, FootPrint parentFootPrint)
        {
            List<ControlPoint> controlPoints = new List<ControlPoint>();
            foreach (ControlPointRawData cpData in pointData)
            {
                controlPoints.Add(new ControlPoint(parentFootPrint.CreateControlPointShape(cpData.Vertix), cpData.Vertix, cpData.Id));
            }
            return controlPoints;
        }

        /// <summary>
        /// Uncached version - max caching should theorethically be done by the caller!
        /// </summary>
        protected static IEnumerable<ControlPoint> CreateControlPoints(IEnumerable<Point> vertices, FootPrint parentFootPrint)
        {
            // Each enumeration of the result makes new ControlPoint objects and shapes, so it
            // should be enumerated once; no id is passed for these points.
            foreach (Point vertix in vertices)
            {
                yield return new ControlPoint(parentFootPrint.CreateControlPointShape(vertix), vertix);
            }
        }

        #region Control Lines
        protected void CreateControlLines()
        {
            ControlLines.Clear();
            if (this.ControlPoints.Count > 2)
            {
                int len = this.ControlPoints.Count;
                for (int i = 0; i < len; i++)
                {
                    CreateControlLine(this.ControlPoints[i], this.ControlPoints[(i + 1) % len]);
                }
            }
        }

        /// <summary>
        /// A null result or a line already in the list is skipped, so the drawing never holds the
        /// same line twice or subscribes to it twice.
        /// </summary>
        protected virtual void CreateControlLine(ControlPoint cpFrom, ControlPoint cpTo)
        {
            ControlLine cl = ControlLine.Create(ParentFootPrint, cpFrom, cpTo);
            if (cl != null && !ControlLines.Contains((cl)))
            {
                cl.Removed += ControlLine_Removed;
                ControlLines.Add(cl);
            }
        }

        /// <summary>
        /// if a control point of this drawing is changed (moved), this also changes the geometry of
        /// the connected lines
        /// </summary>
        protected void UpdateControlLines()
        {
            ControlLines.ForEach(c => c.Redraw());
        }
        #endregion Control Lines

        /// <summary>
        /// The two points are located by index and the new one goes after the lower index; when
        /// they are the first and the last point, it goes after the last, closing the ring. Example
        /// with 5 points, len 4: indices 4 and 0 call InsertPoint(4), placing it at index 5;
        /// indices 2 and 1 call InsertPoint(1), placing it at index 2. Returns false when either
        /// point is not in this drawing.
        /// </summary>
        public bool InsertPointBetween(ControlPoint cp1, ControlPoint cp2, ControlPoint cpToInsert)
        {
            int len = ControlPoints.Count - 1;
            int pos1, pos2;
            if ((pos1 = ControlPoints.IndexOf(cp1)) != -1)
            {
                if ((pos2 = ControlPoints.IndexOf(cp2)) != -1)
                {
                    if ((pos1 == len && pos2 == 0) || (pos1 == 0 && pos2 == len))
                    {
                        return InsertPoint(len, cpToInsert);
                    }
                    else
                    {
                        return InsertPoint(Math.Min(pos1, pos2), cpToInsert);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// pos must be an existing index; the point is inserted after it, at pos + 1. On success
        /// the lines are rebuilt for the new ring and Redraw restores the polygon's order, since
        /// InitControlPoint appended the vertex at the end.
        /// </summary>
        public bool InsertPoint(int pos, ControlPoint cpToInsert)
        {
            if (pos >= 0 && pos < ControlPoints.Count)
            {
                try
                {
                    ControlPoints.Insert(pos + 1, cpToInsert);
                    InitControlPoint(cpToInsert);
                }
                catch
                {
                    return false;
                }
                CreateControlLines();
                Redraw();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The polygon is rebuilt from scratch so it matches ControlPoints in order and count.
        /// </summary>
        public virtual void Redraw()
        {
            this.Drawing.Points.Clear();
            foreach (ControlPoint cp in this.ControlPoints)
            {
                this.Drawing.Points.Add(cp.Vertix);
            }
            this.UpdateControlLines();
            this.ArrangeElements();
            // Redrawn starts with an empty delegate, so Invoke has a target even without
            // subscribers.
            this.Redrawn.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Selecting shows the drawing's control points and deselecting hides them.
        /// </summary>
        protected virtual void SetSelect(bool select)
        {
            if (select)
                ControlPoints.ForEach(cp => cp.IsVisible = true);
            else
                ControlPoints.ForEach(cp => cp.IsVisible = false);
            _selected = select;
        }

        protected virtual void RemoveAllVisuals()
        {
            Drawing.Points.Clear();
            VisualHelper.RemoveFromParent(Drawing);
        }

        /// <summary>
        /// remove visual elementes and all other stuff, like control points, if necessary
        /// </summary>
        /// <param name="affectControlElements">defines, wether control points and lines are affected too</param>
        public void Destroy(bool affectControlElements)
        {
            // With affectControlElements false, the points and lines are only dropped from this
            // drawing's lists, not destroyed.
            RemoveAllVisuals();
            if (affectControlElements)
            {
                RemoveControlElements();
            }
            else
            {
                ControlLines.Clear();
                ControlPoints.Clear();
            }
            if (AllDrawings.Contains(this))
                AllDrawings.Remove(this);
        }

        /// <summary>
        /// ControlPoint.Destroy must raise Removed so that ControlPoint_Removed takes the point out
        /// of ControlPoints; that removal is what ends the loop.
        /// </summary>
        private void RemoveControlElements()
        {
            ControlLines.Clear();
            while (ControlPoints.Count > 0)
            {
                ControlPoints[0].Destroy();
            }
        }

        public virtual void ArrangeElements()
        {
        }

        /// <summary>
        /// Compares by reference; returns null when no point of this drawing owns the shape.
        /// </summary>
        public ControlPoint GetControlPointByShape(Shape shape)
        {
            foreach (ControlPoint cp in this.ControlPoints)
            {
                if (cp.Shape == shape)
                    return cp;
            }
            return null;
        }

        public bool HasControlPointWithShape(Shape shape)
        {
            return (GetControlPointByShape(shape) != null);
        }

        public ControlLine GetControlLineByShape(Line line)
        {
            foreach (ControlLine cl in this.ControlLines)
            {
                if (cl.Line == line)
                    return cl;
            }
            return null;
        }

        public bool HasControlLineWithShape(Line line)
        {
            return (GetControlLineByShape(line) != null);
        }

        public event EventHandler<EventArgs> Redrawn = delegate { };

        public virtual string WarningMessageVertixCount
        {
            get { return Properties.Resources.FP_Warning_DeleteVertixCount; }
        }

        public virtual Type CustomToolType
        {
            get { return null; }
        }

        /// <summary>
        /// creates a clone of this drawing and all its controlpoints (and adds it to the footprint passed to the function)
        /// </summary>
        /// <param name="relatedCPs">dictionary, where keys are the original controlpoints (corresponding to this drawing's points) and values are the new control points (corresponding to the points of this drawing and contained in the target footprint)</param>
        public virtual FPDrawing Clone(Dictionary<ControlPoint, ControlPoint> relatedCPs, FootPrint fpTarget)
        {
            // Returns null when any control point has no counterpart in relatedCPs; otherwise the
            // new drawing uses the mapped points, in the same order, on fpTarget.
            List<ControlPoint> cps = GetClonedControlPoints(relatedCPs);
            if (cps != null)
                return new FPDrawing(cps, fpTarget);
            else
                return null;
        }

        /// <summary>
        /// Stops at the first point missing from the map and returns null, so a partial clone is
        /// never built.
        /// </summary>
        protected List<ControlPoint> GetClonedControlPoints(Dictionary<ControlPoint, ControlPoint> relatedCPs)
        {
            List<ControlPoint> cps = new List<ControlPoint>();
            foreach (ControlPoint oldCp in this.ControlPoints)
            {
                if (relatedCPs.ContainsKey(oldCp))
                    cps.Add(relatedCPs[oldCp]);
                else
                    return null;
            }
            return cps;
        }

        /// <summary>
        /// Subclasses override this to route the change elsewhere, as DuctDrawing does through its
        /// DuctData.
        /// </summary>
        protected virtual void ControlPoint_Changed(object sender, EventArgs e)
        {
            Redraw();
        }

        /// <summary>
        /// Removes the point, unsubscribes, then rebuilds the ring from the remaining points; below
        /// three points no lines remain.
        /// </summary>
        protected virtual void ControlPoint_Removed(object sender, EventArgs e)
        {
            ControlPoint cp = sender as ControlPoint;
            if (cp != null)
            {
                if (ControlPoints.Contains(cp))
                    ControlPoints.Remove(cp);
                cp.Removed -= ControlPoint_Removed;
                CreateControlLines();
                Redraw();
            }
        }

        /// <summary>
        /// Only a line still in the list is unsubscribed and removed, so a repeated event is
        /// ignored.
        /// </summary>
        protected virtual void ControlLine_Removed(object sender, EventArgs e)
        {
            ControlLine cl = sender as ControlLine;
            if (cl != null)
            {
                if (ControlLines.Contains(cl))
                {
                    cl.Removed -= ControlLine_Removed;
                    ControlLines.Remove(cl);
                }
            }
        }

        /// <summary>
        /// given a structural element, returns the drawing containing that element. Is like a "reverse way" through the graph
        /// </summary>
        public static FPDrawing GetDrawingFromStructuralElement(StructuralElements.FPElement elm)
        {
            // Returns the first registered drawing that has a control line holding the element, or
            // null.
            foreach (FPDrawing d in AllDrawings)
            {
                foreach (ControlLine cl in d.ControlLines)
                {
                    if (cl.StructuralElements.Contains(elm))
                        return d;
                }
            }
            return null;
        }

        /// <summary>
        /// Lazy: the registry is scanned while the caller enumerates, so creating or destroying
        /// drawings during that enumeration makes the List throw.
        /// </summary>
        public static IEnumerable<FPDrawing> GetDrawingsByControlLine(ControlLine cLine)
        {
            foreach (FPDrawing d in AllDrawings)
            {
                if (d.ControlLines.Contains(cLine))
                    yield return d;
            }
        }

        public static IEnumerable<FPDrawing> GetDrawingsByControlPoint(ControlPoint cp)
        {
            foreach (FPDrawing d in AllDrawings)
            {
                if (d.ControlPoints.Contains(cp))
                    yield return d;
            }
        }

        /// <summary>
        /// Runs eagerly and collects each drawing touching any of the points once, ordered by the
        /// first point that matched it.
        /// </summary>
        public static IEnumerable<FPDrawing> GetDrawingsByControlPoints(IEnumerable<ControlPoint> cps)
        {
            List<FPDrawing> drawings = new List<FPDrawing>();
            foreach (ControlPoint cp in cps)
            {
                foreach (FPDrawing d in AllDrawings)
                {
                    if (d.ControlPoints.Contains(cp) && !drawings.Contains(d))
                        drawings.Add(d);
                }
            }
            return drawings;
        }

        public static List<FPDrawing> GetSelectedDrawings()
        {
            return AllDrawings.Where(d => d.Selected).ToList();
        }

        public static FPDrawing GetDrawingByShape(Polygon shape)
        {
            return AllDrawings.FirstOrDefault(d => d.Drawing == shape);
        }
    }
}
