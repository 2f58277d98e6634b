/*
 * Lets the user move and resize a floor's background image directly on the plan, then keep, reset
 * or undo the change. The constructor adds the control to the floor's gizmo layer, dims the image
 * and subscribes to toolbar, window, scroll and plot-scale events; Cleanup detaches those handlers
 * and restores the opacity. On button down the mouse handlers record a drag origin. On each move
 * they rewrite the image's size and TranslateTransform, and OnPositionchanged then moves the two
 * corner popups and refreshes the Dimensions text. Toolbar actions and the control's own buttons
 * lead to the same OnDone, OnReset and OnCancel.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Utils;

namespace Misaro.Tools
{
    /// <summary>
    /// Interaction logic for FitBackgroundImageGizmo.xaml
    /// </summary>
    public partial class FitBackgroundImageGizmo : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Mouse position in Floor coordinates and the image's translate offset at button down;
        /// each move computes the new layout from these plus the total drag vector, not from the
        /// previous move.
        /// </summary>
        private Point _mouseStartPos;
        private Point _imageStartPos;
        private Floor _floor;
        /// <summary>
        /// Image width and height at button down, the base that both corner resizes start from.
        /// </summary>
        private Size _imageSize;
        /// <summary>
        /// Opacity before the tool dimmed the image; Cleanup puts it back.
        /// </summary>
        private double _initialOpacity;
        /// <summary>
        /// Image position and size when the gizmo was first attached, used by OnCancel to restore
        /// them; only filled in when the image's RenderTransform is a TranslateTransform.
        /// </summary>
        private Rect _initialImageBox;
        /// <summary>
        /// Nearest ScrollViewer above the floor, kept so its ScrollChanged handler can be removed
        /// in Cleanup; may be null.
        /// </summary>
        private ScrollViewer _scroll;

        public Floor Floor
        {
            get => _floor;
            private set
            {
                _floor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Image size converted to meters with one decimal, for example "12.5m x 8.0m"; since it
        /// has no setter, OnPositionchanged raises its change notification.
        /// </summary>
        public string Dimensions
        {
            get
            {
                PlanManager manager = PlanManager.Instance;
                return $"{manager.GetMeterFromPixels(Floor.BackgroundImage.Width):0.0}m x {manager.GetMeterFromPixels(Floor.BackgroundImage.Height):0.0}m";
            }
        }

        public FitBackgroundImageGizmo(Floor floor)
        {
            Floor = floor;
            InitializeComponent();

            DataContext = this;
            WindowMain main = WindowMain.Instance;
            // Shows the fit toolbar; Cleanup switches back to the default toolbar and removes
            // these three handlers.
            main.SetCurrentToolBar(main.toolBarFitBackgroundImage);
            main.toolBarFitBackgroundImage.ResetAction += ToolBarFitBackgroundImage_ResetAction;
            main.toolBarFitBackgroundImage.DoneAction += ToolBarFitBackgroundImage_DoneAction;
            main.toolBarFitBackgroundImage.CancelAction += ToolBarFitBackgroundImage_CancelAction;

            // Must follow InitializeComponent, because it resizes the corner handles and moves the
            // popups that InitializeComponent creates.
            InitializeFloor();
            PlanManager.Instance.PlotScaleChanged += Instance_PlotScaleChanged;
            main.SizeChanged += Instance_SizeChanged;
            main.LocationChanged += Instance_LocationChanged;
            _scroll = VisualHelper.FindParent<ScrollViewer>(Floor);
            if (_scroll != null)
            {
                _scroll.ScrollChanged += _scroll_ScrollChanged;
            }
        }

        private void ToolBarFitBackgroundImage_CancelAction(object sender, EventArgs e)
        {
            OnCancel();
        }

        private void ToolBarFitBackgroundImage_DoneAction(object sender, EventArgs e)
        {
            OnDone();
        }

        private void ToolBarFitBackgroundImage_ResetAction(object sender, EventArgs e)
        {
            OnReset();
        }

        private void _scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            OnPositionchanged();
        }

        private void Instance_LocationChanged(object sender, EventArgs e)
        {
            OnPositionchanged();
        }

        private void Instance_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            OnPositionchanged();
        }

        private void Instance_PlotScaleChanged(object sender, EventArgs e)
        {
            OnPositionChangedDelayed();
        }

        /// <summary>
        /// Waits about 60 ms on a pool thread, then queues OnPositionchanged on this control's
        /// Dispatcher, because the popups may only be touched from the UI thread.
        /// </summary>
        private void OnPositionChangedDelayed()
        {
            Task.Run(() =>
            {
                Thread.Sleep(60);
                Dispatcher.BeginInvoke(new Action(OnPositionchanged));
            });
        }

        private void InitializeFloor()
        {
            if (Floor != null)
            {
                // The Contains check keeps a second call from adding the control twice or
                // overwriting the saved opacity and image box with already-edited values; the
                // image is dimmed to 0.15 only on that first add.
                if (!Floor.GizmoLayer.Children.Contains(this))
                {
                    Floor.GizmoLayer.Children.Add(this);
                    Image image = Floor.BackgroundImage;
                    _initialOpacity = image.Opacity;
                    if (image.RenderTransform is TranslateTransform transform)
                    {
                        _initialImageBox = new Rect(transform.X, transform.Y, image.Width, image.Height);
                    }
                    image.Opacity = 0.15;
                    double plotScale = PlanManager.Instance.PlotScale;
                    // Handle sizes are divided by PlotScale, so at PlotScale 2 a 10-unit handle
                    // becomes 5 units in floor coordinates; the popup offset in OnPositionchanged
                    // uses the same inverse scaling.
                    TopLeftModifier.Width /= plotScale;
                    TopLeftModifier.Height /= plotScale;
                    BottomRightModifier.Width /= plotScale;
                    BottomRightModifier.Height /= plotScale;
                }

                OnPositionchanged();
            }
        }

        /// <summary>
        /// Detaches every handler the constructor attached, restores the default toolbar, removes
        /// the control from the gizmo layer and restores the image opacity; the image's position
        /// and size are left as edited.
        /// </summary>
        public void Cleanup()
        {
            PlanManager.Instance.PlotScaleChanged -= Instance_PlotScaleChanged;
            WindowMain main = WindowMain.Instance;
            main.SizeChanged -= Instance_SizeChanged;
            main.LocationChanged -= Instance_LocationChanged;
            main.toolBarFitBackgroundImage.ResetAction -= ToolBarFitBackgroundImage_ResetAction;
            main.toolBarFitBackgroundImage.DoneAction -= ToolBarFitBackgroundImage_DoneAction;
            main.toolBarFitBackgroundImage.CancelAction -= ToolBarFitBackgroundImage_CancelAction;
            WindowMain.Instance.SetDefaultToolBar();
            if (_scroll != null)
            {
                _scroll.ScrollChanged -= _scroll_ScrollChanged;
            }
            if (Floor != null)
            {
                if (Floor.GizmoLayer.Children.Contains(this))
                {
                    Floor.GizmoLayer.Children.Remove(this);
                }

                Floor.BackgroundImage.Opacity = _initialOpacity;
                // Clearing Floor goes through its setter, so PropertyChanged is raised for Floor.
                Floor = null;
            }
        }

        /// <summary>
        /// Records the drag origin and captures the mouse to the sender; if the image has no
        /// TranslateTransform nothing is captured, so the move handler does nothing for this press.
        /// </summary>
        private void Area_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mouseStartPos = e.GetPosition(Floor);
            Image image = Floor.BackgroundImage;
            if (image.RenderTransform is TranslateTransform transform)
            {
                _imageStartPos = new Point(transform.X, transform.Y);
                _imageSize = new Size(image.Width, image.Height);

                ((FrameworkElement)sender).CaptureMouse();
            }
        }

        private void Area_OnMouseMove(object sender, MouseEventArgs e)
        {
            Vector v = e.GetPosition(Floor) - _mouseStartPos;
            Image image = Floor.BackgroundImage;
            // The branch is chosen by which of the three elements holds mouse capture:
            // AreaModifier moves the image, TopLeftModifier and BottomRightModifier resize it.
            if (AreaModifier.IsMouseCaptured)
            {
                // A new TranslateTransform each time, offset from the start position by the full
                // drag vector; the image size is unchanged.
                image.RenderTransform = new TranslateTransform
                {
                    X = _imageStartPos.X + v.X,
                    Y = _imageStartPos.Y + v.Y,
                };
                OnPositionchanged();
            }
            else if (TopLeftModifier.IsMouseCaptured)
            {
                // Only the horizontal drag counts, and height follows width to keep the aspect
                // ratio. Example: a 400 x 200 image dragged by v.X = 100 gives width 300 and
                // height 150.
                double currentRatio = _imageSize.Width / _imageSize.Height;
                double newWidth = _imageSize.Width - (v.X);
                double newHeight = newWidth / currentRatio;
                // Neither side may drop below three meters in pixels; with PixelPerMeter 20 the
                // limit is 60, so a 100 x 50 result becomes 120 x 60 with the ratio kept.
                double minSize = PlanManager.Instance.PixelPerMeter * 3;
                if (newHeight < minSize)
                {
                    newHeight = minSize;
                    newWidth = newHeight * currentRatio;
                }
                if (newWidth < minSize)
                {
                    newWidth = minSize;
                    newHeight = newWidth / currentRatio;
                }
                image.Width = newWidth;
                image.Height = newHeight;
                // Shifting the translate by the size lost keeps the bottom-right corner fixed: in
                // the 400 x 200 example the offset grows by 100 and 50, so that corner stays at
                // start plus (400, 200).
                image.RenderTransform = new TranslateTransform
                {
                    X = _imageSize.Width - newWidth + _imageStartPos.X,
                    Y = _imageSize.Height - newHeight + _imageStartPos.Y,
                };
                OnPositionchanged();
            }
            else if (BottomRightModifier.IsMouseCaptured)
            {
                // Same ratio and minimum as the top-left case, but width grows with v.X and the
                // transform is left alone, so the top-left corner stays put.
                double currentRatio = _imageSize.Width / _imageSize.Height;
                double newWidth = _imageSize.Width + (v.X);
                double newHeight = newWidth / currentRatio;
                double minSize = PlanManager.Instance.PixelPerMeter * 3;
                if (newHeight < minSize)
                {
                    newHeight = minSize;
                    newWidth = newHeight * currentRatio;
                }
                if (newWidth < minSize)
                {
                    newWidth = minSize;
                    newHeight = newWidth / currentRatio;
                }
                image.Width = newWidth;
                image.Height = newHeight;
                OnPositionchanged();
            }
        }

        private void OnPositionchanged()
        {
            // The offset is 9 units divided by PlotScale; the top-left popup sits that far right
            // of and above the image origin, the bottom-right one that far right of the image's
            // right edge and above its bottom edge.
            double offset = 9 / PlanManager.Instance.PlotScale;
            // Assigning a slightly different value first makes the offset property change even
            // when the final value equals the current one, so the popup is placed again each time.
            PopupTopLeft.HorizontalOffset = offset + 0.01;
            PopupTopLeft.HorizontalOffset = offset;
            PopupTopLeft.VerticalOffset = -offset;

            Image image = Floor.BackgroundImage;
            // With no background image only the top-left popup is moved.
            if (image != null)
            {
                PopupBottomRight.HorizontalOffset = image.Width + offset + 0.01;
                PopupBottomRight.HorizontalOffset = image.Width + offset;
                PopupBottomRight.VerticalOffset = image.Height - offset;
            }

            OnPropertyChanged(nameof(Dimensions));
        }

        private void Area_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ((FrameworkElement)sender).ReleaseMouseCapture();
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static utility function for raising property changed events
        /// </summary>
        /// <param name="propertyName">Name of changed property</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Raised for Floor from its setter and for Dimensions from OnPositionchanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            OnDone();
        }

        private void ButtonReset_OnClick(object sender, RoutedEventArgs e)
        {
            OnReset();
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            OnCancel();
        }

        /// <summary>
        /// Done only switches back to the pointer tool; the edited size and position stay on the
        /// image.
        /// </summary>
        private void OnDone()
        {
            PlanManager.Instance.CurrentToolType = MisaroToolType.POINTER;
        }

        private void OnReset()
        {
            if (_initialImageBox.IsEmpty)
            {
                return;
            }
            // Lets the floor refit the image, then refreshes the popups after the same short delay
            // used for plot scale changes; the tool stays active.
            Floor.AutoFitBackgroundImage();
            OnPositionChangedDelayed();
        }

        private void OnCancel()
        {
            if (_initialImageBox.IsEmpty)
            {
                return;
            }
            // Puts back the position and size captured when the gizmo was attached, then switches
            // to the pointer tool.
            Floor.BackgroundImage.RenderTransform = new TranslateTransform
            {
                X = _initialImageBox.X,
                Y = _initialImageBox.Y,
            };
            Floor.BackgroundImage.Width = _initialImageBox.Width;
            Floor.BackgroundImage.Height = _initialImageBox.Height;
            PlanManager.Instance.CurrentToolType = MisaroToolType.POINTER;
        }
    }
}
