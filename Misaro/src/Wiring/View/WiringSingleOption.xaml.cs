/*
 * Shows the label of a single option: the Label dependency property's change callback writes each
 * new string into the tbLabel text block.
 */
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Wiring.View;

/// <summary>
/// Interaction logic for WiringSingleOption.xaml
/// </summary>
public partial class WiringSingleOption : UserControl
{
    /// <summary>
    /// With a null default and a callback that fires only on change, assigning null leaves tbLabel
    /// as it was.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(string), typeof(WiringSingleOption),
                                    new PropertyMetadata(null, (o, args) =>
                                                               {
                                                                   ((WiringSingleOption)o).tbLabel.Text = (string)args.NewValue;
                                                               }));

    public WiringSingleOption()
    {
        // Builds tbLabel, which the Label callback writes to when the property changes.
        InitializeComponent();
    }
    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
