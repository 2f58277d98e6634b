/*
 * Wraps a power unit as a wiring element that always reports a Tb7 connection but neither a Tb3
 * connection nor a Tb7 port.
 */
using Misaro.Data;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementPowerUnit : WiringElement
    {
        public WiringElementPowerUnit(PowerUnit unit)
            : base(unit)
        {
        }

        #region Properties

        public override bool HasTb3Connection
        {
            get
            {
                return false;
            }
        }

        public override bool HasTb7Connection
        {
            get
            {
                return true;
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
