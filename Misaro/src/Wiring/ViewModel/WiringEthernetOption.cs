/*
 * Wraps a remote control that is shown as its own item on the ethernet hub rather than inside a
 * control system's bus. WiringSystemControlsViewModel creates these for global control items and
 * for global-scope controls that have an IP address.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Data;

namespace Misaro.Wiring.ViewModel
{
    public class WiringEthernetOption : WiringEthernetItem, INotifyPropertyChanged
    {
        public WiringEthernetOption(SystemRemoteControl planElement)
        {
            PlanElement = planElement;
        }

        public override void Cleanup()
        {
            PlanElement = null;
            base.Cleanup();
        }

        public SystemRemoteControl PlanElement { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
