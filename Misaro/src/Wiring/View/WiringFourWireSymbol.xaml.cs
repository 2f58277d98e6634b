/*
 * Draws a four-wire symbol that can be rotated or reduced to two lines. Setting Orientation to
 * Vertical applies a 90-degree layout rotation, and setting Lines to 2 hides MainGrid's third and
 * fourth children. Both happen in property-changed callbacks and neither is reversed, so returning
 * to Horizontal keeps an applied rotation and any other Lines value leaves the hidden children
 * hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Misaro.Wiring.View;

/// <summary>
/// Interaction logic for WiringFourWireSymbol.xaml
/// </summary>
public partial class WiringFourWireSymbol : UserControl
{
    /// <summary>
    /// A LayoutTransform is used, so layout measures the rotated size with width and height
    /// swapped. Because the default is Horizontal and callbacks fire only on change, no transform
    /// is set unless Vertical is assigned.
    /// </summary>
    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register("Orientation", typeof(Orientation), typeof(WiringFourWireSymbol),
                                    new PropertyMetadata(Orientation.Horizontal, (o, args) =>
                                                                                 {
                                                                                     var value = args.NewValue;
                                                                                     if (value is Orientation orientation &&
                                                                                         orientation == Orientation.Vertical)
                                                                                     {
                                                                                         ((WiringFourWireSymbol)o).LayoutTransform = new RotateTransform(90);
                                                                                     }
                                                                                 }));

    /// <summary>
    /// Only the value 2 has an effect; the default 0 does nothing.
    /// </summary>
    public static readonly DependencyProperty LinesProperty =
        DependencyProperty.Register("Lines", typeof(int), typeof(WiringFourWireSymbol),
                                    new PropertyMetadata(0, (o, args) =>
                                                            {
                                                                var value = args.NewValue;
                                                                if (value is int lines &&
                                                                    lines == 2)
                                                                {
                                                                    if (o is WiringFourWireSymbol symbol)
                                                                    {
                                                                        // Children are addressed by position, so MainGrid
                                                                        // needs at least four children in markup order.
                                                                        // Hidden keeps their space, so the symbol's size
                                                                        // does not change.
                                                                        symbol.MainGrid.Children[2].Visibility = Visibility.Hidden;
                                                                        symbol.MainGrid.Children[3].Visibility = Visibility.Hidden;
                                                                    }
                                                                }
                                                            }));

    public WiringFourWireSymbol()
    {
        // Creates MainGrid, which the Lines callback indexes into, before any property can be set
        // on the instance.
        InitializeComponent();
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public int Lines
    {
        get => (int)GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }
}
