using System.Windows.Controls;

namespace Misaro.Wiring.View;

/// <summary>
/// Interaction logic for WiringCrossing.xaml
/// </summary>
public partial class WiringCrossing : UserControl
{
    /// <summary>
    /// Has no code-behind logic; its look comes entirely from its markup.
    /// </summary>
    public WiringCrossing()
    {
        InitializeComponent();
    }
}
