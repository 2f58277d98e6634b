/*
 * View model for one control system in the remote control panel. It builds a cycle view model for
 * each cycle of the control system, and it exposes that system's remote controls together with the
 * global ones. A change to either list of control items only raises a property change for
 * RemoteControls, while the cycle list is rebuilt only when InitializeAll is called. Cleanup
 * detaches both handlers, cleans the cycle view models and unselects a selected remote control.
 */
namespace Misaro.RemoteControlPanel.ViewModel
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Misaro.Core;
    using Misaro.Data;

    public class RemoteControlPanelControlSystemViewModel : BaseViewModel
    {
        /// <summary>
        /// The backing property.
        /// </summary>
        private ObservableCollection<RemoteControlPanelCycleViewModel> _cycles;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteControlPanelControlSystemViewModel"/> class.
        /// </summary>
        /// <param name="controlSystem">The <see cref="ControlSystem"/>.</param>
        public RemoteControlPanelControlSystemViewModel(ControlSystem controlSystem)
        {
            this.ControlSystem = controlSystem;
            this.InitializeAll();

            ControlSystem.ControlItemsChanged += this.ControlSystem_ControlItemsChanged;
            ControlSystem.GlobalControlItemsChanged += this.ControlSystem_ControlItemsChanged;
        }

        /// <summary>
        /// Gets the <see cref="ControlSystem"/>.
        /// </summary>
        public ControlSystem ControlSystem { get; private set; }

        /// <summary>
        /// Gets the <see cref="RemoteControlPanelCycleViewModel"/>s.
        /// </summary>
        public ObservableCollection<RemoteControlPanelCycleViewModel> Cycles
        {
            get
            {
                return this._cycles;
            }

            set
            {
                this._cycles = value;
                this.OnPropertyChanged(nameof(this.Cycles));
            }
        }

        /// <summary>
        /// Gets the <see cref="SystemRemoteControl"/>s.
        /// Includes <see cref="ControlSystem.GlobalControlItems"/>.
        /// </summary>
        public List<SystemRemoteControl> RemoteControls => this.ControlSystem.RemoteControls.Concat(ControlSystem.GlobalControlItems).ToList();

        /// <summary>
        /// Initializes the control system.
        /// </summary>
        public void InitializeAll()
        {
            // Old cycle view models are cleaned and removed from the old collection before a new
            // collection replaces it. The setter raises the property change that tells bindings to
            // take the new collection.
            if (this.Cycles != null)
            {
                foreach (var cycleVm in this.Cycles)
                {
                    cycleVm.Cleanup();
                }

                this.Cycles.Clear();
            }

            var newControlSystems = new ObservableCollection<RemoteControlPanelCycleViewModel>();
            var cycles = this.ControlSystem.Cycles.ToList();
            for (var i = 0; i < cycles.Count; i++)
            {
                var cycle = cycles[i];
                // Only the cycle at index 0 is marked IsFirst; with cycles A, B and C, only A gets
                // true.
                var newCsVm = new RemoteControlPanelCycleViewModel(cycle) { IsFirst = i == 0 };
                newControlSystems.Add(newCsVm);
            }

            this.Cycles = newControlSystems;
        }

        protected override void CleanupOverride()
        {
            ControlSystem.ControlItemsChanged -= this.ControlSystem_ControlItemsChanged;
            ControlSystem.GlobalControlItemsChanged -= this.ControlSystem_ControlItemsChanged;
            if (this.Cycles != null)
            {
                foreach (var cycleVm in this.Cycles)
                {
                    cycleVm.Cleanup();
                }

                // RemoteControls builds a new list from the local and global items each time it is
                // read, and only the first selected one is reset here.
                var selectedRc = this.RemoteControls?.FirstOrDefault(r => r.Selected);
                if (selectedRc != null)
                {
                    selectedRc.Selected = false;
                }

                this.Cycles.Clear();
            }

            base.CleanupOverride();
        }

        private void ControlSystem_ControlItemsChanged(object sender, PlanItemEventArgs e)
        {
            // Changes to both local and global items end here, and the getter recomputes the
            // combined list when bindings read it again.
            this.OnPropertyChanged(nameof(this.RemoteControls));
        }
    }
}
