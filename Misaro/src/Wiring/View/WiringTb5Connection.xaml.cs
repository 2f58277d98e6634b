using System.Windows.Controls;

namespace Misaro.Wiring.View
{
    /// <summary>
    /// Interaction logic for WiringTb5Connection.xaml
    /// </summary>
    public partial class WiringTb5Connection : UserControl
    {
        /// <summary>
        /// The control has no logic beyond loading its markup.
        /// </summary>
        public WiringTb5Connection()
        {
            InitializeComponent();
        }
    }
}
