using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Misaro.Utils;

namespace Misaro.Floorplan.StructuralElements
{
    /// <summary>
    /// Base of the elements that sit in a control line (wall), such as windows and doors. The
    /// element lies on the footprint's structural element layer, rotated along its line, and is
    /// placed from Offset and ElementWidth, both in meters measured from the line's CP1.
    /// </summary>
    public abstract class FPElement : FrameworkElement
    {
        private double _offset;
        private double _elementWidth;

        /// <summary>
        /// Outline of all structural elements.
        /// </summary>
        protected static readonly Pen ElementPen = CreateElementPen();

        /// <summary>
        /// The line the element sits in.
        /// </summary>
        public ControlLine ParentControlLine { get; private set; }

        /// <summary>
        /// Distance in meters from CP1 of the line to the start of the element.
        /// </summary>
        public double Offset
        {
            get { return _offset; }
            set { _offset = value; Redraw(); }
        }

        /// <summary>
        /// Width in meters along the line.
        /// </summary>
        public double ElementWidth
        {
            get { return _elementWidth; }
            set { _elementWidth = value; Redraw(); }
        }

        /// <summary>
        /// Height in meters within the wall. It is not drawn in the plan.
        /// </summary>
        public double ElementHeight { get; set; }

        /// <summary>
        /// Left of the unrotated element on the layer; the rotation is kept in RenderTransform.
        /// </summary>
        public double X
        {
            get { return Canvas.GetLeft(this); }
        }

        public double Y
        {
            get { return Canvas.GetTop(this); }
        }

        public event EventHandler<EventArgs> Deleted = delegate { };
        public event EventHandler<EventArgs> Redrawn = delegate { };

        protected FPElement(ControlLine parentControlLine, double offset, double elementWidth, double elementHeight)
        {
            ParentControlLine = parentControlLine;
            _offset = offset;
            _elementWidth = elementWidth;
            ElementHeight = elementHeight;
            // Across the line the element is as thick as the wall it covers.
            Height = FPStyleManager.WallThickness;

            // The element itself is the command parameter, so the handler knows which element was
            // double-clicked.
            MouseBinding mb = new MouseBinding(FloorplanCommands.StructuralElementProperties, new MouseGesture(MouseAction.LeftDoubleClick));
            mb.CommandParameter = this;
            InputBindings.Add(mb);
        }

        /// <summary>
        /// Places the element on its line again and raises Redrawn.
        /// </summary>
        public void Redraw()
        {
            UpdatePosition();
            InvalidateVisual();
            Redrawn.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Moves the element along its line by the part of the vector that runs along the line. The
        /// element stays within the line and Redrawn is not raised, so a selection survives the
        /// move.
        /// </summary>
        public void ShiftPosition(Vector v)
        {
            if (ParentControlLine.IsEmpy)
                return;
            Vector dir = ParentControlLine.CP2.Vertix - ParentControlLine.CP1.Vertix;
            double length = dir.Length;
            if (length == 0)
                return;
            dir /= length;
            // Example: a horizontal line and a move of (30, 40) px shift the element by 30 px.
            double maxOffset = Math.Max(0, FPManager.GetMeterFromPixel(length) - ElementWidth);
            _offset = Math.Min(Math.Max(_offset + FPManager.GetMeterFromPixel(v * dir), 0), maxOffset);
            UpdatePosition();
        }

        /// <summary>
        /// Bounds in the element's own, unrotated coordinates; empty before the first Redraw.
        /// </summary>
        public Rect GetBounds()
        {
            if (double.IsNaN(Width))
                return Rect.Empty;
            return new Rect(0, 0, Width, Height);
        }

        /// <summary>
        /// Takes the element off the plan and raises Deleted, so its line lets go of it.
        /// </summary>
        public void Destroy()
        {
            VisualHelper.RemoveFromParent(this);
            FPManager.IsChangedFloorPlan = true;
            Deleted.Invoke(this, new EventArgs());
        }

        private void UpdatePosition()
        {
            if (ParentControlLine.IsEmpy)
                return;
            Point p1 = ParentControlLine.CP1.Vertix;
            Vector dir = ParentControlLine.CP2.Vertix - p1;
            if (dir.Length == 0)
                return;
            dir.Normalize();
            // The rotation turns the element's x axis onto the line and its y axis onto the normal,
            // so the element's middle runs along the line.
            Vector normal = new Vector(-dir.Y, dir.X);
            Point start = p1 + dir * FPManager.GetPixelFromMeter(_offset);
            Point topLeft = start - normal * (Height / 2);
            Width = FPManager.GetPixelFromMeter(_elementWidth);
            RenderTransform = new RotateTransform(Vector.AngleBetween(new Vector(1, 0), dir));
            Canvas.SetLeft(this, topLeft.X);
            Canvas.SetTop(this, topLeft.Y);
        }

        private static Pen CreateElementPen()
        {
            Pen pen = new Pen(FPStyleManager.BrushWall, 1);
            pen.Freeze();
            return pen;
        }
    }
}
