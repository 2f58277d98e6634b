/*
 * Shows a bus-connected remote's group and its name with the bus address, and reveals the timer
 * panel when a timer name is present.
 */
using Misaro.Data;

namespace Misaro.Electro
{
    /// <summary>
    /// Interaction logic for ERemoteBus.xaml
    /// </summary>
    public partial class ERemoteBus
    {
        public ERemoteBus()
        {
            InitializeComponent();
        }

        public ERemoteBus(RemoteControlDevice rc)
            : this()
        {
            if (rc.HasData())
            {
                // An empty timer name leaves the Timer panel's visibility unchanged.
                if (rc.RCData.RCTimer != "")
                {
                    TimerName.Text = rc.RCData.RCTimer;
                    Timer.Visibility = System.Windows.Visibility.Visible;
                }

                Group.Text = rc.Group.ToString();
                // Strips "+Timer" and appends the address, e.g. "RC+Timer" at address 5 gives "RC
                // (5)".
                RCName.Text = rc.RCData.RCName.Replace("+Timer", "") + " (" + rc.RCAddress.Address.ToString() + ")";
            }
        }
    }
}
