/*
 * Keeps the plan state of the editor in one lazily created Instance: floors and the current floor,
 * tools, plot and item scales, grid size, project data, design temperatures, view options and
 * which duct each plot element belongs to. It subscribes to static events of cooling cycles,
 * sticky notes, plot elements, connectors and ports. Those events either set IsChangedPlan or
 * refresh the current cycle's outdoor unit. Setting IsChangedPlan raises PlanChanged and, for
 * true, starts a new LastAction and revalidates the current cycle, unless
 * PlanValidator.SuspendValidation is set. Cycle evaluation renumbers unit addresses and RC groups
 * per control system. ResetPlan clears the static registries and floors with validation suspended
 * and then reapplies the constructor's defaults.
 */
namespace Misaro.Core
{
    #region using

    using Misaro.CoolingLoad;
    using Misaro.Data;
    using Misaro.Data.Helpers;
    using Misaro.Plot;
    using Misaro.Tools;
    using Misaro.Controls;
    using Misaro.Core;
    using Misaro.Properties;
    using BelmeVan.Collections;
    using BelmeVan.Forms;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    #endregion

    /// <summary>
    /// Sealed and with a private constructor, so the only instance is the one the Instance getter
    /// creates. State is exposed through plain properties with INotifyPropertyChanged rather than
    /// dependency properties.
    /// </summary>
    public sealed class PlanManager : DependencyObject, INotifyPropertyChanged
    {
        #region vars

        /// <summary>
        /// Filled by the Instance getter on first access and not reassigned elsewhere in this
        /// class.
        /// </summary>
        private static PlanManager _instance;
        private double _customFloorAreaWidth = Double.NaN;
        private double _customFloorAreaHeight = Double.NaN;
        /// <summary>
        /// Double.NaN means the plan has no grid width of its own, so GridWidthMeters falls back to
        /// Settings.Default.GridSizeWidthMeters. ResetPlan writes NaN back through the property.
        /// </summary>
        private double _gridWidthMeters = Double.NaN;
        private double _gridHeightMeters = Double.NaN;

        /// <summary>
        /// Backs AutoPipeLength. The constructor and ResetPlan overwrite this initial false from
        /// Settings.Default.AutoPipeLength via InitFromUserSettings.
        /// </summary>
        private bool? _autoPipeLength = false;

        /// <summary>
        /// Zoom factor of the drawing. Zoom keeps the values it sets between 0.1 and 3, and
        /// ResetPlan returns it to 1.0.
        /// </summary>
        private double _plotScale = 1.0;
        /// <summary>
        /// Size factor for plotted items. Keyboard scaling through ScaleItemsBy never lets it drop
        /// below 1, and ResetPlan returns it to 1.0.
        /// </summary>
        private double _itemScale = 1.0;
        /// <summary>
        /// Created on first read of NonPlotElements. GetAllElements yields these after all plot
        /// elements.
        /// </summary>
        private List<IPlanElement> _nonPlotElements;
        /// <summary>
        /// Maps each plot element to its duct. A duct can own many elements, so RemoveDuct has to
        /// search by value. Created on first read of DuctedPlotElements.
        /// </summary>
        private Dictionary<PlotElement, DuctData> _ductedPlotElements;

        #endregion
        
        /// <summary>
        /// Order matters. Floors is assigned first so no later step sees a null list. Tools and the
        /// pointer tool exist before any handler can touch CurrentTool. Listeners are attached
        /// before the defaults are applied. InitProperties fills _viewOptions and the design
        /// temperatures. InitFromUserSettings applies the values taken from settings, and
        /// CreateNewAction gives LastAction its first Guid.
        /// </summary>
        private PlanManager()
        {
            Floors = new List<Floor>();
            
            InitTools();
            AddEventListeners();
            CoolingLoadManager.Init();
            InitProperties();
            InitFromUserSettings();
            CreateNewAction();
        }

        #region events

        public event EventHandler<EventArgs> PlanChanged;
        public event EventHandler<KeyEventArgs> GeneralKeyUp;
        public event EventHandler<EventArgs> PlotScaleChanged;
        public event EventHandler<EventArgs> ItemScaleScaleChanged;
        public event EventHandler<EventArgs> GridSizeChanged;
        public event EventHandler<EventArgs> CurrentFloorChanged;
        public event EventHandler<EventArgs> BeginResetPlan;
        public event EventHandler<EventArgs> PlanResetted;
        public event EventHandler<EventArgs> ViewOptionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null test
        /// and the call cannot cause a NullReferenceException.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region properties

        public double GridWidthMeters
        {
            get
            {
                // Double.Equals treats NaN as equal to NaN, unlike the == operator, so this test
                // does detect the sentinel. Any real value, 0 included, is returned as it is.
                return !_gridWidthMeters.Equals(Double.NaN) ? _gridWidthMeters : Misaro.Properties.Settings.Default.GridSizeWidthMeters;
            }
            set
            {
                // There is no equality check. Every assignment raises PropertyChanged and
                // GridSizeChanged even when the value is unchanged, and assigning NaN switches
                // back to the user setting.
                _gridWidthMeters = value;
                OnPropertyChanged("GridWidthMeters");

                OnGridSizeChanged(EventArgs.Empty);
            }
        }

        public double PixelPerMeter
        {
            get
            {
                // Fixed factor used by every meter-to-pixel and pixel-to-meter conversion in this
                // class.
                return 66.66666666666667;
            }
        }

        public double GetMeterFromPixels(double numPixels)
        {
            // Divides by the fixed factor. For example, 200 pixels / 66.666… gives 3.0 meters, and
            // 0 pixels gives 0 meters.
            return numPixels / PixelPerMeter;
        }

        public double PlotScale
        {
            get
            {
                return _plotScale;
            }
            set
            {
                // Differences below 0.00001 are ignored, so assigning the current scale again
                // raises no PlotScaleChanged.
                if (Math.Abs(value - _plotScale) < 0.00001)
                    return;

                _plotScale = value;
                OnPropertyChanged("PlotScale");

                OnPlotScaleChanged(EventArgs.Empty);
            }
        }

