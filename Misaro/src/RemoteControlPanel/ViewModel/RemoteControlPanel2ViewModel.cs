/*
 * View model for the remote control overlay. It keeps a one-item list holding the view model of a
 * single control system, and rebuilds it whenever the current control system changes or a control
 * system is clicked in the main window. Its commands let the view ask for closing and remove a
 * system remote control from the plan. Cleanup detaches the static event handlers and cleans every
 * child view model, and only then raises Closed.
 */
namespace Misaro.RemoteControlPanel.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;

    using Misaro;
    using Misaro.Core;
    using Misaro.Data;

    public class RemoteControlPanel2ViewModel : BaseViewModel, IOverlayViewModel
    {
        private ObservableCollection<RemoteControlPanelControlSystemViewModel> _remoteControlPanelControlSystemViewModels;

        public event EventHandler<EventArgs> CloseRequested;

        public event EventHandler<EventArgs> Closed;

        public string OverlayTypeName => "RemoteControlPanel";

        public RemoteControlPanel2ViewModel()
        {
            // The command only raises CloseRequested; closing the overlay and calling Cleanup are
            // left to whoever listens.
            this.CloseCommand = new RelayCommand(param =>
            {
                this.RequestClose();
            });

            this.RemoveItemCommand = new RelayCommand(param =>
            {
                RemoveItem(param as IPlanElement);
            });

            // This runs before the handlers are attached, so a null current control system leaves
            // ControlSystems null until a later event supplies one.
            this.InitializeAll(ControlSystem.Current);
            ControlSystem.CurrentControlSystemChanged += this.ControlSystem_CurrentControlSystemChanged;
            WindowMain.ControlSystemClicked += this.WindowMain_ControlSystemClicked;
        }

        public ICommand CloseCommand { get; }

        public ICommand RemoveItemCommand { get; }

        public ObservableCollection<RemoteControlPanelControlSystemViewModel> ControlSystems
        {
            get
            {
                return this._remoteControlPanelControlSystemViewModels;
            }

            set
            {
                this._remoteControlPanelControlSystemViewModels = value;
                this.OnPropertyChanged(nameof(this.ControlSystems));
            }
        }

        public void InitializeAll(ControlSystem current)
        {
            // A null argument keeps the list that was shown before, rather than clearing it.
            if (current == null)
            {
                return;
            }

            // Old child view models are cleaned before they are replaced, so they detach their own
            // static event handlers.
            if (this.ControlSystems != null)
            {
                foreach (var csViewModel in this.ControlSystems)
                {
                    csViewModel.Cleanup();
                }
            }

            this.ControlSystems = new ObservableCollection<RemoteControlPanelControlSystemViewModel>()
                                      {
                                          new RemoteControlPanelControlSystemViewModel(current)
                                      };
        }

        /// <summary>
        /// Rebuilds from the control system already shown, which gives fresh child view models for
        /// the same system.
        /// </summary>
        public void ReInitializeAll()
        {
            var first = this.ControlSystems.FirstOrDefault();
            if (first != null)
            {
                this.InitializeAll(first.ControlSystem);
            }
        }

        private static void RemoveItem(IPlanElement item)
        {
            // The remote control is removed from the global list and from every control system
            // that lists it. Each removal cleans the item up and marks the plan as changed.
            if ((item is SystemRemoteControl sysRc))
            {
                if (ControlSystem.GlobalControlItems.Contains(sysRc))
                {
                    ControlSystem.GlobalControlItems.Remove(sysRc);
                    sysRc.Cleanup();
                    PlanManager.Instance.IsChangedPlan = true;
                }

                foreach (ControlSystem cs in ControlSystem.ControlSystems.Where(c => c.RemoteControls.Contains(sysRc)))
                {
                    cs.RemoteControls.Remove(sysRc);
                    sysRc.Cleanup();
                    PlanManager.Instance.IsChangedPlan = true;
                }
            }
        }

        private void RequestClose()
        {
            this.CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        protected override void CleanupOverride()
        {
            ControlSystem.CurrentControlSystemChanged -= this.ControlSystem_CurrentControlSystemChanged;
            WindowMain.ControlSystemClicked -= this.WindowMain_ControlSystemClicked;
            if (this.ControlSystems != null)
            {
                foreach (var csViewModel in this.ControlSystems)
                {
                    csViewModel.Cleanup();
                }

                this.ControlSystems = null;
            }

            base.CleanupOverride();
            // Closed comes last, after the handlers are detached and the children are cleaned.
            this.Closed?.Invoke(this, EventArgs.Empty);
        }

        private void ControlSystem_CurrentControlSystemChanged(object sender, System.EventArgs e)
        {
            this.InitializeAll(ControlSystem.Current);
        }

        private void WindowMain_ControlSystemClicked(object sender, BelmeVan.Events.ItemEventArgs<ControlSystem> e)
        {
            this.InitializeAll(e.Item);
        }
    }
}
