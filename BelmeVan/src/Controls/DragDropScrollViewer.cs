/*
 * Scrolls the viewer automatically while the left mouse button is held and the pointer sits in a
 * band along any edge, as happens during drag and drop. OnPreviewMouseMove starts a
 * DispatcherTimer when the pointer enters that band. Each TickDragScroll call then moves the
 * offsets through DragHScroll and DragVScroll, whose speed grows every tick up to a cap. The timer
 * field is the shared state: while it is non-null a scroll session is running, and CancelDrag
 * stops and clears it when the button is released or a tick finds nothing to scroll.
 */
namespace BelmeVan.Controls
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    public class DragDropScrollViewer : ScrollViewer
    {
        private enum DragDirection { Down, Up, Left, Right };

        /// <summary>
        /// Timer period in milliseconds, also used as the time step that multiplies velocity, so
        /// velocities are in pixels per millisecond.
        /// </summary>
        static readonly double s_dragInterval = 10;
        /// <summary>
        /// Each tick adds 0.0005 * 10 = 0.005 px/ms to the velocity.
        /// </summary>
        static readonly double s_dragAcceleration = 0.0005;
        /// <summary>
        /// Caps movement at 2 * 10 = 20 px per tick; climbing from 0.05 to 2 takes (2 - 0.05) /
        /// 0.005 = 390 ticks.
        /// </summary>
        static readonly double s_dragMaxVelocity = 2;
        /// <summary>
        /// The first tick moves 0.05 * 10 = 0.5 px.
        /// </summary>
        static readonly double s_dragInitialVelocity = 0.05;
        /// <summary>
        /// Width in pixels of the edge band that triggers scrolling.
        /// </summary>
        static double s_dragMargin = 60;

        /// <summary>
        /// Non-null exactly while a scroll session runs, which keeps a second timer from being
        /// created.
        /// </summary>
        DispatcherTimer _dragScrollTimer;
        double _dragVelocityH;
        double _dragVelocityV;

        void DragHScroll(DragDirection direction)
        {
            // Moves velocity * interval pixels toward the given side, clamped at 0; e.g. offset
            // 100 at velocity 0.05 going Left gives 99.5.
            var newMargin = Math.Max(0, HorizontalOffset + (direction == DragDirection.Left ? -(_dragVelocityH * s_dragInterval) : (_dragVelocityH * s_dragInterval)));
            ScrollToHorizontalOffset(newMargin);
            // Velocity grows after the move, so the first tick of a session uses the initial
            // velocity.
            _dragVelocityH = Math.Min(s_dragMaxVelocity, _dragVelocityH + (s_dragAcceleration * s_dragInterval));
        }

        void DragVScroll(DragDirection direction)
        {
            var newMargin = Math.Max(0, VerticalOffset + (direction == DragDirection.Up ? -(_dragVelocityV * s_dragInterval) : (_dragVelocityV * s_dragInterval)));
            ScrollToVerticalOffset(newMargin);
            _dragVelocityV = Math.Min(s_dragMaxVelocity, _dragVelocityV + (s_dragAcceleration * s_dragInterval));
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            // Reads the global button state rather than the event args, so any move without the
            // button held ends the session.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e.GetPosition(this);

                // Once a session runs, later moves neither restart the timer nor reset the
                // velocities.
                if (_dragScrollTimer == null)
                {
                    // A pointer outside the control also passes this test (e.g. X < 0), but the
                    // first tick then ends the session because the viewport check fails.
                    if (pos.X < s_dragMargin || pos.X > (this.RenderSize.Width - s_dragMargin) ||
                        pos.Y < s_dragMargin || pos.Y > (this.RenderSize.Height - s_dragMargin))
                    {
                        _dragVelocityH = s_dragInitialVelocity;
                        _dragVelocityV = s_dragInitialVelocity;

                        _dragScrollTimer = new DispatcherTimer();
                        _dragScrollTimer.Tick += new EventHandler(this.TickDragScroll);
                        // The interval is truncated to whole milliseconds: 10.
                        _dragScrollTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)s_dragInterval);
                        _dragScrollTimer.Start();
                    }
                }
            }
            else
            {
                CancelDrag();
            }
        }

        void TickDragScroll(object sender, EventArgs e)
        {
            // Stays true unless some edge band scrolled this tick, and true ends the session.
            bool scrolled = true;

            if (this.IsLoaded)
            {
                var myViewport = new System.Windows.Rect(this.RenderSize);
                var directlyOver = Mouse.DirectlyOver;

                // Over a scrollbar thumb or repeat button the tick neither scrolls nor cancels, so
                // the timer keeps running and the velocity is held.
                if (directlyOver is System.Windows.Controls.Primitives.Thumb ||
                    directlyOver is System.Windows.Controls.Primitives.RepeatButton)
                {
                    return;
                }

                var mousePos = Mouse.GetPosition(this);
                if (myViewport.Contains(mousePos))
                {
                    // Horizontal and vertical are checked independently, so in a corner both axes
                    // scroll on the same tick.
                    if (mousePos.X < s_dragMargin)
                    {
                        DragHScroll(DragDirection.Left);
                        scrolled = false;
                    }
                    else if (mousePos.X > (this.RenderSize.Width - s_dragMargin))
                    {
                        DragHScroll(DragDirection.Right);
                        scrolled = false;
                    }

                    if (mousePos.Y < s_dragMargin)
                    {
                        DragVScroll(DragDirection.Up);
                        scrolled = false;
                    }
                    else if (mousePos.Y > (this.RenderSize.Height - s_dragMargin))
                    {
                        DragVScroll(DragDirection.Down);
                        scrolled = false;
                    }
                }
            }

            if (scrolled)
            {
                CancelDrag();
            }
        }

        void CancelDrag()
        {
            if (_dragScrollTimer != null)
            {
                // A new delegate over the same method and target compares equal, so this removes
                // the handler added when the timer was created.
                _dragScrollTimer.Tick -= new EventHandler(this.TickDragScroll);
                _dragScrollTimer.Stop();
                _dragScrollTimer = null;
            }
        }
    }
}
