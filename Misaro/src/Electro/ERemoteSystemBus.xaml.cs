using Misaro.Data;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Electro
{
    /// <summary>
    /// Interaction logic for a remote control belonging to the external system bus
    /// </summary>
    public partial class ERemoteSystemBus : UserControl
    {
        public ERemoteSystemBus()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Sets the name, address and type of the remote control and shows its timer if present
        /// </summary>
        /// <param name="rcData">Data of the remote control</param>
        /// <param name="address">Bus address of the unit</param>
        /// <param name="firstInRow">Whether the control is the first one in its row</param>
        public ERemoteSystemBus(RemoteControlSystemData rcData, UnitAddress address, bool firstInRow) :
            this()
        {
            // The timer gets its own box below, so "+Timer" is removed from the shown name.
            UnitName.Text = rcData.RCName.Replace("+Timer", "");
            Address.Text = address.Address.ToString();
            SType.Text = rcData.SType;
            // Exactly one connector shows: the row's first control draws a half line with a riser,
            // the others a full-width line.
            BusConnector.Visibility = (!firstInRow ? Visibility.Visible : Visibility.Hidden);
            BusConnectorRow.Visibility = (firstInRow ? Visibility.Visible : Visibility.Hidden);

            // An empty RCTimer keeps the timer box hidden.
            if (rcData.RCTimer != "")
            {
                TimerName.Text = rcData.RCTimer;
                Timer.Visibility = Visibility.Visible;
            }
        }
    }
}
