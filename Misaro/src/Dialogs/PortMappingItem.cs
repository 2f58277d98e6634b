using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Misaro.Dialogs
{
    /// <summary>
    /// One port of a multi-port element (BC, branch box, multi T-piece) in the PortMappingDialog,
    /// shown while the element is swapped for a model with fewer ports. Overhang ports are those
    /// that vanish; a requested mapping links an overhang port to a free remaining port.
    /// </summary>
    public class PortMappingItem : INotifyPropertyChanged
    {
        private PortMappingItemConnectionState _connectedState;
        private bool _isPending;

        /// <summary>
        /// The 1-based port number.
        /// </summary>
        public int Port { get; set; }

        public PortMappingItemConnectionState ConnectedState
        {
            get { return _connectedState; }
            set
            {
                if (_connectedState == value) return;
                _connectedState = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True for a port the new model no longer has.
        /// </summary>
        public bool IsOverhang { get; set; }

        /// <summary>
        /// True for a blocked port without a connection of its own: the second half of a
        /// connection that takes two ports.
        /// </summary>
        public bool IsPairedPort { get; set; }

        /// <summary>
        /// True while the port waits for the click on its target port.
        /// </summary>
        public bool IsPending
        {
            get { return _isPending; }
            set
            {
                if (_isPending == value) return;
                _isPending = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The port on the other side of a requested mapping.
        /// </summary>
        public PortMappingItem MappingTarget { get; set; }

        /// <summary>
        /// The other port of a connection that takes two ports.
        /// </summary>
        public PortMappingItem Twin { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