        public double ItemScale
        {
            get
            {
                return _itemScale;
            }
            set
            {
                // Unlike PlotScale there is no tolerance check, so every assignment raises
                // ItemScaleScaleChanged. ScaleItemsTo and ScaleItemsBy do their own comparisons
                // before assigning.
                _itemScale = value;
                OnPropertyChanged("ItemScale");

                OnItemScaleChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// List order is the vertical order: index 0 is the floor at street level. IsFirstFloor,
        /// GetDistanceToStreetLevel, GetNextFloor and GetPreviousFloor all rely on this. Within
        /// this class only AddFloor and RemoveFloor change the list.
        /// </summary>
        public List<Floor> Floors { get; private set; }

        public Floor CurrentFloor
        {
            get { return _currentFloor; }
            private set
            {
                // CurrentFloorChanged is raised before PropertyChanged. Both fire even when the
                // same floor is assigned again, and when RemoveFloor assigns null.
                _currentFloor = value;

                OnCurrentFloorChanged(EventArgs.Empty);

                OnPropertyChanged("CurrentFloor");
            }
        }

        public List<PlotElement> PlotElementsAll
        {
            get
            {
                // Returns the static registry on PlotElement, which spans every floor and cycle,
                // not only the current floor.
                return PlotElement.PlotElements;
            }
        }

        public List<PlotElement> PlotElementsInCurrentCycle
        {
            get
            {
                // Reads CoolingCycle.CurrentCycle directly, so a current cycle has to exist.
                return CoolingCycle.CurrentCycle.PlotElements;
            }
        }

        public List<IPlanElement> NonPlotElements
        {
            get
            {
                return _nonPlotElements ?? ( _nonPlotElements = new List<IPlanElement>());
            }
        }

        public Dictionary<PlotElement, DuctData> DuctedPlotElements
        {
            get { return _ductedPlotElements ?? (_ductedPlotElements = new Dictionary<PlotElement, DuctData>()); }
        }

        public IEnumerable<ViewOption> GetAllViewOptions()
        {
            // Keys of the dictionary built in InitProperties, so the seven options listed there.
            return _viewOptions.Keys;
        }

        public double GetGridSnapWidth()
        {
            // Grid pitch in pixels is meters times the fixed factor. For example, a 0.5 m grid
            // gives about 33.33 pixels.
            return GridWidthMeters * PixelPerMeter;
        }

        public double GetGridSnapHeight()
        {
            return GridWidthMeters * PixelPerMeter;
        }

        public double GetGridDrawWidth()
        {
            return GridWidthMeters * PixelPerMeter;
        }

        public double GetGridDrawHeight()
        {
            return GridWidthMeters * PixelPerMeter;
        }

        public void RemoveDuct(DuctData duct)
        {
            if (duct == null)
                return;

            // Keys are first copied into a separate list, because removing entries from a
            // Dictionary while enumerating it throws InvalidOperationException.
            var handledDes = DuctedPlotElements.Cast<KeyValuePair<PlotElement, DuctData>>().
                Where(de => de.Value == duct).Select(de => de.Key).ToList();
            while (handledDes.Count > 0)
            {
                if (DuctedPlotElements.ContainsKey(handledDes[0]))
                    DuctedPlotElements.Remove(handledDes[0]);
                handledDes.RemoveAt(0);
            }
            // The duct is removed only after every mapping to it has been dropped.
            duct.Remove();
        }

        public bool AddPlotElementToDuct(PlotElement pe, DuctData duct)
        {
            // Only ducts registered in DuctData.Ducts are accepted. An element that is already
            // mapped moves to the new duct, because the indexer overwrites the existing entry.
            if (pe != null && duct != null && DuctData.Ducts.Contains(duct))
            {
                DuctedPlotElements[pe] = duct;
                return true;
            }

            return false;
        }

        public bool AddNonPlotElement(SimplePlanElement element)
        {
            // Duplicate references are rejected, so each element appears at most once. The return
            // value tells whether it was added.
            if (!NonPlotElements.Contains(element))
            {
                NonPlotElements.Add(element);
                return true;
            }
            return false;
        }

        public bool RemoveNonPlotElement(IPlanElement element)
        {
            // An element not in the list gives false without any change.
            if (NonPlotElements.Contains(element))
                return NonPlotElements.Remove(element);
            return false;
        }

        public List<Tool> Tools { get; private set; }

        public Tool CurrentTool
        {
            get { return _currentTool; }
            set { SetCurrentTool(value); }
        }

        public MisaroToolType CurrentToolType
        {
            // With no current tool this reads MisaroToolType.NONE. Setting it picks the first tool
            // in Tools with that type and leaves the tool unchanged if none matches.
            get { return _currentTool != null ? _currentTool.ToolType : MisaroToolType.NONE; }
            set { SetCurrentTool(value); }
        }

        public string ProjectName
        {
            // A null backing field means no name has been set yet and is shown as the localized
            // default text.
            get { return _projectName ?? Resources.DefaultText_ProjectName; }
            // Every assignment marks the plan changed, which raises PlanChanged unless validation
            // is suspended.
            set { _projectName = value; IsChangedPlan = true; OnPropertyChanged("ProjectName"); }
        }

        public bool IsDefaultProjectName
        {
            // Also true when the name was set explicitly to the same text as the default.
            get { return _projectName == null || _projectName == Resources.DefaultText_ProjectName; }
        }

        public string ProjectDescription
        {
            get { return _projectDescription; }
            set { _projectDescription = value; IsChangedPlan = true; OnPropertyChanged("ProjectDescription"); }
        }

        public SelectableCollection<double> Frequency
        {
            get
            {
                // Built on first access with 50 and 60. SelectedIndex 0 makes 50 the initial
                // selection.
                if (_frequency == null)
                {
                    _frequency = new SelectableCollection<double>
                    {
                        50,
                        60
                    };
                    _frequency.SelectedIndex = 0;
                }
                return _frequency;
            }
        }

        public SelectableCollection<int> MaxCapacity
        {
            get
            {
                // Built on first access with 100 and 130. SelectedIndex 1 makes 130 the initial
                // selection.
                if (_maxCapacity == null)
                {
                    _maxCapacity = new SelectableCollection<int>
                    {
                        100,
                        130
                    };
                    _maxCapacity.SelectedIndex = 1;
                }
                return _maxCapacity;
            }
        }

        public double CoolingOutdoorDryBulbTemperature
        {
            get { return _coolingOutdoorDryBulbTemperature; }
            set { _coolingOutdoorDryBulbTemperature = value; OnPropertyChanged("CoolingOutdoorDryBulbTemperature"); }
        }

        public double CoolingIndoorWetBulbTemperature
        {
            get { return _coolingIndoorWetBulbTemperature; }
            // Also notifies CoolingRelativeHumidity, because that value is computed from this
            // temperature and the indoor dry-bulb one.
            set { _coolingIndoorWetBulbTemperature = value; OnPropertyChanged("CoolingIndoorWetBulbTemperature"); OnPropertyChanged("CoolingRelativeHumidity"); }
        }

        public double CoolingIndoorDryBulbTemperature
        {
            get { return _coolingIndoorDryBulbTemperature; }
            set { _coolingIndoorDryBulbTemperature = value; OnPropertyChanged("CoolingIndoorDryBulbTemperature"); OnPropertyChanged("CoolingRelativeHumidity"); }
        }

        public double CoolingInletWaterTemperature
        {
            get { return _coolingInletWaterTemperature; }
            set { _coolingInletWaterTemperature = value; OnPropertyChanged("CoolingInletWaterTemperature"); }
        }
        public double HeatingOutdoorWetBulbTemperature
        {
            get { return _heatingOutdoorWetBulbTemperature; }
            // Heating humidity depends on both outdoor heating temperatures, so both setters also
            // notify HeatingRelativeHumidity.
            set { _heatingOutdoorWetBulbTemperature = value; OnPropertyChanged("HeatingOutdoorWetBulbTemperature"); OnPropertyChanged("HeatingRelativeHumidity"); }
        }
        public double HeatingOutdoorDryBulbTemperature
        {
            get { return _heatingOutdoorDryBulbTemperature; }
            set { _heatingOutdoorDryBulbTemperature = value; OnPropertyChanged("HeatingOutdoorDryBulbTemperature"); OnPropertyChanged("HeatingRelativeHumidity"); }
        }

        public double HeatingIndoorDryBulbTemperature
        {
            get { return _heatingIndoorDryBulbTemperature; }
            set { _heatingIndoorDryBulbTemperature = value; OnPropertyChanged("HeatingIndoorDryBulbTemperature"); }
        }

        public double HeatingInletWaterTemperature
        {
            get { return _heatingInletWaterTemperature; }
            set { _heatingInletWaterTemperature = value; OnPropertyChanged("HeatingInletWaterTemperature"); }
        }

        public double CoolingRelativeHumidity
        {
            get
            {

                // The value is computed on every read and never stored. The same exponential
                // expression is evaluated for the indoor wet-bulb and for the indoor dry-bulb
                // temperature, and their ratio is returned as a percentage.
                double wetBulbTemperature = CoolingIndoorWetBulbTemperature;
                // The coefficient set is chosen by the sign of the temperature: below 0 uses the
                // first set, 0 and above the second. At exactly 0 the expression gives 611 ×
                // e^−0.000191275, about 610.88.
                double outsidePressureMainWet = wetBulbTemperature < 0 ? 611 * Math.Exp(-0.000490997 + 0.08183197 * wetBulbTemperature - Math.Pow(0.000555297 * wetBulbTemperature, 2) -
                                     Math.Pow(0.0000222838 * wetBulbTemperature, 3) - Math.Pow(0.000000621181 * wetBulbTemperature, 4)) :

                    611 * Math.Exp(-0.000191275 + 0.07258 * wetBulbTemperature - Math.Pow(0.0002939 * wetBulbTemperature, 2) + Math.Pow(0.0000009841 * wetBulbTemperature, 3) -
                                     Math.Pow(0.00000000192 * wetBulbTemperature, 4));

                // The same local variable now holds the indoor dry-bulb temperature for the second
                // evaluation.
                wetBulbTemperature = CoolingIndoorDryBulbTemperature;
                double outsidePressureDryMax = wetBulbTemperature < 0 ? 611 * Math.Exp(-0.000490997 + 0.08183197 * wetBulbTemperature - Math.Pow(0.000555297 * wetBulbTemperature, 2) -
                                     Math.Pow(0.0000222838 * wetBulbTemperature, 3) - Math.Pow(0.000000621181 * wetBulbTemperature, 4)) :

                    611 * Math.Exp(-0.000191275 + 0.07258 * wetBulbTemperature - Math.Pow(0.0002939 * wetBulbTemperature, 2) + Math.Pow(0.0000009841 * wetBulbTemperature, 3) -
                                     Math.Pow(0.00000000192 * wetBulbTemperature, 4));

                // When the two temperatures are equal, both evaluations match and the result is
                // exactly 100.
                return outsidePressureMainWet / outsidePressureDryMax * 100;
            }
        }

        public double HeatingRelativeHumidity
        {
            get
            {

                // Same calculation as CoolingRelativeHumidity, but from the outdoor wet-bulb and
                // outdoor dry-bulb heating temperatures.
                double wetBulbTemperature = HeatingOutdoorWetBulbTemperature;
                double outsidePressureMainWet = wetBulbTemperature < 0 ? 611 * Math.Exp(-0.000490997 + 0.08183197 * wetBulbTemperature - Math.Pow(0.000555297 * wetBulbTemperature, 2) -
                                     Math.Pow(0.0000222838 * wetBulbTemperature, 3) - Math.Pow(0.000000621181 * wetBulbTemperature, 4)) :

                    611 * Math.Exp(-0.000191275 + 0.07258 * wetBulbTemperature - Math.Pow(0.0002939 * wetBulbTemperature, 2) + Math.Pow(0.0000009841 * wetBulbTemperature, 3) -
                                     Math.Pow(0.00000000192 * wetBulbTemperature, 4));

                wetBulbTemperature = HeatingOutdoorDryBulbTemperature;
                double outsidePressureDryMax = wetBulbTemperature < 0 ? 611 * Math.Exp(-0.000490997 + 0.08183197 * wetBulbTemperature - Math.Pow(0.000555297 * wetBulbTemperature, 2) -
                                     Math.Pow(0.0000222838 * wetBulbTemperature, 3) - Math.Pow(0.000000621181 * wetBulbTemperature, 4)) :

                    611 * Math.Exp(-0.000191275 + 0.07258 * wetBulbTemperature - Math.Pow(0.0002939 * wetBulbTemperature, 2) + Math.Pow(0.0000009841 * wetBulbTemperature, 3) -
                                     Math.Pow(0.00000000192 * wetBulbTemperature, 4));

                return outsidePressureMainWet / outsidePressureDryMax * 100;
            }
        }

        public bool IsChangedPlan
        {
            get { return _isChangedPlan; }
            set
            {
                // The flag is stored first, so it is kept even while
                // PlanValidator.SuspendValidation is set. Only the event, the new action Guid and
                // the revalidation are skipped then.
                _isChangedPlan = value;
                if (PlanValidator.SuspendValidation)
                    return;
                // PlanChanged is raised for false as well as for true, so clearing the flag also
                // notifies listeners.
                OnPlanChanged(new EventArgs());
                if (value)
                {
                    // Only true starts a new LastAction and revalidates CoolingCycle.CurrentCycle,
                    // which must then be non-null.
                    CreateNewAction();
                    CoolingCycle.CurrentCycle.UpdateValidation();
                }
            }
        }

        /// <summary>
        /// ResetPlan sets this to true for the duration of the reset and back to false before
        /// PlanResetted.
        /// </summary>
        public bool IsResetting { get; set; }

        #endregion

        #region events handler

        public void HandleKeyUpEvent(object sender, KeyEventArgs e)
        {
            // The current tool sees the key only when it comes from a window and the floor is in
            // FloorDisplayMode.EditPlot. GeneralKeyUp is raised in every case.
            if (sender is Window && CurrentFloor.DisplayMode == FloorDisplayMode.EditPlot)
                CurrentTool.OnWindowKeyUp(sender as Window, e);

            // Item scaling runs only when the key was left unhandled and left Ctrl is held.
            // Ctrl+Up grows items by 1 and Ctrl+Down shrinks them by 1.
            if (!e.Handled && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                if (e.Key == Key.Up)
                {
                    ScaleItemsBy(deltaScale:1);

                }
                else if (e.Key == Key.Down)
                {
                    ScaleItemsBy(deltaScale: -1);
                }
                
                
            }

            OnGeneralKeyUp(sender, e);
        }

        private void ScaleItemsBy(double deltaScale)
        {
            // Worked cases: scale 3 with −1 gives 2. Scale 1.5 with −1 would give 0.5, so it is
            // clamped to 1. Scale 1 with −1 returns at once without touching the floor.
            var newSize = Instance.ItemScale + deltaScale;
            if (newSize < 1)
            {
                if (Math.Abs(Instance.ItemScale - 1) < 0.01) return;
                Instance.ItemScale = 1;
            }
            else
            {
                Instance.ItemScale = newSize;
            }
            
            // After a change, each element on the current floor recomputes its connections so they
            // follow the new item size. A missing floor or element list is skipped.
            Instance.CurrentFloor?.PlotElementsAll?.ForEach(p => p.UpdateConnections(true, true));
        }

        public void ScaleItemsTo(double scale)
        {
            // Differences under 0.01 count as no change and also skip the connection update.
            if (Math.Abs(Instance.ItemScale - scale) < 0.01) return;
            Instance.ItemScale = scale;
            Instance.CurrentFloor?.PlotElementsAll?.ForEach(p => p.UpdateConnections(true, true));
        }

        public bool CanExecuteDeleteCommand()
        {
            // Deletion needs a current floor in EditPlot mode, the pointer tool and at least one
            // selected element.
            return CurrentFloor != null && CurrentFloor.DisplayMode == FloorDisplayMode.EditPlot && (CurrentToolType == MisaroToolType.POINTER && Instance.CurrentFloor.SelectedPlotElements.Count > 0);
        }
       
        public void HandleDeleteCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Repeats the CanExecute test without its null check, so CurrentFloor must be set
            // whenever this command runs.
            if (CurrentFloor.DisplayMode == FloorDisplayMode.EditPlot && CurrentToolType == MisaroToolType.POINTER && Instance.CurrentFloor.SelectedPlotElements.Count > 0)
            {
                // The plural question text is used when more than one element is selected.
                if (MsgBox.ShowQuestion(Instance.CurrentFloor.SelectedPlotElements.Count > 1
                                            ? Resources.Question_DeleteElements : Resources.Question_DeleteElement, Resources.Caption_DeleteElement, true) == MsgBoxResult.Yes)
                {
                    foreach (PlotElement plotElement in Instance.CurrentFloor.SelectedPlotElements)
                    {
                        Instance.CurrentFloor.RemovePlotElement(plotElement);
                    }
                }

                // The event is marked handled whenever the conditions held, whether or not the
                // user confirmed.
                e.Handled = true;
            }
        }
        #endregion

        public void CleanResources()
        {
        }

        /// <summary>
        /// Zooms in or out by the specified delta.
        /// About 0.1 is a good unit for the mouse wheel.
        /// </summary>
        /// <param name="delta"></param>
        public void Zoom(double delta)
        {
            // Rounding to two decimals keeps repeated wheel steps from drifting. Out-of-range
            // results are dropped, not clamped: at 2.95, a step of 0.1 gives 3.05 and the scale
            // stays at 2.95.
            var newZoom = Math.Round(this.PlotScale + delta, 2);
            if (newZoom >= 0.1 && newZoom <= 3)
            {
                this.PlotScale = newZoom;
            }
        }

        #region additional methods

        public Floor GetNextFloor(Floor referenceFloor)
        {
            if (referenceFloor == null)
                return null;

            // Null input, a floor not in Floors and the top floor all give null.
            var indexOfCurrent = Floors.IndexOf(referenceFloor);

            if (indexOfCurrent == -1 || indexOfCurrent == Floors.Count - 1)
                return null;

            return Floors[indexOfCurrent + 1];
        }

        private double GetMNetPoints(CoolingCycle cycle)
        {
            if (cycle == null)
                return 0;

            // Sums the MNetPoints of the cycle's IMNetDevice elements, but only the first outdoor
            // unit found contributes. For example, two outdoor units worth 4 each plus indoor
            // units worth 1 and 2 give 4 + 1 + 2 = 7.
            double result = 0;
            bool isOduCounted = false;
            foreach (IMNetDevice device in GetAllElements().OfType<IMNetDevice>().Where(device => device.CycleId == cycle.UId))
            {
                if (device is PlotElementOutdoorUnit)
                {
                    if (isOduCounted)
                        continue;

                    isOduCounted = true;
                }
                result += device.MNetPoints;
            }

            return result;
        }

        public double GetMNetConsumptionPoints(CoolingCycle cycle)
        {
            if (cycle == null)
                return 0;

            // Unlike GetMNetPoints, every matching device counts, each outdoor unit included, and
            // only positive MNetPoints are added. A null cycle gives 0.
            return GetAllElements().OfType<IMNetDevice>().Where(device => device.CycleId == cycle.UId && device.MNetPoints > 0).Sum(result => result.MNetPoints);
        }

		public int GetNumberOfRecommendedTransmissionBoosters(CoolingCycle cycle)
        {
            // Total of the inner-bus and outer-bus counts for the same cycle.
            return GetNumberOfRecommendedTransmissionBoostersOnInnerBus(cycle) +
                   GetNumberOfRecommendedTransmissionBoostersOnOuterBus(cycle);
        }

        public int GetNumberOfRecommendedTransmissionBoostersOnInnerBus(CoolingCycle cycle)
        {
            PlotElementOutdoorUnit outdoorUnit = cycle?.OutdoorUnit;
            // The inner-bus count is how many boosters the cycle's outdoor unit reports. A null
            // cycle or a missing outdoor unit gives 0.
            return outdoorUnit?.GetTransmissionBoosters().Count() ?? 0;
        }

        public int GetNumberOfRecommendedTransmissionBoostersOnOuterBus(CoolingCycle cycle)
        {
            List<IMNetDevice> powerBlockingDevices = new List<IMNetDevice>();
            // Requires a non-null cycle, since its UId is read directly. Only devices on the outer
            // bus of this cycle are considered.
            foreach (IMNetDevice device in GetAllElements().OfType<IMNetDevice>().Where(d => d.Bus == BusType.OuterBus && d.CycleId == cycle.UId).ToList())
            {
                // A remote control's power unit is counted in addition to the remote control
                // itself.
                if(device is PlotElementRC rc)
                {
                    var rcPowerUnit = rc.PowerUnit;
                    if(rcPowerUnit != null)
                        powerBlockingDevices.Add(rcPowerUnit);
                }
                powerBlockingDevices.Add(device);
            }
            
            var outerBusConsumption = powerBlockingDevices.Sum(d => d.MNetPoints);
            // One booster for each full 6 points. Consumption 13 gives Floor(13 / 6) = 2, and
            // anything below 6 gives 0.
            return outerBusConsumption >= 6 ? (int)Math.Floor(outerBusConsumption / 6) : 0;
        }

        public bool CheckArea(double widthMeters, double heightMeters)
        {
            // Limits are checked in a fixed order: minimum width, maximum width, minimum height,
            // maximum height. Only the first violated limit is reported, with a single warning,
            // and the method returns false.
            if (widthMeters < Misaro.Properties.Settings.Default.DrawingAreaMinWidthMeters)
            {
                MsgBox.ShowWarning(CreateFloorDimWarning(Resources.Warning_MinFloorWidth,
                    Misaro.Properties.Settings.Default.DrawingAreaMinWidthMeters));
                return false;
            }
            if (widthMeters > Misaro.Properties.Settings.Default.DrawingAreaMaxWidthMeters)
            {
                MsgBox.ShowWarning(CreateFloorDimWarning(Resources.Warning_MaxFloorWidth,
                    Misaro.Properties.Settings.Default.DrawingAreaMaxWidthMeters));
                return false;
            }
            if (heightMeters < Misaro.Properties.Settings.Default.DrawingAreaMinHeightMeters)
            {
                MsgBox.ShowWarning(CreateFloorDimWarning(Resources.Warning_MinFloorHeight,
                    Misaro.Properties.Settings.Default.DrawingAreaMinHeightMeters));
                return false;
            }
            if (heightMeters > Misaro.Properties.Settings.Default.DrawingAreaMaxHeightMeters)
            {
                MsgBox.ShowWarning(CreateFloorDimWarning(Resources.Warning_MaxFloorHeight,
                    Misaro.Properties.Settings.Default.DrawingAreaMaxHeightMeters));
                return false;
            }

            return true;
        }

        public void RefreshPlan()
        {
            // A new action Guid is started. Every plot element in the registry then updates its
            // connections and descendant data panels between BeginBulkAction and EndBulkAction,
            // which share one Guid.
            CreateNewAction();
            Guid uid = Guid.NewGuid();
            PlotConnector.BeginBulkAction(uid);
            
            foreach (PlotElement plotElement in Instance.PlotElementsAll)
            {
                plotElement.UpdateConnections(true, false);
                plotElement.UpdateDescendantsDataPanels();
            }

            PlotConnector.EndBulkAction(uid);

            // Each cycle's outdoor unit updates its children only after the bulk action has ended.
            // Cycles without an outdoor unit are skipped.
            foreach (CoolingCycle coolingCycle in CoolingCycle.CoolingCycles)
            {
                PlotElementOutdoorUnit outdoorUnit = coolingCycle.OutdoorUnit;
                outdoorUnit?.UpdateAllChildren();
            }
        }

        /// <summary>
        /// insert actual floor dimension into warning message if it contains a place holder.
        /// </summary>
        /// <param name="msg">warning message</param>
        /// <param name="val">floor dimension</param>
        /// <returns>updated floor dimension message</returns>
        private string CreateFloorDimWarning(string msg, double val)
        {
            // The value is built as the number, a space and the localized meter unit. It replaces
            // every "{0}" in the message, and messages without the placeholder are returned
            // unchanged.
            string value = string.Format("{0} {1}", val, Resources.Unit_Meter);
            if (msg.Contains("{0}"))
            {
                return msg.Replace("{0}", value);
            }
            return msg;
        }

        #endregion

        #region helper methods

        #region events

        protected void OnPlanChanged(EventArgs e)
        {
            EventHandler<EventArgs> handler = PlanChanged;
            if (handler != null) handler(this, e);
        }

        //Init
        private void AddEventListeners()
        {
            // Attached once in the constructor to static events. They are not detached anywhere in
            // this class.
            CoolingCycle.CycleCreated += CoolingCycle_CycleCreated;
            CoolingCycle.CycleRemoved += CoolingCycle_CycleRemoved;
            CoolingCycle.CurrentCycleChanged += CoolingCycle_CurrentCycleChanged;
            CoolingCycle.CycleEvaluated += CoolingCycle_CycleEvaluated;

            // Any sticky note that is created, removed or changed marks the plan changed.
            StickyNote.NoteCreated += OnValueChanged;
            StickyNote.NoteRemoved += OnValueChanged;
            StickyNote.NoteChanged += OnValueChanged;

            // Unit property changes, connector length changes and port connection changes only
            // refresh the current cycle's outdoor unit. They do not set IsChangedPlan here.
            PlotElement.UnitPropertiesChanged += OnPlanValueChanged;
            PlotConnector.LengthChanged += OnPlanValueChanged;
            ConnectionPort.IsConnectedChanged += OnPlanValueChanged;
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            IsChangedPlan = true;
        }

        private static void OnPlanValueChanged(object sender, EventArgs e)
        {
            // Does nothing while validation is suspended, for example during ResetPlan. Otherwise
            // only the current cycle's outdoor unit, if any, updates its children.
            if (PlanValidator.SuspendValidation)
                return;

            CoolingCycle currentCycle = CoolingCycle.CurrentCycle;
            PlotElementOutdoorUnit outdoorUnit = currentCycle?.OutdoorUnit;
            outdoorUnit?.UpdateAllChildren();
        }

        private void CoolingCycle_CycleEvaluated(object sender, EventArgs e)
        {
            // In expert mode addresses keep the values the user gave. RC groups are reallocated in
            // both modes.
            if(!Instance.ExpertMode)
                ReallocateAllAddresses();
            Instance.ReallocateRcGroups();
        }

        void floor_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed in AddFloor, so the floor that finishes loading becomes current. A sender
            // that is not a Floor sets CurrentFloor to null.
            this.CurrentFloor = sender as Floor;
        }

