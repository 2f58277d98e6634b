using Misaro.Data;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementSystemRemoteControl : WiringElement
    {
        public WiringElementSystemRemoteControl(SystemRemoteControl unit)
            : base(unit)
        {
            
        }

        #region Properties

        public SystemRemoteControl RemoteControl
        {
            get
            {
                return this.Unit as SystemRemoteControl;
            }
        }

        public int NumItemsOnHub { get; set; }

        /// <summary>
        /// Represents the position of the unit in the Tb3 connection queue.
        /// It is 0 index based.
        /// </summary>
        public int PositionOnHub { get; set; }

        /// <summary>
        /// Represents whether this device is the first on the Tb3 bus connection.
        /// This concept is used to apply different orders of Tb3 when connecting up multiple
        /// devices on one hub.
        /// </summary>
        public bool IsFirstOnTb3 { get; set; }

        /// <summary>
        /// Represents whether this device is the last on the Tb3 bus connection.
        /// This concept is used to apply different orders of Tb3 when connecting up multiple
        /// devices on one hub.
        /// </summary>
        public bool IsLastOnTb3 { get; set; }

        /// <summary>
        /// ParentBusId -1 means TB7. Any other value means a TB3 inner bus.
        /// </summary>
        public override bool HasTb3Connection
        {
            get
            {
                // A null RemoteControl compares as not equal to -1. This makes the property true
                // while HasTb7Connection is false.
                return this.RemoteControl?.ParentBusId != -1;
            }
        }

        public override bool HasTb7Connection
        {
            get
            {
                // True only for a remote control with ParentBusId -1, which is the same test the
                // outdoor unit uses for its TB7 remote.
                return this.RemoteControl?.ParentBusId == -1;
            }
        }

        public override bool HasTb7Port
        {
            get
            {
                return false;
            }
        }

        #endregion
    }
}
