/*
 * Provides the base WPF control for elements placed on a floor-plan canvas. It tracks each
 * element's place in a static registry, its cooling-cycle membership, its connection ports, its
 * unit address, an optional installation height, rotation and the plot and item scales. The
 * constructor registers the element and, when it is rendered, wires listeners, scales, a tooltip
 * and a context menu; Cleanup undoes that wiring in roughly reverse order. The connection graph is
 * walked recursively through the ports, with a shared list that stops revisits. Subclasses shape
 * behaviour through virtual hooks such as InitElementProperties, AlignPorts, GetParentElement,
 * GetBranchLoadOverride and CleanupOverride.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Floorplan;
using Misaro.Utils;
using BelmeVan.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Misaro.Plot
{
    /// <summary>
    /// The element is its own DataContext, so template bindings resolve against these properties,
    /// and PropertyChanged is raised by hand through OnPropertyChanged.
    /// </summary>
    public class PlotElement : Control, IPlanElement, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty rather than null, so Labeling reads as an empty string until something
        /// assigns it.
        /// </summary>
        private string _labeling = "";
        private UnitAddress _address;
        /// <summary>
        /// Shared by every instance; it is created on first access through PlotElements, and an
        /// element stays in it from construction until Cleanup removes it.
        /// </summary>
        private static List<PlotElement> _plotElements;
        /// <summary>
        /// Guard that makes InitElementComponents build the tooltip and context menu only once per
        /// element.
        /// </summary>
        private bool _elementInitialized;
        private Canvas _portPanel;
        /// <summary>
        /// The offset that SetTranslateCorrection last added to X and Y. It is kept so that the
        /// next rotation can subtract it before adding the new one.
        /// </summary>
        private Vector _translateCorrection;
        /// <summary>
        /// Set at the end of Rotate and cleared by the next OnLayoutUpdated.
        /// </summary>
        private bool _isTransformed;
        protected uint _currentPortId;
        protected bool _printStyleEnabled;
        private NumericDropdown _nddInstallationHeight;
        private bool _isDragging;
        /// <summary>
        /// Backing set for cycle membership; the Cycle property exposes only its first item.
        /// </summary>
        private HashSet<CoolingCycle> _cycles;
        private bool _isCollapsed;
        private double _scale;
        private double _itemScale;
        protected bool _isPlotEnabled = true;
        protected bool _isPlotVisible = true;
        private bool _isPlotRendered = true;
        /// <summary>
        /// NaN means no manual height has been entered; HasCustomInstallationHeight and
        /// UpdateNddInstallationHeight test for it.
        /// </summary>
        protected double ManualInstallationHeight = double.NaN;
        /// <summary>
        /// The element is registered and added to PlotElements before anything else, so unrendered
        /// elements are tracked too.
        /// </summary>
        public PlotElement(uint uid, CoolingCycle cycle, bool isRendered = true)
        {
            DataContext = this;
            ElementUid = uid;
            ElementUidHelper.RegisterUid(uid);
            PlotElements.Add(this);
            IsPlotRendered = isRendered;
            // The capability flags are reset here, before InitElementProperties runs. A subclass
            // can therefore switch them on in that hook before CreateContextMenu reads them inside
            // InitElementComponents.
            IsCopyPasteEnabled = false;
            IsRotatable = false;
            HasHiResImage = false;
            HasManualEntry = false;
            HasEditableProperties = false;
            // Ports is created before Cycle is assigned, so handlers of the static AddedToCycle
            // event see an empty list rather than null.
            Ports = new List<ConnectionPort>();
            Cycle = cycle;
            // Unrendered elements skip listeners, scales and menus: Scale and ItemScale stay 0 and
            // OnApplyTemplate returns early.
            if (isRendered)
            {
                InitElementProperties();
                // Tooltips stay open for 12000 ms and appear after a 300 ms delay.
                ToolTipService.SetShowDuration(this, 12000);
                ToolTipService.SetInitialShowDelay(this, 300);
                Focusable = true;
                FocusVisualStyle = null;
                // Runs through SelectionHelper and OnSelectedChanged. PortPanel is still null
                // here, so the port buttons are not touched.
                Selected = false;
                PrintStyleEnabled = false;
                RotationAngle = 0;
                AddOwnListeners();
                AddOtherEventListeners();
                // Initial values come from PlanManager; the handlers added by
                // AddOtherEventListeners keep them in step afterwards.
                Scale = PlanManager.Instance.PlotScale;
                ItemScale = PlanManager.Instance.ItemScale;
                InitElementComponents();
            }
            // Fires from the base constructor for rendered and unrendered elements alike, so
            // subclass constructor bodies have not run yet when handlers receive the element.
            OnCreated();
        }

        /// <summary>
        /// Draws a fresh uid from ElementUidHelper.
        /// </summary>
        public PlotElement(CoolingCycle cycle, bool isRenderd = true) : this(ElementUidHelper.GetNextUid(), cycle, isRenderd) { }

        /// <summary>
        /// Uses a fresh uid, CoolingCycle.CurrentCycle and rendering turned on.
        /// </summary>
        public PlotElement() : this(ElementUidHelper.GetNextUid(), CoolingCycle.CurrentCycle) { }

        public uint ElementUid { get; private set; }
        /// <summary>
        /// Compared with PlanManager.LastAction in GetBranchLoad to decide whether CachedBranchLoad
        /// can be returned instead of recomputing.
        /// </summary>
        public Guid LastAction { get; set; }
        public CalculationData CachedBranchLoad { get; set; }

        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old address to the new one,
        /// so only the current address drives Address_Changed. It raises "Address" and the
        /// AddressChanged path even when the same instance is assigned again.
        /// </summary>
        public virtual UnitAddress Address
        {
            get { return _address; }
            protected set
            {
                if (_address != null)
                {
                    _address.PropertyChanged -= Address_Changed;
                }
                _address = value;
                if (_address != null)
                {
                    _address.PropertyChanged += Address_Changed;
                }
                OnPropertyChanged("Address");

                OnAddressNumberChanged();
            }
        }

        /// <summary>
        /// Reads 0 when there is no Address, and a set with no Address is ignored. Otherwise the
        /// write goes to the UnitAddress, whose "Address" change comes back through Address_Changed
        /// as an AddressNumber notification.
        /// </summary>
        public uint AddressNumber
        {
            get { return Address?.Address ?? 0; }
            set
            {
                if (Address != null)
                {
                    Address.Address = value;
                }
            }
        }

        /// <summary>
        /// Lazily creates the shared list on first access.
        /// </summary>
        public static List<PlotElement> PlotElements => _plotElements ?? (_plotElements = new List<PlotElement>());

        public static event EventHandler<EventArgs> PlotElementCreated;

        public event EventHandler<ConnectionPortEventArgs> PortSelected;

        public event EventHandler<ConnectionPortEventArgs> PortEnter;

        public event EventHandler<ConnectionPortEventArgs> PortLeave;

        /// <summary>
        /// These cycle events are static and fire only when the membership set actually changes,
        /// with the element as sender.
        /// </summary>
        public static event EventHandler<EventArgs> AddedToCycle;

        public static event EventHandler<EventArgs> RemovedFromCycle;

        public static event EventHandler<EventArgs> IsDraggingChanged;

        public event EventHandler<EventArgs> ElementChanged;

        public static event EventHandler<EventArgs> UnitPropertiesChanged;

        public static event EventHandler<EventArgs> ElementDestroyed;

        public static event EventHandler<EventArgs> AddressChanged;

        // Positioning
        public double X
        {
            // X and Y are the Canvas.Left and Canvas.Top attached properties; they read NaN until
            // they are set.
            get { return Canvas.GetLeft(this); }
            set { Canvas.SetLeft(this, value); }
        }

        public double Y
        {
            get { return Canvas.GetTop(this); }
            set { Canvas.SetTop(this, value); }
        }

        /// <summary>
        /// Falls back to "Plot Element" when Data is null, which is the base-class case.
        /// </summary>
        public virtual string ShortName
        {
            get
            {
                if (Data != null)
                {
                    return Data.ShortName;
                }
                else
                {
                    return "Plot Element";
                }
            }
        }

        public string Labeling
        {
            get { return _labeling; }
            set
            {
                _labeling = value;
                OnPropertyChanged("Labeling");
            }
        }

        /// <summary>
        /// Midpoint of HitTestAreaRect. For example, X=10, Y=20 and a 40x30 desired size at
        /// ItemScale 1 give (30, 35).
        /// </summary>
        public Point Center
        {
            get
            {
                var tmp = HitTestAreaRect;
                return new Point(tmp.X + (tmp.Width / 2), tmp.Y + (tmp.Height / 2));
            }
        }

        /// <summary>
        /// A box at X,Y sized by DesiredSize times ItemScale. A desired size of 40x20 at ItemScale
        /// 1.5 gives 60x30.
        /// </summary>
        public virtual Geometry HitTestArea => new RectangleGeometry(new Rect(X, Y, DesiredSize.Width * ItemScale, DesiredSize.Height * ItemScale));

        public Rect HitTestAreaRect => HitTestArea.Bounds;

        /// <summary>
        /// The floor is the grandparent in the logical tree. If Parent is not a FrameworkElement,
        /// or its parent is not a Floor, the result is null.
        /// </summary>
        public Floor ParentFloor => Parent is FrameworkElement ? (Parent as FrameworkElement).Parent as Floor : null;

        /// <summary>
        /// The getter returns the first item of a HashSet, whose enumeration order is not
        /// guaranteed. Setting a non-null cycle adds it without dropping the others. Setting null
        /// removes every cycle one at a time, firing RemovedFromCycle for each.
        /// </summary>
        public CoolingCycle Cycle
        {
            get { return Cycles.FirstOrDefault(); }
            set
            {
                if (value != null)
                {
                    AddCycle(value);
                }
                else
                {
                    while (Cycles.Any())
                    {
                        RemoveFromCycle(Cycles.FirstOrDefault());    
                    }
                }
            }
        }

        protected HashSet<CoolingCycle> Cycles => _cycles ?? (_cycles = new HashSet<CoolingCycle>());

        /// <summary>
        /// 0 when the element belongs to no cycle.
        /// </summary>
        public uint CycleId => Cycle == null ? 0 : Cycle.UId;

        /// <summary>
        /// Filled from the template in OnApplyTemplate; assigning a non-null panel immediately dims
        /// it and collapses the element unless it is selected.
        /// </summary>
        public Canvas PortPanel
        {
            get { return _portPanel; }
            private set
            {
                _portPanel = value;
                if (_portPanel != null)
                {
                    HidePortButtons();
                }
            }
        }

        /// <summary>
        /// Selection state lives in SelectionHelper rather than in a field. Each set hides the port
        /// buttons and calls OnSelectedChanged, even when the value is unchanged.
        /// </summary>
        public bool Selected
        {
            get { return SelectionHelper.IsSelected(this); }
            set
            {
                SelectionHelper.Select(this, value);
                if (PortPanel != null)
                {
                    HidePortButtons();
                }
                OnPropertyChanged("Selected");
                OnSelectedChanged();
            }
        }

        public double RotationAngle { get; private set; }

        public List<ConnectionPort> Ports { get; private set; }

        /// <summary>
        /// Counts ports whose Busy flag is set; CountConnectedPorts below counts ports that have a
        /// connection instead.
        /// </summary>
        public uint CountBusyPorts
        {
            get
            {
                uint twisted = 0;
                foreach (var cp in Ports)
                {
                    if (cp.Busy) twisted++;
                }
                return twisted;
            }
        }

        public uint CountConnectedPorts
        {
            get
            {
                uint twisted = 0;
                foreach (var cp in Ports)
                {
                    if (cp.HasConnection) twisted++;
                }
                return twisted;
            }
        }
        /// <summary>
        /// Every assignment reruns UpdatePrintStyle, even when the value is unchanged.
        /// </summary>
        public bool PrintStyleEnabled
        {
            get { return _printStyleEnabled; }
            set
            {
                _printStyleEnabled = value;
                OnPropertyChanged("PrintStyleEnabled");
                UpdatePrintStyle();
            }
        }

        /// <summary>
        /// Raises no PropertyChanged; the visual change comes only from UpdatePlotStyle.
        /// </summary>
        public bool IsPlotEnabled
        {
            get { return _isPlotEnabled; }
            set
            {
                _isPlotEnabled = value;
                UpdatePlotStyle();
            }
        }

        /// <summary>
        /// Raises no PropertyChanged; UpdatePlotVisibility applies the new value to the element and
        /// its connections.
        /// </summary>
        public bool IsPlotVisible
        {
            get { return _isPlotVisible; }
            set
            {
                _isPlotVisible = value;
                UpdatePlotVisibility();
            }
        }

        public bool IsPlotRendered
        {
            get { return _isPlotRendered; }
            protected set { _isPlotRendered = value; }
        }

        public virtual string ManualDocument => Data?.ManualDocument;

        public bool IsCopyPasteEnabled { get; protected set; }

        public bool IsRotatable { get; protected set; }

        public bool HasHiResImage { get; protected set; }

        public bool HasManualEntry { get; protected set; }

        public bool HasEditableProperties { get; protected set; }

        public virtual bool IsLogicalElement => false;

        public virtual OutdoorUnitSeries Series => OutdoorUnitSeries.All;

        public virtual ElementSharedData Data => null;

        // Installation Height
        public virtual bool CanHaveInstallationHeight => false;

        /// <summary>
        /// The base reads and writes ManualInstallationHeight directly; overrides may derive the
        /// value differently.
        /// </summary>
        public virtual double InstallationHeight { get => ManualInstallationHeight; set => ManualInstallationHeight = value; }

        /// <summary>
        /// A negative height is measured down from the top of the floor: -0.5 on a floor 3 high
        /// gives 2.5. Without a ParentFloor a negative value is returned unchanged, and NaN passes
        /// through.
        /// </summary>
        public double InstallationHeightFromFloorBottom
        {
            get
            {
                double elementHeight = InstallationHeight;
                if (!double.IsNaN(elementHeight))
                {
                    if (elementHeight < 0 && ParentFloor != null)
                    {
                        return ParentFloor.FloorHeight + elementHeight;
                    }
                    else
                    {
                        return elementHeight;
                    }
                }
                else
                {
                    return elementHeight;
                }
            }
        }

        /// <summary>
        /// Returns NaN without a floor. Otherwise it adds the floor's distance to street level and
        /// the height from the floor bottom, so a floor at 6 and a height of 2.5 give 8.5. When the
        /// height is NaN, only the floor distance is returned.
        /// </summary>
        public double InstallationHeightFromStreetLevel
        {
            get
            {
                if (ParentFloor == null)
                {
                    return double.NaN;
                }
                else
                {
                    double groundFloorHeight = PlanManager.Instance.GetDistanceToStreetLevel(ParentFloor);
                    double elementHeight = InstallationHeightFromFloorBottom;
                    if (!double.IsNaN(elementHeight))
                    {
                        return groundFloorHeight + elementHeight;
                    }
                    else
                    {
                        return groundFloorHeight;
                    }
                }
            }
        }

        public bool HasCustomInstallationHeight => !double.IsNaN(ManualInstallationHeight);

        /// <summary>
        /// Created once on first use and subscribed to ValueChanged; Cleanup removes that
        /// subscription.
        /// </summary>
        protected NumericDropdown NddInstallationHeight
        {
            get
            {
                if (_nddInstallationHeight == null)
                {
                    _nddInstallationHeight = new NumericDropdown
                    {
                        ImageSource = "/Images/BottomUp.png",
                        ImageSourceActive = "/Images/TopDown.png",
                        Background = Brushes.White,
                        UnitText = Misaro.Properties.Resources.Unit_Meter
                    };
                    _nddInstallationHeight.ValueChanged += NddInstallationHeight_ValueChanged;
                }
                return _nddInstallationHeight;
            }
        }

        /// <summary>
        /// Set by the Loaded handler and not reset anywhere in this class.
        /// </summary>
        public bool IsUiLoded { get; private set; }

        /// <summary>
        /// Every assignment raises both PropertyChanged and the static IsDraggingChanged event.
        /// </summary>
        public bool IsDragging
        {
            get { return _isDragging; }
            set
            {
                _isDragging = value;
                OnPropertyChanged("IsDragging");
                OnIsDraggingChanged(this);
            }
        }

        public bool IsCollapsed
        {
            get { return _isCollapsed; }
            protected set
            {
                // The early return means AlignPorts and OnCollapsedChanged run only on a real
                // change.
                if (_isCollapsed == value)
                    return;


                _isCollapsed = value;
                OnPropertyChanged("IsCollapsed");

                AlignPorts();

                OnCollapsedChanged();
            }
        }

        public double CollapsedWidth { get; set; }

        public virtual bool CanOverlap => false;

        /// <summary>
        /// Kept in step with PlanManager.PlotScale by OnPlotScaleChanged, and ItemScale with
        /// PlanManager.ItemScale by OnItemScaleChanged.
        /// </summary>
        public double Scale
        {
            get { return _scale; }
            set
            {
                _scale = value;
                OnPropertyChanged("Scale");
            }
        }

        public double ItemScale
        {
            get { return _itemScale; }
            set
            {
                _itemScale = value;
                OnPropertyChanged("ItemScale");
            }
        }

        /// <summary>
        /// The static event carries the given element as sender, while the ShortName notification
        /// is raised on this element.
        /// </summary>
        protected void RaiseUnitPropertiesChanged(PlotElement changedElement)
        {
            UnitPropertiesChanged?.Invoke(changedElement, EventArgs.Empty);
            OnPropertyChanged("ShortName");
        }

        protected void OnCreated()
        {
            PlotElementCreated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Matched one-for-one by RemoveOwnListeners, which Cleanup calls.
        /// </summary>
        private void AddOwnListeners()
        {
            Loaded += PlotElement_Loaded;
            LayoutUpdated += PlotElement_LayoutUpdated;
            ToolTipOpening += PlotElement_ToolTipOpening;
            ContextMenuOpening += PlotElement_ContextMenuOpening;
            MouseMove += PlotElement_MouseMove;
        }

        private void RemoveOwnListeners()
        {
            Loaded -= PlotElement_Loaded;
            LayoutUpdated -= PlotElement_LayoutUpdated;
            ToolTipOpening -= PlotElement_ToolTipOpening;
            ContextMenuOpening -= PlotElement_ContextMenuOpening;
            MouseMove -= PlotElement_MouseMove;
        }

        /// <summary>
        /// Called from the base constructor, for rendered elements only, before
        /// InitElementComponents, so subclass constructor bodies have not yet run.
        /// </summary>
        protected virtual void InitElementProperties()
        {
        }

        /// <summary>
        /// Runs once per element. The tooltip starts with empty content, which the OnToolTip hook
        /// can fill when it opens. CreateContextMenu then reads the capability flags as they stand
        /// at this moment.
        /// </summary>
        public virtual void InitElementComponents()
        {
            if (_elementInitialized)
                return;

            _elementInitialized = true;

            var toolTip = new ToolTip
            {
                Content = ""
            };
            ToolTip = toolTip;

            CreateContextMenu();
        }

        /// <summary>
        /// Ignores null and cycles already in the set, so AddedToCycle fires only for a genuine
        /// addition.
        /// </summary>
        public void AddCycle(CoolingCycle cycle)
        {
            if (cycle != null && !Cycles.Contains(cycle))
            {
                Cycles.Add(cycle);
                AddedToCycle?.Invoke(this, EventArgs.Empty);
            }
        }

        public void AddCycles(IEnumerable<CoolingCycle> cycles)
        {
            foreach (var cycle in cycles)
            {
                AddCycle(cycle);
            }
        }

        public bool IsInCycle(CoolingCycle cycle)
        {
            return Cycles.Contains(cycle);
        }

        /// <summary>
        /// Removing a cycle the element is not in does nothing and raises no event.
        /// </summary>
        public void RemoveFromCycle(CoolingCycle cycle)
        {
            if (Cycles.Contains(cycle))
            {
                Cycles.Remove(cycle);
                RemovedFromCycle?.Invoke(this, EventArgs.Empty);
            }
        }

        public IEnumerable<CoolingCycle> GetCycles() => Cycles.AsEnumerable();

        /// <summary>
        /// Called on every collapse change and through ForceAlignPorts; the base does nothing.
        /// </summary>
        protected virtual void AlignPorts()
        {
        }

        public void ForceAlignPorts()
        {
            AlignPorts();
        }

        /// <summary>
        /// Subclass addresses come first and the element's own Address, if any, comes last.
        /// </summary>
        public IEnumerable<UnitAddress> GetAllAddresses()
        {
            if (Address == null)
                return GetAllAddressesOverride();
            return GetAllAddressesOverride().Concat(new[] { Address });
        }

        protected virtual IEnumerable<UnitAddress> GetAllAddressesOverride() => Enumerable.Empty<UnitAddress>();

        /// <summary>
        /// Collapsing pulls a negative position back onto the canvas, so X=-12 becomes 0. Expanding
        /// leaves the position alone.
        /// </summary>
        private void OnCollapsedChanged()
        {
            if (IsCollapsed)
            {
                if (X < 0)
                {
                    X = 0;
                }
                if (Y < 0)
                {
                    Y = 0;
                }
            }
        }

        /// <summary>
        /// Only clears the flag that Rotate sets; overrides can run their own post-layout work.
        /// </summary>
        protected virtual void OnLayoutUpdated()
        {
            if (_isTransformed)
            {
                _isTransformed = false;
            }
        }

        /// <summary>
        /// Builds the menu in a fixed order: Copy, Delete, Properties, a rotation group, an image
        /// and manual group, custom entries, then the installation height label and dropdown.
        /// Separators come only before the optional groups. Delete is added unconditionally, so
        /// ContextMenu exists before the custom entries and label are added straight to
        /// ContextMenu.Items.
        /// </summary>
        private void CreateContextMenu()
        {
            if (IsCopyPasteEnabled)
            {
                AddCommandContextMenuItem(ApplicationCommands.Copy, "", "/Images/CopyHS.png");
            }

            AddCommandContextMenuItem(ApplicationCommands.Delete, "", "/Images/DeleteHS.png");

            if (HasEditableProperties)
            {
                AddCommandContextMenuItem(MisaroCommands.ElementProperties, "", "/Images/PropertiesHS.png");
            }

            if (IsRotatable)
            {
                AddContextMenuSeparator();
                AddCommandContextMenuItem(MisaroCommands.RotateRight, "", "/Images/RotateRight.png");
                AddCommandContextMenuItem(MisaroCommands.RotateLeft, "", "/Images/RotateLeft.png");
                AddCommandContextMenuItem(MisaroCommands.Rotate180, "", "/Images/RotateRight.png");
            }

            if (HasHiResImage || HasManualEntry)
            {
                AddContextMenuSeparator();

                if (HasHiResImage)
                {
                    AddCommandContextMenuItem(MisaroCommands.HiResImage, Misaro.Properties.Resources.Button_HiResImage, "/Images/ZoomHS.png");
                }

                if (HasManualEntry)
                {
                    AddCommandContextMenuItem(MisaroCommands.Manual, Misaro.Properties.Resources.Translation_TechnicalData, "/Images/Book_openHS.png");
                }
            }

            var customContextMenuEntries = CreateCustomContextMenuEntries();
            // A null or empty list adds no separator.
            if (customContextMenuEntries != null && customContextMenuEntries.Count > 0)
            {
                AddContextMenuSeparator();
                foreach (var menuItem in customContextMenuEntries)
                {
                    ContextMenu.Items.Add(menuItem);
                }
            }

            if (CanHaveInstallationHeight)
            {
                AddContextMenuSeparator();

                var label = new Label
                {
                    Content = Misaro.Properties.Resources.Label_InstallationHeight,
                    Padding = new Thickness(0)
                };
                ContextMenu.Items.Add(label);
                ContextMenu.Items.Add(NddInstallationHeight);
            }
        }

        /// <summary>
        /// Creates the menu lazily on the first added item; later calls reuse it.
        /// </summary>
        protected void AddContextMenu()
        {
            if (ContextMenu == null)
            {
                ContextMenu = new ContextMenu
                {
                    SnapsToDevicePixels = true
                };
            }
        }

        protected virtual void AddCommandContextMenuItem(RoutedUICommand command, string header, string icon)
        {
            AddContextMenu();
            // Goes through AddContextMenu first, so a command item can be the first entry of a
            // menu that does not exist yet.
            WindowsControlsHelper.AddCommandContextMenuItem(ContextMenu, command, this, true, header, icon);
        }

        protected void AddContextMenuSeparator()
        {
            AddContextMenu();
            ContextMenu.Items.Add(new Separator
            {
                 SnapsToDevicePixels = true
            });
        }

        protected virtual List<MenuItem> CreateCustomContextMenuEntries() => new List<MenuItem>();

        /// <summary>
        /// Refreshes the height dropdown just before the menu shows, so it reflects the current
        /// value.
        /// </summary>
        private void PlotElement_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            UpdateNddInstallationHeight();
        }

        /// <summary>
        /// Any mouse movement over the element closes an open tooltip.
        /// </summary>
        private void PlotElement_MouseMove(object sender, MouseEventArgs e)
        {
            if (ToolTip is ToolTip toolTip && toolTip.IsOpen)
            {
                toolTip.IsOpen = false;
            }
        }

        protected virtual void OnSelectedChanged()
        {
        }

        /// <summary>
        /// Accepts the value only on a floor and when its magnitude is at most max(FloorHeight, 2).
        /// On a 3 m floor -2.5 is taken and 3.5 is ignored; on a 1.5 m floor the limit is 2.
        /// </summary>
        private void NddInstallationHeight_ValueChanged(object sender, EventArgs e)
        {
            var extent = NddInstallationHeight.NumericValue;
            var floor = ParentFloor;
            if (floor != null && Math.Abs(extent) <= Math.Max(floor.FloorHeight, 2))
            {
                InstallationHeight = extent;
            }
        }

        /// <summary>
        /// Expects ParentFloor to be set whenever a height exists. PreDecimalMax is max(2,
        /// ceil(FloorHeight)), so a 2.4 m floor gives 3.
        /// </summary>
        private void UpdateNddInstallationHeight()
        {
            if (CanHaveInstallationHeight && !double.IsNaN(InstallationHeight))
            {
                NddInstallationHeight.PreDecimalMax = Math.Max(Convert.ToUInt32(2), Convert.ToUInt32(Math.Ceiling(ParentFloor.FloorHeight)));
                NddInstallationHeight.NumericValue = InstallationHeight;
            }
        }

        /// <summary>
        /// If the resource is missing or is not a ControlTemplate, the current Template is left
        /// unchanged.
        /// </summary>
        protected void AddTemplate(string templateName)
        {
            if (Application.Current.Resources[templateName] is ControlTemplate res)
            {
                Template = res;
            }
        }

        /// <summary>
        /// Does nothing while a plan is loading. For each connected port it restyles the path
        /// first, if asked, and then rebuilds the connector.
        /// </summary>
        public void UpdateConnections(bool updateAutoLength = true, bool updatePathStyle = false)
        {
            if (Ports == null || PlanLoader.IsLoading)
            {
                return;
            }

            foreach (var port in from port in Ports where port.HasConnection select port)
            {
                if (updatePathStyle)
                {
                    port.Connection.UpdatePathStyle();
                }
                port.Connection.ConstructConnector(updateAutoLength);
            }
        }

        public virtual void UpdateDescendantsDataPanels()
        {
        }

        protected void RegisterPort(ConnectionPort port)
        {
            if (Ports == null)
            {
                return;
            }

            AddPortStandardListeners(port);
            Ports.Add(port);
        }

        /// <summary>
        /// A connected port has its connector removed from the floor first; then its listeners are
        /// detached and it leaves the list.
        /// </summary>
        protected void UnregisterPort(ConnectionPort port)
        {
            if (Ports == null)
            {
                return;
            }
            if (port.HasConnection && ParentFloor != null)
            {
                ParentFloor.RemovePlotConnector(port.Connection);
            }

            RemovePortStandardListeners(port);
            if (Ports.Contains(port))
                Ports.Remove(port);
        }

        /// <summary>
        /// Port mouse events are re-raised as PortSelected, PortEnter and PortLeave with this
        /// element as sender; connect and disconnect go to the virtual hooks.
        /// </summary>
        private void AddPortStandardListeners(ConnectionPort port)
        {
            port.MouseLeftButtonDown += Port_MouseLeftButtonUp;
            port.MouseEnter += Port_MouseEnter;
            port.MouseLeave += Port_MouseLeave;
            port.PortConnected += PortConnected;
            port.PortDisconnected += PortDisconnected;
        }

        private void RemovePortStandardListeners(ConnectionPort port)
        {
            port.MouseLeftButtonDown -= Port_MouseLeftButtonUp;
            port.MouseEnter -= Port_MouseEnter;
            port.MouseLeave -= Port_MouseLeave;
            port.PortConnected -= PortConnected;
            port.PortDisconnected -= PortDisconnected;
        }

        /// <summary>
        /// These subscriptions to the PlanManager singleton keep the element reachable from it
        /// until Cleanup removes them.
        /// </summary>
        private void AddOtherEventListeners()
        {
            PlanManager.Instance.PlotScaleChanged += OnPlotScaleChanged;
            PlanManager.Instance.ItemScaleScaleChanged += OnItemScaleChanged;
        }

        private void RemoveOtherEventListeners()
        {
            PlanManager.Instance.PlotScaleChanged -= OnPlotScaleChanged;
            PlanManager.Instance.ItemScaleScaleChanged -= OnItemScaleChanged;
        }

        /// <summary>
        /// Full opacity, and the element expands.
        /// </summary>
        public void ShowPortButtons()
        {
            if (PortPanel != null)
            {
                PortPanel.Opacity = 1.0;
            }

            IsCollapsed = false;
        }

        /// <summary>
        /// Dims the panel to 0.2 opacity and collapses the element only when it is not selected.
        /// </summary>
        public void HidePortButtons()
        {
            if (PortPanel != null)
            {
                PortPanel.Opacity = 0.2;
            }

            if (!Selected)
            {
                IsCollapsed = true;
            }
        }

        public virtual bool IsRootType(PlotElement pElmRelativeTo)
        {
            return false;
        }

        public virtual bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
        {
            return false;
        }

        public virtual bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            return false;
        }

        /// <summary>
        /// One level of neighbours, one entry per port with a remote element, so two ports to the
        /// same element yield it twice.
        /// </summary>
        public virtual IEnumerable<PlotElement> GetDirectlyConnectedElements()
        {
            if (Ports != null)
            {
                return from p in Ports where p.RemoteElement != null select p.RemoteElement;
            }

            return Enumerable.Empty<PlotElement>();
        }
        /// <summary>
        /// Searches the whole connected set, not just direct neighbours; the set includes this
        /// element, so IsConnectedTo(this) is true.
        /// </summary>
        public bool IsConnectedTo(PlotElement pElmRemote)
        {
            return GetConnectedElements().Contains(pElmRemote);
        }

        public List<PlotElement> GetConnectedElements()
        {
            List<PlotElement> branch = new List<PlotElement>();
            GetConnectedElements(branch);
            return branch;
        }

        /// <summary>
        /// Depth-first walk. The list doubles as the visited set, so loops in the graph end.
        /// Contains is a linear scan, so cost grows with the square of the element count.
        /// </summary>
        public virtual void GetConnectedElements(List<PlotElement> elements)
        {
            if (elements.Contains(this)) return;

            elements.Add(this);

            // Branch searching
            var connCycle = from port in Ports where port.HasConnection && port.RemoteElement != null select port;
            foreach (var port in connCycle)
            {
                port.RemoteElement.GetConnectedElements(elements);
            }
        }

        /// <summary>
        /// The walk adds this element first; it is removed so only other elements are returned.
        /// </summary>
        public List<PlotElement> GetConnectedDescendants()
        {
            List<PlotElement> branch = new List<PlotElement>();
            GetConnectedDescendants(branch);
            if (branch.Contains(this))
            {
                branch.Remove(this);
            }
            return branch;
        }

        /// <summary>
        /// Only ports of type ToDescendants or Unspecified start the walk. From each remote element
        /// it continues through GetConnectedElements, which follows all of that element's ports.
        /// </summary>
        protected virtual void GetConnectedDescendants(List<PlotElement> elements)
        {
            if (elements.Contains(this)) return;

            elements.Add(this);

            // Branch searching
            var connCycle = from port in Ports where port.HasConnection && port.RemoteElement != null && (port.PortType == ConnectionType.ToDescendants || port.PortType == ConnectionType.Unspecified) select port.RemoteElement;
            foreach (var port in connCycle)
            {
                port.GetConnectedElements(elements);
            }
        }

        public virtual IEnumerable<PlotChild> GetChildren() => Enumerable.Empty<PlotChild>();

        /// <summary>
        /// External connectors that are not T-pieces, and sub-connectors, are replaced by their own
        /// logical children recursively, so only the elements beyond them are yielded.
        /// </summary>
        public virtual IEnumerable<PlotChild> GetLogicalChildren()
        {
            foreach (var child in GetChildren())
            {
                if ((child.Element is PlotElementExternalConnector elementExternalConnector && !elementExternalConnector.IsTPiece) || child.Element is PlotElementExternalSubConnector)
                {
                    foreach (var child2 in child.Element.GetLogicalChildren())
                        yield return child2;
                }
                else
                    yield return child;
            }
        }

        /// <summary>
        /// The base has no parent; GetLogicalParentElement and FindParentElement climb through
        /// overrides of this method.
        /// </summary>
        public virtual PlotElement GetParentElement(List<PlotElement> initiatorElements) => null;

        /// <summary>
        /// Climbs until it reaches a logical element or a T-piece connector. A sub-connector ends
        /// the climb, resolving to the element on its remote side unless the climb came from its
        /// RemoteSubConnector, in which case it resolves to the element on PortOut. Returns null
        /// when no parent remains.
        /// </summary>
        public PlotElement GetLogicalParentElement()
        {
            PlotElement current = this;
            while (true)
            {
                var parent = current.GetParentElement(null);
                if (parent == null)
                    break;

                if (parent.IsLogicalElement || parent is PlotElementExternalConnector externalConnector && externalConnector.IsTPiece)
                    return parent;

                if (parent is PlotElementExternalSubConnector externalSubConnector)
                {
                    if (current != externalSubConnector.RemoteSubConnector)
                        return externalSubConnector.RemoteElementOnRemoteSubConnectorElement;

                    return externalSubConnector.PortOut.RemoteElement;
                }
                else
                    current = parent;
            }

            return null;
        }

        /// <summary>
        /// searchDepth -1 means unlimited. The level starts at -1 and becomes 0 on the first call,
        /// so searchDepth 2 checks the parent and the grandparent only. A parent of the wrong type,
        /// or one rejected by customRules, does not stop the search.
        /// </summary>
        public PlotElement FindParentElement<T>(int searchDepth = -1, int currentSearchLevel = -1, Func<T, bool> customRules = null) where T : PlotElement
        {
            currentSearchLevel++;
            if (searchDepth == -1 || currentSearchLevel < searchDepth)
            {
                var parent = GetParentElement(null);
                if (parent != null)
                {
                    if (parent is T tParent)
                    {
                        if (customRules == null || customRules(tParent))
                        {
                            return tParent;
                        }
                    }

                    return parent.FindParentElement(searchDepth, currentSearchLevel, customRules);
                }
            }

            return null;
        }

        /// <summary>
        /// Passed by ref so that a caller's null list is replaced by a new list holding this
        /// element.
        /// </summary>
        protected void AddSelfToElements(ref List<PlotElement> elements)
        {
            if (elements == null)
            {
                elements = new List<PlotElement>() { this };
            }
            else
            {
                elements.Add(this);
            }
        }

        /// <summary>
        /// The base only re-raises ElementChanged on this element.
        /// </summary>
        public virtual void OnRemoteElementChanged(PlotElement pElmChanged)
        {
            // Raise event on plot element changed
            FireElementChangedEvent();
        }

        protected void FireElementChangedEvent()
        {
            ElementChanged?.Invoke(this, new EventArgs());
        }

        public virtual bool IsValidBranch() => false;

        /// <summary>
        /// During a reset a fresh empty result is returned and nothing is cached. When LastAction
        /// matches PlanManager.LastAction, the cached load is reused. Otherwise it recomputes and
        /// stamps LastAction.
        /// </summary>
        public CalculationData GetBranchLoad()
        {
            if (PlanManager.Instance.IsResetting)
            {
                return new CalculationData();
            }

            if (LastAction == PlanManager.LastAction)
            {
                return CachedBranchLoad;
            }

            var load = new CalculationData();
            GetBranchLoad(load);
            CachedBranchLoad = load;
            LastAction = PlanManager.LastAction;
            return load;
        }

        public void GetBranchLoad(CalculationData totalLoad) => GetBranchLoadOverride(totalLoad);

        protected virtual void GetBranchLoadOverride(CalculationData totalLoad)
        {
        }

        /// <summary>
        /// Applies the same flag to every pipe in the sequence.
        /// </summary>
        internal void SetPipesInvalid(IEnumerable<IPipe> branch, bool isInvalid = true)
        {
            foreach (var pipe in branch)
            {
                pipe.IsInvalid = isInvalid;
            }
        }

        /// <summary>
        /// Returns the first connected port leading to the given element, or null.
        /// </summary>
        protected ConnectionPort FindLocalPortForElement(PlotElement pElmRemote)
        {
            return Ports.FirstOrDefault(port => port.HasConnection && port.RemoteElement != null && port.RemoteElement == pElmRemote);
        }

        /// <summary>
        /// Print style hides the port panel (Hidden keeps its layout space), passes the flag to
        /// every connection and lets subclasses recolour text.
        /// </summary>
        protected virtual void UpdatePrintStyle()
        {
            if (PortPanel != null)
            {
                PortPanel.Visibility = _printStyleEnabled ? Visibility.Hidden : Visibility.Visible;
            }

            if (Ports != null)
            {
                foreach (var port in from port in Ports where port.Connection != null select port)
                {
                    port.Connection.IsPrintEnabled = _printStyleEnabled;
                }
            }

            UpdateTextColors();
        }

        protected virtual void UpdateTextColors()
        {
        }

        protected static readonly Brush ButtonTextColor = Brushes.Gray;
        protected static readonly Brush ButtonTextColorSmall = Brushes.LightGray;
        protected static readonly Brush ButtonTextColorWarning = Brushes.Red;
        protected static readonly Brush ButtonTextColorPrint = Brushes.Black;

        /// <summary>
        /// A disabled element is dimmed and taken out of hit testing only while print style is off;
        /// with print style on it keeps its current look. Connections receive the enabled flag in
        /// either case.
        /// </summary>
        protected void UpdatePlotStyle()
        {
            if (_isPlotEnabled)
            {
                Opacity = 1;
                IsEnabled = true;
                IsHitTestVisible = true;
                Panel.SetZIndex(this, 1);
            }
            else if (!_printStyleEnabled)
            {
                Opacity = 0.2;
                IsEnabled = false;
                IsHitTestVisible = false;
                Panel.SetZIndex(this, 0);
            }

            if (Ports != null)
            {
                foreach (var port in from port in Ports where port.Connection != null select port)
                {
                    port.Connection.IsPlotEnabled = _isPlotEnabled;
                }
            }
        }

        /// <summary>
        /// Collapsed rather than Hidden, so a hidden element takes no layout space.
        /// </summary>
        protected virtual void UpdatePlotVisibility()
        {
            Visibility = _isPlotVisible ? Visibility.Visible : Visibility.Collapsed;

            if (Ports != null)
            {
                foreach (var port in from port in Ports where port.Connection != null select port)
                {
                    port.Connection.IsPlotVisible = _isPlotVisible;
                }
            }
        }

        /// <summary>
        /// Every geometry hit test that reaches this element reports a hit, without computing the
        /// intersection.
        /// </summary>
        protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters) =>
            new GeometryHitTestResult(this, IntersectionDetail.NotCalculated);

        /// <summary>
        /// Angles within 0.1 of zero are ignored. The sum is floored, and 360 or more wraps, so 270
        /// + 180 gives 90. A negative sum becomes 0, so -90 from 0 leaves the angle at 0. Port
        /// directions are then turned by the requested angle.
        /// </summary>
        public virtual void Rotate(double angle)
        {
            if (Math.Abs(angle - 0) < 0.1)
            {
                return;
            }

            double ra = Math.Floor(RotationAngle + angle);
            if (ra >= 360)
            {
                RotationAngle = ra % 360;
            }
            else if (ra < 0)
            {
                RotationAngle = 0;
            }
            else
            {
                RotationAngle = ra;
            }

            RotateTransform rotateTransform = new RotateTransform(RotationAngle + 0.01);
            LayoutTransform = rotateTransform;
            SetTranslateCorrection();

            foreach (var port in Ports)
            {
                port.Direction = TransformHelper.RotateDirection(port.Direction, angle);
            }
            UpdateLayout();
            Measure(new Size());
            Arrange(new Rect());

            // The position is clamped only when the hit area is not fully inside the floor.
            if (ParentFloor != null && HitTestHelper.HitTestAndGetDetail(ParentFloor, HitTestArea, typeof(Floor)) != IntersectionDetail.FullyContains)
            {
                // ActualWidth and ActualHeight are the unrotated size, so after a 90 or 270 degree
                // turn the box on the floor is ActualHeight wide and ActualWidth high.
                bool swapped = RotationAngle == 90 || RotationAngle == 270;
                double boxWidth = swapped ? ActualHeight : ActualWidth;
                double boxHeight = swapped ? ActualWidth : ActualHeight;
                if (X < 0)
                {
                    X = 0;
                }
                if (!double.IsNaN(boxWidth) && !double.IsNaN(ParentFloor.ActualWidth) && X + boxWidth > ParentFloor.ActualWidth)
                {
                    X = ParentFloor.ActualWidth - boxWidth;
                }
                if (Y < 0)
                {
                    Y = 0;
                }
                if (!double.IsNaN(boxHeight) && !double.IsNaN(ParentFloor.ActualHeight) && Y + boxHeight > ParentFloor.ActualHeight)
                {
                    Y = ParentFloor.ActualHeight - boxHeight;
                }

            }
            _isTransformed = true;
        }

        /// <summary>
        /// The previous correction is subtracted before the new one is added, so X and Y carry
        /// exactly one correction. For a 100x40 element at 90 degrees the correction is (30, -30).
        /// </summary>
        private void SetTranslateCorrection()
        {
            X -= _translateCorrection.X;
            Y -= _translateCorrection.Y;
            var correction = GetRotationCorrection();
            X += correction.X;
            Y += correction.Y;
            _translateCorrection = correction;
        }

        /// <summary>
        /// Non-zero only at 90 or 270 degrees, where width and height swap about the centre; at 0
        /// or 180 it is the zero vector.
        /// </summary>
        private Vector GetRotationCorrection()
        {
            if (!double.IsNaN(ActualWidth) && !double.IsNaN(ActualHeight))
            {
                if (RotationAngle == 90 || RotationAngle == 270)
                {
                    return new Vector(ActualWidth / 2 - ActualHeight / 2, -(ActualWidth / 2 - ActualHeight / 2));
                }
            }
            return new Vector();
        }

        /// <summary>
        /// Removes the current correction: X=130 and Y=-10 with a correction of (30, -30) give
        /// (100, 20).
        /// </summary>
        public Point GetActualPosititon()
        {
            var rotationCor = GetRotationCorrection();
            return new Point(X - rotationCor.X, Y - rotationCor.Y);
        }

        /// <summary>
        /// Yields Data even when it is null.
        /// </summary>
        public virtual IEnumerable<ElementSharedData> GetSelfAndChildrenData()
        {
            yield return Data;
        }

        public virtual Rect GetBoundsForConnectorDrawing() => HitTestAreaRect;

        /// <summary>
        /// Each room polygon under the hit area overwrites the result, so the last one reached in
        /// hit-test order wins; null means no room.
        /// </summary>
        public RoomDrawing GetRoom()
        {
            var floor = ParentFloor;
            RoomDrawing hit = null;
            VisualTreeHelper.HitTest(floor, null, result =>
            {
                if (result.VisualHit is Polygon p && FPDrawing.GetDrawingByShape(p) is RoomDrawing r)
                {
                    hit = r;
                    return HitTestResultBehavior.Continue;
                }

                return HitTestResultBehavior.Continue;
            }, new GeometryHitTestParameters(new RectangleGeometry(HitTestAreaRect)));
            return hit;
        }

        /// <summary>
        /// Unrendered elements return before the base call, so PortPanel stays null. Otherwise the
        /// ports canvas named tplPorts is looked up in the template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            if (!IsPlotRendered)
            {
                return;
            }
            base.OnApplyTemplate();

            PortPanel = Template.FindName("tplPorts", this) as Canvas;
        }

        protected virtual void OnLoad()
        {
        }

        protected virtual void OnToolTip()
        {
        }

        /// <summary>
        /// For example "[PlotElement], Uid: 5".
        /// </summary>
        public override string ToString() => $"[{GetType().Name}], Uid: {ElementUid}";

        /// <summary>
        /// Clones at (0,0); the base CloneAtPoint returns null.
        /// </summary>
        public virtual PlotElement Clone() => CloneAtPoint(new Point());

        public virtual PlotElement CloneAtPoint(Point p) => null;

        protected virtual void CleanupOverride()
        {
        }

        private void OnPlotScaleChanged(object sender, EventArgs e)
        {
            Scale = PlanManager.Instance.PlotScale;
        }

        private void OnItemScaleChanged(object sender, EventArgs e)
        {
            ItemScale = PlanManager.Instance.ItemScale;
        }

        /// <summary>
        /// The subclass hook runs first, while ports, address and cycles are still intact.
        /// Listeners, the address and the registry entry go next; then ports are detached and
        /// cleared. Cycle = null raises RemovedFromCycle once per cycle, and ElementDestroyed fires
        /// last.
        /// </summary>
        public void Cleanup()
        {
            CleanupOverride();
            RemoveOwnListeners();
            RemoveOtherEventListeners();

            if (_address != null)
            {
                _address.PropertyChanged -= Address_Changed;
                _address.Dispose();
            }

            if (_nddInstallationHeight != null)
            {
                _nddInstallationHeight.ValueChanged -= NddInstallationHeight_ValueChanged;
            }

            if (PlotElements.Contains(this))
            {
                PlotElements.Remove(this);
            }

            if (Ports != null)
            {
                Ports.ForEach(RemovePortStandardListeners);
                Ports.Clear();
            }

            Cycle = null;

            ElementDestroyed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The static event fires before the subclass hook.
        /// </summary>
        protected void OnAddressNumberChanged()
        {
            AddressChanged?.Invoke(this, EventArgs.Empty);
            OnAddressNumberChangedOverride();
        }

        protected virtual void OnAddressNumberChangedOverride()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Any address property change raises AddressChanged, but only a change to "Address" also
        /// raises the AddressNumber notification.
        /// </summary>
        protected void Address_Changed(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Address")
            {
                OnPropertyChanged("AddressNumber");
            }

            OnAddressNumberChanged();
        }

        /// <summary>
        /// Marks the UI as loaded before the OnLoad hook runs.
        /// </summary>
        protected void PlotElement_Loaded(object sender, RoutedEventArgs e)
        {
            IsUiLoded = true;
            OnLoad();
        }

        private void PlotElement_LayoutUpdated(object sender, EventArgs e)
        {
            OnLayoutUpdated();
        }

        protected void PlotElement_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            OnToolTip();
        }

        /// <summary>
        /// Re-raised as PortSelected only when the event source is a ConnectionPort, carrying the
        /// original mouse arguments.
        /// </summary>
        protected void Port_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is ConnectionPort port)
            {
                PortSelected?.Invoke(this, new ConnectionPortEventArgs(port, e));
            }
        }

        protected void Port_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.Source is ConnectionPort port)
            {
                PortEnter?.Invoke(this, new ConnectionPortEventArgs(port));
            }
        }

        protected void Port_MouseLeave(object sender, MouseEventArgs e)
        {
            if (e.Source is ConnectionPort port)
            {
                PortLeave?.Invoke(this, new ConnectionPortEventArgs(port));
            }
        }

        protected virtual void PortDisconnected(object sender, ConnectionPortEventArgs e)
        {
        }

        protected virtual void PortConnected(object sender, ConnectionPortEventArgs e)
        {
        }

        /// <summary>
        /// Static event; the changed element is the sender.
        /// </summary>
        private static void OnIsDraggingChanged(PlotElement element)
        {
            IsDraggingChanged?.Invoke(element, EventArgs.Empty);
        }
    }
}
