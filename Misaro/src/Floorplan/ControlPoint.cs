using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Misaro.Utils;
using BelmeVan;
using BelmeVan.Core;

namespace Misaro.Floorplan {
    /// <summary>
    /// Every instance adds itself to the static AllControlPoints list when constructed and stays
    /// there until Destroy is called.
    /// </summary>
    public class ControlPoint {

        /// <summary>
        /// Shape
        /// </summary>
        public Shape Shape {
            get;
            private set;
        }

        protected Point _vertix;
        /// <summary>
        /// control point position
        /// </summary>
        public Point Vertix {
            get { return this._vertix; }
            set {
                _vertix = value;
                // Setting Vertix only repositions the shape; it does not raise Changed. Use MoveTo
                // when listeners must be notified.
                UpdateShape();
            }
        }

        /// <summary>
        /// Id of Control Point
        /// </summary>
        public uint Id {
            get;
            private set;
        }

        /// <summary>
        /// X position
        /// </summary>
        public double X {
            get { return Vertix.X; }
        }

        /// <summary>
        /// Y
        /// </summary>
        public double Y {
            get { return Vertix.Y; }
        }

        /// <summary>
        /// Is this Control Point visible in draw
        /// </summary>

        private bool _isVisible = true;
        public bool IsVisible {

            get { return (this._isVisible); }

            set {
                if (this._isVisible != value) {
                    this._isVisible = value;
                    if (null != this.Shape) {
                        // show/hide the shape on main_canvas
                        this.Shape.Opacity = this._isVisible ? 1 : 0;
                    }
                }
            }

        }

        /// <summary>
        /// If the CP is highlighted.
        /// </summary>
        private bool _isHighlighted;
        public bool IsHighlighted {

            get { return (this._isHighlighted); }

            set {
                // Clearing the highlight restores the plain fill even when the point is selected,
                // because both flags write the same Fill.
                if (this._isHighlighted != value) {
                    this._isHighlighted = value;
                    if (null != this.Shape) {
                        //UI effect indicates mouse highlight
                        this.Shape.Fill = this._isHighlighted ? 
                            FPStyleManager.BrushControlPointFillHighlighted : 
                            FPStyleManager.BrushControlPointFill;
                    }
                }
            }

        }
        private bool _isSelected;
        public bool IsSelected {
            get { return (this._isSelected); }

            set {
                // Selected and UnSelected fire only on an actual state change. Repeating the same
                // value does nothing.
                if (this._isSelected != value) {
                    this._isSelected = value;
                    if (this._isSelected) {
                        // UI effect indicates cp is selected
                        if(null != this.Shape ) {
                            this.Shape.Fill = FPStyleManager.BrushControlPointFillSelected;
                        }
                        // event SELECTED
                        this.Selected.Invoke(this, new EventArgs());
                    } else {
                        // UI effect indicates cp is not selected
                        if (null != this.Shape) {
                            this.Shape.Fill = FPStyleManager.BrushControlPointFill;
                        }
                        // event unselected
                        this.UnSelected.Invoke(this, new EventArgs());
                    }
                }
            }

        }

        /// <summary>
        /// Get all of highlighted control points
        /// </summary>
        public static IEnumerable<ControlPoint> HighlightedControlPoints {
            get {
                // The query is lazy and is re-evaluated against the current list on every
                // enumeration.
                return ControlPoint.AllControlPoints.Where((cp) => { return cp.IsHighlighted; });
            }
        }

        // event Removed
        public event EventHandler<EventArgs> Removed = delegate { };
        // event selected
        public event EventHandler<EventArgs> Selected = delegate { };
        // event unselected
        public event EventHandler<EventArgs> UnSelected = delegate { };
        // event changed when x or y props change
        public event EventHandler<EventArgs> Changed = delegate { };

        /// <summary>
        /// The auto id is one above the highest existing id.
        /// </summary>
        public ControlPoint(Shape shape, Point vertix): this(shape, vertix, CreateAutoId()) { }

        /// <summary>
        /// consructor create a floorplan.ControlPoint with a shape
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="vertix"></param>
        /// <param name="id"></param>
        public ControlPoint(Shape shape, Point vertix, uint id) {
             
            Shape = shape;
            Vertix = vertix;
            // A requested id that is already in use becomes 0 instead, so several points can share
            // id 0. GetControlPointById(0) returns only the first of them.
            Id = AllControlPoints.Count((cp) => { return cp.Id == id; }) == 0 ? id : 0 ;
            AllControlPoints.Add(this);
            
        }

        /// <summary>
        /// Generate vertix id across all control points
        /// </summary>
        /// <returns></returns>
        private static uint CreateAutoId() {
            // Example: existing ids {3, 7} give 8, and an empty list gives 1. Gaps left by removed
            // points are never reused.
            uint id = 0;
            foreach (ControlPoint cp in ControlPoint.AllControlPoints) {
                id = Math.Max(cp.Id, id);
            }
            return id + 1;
        }

