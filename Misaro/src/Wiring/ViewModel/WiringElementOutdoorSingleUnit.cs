/*
 * Wraps one outdoor plot unit that belongs to a WiringElementOutdoorUnit and carries its first and
 * last position flags. Code in the same assembly sets these flags, and Cleanup drops both
 * references.
 */
using Misaro.Annotations;
using Misaro.Plot;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementOutdoorSingleUnit : INotifyPropertyChanged
    {
        public PlotElementOutdoorUnit BaseUnit { get; private set; }

        public WiringElementOutdoorUnit ParentUnit { get; private set; }

        /// <summary>
        /// Internal setters let only code in this assembly change the first and last flags, and
        /// setting them raises no PropertyChanged.
        /// </summary>
        public bool IsFirst { get; internal set; }

        public bool IsLast { get; internal set; }

        public WiringElementOutdoorSingleUnit(PlotElementOutdoorUnit baseUnit, WiringElementOutdoorUnit parentUnit)
        {
            BaseUnit = baseUnit;
            ParentUnit = parentUnit;
        }

        /// <summary>
        /// After this call, BaseUnit and ParentUnit are null, so callers must not use them
        /// afterwards.
        /// </summary>
        public void Cleanup()
        {
            BaseUnit = null;
            ParentUnit = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call makes raising the event safe with no subscribers, and
            // CallerMemberName fills in the calling property's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
