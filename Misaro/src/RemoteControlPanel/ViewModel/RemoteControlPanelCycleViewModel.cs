/*
 * View model for one cooling cycle in the remote control panel. It groups the cycle's indoor units
 * by the group number of their remote control device: one group for each nonzero number, and one
 * single-unit group for each unit whose device is null or has group 0. Each group lists wrappers
 * for its indoor units and for every device that has data. Any GroupChanged or DataChanged event
 * of RemoteControlDevice rebuilds the whole group list, except while the remote control tool is
 * active.
 */
namespace Misaro.RemoteControlPanel.ViewModel
{
    using System.Collections.ObjectModel;
    using System.Linq;

    using Misaro.Core;
    using Misaro.Data;
    using Misaro.Plot;

    public class RemoteControlPanelCycleViewModel : BaseViewModel
    {
        /// <summary>
        /// The backing property.
        /// </summary>
        private ObservableCollection<RemoteControlPanelRcGroup> _rcGroups;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteControlPanelCycleViewModel"/> class.
        /// </summary>
        /// <param name="cycle">The <see cref="CoolingCycle"/>.</param>
        public RemoteControlPanelCycleViewModel(CoolingCycle cycle)
        {
            this.Cycle = cycle;

            this.InitializeAll();

            RemoteControlDevice.GroupChanged += this.RemoteControlDeviceChanged;
            RemoteControlDevice.DataChanged += this.RemoteControlDeviceChanged;
        }

        /// <summary>
        ///  Gets the <see cref="CoolingCycle"/>.
        /// </summary>
        public CoolingCycle Cycle { get; private set; }

        /// <summary>
        /// Gets or sets the <see cref="RemoteControlPanelRcGroup"/>s.
        /// </summary>
        public ObservableCollection<RemoteControlPanelRcGroup> RcGroups
        {
            get
            {
                return this._rcGroups;
            }

            private set
            {
                this._rcGroups = value;
                this.OnPropertyChanged(nameof(RcGroups));
            }
        }

        /// <summary>
        /// Gets or sets the IsFirst property.
        /// </summary>
        public object IsFirst { get; set; }

        /// <summary>
        /// Initializes the cycle.
        /// </summary>
        private void InitializeAll()
        {
            if (this.RcGroups != null)
            {
                foreach (var rgvm in this.RcGroups)
                {
                    rgvm.Cleanup();
                }
            }

            var newRcGroups = new ObservableCollection<RemoteControlPanelRcGroup>();

            var iuList = this.Cycle.PlotElements.OfType<PlotElementIndoorUnit>().ToList();
            // The groups keep the order in which their group numbers first appear, and the units
            // inside each group keep their order in PlotElements.
            var iusWithGroup = iuList
                .Where(iu => (iu.RC?.Group ?? 0) != 0).GroupBy(iu => iu.RC.Group);
            foreach (var iuWg in iusWithGroup.ToList())
            {
                var myRcGroup = new RemoteControlPanelRcGroup() { GroupNumber = iuWg.Key };
                // i counts the indoor units in the group, including those whose device has no
                // data, and sets the device warning from the third unit on. Example: four units in
                // group 5, all with data, give warnings on the third and fourth device wrappers.
                int i = 0;
                foreach (PlotElementIndoorUnit iu in iuWg)
                {
                    ++i;
                    myRcGroup.IndoorUnits.Add(new RemoteControlPanelIndoorUnitWrapper(iu));
                    if (iu.RC.HasData())
                    {
                        myRcGroup.RemoteControls.Add(new RemoteControlDeviceWrapper(iu.RC) { ShowWarning = i > 2 });
                    }
                }

                newRcGroups.Add(myRcGroup);
            }

            // Each unit without a group gets a group of its own, whose GroupNumber stays at the
            // default 0.
            var iusWithoutGroup = iuList.Where(iu => iu.RC == null || iu.RC.Group == 0);
            foreach (var iuWog in iusWithoutGroup.ToList())
            {
                var myRcGroup = new RemoteControlPanelRcGroup();
                myRcGroup.IndoorUnits.Add(new RemoteControlPanelIndoorUnitWrapper(iuWog));
                if (iuWog.RC.HasData())
                {
                    myRcGroup.RemoteControls.Add(new RemoteControlDeviceWrapper(iuWog.RC));
                }

                newRcGroups.Add(myRcGroup);
            }

            this.RcGroups = newRcGroups;
        }

        protected override void CleanupOverride()
        {
            RemoteControlDevice.GroupChanged -= this.RemoteControlDeviceChanged;
            RemoteControlDevice.DataChanged -= this.RemoteControlDeviceChanged;
            this.Cycle = null;
            base.CleanupOverride();
        }

        /// <summary>
        /// The events are static, so a change on any device rebuilds every live cycle view model.
        /// While ToolDeviceRc is the current tool, the rebuild is skipped.
        /// </summary>
        private void RemoteControlDeviceChanged(object sender, System.EventArgs e)
        {
            if (PlanManager.Instance.CurrentTool is Tools.ToolDeviceRc)
            {
                return;
            }

            this.InitializeAll();
        }
    }
}
