using Misaro.Data;

namespace Misaro.RemoteControlPanel.ViewModel
{
    /// <summary>
    /// Wraps one RemoteControlDevice for the panel. ShowWarning is set by the cycle view model when
    /// the group is built.
    /// </summary>
    public class RemoteControlDeviceWrapper : BaseViewModel
    {
        /// <summary>
        /// Gets the <see cref="RemoteControlDevice"/>.
        /// </summary>
        public RemoteControlDevice RemoteControl { get; private set; }

        /// <summary>
        /// Gets or sets the ShowWarning property.
        /// </summary>
        public bool ShowWarning { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteControlDeviceWrapper"/> class.
        /// </summary>
        /// <param name="remoteControl">The <see cref="RemoteControlDevice"/>.</param>
        public RemoteControlDeviceWrapper(RemoteControlDevice remoteControl)
        {
            this.RemoteControl = remoteControl;
        }

        protected override void CleanupOverride()
        {
            // Dropping the reference means a cleaned-up wrapper no longer keeps the device alive.
            this.RemoteControl = null;
            base.CleanupOverride();
        }
    }
}
