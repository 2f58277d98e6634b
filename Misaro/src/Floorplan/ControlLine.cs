using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using Misaro.Utils;
using Misaro.Floorplan.StructuralElements;

namespace Misaro.Floorplan {
    /// <summary>
    /// Control line connects two control points
    /// </summary>
    public class ControlLine: ControlPointSegment {

        /// <summary>
        /// All control lines list
        /// </summary>
        static List<ControlLine> _allControlLines = new List<ControlLine>();

        /// <summary>
        /// All control lines list
        /// </summary>
        public static List<ControlLine> AllControlLines {
            get { return ControlLine._allControlLines; }
            private set { ControlLine._allControlLines = value; }
        }

        /// <summary>
        /// Line
        /// </summary>
        public Line Line { get; private set; }

        /// <summary>
        /// FootPrint current control line is belong to
        /// </summary>
        public FootPrint ParentFootPrint { get; protected set; }

        public override bool IsSelected {
            get {
                return base.IsSelected;
            }
            set {
                base.IsSelected = value;
                // The stroke is reassigned on every set, even if the value is unchanged.
                Line.Stroke = (value) ? FPStyleManager.BrushControlLineStrokeHighlighted : FPStyleManager.BrushControlLineStroke;
            }
        }

        /// <summary>
        /// Structural Elements
        /// </summary>
        public List<FPElement> StructuralElements { get; private set; }

        /// <summary>
        /// Create a control line with a line. CPs of segment are not created.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="cp1"></param>
        /// <param name="cp2"></param>
        /// <param name="parentFootPrint"></param>
        protected ControlLine(Line line, ControlPoint cp1, ControlPoint cp2, FootPrint parentFootPrint) : base(cp1, cp2) {
            // The element list exists before the line becomes visible to other code through
            // AllControlLines.
            this.StructuralElements = new List<FPElement>();
            Line = line;
            ParentFootPrint = parentFootPrint;
            // Registered globally for lookups; it stays listed until Destroy.
            ControlLine.AllControlLines.Add(this);
        }

        /// <summary>
        /// Create a control line if the given CPs doesn't exist
        /// </summary>
        /// <param name="fp"></param>
        /// <param name="cp1"></param>
        /// <param name="cp2"></param>
        /// <returns></returns>
        public static ControlLine Create(FootPrint fp, ControlPoint cp1, ControlPoint cp2) {
            ControlLine cl;
            // An existing line between the two points, in either order, is returned as is, even if
            // it belongs to another footprint. In that case fp is not used.
            if (null != (cl = ControlLine.GetControlLineByControlPoints(cp1, cp2))) {
                return (cl);
            }
            if (null != fp) {
                return new ControlLine(fp.CreateControlLineShape(cp1.Vertix, cp2.Vertix), cp1, cp2, fp);
            }
            // Reached only when no line exists and fp is null.
            return null;
        }

        /// <summary>
        /// Find control line by shape
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static ControlLine GetControlLineByShape(Line line) {
            foreach (ControlLine cl in ControlLine.AllControlLines) {
                if (cl.Line == line) {
                    return cl;
                }
            }
            return null;
        }

        /// <summary>
        /// Find control line by two control points
        /// </summary>
        /// <param name="cp1"></param>
        /// <param name="cp2"></param>
        /// <returns></returns>
        public static ControlLine GetControlLineByControlPoints(ControlPoint cp1, ControlPoint cp2) {
            foreach (ControlLine cl in ControlLine.AllControlLines) {
                // The match ignores direction, so (a, b) and (b, a) find the same line.
                if ((cl.CP1 == cp1 && cl.CP2 == cp2) || (cl.CP1 == cp2 && cl.CP2 == cp1)) {
                    return cl;
                }
            }
            return null;
        }

        /// <summary>
        /// Get all of control lines between the given control points.
        /// Control lines are not necessarily closed.
        /// </summary>
        /// <param name="cps">Control Points</param>
        /// <returns>Control Lines</returns>
        public static List<ControlLine> GetControlLinesBetweenControlPoints(List<ControlPoint> cps) {
            List<ControlLine> cls = new List<ControlLine>();
            foreach(ControlLine cl in ControlLine.AllControlLines) {
                // Both endpoints must be in the list; lines touching only one are excluded.
                if (cps.Contains(cl.CP1) && cps.Contains(cl.CP2)) {
                    cls.Add(cl);
                }
            }
            return cls;
        }