        private void CoolingCycle_CycleCreated(object sender, EventArgs e)
        {
            // Creating the first cycle does not mark the plan changed; only a second or later
            // cycle does.
            if (CoolingCycle.CoolingCycles.Count > 1)
            {
                this.IsChangedPlan = true;
            }
        }

        private void CoolingCycle_CycleRemoved(object sender, EventArgs e)
        {
            var cycle = sender as CoolingCycle;

            if (cycle == null) return;
            // Always removes the first element until the list is empty, so each RemovePlotElement
            // call has to take the element out of cycle.PlotElements.
            while (cycle.PlotElements.Count > 0)
            {
                RemovePlotElement(cycle.PlotElements[0]);
            }

            this.IsChangedPlan = true;
        }

        private void CoolingCycle_CurrentCycleChanged(object sender, EventArgs e)
        {
            var cycle = CoolingCycle.CurrentCycle;
            // Across all floors, elements in the new current cycle are enabled and every other
            // element is disabled.
            foreach (PlotElement pe in this.PlotElementsAll)
                pe.IsPlotEnabled = pe.IsInCycle(cycle);
        }

        #region Events

        #region reset plan

        /// <summary>
        /// Resets the plan by removing all floors and plot elements
        /// </summary>
        public void ResetPlan()
        {
            // BeginResetPlan is raised before anything is torn down, so listeners still see the
            // old plan.
            OnBeginResetPlan();
            // With validation suspended, the IsChangedPlan assignments made by RemoveFloor and the
            // handlers store the flag but raise no PlanChanged and trigger no revalidation.
            PlanValidator.SuspendValidation = true;
            this.IsResetting = true;
            UnitAddress.ResetAddresses();
            PlanClipboard.Reset();
            // The element-to-duct map is cleared before the duct list it refers to.
            this.DuctedPlotElements.Clear();
            DuctData.Ducts.Clear();

            ControlSystem.Reset();

            CoolingCycle.RemoveAllCycles(true);
            RemoveAllFloors();
            Floor.ResetTopFloorHeight();
            SelectionHelper.Reset();
            ElementUidHelper.Reset();
            IpAddressHelper.Reset();
            
            // Writing NaN makes GridWidthMeters read the user setting again. These assignments
            // raise their change events as usual; PlotScale does so only if it was not already
            // 1.0.
            this.GridWidthMeters = Double.NaN;
            this.PlotScale = 1.0;
            this.ItemScale = 1.0;

            // Project data, temperatures and view options return to the same defaults the
            // constructor applies. Expert mode is switched off again.
            InitProperties();
            InitFromUserSettings();

            Notifier.RemoveMessage();
            // The two flags are cleared in reverse order of setting. PlanResetted then tells
            // listeners that the empty plan is ready.
            this.IsResetting = false;
            PlanValidator.SuspendValidation = false;
            OnPlanResetted();
        }

