/*
 * Runs the main window. It builds the device palette from the unit catalogue and keeps one floor
 * tab for each floor registered with the PlanManager singleton. It listens to static plan, floor,
 * cooling-cycle and control-system events and refreshes the title, the cycle menus, the inspector
 * and the validation summary. Most commands bound in XAML forward to static handler classes, while
 * open, save, recent files, overlays, drag and drop and design-tool results are handled here.
 * State is shared through the static Instance, PlanManager.Instance and CoolingCycle.CurrentCycle.
 * The constructor must finish its subscriptions before Window_Loaded loads a startup plan, and a
 * failed unit-data load makes Window_Loaded close the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Misaro.Annotations;
using Misaro.BlackBoxCommunication;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Dialogs;
using Misaro.Documents;
using Misaro.Floorplan;
using Misaro.Floorplan.Controls;
using Misaro.Hvrf;
using Misaro.IO;
using Misaro.Plot;
using Misaro.Plot.Wrapper;
using Misaro.Printing;
using Misaro.Properties;
using Misaro.RemoteControlPanel.ViewModel;
using Misaro.Tools;
using Misaro.Tools.Controls;
using Misaro.Tracing;
using Misaro.TreePlan;
using Misaro.Utils;
using Misaro.Wiring.ViewModel;
using BelmeVan.Events;
using BelmeVan.Forms;

namespace Misaro
{
    public partial class WindowMain : INotifyPropertyChanged
    {
        /// <summary>
        /// Set on the first Loaded event, so a later Loaded event does not load the command-line
        /// plan a second time.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// True only when UnitDataProvider.LoadUnits threw in the constructor. The rest of the
        /// setup is then skipped, and Window_Loaded closes the window at once instead of running
        /// without unit data.
        /// </summary>
        private readonly bool _autoShutdown;
        /// <summary>
        /// Holds exactly the separator and menu items that AddRecentFilesToMenu inserted into the
        /// File menu. The next rebuild removes only these and leaves the fixed File items alone.
        /// </summary>
        private readonly List<object> _recentFileItems = new List<object>();
        /// <summary>
        /// Non-null only while the modal dialog of ShowValidationDialog is open.
        /// UpdateFromDesignToolResponse checks it to rewrite the open dialog when a new design-tool
        /// response arrives.
        /// </summary>
        private InfoConsoleDialog _validationDialog;
        /// <summary>
        /// Backing field for ControlSystems. Each entry pairs a control system with a copy of its
        /// cycle list, taken when UpdateCoolingCycleMenus last ran.
        /// </summary>
        private List<Tuple<ControlSystem, List<CoolingCycle>>> _controlSystems;
        /// <summary>
        /// Mouse position at the last press, relative to the window root. The cycle panel and the
        /// devices list share it, and their move handlers compare against it to decide when a drag
        /// starts.
        /// </summary>
        private Point _dragStart;

        /// <summary>
        /// Set in the constructor before InitializeComponent. Other code reaches the window through
        /// it, and PreselectFloors reads tabFloors through it.
        /// </summary>
        public static WindowMain Instance { get; private set; }

        public WindowMain()
        {
            // Makes every FrameworkElement format bound numbers and dates with the current UI
            // culture instead of the default en-US language. WPF throws when metadata for the same
            // type is overridden twice, so this constructor may run only once per process.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(
                    CultureInfo.CurrentUICulture.IetfLanguageTag)));

            // Assigned before InitializeComponent, so bindings created while the XAML loads
            // resolve against this window, and code reached during that load can already use
            // Instance.
            Instance = this;
            DataContext = this;

            // Created before the XAML loads, so the bound control starts with a live collection
            // that AddExternalSubConnectorButton can fill later.
            ContextRelatedItems = new ObservableCollection<object>();

            // Both zoom commands use the same step from the settings; zoom out passes it negated.
            ZoomInCommand = new RelayCommand(param => PlanManager.Instance.Zoom(Settings.Default.ZoomStep));
            ZoomOutCommand = new RelayCommand(param => PlanManager.Instance.Zoom(-Settings.Default.ZoomStep));
            ExportCommand = new RelayCommand(param => ExportPlan());

            // Creates the named controls used below, such as menuMain, mFileItem, tabFloors,
            // panelCycles and the tool bars. None of the following steps may move above this call.
            InitializeComponent();

            FitIntoScreen();

            // A Menu is a focus scope by default; turning that off makes the main menu share the
            // window's logical focus scope.
            FocusManager.SetIsFocusScope(menuMain, false);

            try
            {
                // Unit data must be loaded first, because BuildPlotButtons below reads the unit
                // catalogue from UnitDataProvider.
                UnitDataProvider.LoadUnits();
            }
            catch (Exception e)
            {
                // The error box is shown from a separate thread, so the constructor returns at
                // once. The early return leaves every subscription below unmade, and _autoShutdown
                // tells Window_Loaded to close the window.
                new Thread(() => ShowStartupException(e)).Start();
                _autoShutdown = true;
                return;
            }

            // Reached only after a successful load. From here the application ends when this
            // window closes, even if other windows are still open.
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // A control system must exist before the first cycle can be created in
            // ControlSystem.Current. CycleCreated is hooked before CreateCycle, so the startup
            // cycle already refreshes the cycle menus. The Startup context keeps
            // CoolingCycle_CycleCreated from opening the series dialog this early; Window_Loaded
            // asks for the series instead if the current cycle is empty.
            ControlSystem.CreateControlSystem();
            CoolingCycle.CycleCreated += CoolingCycle_CycleCreated;
            CoolingCycle.CreateCycle(ControlSystem.Current, CreationContext.Startup);
            // Fills DevicesByCategory and NonGroupedDevices for the device palette.
            BuildPlotButtons();

            // Needs mFileItem and mPrintItem from InitializeComponent, and inserts the stored
            // recent paths after the print entry.
            AddRecentFilesToMenu();
            // Adds the ground floor and its tab. When it ends up as the only floor, CreateFloor
            // also clears the plan's changed flag.
            InitFloorControl();

            InitViewOptionsMenu();

            // From here on the window follows its own input and the PlanManager, so the title,
            // inspector and floor tabs track plan changes, resets, loads and floor switches.
            KeyUp += WindowMain_KeyUp;
            Closing += WindowMain_Closing;
            LocationChanged += WindowMain_LocationChanged;
            SizeChanged += WindowMain_SizeChanged;

            PlanManager.Instance.PlanChanged += PlanManager_PlanChanged;
            PlanManager.Instance.BeginResetPlan += Instance_BeginResetPlan;
            PlanManager.Instance.PlanResetted += Instance_PlanResetted;
            PlanManager.Instance.CurrentFloorChanged += OnCurrentFloorChanged;
            PlanLoader.LoadPlanCompleted += PlanLoader_LoadPlanCompleted;

            // Creating, removing or regrouping control systems and cycles rebuilds ControlSystems.
            // CycleEvaluated feeds the status values and the validation icon.
            ControlSystem.ControlSystemCreated += ControlSystem_ControlSystemCreated;
            ControlSystem.ControlSystemRemoved += ControlSystem_ControlSystemRemoved;
            CoolingCycle.CycleRemoved += CoolingCycle_CycleRemoved;
            CoolingCycle.CurrentCycleChanged += CoolingCycle_CurrentCycleChanged;
            CoolingCycle.CycleEvaluated += OnCoolingCycleCycleEvaluated;
            CoolingCycle.ControlSystemChanged += OnCoolingCycleControlSystemChanged;

            InitCycleBar();
            UpdateCoolingCycleMenus();

            // FPManager is initialised before its change event is hooked; after that, every floor
            // plan change marks the plan as changed.
            FPManager.Init();
            FPManager.FloorPlanChanged += FPManager_FloorPlanChanged;

            // Each new indoor unit is checked for a free address, and selection changes of plot
            // elements drive the inspector.
            PlotElement.PlotElementCreated += PlotElement_PlotElementCreated;
            SelectionHelper.IsSelectedChanged += Element_IsSelectedChanged;

            // The debug and test buttons start collapsed.
            buttonDebugPrint.Visibility = Visibility.Collapsed;
            buttonShowOutdoorUnit.Visibility = Visibility.Collapsed;
            buttonResetTimings.Visibility = Visibility.Collapsed;
            buttonTestPrint.Visibility = Visibility.Collapsed;

            // The matching BackupManager.Cleanup runs in WindowMain_Closing once closing goes
            // ahead.
            BackupManager.Init();

            DebugButtons.Visibility = Visibility.Collapsed;

            // Silent start: with unsaved changes the updater is simply not launched, and no
            // message appears because forceMessage is false.
            StartUpdater(false);
            // The inspector starts on the project properties, the same item shown whenever no
            // supported element is selected.
            SetDefaultInspectorItem();
        }

        /// <summary>
        /// Builds the View menu in three parts. First comes one item per view option. Then come the
        /// fixed entries for part list, 3D view, remote control panel, tree view and the two
        /// connector modes. Last comes the final view-option item, moved behind them. Example:
        /// options A, B, C give A, B, the six fixed entries, then C. GetAllViewOptions must return
        /// at least one option, because Last throws on an empty list.
        /// </summary>
        private void InitViewOptionsMenu()
        {
            PlanManager planManager = PlanManager.Instance;
            ObservableCollection<MainMenuItemViewModelBase> items = new ObservableCollection<MainMenuItemViewModelBase>();
            foreach (ViewOption option in planManager.GetAllViewOptions())
            {
                items.Add(new ViewOptionsMenuItemViewModel(option));
            }
            MainMenuItemViewModelBase sep = items.Last();
            items.Remove(sep);
            
            items.Add(new MainMenuItemViewModel { Command = MisaroCommands.PartList, Header = "Teile-Liste ..." });
            items.Add(new MainMenuItemViewModel { Command = MisaroCommands.CmdPlan3D, Header = "3D-Ansicht ..." });
            items.Add(new MainMenuItemViewModel { Command = MisaroCommands.CmdRemoteControlPanel, Header = MisaroCommands.CmdRemoteControlPanel.Text });
            items.Add(new MainMenuItemViewModel { Command = MisaroCommands.TreeView, Header = MisaroCommands.TreeView.Text });
            items.Add(new MainMenuItemViewModel { Command = (ICommand)MisaroCommands.SetFreeConnectorMode, Header = Properties.Resources.Command_FreeConnectorMode });
            items.Add(new MainMenuItemViewModel { Command = (ICommand)MisaroCommands.SetOrthogonalConnectorMode, Header = Properties.Resources.Command_OrthogonalConnectorMode });
            items.Add(sep);

            // The whole collection is assigned at once, so the bound menu gets a single change
            // notification.
            ViewMenuItems = items;
        }

        /// <summary>
        /// Only shrinks the window when its XAML height exceeds the primary screen. Example: a
        /// 1200-pixel window on a 1080-pixel screen gets Height and MinHeight of 1030. Width is
        /// left unchanged.
        /// </summary>
        private void FitIntoScreen()
        {
            if (Height > SystemParameters.PrimaryScreenHeight)
            {
                Height = SystemParameters.PrimaryScreenHeight - 50;
                MinHeight = SystemParameters.PrimaryScreenHeight - 50;
            }
        }

        /// <summary>
        /// Runs the export dialog modally. DialogResult is nullable, so only an explicit true
        /// continues. The CSV and RTF checks are independent, so one confirmation can write both
        /// files, each to its own file name.
        /// </summary>
        private void ExportPlan()
        {
            var exportDialog = new ExportDialog();
            exportDialog.ShowDialog();
            if ((exportDialog.DialogResult != null) && (bool)exportDialog.DialogResult)
            {
                if (exportDialog.IsCsvChecked == true)
                {
                    var export = new ExportDocument();
                    export.ExportCsv(exportDialog.FileName, exportDialog.GetCsvOptions());
                }
                if (exportDialog.IsRtfChecked == true)
                {
                    var rtfExport = new RtfExport();
                    rtfExport.Export(exportDialog.RtfFileName);
                }
            }
        }

        /// <summary>
        /// Exposes the PlanManager singleton as an instance property, so XAML bindings against this
        /// DataContext can reach it.
        /// </summary>
        public PlanManager PlanManagerInstance
        {
            get { return PlanManager.Instance; }
        }

        public ICommand ZoomInCommand { get; set; }
        public ICommand ZoomOutCommand { get; set; }

        public ICommand ExportCommand { get; private set; }

        private IOverlayViewModel _currentOverlay;
        /// <summary>
        /// Every assignment raises PropertyChanged and then the static CurrentOverlayChanged event,
        /// even when the value is the same. The non-grouped device buttons are shown only while no
        /// overlay covers the floor view.
        /// </summary>
        public IOverlayViewModel CurrentOverlay
        {
            get => _currentOverlay;
            set
            {
                _currentOverlay = value;
                OnPropertyChanged();
                CurrentOverlayChanged?.Invoke(this, EventArgs.Empty);
                NonGroupedDevicesView.Visibility = _currentOverlay == null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private bool _conditionsVisible = true;
        public bool ConditionsVisible
        {
            get => _conditionsVisible;
            set
            {
                _conditionsVisible = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<ProductGroup> _devicesByCategory;
        public ObservableCollection<ProductGroup> DevicesByCategory
        {
            get => _devicesByCategory;
            set
            {
                _devicesByCategory = value;
                OnPropertyChanged();
            }
        }

        private ICollectionView _devicesByCategoryView;
        /// <summary>
        /// Set by BuildPlotButtons to the default view over DevicesByCategory, grouped by each
        /// group's Name.
        /// </summary>
        public ICollectionView DevicesByCategoryView
        {
            get => _devicesByCategoryView;
            set
            {
                _devicesByCategoryView = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<ElementSharedDataWrapper> _nonGroupedDevices;
        public ObservableCollection<ElementSharedDataWrapper> NonGroupedDevices
        {
            get => _nonGroupedDevices;
            set
            {
                _nonGroupedDevices = value;
                OnPropertyChanged();
            }
        }

        private string _deviceMenuNote;
        /// <summary>
        /// Set by OnCoolingCycleCycleEvaluated. It holds a note once the indoor-unit count of the
        /// current control system reaches the address range, and null otherwise.
        /// </summary>
        public string DeviceMenuNote
        {
            get { return _deviceMenuNote; }
            set { _deviceMenuNote = value; OnPropertyChanged(); }
        }

        private object _inspectorItem;
        /// <summary>
        /// The inspector panel's current view model. Replace it through SetInspectorItem, which
        /// calls Cleanup on the previous view model first.
        /// </summary>
        public object InspectorItem
        {
            get => _inspectorItem;
            set { _inspectorItem = value; OnPropertyChanged(); }
        }

        private ObservableCollection<object> _contextRelatedItems;
        /// <summary>
        /// Holds the ExternalSubConnectorCounterPart entries added by
        /// AddExternalSubConnectorButton. Dragging one of them from the devices list selects the
        /// sub-connector create tool.
        /// </summary>
        public ObservableCollection<object> ContextRelatedItems
        {
            get => _contextRelatedItems;
            set { _contextRelatedItems = value; OnPropertyChanged(); }
        }

        private ObservableCollection<MainMenuItemViewModelBase> _viewMenuItems;
        public ObservableCollection<MainMenuItemViewModelBase> ViewMenuItems
        {
            get => _viewMenuItems;
            set
            {
                _viewMenuItems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Runs on the thread started by the constructor, and puts the load error and the shutdown
        /// note on separate lines.
        /// </summary>
        private void ShowStartupException(Exception e)
        {
            MsgBox.ShowError(string.Format("{0}\n{1}", e.Message, Properties.Resources.Note_shutDown));
        }

        /// <summary>
        /// Rebuilds the recent-file entries of the File menu. The previous entries are removed
        /// first, one at a time from the front of _recentFileItems, with their Click handlers
        /// unhooked. Then a separator and one item per stored path go right after the print item.
        /// If the setting is empty or the menu has no print item, the old entries are still removed
        /// but nothing is added.
        /// </summary>
        private void AddRecentFilesToMenu()
        {
            while (_recentFileItems.Count > 0)
            {
                var item = _recentFileItems[0];
                if (item != null && mFileItem.Items.Contains(item))
                {
                    if (item is MenuItem mi) mi.Click -= recentFilesItem_Click;
                    mFileItem.Items.Remove(item);
                }
                _recentFileItems.RemoveAt(0);
            }

            if (Settings.Default.RecentFiles != "")
            {
                var indexOfPrintMenu = mFileItem.Items.IndexOf(mPrintItem);
                if (indexOfPrintMenu != -1)
                {
                    // Split returns at most ten parts. UpdateRecentFiles stores no more than ten
                    // paths, so each part normally holds one path.
                    var recentFiles = Settings.Default.RecentFiles.Split(new[] {';'}, 10);

                    if (recentFiles.Length > 0)
                    {
                        var seI = new Separator();
                        // The pre-increment puts the separator directly below the print item and
                        // each path below the previous one, so the stored order is kept.
                        mFileItem.Items.Insert(++indexOfPrintMenu, seI);
                        _recentFileItems.Add(seI);

                        foreach (var item in recentFiles)
                        {
                            var menuItem = new MenuItem();
                            var itemLen = item.Length;
                            // Long paths keep only their last 80 characters. Example: a
                            // 100-character path shows as "... " followed by characters 20 to 99.
                            // A path of 83 characters or fewer shows whole.
                            menuItem.Header = itemLen > 83 ? string.Format("... {0}", item.Substring(itemLen - 80, 80)) : item;
                            // The full path is kept in Tag because the header may be shortened;
                            // recentFilesItem_Click opens the Tag value.
                            menuItem.Tag = item;
                            menuItem.Click += recentFilesItem_Click;

                            mFileItem.Items.Insert(++indexOfPrintMenu, menuItem);
                            _recentFileItems.Add(menuItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the given path to the front, drops duplicates and empty parts, and keeps at most
        /// ten paths. Example: stored "a;b;c" plus "b" gives "b;a;c". The comparison is exact and
        /// case-sensitive. The setting is saved at once and the menu is rebuilt.
        /// </summary>
        public void UpdateRecentFiles(string filenameToAdd)
        {
            var recentFiles = Settings.Default.RecentFiles.Split(';');
            var files = new List<string> {filenameToAdd};
            foreach (var file in recentFiles)
            {
                if (!files.Contains(file) && file != "")
                    files.Add(file);
            }
            // Join with start index 0 and count Min(Count, 10) writes only the first ten entries;
            // the eleventh and later paths fall off.
            Settings.Default.RecentFiles = string.Join(";", files.ToArray(), 0, Math.Min(files.Count, 10));
            Settings.Default.Save();
            AddRecentFilesToMenu();
        }

        /// <summary>
        /// Any floor plan change marks the whole plan as changed, which enables Save and makes the
        /// save prompt appear.
        /// </summary>
        private void FPManager_FloorPlanChanged(object sender, EventArgs e)
        {
            PlanManager.Instance.IsChangedPlan = true;
        }

        /// <summary>
        /// Launches the external updater from the application base folder. With unsaved changes it
        /// does nothing: a call from the menu (forceMessage true) asks the user to save first,
        /// while the startup call stays silent. A missing updater file also means nothing happens.
        /// </summary>
        private void StartUpdater(bool forceMessage)
        {
            if (PlanManager.Instance.IsChangedPlan)
            {
                if(forceMessage)
                    MsgBox.ShowInfo(Properties.Resources.Note_SaveBeforeUpdate);
                return;
            }

            var cmd = KlimaConfig.ApplicationBaseDir + Settings.Default.UpdaterFileName;
            if (File.Exists(cmd))
            {
                var p = new Process();
                p.StartInfo.FileName = cmd;
                // Passes five quoted arguments: the update URL, this assembly's version, this
                // process ID, the application name and forceMessage, which formats as "True" or
                // "False".
                p.StartInfo.Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"", Settings.Default.UpdateURL,
                    Assembly.GetExecutingAssembly().GetName().Version, Process.GetCurrentProcess().Id, Settings.Default.AppName,
                    forceMessage);

                // If the updater process fails to start, the error is ignored and the window
                // carries on.
                try
                {
                    p.Start();
                }
                catch
                {
                }
            }
        }

        private void InitFloorControl()
        {
            CreateDefaultFloor();
        }

        /// <summary>
        /// Marks the click handled, so it does not bubble on to the tab control or the window.
        /// </summary>
        private void newTabButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Loads the file named by the first command-line argument; args[0] is the program path.
        /// Returns true only once a valid file has been handed to PlanLoader. A missing file
        /// returns false silently. An existing file that fails FileFormat.CheckValidity shows an
        /// error naming the file and returns false.
        /// </summary>
        private bool LoadStartupPlan()
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                var filename = args[1];

                if (File.Exists(filename))
                {
                    if (FileFormat.CheckValidity(filename))
                    {
                        var loader = new PlanLoader();
                        loader.LoadPlan(filename, false);
                        return true;
                    }
                    MsgBox.ShowError(Properties.Resources.Error_CorruptFile+Environment.NewLine + filename, Properties.Resources.Translation_Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the ground floor, named from the resources. On a plan with no floors,
        /// CreateFloor also clears the changed flag.
        /// </summary>
        public void CreateDefaultFloor()
        {
            CreateFloor(Properties.Resources.Abbreviation_GroundFloor, Properties.Resources.Translation_GroundFloor);
        }

        /// <summary>
        /// Wraps a floor in a FloorContainer sized to its drawing area, registers it with the
        /// PlanManager and adds a tab for it. The tab header is bound to FloorName, so later
        /// renames show in the tab; the name and description are set after binding and so go
        /// through it. FloorDestroyed later removes the tab. The new tab is selected even when
        /// setCurrent is false.
        /// </summary>
        public void AddFloor(Floor floor, string floorName, string floorDescription, bool setCurrent = true)
        {
            var cont = new FloorContainer
            {
                Margin = new Thickness(0),
                Width = floor.DrawingAreaWidth,
                Height = floor.DrawingAreaHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                Floor = floor,
            };

            // Registration comes before the tab exists, so PlanManager.Floors already holds the
            // floor when the tab is added and selected.
            PlanManager.Instance.AddFloor(floor, setCurrent);

            var ti = new TabItem
            {
                Content = cont
            };
            tabFloors.Items.Add(ti);
            var bind = new Binding
            {
                Source = floor,
                Path = new PropertyPath("FloorName")
            };
            ti.SetBinding(HeaderedContentControl.HeaderProperty, bind);
            // The tab reuses the floor's own context menu.
            ti.ContextMenu = floor.ContextMenu;

            floor.FloorName = floorName;
            floor.FloorDescription = floorDescription;

            floor.FloorDestroyed += floor_FloorDestroyed;

            tabFloors.SelectedItem = ti;
        }

        /// <summary>
        /// A new floor copies the floor height and custom area size of the last floor. The first
        /// floor gets the default area size from the settings and a height of 0.
        /// </summary>
        private void CreateFloor(string floorName, string floorDescription)
        {
            double floorHeight = 0;
            double personModuleLength = 0;
            double personModuleHeight = 0;

            if (PlanManager.Instance.Floors.Count > 0)
            {
                var lastFloor = PlanManager.Instance.Floors.Last();
                floorHeight = lastFloor.FloorHeight;
                personModuleLength = lastFloor.CustomFloorAreaWidthMeters;
                personModuleHeight = lastFloor.CustomFloorAreaHeightMeters;
            }
            else
            {
                personModuleLength = Settings.Default.DefaultFloorAreaWidthMeters;
                personModuleHeight = Settings.Default.DefaultFlooAreaHeightMeters;
            }

            var floor = new Floor(personModuleLength, personModuleHeight);
            AddFloor(floor, floorName, floorDescription);
            // The height is set after AddFloor, so the floor is already registered when
            // DistanceToLowerFloor changes.
            floor.DistanceToLowerFloor = floorHeight;

            // A plan whose only floor was just created counts as unchanged, so startup and New do
            // not trigger the save prompt.
            if (PlanManager.Instance.Floors.Count == 1)
                PlanManager.Instance.IsChangedPlan = false;
        }

        /// <summary>
        /// Clones a floor only when it belongs to the current plan; a null or foreign floor is
        /// ignored. The clone keeps the source's name and description, and its tab becomes
        /// selected.
        /// </summary>
        public Floor DuplicateFloor(Floor floorToDuplicate)
        {
            if (floorToDuplicate != null && PlanManager.Instance.Floors.Contains(floorToDuplicate))
            {
                var duplicateFloor = floorToDuplicate.Clone();
                AddFloor(duplicateFloor, duplicateFloor.FloorName, duplicateFloor.FloorDescription);
            }
            return null;
        }

        /// <summary>
        /// Unhooks itself, finds the destroyed floor's tab, cleans up its container and removes the
        /// tab, then selects the tab to its left. Example: removing the third of four tabs selects
        /// the second; removing the first selects the new first tab. If no tab matches, the first
        /// tab is selected.
        /// </summary>
        private void floor_FloorDestroyed(object sender, EventArgs e)
        {
            var floor = (Floor)sender;
            floor.FloorDestroyed -= floor_FloorDestroyed;

            int tabSelectIndex = 0;
            for (int i = 0; i < tabFloors.Items.Count; i++)
            {
                var tabItem = (TabItem)tabFloors.Items[i];
                var fc = tabItem.Content as FloorContainer;
                if (fc != null && fc.Floor == floor)
                {
                    fc.Cleanup();

                    // Content is cleared before removal so the container is detached from the tab.
                    tabItem.Content = null;
                    tabFloors.Items.Remove(tabItem);

                    tabSelectIndex = i - 1;
                    break;
                }
            }

            if (tabFloors.Items.Count > 0)
                tabFloors.SelectedItem = tabFloors.Items[Math.Max(tabSelectIndex, 0)];
        }

        /// <summary>
        /// Builds the device palette from the unit catalogue: seven groups go into
        /// DevicesByCategory and three fixed entries into NonGroupedDevices. Most sources keep only
        /// entries whose Archive is Default.
        /// </summary>
        private void BuildPlotButtons()
        {
            var categories = new ObservableCollection<ProductGroup>();

            //indoor units
            var indoorUnitDatas = UnitDataProvider.GetIndoorUnitsAll(true)
                .Where(iu => iu.IsPlottableElement && iu.Series == LesSeries.VRF)
                .GroupBy(iu => new {iu.UnitName, iu.UnitType, iu.PipingCode})
                .Distinct()
                .Select(g => g.All(u => u.ModelMenuIndex <= 0) 
                    ? g.First()
                    : g.OrderBy(u => u.ModelMenuIndex).First())
                .OrderBy(iu => iu.Series).ToList();
            // The first group lists plottable LesSeries.VRF indoor units, one per name, type and
            // piping code. If no entry in such a set has a ModelMenuIndex above 0, the first entry
            // is taken; otherwise the entry with the smallest ModelMenuIndex wins. Example:
            // indices 3 and 1 give the entry with 1. Indices 0 and 2 give the entry with 0,
            // because the ordering includes non-positive values.
            var pg = new ProductGroup {Name = "Innengeräte (City Multi VRF)", GroupLevel = 2, ProductCategory = ProductCategories.IndoorUnits};
            categories.Add(pg);
            var lModels = new ObservableCollection<ElementSharedDataWrapper>();
            foreach (var indoorUnitData in indoorUnitDatas)
            {
                var sharedData = ElementSharedDataWrapper.Create(indoorUnitData);
                // Piping code "P" shows the bare unit name, or an empty string if the name is
                // null. Any other code is appended, so unit "X" with code "Y" is listed as "X
                // (Y)".
                sharedData.Name = indoorUnitData.PipingCode == "P"
                    ? indoorUnitData.UnitName ?? ""
                    : indoorUnitData.UnitName + " (" + indoorUnitData.PipingCode + ")";
                lModels.Add(sharedData);
            }

            //hydro units
            var hydroUnits = UnitDataProvider.GetHydroUnits().Where(m => m.Archive == ArchiveStatus.Default).ToList();
            // Hydro units go into the same list as the VRF indoor units and so appear in that
            // group.
            foreach (var hydroUnit in hydroUnits)
            {
                lModels.Add(ElementSharedDataWrapper.Create(hydroUnit));
            }

            pg.Devices = lModels;

            //indoor units (M and Mr. Slim)
            var indoorUnitMDatas = UnitDataProvider.GetIndoorUnitsAll(true)
                .Where(iu => iu.IsPlottableElement && (iu.Series == LesSeries.M || iu.Series == LesSeries.MrSlim))
                .GroupBy(iu => new { iu.UnitName, iu.UnitType })
                .Distinct()
                .Select(g => g.First())
                .OrderBy(iu => iu.Series).ToList();
            // The second indoor-unit group takes LesSeries.M and MrSlim units, grouped only by
            // name and type. The first entry of each set is kept, with no menu-index ordering.
            pg = new ProductGroup {Name = "Innengeräte (M / Mr. Slim)", GroupLevel = 2, ProductCategory = ProductCategories.IndoorUnits};
            categories.Add(pg);
            lModels = new ObservableCollection<ElementSharedDataWrapper>();
            foreach (var indoorUnitData in indoorUnitMDatas)
            {
                var sharedData = ElementSharedDataWrapper.Create(indoorUnitData);
                sharedData.Name = string.Format("{0}", indoorUnitData.UnitName);
                lModels.Add(sharedData);
            }

            //branch boxes
            var branchBoxes = UnitDataProvider.GetBranchBoxes().Where(m => m.Archive == ArchiveStatus.Default).ToList();
            // Branch boxes are added to the second indoor-unit group.
            foreach (var branchBox in branchBoxes)
            {
                lModels.Add(ElementSharedDataWrapper.Create(branchBox));
            }

            pg.Devices = lModels;

            //outdoor units
            var outdoorUnitDatas = UnitDataProvider.GetOutdoorUnitsAll().Where(ou => ou.Archive == ArchiveStatus.Default)
                .GroupBy(u => new {u.ModelName, u.Efficiency})
                .Select(g => g.First())
                .ToList();
            // One outdoor unit per model name and efficiency, shown as "model (efficiency)".
            pg = new ProductGroup { Name = "Außengeräte", GroupLevel = 2, ProductCategory = ProductCategories.OutdoorUnits };
            categories.Add(pg);
            lModels = new ObservableCollection<ElementSharedDataWrapper>();
            foreach (var outdoorUnitData in outdoorUnitDatas)
            {
                var sharedData = ElementSharedDataWrapper.Create(outdoorUnitData);
                sharedData.Name = string.Format("{0} ({1})", outdoorUnitData.ModelName, outdoorUnitData.Efficiency);
                lModels.Add(sharedData);
            }
            pg.Devices = lModels;

            //bc controllers
            var bcData = UnitDataProvider.GetAllBCs().Where(bc => bc.Archive == ArchiveStatus.Default).ToList();
            // BC controllers keep the names that ElementSharedDataWrapper.Create gives them.
            pg = new ProductGroup {Name = "BC Controller", GroupLevel = 2, ProductCategory = ProductCategories.BCs};
            categories.Add(pg);
            lModels = new ObservableCollection<ElementSharedDataWrapper>();
            foreach (var bcDataInstance in bcData)
            {
                lModels.Add(ElementSharedDataWrapper.Create(bcDataInstance));
            }
            pg.Devices = lModels;

            //multitpieces
            var multiTPieces = UnitDataProvider.GetMultiTPieces().Where(m => m.Archive == ArchiveStatus.Default).ToList();
            // Multi distributors show their short name and port count, for example "ABC (4x)" for
            // four ports.
            pg = new ProductGroup {Name = "Multi-Verteiler", GroupLevel = 1, ProductCategory = ProductCategories.MultiTPieces};
            categories.Add(pg);
            lModels = new ObservableCollection<ElementSharedDataWrapper>();
            foreach (var multiTPieceData in multiTPieces)
            {
                var sharedData = ElementSharedDataWrapper.Create(multiTPieceData);
                sharedData.Name = string.Format("{0} ({1}x)", multiTPieceData.ShortName, multiTPieceData.NumPorts);
                lModels.Add(sharedData);
            }
            pg.Devices = lModels;

            //remote controllers
            var remoteControllers = UnitDataProvider.GetRemoteControlsSystem().Where(d => d.Archive == ArchiveStatus.Default).ToList();
            // Controllers with a MenuIndex above 0 come first in index order, then the rest in
            // catalogue order. Example: indices 0, 3, 1, -1 are listed as 1, 3, 0, -1.
            pg = new ProductGroup {Name = "System-Fernbedienungen", GroupLevel = 1, ProductCategory = ProductCategories.SystemRCs};
            categories.Add(pg);
            lModels = new ObservableCollection<ElementSharedDataWrapper>();
            foreach (var rc in remoteControllers.Where(r => r.MenuIndex > 0).OrderBy(r => r.MenuIndex)
                .Concat(remoteControllers.Where(r => r.MenuIndex <= 0)))
            {
                lModels.Add(ElementSharedDataWrapper.Create(rc));
            }
            pg.Devices = lModels;

            //device controllers
            var deviceControllers = UnitDataProvider.GetRemoteControlsDevice().Where(d => d.Archive == ArchiveStatus.Default && d.Status == DeviceStatus.Enabled)
                .ToList();
            // Local remote controls must also have Status Enabled, and are ordered by the same
            // rule as the system remote controls.
            pg = new ProductGroup { Name = "Lokale Fernbedienungen", GroupLevel = 1, ProductCategory = ProductCategories.DeviceRCs };
            categories.Add(pg);
            lModels = new ObservableCollection<ElementSharedDataWrapper>();
            foreach (var rc in deviceControllers.Where(r => r.MenuIndex > 0).OrderBy(r => r.MenuIndex)
                .Concat(deviceControllers.Where(r => r.MenuIndex <= 0)))
            {
                lModels.Add(ElementSharedDataWrapper.Create(rc));
            }
            pg.Devices = lModels;

            DevicesByCategory = categories;
            // The default view is shared with any control bound to the same collection. Grouping
            // by Name gives each ProductGroup its own header, because the group names all differ.
            DevicesByCategoryView = CollectionViewSource.GetDefaultView(DevicesByCategory);
            DevicesByCategoryView.GroupDescriptions.Add(new PropertyGroupDescription("Name"));

            //non-grouped devices
            lModels = new ObservableCollection<ElementSharedDataWrapper>();
            // The T-piece button wraps the first entry of AllTpieces, which must not be empty. The
            // two connector buttons wrap freshly created data objects.
            lModels.Add(new ElementSharedDataWrapper(TPieceSharedData.AllTpieces.First()) { Name = "T-Stück" });
            lModels.Add(new ElementSharedDataWrapper(new ExternalConnectorData()));
            lModels.Add(new ElementSharedDataWrapper(new ExternalSubConnectorData()));
            NonGroupedDevices = lModels;
        }

        /// <summary>
        /// Filter predicate: anything that is not a ProductGroup passes; a ProductGroup passes only
        /// while IsVisible is true.
        /// </summary>
        private bool VisibilityFilter(object obj)
        {
            var pg = obj as ProductGroup;
            return pg == null || pg.IsVisible;
        }

        /// <summary>
        /// Puts a headline-and-body tooltip on a control and keeps it visible for 60000 ms, one
        /// minute.
        /// </summary>
        private void InitToolTip(Control c, string headline, string body)
        {
            var tt = new KPToolTip
            {
                Headline = headline,
                Body = body
            };
            c.ToolTip = tt;
            ToolTipService.SetShowDuration(c, 60000);
        }

        /// <summary>
        /// Adds a counterpart button for a placed external sub-connector. Null is ignored, and
        /// duplicates are not checked.
        /// </summary>
        public void AddExternalSubConnectorButton(PlotElementExternalSubConnector targetData)
        {
            if (targetData != null)
                ContextRelatedItems.Add(new ExternalSubConnectorCounterPart(targetData));
        }

        /// <summary>
        /// Removes every counterpart whose FirstPart is the same reference as targetData. The
        /// matches are copied with ToList first, because removing items while enumerating the
        /// ObservableCollection would throw.
        /// </summary>
        public void RemoveExternalSubConnectorButton(object targetData)
        {
            var btnsToRemove = ContextRelatedItems.OfType<ExternalSubConnectorCounterPart>()
                .Where(i => i.FirstPart == targetData)
                .ToList();
            if (btnsToRemove.Any())
                foreach (var btn in btnsToRemove)
                    ContextRelatedItems.Remove(btn);
        }

        private void InitCycleBar()
        {
        }

        /// <summary>
        /// Close raises Closing, so WindowMain_Closing still asks about unsaved changes and can
        /// cancel.
        /// </summary>
        private void CloseApplication()
        {
            Close();
        }

        /// <summary>
        /// Called on every PlanChanged event, so the title follows the project name and the changed
        /// flag.
        /// </summary>
        public void SetTitle()
        {
            // An asterisk marks unsaved changes, e.g. "Haus* - easyMISARO".
            if (PlanManager.Instance != null)
                Title = string.Format("{0}{1} - easyMISARO", PlanManager.Instance.ProjectName, PlanManager.Instance.IsChangedPlan ? "*" : "");
        }

        /// <summary>
        /// This Function opens an existing project-file.
        /// </summary>
        private void OpenProjectFile(string filename)
        {
            //load project
            var planLoader = new PlanLoader();
            // After loading, SetDefaultToolBar hides all tool bars and puts the current floor back
            // into plot editing, unless it is in visual completion.
            planLoader.LoadPlan(filename);
            SetDefaultToolBar();
        }

        /// <summary>
        /// Returns false only when the user cancels. OK opens the chosen file; any other result
        /// returns true without loading anything. Both ".ekp" and ".kpml" files are listed.
        /// </summary>
        public bool ShowOpenDialog()
        {
            var dlg = new System.Windows.Forms.OpenFileDialog {DefaultExt = ".ekp", Filter = "easyMISARO Projekt (.ekp;.kpml)|*.ekp;*.kpml"};

            switch (dlg.ShowDialog())
            {
                case System.Windows.Forms.DialogResult.OK:
                    OpenProjectFile(dlg.FileName);
                    break;
                case System.Windows.Forms.DialogResult.Cancel:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// For a plan that was never saved, suggests the project name plus the default extension;
        /// otherwise suggests the current path. Returns true only when the user confirmed and the
        /// plan was saved and recorded as the current file.
        /// </summary>
        private static bool ShowSaveDialog()
        {
            var dlg = new System.Windows.Forms.SaveFileDialog
                {
                    FileName =
                        PlanManager.Instance.ProjectFilename == ""
                            ? (PlanManager.Instance.ProjectName) + Settings.Default.DefaultMisaroFileExtension
                            : PlanManager.Instance.ProjectFilename,
                    DefaultExt = Settings.Default.DefaultMisaroFileExtension,
                    Filter = string.Format("{0} {1} ({2})|*{2}", Settings.Default.AppName, Properties.Resources.Translation_Project,
                    Settings.Default.DefaultMisaroFileExtension)
                };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var planLoader = new PlanLoader();
                planLoader.SavePlan(dlg.FileName);
                PlanManager.Instance.CurrentFileName = dlg.FileName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prints the current floor element as a visual, using the application name as the job
        /// description.
        /// </summary>
        private void PrintPlan()
        {
            var pdialog = new PrintDialog();
            if (pdialog.ShowDialog().GetValueOrDefault())
            {
                pdialog.PrintVisual(PlanManager.Instance.CurrentFloor, Settings.Default.AppName);
            }
        }

        /// <summary>
        /// Contract for callers: true means go on (nothing unsaved, the user chose not to save, or
        /// the save completed); false means stop. Yes goes on only if the save dialog is confirmed,
        /// and Cancel stops. Any other result falls through to true.
        /// </summary>
        public static bool AskForSaveAndNextAction()
        {
            if (PlanManager.Instance.IsChangedPlan)
            {
                switch (MsgBox.ShowConfirmation(Properties.Resources.Question_SaveProject, Properties.Resources.Caption_Note))
                {
                    case MsgBoxResult.Yes:
                        return ShowSaveDialog();
                    case MsgBoxResult.No:
                        return true;
                    case MsgBoxResult.Cancel:
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the current floor's display mode and the visible tool bar. toolBarFloorPlan selects
        /// floor-plan editing; anything else, including null, selects plot editing unless the floor
        /// is in visual completion. Null hides all tool bars. A non-null tool bar is shown, and the
        /// others hidden, only when its parent is a Grid that contains it; otherwise visibility
        /// stays as it was. CurrentFloor must not be null.
        /// </summary>
        public void SetCurrentToolBar(FrameworkElement toolBar = null)
        {
            // determine current editing mode of floor
            if (toolBar == toolBarFloorPlan)
            {
                PlanManager.Instance.CurrentFloor.DisplayMode = FloorDisplayMode.EditFloorPlan;
            }
            else if(PlanManager.Instance.CurrentFloor.DisplayMode != FloorDisplayMode.VisualCompletion)
            {
                PlanManager.Instance.CurrentFloor.DisplayMode = FloorDisplayMode.EditPlot;
            }

            // switch display of tool bars
            if (toolBar == null)
            {
                foreach (var ui in ToolBarContainer.Children.OfType<UIElement>())
                {
                    ui.Visibility = Visibility.Collapsed;
                }
            }
            else if (toolBar?.Parent is Grid parent && parent.Children.Contains(toolBar))
            {
                foreach (var ui in ToolBarContainer.Children.OfType<UIElement>())
                {
                    ui.Visibility = Visibility.Collapsed;
                }
                toolBar.Visibility = Visibility.Visible;
            }
        }

        public void SetDefaultToolBar()
        {
            SetCurrentToolBar();
        }

        /// <summary>
        /// Source for the cycle bar. Each tuple pairs a control system with its cycles, and panels
        /// bound to a tuple read Item1 when something is dropped on them or they are clicked.
        /// </summary>
        public List<Tuple<ControlSystem, List<CoolingCycle>>> ControlSystems
        {
            get => _controlSystems;
            set
            {
                _controlSystems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Exposes the PointerMessage singleton to XAML bindings.
        /// </summary>
        public PointerMessage PointerMessage
        {
            get { return PointerMessage.Instance; }
        }

        /// <summary>
        /// Takes a fresh snapshot of every control system, each with a copied cycle list. Because
        /// the lists are copies, every create, remove or regroup handler must call this again for
        /// the menus to change. The new list is assigned whole, which raises one PropertyChanged.
        /// </summary>
        private void UpdateCoolingCycleMenus()
        {
            var controlSystems = new List<Tuple<ControlSystem, List<CoolingCycle>>>();
            foreach (var controlSystem in ControlSystem.ControlSystems)
            {
                controlSystems.Add(new Tuple<ControlSystem, List<CoolingCycle>>(controlSystem,
                    controlSystem.Cycles.ToList()));
            }
            ControlSystems = controlSystems;
        }

        /// <summary>
        /// Shows the last design-tool request and response in a modal console. Without a response,
        /// it only writes a log entry. The extra button reruns the tool with the current request,
        /// and the export text is the request XML. Exceptions while building or showing the dialog
        /// are caught and dropped.
        /// </summary>
        private void ShowDesignToolResultDetails()
        {
            try
            {
                var response = DesignToolInterface.Response;
                if(response == null)
                {
                    ErrorLogger.WriteError("New Design Tool is not (yet) running!");
                    return;
                }

                var dlg = new InfoConsoleDialog(new InfoDialogSaveOptions(InfoDialogSaveOptions.InfoDialogContentFormat.Xml, "DesignToolRequest"))
                {
                    Owner = this,
                    Title = $"New Design Tool - {Properties.Resources.Translation_NewDesignToolLastRequest}"
                };
                dlg.AdditionalButtons.Add(new Tuple<string, ICommand>(Properties.Resources.Button_RunDesignToolWithCurrentRequest, new RelayCommand((p) =>
                {
                    DesignToolInterface.RunDesignToolWithCurrentRequest();
                })));
                dlg.WriteHeadline($"{DesignToolInterface.LastResponseTimestamp.ToLongTimeString()}, Error Code {response.ErrorCode}");
                dlg.WriteSubHeadline("Request XML");
                dlg.WriteLine(response.RequestXml);
                dlg.WriteSubHeadline("Response XML");
                dlg.WriteLine(response.ResponseXml);
                dlg.ExportText = response.RequestXml;
                dlg.ShowDialog();
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// The tooltip is rebuilt each time it opens, so the part count reflects the cycle's
        /// current PlotElements.
        /// </summary>
        private void rbCylce_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (sender is RadioButton rb)
                if (rb.DataContext is CoolingCycle cycle)
                {
                    var numPlotElements = cycle.PlotElements.Count;
                    var tip = new KPToolTip
                    {
                        Headline = cycle.Name,
                        Body = $"{Properties.Resources.Label_ConstituentParts} {numPlotElements}",
                    };
                    rb.ToolTip = tip;
                }
        }

        /// <summary>
        /// Opens the path from the item's Tag after the save prompt. If the prompt is cancelled,
        /// the current plan stays open.
        /// </summary>
        private void recentFilesItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
                if (menuItem.Tag is string filepath)
                    if (AskForSaveAndNextAction())
                        OpenProjectFile(filepath);
        }

        /// <summary>
        /// Shows the series dialog centred on this window, then copies its Series and
        /// PreferredRefrigerant into the cycle after it closes.
        /// </summary>
        private void SelectSeries(CoolingCycle cycle)
        {
            var seriesSelectionDialog = new SeriesSelectionDialog
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            seriesSelectionDialog.ShowDialog();

            cycle.Series = seriesSelectionDialog.Series;
            cycle.PreferredRefrigerant = seriesSelectionDialog.PreferredRefrigerant;
        }

        /// <summary>
        /// Only cycles created in the Default context ask for a series. The startup cycle skips it
        /// and is asked in Window_Loaded if it is empty. Every creation rebuilds the cycle menus.
        /// </summary>
        private void CoolingCycle_CycleCreated(object sender, CycleCreatedEventArgs e)
        {
            if (e.Context == CreationContext.Default)
            {
                SelectSeries(sender as CoolingCycle);
            }

            UpdateCoolingCycleMenus();
        }

        private void CoolingCycle_CycleRemoved(object sender, EventArgs e)
        {
            UpdateCoolingCycleMenus();
        }

        private void ControlSystem_ControlSystemRemoved(object sender, EventArgs e)
        {
            UpdateCoolingCycleMenus();
        }

        private void ControlSystem_ControlSystemCreated(object sender, EventArgs e)
        {
            UpdateCoolingCycleMenus();
        }

        /// <summary>
        /// Checks the radio button whose DataContext is the new current cycle, stopping at the
        /// first match, then revalidates that cycle. CurrentCycle must not be null here.
        /// </summary>
        private void CoolingCycle_CurrentCycleChanged(object sender, EventArgs e)
        {
            CoolingCycle cycle = CoolingCycle.CurrentCycle;

            foreach (var item in panelCycles.Children)
            {
                var rb = item as RadioButton;
                if (rb != null && rb.DataContext == cycle)
                {
                    rb.IsChecked = true;
                    break;
                }
            }

            cycle.UpdateValidation();
        }

        /// <summary>
        /// Runs the startup sequence in order. It closes the window if unit data failed, brings the
        /// window forward and loads the command-line plan once. It then asks for a series if the
        /// current cycle is empty, validates that cycle, initialises HVRF support and resets the
        /// inspector. Only after that is the design tool started. Its menu appears and its
        /// responses are handled only when its state is not NotAvailable, and a first validation is
        /// requested at once.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_autoShutdown)
            {
                CloseApplication();
                return;
            }

            Activate();

            if (!_isLoaded)
            {
                LoadStartupPlan();
                _isLoaded = true;
            }

            CoolingCycle cycle = CoolingCycle.CurrentCycle;
            if (cycle != null)
            {
                if (cycle.IsEmpty)
                {
                    SelectSeries(cycle);
                }

                cycle.UpdateValidation();
            }

            HvrfInitializer.Initialize();

            SetDefaultInspectorItem();

            await DesignToolInterface.Initialize();
            if (DesignToolInterface.ServerState != DesignToolServerState.NotAvailable)
            {
                mDesignTool.Visibility = Visibility.Visible;
                DesignToolInterface.ResponseReceived += OnDesignToolResponseReceived;

                await DesignToolInterface.ValidatePlan();
            }
            else
            {
                mDesignTool.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Closing is cancelled when the user cancels the save prompt or the save dialog. Backups,
        /// plan resources and the design-tool connection are released only when the window really
        /// closes.
        /// </summary>
        private void WindowMain_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !AskForSaveAndNextAction();

            if (!e.Cancel)
            {
                BackupManager.Cleanup();
                PlanManager.Instance.CleanResources();
                DesignToolInterface.Cleanup();
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Forwards left-button releases that bubble up to the window to the current tool.
        /// </summary>
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnWindowMouseLeftUp(this, e);
        }

        /// <summary>
        /// The PlanManager sees every key first; Shift+F11 also opens the dialog listing all units.
        /// </summary>
        private void WindowMain_KeyUp(object sender, KeyEventArgs e)
        {
            PlanManager.Instance.HandleKeyUpEvent(sender, e);
            
            if (e.Key == Key.F11 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                var dlg = new AllUnitsDialog{Owner=this};
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Moving or resizing the window hides any message shown by Notifier.
        /// </summary>
        private void WindowMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Notifier.HideMessage();
        }

        private void WindowMain_LocationChanged(object sender, EventArgs e)
        {
            Notifier.HideMessage();
        }

        /// <summary>
        /// Maps a dragged catalogue object or type name to a tool type, then hands the object to
        /// the current tool as its options. Null does nothing. Unknown types and unknown strings
        /// leave the tool type unchanged but still set the options. The type is set first, so
        /// ToolOptions goes to whichever tool is current after the change.
        /// </summary>
        private void ActivateCreateTool(object data)
        {
            switch (data)
            {
                case null:
                    return;
                case IndoorUnitData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.INDOOR_UNIT;
                    break;
                case MultiTPieceData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.MULTI_TPIECE;
                    break;
                case BCData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.BC_CONTROLLER;
                    break;
                case BranchBoxData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.BRANCH_BOX;
                    break;
                case HydroUnitData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.HYDRO_UNIT;
                    break;
                case RemoteControlSystemData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.RC;
                    break;
                case RemoteControlDeviceData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.DEVICE_RC;
                    break;
                case OutdoorUnitData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.OUTDOOR_UNIT;
                    break;
                case TPieceSharedData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.TPIECE;
                    break;
                case ExternalConnectorData _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.EXTERNAL_CONNECTOR;
                    break;
                case ExternalSubConnectorData _:
                // A placed sub-connector, dragged from a counterpart button, selects the same tool
                // as new sub-connector data; the placed element itself becomes the options.
                case PlotElementExternalSubConnector _:
                    PlanManager.Instance.CurrentToolType = MisaroToolType.EXTERNAL_SUB_CONNECTOR;
                    break;
                // Plain strings are another way to name the T-piece and connector tools.
                case string dataType:
                    switch (dataType)
                    {
                        case "TPiece":
                            PlanManager.Instance.CurrentToolType = MisaroToolType.TPIECE;
                            break;
                        case "ExternalConnector":
                            PlanManager.Instance.CurrentToolType = MisaroToolType.EXTERNAL_CONNECTOR;
                            break;
                        case "ExternalSubConnector":
                            PlanManager.Instance.CurrentToolType = MisaroToolType.EXTERNAL_SUB_CONNECTOR;
                            break;
                    }

                    break;
            }

            PlanManager.Instance.CurrentTool.ToolOptions = data;
        }

        /// <summary>
        /// Toggles an overlay of type T. If a T is shown, it is closed and nothing else happens. If
        /// a different overlay is shown, it is closed and a new T takes its place. With no overlay,
        /// a new T is shown. T needs a public parameterless constructor for
        /// Activator.CreateInstance, and showing an overlay switches to the pointer tool.
        /// </summary>
        public void ToggleOverlay<T>()
            where T : IOverlayViewModel
        {
            var cur = CurrentOverlay;
            if(cur != null)
            {
                // Clearing first sends the change notifications once with null, so the old overlay
                // is dropped before the new one is created.
                CurrentOverlay = null;
                if (cur is T)
                    return;
            }

            var overlay = Activator.CreateInstance<T>();
            // These two subscriptions are removed again in OnOverlayViewClosed.
            overlay.CloseRequested += OnOverlayViewCloseRequested;
            overlay.Closed += OnOverlayViewClosed;
            CurrentOverlay = overlay;

            PlanManager.Instance.SetCurrentTool<ToolPointer>();
        }

        /// <summary>
        /// Works like ToggleOverlay but never closes: an existing T overlay is kept, and any other
        /// overlay is replaced by a new T.
        /// </summary>
        public void SetOverlay<T>()
            where T : IOverlayViewModel
        {
            if (CurrentOverlay is T)
                return;

            var overlay = Activator.CreateInstance<T>();
            overlay.CloseRequested += OnOverlayViewCloseRequested;
            overlay.Closed += OnOverlayViewClosed;
            CurrentOverlay = overlay;

            PlanManager.Instance.SetCurrentTool<ToolPointer>();
        }

        /// <summary>
        /// Dragging a palette button selects the create tool for the button's target data.
        /// </summary>
        private void DButton_Dragged(object sender, EventArgs e)
        {
            if (sender is DragButton dButton)
            {
                ActivateCreateTool(dButton.TargetData);
            }
        }

        /// <summary>
        /// Marks the release handled, so handlers further up the route do not act on it unless they
        /// are registered for handled events.
        /// </summary>
        private void DButton_MouseLeftButtonUp_SetHandled(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Clicking the outdoor unit bar only informs the user when the current cycle already has
        /// an outdoor unit; CurrentCycle must not be null.
        /// </summary>
        private void panelOutdoorUnitBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CoolingCycle.CurrentCycle.HasOutdoorUnit)
                MsgBox.ShowInfo(Properties.Resources.Note_OutdoorUnitExists);
        }

        private void AddFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanValidator.CanAddFloor();
        }

        /// <summary>
        /// A new floor is named after the floor count before it is added: with one floor, the new
        /// floor is called "1", and the next one "2".
        /// </summary>
        private void AddFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CreateFloor(PlanManager.Instance.Floors.Count.ToString(), "Neue Etage");
        }

        /// <summary>
        /// The floor commands pass sender and arguments unchanged to the static
        /// MisaroCommandHandlers, which hold the rules for deleting, duplicating and editing
        /// floors.
        /// </summary>
        private void DelFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.DeleteFloor_CanExecute(sender, e);
        }

        private void DelFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.DeleteFloor_Executed(sender, e);
        }

        private void DuplicateFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.DuplicateFloor_CanExecute(sender, e);
        }

        private void DuplicateFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.DuplicateFloor_Executed(sender, e);
        }

        private void FloorProperties_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.FloorProperties_Executed(sender, e);
        }

        /// <summary>
        /// Showing the floor-plan tool bar also switches the current floor to floor-plan editing.
        /// </summary>
        private void EditFloorPlan_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SetCurrentToolBar(toolBarFloorPlan);
        }

        private void G50Export_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.G50Export_Executed(sender, e);
        }

        private void G50Export_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.G50Export_CanExecute(sender, e);
        }

        /// <summary>
        /// Raised by ControlSystem_Click with the control system of the clicked panel. It is
        /// static, so listeners need no reference to the window.
        /// </summary>
        public static event EventHandler<ItemEventArgs<ControlSystem>> ControlSystemClicked;

        /// <summary>
        /// The placement rules for connectors come from PlanValidator, applied to the current cycle
        /// and the current floor.
        /// </summary>
        private void dragButtonExternalConnector_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanValidator.CanPlaceExternalConnectorInFloor(CoolingCycle.CurrentCycle,
                PlanManager.Instance.CurrentFloor);
        }

        private void dragButtonExternalSubConnector_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanValidator.CanPlaceExternalSubConnectorInFloor(CoolingCycle.CurrentCycle,
                PlanManager.Instance.CurrentFloor);
        }

        /// <summary>
        /// The command parameter must be the DragButton. Its TargetData is the placed
        /// sub-connector; a missing or different target reaches the validator as null.
        /// </summary>
        private void dragButtonExternalSubConnectorTemp_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var dragButton = e.Parameter as DragButton;
            e.CanExecute = dragButton != null && PlanValidator.CanPlaceExternalSubConnectorCounterpartInFloor(dragButton.TargetData as PlotElementExternalSubConnector,
                CoolingCycle.CurrentCycle, PlanManager.Instance.CurrentFloor);
        }

        /// <summary>
        /// The sender must be a DragButtonPanel; the current tool is told when the pointer enters
        /// or leaves its stack.
        /// </summary>
        private void panelToolBar_MouseEnter(object sender, MouseEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnToolBarEnter((sender as DragButtonPanel).Stack, e);
        }

        private void panelToolBar_MouseLeave(object sender, MouseEventArgs e)
        {
            PlanManager.Instance.CurrentTool.OnToolBarLeave((sender as DragButtonPanel).Stack, e);
        }

        /// <summary>
        /// Closes the popup that raised the event as soon as focus leaves it.
        /// </summary>
        private void popup1_LostFocus(object sender, RoutedEventArgs e)
        {
            (e.Source as Popup).IsOpen = false;
        }

        private void popup1_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The open dialog appears only after the save prompt allows going on.
        /// </summary>
        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (AskForSaveAndNextAction())
                ShowOpenDialog();
        }

        /// <summary>
        /// A plan without a file name goes through the save dialog; otherwise it is saved straight
        /// to its current path.
        /// </summary>
        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (PlanManager.Instance.ProjectFilename == "")
            {
                ShowSaveDialog();
                return;
            }

            var loader = new PlanLoader();
            loader.SavePlan(PlanManager.Instance.ProjectFilename);
        }

        private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowSaveDialog();
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CloseApplication();
        }

        /// <summary>
        /// Printing goes through the application's own print dialog, which chooses what is printed.
        /// </summary>
        private void Print_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new MisaroPrintDialog { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Save is enabled only while the plan has unsaved changes.
        /// </summary>
        private void Save_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanManager.Instance.IsChangedPlan;
        }

        private void mLegalMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LegalInformationDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void mAboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new InfoDialog { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// KlimaConfig.HelpFile is parsed as a URI, and its local path is checked and started;
        /// nothing happens when the file is missing.
        /// </summary>
        private void Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var fileUri = new Uri(KlimaConfig.HelpFile);
            if (File.Exists(fileUri.LocalPath))
            {
                Process.Start(fileUri.LocalPath);
            }
        }

        /// <summary>
        /// The command stays disabled while the help file does not exist; the check repeats on
        /// every requery.
        /// </summary>
        private void Help_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var fileUri = new Uri(KlimaConfig.HelpFile);
            e.CanExecute = File.Exists(fileUri.LocalPath);
        }

        /// <summary>
        /// Once the prompt allows it, the plan is reset, a ground floor is added and the user is
        /// asked for the series of the current cycle. CurrentCycle must be set after the reset.
        /// </summary>
        private void New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (AskForSaveAndNextAction())
            {
                PlanManager.Instance.ResetPlan();
                CreateDefaultFloor();
                SelectSeries(CoolingCycle.CurrentCycle);
            }
        }

        private void Manual_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.Manual_Executed(sender, e);
        }

        private void Manual_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.Manual_CanExecute(sender, e);
        }

        /// <summary>
        /// The wiring, tree view and remote control panel commands toggle their overlay, so a
        /// second call closes it.
        /// </summary>
        private void ElectroPlan_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ToggleOverlay<WiringViewModel>();
        }

        private void PartList_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new ElementListDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void TreeView_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ToggleOverlay<PlanTreeViewModel>();
        }

        /// <summary>
        /// Undoes the two subscriptions made when the overlay was shown.
        /// </summary>
        private void OnOverlayViewClosed(object sender, EventArgs e)
        {
            if (sender is IOverlayViewModel ov)
            {
                ov.CloseRequested -= OnOverlayViewCloseRequested;
                ov.Closed -= OnOverlayViewClosed;
            }
        }

        /// <summary>
        /// A close request from an overlay that is no longer current is ignored.
        /// </summary>
        private void OnOverlayViewCloseRequested(object sender, EventArgs e)
        {
            if (sender is IOverlayViewModel ov && CurrentOverlay == ov)
            {
                CurrentOverlay = null;
            }
        }

        private void ProjectProperties_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new ProjectPropertiesDialog { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Wraps from the last tab back to the first. Example: with three floors, index 2 goes to
        /// 0. This relies on the tab count matching PlanManager.Floors.
        /// </summary>
        private void NextFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (tabFloors.SelectedIndex + 1 == PlanManager.Instance.Floors.Count)
                tabFloors.SelectedIndex = 0;
            else
                tabFloors.SelectedIndex++;
        }

        /// <summary>
        /// Wraps from the first tab to the last; with three floors, index 0 goes to 2.
        /// </summary>
        private void PrevFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (tabFloors.SelectedIndex - 1 < 0)
                tabFloors.SelectedIndex = PlanManager.Instance.Floors.Count - 1;
            else
                tabFloors.SelectedIndex--;
        }

        private void FirstFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            tabFloors.SelectedIndex = 0;
        }

        private void LastFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            tabFloors.SelectedIndex = PlanManager.Instance.Floors.Count - 1;
        }

        /// <summary>
        /// Floor navigation is enabled only when there is more than one floor.
        /// </summary>
        private void NavigateFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanManager.Instance.Floors.Count > 1;
        }

        private void PlanValid_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowValidationDialog();
        }

        private void vpPlanValid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowValidationDialog();
        }

        /// <summary>
        /// Suspends automatic validation, which makes UpdateValidationIcon return early, and clears
        /// and enables tracing so the checks collect their messages. _validationDialog is set only
        /// while the modal dialog is open. Both flags are reset at the end of
        /// UpdateValidationDialog, not here.
        /// </summary>
        public void ShowValidationDialog()
        {
            PlanValidator.SuspendValidation = true;

            Tracer.ClearMessages();
            Tracer.TracingEnabled = true;

            _validationDialog = new InfoConsoleDialog();
            _validationDialog.Owner = this;
            UpdateValidationDialog(_validationDialog);
            _validationDialog.ShowDialog();

            _validationDialog = null;
        }

        /// <summary>
        /// Rewrites the dialog from scratch. It first writes the design-tool state, if the tool is
        /// available. Then, for each cycle, it writes a headline, runs a fresh validation and the
        /// PlanValidator checks, and lists the error, warning and note messages gathered by Tracer.
        /// UpdateFromDesignToolResponse also calls it while the dialog is open.
        /// </summary>
        public async void UpdateValidationDialog(InfoConsoleDialog dlg)
        {
            dlg.ClearAll();

            if (DesignToolInterface.IsAvailable)
            {
                dlg.WriteHeadline(Properties.Resources.Translation_NewDesignToolValidation);

                switch (DesignToolInterface.ServerState)
                {
                    case DesignToolServerState.Starting:
                        dlg.WriteLine(Properties.Resources.Note_NewDesignToolStarting);
                        break;
                    case DesignToolServerState.Running:
                        var response = DesignToolInterface.Response;
                        if (response != null)
                        {
                            if (response.ErrorCode == 0)
                            {
                                dlg.WriteGreen(Properties.Resources.Note_NewDesignToolValidationOk);
                            }
                            else
                            {
                                dlg.WriteError(Properties.Resources.Note_NewDesignToolResultWithErrors);
                                // The error text is appended only when there is one: code 5 with
                                // text gives "Error-Code 5: text", and without text "Error-Code
                                // 5".
                                var errorText = DesignToolInterface.GetErrorText(response.ErrorCode);
                                dlg.WriteError($"Error-Code {response.ErrorCode}{(string.IsNullOrEmpty(errorText) ? "" : $": {errorText}")}");
                            }
                        }
                        else
                        {
                            dlg.WriteLine(Properties.Resources.Note_NewDesignToolResponseNotAvailable);
                            // With no response yet, a validation is requested. The cycle sections
                            // below are written only after this await finishes; the response then
                            // reaches UpdateFromDesignToolResponse, which rewrites the dialog.
                            await DesignToolInterface.ValidatePlan();
                        }
                        break;
                    default:
                        dlg.WriteWarning(Properties.Resources.Note_NewDesignNotResponding);
                        break;
                }
            }

            var cycles = CoolingCycle.CoolingCycles;
            foreach (var coolingCycle in cycles)
            {
                dlg.WriteHeadline(coolingCycle.Name);

                // check validation
                coolingCycle.UpdateValidation();
                // Read after UpdateValidation; null means the cycle could not be validated.
                var validCycle = coolingCycle.IsValidCycle;

                PlanValidator.CheckLiquidConcentration(coolingCycle);
                PlanValidator.CheckEmptyFloors(coolingCycle);
                PlanValidator.CheckOpenSubControllers(coolingCycle);
                PlanValidator.CheckFloorHeights(coolingCycle);

                if (validCycle == null)
                {
                    dlg.WriteLine(Properties.Resources.Note_CycleCannotBeValidated);
                }

                // Error messages take precedence: the green line appears only when there are none
                // and the cycle is fully valid.
                var messages = Tracer.GetMessagesByCategory(TracingCategories.Error);
                if (messages != "")
                {
                    dlg.WriteLine(Properties.Resources.Note_CycleHasErrors);
                    dlg.WriteSubHeadline(Properties.Resources.Translation_Errors + ":");
                    dlg.WriteError(messages);
                }
                else if (validCycle?.IsFullyValid == true)
                {
                    dlg.WriteGreen(Properties.Resources.Note_CycleHasNoErrors);
                }

                messages = Tracer.GetMessagesByCategory(TracingCategories.Warning);
                if (messages != "")
                {
                    dlg.WriteSubHeadline(Properties.Resources.Translation_Warnings + ":");
                    dlg.WriteWarning(messages);
                }

                messages = Tracer.GetMessagesByCategory(TracingCategories.Note);
                if (messages != "")
                {
                    dlg.WriteSubHeadline(Properties.Resources.Translation_Notes + ":");
                    dlg.WriteLine(messages);
                }
            }

            // Reset only at the end, after any await above, so validation stays suspended while
            // the dialog is being filled.
            Tracer.TracingEnabled = false;
            PlanValidator.SuspendValidation = false;
        }

        /// <summary>
        /// Every plan change refreshes the title and its changed marker.
        /// </summary>
        private void PlanManager_PlanChanged(object sender, EventArgs e)
        {
            SetTitle();
        }

        /// <summary>
        /// Before a reset, the overlay is closed and the inspector emptied; Instance_PlanResetted
        /// fills the inspector again afterwards.
        /// </summary>
        private void Instance_BeginResetPlan(object sender, EventArgs e)
        {
            CurrentOverlay = null;
            InspectorItem = null;
        }

        private void Instance_PlanResetted(object sender, EventArgs e)
        {
            SetDefaultInspectorItem();
        }

        /// <summary>
        /// Acts only while an overlay is shown: it selects the tab of the PlanManager's new current
        /// floor, so the tabs follow the current floor.
        /// </summary>
        private void OnCurrentFloorChanged(object sender, EventArgs e)
        {
            if (CurrentOverlay == null) return;

            var currentFloor = PlanManager.Instance.CurrentFloor;
            var tabItem = tabFloors.Items.OfType<TabItem>()
                .FirstOrDefault(t => (t.Content as FloorContainer)?.Floor == currentFloor);
            if (tabItem == null) return;

            if (!tabItem.IsSelected)
                tabItem.IsSelected = true;
        }

        /// <summary>
        /// A freshly loaded plan starts with the project properties in the inspector.
        /// </summary>
        private void PlanLoader_LoadPlanCompleted(object sender, EventArgs e)
        {
            SetDefaultInspectorItem();
        }

        private void OnDesignToolResponseReceived(object sender, EventArgs e)
        {
            UpdateFromDesignToolResponse();
        }

        /// <summary>
        /// Refreshes the status values and the validation icon for the current cycle, returning
        /// early while validation runs or is suspended. An easy-valid cycle gets its capacity,
        /// MNetPoints and, for HVRF, its water amount; otherwise every value falls back to a dash.
        /// updateLiquidAmount is false when the caller has already set the liquid amount from the
        /// design tool.
        /// </summary>
        public void UpdateValidationIcon(bool updateLiquidAmount)
        {
            if (PlanValidator.IsProcessingValidation)
                return;

            if (PlanValidator.SuspendValidation)
                return;

            PlanManager manager = PlanManager.Instance;
            CoolingCycle cycle = CoolingCycle.CurrentCycle;
            var validCycle = cycle.IsValidCycle;

            if (validCycle?.IsEasyValid == true)
            {
                if (updateLiquidAmount)
                {
                    UpdateLiquidAmountLabel();
                }

                if (cycle.HasOutdoorUnit)
                {
                    var branchLoad = cycle.OutdoorUnit.GetBranchLoad();
                    if (branchLoad.HasCorrectedValues)
                    {
                        // Capacities are shown with up to two decimals in the current culture,
                        // followed by the Unit_KW text. Example: 12.5 and 11.256 appear as 12.5
                        // and 11.26, or with decimal commas under a German culture.
                        OverallCapacity =
                            $"{branchLoad.TotalCoolingCapacity:0.##} {Properties.Resources.Unit_KW} / {branchLoad.TotalCoolingCapacityCorrected:0.##} {Properties.Resources.Unit_KW} (korrigiert)";
                        SensitiveOverallCapacity = $"{branchLoad.TotalCoolingSensibleCapacity:0.##} {Properties.Resources.Unit_KW} (sensibel) / P{branchLoad.TotalCapacityCode}";
                    }
                    else
                    {
                        OverallCapacity =
                            $"{branchLoad.TotalCoolingCapacity:0.##} {Properties.Resources.Unit_KW}, P {branchLoad.TotalCapacityCode}";
                        SensitiveOverallCapacity = "";
                    }
                }

                // MNetPoints is formatted with the invariant culture.
                MNetPoints = manager.GetMNetConsumptionPoints(cycle).ToString(CultureInfo.InvariantCulture);

                if (cycle.IsHvrf() == true)
                {
                    panelWaterAmount.Visibility = Visibility.Visible;
                    // The water amount is shown with one decimal, so 12.34 becomes "12.3 l"; zero
                    // or less shows "-".
                    var wa = HvrfCalculator.GetTotalWaterAmount(cycle);
                    if (wa > 0)
                        labelWaterAmount.Text = wa.ToString("0.#") + " l";
                    else
                        labelWaterAmount.Text = "-";
                }
                else
                {
                    panelWaterAmount.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                AdditionalLiquidAmount = "-";
                OverallCapacity = "-";
                SensitiveOverallCapacity = "";
                MNetPoints = "-";
                panelWaterAmount.Visibility = Visibility.Collapsed;
                labelWaterAmount.Text = "-";
            }

            // No validation result shows a warning icon, a fully valid result an accept icon, and
            // anything else an error icon.
            vpPlanValid.DisplayIcon = validCycle == null
                ? BelmeVan.Controls.ValidationPanelIcon.Warning
                : validCycle?.IsFullyValid == true
                    ? BelmeVan.Controls.ValidationPanelIcon.Accept
                    : BelmeVan.Controls.ValidationPanelIcon.Error;
        }

        /// <summary>
        /// Shows the extra refrigerant as "total of all cycles / current cycle" in kg, each rounded
        /// by CoolingCycle.RoundAdditionalLiquidAmount. While the design tool is validating, a
        /// calculating text appears instead, unless forceLocalUpdate asks for the local figures.
        /// Example: cycles needing 1.2 and 3.4, with the second one current, show the rounded
        /// values of 4.6 and 3.4.
        /// </summary>
        private void UpdateLiquidAmountLabel(bool forceLocalUpdate = false)
        {
            if (!forceLocalUpdate && DesignToolInterface.IsAvailable && DesignToolInterface.IsValidating)
            {
                AdditionalLiquidAmount = Properties.Resources.Translation_Calculating;
            }
            else
            {
                double totalValue = 0;
                double currentCycleValue = 0;
                CoolingCycle currentCycle = CoolingCycle.CurrentCycle;
                var ccList = CoolingCycle.CoolingCycles;
                foreach (var cc in ccList)
                {
                    var ccLiquid = cc.CalculateAdditionalLiquidAmount(true);
                    totalValue += ccLiquid;
                    if(cc == currentCycle)
                    {
                        currentCycleValue = ccLiquid;
                    }
                }
                AdditionalLiquidAmount = $"{CoolingCycle.RoundAdditionalLiquidAmount(totalValue)} / {CoolingCycle.RoundAdditionalLiquidAmount(currentCycleValue)} {Properties.Resources.Unit_kg}";
            }
        }

        private string _additionalLiquidAmount;
        public string AdditionalLiquidAmount
        {
            get { return _additionalLiquidAmount; }
            set { _additionalLiquidAmount = value; OnPropertyChanged(); }
        }

        private string _overallCapacity;
        public string OverallCapacity
        {
            get { return _overallCapacity; }
            set { _overallCapacity = value; OnPropertyChanged(); }
        }

        private string _sensitiveOverallCapacity;
        public string SensitiveOverallCapacity
        {
            get { return _sensitiveOverallCapacity; }
            set { _sensitiveOverallCapacity = value; OnPropertyChanged(); }
        }

        private string _mNetPoints;
        public string MNetPoints
        {
            get { return _mNetPoints; }
            set { _mNetPoints = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Reacts only to the current cycle. It counts the distinct indoor units across all cycles
        /// of that cycle's control system; once the count reaches the length of the indoor address
        /// range, the menu note appears. Example: with a range length of 50, the fiftieth unit
        /// shows it. The status values and icon are then refreshed, including the liquid amount.
        /// </summary>
        private void OnCoolingCycleCycleEvaluated(object sender, EventArgs e)
        {
            var changedCycle = sender as CoolingCycle;
            if(changedCycle != null && changedCycle == CoolingCycle.CurrentCycle)
            {
                var numIndoorUnits = CoolingCycle.CurrentCycle.ControlSystem.Cycles
                    .SelectMany(c => c.PlotElements.OfType<PlotElementIndoorUnit>())
                    .Distinct()
                    .Count();
                DeviceMenuNote = numIndoorUnits >= LesAddressLookup.GetRangeLength(AddressType.Indoor)
                    ? DeviceMenuNote = Properties.Resources.Note_MaxNumberOfIndoorUnitsReached
                    : null;

                UpdateValidationIcon(true);
            }
        }

        /// <summary>
        /// A cycle moved to another control system changes how the cycle bar is grouped, so the
        /// menus are rebuilt.
        /// </summary>
        private void OnCoolingCycleControlSystemChanged(object sender, EventArgs e)
        {
            if (sender is CoolingCycle)
            {
                UpdateCoolingCycleMenus();
            }
        }

        /// <summary>
        /// Applies a new design-tool response, rewriting an open validation dialog first. Without a
        /// response, the liquid amount comes from the local figures or the calculating text. With
        /// an error code, it comes from the local figures and the icon shows an error. A successful
        /// response supplies the liquid amounts directly.
        /// </summary>
        private void UpdateFromDesignToolResponse()
        {
            if(_validationDialog != null)
            {
                UpdateValidationDialog(_validationDialog);
            }

            var response = DesignToolInterface.Response;
            if (response == null)
            {
                UpdateLiquidAmountLabel();
                return;
            }

            if (response.ErrorCode != 0)
            {
                UpdateLiquidAmountLabel(true);
                vpPlanValid.DisplayIcon = BelmeVan.Controls.ValidationPanelIcon.Error;
                return;
            }

            var cycle = CoolingCycle.CurrentCycle;

            // The total adds up the charge of every refrigerant system in the response. The
            // current cycle's value is the one whose Id equals the cycle's UId, or "-" if none
            // matches. Example: charges 2.5 and 1.5, with the second matching, give a total of 4
            // and a current value of 1.5.
            var totalValue = response.RefSystems.Sum(r => r.AdditionalRefrigerantCharge);
            var totalString = cycle != null ? (response.RefSystems.FirstOrDefault(r => r.Id == cycle.UId)?.AdditionalRefrigerantCharge.ToString() ?? "-") : "-";
            AdditionalLiquidAmount = $"{totalValue} / {totalString} {Properties.Resources.Unit_kg}";

            // Validation is refreshed and the icon updated with false, so the local calculation
            // does not overwrite the liquid amount taken from the response.
            PlanValidator.UpdateValidation();
            UpdateValidationIcon(false);
        }

        /// <summary>
        /// Accepts the drag only when the first existing dropped file ends in ".ekp", compared in
        /// lower case; anything else shows the no-drop cursor.
        /// </summary>
        private void mainWindow_PreviewDragOver(object sender, DragEventArgs e)
        {
            var filename = GetFirstFile(e);
            if (filename != null && filename.ToLower().EndsWith(".ekp"))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// The file's format is checked before the save prompt; unsuitable files are ignored
        /// without a message.
        /// </summary>
        private void mainWindow_PreviewDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            var filename = GetFirstFile(e);
            if(filename != null && filename.ToLower().EndsWith(".ekp") && FileFormat.CheckValidity(filename))
            {
                if (AskForSaveAndNextAction())
                {
                    var planLoader = new PlanLoader();
                    planLoader.LoadPlan(filename);
                }
            }
        }

        /// <summary>
        /// Returns the first dropped path that exists as a file, or null when none does.
        /// Directories fail File.Exists and are skipped.
        /// </summary>
        private string GetFirstFile(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                var obj = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                if (obj != null && obj.Length > 0)
                {
                    return obj.FirstOrDefault(f => File.Exists(f));
                }
            }
            return null;
        }

        /// <summary>
        /// Selects the floor tabs one after another so each tab's content gets loaded, ending on
        /// the first tab.
        /// </summary>
        public void UpdateTabItems()
        {
            UpdateTabItems(tabFloors);
        }

        /// <summary>
        /// Selecting a tab makes its content load, and the Loaded handler then calls this again
        /// with the next index. Once the index passes the last tab, the first tab is selected and
        /// the chain ends. A tab whose content is not a FrameworkElement also stops the chain.
        /// </summary>
        private void UpdateTabItems(TabControl tc, int indexToUpdate = 0)
        {
            if (indexToUpdate < tc.Items.Count)
            {
                var item = tc.Items[indexToUpdate] as TabItem;
                if (item != null)
                {
                    var content = item.Content as FrameworkElement;
                    if (content != null)
                    {
                        content.Loaded += tabContent_Loaded;
                        tc.SelectedIndex = indexToUpdate;
                    }
                }
            }
            else
                tc.SelectedIndex = 0;
        }

        private void tabContent_Loaded(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null)
                return;
            fe.Loaded -= tabContent_Loaded;
            try
            {
                // The content's logical parent is the TabItem, and the TabItem's parent is the
                // TabControl. Any exception is written to the console, which ends the chain.
                var parent = (FrameworkElement)((FrameworkElement)fe.Parent).Parent;
                if (parent != null)
                {
                    var tc = parent as TabControl;
                    if (tc != null)
                        UpdateTabItems(tc, tc.SelectedIndex + 1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// The clipboard commands pass sender and arguments unchanged to PlanClipboard.
        /// </summary>
        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlanClipboard.Copy_Executed(sender, e);
        }

        private void Copy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            PlanClipboard.Copy_CanExecute(sender, e);
        }

        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlanClipboard.Paste_Executed(sender, e);
        }

        private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            PlanClipboard.Paste_CanExecute(sender, e);
        }

        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.Delete_Executed(sender, e);
        }

        private void Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.Delete_CanExecute(sender, e);
        }

        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlanClipboard.SelectAll_Executed(sender, e);
        }

        private void mPricelistItem_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PriceListDialog();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Called from the menu with forceMessage true, so unsaved changes produce an explanation
        /// instead of silence.
        /// </summary>
        private void mUpdate_Click(object sender, RoutedEventArgs e)
        {
            StartUpdater(true);
        }

        /// <summary>
        /// Asks to switch expert mode on only when it is off; if it is already on, the click does
        /// nothing.
        /// </summary>
        private void mExpertModeInactive_Click(object sender, RoutedEventArgs e)
        {
            if (!PlanManager.Instance.ExpertMode && MsgBox.ShowQuestion(Properties.Resources.Question_ActiveExpertMode, Properties.Resources.Translation_ExpertMode) ==
                MsgBoxResult.Yes)
            {
                PlanManager.Instance.ExpertMode = true;
            }
        }

        private void mExpertOptionOptions_Click(object sender, RoutedEventArgs e)
        {
            if (!PlanManager.Instance.ExpertMode && MsgBox.ShowQuestion(Properties.Resources.Question_ActiveExpertMode, Properties.Resources.Translation_ExpertMode) ==
                MsgBoxResult.Yes)
            {
                PlanManager.Instance.ExpertMode = true;
            }
        }

        private void PriceListImport_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.PriceListImport_Executed(sender, e);
        }

        private void Plan3D_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.Plan3D_Executed(sender, e);
        }

        private void RemoteControlPanel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ToggleOverlay<RemoteControlPanel2ViewModel>();
        }

        /// <summary>
        /// Removes any overlay, which shows the floor view and the non-grouped device buttons
        /// again.
        /// </summary>
        private void ShowFloorPlanPanel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CurrentOverlay = null;
        }

        /// <summary>
        /// When the floor-plan tool bar reports that it is finished, all tool bars are hidden and
        /// plot editing resumes.
        /// </summary>
        private void toolBarFloorPlan_Finished(object sender, EventArgs e)
        {
            SetCurrentToolBar();
        }

        private void mOptions_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ApplicationPropertiesDialog();
            dlg.ShowDialog();
        }

        private void mDesignToolLastResult_Click(object sender, RoutedEventArgs e)
        {
            ShowDesignToolResultDetails();
        }

        /// <summary>
        /// On a false result, the warning tells the user that device addressing needs a plant
        /// without errors.
        /// </summary>
        private void mExpertOptionReallocateAddresses_Click(object sender, RoutedEventArgs e)
        {
            if (PlanManager.ReallocateAllAddresses() == false)
            {
                MsgBox.ShowWarning("Geräteadressierung kann erst durchgeführt werden, wenn die Anlage fehlerfrei ist.");
            }
        }

        private void AddCoolingCycle_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.AddCoolingCycle_CanExecute(sender, e);
        }

        private void AddCoolingCycle_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.AddCoolingCycle_Executed(sender, e);
        }

        private void CreateStickyNote_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.CreateStickyNote_Executed(sender, e);
        }

        private void CreateStickyNote_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.CreateStickyNote_CanExecute(sender, e);
        }

        private void CopyCurrentFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.CopyCurrentFloor_Executed(sender, e);
        }

        private void CopyCurrentFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.CopyCurrentFloor_CanExecute(sender, e);
        }

        private void ToolMeasure_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.ToolMeasure_Executed(sender, e);
        }

        private void ToolMeasure_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.ToolMeasure_CanExecute(sender, e);
        }

        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            MisaroCommandHandlers.RefreshPlan_Executed(sender, e);
        }

        /// <summary>
        /// The debug buttons were hidden in the constructor. They print timings, export a test CSV
        /// with indents and T-pieces to a fixed file name in the working folder, reset timings and
        /// test-print all floors.
        /// </summary>
        private void buttonDebugPrint_Click(object sender, RoutedEventArgs e)
        {
            TimeMeasureHelper.PrintAll();
        }

        private void buttonTestExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var doc = new ExportDocument();
            doc.ExportCsv(Environment.CurrentDirectory + "\\dfec12a6-62cb-4c2c-92b0-03f592bf5c18.csv",
                          ExportOptions.Indents | ExportOptions.TPieces);
        }

        private void buttonResetTimings_Click(object sender, RoutedEventArgs e)
        {
            TimeMeasureHelper.ResetAll();
        }

        private void buttonTestPrint_Click(object sender, RoutedEventArgs e)
        {
            var comp = new PrintComposer2();
            comp.PrintFloors();
        }

        /// <summary>
        /// Switches to the tab of the current cycle's root floor and selects its first outdoor
        /// unit, which is null when the floor has none.
        /// </summary>
        private void buttonShowOutdoorUnit_Click(object sender, RoutedEventArgs e)
        {
            var planManager = PlanManager.Instance;
            var floorCurrentCycle = planManager.GetRootFloor(CoolingCycle.CurrentCycle);
            if (floorCurrentCycle != null)
            {
                var index = planManager.Floors.IndexOf(floorCurrentCycle);
                if (index != -1)
                {
                    if (tabFloors.SelectedIndex != index)
                        tabFloors.SelectedIndex = index;

                    var ou = floorCurrentCycle.PlotElementsAll.OfType<PlotElementOutdoorUnit>().FirstOrDefault();
                    floorCurrentCycle.SelectPlotElement(ou);
                }
            }
        }

        private void OpenBackup_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new RestoreBackupDialog();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Starts a design-tool validation unless one is already running; with no design tool
        /// available, nothing happens.
        /// </summary>
        private async void SendToBlackBox_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (DesignToolInterface.ServerState != DesignToolServerState.NotAvailable)
            {
                if (DesignToolInterface.IsValidating)
                    MsgBox.ShowInfo("Already running!");
                else
                    await DesignToolInterface.ValidatePlan();
            }
        }

        /// <summary>
        /// Enabled only while the design tool is running and the current cycle has an outdoor unit.
        /// </summary>
        private void SendToBlackBox_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (DesignToolInterface.ServerState != DesignToolServerState.Running)
                e.CanExecute = false;
            else
            {
                var cycle = CoolingCycle.CurrentCycle;
                e.CanExecute = cycle != null && cycle.HasOutdoorUnit;
            }
        }

        /// <summary>
        /// Leaves expert mode only after the user confirms; the command is enabled only while
        /// expert mode is on.
        /// </summary>
        private void ExitExpertMode_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (MsgBox.ShowConfirmation(Properties.Resources.Question_ExitExpertMode, Properties.Resources.Translation_ExitExpertMode) == MsgBoxResult.Yes)
            {
                PlanManager.Instance.ExpertMode = false;
            }
        }

        private void ExitExpertMode_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanManager.Instance.ExpertMode;
        }

        /// <summary>
        /// Sets the route mode for new connections; both connector modes can be executed at any
        /// time.
        /// </summary>
        private void FreeConnectorMode_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlanManager.Instance.RouteType = ConnectionRouteType.Free;
        }

        private void FreeConnectorMode_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void OrthogonalConnectorMode_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlanManager.Instance.RouteType = ConnectionRouteType.Orthogonal;
        }

        private void OrthogonalConnectorMode_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Resets the plot scale to 1.0.
        /// </summary>
        private void ResetScaleClick(object sender, RoutedEventArgs e)
        {
            PlanManager.Instance.PlotScale = 1.0;
        }

        /// <summary>
        /// A new indoor unit whose cycle has no free address for it produces a notice; other
        /// elements are ignored.
        /// </summary>
        private void PlotElement_PlotElementCreated(object sender, EventArgs e)
        {
            var unit = sender as PlotElementIndoorUnit;
            if(unit != null && !PlotElementIndoorUnit.CanCreateAddress(unit.Cycle, unit.UnitProperties))
            {
                Notifier.ShowMessage(Properties.Resources.Title_MaxNumberOfIndoorUnitsReached, Properties.Resources.Note_MaxNumberOfIndoorUnitsReached, TracingCategories.Note);
            }
        }

        /// <summary>
        /// A selected element of a supported type puts its wrapper in the inspector. Any
        /// deselection, and any selection of another type, falls back to the project properties.
        /// </summary>
        private void Element_IsSelectedChanged(object sender, EventArgs e)
        {
            if (sender is PlotElementIndoorUnit ui)
            {
                if (ui.Selected)
                {
                    SetInspectorItem(new PlotElementIndoorUnitWrapper(ui));
                    return;
                }
            }
            else if (sender is PlotElementOutdoorUnit ou)
            {
                if (ou.Selected)
                {
                    SetInspectorItem(new PlotElementOutdoorUnitWrapper(ou));
                    return;
                }
            }
            else if (sender is PlotElementBC bc)
            {
                if (bc.Selected)
                {
                    SetInspectorItem(new PlotElementBcWrapper(bc));
                    return;
                }
            }
            else if (sender is PlotElementMultiTPiece mtp)
            {
                if (mtp.Selected)
                {
                    SetInspectorItem(new PlotElementMtpWrapper(mtp));
                    return;
                }
            }
            else if (sender is PlotElementBranchBox bb)
            {
                if (bb.Selected)
                {
                    SetInspectorItem(new PlotElemenBranchBoxWrapper(bb));
                    return;
                }
            }
            else if (sender is SystemRemoteControl src)
            {
                if (src.Selected)
                {
                    SetInspectorItem(new PlotElementSystemRcWrapper(src));
                    return;
                }
            }

            SetDefaultInspectorItem();
        }

        private void SetDefaultInspectorItem()
        {
            SetInspectorItem(new ProjectPropertiesWrapper());
        }

        /// <summary>
        /// Calls Cleanup on the previous view model and sets the inspector to null first, so
        /// bindings drop it before the new item arrives. This raises PropertyChanged twice.
        /// </summary>
        private void SetInspectorItem(BaseViewModel inspectorItem)
        {
            var oldItem = InspectorItem as BaseViewModel;
            if(oldItem != null)
            {
                oldItem.Cleanup();
                InspectorItem = null;
            }

            InspectorItem = inspectorItem;
        }

        /// <summary>
        /// Selects every floor tab in turn so its content gets loaded, then restores the original
        /// selection. For each tab not yet loaded, it checks IsLoaded about every 100 ms for up to
        /// 5 seconds, so three unloaded tabs take at most about 15 seconds. Nothing happens when no
        /// tab is selected.
        /// </summary>
        public async void PreselectFloors()
        {
            var iTab = Instance.tabFloors.SelectedIndex;
            if (iTab > -1)
            {
                foreach (var ti in Instance.tabFloors.Items)
                {
                    Instance.tabFloors.SelectedItem = ti;
                    var content = (FrameworkElement)((TabItem)ti).Content;
                    if (!content.IsLoaded)
                    {
                        bool isLoaded = false;
                        var cancelTimer = Stopwatch.StartNew();
                        while (!isLoaded && cancelTimer.ElapsedMilliseconds < 5000)
                        {
                            await Task.Run(() =>
                            {
                                // IsLoaded is read through Dispatcher.Invoke so it runs on the UI
                                // thread, while Task.Run keeps the wait for that call off the UI
                                // thread.
                                Dispatcher.Invoke(() =>
                                {
                                    if (content.IsLoaded) isLoaded = true;
                                });
                            });
                            await Task.Delay(100);
                        }
                        cancelTimer.Reset();
                    }
                }
                Instance.tabFloors.SelectedIndex = iTab;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call
        /// OnPropertyChanged() with no argument.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reads the cycle from the "ccDragDrop" data written by OnCyclePanelMouseMove, and the
        /// control system from the drop target's tuple DataContext. Both outputs are null when that
        /// data is missing; only the control system is null when the target has no tuple.
        /// </summary>
        private static void GetCycleDropData(object sender, DragEventArgs e, out ControlSystem controlSystem, out CoolingCycle cycle)
        {
            if (e.Data != null && e.Data.GetDataPresent("ccDragDrop"))
            {
                var c = e.Data.GetData("ccDragDrop") as CoolingCycle;
                if (c != null)
                {
                    cycle = c;
                    var panel = sender as FrameworkElement;
                    if (panel != null)
                    {
                        var tup = panel.DataContext as Tuple<ControlSystem, List<CoolingCycle>>;
                        if (tup != null)
                        {
                            controlSystem = tup.Item1;
                            return;
                        }
                    }
                    controlSystem = null;
                    return;
                }
            }
            cycle = null;
            controlSystem = null;
        }

        private void OnCyclePanelMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
        }

        /// <summary>
        /// Starts a cycle drag once the mouse has moved past the system's minimum drag distance
        /// with the left button held down. Example: with a minimum of 4 pixels, a 5-pixel
        /// horizontal move starts it. The cycle comes from the source element's DataContext, and
        /// the sender must be a StackPanel. DoDragDrop returns only after the drop ends.
        /// </summary>
        private void OnCyclePanelMouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(null);
            var diff = _dragStart - pos;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var item = e.Source as FrameworkElement;
                    if(item != null)
                    {
                        var plotButton = item.DataContext as CoolingCycle;
                        if (plotButton != null)
                        {
                            var panel = sender as StackPanel;
                            if (panel != null)
                            {
                                var dragData = new DataObject("ccDragDrop", plotButton);
                                DragDrop.DoDragDrop(panel, dragData, DragDropEffects.Move);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the cycle only to a different control system, and only when all its addresses fit
        /// the target's range. OnCycleDragOver does not check addresses, so a drop shown as a move
        /// can still change nothing.
        /// </summary>
        private void OnCyclePanelDrop(object sender, DragEventArgs e)
        {
            ControlSystem targetCs;
            CoolingCycle cycle;
            GetCycleDropData(sender, e, out targetCs, out cycle);
            if (targetCs != null && cycle != null && cycle.ControlSystem != targetCs && UnitAddress.FitsInRange(targetCs.UId, cycle.FindAddresses().ToList()))
                cycle.ControlSystem = targetCs;
        }

        private void OnCycleDragOver(object sender, DragEventArgs e)
        {
            ControlSystem targetCs;
            CoolingCycle cycle;
            GetCycleDropData(sender, e, out targetCs, out cycle);
            e.Effects = targetCs != null && cycle != null && cycle.ControlSystem != targetCs
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        private void OnDevicesListBoxMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
        }

        /// <summary>
        /// Palette drags start only while the pointer tool is active. A catalogue entry in a Grid
        /// selects its create tool; a counterpart button selects the sub-connector tool with its
        /// placed first part.
        /// </summary>
        private void OnDevicesListBoxMouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(null);
            var diff = _dragStart - pos;
            if (PlanManager.Instance.CurrentToolType == MisaroToolType.POINTER && e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var item = e.Source as FrameworkElement;
                    if (item != null)
                    {
                        var plotButton = item.DataContext as ElementSharedDataWrapper;
                        if(plotButton != null && sender is Grid)
                        {
                            // The ListBox captured the mouse on the press: let go, so that the
                            // floor gets the move and the release.
                            Mouse.Capture(null);
                            // Returning here skips the counterpart check below for catalogue
                            // entries.
                            ActivateCreateTool(plotButton.Element);
                            return;
                        }

                        var secondPart = item.DataContext as ExternalSubConnectorCounterPart;
                        if(secondPart != null)
                        {
                            ActivateCreateTool(secondPart.FirstPart);
                        }
                    }
                }
            }
        }

        private void TabFloorsLoaded(object sender, RoutedEventArgs e)
        {
            var btn = tabFloors.Template.FindName("AddNewFloorButton", tabFloors);
        }

        /// <summary>
        /// Raises ControlSystemClicked for the control system of the clicked cycle-bar panel; any
        /// other DataContext is ignored.
        /// </summary>
        private void ControlSystem_Click(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe != null)
            {
                var tup = fe.DataContext as Tuple<ControlSystem, List<CoolingCycle>>;
                if (tup != null)
                {
                    ControlSystemClicked?.Invoke(this, new ItemEventArgs<ControlSystem>(tup.Item1));
                }
            }
        }

        /// <summary>
        /// Raised by the CurrentOverlay setter with this window as sender, after PropertyChanged.
        /// </summary>
        public static event EventHandler<EventArgs> CurrentOverlayChanged;

        /// <summary>
        /// The Show commands only open their overlay and leave an overlay that is already shown in
        /// place.
        /// </summary>
        private void ShowTreeView_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SetOverlay<PlanTreeViewModel>();
        }

        private void ShowRemoteControlPanel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SetOverlay<RemoteControlPanel2ViewModel>();
        }

        private void ShowWiringPanel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SetOverlay<WiringViewModel>();
        }

        /// <summary>
        /// The wiring overlay is cleaned up like PlanTreeView and RemoteControlPanel2View: the view
        /// model being replaced, and the current one when the overlay leaves the tree.
        /// </summary>
        private void WiringOverlay_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is WiringViewModel vm)
                vm.Cleanup();
        }

        private void WiringOverlay_Unloaded(object sender, RoutedEventArgs e)
        {
            // When the overlay unloads, its DataContext still holds the current view model, which
            // is cleaned up here.
            if (((FrameworkElement)sender).DataContext is WiringViewModel vm)
                vm.Cleanup();
        }

        /// <summary>
        /// Handles a series preset picked in a cycle's combo box. A preset is applied only when
        /// exactly one item was added and it differs from the cycle's current preset. If the change
        /// would remove plot elements, their short names are shown and the user must confirm.
        /// Declining restores the combo box to the current preset and leaves the cycle unchanged.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cycle = ((ComboBox)sender).DataContext as CoolingCycle;
            if(cycle != null && e.AddedItems.Count == 1)
            {
                CoolingCycleSeriesPreset series;
                switch (e.AddedItems[0])
                {
                    case CoolingCycleSeriesPreset _:
                        series = (CoolingCycleSeriesPreset) e.AddedItems[0];
                        if (series != cycle.SeriesPreset)
                        {
                            var removedPlotElements = cycle.PreviewChangeSeries(series);
                            if (removedPlotElements.Any())
                            {
                                if (MsgBox.ShowQuestion($"Folgende elemente werden entfernt:{Environment.NewLine}{Environment.NewLine}{string.Join("\n", removedPlotElements.Select(p => p.ShortName))}{Environment.NewLine}{Environment.NewLine}Möchten Sie fortfahren?", "Systemwechsel") != MsgBoxResult.Yes)
                                {
                                    // Restoring the selection raises this handler again with the
                                    // current preset, which equals SeriesPreset and is ignored;
                                    // any exception from setting it is dropped.
                                    try
                                    {
                                        ((ComboBox)sender).SelectedItem = cycle.SeriesPreset;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    return;
                                }
                            }

                            // Applies the series after the user confirms, or straight away when no
                            // elements would be removed.
                            cycle.ChangeSeries(series);
                        }
                        break;
                }
            }
        }
    }
}
