/*
 * Builds a display element for one remote control system. The second constructor writes the system
 * name and unit address into the name label and switches the power unit and tb3 elements. The
 * TransmissionBoosters property stores the booster count and shows a booster icon, plus a count
 * label when there is more than one booster.
 */
using System.Windows;
using System.Windows.Controls;
using Misaro.Data;

namespace Misaro
{
    /// <summary>
    /// Interaction logic for ERemoteSystemW.xaml
    /// </summary>
    public partial class ERemoteSystemW
    {
        private int _transmissionBoosters;

        public ERemoteSystemW()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor with remote control system and address
        /// </summary>
        public ERemoteSystemW(RemoteControlSystemData rcData, UnitAddress address) : this()
        {
            var number = rcData.RCName;
            // Name and address are joined with a newline so the label shows them on two lines.
            UnitName.Text = number + "\n" + address.Address;

            if (rcData.PowerUnitId != null) PowerUnit.Visibility = Visibility.Visible;
            // The prefix check runs on RCName exactly as stored, so it is case-sensitive.
            if (number.StartsWith("GB") || number.StartsWith("EB")) tb3.Visibility = Visibility.Hidden;
        }

        //Einspeisung
        public int TransmissionBoosters
        {
            get { return _transmissionBoosters; }
            set
            {
                _transmissionBoosters = value;
                // Example: 3 shows "3 x" and the icon, 1 shows the icon only, and 0 or a negative
                // value hides the icon without touching the count label.
                if (value > 0)
                {
                    if (value > 1)
                    {
                        numberBoosters.Text = string.Format("{0} x", value);
                        numberBoosters.Visibility = Visibility.Visible;
                    }
                    else
                        numberBoosters.Visibility = Visibility.Hidden;
                    transmissionBoosters.Visibility = Visibility.Visible;
                }
                else
                    transmissionBoosters.Visibility = Visibility.Hidden;
            }
        } // Anzahl an Einspeisern
    }  
}