        public void RemovePlotElement(PlotElement pElm)
        {
            if (pElm == null)
                return;

            // Elements without a parent floor are ignored.
            Floor floor = pElm.ParentFloor;
            if (floor != null)
                floor.RemovePlotElement(pElm);
        }

        public void RemoveFloor(Floor floor)
        {
            // The current floor is cleared before it is destroyed, so listeners never see a
            // destroyed floor as current.
            if (floor == this.CurrentFloor) this.CurrentFloor = null;
            // The Loaded handler added in AddFloor is detached, so a removed floor cannot become
            // current again.
            floor.Loaded -= floor_Loaded;
            this.Floors.Remove(floor);
            floor.Destroy();

            // The first remaining floor then becomes current, whichever floor was current before.
            if(Floors.Count != 0)
                this.CurrentFloor = Floors[0];

            Instance.IsChangedPlan = true;
        }

        public void RemoveAllFloors()
        {
            // Removes from the end. After each removal the first remaining floor becomes current,
            // until the list is empty.
            while (Floors.Count != 0)
            {
                RemoveFloor(Floors[Floors.Count - 1]);
            }
        }

        public void RemoveFloorAndPrompt(Floor floor)
        {
            // The last remaining floor cannot be removed this way; the user gets a warning
            // instead. Otherwise removal needs a Yes answer.
            if (Instance.Floors.Count == 1)
            {
                MsgBox.ShowWarning(Resources.Warning_cannotDeleteLastFloor, Resources.Translation_delete);
                return;
            }

            if (MsgBox.ShowQuestion(Resources.Question_deleteFloor, Resources.Translation_delete) == MsgBoxResult.Yes)
            {
                Instance.RemoveFloor(floor);
            }
        }

