/*
 * Lets the user click or drag a pipe segment whose DataContext is a PipeControlSegmentViewModel.
 * In Add mode a press only raises AddClicked with the view model. In other modes it captures the
 * mouse, a move beyond 2 units starts a drag, and the NewPosition of both end points shifts across
 * the segment. On release in Default mode a drag ends with Fixed and a plain click with Removed.
 * All events are static and shared by every instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Core;

namespace Misaro.Tools
{
    /// <summary>
    /// Interaction logic for PipeControlSegment.xaml
    /// </summary>
    public partial class PipeControlSegment : UserControl
    {
        private Point _dragStart;
        private bool _isDragStarted;

        public static event EventHandler<EventArgs> DragStarted;
        public static event EventHandler<EventArgs> PositionChanged;
        public static event EventHandler<EventArgs> Fixed;
        public static event EventHandler<EventArgs> Removed;
        public static event EventHandler<EventArgs> AddClicked;

        public PipeControlSegment() 
        {
            InitializeComponent();
        }

        private void OnLeftDown(object sender, MouseButtonEventArgs e)
        {
            if(this.DataContext is PipeControlSegmentViewModel s)
            {
                if (s.EditMode == ConnectorEditMode.Add)
                {
                    AddClicked?.Invoke(this.DataContext, EventArgs.Empty);
                }
                else
                {
                    _dragStart = e.GetPosition(PlanManager.Instance.CurrentFloor);
                    Mouse.Capture(this);
                }
            }
        }

        private void OnLeftUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (Mouse.Captured != null && this.DataContext is PipeControlSegmentViewModel s)
            {
                // In Default mode a release without a drag raises Removed for the segment.
                if (s.EditMode == ConnectorEditMode.Default)
                {
                    Mouse.Captured?.ReleaseMouseCapture();
                    if (_isDragStarted)
                    {
                        _isDragStarted = false;
                        OnFixed();
                    }
                    else
                    {
                        OnRemoved(s);
                    }
                }
            }
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!this.IsMouseCaptured)
            {
                return;
            }

            if (this.DataContext is PipeControlSegmentViewModel s)
            {
                // The offset is measured from the press point, so each move recomputes from the
                // unchanged Position values of both ends rather than adding up steps.
                Vector v = e.GetPosition(PlanManager.Instance.CurrentFloor) - _dragStart;
                if (!_isDragStarted && v.Length > 2d)
                {
                    _isDragStarted = true;
                    DragStarted?.Invoke(this, EventArgs.Empty);
                }
                if (_isDragStarted)
                {
                    // A horizontal segment moves only vertically and a vertical one only
                    // horizontally, so both ends stay aligned. Example: (0, 10) to (50, 10)
                    // dragged by (5, 8) gives new positions (0, 18) and (50, 18).
                    if (s.IsHorizontal)
                    {
                        s.Start.NewPosition = new Point(s.Start.Position.X, s.Start.Position.Y + v.Y);
                        s.End.NewPosition = new Point(s.End.Position.X, s.End.Position.Y + v.Y);
                    }
                    else
                    {
                        s.Start.NewPosition = new Point(s.Start.Position.X + v.X, s.Start.Position.Y);
                        s.End.NewPosition = new Point(s.End.Position.X + v.X, s.End.Position.Y);
                    }
                    OnPositionChanged(s);
                }
            }
        }

        private static void OnPositionChanged(PipeControlSegmentViewModel s)
        {
            PositionChanged?.Invoke(s, EventArgs.Empty);
        }
        
        private static void OnFixed()
        {
            Fixed?.Invoke(null, EventArgs.Empty);
        }

        private static void OnRemoved(PipeControlSegmentViewModel s)
        {
            Removed?.Invoke(s, EventArgs.Empty);
        }
    }
}
