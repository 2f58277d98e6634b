/*
 * Displays a text label: the Label dependency property's change callback copies each new string
 * into the tbLabel text block, so both direct assignment and data binding update what is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Wiring.View;

/// <summary>
/// Interaction logic for WiringConnector.xaml
/// </summary>
public partial class WiringConnector : UserControl
{
    /// <summary>
    /// The default is null and the callback runs only when the value changes, so tbLabel is not
    /// written until Label first receives a different value.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(string), typeof(WiringConnector),
                                    new PropertyMetadata(null, (o, args) =>
                                                               {
                                                                   ((WiringConnector)o).tbLabel.Text =
                                                                       (string)args.NewValue;
                                                               }));

    public WiringConnector()
    {
        InitializeComponent();
    }
    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