        /// <summary>
        /// Sets the CurrentTool to a new instance of the Tool-type given by type argument if it's contained in Tools List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        internal T SetCurrentTool<T>() where T : Tool
        {
            // Reuses the instance of T already in Tools, or else creates one through its
            // parameterless constructor. A new instance is registered by the CurrentTool setter.
            // SingleOrDefault would throw InvalidOperationException if Tools held two tools of
            // type T.
            T tool =
            this.Tools.OfType<T>().SingleOrDefault() ?? (T)Activator.CreateInstance(typeof(T));

            this.CurrentTool = tool;

            return tool;
        }

        public PlotElement GetPlotElementByUId(uint uid)
        {
            // Searches the static registry and returns null when no element has that id.
            return PlotElement.PlotElements.FirstOrDefault(pe => pe.ElementUid == uid);
        }

        public List<PlotElement> GetPlotElementsByUId(List<uint> uids)
        {
            return PlotElementsAll.Where(pe => uids.Contains(pe.ElementUid)).ToList();
        }

        public List<PlotElementIndoorUnit> GetIndoorUnits(CoolingCycle cycle)
        {
            return PlotElement.PlotElements.OfType<PlotElementIndoorUnit>().Where(pe => pe.Cycle == cycle).ToList();
        }

        public bool IsInBusRcGroup(PlotElementIndoorUnit unit)
        {
            // True when any indoor unit in the same RC group, the given unit included, has RC data
            // with the bus flag set.
            return PlotElement.PlotElements.OfType<PlotElementIndoorUnit>().Any(p => p.RC.Group == unit.RC.Group && p.RC.HasData() && p.RC.RCData.Bus);
        }