        /// <summary>
        /// Find conrol point by shape
        /// </summary>
        /// <param name="shape"></param>
        /// <returns></returns>
        public static ControlPoint GetControlPointByShape(Shape shape) {
            foreach (ControlPoint cp in ControlPoint.AllControlPoints) {
                if (cp.Shape == shape) {
                    return cp;
                }
            }
            return null;
        }

        /// <summary>
        /// Find control point by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static ControlPoint GetControlPointById(uint id) {
            // Linear search in list order; the first match wins.
            foreach (ControlPoint cp in ControlPoint.AllControlPoints) {
                if (cp.Id == id) {
                    return cp;
                }
            }
            return null;
        }

        /// <summary>
        /// Move control point to a position 
        /// </summary>
        /// <param name="p"></param>
        public void MoveTo(Point p) {
            this.Vertix = p;
            // send changed event
            this.Changed.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Move control point to a position of x and y
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void MoveTo(double x, double y) {
            MoveTo(new Point(x, y));
        }

        /// <summary>
        /// Remove from Control Points List and clear it
        /// </summary>
        public void Destroy() {
            // The point is taken out of the visual tree and the list before Removed fires, so
            // segment handlers run on a detached point.
            VisualHelper.RemoveFromParent(this.Shape);

            if (AllControlPoints.Contains(this)) {
                AllControlPoints.Remove(this);
            }

            // Raised on every call, even if the point was already removed from the list.
            this.Removed.Invoke(this, new EventArgs());
        }

        public string VertixToString() {
            return SxConverter.PointToString(this.Vertix);
        }

        public static Point Parse(string s) {
            // Commas are rewritten as semicolons before conversion, so a comma-separated pair is
            // read like a semicolon-separated one.
            return SxConverter.StringToPoint(s.Replace(',', ';'));
        }

        protected void UpdateShape() {
            if (null != Shape) {
                // The offset of 6 centres a 12x12 shape on the vertex. Example: vertex (100, 50)
                // gives Left 94, Top 44.
                Canvas.SetLeft(Shape, X - 6);
                Canvas.SetTop(Shape, Y - 6);
            }
        }

        /// <summary>
        /// Create a control point with fpTarget
        /// </summary>
        /// <param name="fpTarget"></param>
        /// <returns></returns>
        public ControlPoint Clone(FootPrint fpTarget) {
            // The clone gets a new auto id, not this point's id, and a shape created by the target
            // footprint.
            return new ControlPoint(fpTarget.CreateControlPointShape(this.Vertix), this.Vertix);
        }

        /// <summary>
        /// All control points list
        /// </summary>
        public static List<ControlPoint> AllControlPoints = new List<ControlPoint>();

        /// <summary>
        /// Create a ControlPointList Id string from multiple control Ids
        /// </summary>
        /// <param name="cps"></param>
        /// <returns></returns>
        public static string ToIdString(IEnumerable<ControlPoint> cps) {
            string strIds = "";
            foreach (ControlPoint cp in cps) {
                // Example: ids 3, 7, 12 give "3;7;12". An empty sequence gives "".
                strIds = (strIds == "") ? SxNumber.ToInvariantString(cp.Id) : strIds + ";" + SxNumber.ToInvariantString(cp.Id);
            }
            return strIds;
        }

        /// <summary>
        /// Parse a control point id string into converable uints
        /// </summary>
        /// <param name="strIds"></param>
        /// <returns></returns>
        public static IEnumerable<uint> ParseIdString(string strIds) {
            // Empty entries are dropped, so "3;;7" gives 3 and 7, and "" yields nothing. Parsing
            // is deferred until enumeration.
            string[] strIdArray = strIds.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string sid in strIdArray) {
                yield return SxUInt32.ParseInvariant(sid);
            }
        }

        /// <summary>
        /// Find control points by control Points Id String
        /// </summary>
        /// <param name="strIds"></param>
        /// <returns></returns>
        public static IEnumerable<ControlPoint> GetControlPointsFromIdString(string strIds) {
            // Unknown ids are skipped silently. Order and duplicates from the string are kept.
            foreach (uint id in ParseIdString(strIds)) {
                ControlPoint cp = ControlPoint.GetControlPointById(id);
                if (null != cp) {
                    yield return cp;
                }
            }
        }
    }

    /// <summary>
    /// Raw data of floorplan.ControlPoint
    /// </summary>
    public struct ControlPointRawData {
        public Point Vertix;
        public uint Id;
        public ControlPointRawData(Point vertix, uint id) {
            Vertix = vertix;
            Id = id;
        }
    }
}
