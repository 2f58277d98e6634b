/*
 * Holds one ControlSystem for a view; the constructor stores it and cleanup releases the reference
 * before base cleanup runs.
 */
using Misaro.Core;
using Misaro.Data;

namespace Misaro.Plot.Wrapper
{
    public class ControlSystemWrapper : BaseViewModel
    {
        public ControlSystemWrapper(ControlSystem controlSystem)
        {
            this.ControlSystem = controlSystem;
        }


        /// <summary>
        /// Gets or sets the control system.
        /// </summary>
        public ControlSystem ControlSystem { get; private set; }

        protected override void CleanupOverride()
        {
            this.ControlSystem = null;
            base.CleanupOverride();
        }
    }
}