        public IEnumerable<IPlanElement> GetAllElements()
        {
            // Lazy iterator. An indoor unit with its own RC is followed directly by that RC, and
            // non-plot elements come last. Changing either list while enumerating throws.
            foreach (PlotElement pe in PlotElementsAll)
            {
                yield return pe;
                if(pe is PlotElementIndoorUnit iu && iu.HasOwnRC())
                    yield return iu.RC;
            }
            foreach (IPlanElement element in NonPlotElements)
            {
                yield return element;
            }
        }

        public bool GetDistanceToRootFloor(Floor floor, CoolingCycle cycle, out int distance)
        {
            // The root floor is the lowest floor that holds an outdoor unit of the cycle. With the
            // root at index 0 and the floor at index 2 the distance is −2, so a negative value
            // means the root lies below. On failure the distance is Int32.MinValue and the result
            // is false.
            Floor rootFloor = GetRootFloor(cycle);
            if(floor == null || rootFloor == null)
            {
                distance = Int32.MinValue;
                return false;
            }
            int currentIndex = Floors.IndexOf(floor);
            int rootIndex = Floors.IndexOf(rootFloor);
            if (currentIndex == -1 || rootIndex == -1)
            {
                distance = Int32.MinValue;
                return false;
            }
            distance = rootIndex - currentIndex;
            return true;
        }

        public bool GetDistanceToFloor(Floor floorFrom, Floor floorTo, CoolingCycle cycle, out int distance)
        {
            if (floorFrom == null || floorTo == null)
            {
                distance = Int32.MinValue;
                return false;
            }
            
            // Distance is counted in floors as indexTo minus indexFrom: from index 1 to index 3
            // gives 2. A floor that is null or not in Floors gives false and Int32.MinValue.
            int indexFrom = Floors.IndexOf(floorFrom);
            int indexTo = Floors.IndexOf(floorTo);
            if (indexFrom == -1 || indexTo == -1)
            {
                distance = Int32.MinValue;
                return false;
            }
            distance = indexTo - indexFrom;
            return true;
        }

        public Floor GetPreviousFloor(Floor referenceFloor)
        {
            // The bottom floor, a floor not in Floors and null all give null.
            int indexOfCurrent = Floors.IndexOf(referenceFloor);

            if (indexOfCurrent == -1 || indexOfCurrent == 0)
                return null;

            return Floors[indexOfCurrent - 1];
        }

        public Floor GetRootFloor(CoolingCycle cycle)
        {
            // Scans from index 0 upward, so the lowest floor with an outdoor unit of the cycle
            // wins. Returns null if no floor has one.
            return Floors.FirstOrDefault(floor => floor.GetPlotElements(cycle).OfType<PlotElementOutdoorUnit>().Any());
        }

        /// <summary>
        /// Gets the duct that belongs to a specific plot element
        /// </summary>
        /// <param name="pe">The plot element to that the searched duct belongs</param>
        /// <returns>The duct belonging to the indicated plot element. If the plot element is not contained in a duct, null is returned.</returns>
        public DuctData GetDuctForPlotElement(PlotElement pe)
        {
            // With no ducts the result is null. Otherwise an element that is null or not mapped
            // falls back to the first duct, so a non-null result does not show that the element is
            // mapped.
            if (DuctData.Ducts.Count > 0)
            {
                if (pe != null && DuctedPlotElements.ContainsKey(pe))
                    return DuctedPlotElements[pe];
                else
                    return DuctData.Ducts[0];
            }
            return null;
        }

        public DuctData GetDuctByPlotElement(PlotElement peConnector)
        {
            // Uses the same fallback to the first duct and returns null only when DuctData.Ducts
            // is empty. Dictionary.ContainsKey throws ArgumentNullException for a null key, so
            // peConnector must be set.
            if (!DuctedPlotElements.ContainsKey(peConnector))
                return DuctData.Ducts.FirstOrDefault();
            return DuctedPlotElements[peConnector];
        }

        #endregion


        #endregion

        public bool IsFirstFloor(Floor floor)
        {
            // A floor not in Floors gives false.
            return Floors.IndexOf(floor) == 0;
        }

        public bool IsTopFloor(Floor floor)
        {
            int nFloors = Floors.Count;
            // False for an empty list and for a floor that is not in it.
            return nFloors > 0 && Floors.IndexOf(floor) == nFloors - 1;
        }

        public void SetCurrentFloor(Floor floor)
        {
            // Floors that are not in Floors are ignored.
            if (Floors.Contains(floor))
                this.CurrentFloor = floor;
        }

        public double GetDistanceToStreetLevel(Floor floor)
        {
            var distance = 0.0;
            // Adds the heights of all floors below this one: heights 3.0 and 2.8 below a floor at
            // index 2 give 5.8. The bottom floor, and a floor not found (IndexOf −1), give 0.
            int floorIndex = Floors.IndexOf(floor);
            for (var i = 0; i < floorIndex; i++)
            {
                distance += Floors[i].FloorHeight;
            }
            return distance;
        }

        public void ReallocateRcGroups()
        {
            foreach (ControlSystem controlSystem in ControlSystem.ControlSystems)
            {
                // Units are gathered from all cycles of the control system, so group numbers are
                // unique per control system, not per cycle.
                List<PlotElementIndoorUnit> units = controlSystem.Cycles.SelectMany(c => c.PlotElements.OfType<PlotElementIndoorUnit>()).ToList();
                var usedGrouping = new HashSet<uint>();
                // Collects the group numbers already in use, so new numbers avoid them. GroupName
                // 0 means the unit has no group.
                foreach (PlotElementIndoorUnit unit in units.Where(u => u.GroupName != 0))
                {
                    if (!usedGrouping.Contains(unit.GroupName))
                        usedGrouping.Add(unit.GroupName);
                }

                var start = (uint)1;
                // The list is a snapshot. The GroupName check below skips units that an earlier BC
                // update in this loop has already grouped.
                foreach (PlotElementIndoorUnit unit in units.Where(u => u.GroupName == 0).ToList())
                {
                    if (unit.GroupName != 0) continue;
                    // Skips numbers already taken. With {1, 3} in use, the first ungrouped unit
                    // gets 2 and the next one gets 4.
                    while (usedGrouping.Contains(start))
                        start += 1;

                    // When the unit sits below a BC, every BC port whose branch load contains this
                    // unit gives a fresh number to the indoor units below that port. One number is
                    // used per matching port.
                    var bc = unit.FindParentElement<PlotElementBC>(3,-1) as PlotElementBC;
                    if (bc != null)
                    {
                        foreach (ConnectionPort port in bc.PortsToIndoorUnits)
                        {
                            CalculationData load = port.RemoteElement?.GetBranchLoad();
                            if (load != null && load.PlotElements.Contains(unit))
                            {
                                bc.ForceUpdateRcGroupOfDescendantIndoorUnits(port, start);
                                start += 1;
                            }
                        }
                    }

                    // A unit grouped by the BC step is skipped; otherwise it takes the current
                    // number.
                    if (unit.GroupName != 0) continue;
                    unit.GroupName = start;
                    start += 1;
                }
            }
        }

