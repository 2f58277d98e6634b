/*
 * Drives the wiring overlay, which shows either the wiring of cooling cycles or the system
 * controls of the control systems. Selecting a cycle in the main window discards the system
 * controls and rebuilds Cycles for the current cycle. Clicking a control system discards the
 * cycles and builds a new WiringSystemControlsViewModel. IsEmpty combines one empty flag per mode,
 * and the zoom commands change Scale in fixed steps. Cleanup must be called to detach from the
 * three static events this class subscribes to and to release both child view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Properties;
using BelmeVan.Events;

namespace Misaro.Wiring.ViewModel
{
    public class WiringViewModel : INotifyPropertyChanged, IOverlayViewModel
    {
        public event EventHandler<EventArgs> CloseRequested;
        public event EventHandler<EventArgs> Closed;


        public string OverlayTypeName => "WiringView";

        #region Commands

        public ICommand CloseCommand { get; }
        public ICommand ZoomInCommand { get; set; }
        public ICommand ZoomOutCommand { get; set; }

        #endregion Commands

        public bool PrintMode { get; set; }

        /// <summary>
        /// Subscribes to three static events, starts at scale 1 and immediately shows the current
        /// cycle.
        /// </summary>
        public WiringViewModel()
        {
            CloseCommand = new RelayCommand(param => RequestClose());
            ZoomInCommand = new RelayCommand(param => ZoomStep());
            ZoomOutCommand = new RelayCommand(param => ZoomStep(true));

            CoolingCycle.CurrentCycleChanged += CoolingCycle_CurrentCycleChanged;
            ControlSystem.CurrentControlSystemChanged += ControlSystem_CurrentControlSystemChanged;
            WindowMain.ControlSystemClicked += WindowMain_ControlSystemClicked;
            _scale = 1;

            InitializeCycles();
        }

        /// <summary>
        /// Subscribes to the same events but builds no cycles, so Cycles stays null until
        /// InitializeCycles is called, for example with an explicit set of cycles.
        /// </summary>
        public WiringViewModel(bool printMode)
        {
            CloseCommand = new RelayCommand(param => RequestClose());
            ZoomInCommand = new RelayCommand(param => ZoomStep());
			ZoomOutCommand = new RelayCommand(param => ZoomStep(true));

            CoolingCycle.CurrentCycleChanged += CoolingCycle_CurrentCycleChanged;
            ControlSystem.CurrentControlSystemChanged += ControlSystem_CurrentControlSystemChanged;
            WindowMain.ControlSystemClicked += WindowMain_ControlSystemClicked;
            _scale = 1;
            PrintMode = printMode;
        }

        private ObservableCollection<WiringCycleViewModel> _cycles;
        public ObservableCollection<WiringCycleViewModel> Cycles
        {
            get => _cycles;
            set
            {
                _cycles = value;
                OnPropertyChanged();
            }
        }

        private double _scale;
        public double Scale
        {
            get => _scale;
            set
            {
                _scale = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True as soon as either mode has nothing to draw; both setters below also raise a change
        /// for this property.
        /// </summary>
        public bool IsEmpty => IsEmptyCycle || IsEmptyControlSystem;

        private bool _isEmptyCycle;
        public bool IsEmptyCycle
        {
            get => _isEmptyCycle;
            set
            {
                _isEmptyCycle = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        private bool _isEmptyControlSystem;
        public bool IsEmptyControlSystem
        {
            get => _isEmptyControlSystem;
            set
            {
                _isEmptyControlSystem = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        private WiringSystemControlsViewModel _systemControls;
        public WiringSystemControlsViewModel SystemControls
        {
            get => _systemControls;
            set
            {
                _systemControls = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Cleans the previous system controls before replacing them. The new view model builds its
        /// items in its constructor, so its IsEmpty is already final when copied here.
        /// </summary>
        public void InitializeSystemControls()
        {
            SystemControls?.Cleanup();
            SystemControls = new WiringSystemControlsViewModel();
            IsEmptyControlSystem = SystemControls.IsEmpty;
        }

        /// <summary>
        /// With cycles given, one WiringCycleViewModel is made per cycle. With null, only the
        /// current cycle is shown, or nothing when there is no current cycle. PrintMode is passed
        /// to each cycle view model when it is created.
        /// </summary>
        public void InitializeCycles(IEnumerable<CoolingCycle> cycles = null)
        {
            if (Cycles != null)
            {
                CleanupCycles();
            }

            Cycles = new ObservableCollection<WiringCycleViewModel>();

            if (cycles != null)
            {
                foreach (CoolingCycle cycle in cycles)
                {
                    Cycles.Add(new WiringCycleViewModel(cycle, PrintMode));
                }
            }
            else
            {
                CoolingCycle currentCycle = CoolingCycle.CurrentCycle;
                if (currentCycle != null)
                {
                    Cycles.Add(new WiringCycleViewModel(currentCycle, PrintMode));
                }
            }

            // All is true on an empty sequence, so having no cycles at all also counts as empty.
            // The system-control flag is reset because this mode now shows cycles.
            IsEmptyCycle = Cycles.All(c => c.Elements == null || c.Elements.Count == 0);
            IsEmptyControlSystem = false;
        }

        internal void Zoom(double delta)
        {
            // The sum is rounded to two decimals and kept only when it lies between 0.1 and 3. For
            // example, 2.95 + 0.1 gives 3.05, which is rejected, so Scale stays at 2.95.
            double d = Math.Round(Scale + delta, 2);
            if (d >= 0.1 && d <= 3)
                Scale = d;
        }

        public void ZoomStep(bool zoomOut = false)
        {
            Zoom(zoomOut ? -Settings.Default.ZoomStep : Settings.Default.ZoomStep);
        }

        private void RequestClose()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Setting Cycles to null after clearing raises a change, so bound views drop the old
        /// collection.
        /// </summary>
        private void CleanupCycles()
        {
            if (Cycles != null)
            {
                foreach (WiringCycleViewModel wiringCycleViewModel in Cycles)
                {
                    wiringCycleViewModel.Cleanup();
                }

                Cycles.Clear();
                Cycles = null;
            }
        }

        private void CleanupSystemControls()
        {
            if (SystemControls != null)
            {
                SystemControls.Cleanup();
                SystemControls = null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Handlers are removed first so that no event rebuilds content during teardown. Closed is
        /// raised only after both child view models are cleaned.
        /// </summary>
        public void Cleanup()
        {
            CoolingCycle.CurrentCycleChanged -= CoolingCycle_CurrentCycleChanged;
            ControlSystem.CurrentControlSystemChanged -= ControlSystem_CurrentControlSystemChanged;
            WindowMain.ControlSystemClicked -= WindowMain_ControlSystemClicked;

            CleanupSystemControls();
            CleanupCycles();
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary> Event that is raised when the CurrentCycle changes in WindowMain </summary>
        private void CoolingCycle_CurrentCycleChanged(object sender, EventArgs e)
        {
            // Only a change whose sender is a selected cycle switches the overlay back to cycle
            // mode.
            if (sender is CoolingCycle cycle && cycle.IsSelected)
            {
                CleanupSystemControls();
                InitializeCycles();
            }
        }

        /// <summary> Event that is raised when the CurrentControlSystem changes in WindowMain </summary>
        private void ControlSystem_CurrentControlSystemChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Switching to control system mode clears IsEmptyCycle, so only the system controls'
        /// emptiness decides IsEmpty.
        /// </summary>
        private void WindowMain_ControlSystemClicked(object sender, ItemEventArgs<ControlSystem> e)
        {
            CleanupCycles();
            IsEmptyCycle = false;
            InitializeSystemControls();
        }
    }
}
