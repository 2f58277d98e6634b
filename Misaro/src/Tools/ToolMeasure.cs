/*
 * Lets the user pick two points on the current floor, draws a dashed line with red square end
 * markers on that floor's gizmo layer, and publishes the line's pixel length and angle through
 * change-notifying properties. The companion tool window is bound to this object and supplies a
 * real-world length. Apply turns that into new meter dimensions for every floor and can move
 * connectors and elements to match. OnSetCurrent dims the plot, hides the grid and opens the
 * window. OnUnsetCurrent reverses those changes, removes the shapes and clears the floor.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Misaro.Core;
using Misaro.Dialogs;
using Misaro.Plot;
using Misaro.Utils;

namespace Misaro.Tools
{
    public class ToolMeasure : Tool, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private const double shapeWidth = 6.0;
        /// <summary>
        /// Half the marker size; markers are shifted by this so their centre sits on the measured
        /// point.
        /// </summary>
        private double _shapeWidthHalf = 3.0;
        private MeasureToolWindow _toolWindow;
        private double _length;
        private double _angle;
        private double _userLength;
        /// <summary>
        /// Defaults to true, so Apply moves connectors and elements unless the window turns this
        /// off.
        /// </summary>
        private bool _realignElements = true;

        private Point _posStart;
        /// <summary>
        /// True while _posStart holds a press position that a drag may start measuring from;
        /// cleared once a measurement ends.
        /// </summary>
        private bool _posStartValid;
        /// <summary>
        /// True between the start of a measurement and the mouse-up that fixes its end point.
        /// </summary>
        private bool _isMeasuring;
        private Shape _shapeStart;
        private Shape _shapeEnd;
        private Line _shapeLine;
        private RelayCommand _applyCommand;
        private RelayCommand _closeCommand;
        private RelayCommand _fitToImageCommand;
        /// <summary>
        /// Background opacity saved in OnSetCurrent and put back in OnUnsetCurrent.
        /// </summary>
        private double _bgImgOpacity;
        private Floor _floor;
        /// <summary>
        /// Mouse-up and mouse-move are ignored until a left-button press on the floor has been seen
        /// since the tool was set or unset.
        /// </summary>
        private bool _canStartMeasuring;

        #region commands

        public RelayCommand ApplyCommand
        {
            get { return _applyCommand ?? (_applyCommand = new RelayCommand(param => Apply(), param => CanApply)); }
        }

        public RelayCommand CloseCommand
        {
            get { return _closeCommand ?? (_closeCommand = new RelayCommand(param => Close(), param => true)); }
        }

        public RelayCommand FitToImageCommand
        {
            get { return _fitToImageCommand ?? (_fitToImageCommand = new RelayCommand(param => FitToImage(), param => true)); }
        }

        #endregion

        #region properties

        public Floor Floor
        {
            get { return _floor; }
            set
            {
                _floor = value;
                OnPropertyChanged("Floor");
            }
        }

        public MeasureToolWindow ToolWindow
        {
            get
            {
                if (_toolWindow == null)
                {
                    // Created lazily, bound to this tool and placed 10 px right of and below the
                    // main window's top-left corner.
                    _toolWindow = new MeasureToolWindow { DataContext = this , Owner = WindowMain.Instance , Left = WindowMain.Instance.Left + 10 , Top = WindowMain.Instance.Top + 10 };

                    // The Closed handler unsubscribes and nulls the field, so the next access
                    // builds a fresh window, because a closed WPF window cannot be shown again.
                    _toolWindow.Closed += _toolWindow_Closed;
                }

                return _toolWindow;
            }
        }

        public double Length
        {
            get { return _length; }
            protected set
            {
                _length = value;
                OnPropertyChanged("Length");
            }
        }

        public double Angle
        {
            get { return _angle; }
            set
            {
                _angle = value;
                OnPropertyChanged("Angle");
            }
        }

        public double UserLength
        {
            get { return _userLength; }
            set
            {
                _userLength = value;
                OnPropertyChanged("UserLength");
            }
        }

        
        public bool RealignElements
        {
            get { return _realignElements; }
            set
            {
                _realignElements = value;
                OnPropertyChanged("RealignElements");
            }
        }

        public Shape ShapeStart
        {
            get
            {
                return _shapeStart ?? (_shapeStart = new Rectangle
                {
                    Width = shapeWidth ,
                    Height = shapeWidth ,
                    Stroke = Brushes.Red ,
                    Fill = Brushes.Red
                });
            }
        }

        public Shape ShapeEnd
        {
            get
            {
                return _shapeEnd ?? (_shapeEnd = new Rectangle
                {
                    Width = shapeWidth ,
                    Height = shapeWidth ,
                    Stroke = Brushes.Red ,
                    Fill = Brushes.Red
                });
            }
        }

        public Line ShapeLine
        {
            get
            {
                if (_shapeLine == null)
                {
                    _shapeLine = new Line();
                    _shapeLine.Stroke = Brushes.Black;
                    _shapeLine.StrokeThickness = 1.0;
                    _shapeLine.StrokeDashArray = new DoubleCollection {6, 2};
                }

                return _shapeLine;
            }
        }

        private bool CanApply
        {
            // Also rejects NaN, which fails every comparison and would otherwise reach Apply's
            // arithmetic.
            get { return Length > 0 && !double.IsNaN(UserLength) && UserLength > 0; }
        }

        public Window PreviousDialog { get; set; }

        #endregion

        #region methods

        public ToolMeasure()
        {
            ToolType = MisaroToolType.CUSTOM;

            _canStartMeasuring = false;
        }

        /// <summary>
        /// Rescales the plan so the measured pixel length equals UserLength in meters. It then
        /// clears the measurement whether or not scaling happened.
        /// </summary>
        protected void Apply()
        {
            if (Length > 0 && UserLength > 0)
            {
                PlanManager pm = PlanManager.Instance;
                Floor floor = Floor;
                if (floor == null) return;

                // The aspect ratio is captured before resizing, so height follows width and the
                // floor keeps its proportions.
                double aspect = floor.FloorAreaWidthMeters / floor.FloorAreaHeightMeters;
                // Reduces to UserLength * DrawingAreaWidth / Length. Example: a drawing 1000 px
                // wide, a 200 px line and 5 m entered give a width of 25 m. With a current width
                // of 20 m, scaleFactor later becomes 1.25.
                double widthMeters = floor.FloorAreaWidthMeters * (UserLength / (floor.FloorAreaWidthMeters * Length / floor.DrawingAreaWidth));
                double heightMeters = widthMeters / aspect;
               
                    
                // Nothing is resized or moved unless the plan manager accepts the new area.
                if (pm.CheckArea(widthMeters , heightMeters))
                {
                    double scaleFactor = widthMeters / floor.FloorAreaWidthMeters;

                    pm.SetAllFloorAreasMeter(new Size(widthMeters , heightMeters), true);

                    if (RealignElements)
                    {
                        foreach (Floor pmFloor in pm.Floors)
                        {
                            foreach (PlotConnector connector in pmFloor.PlotConnectors)
                            {
                                // Connector vertices are scaled about the origin with the same
                                // factor as the floor area.
                                for (int i = 0; i < connector.UserVertices.Count; i++)
                                {
                                    var vtx = connector.UserVertices[i];
                                    connector.UserVertices[i] = new Point(vtx.X * scaleFactor , vtx.Y * scaleFactor);
                                }
                            }
                        }

                        foreach (var element in pm.PlotElementsAll)
                        {
                            // Each element's centre is scaled rather than its top-left corner, and
                            // the half-size is subtracted again, so elements keep their size.
                            // Example: X=100, width 20, factor 1.25 gives a centre of 137.5 and
                            // X=127.5.
                            var halfW = element.ActualWidth * 0.5;
                            var halfH = element.ActualHeight * 0.5;
                            element.X = scaleFactor * (element.X + halfW) - halfW;
                            element.Y = scaleFactor * (element.Y + halfH) - halfH;
                        }

                        // Waits about 200 ms on a worker thread, then returns to the main window's
                        // UI thread to refresh connections, because the elements are UI objects.
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(200);

                            WindowMain.Instance.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                foreach (PlotElement element in pm.PlotElementsAll)
                                {
                                    element.UpdateConnections(true, false);
                                }
                            }));
                        });
                    }

                    pm.IsChangedPlan =true;
                }
            }

            // Reached on every call, including rejected or invalid input, so the user must measure
            // again before the next Apply.
            Length = 0;

            ShapeLine.Visibility = Visibility.Collapsed;
            ShapeStart.Visibility = Visibility.Collapsed;
            ShapeEnd.Visibility = Visibility.Collapsed;
        }

        private void FitToImage()
        {
            // Sizes every floor so the background image maps at the plan's pixels-per-meter ratio.
            // Example: a 2000 px wide image at 100 px/m becomes 20 m.
            System.Windows.Controls.Image img = Floor.BackgroundImage;
            double ppm = PlanManager.Instance.PixelPerMeter;
            PlanManager.Instance.SetAllFloorAreasMeter(new Size(img.Width / ppm, img.Height / ppm), true);
        }

        /// <summary>
        /// Shows the line and start marker at _posStart with zero length and hides any previous end
        /// marker. Each shape is added to the gizmo layer only once.
        /// </summary>
        private void BeginMeasure(Floor floor)
        {
            if (!floor.GizmoLayer.Children.Contains(ShapeLine))
            {
                floor.GizmoLayer.Children.Add(ShapeLine);
            }

            ShapeLine.Visibility = Visibility.Visible;
            ShapeStart.Visibility = Visibility.Visible;

            ShapeLine.X1 = _posStart.X;
            ShapeLine.Y1 = _posStart.Y;
            ShapeLine.X2 = _posStart.X;
            ShapeLine.Y2 = _posStart.Y;

            if (!floor.GizmoLayer.Children.Contains(ShapeStart))
            {
                floor.GizmoLayer.Children.Add(ShapeStart);
            }

            ShapeStart.RenderTransform = new TranslateTransform(_posStart.X - _shapeWidthHalf , _posStart.Y - _shapeWidthHalf);
            ShapeEnd.Visibility = Visibility.Collapsed;

            _isMeasuring = true;
        }

        /// <summary>
        /// Closing an existing window runs _toolWindow_Closed, which switches back to the pointer
        /// tool. Without a window the tool is unset directly.
        /// </summary>
        protected void Close()
        {
            if (_toolWindow != null)
            {
                _toolWindow.Close();
            }
            else
            {
                OnUnsetCurrent();
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this , new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Tool implementation

        public override void OnSetCurrent()
        {
            Floor = PlanManager.Instance.CurrentFloor;

            // Without a current floor there is nothing to measure, so the tool hands control
            // straight back to the pointer.
            if(Floor == null)
            {
                PlanManager.Instance.CurrentToolType = MisaroToolType.POINTER;
                return;
            }

            _canStartMeasuring = false;
            Length = 0;
            UserLength = 0;

            ToolWindow.Show();

            Floor.Cursor = Cursors.Cross;
            Floor.PlotLayer.Opacity = 0.3;
            Floor.ShowGrid = false;

            _bgImgOpacity = Floor.BackgroundImageOpacity;
            // Background opacity is raised to at least 0.5 so the image stays visible for
            // measuring. The original value is restored on unset.
            if (_bgImgOpacity < 0.5)
            {
                Floor.BackgroundImageOpacity = 0.5;
            }
        }

        public override void OnUnsetCurrent()
        {
            _canStartMeasuring = false;
            Length = 0;
            UserLength = 0;

            // Closing here also fires _toolWindow_Closed, which nulls the field.
            if (_toolWindow != null && _toolWindow.Visibility == Visibility.Visible)
            {
                _toolWindow.Close();
            }

            VisualHelper.RemoveFromParent(ShapeStart);
            VisualHelper.RemoveFromParent(ShapeEnd);
            VisualHelper.RemoveFromParent(ShapeLine);

            if (_isMeasuring) _isMeasuring = false;

            var floor = Floor;
            if (floor != null)
            {
                floor.PlotLayer.Opacity = 1f;
                floor.BackgroundImageOpacity = _bgImgOpacity;
                floor.ShowGrid = true;
            }

            Floor = null;

            // Reshows a dialog that was hidden while measuring and drops the reference, so it is
            // only restored once.
            if (PreviousDialog != null)
            {
                PreviousDialog.Visibility = System.Windows.Visibility.Visible;
                PreviousDialog = null;
            }
        }

        public override void OnFloorMouseLeftDown(Floor floor, System.Windows.Input.MouseEventArgs e)
        {
            base.OnFloorMouseLeftDown(floor, e);

            // While a measurement is in progress, a press keeps the existing start point so the
            // next release ends the line there.
            if (!_isMeasuring)
            {
                _posStart = e.GetPosition(floor);
                _posStartValid = true;
            }
            _canStartMeasuring = true;
        }

        /// <summary>
        /// Release either finishes an active measurement at the line's current end, or starts a
        /// click-style measurement at the rounded release point.
        /// </summary>
        public override void OnFloorMouseLeftUp(Floor floor, System.Windows.Input.MouseEventArgs e)
        {
            if (!_canStartMeasuring) return;

            Point pos = e.GetPosition(floor);
            pos.X = Math.Round(pos.X);
            pos.Y = Math.Round(pos.Y);

            if (_isMeasuring)
            {
                if (!floor.GizmoLayer.Children.Contains(ShapeEnd))
                {
                    floor.GizmoLayer.Children.Add(ShapeEnd);
                }

                // The end marker uses the line's last snapped end, not the raw release position.
                ShapeEnd.RenderTransform = new TranslateTransform(ShapeLine.X2 - _shapeWidthHalf , ShapeLine.Y2 - _shapeWidthHalf);
                ShapeEnd.Visibility = Visibility.Visible;
                _isMeasuring = false;
                _posStartValid = false;
            }
            else
            {
                _posStart = pos;
                _posStartValid = true;

                BeginMeasure(floor);
            }
        }

        /// <summary>
        /// Starts a drag measurement once the pointer moves more than 5 px from the press point
        /// with the left button held. After that it updates the line end on every move.
        /// </summary>
        public override void OnFloorMouseMove(Floor floor, System.Windows.Input.MouseEventArgs e)
        {
            if (!_canStartMeasuring) return;
            Point pos = e.GetPosition(floor);

            if (!_isMeasuring)
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && _posStartValid)
                {
                    if ((_posStart - pos).Length > 5.0)
                    {
                        BeginMeasure(floor);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // Shift allows any direction. Otherwise the end is snapped to the dominant axis: from
            // start (10,10), a pointer at (50,20) becomes (50,10), giving Length 40.
            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
            {
                pos.X = Math.Round(pos.X);
                pos.Y = Math.Round(pos.Y);
            }
            else if (Math.Abs(_posStart.X - pos.X) > Math.Abs(_posStart.Y - pos.Y))
            {
                pos.X = Math.Round(pos.X);
                pos.Y = _posStart.Y;
            }
            else
            {
                pos.X = _posStart.X;
                pos.Y = Math.Round(pos.Y);
            }
            Vector vector = _posStart - pos;

            Length = Math.Round(vector.Length , 2);
            // Angle is measured in degrees against the rightward direction. A line drawn to the
            // right gives 0, and one drawn straight up on screen gives 90.
            Angle = Math.Round(Vector.AngleBetween(vector , new Vector(-1.0 , 0.0)) , 2);

            ShapeLine.X2 = pos.X;
            ShapeLine.Y2 = pos.Y;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Disposal also undoes the floor changes and removes the shapes, as when the tool is
            // deactivated.
            OnUnsetCurrent();
        }

        #endregion

        void _toolWindow_Closed(object sender , EventArgs e)
        {
            // Unsubscribes before dropping the reference, so the closed window no longer holds
            // this handler.
            _toolWindow.Closed -= _toolWindow_Closed;
            PlanManager.Instance.CurrentToolType = MisaroToolType.POINTER;
            _toolWindow = null;
        }

    }
}
