/*
 * Lets the user drag one pipe control point whose DataContext is a PipeControlPointViewModel. A
 * press captures the mouse, and movement beyond 3 units in the current floor's coordinates starts
 * a drag. Each later move sets NewPosition to Position plus the total offset, and release ends the
 * drag. Progress goes out through static events shared by every instance, so subscribers hear from
 * all control points.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Core;

namespace Misaro.Tools
{
    /// <summary>
    /// Interaction logic for PipeControlPoint.xaml
    /// </summary>
    public partial class PipeControlPoint : UserControl
    {
        private Point _dragStart;
        private bool _isDragStarted;

        /// <summary>
        /// DragStarted is sent with the control as sender, PositionChanged with the view model and
        /// Fixed with a null sender.
        /// </summary>
        public static event EventHandler<EventArgs> DragStarted;
        public static event EventHandler<EventArgs> PositionChanged;
        public static event EventHandler<EventArgs> Fixed;

        public PipeControlPoint()
        {
            InitializeComponent();
        }

        private void OnLeftDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is PipeControlPointViewModel)
            {
                _dragStart = e.GetPosition(PlanManager.Instance.CurrentFloor);
                Mouse.Capture(this);
            }
        }

        private void OnLeftUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _isDragStarted = false;
            Mouse.Captured?.ReleaseMouseCapture();
            // Fixed is raised on every release, whether or not a drag took place.
            OnFixed();
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!this.IsMouseCaptured)
            {
                return;
            }

            if (this.DataContext is PipeControlPointViewModel cp)
            {
                Vector v = e.GetPosition(PlanManager.Instance.CurrentFloor) - _dragStart;
                if (!_isDragStarted && v.Length > 3d)
                {
                    _isDragStarted = true;
                    DragStarted?.Invoke(this, EventArgs.Empty);
                }
                if (_isDragStarted)
                {
                    cp.NewPosition = cp.Position + v;
                    OnPositionChanged(cp);
                }
            }
        }

        private static void OnPositionChanged(PipeControlPointViewModel cp)
        {
            PositionChanged?.Invoke(cp, EventArgs.Empty);
        }
       
        private static void OnFixed()
        {
            Fixed?.Invoke(null, EventArgs.Empty);
        }
    }
}
