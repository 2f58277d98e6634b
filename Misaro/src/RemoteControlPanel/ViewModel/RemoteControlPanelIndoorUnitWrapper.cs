using Misaro.Plot;

namespace Misaro.RemoteControlPanel.ViewModel
{
    /// <summary>
    /// Wraps one indoor unit for the panel. Cleanup drops the reference, so the wrapper no longer
    /// keeps the unit alive.
    /// </summary>
    public class RemoteControlPanelIndoorUnitWrapper : BaseViewModel
    {
        /// <summary>
        /// Gets the <see cref="PlotElementIndoorUnit"/>.
        /// </summary>
        public PlotElementIndoorUnit IndoorUnit { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteControlPanelIndoorUnitWrapper"/> class.
        /// </summary>
        /// <param name="indoorUnit">The <see cref="PlotElementIndoorUnit"/>.</param>
        public RemoteControlPanelIndoorUnitWrapper(PlotElementIndoorUnit indoorUnit)
        {
            this.IndoorUnit = indoorUnit;
        }

        protected override void CleanupOverride()
        {
            this.IndoorUnit = null;
            base.CleanupOverride();
        }
    }
}
