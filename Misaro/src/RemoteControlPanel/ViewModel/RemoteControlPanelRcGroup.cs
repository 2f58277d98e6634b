namespace Misaro.RemoteControlPanel.ViewModel
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// One remote-control group on the panel: its indoor units and the remotes that have data.
    /// </summary>
    public class RemoteControlPanelRcGroup : BaseViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteControlPanelRcGroup"/> class.
        /// </summary>
        public RemoteControlPanelRcGroup()
        {
            this.IndoorUnits = new ObservableCollection<RemoteControlPanelIndoorUnitWrapper>();
            // This is a plain List with no change notification. It is only filled before the group
            // is handed to the view.
            this.RemoteControls = new List<RemoteControlDeviceWrapper>();
        }

        /// <summary>
        /// Gets or sets the GroupNumber.
        /// </summary>
        public uint GroupNumber { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="RemoteControlDeviceWrapper"/>s.
        /// </summary>
        public List<RemoteControlDeviceWrapper> RemoteControls { get; set; }

        /// <summary>
        /// Gets the <see cref="RemoteControlPanelIndoorUnitWrapper"/>s.
        /// </summary>
        public ObservableCollection<RemoteControlPanelIndoorUnitWrapper> IndoorUnits { get; private set; }

        protected override void CleanupOverride()
        {
            // Both collections are null after cleanup, so using the group afterwards throws.
            if (this.RemoteControls != null)
            {
                foreach (var rcViewModel in this.RemoteControls)
                {
                    rcViewModel.Cleanup();
                }

                this.RemoteControls = null;
            }

            if (this.IndoorUnits != null)
            {
                foreach (var fiViewModel in this.IndoorUnits)
                {
                    fiViewModel.Cleanup();
                }

                this.IndoorUnits = null;
            }

            base.CleanupOverride();
        }
    }
}
