/*
 * Backs the tree overlay for one cooling cycle. It builds a NestedPlanTreeViewModel from the
 * children of the cycle's outdoor unit, plus a caption naming the cycle and counting its indoor
 * units. It subscribes to static events for current cycle changes, plot elements added to or
 * removed from floors, and port connection changes, and rebuilds on each of them. CloseCommand
 * only raises CloseRequested, while Cleanup unsubscribes, cleans up the child view models and
 * raises Closed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Plot;

namespace Misaro.TreePlan
{
    public class PlanTreeViewModel : INotifyPropertyChanged, IOverlayViewModel
    {
        private ObservableCollection<NestedPlanTreeViewModel> _nestedPlanTreeViewModel;

        public event EventHandler<EventArgs> CloseRequested;
        public event EventHandler<EventArgs> Closed;

        private string _currentCycleText;

        private bool _printMode = false;

        public string OverlayTypeName => "TreeView";

        public ObservableCollection<NestedPlanTreeViewModel> NestedPlanTreeViewModels
        {
            get => _nestedPlanTreeViewModel;
            set
            {
                _nestedPlanTreeViewModel = value;
                OnPropertyChanged();
            }
        }

        public ICommand CloseCommand { get; }

        public string CurrentCycleText
        {
            get => _currentCycleText;
            set
            {
                _currentCycleText = value;
                OnPropertyChanged();
            }
        }

        public bool PrintMode
        {
            get => _printMode;
            set
            {
                _printMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Uses the cycle that is current at construction time; a null current cycle leads to the
        /// caption-only case in BuildViewModel.
        /// </summary>
        public PlanTreeViewModel() : this(CoolingCycle.CurrentCycle)
        {
        }

        public PlanTreeViewModel(CoolingCycle cycle)
        {
            NestedPlanTreeViewModels = new ObservableCollection<NestedPlanTreeViewModel>();
            CloseCommand = new RelayCommand(param => RequestClose());
            BuildViewModel(cycle);
            AddEventListeners();
        }

        private void RequestClose()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// These events are static, so they keep this instance reachable, and rebuilding, until
        /// Cleanup removes the handlers.
        /// </summary>
        private void AddEventListeners()
        {
            CoolingCycle.CurrentCycleChanged +=
                CoolingCycle_CurrentCycleChanged;
            Floor.PlotElementAdded +=
                Floor_PlotElementsChanged;
            Floor.PlotElementRemoved +=
                Floor_PlotElementsChanged;
            ConnectionPort.IsConnectedChanged +=
                Floor_PlotElementsChanged;
        }

        private void RemoveEventListeners()
        {
            CoolingCycle.CurrentCycleChanged -=
                CoolingCycle_CurrentCycleChanged;
            Floor.PlotElementAdded -=
                Floor_PlotElementsChanged;
            Floor.PlotElementRemoved -=
                Floor_PlotElementsChanged;
            ConnectionPort.IsConnectedChanged -=
                Floor_PlotElementsChanged;
        }

        private void CoolingCycle_CurrentCycleChanged(object sender, EventArgs e)
        {
            BuildViewModel(sender as CoolingCycle);
        }

        /// <summary>
        /// Floor and port events are routed here too; when the sender is not a CoolingCycle, the
        /// cast gives null and BuildViewModel falls back to CoolingCycle.CurrentCycle.
        /// </summary>
        private void Floor_PlotElementsChanged(object sender, EventArgs e)
        {
            BuildViewModel(sender as CoolingCycle);
        }

        private void BuildViewModel(CoolingCycle cycle)
        {
            // Old child view models are cleaned up and the collection is replaced rather than
            // cleared, which raises PropertyChanged for NestedPlanTreeViewModels so bindings
            // follow the new collection.
            if (NestedPlanTreeViewModels.Any())
            {
                foreach (var child in NestedPlanTreeViewModels)
                {
                    child.Cleanup();
                }

                NestedPlanTreeViewModels = new ObservableCollection<NestedPlanTreeViewModel>();
            }

            if (cycle == null)
                cycle = CoolingCycle.CurrentCycle;

            if (cycle != null)
            {
                var outdoorUnit = cycle.OutdoorUnit;
                // At most one child is added, rooted at the outdoor unit's own children; a cycle
                // without an outdoor unit shows only the caption.
                if (outdoorUnit != null)
                    NestedPlanTreeViewModels.Add(NestedPlanTreeViewModel.CreateChild(outdoorUnit.GetSelfChildren()));

                // The caption is the cycle's name with its system, followed by the number of
                // PlotElementIndoorUnit elements in the cycle.
                CurrentCycleText = $"{cycle.NameWithSystem}, {cycle.PlotElements.OfType<PlotElementIndoorUnit>().Count()} Innengeräte";
            }
            else
                CurrentCycleText = "Kein Kältekreislauf definiert";
        }

        public void Cleanup()
        {
            this.RemoveEventListeners();
            if (NestedPlanTreeViewModels != null)
            {
                foreach (var viewModel in NestedPlanTreeViewModels)
                {
                    viewModel.Cleanup();
                }

                // Clearing comes after the cleanup loop so that no child view model is dropped
                // without its own Cleanup.
                NestedPlanTreeViewModels.Clear();
            }

            Closed?.Invoke(this, EventArgs.Empty);
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