        /// <summary>
        /// Get control point as End Point 
        /// </summary>
        /// <param name="cpStart"></param>
        /// <returns></returns>
        public static ControlPoint GetEndPointByStartPoint(ControlPoint cpStart) {
            foreach (ControlLine cl in ControlLine.AllControlLines) {
                // Only CP1 is compared, so direction matters. The first line in list order wins.
                if (cl.CP1 == cpStart) {
                    return cl.CP2;
                }
            }
            return null;
        }

        /// <summary>
        /// Current control line contains the given control point
        /// </summary>
        /// <param name="cp"></param>
        /// <returns></returns>
        public bool Contains(ControlPoint cp) {
            return CP1 == cp || CP2 == cp;
        }

        /// <summary>
        /// Get control lines which are selected currently. The line is highlighted, more than one line could be selected at once.
        /// </summary>
        /// <returns></returns>
        public static List<ControlLine> GetSelectedLines() {
            return ControlLine.AllControlLines.Where((cl) => { return (cl.IsSelected); }).ToList();
        }

        /// <summary>
        /// Remove and delete structural elements
        /// </summary>
        protected void RemoveStructuralElements() {
            // The element is taken off the list before Destroy and index 0 is re-read each pass.
            // This keeps the loop correct if Destroy leads to StructuralElement_Deleted, which
            // then finds nothing to remove.
            while (this.StructuralElements.Count > 0) {
                FPElement fpe = this.StructuralElements[0];
                this.StructuralElements.RemoveAt(0);
                fpe.Destroy();
            }
        }

        /// <summary>
        /// Notify structural elements to redraw themself when CP updated
        /// </summary>
        public void Redraw() {
            //this line
            this.Line.X1 = this.CP1.Vertix.X;
            // CP1 and CP2 must still be set; calling this after Destroy fails.
            this.Line.Y1 = this.CP1.Vertix.Y;
            this.Line.X2 = this.CP2.Vertix.X;
            this.Line.Y2 = this.CP2.Vertix.Y;
            // structural elements
            this.StructuralElements.ForEach((se) => { se.Redraw(); });
        }

        /// <summary>
        /// Clone a control line on the fpTarget
        /// </summary>
        /// <param name="cpCloned1"></param>
        /// <param name="cpCloned2"></param>
        /// <param name="fpTarget"></param>
        /// <returns></returns>
        public virtual ControlLine Clone(ControlPoint cpCloned1, ControlPoint cpCloned2, FootPrint fpTarget) {
            // If the cloned points are already connected, the existing line is returned.
            // Structural elements are not copied here.
            return ControlLine.Create(fpTarget, cpCloned1, cpCloned2);
        }

        /// <summary>
        /// Add a structural element and synchronize with foot print
        /// </summary>
        /// <param name="se"></param>
        protected void AddStructuralElement(FPElement se) {
            // The element is registered with both the line and the footprint before Redraw, so it
            // can draw against this line. The Deleted subscription follows.
            this.StructuralElements.Add(se);
            this.ParentFootPrint.AddStructuralElement(se);
            se.Redraw();
            se.Deleted += StructuralElement_Deleted;
        }

        /// <summary>
        /// Remove from visual tree, control lines list and remove structural elements
        /// </summary>
        public override void Destroy() {
            // Elements are removed before base.Destroy clears CP1 and CP2 and raises Removed.
            VisualHelper.RemoveFromParent(this.Line);
            if (ControlLine.AllControlLines.Contains(this)) {
                ControlLine.AllControlLines.Remove(this);
                
            }
            this.RemoveStructuralElements();
            base.Destroy();
        }

        protected void StructuralElement_Deleted(object sender, EventArgs e) {
            FPElement f = sender as FPElement;
            // The Contains check ignores elements no longer held by this line, including ones
            // already removed by RemoveStructuralElements.
            if (null != f && this.StructuralElements.Contains(f)) {
                this.StructuralElements.Remove(f);
            }
        }
    }
}
