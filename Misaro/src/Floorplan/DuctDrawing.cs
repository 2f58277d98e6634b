/*
 * Draws a duct as a polygon on a footprint and keeps its control points and a DuctData's vertex
 * list in step in both directions. Moving a control point copies all vertices into the duct; when
 * the duct raises VerticesChanged, differing vertices are written back to the control points and
 * the drawing is redrawn. A TextBlock caption showing the duct's UId sits on the footprint's info
 * layer and is centered on the polygon's center of mass once it has loaded. Removing the visuals
 * takes the caption away and drops the duct subscription.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Misaro.Data;
using Misaro.Floorplan.Tools;
using Misaro.Utils;

namespace Misaro.Floorplan
{
    public class DuctDrawing : FPDrawing
    {
        private DuctData _duct;

        /// <summary>
        /// Builds a new list on each access by filtering the shared registry of all drawings to the
        /// duct ones; the list is a snapshot, so later additions or removals are not reflected in
        /// it.
        /// </summary>
        public static List<DuctDrawing> AllDuctDrawings
        {
            get 
            {
                List<DuctDrawing> drawings = new List<DuctDrawing>();
                foreach (FPDrawing fpD in AllDrawings)
                {
                    DuctDrawing ductD = fpD as DuctDrawing;
                    if (ductD != null)
                        drawings.Add(ductD);
                }
                return drawings;
            }
        }

        public override string WarningMessageVertixCount
        {
            get { return Properties.Resources.FP_Warning_DeleteVertixCountDuct; }
        }

        public override Type CustomToolType
        {
            get { return typeof(FPToolDuct); }
        }

        /// <summary>
        /// The base constructor runs first, so the control points, lines and polygon already exist
        /// when the caption is created. With a null duct the caption stays empty and no
        /// subscription is made until the Duct getter creates one.
        /// </summary>
        public DuctDrawing(IEnumerable<ControlPoint> points, FootPrint parentFootPrint, DuctData duct) : base(points, parentFootPrint)
        {
            
            _duct = duct;

            TBCaption = new TextBlock();
            TBCaption.Loaded += Caption_Loaded;
            parentFootPrint.InfoLayer.Children.Add(TBCaption);

            if (_duct != null)
            {
                TBCaption.Text = _duct.UId.ToString();
                _duct.VerticesChanged += DuctVerticesChanged;
            }
        }

        public TextBlock TBCaption { get; private set; }

        /// <summary>
        /// Creates an empty DuctData and subscribes to it on first access when none was given, so
        /// ToString and ControlPoint_Changed always get a duct.
        /// </summary>
        public DuctData Duct
        {
            get
            {
                if (_duct == null)
                {
                    _duct = new DuctData();
                    _duct.VerticesChanged += DuctVerticesChanged;
                }
                return _duct;
            }
        }

        /// <summary>
        /// Centers the caption on the polygon's center of mass by shifting it left by half its
        /// width and up by half its height; any layout exception is swallowed, leaving the caption
        /// where it was.
        /// </summary>
        public override void ArrangeElements()
        {
            Point pInside = GeometryHelper.GetPolygonCenterOfMass(Drawing);
            if(TBCaption != null)
            {
                try
                {
                    TBCaption.Measure(new Size());
                    TBCaption.Arrange(new Rect());
                    double m = TBCaption.ActualHeight / 2;
                    Canvas.SetLeft(TBCaption, pInside.X - TBCaption.ActualWidth / 2);
                    Canvas.SetTop(TBCaption, pInside.Y - m);
                }
                catch
                { }
            }
        }

        protected override void RemoveAllVisuals()
        {
            VisualHelper.RemoveFromParent(TBCaption);
            if (_duct != null)
            {
                _duct.VerticesChanged -= DuctVerticesChanged;
            }
            base.RemoveAllVisuals();
        }

        protected override void SetSelect(bool select)
        {
            base.SetSelect(select);
            Drawing.Fill = (select ? FPStyleManager.BrushDrawingSelectedFill : FPStyleManager.BrushDuctInside);
        }

        /// <summary>
        /// Fabric method
        /// </summary>
        public static DuctDrawing CreateFromData(DuctData ductData, FootPrint parentFootPrint)
        {
            // The vertex sequence is produced lazily; Create in the base class turns it into a
            // list once, so each vertex gets exactly one ControlPoint.
            return new DuctDrawing(CreateControlPoints(ductData.Vertices, parentFootPrint), parentFootPrint, ductData);
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}: {2}", (base.ToString()), Properties.Resources.Translation_Duct, Duct.UId);
        }

        /// <summary>
        /// Copies every control point's position into the duct instead of redrawing here; the
        /// redraw follows from DuctVerticesChanged when the duct raises its event.
        /// </summary>
        protected override void ControlPoint_Changed(object sender, EventArgs e)
        {
            List<Point> vertices = new List<Point>();
            ControlPoints.ForEach(c => vertices.Add(c.Vertix));
            Duct.Vertices = vertices;
        }

        /// <summary>
        /// Sobald der Wert und die Beschriftung des Textblocks existiert --> Triggert Arrange.
        /// </summary>
        private void Caption_Loaded(object sender, RoutedEventArgs e)
        {
            TBCaption.Loaded -= Caption_Loaded;
            ArrangeElements();
        }

        /// <summary>
        /// Syncs only when both lists have the same length, matching by index, and reassigns just
        /// the points whose position differs; with differing counts nothing is copied.
        /// </summary>
        private void UpdateControlPointsFromDuctData()
        {
            if (ControlPoints.Count == Duct.Vertices.Count)
            {
                for (int i = 0; i < ControlPoints.Count; i++)
                {
                    if (!ControlPoints[i].Vertix.Equals(Duct.Vertices[i]))
                        ControlPoints[i].Vertix = Duct.Vertices[i];
                }
            }
        }

        private void DuctVerticesChanged(object sender, EventArgs e)
        {
            UpdateControlPointsFromDuctData();
            Redraw();
        }
    }
}
