namespace Misaro.Wiring.ViewModel
{
    /// <summary>
    /// One entry on the shared Ethernet hub of the system controls view: a control system's bus or
    /// a single remote control. WiringSystemControlsViewModel sets the hub slot before it calls
    /// InitializeAll.
    /// </summary>
    public abstract class WiringEthernetItem
    {
        /// <summary>
        /// Number of entries on the hub.
        /// </summary>
        public int NumItemsOnHub { get; set; }

        /// <summary>
        /// Slot of this entry on the hub, counted down from NumItemsOnHub to 1.
        /// </summary>
        public int PositionOnHub { get; set; }

        /// <summary>
        /// Builds the entry's content. A single remote control has nothing to build.
        /// </summary>
        public virtual void InitializeAll()
        {
        }

        /// <summary>
        /// Releases what the entry holds. The base holds nothing.
        /// </summary>
        public virtual void Cleanup()
        {
        }
    }
}
