using System.Windows.Controls;

namespace Misaro.Electro
{
    /// <summary>
    /// Transmission booster on the inner bus of the electro plan, shown with its product label.
    /// </summary>
    public partial class ETransmissionBooster : UserControl
    {
        public ETransmissionBooster()
        {
            InitializeComponent();
        }

        public string Label
        {
            get { return LabelText.Text; }
            set { LabelText.Text = value; }
        }
    }
}
