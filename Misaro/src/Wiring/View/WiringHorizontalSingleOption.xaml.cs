/*
 * Holds a text label for a horizontal single option: a change to the Label dependency property
 * writes the new string into tbLabel, so the visible text follows both direct assignment and
 * binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Wiring.View;

/// <summary>
/// Interaction logic for WiringHorizontalSingleOption.xaml
/// </summary>
public partial class WiringHorizontalSingleOption : UserControl
{
    /// <summary>
    /// Null is the default and callbacks fire only on a change of value, so tbLabel stays untouched
    /// until a different label is assigned.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(string), typeof(WiringHorizontalSingleOption),
                                    new PropertyMetadata(null, (o, args) =>
                                                               {
                                                                   ((WiringHorizontalSingleOption)o).tbLabel.Text =
                                                                       (string)args.NewValue;
                                                               }));

    public WiringHorizontalSingleOption()
    {
        InitializeComponent();
    }
    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
