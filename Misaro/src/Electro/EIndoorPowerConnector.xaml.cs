using System.Windows.Controls;

namespace Misaro.Electro
{
    /// <summary>
    /// Power supply line of the electro plan: one per row of indoor units, plus one for the
    /// branch boxes.
    /// </summary>
    public partial class EIndoorPowerConnector : UserControl
    {
        public EIndoorPowerConnector()
        {
            InitializeComponent();
        }
    }
}
