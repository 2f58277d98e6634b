/*
 * Holds one storey of a plan as a WPF canvas. The canvas stacks its own layers as children:
 * background image, footprint, grid, the plot layer (with the connector canvas and gizmo path),
 * sticky notes and the gizmo layer. It owns the list of plot elements and connectors and forwards
 * mouse input to PlanManager's current tool. Pixel size is the area in meters times
 * PlanManager.PixelPerMeter, and heights come from this floor's index in
 * PlanManager.Instance.Floors and its neighbours' DistanceToLowerFloor. Display mode, top-floor
 * height and the uid counter are static and shared by all floors, and Destroy undoes the
 * PlanManager subscriptions made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Misaro.Controls;
using Misaro.Floorplan;
using Misaro.Plot;
using Misaro.Tools;
using Misaro.Utils;
using Misaro.Annotations;
using BelmeVan.Utils;
using BelmeVan.Imaging;
using System.IO;
using Misaro.Tracing;
using BelmeVan.Forms;
using Forms = System.Windows.Forms;
using Resources = Misaro.Properties.Resources;
using Settings = Misaro.Properties.Settings;

namespace Misaro.Core
{
    /// <summary>
    /// The DisplayMode setter treats EditFloorPlan apart from the other two values, and the floor's
    /// own mouse handlers forward input only in EditPlot.
    /// </summary>
    public enum FloorDisplayMode      // erlaubte Zeichenmodi
    {

        EditPlot,
        EditFloorPlan,
        VisualCompletion,

    };

    /// <summary>
    /// A Floor is a central data model container of a Plan. Plan listed the Floors a sits Elements are sorted into those.<br/>
    /// He acts as a canvas for the Plot items.<br/> 
    /// A Floor has some properties needed for an overall correct Plan.<br/> 
    /// Those are the floor area size, the floor heights, as well as associated background images. 
    /// </summary>
    public class Floor : Canvas, INotifyPropertyChanged
    {
        /// <summary>
        /// Besides its name, the DisplayMode setter also uses this value (0.3) as the opacity of
        /// the plot and sticky-note layers in EditFloorPlan mode.
        /// </summary>
        public const double DefaultCeilingThickness = 0.3;
        public const double MinAllowedFloorHeight = 2d;

        /// <summary>
        /// Raised once per floor, from PlotLayer_Loaded, after that handler has unhooked itself.
        /// </summary>
        public event EventHandler<EventArgs> PlotLayerLoaded;
        /// <summary>
        /// Raised as the last step of Destroy, after all children are cleared and the PlanManager
        /// events are unhooked.
        /// </summary>
        public event EventHandler<EventArgs> FloorDestroyed;
        /// <summary>
        /// Static, so a subscriber hears area changes of every floor. It is raised by either custom
        /// area setter, and so already twice during construction, with the floor as sender.
        /// </summary>
        public static event EventHandler<EventArgs> DrawingAreaChanged;
        /// <summary>
        /// Static and raised on every Loaded event of any floor, which WPF may fire more than once
        /// for the same element.
        /// </summary>
        public static event EventHandler<EventArgs> FloorLoaded;

        /// <summary>
        /// Static; the sender is the removed element, not the floor, and the event fires after the
        /// element's Cleanup has run.
        /// </summary>
        public static event EventHandler<PlanItemEventArgs> PlotElementRemoved;
        /// <summary>
        /// Static; the sender is the added element, and the event fires after it is on the canvas
        /// and in PlotElementsAll.
        /// </summary>
        public static event EventHandler<PlanItemEventArgs> PlotElementAdded;

        /// <summary>
        /// Assigned from the static _lastUid counter in the constructor. The public setter lets
        /// callers overwrite it, and nothing here checks that values stay distinct.
        /// </summary>
        public uint FloorUid
        {
            get => _uid;
            set => _uid = value;
        }

        /// <summary>
        /// Filters by each element's IsInCycle and returns a new list on every call, so callers may
        /// change the result without touching the floor.
        /// </summary>
        public List<PlotElement> GetPlotElements(CoolingCycle cycle) => PlotElementsAll.Where(pe => pe.IsInCycle(cycle)).ToList();

        /// <summary>
        /// Created on first access, so it is never null; it is the live list that AddPlotElement
        /// and RemovePlotElement keep in step with PlotLayer.
        /// </summary>
        public List<PlotElement> PlotElementsAll => _plotElements ?? (_plotElements = new List<PlotElement>());

        /// <summary>
        /// A snapshot taken at call time; later selection changes do not show up in the returned
        /// list.
        /// </summary>
        public List<PlotElement> SelectedPlotElements => this.PlotElementsAll.Where(pElm => pElm.Selected).ToList();

        /// <summary>
        /// Created in the constructor; AddPlotConnector and RemovePlotConnector keep it in step
        /// with the visuals in Connectors and PlotLayer.
        /// </summary>
        public List<PlotConnector> PlotConnectors { get; private set; }

        /// <summary>
        /// Narrows the cycle's elements to external connectors and returns a new list.
        /// </summary>
        public List<PlotElementExternalConnector> GetExternalConnectors(CoolingCycle cycle)
        {
            return this.GetPlotElements(cycle).OfType<PlotElementExternalConnector>().ToList();
        }


        /// <summary>
        /// Returns the first connector of the cycle whose PairingId matches and whose
        /// ConnectionBehavior contains ToAncestors according to CSet.In, or null when none does.
        /// </summary>
        public PlotElementExternalConnector GetExternalConnectorToAncestors(CoolingCycle cycle, int pairingId)
        {
            return
                this.GetExternalConnectors(cycle).
                    Where(ex => ex.PairingId == pairingId).
                    FirstOrDefault(ex => CSet.In(ConnectionType.ToAncestors, ex.ConnectionBehavior));
        }

        /// <summary>
        /// Same search as GetExternalConnectorToAncestors, but for ToDescendants and with both
        /// tests in a single predicate.
        /// </summary>
        public PlotElementExternalConnector GetExternalConnectorToDescendants(CoolingCycle cycle, int pairingId)
        {
            return
                this.GetExternalConnectors(cycle).
                    FirstOrDefault(peEx => peEx.PairingId == pairingId && CSet.In(ConnectionType.ToDescendants, peEx.ConnectionBehavior));
        }

        /// <summary>
        /// Index 0 of PlanManager.Instance.Floors is the bottom floor and the last index is the
        /// top. A floor that is not in the list gets -1, so it is neither, except that IsTopFloor
        /// yields true when the list is empty.
        /// </summary>
        public bool IsTopFloor => PlanManager.Instance.Floors.IndexOf(this) == PlanManager.Instance.Floors.Count - 1;
        public bool IsBottomFloor => PlanManager.Instance.Floors.IndexOf(this) == 0;

        #region floor size

        /// <summary>
        /// Effective width in meters. NaN in the field means no custom value and falls back to the
        /// setting; any other value, even zero, is returned as it is.
        /// </summary>
        public double FloorAreaWidthMeters
        {
            get
            {
                //normally this is the default Area, as set in the Settings - however we can not know how large the Plan should be until we know the size of the imported background image. Until then we have to use a setting as anchor, therefore.
                return Double.IsNaN(_customFloorAreaWidth) ? Settings.Default.DefaultFloorAreaWidthMeters : _customFloorAreaWidth;
            }
        }

        public double FloorAreaHeightMeters
        {
            get
            {
                //normally this is the default Area, as set in the Settings - however we can not know how large the Plan should be until we know the size of the imported background image. Until then we have to use a setting as anchor, therefore.
                return Double.IsNaN(_customFloorAreaHeight) ? Settings.Default.DefaultFlooAreaHeightMeters : _customFloorAreaHeight;
            }
        }

        /// <summary>
        /// The getter returns the effective width, including the settings fallback, not the raw
        /// field. The setter accepts any value without checks, and NaN switches back to the
        /// default.
        /// </summary>
        public double CustomFloorAreaWidthMeters
        {
            get
            {
                return FloorAreaWidthMeters;
                
            }
            set
            {
                // The field is stored before OnAreaChanged runs, because SetWidthAndHeight and
                // DrawGrid read the new width through the properties.
                _customFloorAreaWidth = value;
               
                // Resizes the canvas and redraws the grid before listeners are told, so handlers
                // already see the new Width and grid.
                OnAreaChanged();
                OnPropertyChanged(nameof(CustomFloorAreaWidthMeters));
                // Both names are raised because FloorAreaWidthMeters derives from the same field.
                OnPropertyChanged(nameof(FloorAreaWidthMeters));
                // Raised last, after the canvas and bindings are up to date.
                DrawingAreaChanged?.Invoke(this, new EventArgs());
            }
        }
       
        

        /// <summary>
        /// Mirrors CustomFloorAreaWidthMeters for the height: it returns the effective height and
        /// resizes, redraws and notifies in the same order.
        /// </summary>
        public double CustomFloorAreaHeightMeters
        {
            get
            {
                return FloorAreaHeightMeters;
                
            }
            set
            {
                // Storing NaN here switches back to the settings default height.
                _customFloorAreaHeight = value;
                OnAreaChanged();
                OnPropertyChanged(nameof(CustomFloorAreaHeightMeters));
                OnPropertyChanged(nameof(FloorAreaHeightMeters));
                DrawingAreaChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Pixel width from meters: for example, 20 m at 50 px/m gives 1000 px. It is computed on
        /// every read, while the canvas Width itself changes only through SetWidthAndHeight.
        /// </summary>
        public double DrawingAreaWidth => PlanManager.Instance.PixelPerMeter * FloorAreaWidthMeters;

        /// <summary>
        /// Pixel height, computed the same way as DrawingAreaWidth, e.g. 12 m at 50 px/m gives 600
        /// px.
        /// </summary>
        public double DrawingAreaHeight => PlanManager.Instance.PixelPerMeter * FloorAreaHeightMeters;

        #endregion
        #region floor height
        /// <summary>
        /// Gap in meters from the floor below. FloorHeight and FloorBottom treat 0 as not set.
        /// </summary>
        public double DistanceToLowerFloor
        {
            get
            {
                return _distanceToLowerFloor;
            }
            set
            {
                // Negative values are ignored without any notification; zero is accepted.
                if (value >= 0)
                {
                    // Rounded to two decimals, e.g. 2.756 is stored as 2.76.
                    _distanceToLowerFloor = Math.Round(value, 2);
                    OnPropertyChanged(nameof(DistanceToLowerFloor));
                }


            }
        }


        /// <summary>
        /// The height between this  and the upper Floor.
        /// For the top floor, thi is equal TopFloorHeight 
        /// </summary>
        public double FloorHeight
        {
            get
            {
                // Finds this floor by its index in the shared list; the height is the first usable
                // DistanceToLowerFloor above it.
                var floorIndex = PlanManager.Instance.Floors.IndexOf(this);

                // A floor not yet in the plan's list has no neighbours and reports a height of 0.
                if (floorIndex == -1) return 0;
                // The top floor has no floor above it, so it uses the shared TopFloorHeight.
                if (floorIndex == PlanManager.Instance.Floors.Count - 1) return TopFloorHeight;

                // Walks upward and skips floors whose distance is unset. With distances [A, B=0,
                // C=3.0], A's height is 3.0, because B is skipped and C is used.
                for (int idxFloor = floorIndex + 1; idxFloor < PlanManager.Instance.Floors.Count; idxFloor++)
                {
                    var distToLower = PlanManager.Instance.Floors[idxFloor].DistanceToLowerFloor;
                    // Values within 0.01 of zero count as unset, so tiny values do not end the
                    // search.
                    if (Math.Abs(distToLower) > 0.01)
                        return PlanManager.Instance.Floors[idxFloor].DistanceToLowerFloor;
                }

                // Returned when no higher floor has a usable distance.
                return 0;
            }
            set
            {
                // Only the top floor stores the value. For any other floor the height is derived
                // from the next floor's DistanceToLowerFloor, so the value is not kept, but the
                // change notification still fires.
                if (IsTopFloor)
                    TopFloorHeight = value;

                OnPropertyChanged(nameof(FloorHeight));
            }
        }

        /// <summary>
        /// The distance between zero and abottom of this floor
        /// </summary>
        public double FloorBottom
        {
            get
            {
                // Bottom elevation is the sum of DistanceToLowerFloor from index 0 up to and
                // including this floor. With distances [0, 3, 2.8], the third floor's bottom is
                // 5.8.
                var list = PlanManager.Instance.Floors;
                var floorIndex = list.IndexOf(this);
                // A floor outside the list reports 0.
                if (floorIndex == -1) return 0;

                double sum = 0;
                for (int idxFloor = 0; idxFloor <= floorIndex; idxFloor++)
                {
                    double dist = list[idxFloor].DistanceToLowerFloor;
                    if (dist != 0)
                        sum += dist;
                }

                return sum;
            }
        }

        /// <summary>
        /// Top elevation: with bottom 5.8 and height 2.7, FloorTop is 8.5.
        /// </summary>
        public double FloorTop => FloorBottom + FloorHeight;


        /// <summary>
        /// Static, so one value is shared by all floors; NaN means the settings default applies.
        /// </summary>
        private static double _topFloorHeight = Double.NaN;

        /// <summary>
        /// Read by FloorHeight for whichever floor is last in the list. It is written by the
        /// FloorHeight setter of the top floor or directly by callers.
        /// </summary>
        public static double TopFloorHeight
        {
            get
            {
                return Double.IsNaN(_topFloorHeight) ? Settings.Default.DefaultFloorHeight : _topFloorHeight;
            }
            set
            {
                _topFloorHeight = value;
            }
        }
        



        /// <summary>
        /// Returns to the settings default by storing NaN again.
        /// </summary>
        public static void ResetTopFloorHeight()
        {
            _topFloorHeight = Double.NaN;
        }
        #endregion
        #region other Floor properties / services

        /// <summary>
        /// True when at least one element of the given cycle on this floor is an indoor unit.
        /// </summary>
        public bool HasIndoorUnits(CoolingCycle cycle) => GetPlotElements(cycle).OfType<PlotElementIndoorUnit>().Any();
      

        /// <summary>
        /// Lazily enumerates the current layer children, so each enumeration reflects notes added
        /// or removed since.
        /// </summary>
        public IEnumerable<StickyNote> StickyNotes => StickyNotesLayer.Children.OfType<StickyNote>();


        /// <summary>
        /// Backed by a dependency property, so it can be bound; the constructor sets it to "".
        /// </summary>
        public string FloorName
        {
            get => (string)this.GetValue(FloorNameProperty);
            set => this.SetValue(FloorNameProperty, value);
        }

        public string FloorDescription
        {
            get => (string)this.GetValue(FloorDescriptionProperty);
            set => this.SetValue(FloorDescriptionProperty, value);
        }


        /// <summary>
        /// Registered without metadata, so the default is null until the constructor assigns "".
        /// </summary>
        public static readonly DependencyProperty FloorNameProperty = DependencyProperty.Register(nameof(FloorName), typeof(string), typeof(Floor));

        public static readonly DependencyProperty FloorDescriptionProperty = DependencyProperty.Register(nameof(FloorDescription), typeof(string), typeof(Floor));




        #endregion
        #region DisplayModes

        private bool _printStyleEnabled = false;

        /// <summary>
        /// Every set pushes the flag to all current plot elements and sticky notes, even when the
        /// value is unchanged. Elements added afterwards are not updated by this property.
        /// </summary>
        public bool PrintStyleEnabled
        {
            get => _printStyleEnabled;
            set
            {
                _printStyleEnabled = value;
                SetPrintStyle();
            }
        }

        /// <summary>
        /// Static, so all floors report the same mode. Setting it rearranges only this floor's
        /// layers; other floors apply it in PlotLayer_Loaded.
        /// </summary>
        private static FloorDisplayMode _displayModeAll = FloorDisplayMode.EditPlot;

        public FloorDisplayMode DisplayMode
        {
            get => _displayModeAll;
            set
            {
                _displayModeAll = value;
                // Floor-plan editing dims the plot and note layers, raises the footprint in
                // z-order and enables it for input.
                if (value == FloorDisplayMode.EditFloorPlan)
                {
                    PlotLayer.Opacity = DefaultCeilingThickness;
                    StickyNotesLayer.Opacity = DefaultCeilingThickness;
                    VisualHelper.ChangeZOrder(this, _roomPlan, true);

                    _roomPlan.Enabled = true;
                    _roomPlan.Opacity = 1;
                }
                else
                {
                    // In all other modes the footprint is disabled and shown at half opacity
                    // behind the plot content.
                    _roomPlan.Enabled = false;
                    _roomPlan.Opacity = 0.5;
                    // The three layers are passed in the same order InitializeCanvas added them:
                    // plot, sticky notes, gizmo.
                    VisualHelper.ChangeZOrder(this, PlotLayer, true);
                    VisualHelper.ChangeZOrder(this, StickyNotesLayer, true);
                    VisualHelper.ChangeZOrder(this, GizmoLayer, true);

                    PlotLayer.Opacity = 1;
                    StickyNotesLayer.Opacity = 1;
                }
            }
        }

        #endregion
        #region Background Images


        /// <summary>
        /// Created once in InitBackground and kept for the floor's life; loading or removing a
        /// picture only changes its Source.
        /// </summary>
        public Image BackgroundImage { get; private set; }

        /// <summary>
        /// The getter gives the Source's string form, or "" when there is none. The setter loads a
        /// non-temporary file through SetBgImage, and null clears the image.
        /// </summary>
        public string BackgroundImageSourceString
        {
            get => BackgroundImage?.Source != null ? BackgroundImage.Source.ToString() : "";
            set => SetBgImage(value, false);
         
        }

        /// <summary>
        /// Hidden, not Collapsed, is used when the value is false. The notification fires even when
        /// there is no image element.
        /// </summary>
        public bool BackgroundImageVisibility
        {
            get =>
                BackgroundImage != null
                && BackgroundImage.Visibility == Visibility.Visible;
            set
            {
                if (BackgroundImage != null)
                {
                    BackgroundImage.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                }
                OnPropertyChanged(nameof(BackgroundImageVisibility));
            }
        }

        /// <summary>
        /// True only when a source is set; the Image element itself always exists after
        /// construction.
        /// </summary>
        public bool HasBackgroundImage => BackgroundImage?.Source != null;

        /// <summary>
        /// No null check, because BackgroundImage is created in InitBackground before anything can
        /// read or bind this. The opacity slider in the context menu binds its Value here.
        /// </summary>
        public double BackgroundImageOpacity
        {
            get => BackgroundImage.Opacity;
            set
            {
                BackgroundImage.Opacity = value;
                OnPropertyChanged(nameof(BackgroundImageOpacity));
            }
        }

        #endregion Background Images
        #region Grid / RoomPlan

        /// <summary>
        /// The footprint is created in InitRoomPlan and sized to the drawing area.
        /// </summary>
        public FootPrint RoomPlan => _roomPlan;

        /// <summary>
        /// Toggles the grid created in InitGrid. No change notification is raised.
        /// </summary>
        public bool ShowGrid
        {
            get
            {

                return _backgroundGrid.Visibility == Visibility.Visible;
            }
            set
            {
                _backgroundGrid.Visibility = value ? Visibility.Visible : Visibility.Hidden;

            }
        }

        #endregion;
        #region Layers

        /// <summary>
        /// Holds the plot elements, the Connectors canvas, the gizmo path and all connector data
        /// panels.
        /// </summary>
        public Canvas PlotLayer { get; private set; }


        /// <summary>
        /// Created on first use. InitializeCanvas touches it first and adds it to PlotLayer, so
        /// every connector path lives inside the plot layer.
        /// </summary>
        Canvas Connectors
        {
            get
            {
                if (_connectors == null)
                {
                    _connectors = new Canvas();
                }
                return _connectors;
            }
        }

        /// <summary>
        /// Any geometry added to this group is drawn by the green gizmo path; that path is not
        /// hit-testable.
        /// </summary>
        public GeometryGroup GizmoGeometry { get; private set; }

        /// <summary>
        /// Created on first use and added to the floor in InitializeCanvas, above the plot layer.
        /// </summary>
        public Canvas StickyNotesLayer
        {
            get
            {
                if (_stickyNotesLayer == null)
                {
                    _stickyNotesLayer = new Canvas();
                }
                return _stickyNotesLayer;
            }
        }

        /// <summary>
        /// Created on first use and added last in InitializeCanvas, so it is the topmost layer.
        /// </summary>
        public Canvas GizmoLayer
        {
            get
            {
                if (_gizmoLayer == null)
                {
                    _gizmoLayer = new Canvas();
                }
                return _gizmoLayer;
            }
        }


        #endregion Layers
        #region commands

        /// <summary>
        /// Each command is set to a RelayCommand in the constructor; the public setters let callers
        /// replace them.
        /// </summary>
        public ICommand LoadBackgroundImageCommand { get; set; }
        public ICommand DeleteBackgroundImageCommand { get; set; }
         public ICommand FitBackgroundImageCommand { get; set; }
        public ICommand FitPlanAreaCommand { get; set; }
        #endregion

        /// <summary>
        /// Holds the value exposed by FloorUid; it is set from _lastUid in the constructor.
        /// </summary>
        private uint _uid;

        /// <summary>
        /// Exposed as RoomPlan; InitRoomPlan creates it once and reuses it afterwards.
        /// </summary>
        FootPrint _roomPlan;

        private Canvas _connectors;

        Canvas _stickyNotesLayer;
        Canvas _gizmoLayer;

        /// <summary>
        /// Stays null until InitGrid runs, which is why DrawGrid uses a null-conditional call.
        /// </summary>
        private FloorBackgroundGrid _backgroundGrid;

        /// <summary>
        /// Collects visuals from HitTestResultCallback_FullyContains; this class only adds to it.
        /// </summary>
        private List<DependencyObject> _hitResultsList;

        private static Floor _empty;

        /// <summary>
        /// Backing field of PlotElementsAll, created on first access.
        /// </summary>
        private List<PlotElement> _plotElements;

        // The stroke thickness of the gizmo path
        private const double GIZMO_THICKNESS = 1.5;

        /// <summary>
        /// 0 before the floor was ever visible with a size, 1 after that, and 2 once a Loaded event
        /// follows.
        /// </summary>
        private int _shownOnce = 0;

        /// <summary>
        /// Holds the value rounded by the DistanceToLowerFloor setter, never negative.
        /// </summary>
        private double _distanceToLowerFloor;

        /// <summary>
        /// Kept so that Destroy can detach its Click handler.
        /// </summary>
        private MenuItem _bgImage;

        /// <summary>
        /// NaN means no custom area, so the effective size falls back to the settings.
        /// </summary>
        private double _customFloorAreaWidth = Double.NaN;
        private double _customFloorAreaHeight = Double.NaN;

        /// <summary>
        /// The order matters: uid, area, layers, context menu, then the PlanManager subscriptions.
        /// The area setters already call DrawGrid before the grid exists, and DrawGrid copes with
        /// that.
        /// </summary>
        public Floor(double widthMeters, double heightMeters)
        {
            // Each menu command wraps one private action and ignores its parameter.
            LoadBackgroundImageCommand = new RelayCommand(p => LoadBgImage());
            DeleteBackgroundImageCommand = new RelayCommand(p => RemoveBgImage());
            FitBackgroundImageCommand = new RelayCommand(p => FitBackgroundImage());
            FitPlanAreaCommand = new RelayCommand(p => FitPlanArea());
            

            // The static counter is incremented first, so the first floor gets uid 1.
            FloorUid = (_lastUid += 1);

            //set values via properties, as they are modified by the setters
            CustomFloorAreaWidthMeters = widthMeters;
            CustomFloorAreaHeightMeters = heightMeters;

            SetWidthAndHeight();

            // Filled only by the geometry hit-test callback further down.
            _hitResultsList = new List<DependencyObject>();
            PlotConnectors = new List<PlotConnector>();

            FloorName = "";
            FloorDescription = "";

            // The handlers below track the first visible and loaded states in _shownOnce.
            this.Loaded += this.Floor_Loaded;
            this.IsVisibleChanged += Floor_IsVisibleChanged;

            // InitializeCanvas creates BackgroundImage, which the opacity slider binding built in
            // InitializeContextMenu reads.
            InitializeCanvas();
            InitializeContextMenu();

            // The PlanManager singleton keeps a reference to this floor through these handlers
            // until Destroy removes them.
            PlanManager.Instance.PlotScaleChanged += PlanManager_PlotScaleChanged;
            PlanManager.Instance.GridSizeChanged += OnPlanMangerGridSizeChanged;
        }

        /// <summary>
        /// Reacts only to the first time the floor is visible with a positive width, then unhooks
        /// itself.
        /// </summary>
        private void Floor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(Double.IsNaN(this.ActualWidth) || this.ActualWidth <= 0) && this.IsVisible)
            {
                this.IsVisibleChanged -= Floor_IsVisibleChanged;
                _shownOnce = 1;
            }
        }


        /// <summary>
        /// Canvas size in pixels, e.g. 30 m × 20 m at 40 px/m gives 1200 × 800 px. It is called
        /// again on every area change.
        /// </summary>
        void SetWidthAndHeight()
        {
            this.Width = PlanManager.Instance.PixelPerMeter * CustomFloorAreaWidthMeters;
            this.Height = PlanManager.Instance.PixelPerMeter * CustomFloorAreaHeightMeters;
        }

        /// <summary>
        /// Can be called repeatedly: the footprint is created once, added once, and resized on
        /// every call.
        /// </summary>
        void InitRoomPlan()
        {
            if (_roomPlan == null)
            {
             
                _roomPlan = new FootPrint(DrawingAreaWidth, DrawingAreaHeight);
            }

            if (!this.Children.Contains(RoomPlan))
            {
                this.Children.Add(RoomPlan);
            }

            RoomPlan.Width = DrawingAreaWidth;
            RoomPlan.Height = DrawingAreaHeight;
        }

        /// <summary>
        /// Children are added in z-order, bottom first: background image, footprint, grid, plot
        /// layer, sticky notes, gizmo layer.
        /// </summary>
        void InitializeCanvas()
        {
            this.Margin = new Thickness(0, 0, 0, 0);
            this.Background = Brushes.Transparent;
            this.HorizontalAlignment = HorizontalAlignment.Center;
            this.VerticalAlignment = VerticalAlignment.Top;
            this.SnapsToDevicePixels = false;
            // Clipping hides anything placed outside the floor area.
            this.ClipToBounds = true;

            InitBackground();
            InitRoomPlan();
            InitGrid();

            PlotLayer = new Canvas();
            this.Children.Add(PlotLayer);
            PlotLayer.Loaded += new RoutedEventHandler(PlotLayer_Loaded);
            // Connectors goes in before any element, so connector paths draw beneath plot elements
            // added later.
            PlotLayer.Children.Add(Connectors);

            var gizmoPath = new System.Windows.Shapes.Path
            {
                Stroke = Brushes.Green,
                StrokeThickness = GIZMO_THICKNESS,
                SnapsToDevicePixels = false,
                UseLayoutRounding = true,
            };

            // Together with SnapsToDevicePixels = false this leaves edge rendering to WPF's
            // default for the gizmo lines.
            RenderOptions.SetEdgeMode(gizmoPath, EdgeMode.Unspecified);
            GizmoGeometry = new GeometryGroup();
            gizmoPath.Data = GizmoGeometry;
            // Clicks pass through the gizmo path to the elements below.
            gizmoPath.IsHitTestVisible = false;
            PlotLayer.Children.Add(gizmoPath);

            this.Children.Add(StickyNotesLayer);
            this.Children.Add(GizmoLayer);

            // Being a focus scope lets the floor take keyboard focus and keep its own focused
            // element.
            FocusManager.SetIsFocusScope(this, true);
            this.Focusable = true;

            // These handlers are removed again by RemoveOwnEventListeners in Destroy.
            AddOwnEventListeners();
        }

        /// <summary>
        /// Must stay in step with RemoveOwnEventListeners, which detaches exactly this set.
        /// </summary>
        void AddOwnEventListeners()
        {
            this.MouseLeftButtonDown += Floor_MouseLeftButtonDown;
            this.MouseLeftButtonUp += Floor_MouseLeftButtonUp;
            this.MouseRightButtonUp += OnMouseRightButtonUp;
            this.MouseEnter += Floor_MouseEnter;
            this.MouseLeave += Floor_MouseLeave;
            this.MouseMove += Floor_MouseMove;
            this.LostFocus += Floor_LostFocus;
        }

        /// <summary>
        /// Mirror of AddOwnEventListeners, called from Destroy.
        /// </summary>
        void RemoveOwnEventListeners()
        {
            this.MouseLeftButtonDown -= Floor_MouseLeftButtonDown;
            this.MouseLeftButtonUp -= Floor_MouseLeftButtonUp;
            this.MouseRightButtonUp -= OnMouseRightButtonUp;
            this.MouseEnter -= Floor_MouseEnter;
            this.MouseLeave -= Floor_MouseLeave;
            this.MouseMove -= Floor_MouseMove;
            this.LostFocus -= Floor_LostFocus;
        }

        /// <summary>
        /// Builds the menu: paste, delete floor, a background submenu (load, opacity slider,
        /// remove), create sticky note, and floor properties.
        /// </summary>
        void InitializeContextMenu()
        {
            this.ContextMenu = new ContextMenu { SnapsToDevicePixels = true };

            MenuItem backgrImg = new MenuItem
            {
                SnapsToDevicePixels = true,
                Header = Misaro.Properties.Resources.Translation_BackgroundImage,
                Icon = ImageHelper.GetImageFromLocalAssembly(@"/Images/InsertPictureHS.png"),
            };


            _bgImage = new MenuItem
            {
                SnapsToDevicePixels = true,
                Header = Misaro.Properties.Resources.Menu_Load,
                Icon = ImageHelper.GetImageFromLocalAssembly(@"/Images/OpenHS.png"),
             };
            // Kept in _bgImage so Destroy can remove this handler.
            _bgImage.Click += new RoutedEventHandler(bgImage_Click);

            // Entfernen des Hintergrundbildes
            var removeBgImageCmd = new RoutedUICommand(Misaro.Properties.Resources.Command_DelFloor, @"DeleteBGImage", typeof(object));
            var removeBGImgItem = new MenuItem
            {
                SnapsToDevicePixels = true,
                Icon = ImageHelper.GetImageFromLocalAssembly(@"/Images/DeleteHS.png"),
                Command = removeBgImageCmd,
            };
            // Bound on the item itself. DeleteBGImage_CanExecute disables the item when there is
            // no background image.
            removeBGImgItem.CommandBindings.Add(new CommandBinding(removeBgImageCmd, DeleteBGImage_Executed, DeleteBGImage_CanExecute));

            // Opacity
            var opacityCmd = new RoutedUICommand(@"Transparenz", @"tranparenz", typeof(MenuItem));
            var opacityItem = new MenuItem
            {
                SnapsToDevicePixels = true,
                Command = opacityCmd,
            };
            // The binding's CanExecute disables the opacity submenu when no image is loaded.
            opacityItem.CommandBindings.Add(new CommandBinding(opacityCmd, Opacity_Executed, Opacity_CanExecute));
            // The vertical slider covers 0 to 1 in steps of 0.1 and stays in step with
            // BackgroundImageOpacity through the binding below.
            var slider = new Slider();
            slider.SnapsToDevicePixels = true;
            slider.Orientation = Orientation.Vertical;
            slider.Height = 100;
            slider.Minimum = 0.0;
            slider.Maximum = 1.0;
            slider.LargeChange = 0.2;
            slider.SmallChange = 0.1;
            slider.TickFrequency = 0.1;
            slider.TickPlacement = TickPlacement.BottomRight;
            slider.ToolTip = "Set the background image opacity";
            var sliderBinding = new Binding
            {
                Source = this,
                Path = new PropertyPath(nameof(BackgroundImageOpacity)),
            };
            // RangeBase.Value binds two-way by default, so moving the slider writes
            // BackgroundImageOpacity.
            slider.SetBinding(RangeBase.ValueProperty, sliderBinding);
            opacityItem.Items.Add(slider);


            // Einfügen
            var pasteItem = new MenuItem
            {
                SnapsToDevicePixels = true,
                Command = ApplicationCommands.Paste,
                InputGestureText = " ",
                CommandParameter = this,
            };
            // The floor is passed as CommandParameter so the paste handlers know the target floor.
            pasteItem.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PlanClipboard.Paste_ContextMenu_Executed, PlanClipboard.Paste_CanExecute));
            pasteItem.Icon = ImageHelper.GetImageFromLocalAssembly(@"/Images/PasteHS.png");


            // Assemble
            backgrImg.Items.Add(_bgImage);
            backgrImg.Items.Add(opacityItem);
            backgrImg.Items.Add(removeBGImgItem);

            this.ContextMenu.Items.Add(pasteItem);

            this.ContextMenu.Items.Add(new Separator());

            // The floor is passed as the command target for deleting it.
            this.ContextMenu.AddCommandContextMenuItem(MisaroCommands.DelFloor, this, true, "", "/Images/DeleteHS.png");

            this.ContextMenu.Items.Add(new Separator());
           
            this.ContextMenu.Items.Add(backgrImg);
            this.ContextMenu.Items.Add(new Separator());

            this.ContextMenu.AddCommandContextMenuItem(MisaroCommands.CreateStickyNote, this, true, "", "/Images/StickyNote.png");
           
            this.ContextMenu.Items.Add(new Separator());

          
            this.ContextMenu.AddCommandContextMenuItem(MisaroCommands.FloorProperties, this, true, "", "/Images/PropertiesHS.png");
            
        }

        /// <summary>
        /// After the dialog closes, this also runs when the user cancelled but the floor already
        /// had an image.
        /// </summary>
        void bgImage_Click(object sender, RoutedEventArgs e)
        {
            LoadBgImage();

            // Only when no other floor has a background image is the area fitted to this image.
            if (HasBackgroundImage && PlanManager.Instance.Floors.All(f =>
                    f == this || !f.HasBackgroundImage))
            {


                // With an empty plan, every floor area is set from the image element's size. An
                // element of 1000 × 600 px at 50 px/m gives 20 × 12 m.
                if (!PlanManager.Instance.PlotElementsAll.Any()) //fit image to complete plan
                {
                    var pxPerMeter = PlanManager.Instance.PixelPerMeter;
                    PlanManager.Instance.SetAllFloorAreasMeter(new Size(BackgroundImage.Width / pxPerMeter, BackgroundImage.Height / pxPerMeter), true);
                }


                // Switches to the measuring tool right after a first background image is loaded.
                PlanManager.Instance.SetCurrentTool<ToolMeasure>();

            }
        }

        /// <summary>
        /// Teardown order: unhook input, clear the image, remove all elements (their connectors go
        /// with them), destroy the footprint, clear visuals, unhook PlanManager, and only then
        /// notify.
        /// </summary>
        public void Destroy()
        {
            RemoveOwnEventListeners();
            if (_bgImage != null)
            {
                // A newly built delegate removes the earlier one, because delegates compare equal
                // by target and method.
                _bgImage.Click -= new RoutedEventHandler(bgImage_Click);
                _bgImage = null;
            }
            RemoveBgImage();
            RemoveAllElements();
            RoomPlan.Destroy();
            PlotLayer.Children.Clear();
            this.Children.Clear();

            // Without this the PlanManager singleton would keep the destroyed floor reachable and
            // keep redrawing its grid.
            PlanManager.Instance.PlotScaleChanged -= PlanManager_PlotScaleChanged;
            PlanManager.Instance.GridSizeChanged -= OnPlanMangerGridSizeChanged;

            FloorDestroyed?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Hands fitting the image over to an interactive tool instead of computing it here.
        /// </summary>
        void FitBackgroundImage()
        {
            PlanManager.Instance.SetCurrentTool<ToolFitBackgroundImage>();
        }

        /// <summary>
        /// Same conversion as in bgImage_Click, but without its conditions: image element pixels
        /// divided by PixelPerMeter become the area of every floor.
        /// </summary>
        void FitPlanArea()
        {
            var img = BackgroundImage;
            if (img != null)
            {
                var ppm = PlanManager.Instance.PixelPerMeter;
                PlanManager.Instance.SetAllFloorAreasMeter(new Size(img.Width / ppm, img.Height / ppm), true);
            }      
        }

        /// <summary>
        /// Clearing also resets the opacity to 0.5 inside SetBgImage.
        /// </summary>
        public void RemoveBgImage()
        {
            SetBgImage(null, false);
        }

        /// <summary>
        /// Null clears the source. Any other value is decoded and scaled down when too large. Only
        /// missing file or folder errors are traced here; any other failure reaches the caller.
        /// </summary>
        public void SetBgImage(string imgSource, bool isTempImage)
        {
            if (BackgroundImage != null)
            {
                if (imgSource != null)
                {
                    var bmp = new BitmapImage();
                    try
                    {
                        bmp.BeginInit();
                        // OnLoad reads the whole file during EndInit, so no file handle stays open
                        // and a temporary file can be deleted afterwards.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // Forces a fresh read even if the same path was loaded before.
                        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bmp.UriSource = new Uri(imgSource, UriKind.RelativeOrAbsolute);
                        bmp.EndInit();

                        int maxWidth = Settings.Default.BgImageMaxWidth;
                        int maxHeight = Settings.Default.BgImageMaxHeight;



                        //Reload image if its very big
                        if (bmp.PixelWidth > maxWidth || bmp.PixelHeight > maxHeight)
                        {
                            // Keeps the aspect ratio. With limits 4000 × 3000, an 8000 × 4000
                            // image gives width 4000, height 2000, and decodes by width.
                            double aspectRatio = (double)bmp.PixelWidth / (double)bmp.PixelHeight;
                            int decodeWidth = Math.Min(bmp.PixelWidth, maxWidth);
                            int decodeHeigt = (int)Math.Min(Math.Round(decodeWidth / aspectRatio), maxHeight);

                            bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;

                            // When the height hits its limit the decode goes by height: 3000 ×
                            // 6000 gives width 3000, height min(6000, 3000) = 3000, so it decodes
                            // at height 3000 and WPF derives width 1500.
                            if (decodeHeigt == maxHeight)
                                bmp.DecodePixelHeight = decodeHeigt;
                            else
                                bmp.DecodePixelWidth = decodeWidth;


                            bmp.UriSource = new Uri(imgSource, UriKind.RelativeOrAbsolute);
                            bmp.EndInit();



                        }




                        // The new source is sized into the drawing area by AutoFitBackgroundImage
                        // straight away.
                        BackgroundImage.Source = bmp;
                        AutoFitBackgroundImage();

                        BackgroundImage.UpdateLayout();
                        // A temporary file is deleted only after a successful decode; an
                        // IOException from the delete is only traced.
                        if (isTempImage)
                        {
                            try
                            {
                                if (File.Exists(imgSource))
                                    File.Delete(imgSource);

                            }
                            catch (IOException ioEx)
                            {

                                Tracer.AddMessage(ioEx.Message, TracingCategories.Debug);
                            }

                        }

                    }
                    catch (DirectoryNotFoundException e)
                    {

                        Tracer.AddMessage(e.Message, TracingCategories.Debug);
                    }
                    catch(FileNotFoundException fe)
                    {
                        Tracer.AddMessage(fe.Message, TracingCategories.Debug);
                    }


                }
                else
                {
                    BackgroundImage.Source = null;
                }
            }

            // Runs on every call, including when clearing, so each new image starts at half
            // opacity.
            BackgroundImageOpacity = 0.5;
            OnPropertyChanged(nameof(HasBackgroundImage));
            // Raised by this path string; the Image element itself is not replaced.
            OnPropertyChanged("BackgroundImage.Source");
        }

        /// <summary>
        /// Fits the bitmap's pixel size into the drawing area with GeometryHelper.SizeInto and
        /// resets any translation. Setting Width and Height locally replaces the one-way bindings
        /// made in InitBackground.
        /// </summary>
        public void AutoFitBackgroundImage()
        {
            // Only BitmapImage sources are fitted; other source types are left as they are.
            var img = this.BackgroundImage?.Source as BitmapImage;
            if (img != null)
            {
                var newSize = GeometryHelper.SizeInto(new Size(img.PixelWidth, img.PixelHeight), new Size(DrawingAreaWidth, DrawingAreaHeight));
                BackgroundImage.Width = newSize.Width;
                BackgroundImage.Height = newSize.Height;
                BackgroundImage.RenderTransform = new TranslateTransform();
            }
        }


        /// <summary>
        /// Loads an image file from the disk and sets it as the background image.
        /// </summary>
        /// <returns>The path of the loaded file, or an empty string.</returns>
        public string LoadBgImage()


        {
            // Single-file image picker; the using block disposes the dialog on every path.
            using (var dialog = new Forms.OpenFileDialog
            {
                Multiselect = false,
                Filter = @"Bilder (*.jpg;*.jpeg;*.png;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif",
                FilterIndex = 1,
                RestoreDirectory = true,
            })
            {

                // Cancel skips loading and returns "".
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    try
                    {
                        // Any exception from loading, including decode errors that SetBgImage lets
                        // through, is shown to the user and the method then returns "".
                        SetBgImage(dialog.FileName, false);
                        this.BackgroundImageVisibility = true;
                        return dialog.FileName;
                    }
                    catch (Exception ex)
                    {
                        MsgBox.ShowError("Could not read file from disk. Original error: " + ex.Message);
                    }


                }

                return "";



            }






        }


        /// <summary>
        /// The image is the first child, so it lies below everything, and it is not hit-testable.
        /// Its size follows the floor's Width and Height until AutoFitBackgroundImage sets a local
        /// size.
        /// </summary>
        void InitBackground()
        {
            BackgroundImage = new Image
            {
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Width = DrawingAreaWidth,
                Height = DrawingAreaHeight,
                IsHitTestVisible = false,
                RenderTransform = new TranslateTransform()
            };

            this.Children.Add(BackgroundImage);

            // Size always has to fit the area size
            var binding = new Binding("Width")
            {
                Source = this,
                Mode = BindingMode.OneWay
            };
            // One-way bindings make the image follow area changes made through SetWidthAndHeight.
            BindingOperations.SetBinding(BackgroundImage, FrameworkElement.WidthProperty, binding);

            binding = new Binding("Height")
            {
                Source = this,
                Mode = BindingMode.OneWay
            };
            BindingOperations.SetBinding(BackgroundImage, FrameworkElement.HeightProperty, binding);

            // The starting opacity matches the 0.5 that SetBgImage applies on each load.
            BackgroundImageOpacity = 0.50;
        }

        /// <summary>
        /// Creates the grid once, adds it above the footprint, then draws it.
        /// </summary>
        void InitGrid()
        {
            if (_backgroundGrid == null)
            {
                _backgroundGrid = new FloorBackgroundGrid
                {
                    IsHitTestVisible = false,
                };

                this.Children.Add(_backgroundGrid);
            }

            DrawGrid();
        }

        /// <summary>
        /// Null-safe, because the area setters call this from the constructor before InitGrid has
        /// created the grid.
        /// </summary>
        void DrawGrid()
        {
            _backgroundGrid?.Draw(this.DrawingAreaWidth, this.DrawingAreaHeight);
        }


        /// <summary>
        /// Puts the element on the canvas and attaches listeners before it enters the list, then
        /// marks the plan changed and flags the element's cycle for a recount.
        /// </summary>
        public void AddPlotElement(PlotElement pElm)
        {
            AddPlotElementToCanvas(pElm);
            PlotElementsAll.Add(pElm);
            PlanManager.Instance.IsChangedPlan = true;
            pElm.Cycle.CountElementsSinceLastCheckSeriesChange = true;

            PlotElementAdded?.Invoke(pElm, new PlanItemEventArgs(pElm));
           
        }

        /// <summary>
        /// Listeners here route element mouse and port events to the current tool; the element is
        /// then raised in z-order within PlotLayer.
        /// </summary>
        void AddPlotElementToCanvas(PlotElement pElm)
        {
            PlotLayer.Children.Add(pElm);
            AddPlotElementBasicListeners(pElm);
            PlotLayer.ChangeZOrder(pElm, true);
        }

        /// <summary>
        /// Null is ignored and repeated removal is tolerated. Connectors on the element's ports are
        /// removed first, then the element leaves the list and the layer, is cleaned up, and the
        /// event fires.
        /// </summary>
        public void RemovePlotElement(PlotElement pElm)
        {
            if (pElm == null)
                return;
            // Deselected while the listeners are still attached, before they are detached on the
            // next line.
            pElm.Selected = false;
            RemovePlotElementBasicListeners(pElm);
            // Every port with a connection takes its connector visuals and data panels with it
            // through RemovePlotConnector.
            for (var i = 0; i < pElm.Ports.Count; i++)
            {
                if (pElm.Ports[i].Connection != null)
                {
                    RemovePlotConnector(pElm.Ports[i].Connection);
                }
            }
            if (PlotElementsAll.Contains(pElm))
            {
                PlotElementsAll.Remove(pElm);
            }
            if (PlotLayer.Children.Contains(pElm))
            {
                PlotLayer.Children.Remove(pElm);
                
            }

            // Unlike AddPlotElement, this checks for a missing cycle before flagging a recount.
            if (pElm.Cycle != null)
                pElm.Cycle.CountElementsSinceLastCheckSeriesChange = true;

            pElm.Cleanup();
            PlotElementRemoved?.Invoke(pElm, new PlanItemEventArgs(pElm));
            PlanManager.Instance.IsChangedPlan = true;
        }

        /// <summary>
        /// Null is ignored. The hit-test, connector and dependents paths go into Connectors in that
        /// order; data panels go straight into PlotLayer.
        /// </summary>
        public void AddPlotConnector(PlotConnector pConn)
        {
            if (pConn == null)
                return;

            PlotConnectors.Add(pConn);
            Connectors.Children.Add(pConn.HitTestPath);
            Connectors.Children.Add(pConn.ConnectorPath);
            Connectors.Children.Add(pConn.DependentsPaths);
            PlotLayer.Children.Add(pConn.DataPanel);

            // Item5 of each dependant connection is its data panel; null entries are skipped.
            foreach (var dataPanel in pConn.DependantConnections.Select(c => c.Item5))
            {
                if (dataPanel!= null)
                    PlotLayer.Children.Add(dataPanel);
            }

            PlanManager.Instance.IsChangedPlan = true;
        }


        /// <summary>
        /// Adds any dependant data panel that is missing from PlotLayer. Panels that no longer
        /// belong to a connector are not removed here.
        /// </summary>
        public void UpdateDependantConnections()
        {
            foreach (var dataPanel in this.PlotConnectors
                .SelectMany(c => c.DependantConnections
                .Where(d => d.Item5 != null))
                .Select(p => p.Item5))
            {
                if (!PlotLayer.Children.Contains(dataPanel))
                {
                    PlotLayer.Children.Add(dataPanel);
                }
            }
        }

        


        /// <summary>
        /// Empty text at the origin; a zero size keeps the note's own default size.
        /// </summary>
        public StickyNote CreateStickyNote()
        {
            return CreateStickyNote("", new Point(), new Size());
        }
        /// <summary>
        /// Empty text at the given position, with the note's default size.
        /// </summary>
        public StickyNote CreateStickyNote(Point pos)
        {
            return CreateStickyNote("", pos, new Size());
        }

        /// <summary>
        /// The note is placed in the layer before text and position are set. The size is applied
        /// per axis only when it reaches the note's resize minimum, so new Size() leaves both
        /// untouched.
        /// </summary>
        public StickyNote CreateStickyNote(string noteText, Point pos, Size size )
        {
            var sn = new StickyNote(this);

            StickyNotesLayer.Children.Add(sn);
            sn.Text = noteText;
            sn.X = pos.X;
            sn.Y = pos.Y;

            if (size.Width >= sn.ResizeMinWidth)
                sn.Width = size.Width;

            if (size.Height >= sn.ResizeMinHeight)
                sn.Height = size.Height;
            
            // Closing the note removes and destroys it through RemoveStickyNote.
            sn.CloseButtonClick += StickyNote_CloseButtonClick;
            return sn;
        }

        /// <summary>
        /// Null is ignored; Destroy runs even when the note was not in this floor's layer.
        /// </summary>
        public void RemoveStickyNote(StickyNote note)
        {
            if (note != null)
            {
                if (StickyNotesLayer.Children.Contains(note))
                {
                    StickyNotesLayer.Children.Remove(note);
                }
                note.Destroy();
            }
        }

        void StickyNote_CloseButtonClick(object sender, EventArgs e)
        {
            RemoveStickyNote(sender as StickyNote);
        }

        /// <summary>
        /// Always removes index 0, because RemovePlotElement takes the element out of the list; a
        /// foreach would fail on the changing list.
        /// </summary>
        public void RemoveAllElements()
        {
            UnselectAllElements();

            while (PlotElementsAll.Any())
            {
                RemovePlotElement(PlotElementsAll[0]);
            }
        }

        /// <summary>
        /// Reverses AddPlotConnector. Each removal is guarded, so partly attached connectors are
        /// handled. The start port is disconnected, and the connector is cleaned up last.
        /// </summary>
        public void RemovePlotConnector(PlotConnector pConn)
        {
            if (pConn == null)
                return;

            if (PlotConnectors.Contains(pConn))
            {
                PlotConnectors.Remove(pConn);
            }
            if (PlotLayer.Children.Contains(pConn.DataPanel))
            {
                PlotLayer.Children.Remove(pConn.DataPanel);
            }

            
            foreach (var dataPanel in pConn.DependantConnections.Select(c => c.Item5))
            {
                if (dataPanel != null && this.PlotLayer.Children.Contains(dataPanel))
                    this.PlotLayer.Children.Remove(dataPanel);
            }

            if (Connectors.Children.Contains(pConn.HitTestPath))
            {
                Connectors.Children.Remove(pConn.HitTestPath);
            }
            if (Connectors.Children.Contains(pConn.ConnectorPath))
            {
                Connectors.Children.Remove(pConn.ConnectorPath);
            }
            if (Connectors.Children.Contains(pConn.DependentsPaths))
            {
                Connectors.Children.Remove(pConn.DependentsPaths);
            }
            pConn.StartPort.Disconnect();
            pConn.Cleanup();
            PlanManager.Instance.IsChangedPlan = true;
        }

        /// <summary>
        /// Must stay in step with RemovePlotElementBasicListeners, or removed elements would keep
        /// calling into the floor.
        /// </summary>
        void AddPlotElementBasicListeners(PlotElement pElm)
        {
            pElm.MouseEnter += PlotElement_MouseEnter;
            pElm.MouseLeave += PlotElement_MouseLeave;
            pElm.PortSelected += PlotElement_PortSelected;
            pElm.PortEnter += PlotElement_PortEnter;
            pElm.PortLeave += PlotElement_PortLeave;
            pElm.ElementChanged += pElm_ElementChanged;
            pElm.MouseLeftButtonDown += PlotElement_MouseLeftButtonDown;
            pElm.MouseLeftButtonUp += PlotElement_MouseLeftButtonUp;
            pElm.MouseDoubleClick += PlotElement_MouseDoubleClick;
            pElm.MouseRightButtonDown += PlotElement_MouseRightButtonDown;
        }

        /// <summary>
        /// Mirror of AddPlotElementBasicListeners.
        /// </summary>
        void RemovePlotElementBasicListeners(PlotElement pElm)
        {
            pElm.MouseEnter -= PlotElement_MouseEnter;
            pElm.MouseLeave -= PlotElement_MouseLeave;
            pElm.PortSelected -= PlotElement_PortSelected;
            pElm.PortEnter -= PlotElement_PortEnter;
            pElm.PortLeave -= PlotElement_PortLeave;
            pElm.ElementChanged -= pElm_ElementChanged;
            pElm.MouseLeftButtonDown -= PlotElement_MouseLeftButtonDown;
            pElm.MouseLeftButtonUp -= PlotElement_MouseLeftButtonUp;
            pElm.MouseDoubleClick -= PlotElement_MouseDoubleClick;
            pElm.MouseRightButtonDown -= PlotElement_MouseRightButtonDown;
        }

        /* 
         This is used to visualize a canvas that has elements and connections from the outside. 
         */
        public void DrawPlan()
        {
            // Only re-adds missing visuals; element listeners are attached only by
            // AddPlotElementToCanvas.
            foreach (PlotElement pElement in this.PlotElementsAll)
            {
                if (!PlotLayer.Children.Contains(pElement))
                {
                    PlotLayer.Children.Add(pElement);
                }
            }
            foreach (PlotConnector connector in PlotConnectors)
            {
                if (!Connectors.Children.Contains(connector.ConnectorPath))
                {
                    Connectors.Children.Add(connector.ConnectorPath);
                }
                if (!Connectors.Children.Contains(connector.DependentsPaths))
                {
                    Connectors.Children.Add(connector.DependentsPaths);
                }
                if (!this.PlotLayer.Children.Contains(connector.DataPanel))
                {
                    this.PlotLayer.Children.Add(connector.DataPanel);
                }
                foreach (var dataPanel in connector.DependantConnections
                    .Select(c => c.Item5)
                    .Where(dataPanel => dataPanel != null 
                                        && !this.PlotLayer.Children.Contains(dataPanel)))
                {
                    this.PlotLayer.Children.Add(dataPanel);
                }

                
            }
        }

        /// <summary>
        /// Defaults to single selection.
        /// </summary>
        public void SelectPlotElement(PlotElement pElementToSelect)
        {
            SelectPlotElement(pElementToSelect, true);
        }

        /// <summary>
        /// With singleSelect, an element on another floor first makes that floor current. An
        /// already selected element is only raised in z-order, so other selections stay. Otherwise
        /// all elements of this floor are deselected first. Without singleSelect the element is
        /// simply added to the selection.
        /// </summary>
        public void SelectPlotElement(PlotElement pElementToSelect, bool singleSelect)
        {
            if (pElementToSelect != null)
            {
                if (singleSelect)
                {
                    if (!this.PlotElementsAll.Contains(pElementToSelect))
                    {
                        Floor floor = PlanManager.Instance.Floors.FirstOrDefault(f => f.PlotElementsAll.Contains(pElementToSelect));
                        if (floor != null)
                        {
                            PlanManager.Instance.SetCurrentFloor(floor);
                        }
                    }
                    if (pElementToSelect.Selected)
                    {
                        this.ChangeZOrder(pElementToSelect, true);
                        return;
                    }
                    UnselectAllElements();
                }
                pElementToSelect.Selected = true;
                this.ChangeZOrder(pElementToSelect, true);
            }
        }

        /// <summary>
        /// Clears selection only on this floor.
        /// </summary>
        public void UnselectAllElements()
        {
            foreach (PlotElement pElement in this.PlotElementsAll)
            {
                pElement.Selected = false;
            }
        }

        void SetPrintStyle()
        {
            if (PlotElementsAll != null)
            {
                // Applies the floor's flag to every element currently in the list.
                PlotElementsAll.ForEach(p => p.PrintStyleEnabled = _printStyleEnabled);
            }

            foreach (StickyNote note in this.StickyNotes)
            {
                note.IsPrintEnabled = _printStyleEnabled;
            }
        }

        /// <summary>
        /// Rounds each coordinate to the nearest grid multiple, ties going down. With snap 10 and
        /// non-negative values, 14 becomes 10, 16 becomes 20 and 15 becomes 10.
        /// </summary>
        public Point GetSnapToGridPosition(Point p)
        {
            var plnMng = PlanManager.Instance;
            double x = p.X;
            double y = p.Y;
            double snapWidth = (double)plnMng.GetGridSnapWidth();
            double snapHeight = (double)plnMng.GetGridSnapHeight();
            double modx = x % snapWidth;
            double mody = y % snapHeight;
            double newx = ((modx <= 0.5 * snapWidth) ? (x - modx) : (x + snapWidth - modx));
            double newy = ((mody <= 0.5 * snapHeight) ? (y - mody) : (y + snapHeight - mody));
            return new Point(newx, newy);
        }

        /// <summary>
        /// Ctrl+wheel zooms by ZoomStep and scrolls the tab's scroll viewer toward the pointer.
        /// Only the left Ctrl key is checked.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                e.Handled = true;

                TabControl mytc = this.FindParent<TabControl>();
                if (mytc != null)
                {
                    ScrollViewer scrollViewer = (ScrollViewer)mytc.Template.FindName("PART_ScrollViewer", mytc);

                    Point p0 = e.GetPosition(this);

                    var prevScale = PlanManager.Instance.PlotScale;
                    var delta = e.Delta > 0 ? Settings.Default.ZoomStep : -Settings.Default.ZoomStep;
                    var newScale = prevScale + delta;

                    // For p0 = (100, 50) and a new scale of 1.1, pdelta is (110, 55) and the
                    // offsets become (10, 5). It uses the locally computed scale, not the value
                    // Zoom ends up setting.
                    Point pdelta = new Point(p0.X * newScale, p0.Y * newScale);

                    PlanManager.Instance.Zoom(delta);

                    //nur scrollen, wenn skaliert werden konnte 
                    if (Math.Abs(prevScale - PlanManager.Instance.PlotScale) > 0.01)
                    {
                        scrollViewer.ScrollToHorizontalOffset((pdelta.X - p0.X));
                        scrollViewer.ScrollToVerticalOffset((pdelta.Y - p0.Y));
                    }
                }
            }
            // Normales Verhalten - scrollt die TabControl
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// The grid follows every render size change.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            DrawGrid();
        }

        private void Floor_Loaded(object sender, RoutedEventArgs e)
        {

            // Raised on every Loaded event, before _shownOnce is advanced.
            FloorLoaded?.Invoke(this, EventArgs.Empty);
            if (_shownOnce == 1)
            {
                _shownOnce = 2;
            }
        }

       



        /// <summary>
        /// Builds a new floor with the same effective area, distance, name and description. The
        /// background source is copied directly, without re-fitting. Elements are cloned at their
        /// positions; connectors and sticky notes are not part of the copy.
        /// </summary>
        public Floor Clone()
        {
            // The getters return the effective size, so a floor still on the default area yields a
            // clone with that default stored as a custom size.
            var ret = new Floor(CustomFloorAreaWidthMeters, CustomFloorAreaHeightMeters)
            {
                DistanceToLowerFloor = this.DistanceToLowerFloor,
                FloorName = this.FloorName,
                FloorDescription = this.FloorDescription
            };

            if (this.HasBackgroundImage)
            {
                try
                {
                    var bgImgSource = this.BackgroundImage.Source.Clone();
                    ret.BackgroundImage.Source = bgImgSource;

                    ret.BackgroundImage.UpdateLayout();
                    
                        ret.BackgroundImageOpacity = BackgroundImageOpacity;
                        ret.BackgroundImageVisibility = BackgroundImageVisibility;
                }
                catch { }
               
            }


            //Draw all Elements on the Layer
            foreach (var plotElement in this.PlotElementsAll)
            {
                // CloneAtPoint may return null; such elements are skipped.
                PlotElement clnElm = plotElement.CloneAtPoint(plotElement.GetActualPosititon());
                if (clnElm != null)
                {
                    // Goes through AddPlotElement, so each clone raises PlotElementAdded and marks
                    // the plan changed.
                    ret.AddPlotElement(clnElm);
                }
            }

            

            // The source footprint copies itself into the clone's footprint.
            this.RoomPlan.Clone(ret.RoomPlan);

            return ret;
        }





        /// <summary>
        /// Type name, uid and element count, for tracing and debugging.
        /// </summary>
        public override string ToString()
        {
            return $"[{GetType().Name}], Uid: {FloorUid}, PlotElements: {this.PlotElementsAll.Count}";
        }

        /// <summary>
        /// Resizes the canvas, which the background image's bindings follow, then redraws the grid.
        /// </summary>
        void OnAreaChanged()
        {
           

            SetWidthAndHeight();
            DrawGrid();
        }

        /// <summary>
        /// A scale change redraws only the grid here.
        /// </summary>
        private void PlanManager_PlotScaleChanged(object sender, EventArgs e)
        {
            DrawGrid();
        }

        /// <summary>
        /// Grid spacing changes redraw the grid the same way.
        /// </summary>
        private void OnPlanMangerGridSizeChanged(object sender, EventArgs e)
        {
            DrawGrid();
        }

        /// <summary>
        /// One-shot: deselects all elements, re-applies the shared display mode to this floor's
        /// layers, which may have changed while it was not loaded, then raises PlotLayerLoaded.
        /// </summary>
        private void PlotLayer_Loaded(object sender, RoutedEventArgs e)
        {
            PlotLayer.Loaded -= new RoutedEventHandler(PlotLayer_Loaded);
            foreach (PlotElement pElm in this.PlotElementsAll)
            {
                pElm.Selected = false;
            }
            this.DisplayMode = _displayModeAll;

            PlotLayerLoaded?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Floor mouse events reach the current tool only in EditPlot mode; other modes ignore them
        /// here.
        /// </summary>
        private void Floor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DisplayMode == FloorDisplayMode.EditPlot)
            {

                PlanManager.Instance.CurrentTool.OnFloorMouseLeftDown(this, e);
            }
        }

        private void Floor_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DisplayMode == FloorDisplayMode.EditPlot)
            {

                PlanManager.Instance.CurrentTool.OnFloorMouseLeftUp(this, e);
            }
        }

        void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DisplayMode == FloorDisplayMode.EditPlot)
            {
                PlanManager.Instance.CurrentTool.OnFloorMouseRightUp(this, e);
            }
        }

        private void Floor_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.DisplayMode == FloorDisplayMode.EditPlot)
            {
                PlanManager.Instance.CurrentTool.OnFloorMouseMove(this, e);
            }
        }

        private void Floor_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.DisplayMode == FloorDisplayMode.EditPlot)
            {
                PlanManager.Instance.CurrentTool.OnFloorLeave(this, e);
            }
        }

        private void Floor_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.DisplayMode == FloorDisplayMode.EditPlot)
            {
                PlanManager.Instance.CurrentTool.OnFloorEnter(this, e);
            }
        }

        private void Floor_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Element events are forwarded in every display mode, unlike the floor's own mouse events.
        /// </summary>
        private void PlotElement_MouseEnter(object sender, MouseEventArgs e)
        {
            PlotElement pElement = sender as PlotElement;
            if (pElement != null)
            {
                PlanManager.Instance.CurrentTool.OnElementEnter(this, pElement, e);
            }
        }

        private void PlotElement_MouseLeave(object sender, MouseEventArgs e)
        {
            PlotElement pElement = sender as PlotElement;
            if (pElement != null)
            {
                PlanManager.Instance.CurrentTool.OnElementLeave(this, pElement, e);
            }
        }

        private void PlotElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The sender is cast directly; these handlers are attached only to plot elements.
            PlanManager.Instance.CurrentTool.OnElementMouseLeftDown(this, (PlotElement)sender, e);
        }

        private void PlotElement_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnElementMouseLeftUp(this, (PlotElement)sender, e);
        }

        void PlotElement_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnElementMouseRightDown(this, (PlotElement)sender, e);
        }

        private void PlotElement_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnElementDoubleClick(this, (PlotElement)sender, e);
        }

        /// <summary>
        /// Port selection is forwarded only while the connection tool is active, and requires that
        /// tool to be a ToolConnection.
        /// </summary>
        private void PlotElement_PortSelected(object sender, ConnectionPortEventArgs e)
        {
            if (PlanManager.Instance.CurrentToolType == MisaroToolType.CONNECTION)
            {
                ((ToolConnection)PlanManager.Instance.CurrentTool).OnElementPortSelected(this, e);
            }
        }

        /// <summary>
        /// Port enter and leave go to whatever tool is current.
        /// </summary>
        private void PlotElement_PortEnter(object sender, ConnectionPortEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnElementPortEnter(this, e);
        }

        private void PlotElement_PortLeave(object sender, ConnectionPortEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnElementPortLeave(this, e);
        }

        /// <summary>
        /// Any element change marks the whole plan as changed.
        /// </summary>
        void pElm_ElementChanged(object sender, EventArgs e)
        {
            PlanManager.Instance.IsChangedPlan = true;
        }

        /// <summary>
        /// Must be used with a geometry hit test, since the result is cast to
        /// GeometryHitTestResult; only visuals fully inside the geometry are recorded.
        /// </summary>
        public HitTestResultBehavior HitTestResultCallback_FullyContains(HitTestResult result)
        {
            if (((GeometryHitTestResult)result).IntersectionDetail ==
                IntersectionDetail.FullyContains)
            {
                _hitResultsList.Add(result.VisualHit);
            }
            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// Uses an exact type check: plain canvases such as PlotLayer and Connectors continue,
        /// while derived types, Floor included, are skipped along with their children.
        /// </summary>
        public HitTestFilterBehavior HitTestFilter_Canvas(DependencyObject o)
        {
            if (o.GetType() != typeof(Canvas))
            {
                return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
            }
            return HitTestFilterBehavior.Continue;
        }
        /// <summary>
        /// Static counter shared by all floors, read only by the constructor.
        /// </summary>
        private static uint _lastUid;


        #region image and menu commands


        /// <summary>
        /// Runs the same removal as the delete command.
        /// </summary>
        private void DeleteBGImage_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RemoveBgImage();
        }

        /// <summary>
        /// Enables the remove item only when an image is loaded.
        /// </summary>
        private void DeleteBGImage_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = HasBackgroundImage;
        }
        private void Opacity_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Same rule for the opacity submenu.
        /// </summary>
        private void Opacity_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = HasBackgroundImage;
        }

        #endregion image and menu commands


        #region INotifyProperty

        /// <summary>
        /// Raised for area, height, distance, visibility, opacity and image changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)

        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion


    }
}