        public static bool ReallocateAllAddresses()
        {
            // Addresses are recalculated only when every cycle passes IsEasyValid, and a cycle
            // with no validity result counts as invalid. The remote-control numbering below runs
            // either way, and the validity result is returned.
            bool success = CoolingCycle.CoolingCycles.All(c => c.IsValidCycle?.IsEasyValid ?? false);
            foreach (ControlSystem controlSystem in ControlSystem.ControlSystems)
            {
                if (success)
                {
                    // The counters belong to the control system and are shared by all its cycles,
                    // so indoor numbering continues from one cycle into the next.
                    uint inddorAddress = 1;
                    uint foreignIndoorAdresse = 1;
                    foreach (CoolingCycle cyle in controlSystem.Cycles)
                    {
                        PlotElementOutdoorUnit outdoorUnit = cyle.OutdoorUnit;
                        if (outdoorUnit != null)
                        {
                            // The outdoor unit gets the indoor counter plus 50, so 51 for the
                            // first cycle. An outdoor unit with base units gives them consecutive
                            // numbers, for example 51, 52, 53.
                            if (SetUnitAddress(outdoorUnit, inddorAddress + 50))
                            {
                                // The highest outdoor address is the starting point for BCs, which
                                // take the numbers after it. With base units at 51–53 the first BC
                                // gets 54.
                                uint outdoorUnitIndex = outdoorUnit.GetAllAddresses().Max(a => a.Address);
                                SetAddresses(outdoorUnit.GetChildren(), ref inddorAddress, ref foreignIndoorAdresse, outdoorUnitIndex);
                            }
                        }
                        
                    }
                }

                // Remote controls that share the same RCData are numbered together, each group
                // starting afresh.
                foreach (IGrouping<RemoteControlSystemData, SystemRemoteControl> grouping in controlSystem.RemoteControls.GroupBy(r => r.RCData))
                {
                    var nextAddress = (uint)0;
                    foreach (SystemRemoteControl rc in grouping)
                    {
                        // Trace: if the first control in a group has an IP address it gets 0 and
                        // the rest get 201, 202, and so on. If the first has none, numbering
                        // starts at 201.
                        if (!rc.HasIpAddress && nextAddress == 0)
                            nextAddress = 200;
                        if (nextAddress == 0)
                        {
                            rc.AddressNumber = nextAddress;
                            nextAddress = 200;
                            continue;
                        }
                        rc.AddressNumber = ++nextAddress;
                    }
                }
            }

            return success;
        }

        private static void SetAddresses(IEnumerable<PlotChild> plotChildren, ref uint indoorAddress, ref uint foreignIndoorAddress, uint outdoorAddress)
        {
            // Depth-first walk of the child tree. Both indoor counters are passed by ref, so
            // numbering runs on through the whole tree. outdoorAddress is passed by value, so a
            // BC's increment reaches later siblings and its own subtree but not the caller.
            foreach (PlotChild plotChild in plotChildren)
            {
                switch (plotChild.Element)
                {
                    case PlotElementBranchBox bb:
                        // A branch box takes the current indoor address and reserves one number
                        // per port to indoor units. At 3 with 4 ports it gets 3 and the counter
                        // moves on to 7.
                        SetUnitAddress(bb, indoorAddress);
                        indoorAddress += (uint)bb.PortsToIndoorUnits.Count;
                        break;
                    case PlotElementIndoorUnit ui:
                        // VRF-compatible units use the indoor counter. Other units use a separate
                        // counter that also starts at 1.
                        if (ui.IsVrfCompatible)
                        {
                            SetUnitAddress(ui, indoorAddress++);
                        }
                        else
                        {
                            SetUnitAddress(ui, foreignIndoorAddress++);
                        }
                        break;
                    case PlotElementBC bc:
                        SetUnitAddress(bc, ++outdoorAddress);
                        break;
                }
                SetAddresses(plotChild.GetChildren(), ref indoorAddress, ref foreignIndoorAddress, outdoorAddress);
            }
        }

        private static bool SetUnitAddress(PlotElement pe, uint address)
        {
            // For an outdoor unit with base units, consecutive numbers go to the base units, and
            // success needs every assignment to succeed. The unit's own Address is left unchanged
            // in that case.
            if (pe is PlotElementOutdoorUnit odu && odu.HasBaseUnits)
            {
                bool success = true;
                foreach (PlotElementOutdoorUnit baseUnit in odu.BaseUnits)
                {
                    success &= SetUnitAddress(baseUnit.Address, address++);
                }

                return success;
            }
            // A null element or a null Address gives false.
            var ad = pe?.Address;
            return ad != null && SetUnitAddress(ad, address);
        }

        private static bool SetUnitAddress(UnitAddress address, uint addressValue)
        {
            if (address != null)
            {
                // SwappingMode is switched on only for this assignment and switched off again
                // right after it.
                address.SwappingMode = true;
                address.Address = addressValue;
                address.SwappingMode = false;

                return true;
            }

            return false;
        }
        #endregion

        #region -- private methods --

        #region Use Tool methods

        private void InitTools()
        {
            // One instance per tool type. SetCurrentTool and SetCurrentTool<T> reuse these
            // instances.
            this.Tools = new List<Tool>
            {
                new ToolPointer(),
                new ToolDevice(),
                new ToolOutdoorUnit(),
                new ToolTPiece(),
                new ToolMultiTPiece(),
                new ToolBC(),
                new ToolBranchBox(),
                new ToolHydroUnit(),
                new ToolRC(),
                new ToolDeviceRc(),
                new ToolExternalConnector(),
                new ToolExternalSubConnector(),
                new ToolConnection(),
                new ToolEditConnection(),
                new ToolFitBackgroundImage()
            };

            // The pointer is the starting tool. There is no previous tool yet, so no
            // OnUnsetCurrent call happens.
            SetCurrentTool(MisaroToolType.POINTER);
        }

        public void AddFloor(Floor floor, bool setCurrent = true)
        {
            // Adding a floor that is already present does nothing. New floors go to the end of the
            // list, which is the top.
            if (!this.Floors.Contains(floor))
            {
                this.Floors.Add(floor);
                if (setCurrent)
                    this.CurrentFloor = floor;
                // Loaded makes this floor current once it has loaded, even when setCurrent was
                // false.
                floor.Loaded += floor_Loaded;

                Instance.IsChangedPlan = true;
            }
        }

        private void SetCurrentTool(MisaroToolType toolType)
        {
            // The first tool with a matching type wins. With no match the current tool stays as it
            // is.
            foreach (Tool tool in Tools)
            {
                if (tool.ToolType == toolType)
                {
                    SetCurrentTool(tool);
                    return;
                }
            }
        }

        private void SetCurrentTool(Tool tool)
        {
            // A tool whose runtime type is not yet in Tools is registered. Another instance of a
            // type already present becomes current without being added.
            if (Tools.Count(t => t.GetType().Equals(tool.GetType())) == 0)
            {
                Tools.Add(tool);
            }

            // The old tool gets OnUnsetCurrent before the field changes. Passing the current tool
            // again unsets it and sets it again.
            if (_currentTool != null) _currentTool.OnUnsetCurrent();
            _currentTool = tool;
            _currentTool.OnSetCurrent();
        }

        #endregion

        #region Load and Save

        private void InitProperties()
        {
            // Set to null rather than the default text, so ProjectName shows the localized default
            // and IsDefaultProjectName is true.
            _projectName = null;
            _projectDescription = "";
            this.ProjectFilename = "";
            this.CurrentFileName = "";
            TPieceSharedData.IsThirdParty = true;
            this.CreationDate = DateTime.Now;
            this.ModificationDate = DateTime.Now;
            // The first run assigns Cuboid.Empty. Later runs call Clear on the existing value
            // instead of replacing it.
            if (SmallestRoom == null)
            {
                SmallestRoom = Cuboid.Empty;
            }
            else
            {
                SmallestRoom.Clear();
            }
            
            // Default design temperatures. Each setter raises PropertyChanged, plus the humidity
            // notification where one applies.
            this.CoolingOutdoorDryBulbTemperature = 35.0;
            this.CoolingIndoorDryBulbTemperature = 27.0;
            this.CoolingIndoorWetBulbTemperature = 19.0;
            this.CoolingInletWaterTemperature = 30.0;

            this.HeatingOutdoorDryBulbTemperature = 7.0;
            this.HeatingOutdoorWetBulbTemperature = 6.0;
            this.HeatingIndoorDryBulbTemperature = 20.0;
            this.HeatingInletWaterTemperature = 20.0;
            // A new dictionary replaces the old one, so after a reset all seven view options are
            // on again, all three capacity options included.
            _viewOptions = new Dictionary<ViewOption, bool>
            {
                { ViewOption.NominalCapacity, true },
                { ViewOption.CorrectedCapacity, true },
                { ViewOption.CoolingAndHeatingCapacity, true },
                { ViewOption.CoolingCapacity, true },
                { ViewOption.HeatingCapacity, true },
                { ViewOption.Description, true },
                { ViewOption.Bends, true }
            };
        }

        public void InitFromUserSettings()
        {
            // Pipe-length mode comes from user settings. Expert mode always starts off, which lets
            // cycle evaluation renumber addresses.
            AutoPipeLength = Misaro.Properties.Settings.Default.AutoPipeLength;

            this.ExpertMode = false;
        }

        #endregion
        
        #endregion
        
        #endregion

        #region instance

        //static members
        public static PlanManager Instance
        {
            // Created on first access. That access runs the whole constructor chain,
            // CoolingLoadManager.Init included.
            get { return _instance ?? (_instance = new PlanManager()); }
        }

        #endregion

        public Size GetAccumulatedDrawingArea()
        {
            // Width and height are maximized separately: floors of 20×10 and 15×12 give 20×12. Max
            // throws InvalidOperationException when Floors is empty.
            return new Size(Floors.Max(f => f.DrawingAreaWidth), Floors.Max(f => f.DrawingAreaHeight));
        }

        public Size GetCommonFloorAreaMeter()
        {
            Floor commonFloor = Floors.FirstOrDefault();
            // The first floor's area stands for all floors. With no floors the result is
            // Size.Empty.
            return commonFloor != null ? new Size(commonFloor.FloorAreaWidthMeters, commonFloor.FloorAreaHeightMeters) : Size.Empty;
        }

        public void SetAllFloorAreasMeter(Size size, bool fitBgImages)
        {
            // An invalid size shows CheckArea's warning and leaves every floor unchanged.
            if (!CheckArea(size.Width, size.Height))
            {
                return;
            }

            Floors.ForEach(f =>
            {
                f.CustomFloorAreaWidthMeters = size.Width;
                f.CustomFloorAreaHeightMeters = size.Height;
                if (fitBgImages)
                    f.AutoFitBackgroundImage();
            });
        }

        #region on event methods
        protected void OnPlotScaleChanged(EventArgs e)
        {
            PlotScaleChanged?.Invoke(this, e);
        }

        protected void OnItemScaleChanged(EventArgs e)
        {
            ItemScaleScaleChanged?.Invoke(this, e);
        }

        protected void OnGridSizeChanged(EventArgs e)
        {
            GridSizeChanged?.Invoke(this, e);
        }

        protected void OnCurrentFloorChanged(EventArgs e)
        {
            CurrentFloorChanged?.Invoke(this, e);
        }

        protected void OnGeneralKeyUp(object sender, KeyEventArgs e)
        {
            GeneralKeyUp?.Invoke(sender, e);
        }

        private void OnBeginResetPlan()
        {
            BeginResetPlan?.Invoke(this, EventArgs.Empty);
        }

        private void OnPlanResetted()
        {
            PlanResetted?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region private member functions

        private double _heatingOutdoorDryBulbTemperature;
        private Floor _currentFloor;

        public static void CreateNewAction()
        {
            // Replaces the static LastAction with a fresh Guid. It is called by the constructor,
            // by RefreshPlan and by every IsChangedPlan = true outside suspended validation.
            LastAction = Guid.NewGuid();
        }

        #endregion


        #region fields

        private static Guid _lastAction;
        private Tool _currentTool;
        public string _projectName;
        public string _projectDescription;

        public string ProjectFilename;
        public DateTime _creationDate;
        public DateTime _modificationDate;

        public Cuboid SmallestRoom;

        private SelectableCollection<double> _frequency;
        private SelectableCollection<int> _maxCapacity;
        private bool _isChangedPlan;
        private double _coolingOutdoorDryBulbTemperature;
        private double _heatingOutdoorWetBulbTemperature;
        private double _coolingIndoorWetBulbTemperature;
        private double _heatingIndoorDryBulbTemperature;
        private double _coolingInletWaterTemperature;
        private double _heatingInletWaterTemperature;
        private double _coolingIndoorDryBulbTemperature;
        private bool _expertMode;
        private ConnectionRouteType _routeType;
        private Dictionary<ViewOption, bool> _viewOptions;

        #endregion

        public static Guid LastAction
        {
            get { return _lastAction; }
            set { _lastAction = value; }
        }

        public bool? AutoPipeLength
        {
            get { return _autoPipeLength; }
            set { _autoPipeLength = value; }
        }

        /// <summary>
        /// Read by CoolingCycle_CycleEvaluated. While it is true, addresses are not reallocated.
        /// </summary>
        public bool ExpertMode
        {
            get { return this._expertMode; }
            set
            {
                this._expertMode = value;
                OnPropertyChanged("ExpertMode");
            }
        }

        public ConnectionRouteType RouteType
        {
            get { return this._routeType; }
            set
            {
                this._routeType = value;
                OnPropertyChanged("RouteType");
            }
        }

        public string CurrentFileName { get; set; }

        public DateTime CreationDate
        {
            get { return this._creationDate; }
            set
            {
                this._creationDate = value;
                OnPropertyChanged("CreationDate");
            }
        }

        public DateTime ModificationDate
        {
            get { return this._modificationDate; }
            set
            {
                this._modificationDate = value;
                OnPropertyChanged("ModificationDate");
            }
        }
        public bool IsActiveViewOption(ViewOption viewOption)
        {
            // Throws KeyNotFoundException for an option that is not in the dictionary.
            // ToggleViewOption and SetViewOption ignore such options instead.
            return this._viewOptions[viewOption];
        }

        /// <summary>
        /// Toggles the state of a given view option if the option exists in dictionary.
        /// </summary>
        /// <param name="viewOption">ViewOption</param>
        public void ToggleViewOption(ViewOption viewOption)
        {
            bool state;
            if(this._viewOptions.TryGetValue(viewOption, out state))
                SetViewOption(viewOption, !state);
        }

        public void SetViewOption(ViewOption viewOption, bool active)
        {
            if (this._viewOptions.ContainsKey(viewOption))
            {
                // Only a real change is written and reported.
                if (this._viewOptions[viewOption] != active)
                {
                    this._viewOptions[viewOption] = active;
                    OnViewOptionChanged(viewOption);

                    // Once one capacity option is turned on, the three are exclusive: enabling one
                    // turns the other two off. The nested calls pass false and so never reach this
                    // switch, which keeps the recursion to one level. Each option that actually
                    // changes raises its own ViewOptionChanged.
                    if (active)
                        switch (viewOption)
                        {
                            case ViewOption.CoolingCapacity:
                                SetViewOption(ViewOption.CoolingAndHeatingCapacity, false);
                                SetViewOption(ViewOption.HeatingCapacity, false);
                                break;
                            case ViewOption.HeatingCapacity:
                                SetViewOption(ViewOption.CoolingAndHeatingCapacity, false);
                                SetViewOption(ViewOption.CoolingCapacity, false);
                                break;
                            case ViewOption.CoolingAndHeatingCapacity:
                                SetViewOption(ViewOption.CoolingCapacity, false);
                                SetViewOption(ViewOption.HeatingCapacity, false);
                                break;
                        }
                }
            }
        }

        private void OnViewOptionChanged(ViewOption viewOption)
        {
            // The changed option itself is passed as the sender, not this manager.
            ViewOptionChanged?.Invoke(viewOption, EventArgs.Empty);
        }
    }
}
