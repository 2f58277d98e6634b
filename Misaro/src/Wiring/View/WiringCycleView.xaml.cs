/*
 * Positions the wiring drawing of a cycle view in code once its templates load. For each unit grid
 * bound to a WiringElement other than a spacer, AlignWiring stretches the power and bus lines
 * across the grid's columns. For the last element it stops them mid-column with a vertical drop,
 * and it places or hides the power crossing. Outdoor templates get connector-to-option lines drawn
 * into a panel, size changes go to the base view's HandleSizeChanged, and a left-button release
 * marks the clicked sub-unit or the element's unit as selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Misaro.Plot;
using Misaro.Wiring.ViewModel;
using Line = System.Windows.Shapes.Line;
using UserControl = System.Windows.Controls.UserControl;

namespace Misaro.Wiring.View;

/// <summary>
/// Interaction logic for WiringCycleView.xaml
/// </summary>
public partial class WiringCycleView : WiringContentBaseView
{
    public WiringCycleView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sums ColumnDefinitions[i].Width.Value, which is a pixel width only for absolute columns; for
    /// star columns it is the star factor. The power part needs at least two columns and the bus
    /// part at least three.
    /// </summary>
    protected void AlignWiring(Grid grid)
    {
        var dataContext = grid?.DataContext as WiringElement;
        if (dataContext is null) return;
        if (dataContext is WiringSpacer) return;
        var columns = grid.ColumnDefinitions.Count;

        if (grid.FindName("LinePower1") is Line linePower)
        {
            // Starting at -12 makes the line begin left of the grid's own area.
            linePower.X1 = -12;

            double widthPower = 0;
            // Adds up every column except the last two, giving the left edge of the second-to-last
            // column.
            for (int i = 0; i < columns - 2; i++)
            {
                widthPower += grid.ColumnDefinitions[i].Width.Value;
            }

            // Gives the middle of the second-to-last column plus half a pixel: with columns 40,
            // 40, 30, 20, widthPower is 80 and powerEnd is 80 + 15 + 0.5 = 95.5.
            var powerEnd = widthPower + 0.5 * grid.ColumnDefinitions[grid.ColumnDefinitions.Count - 2].Width.Value + 0.5;
            // A non-last element runs the line to the right edge of the last column (80 + 30 + 20
            // = 130 in the example), so it meets the next element's line.
            linePower.X2 = dataContext.IsLast
                               ? powerEnd
                               : widthPower + grid.ColumnDefinitions[grid.ColumnDefinitions.Count - 2].Width.Value + grid.ColumnDefinitions[grid.ColumnDefinitions.Count - 1].Width.Value;

            if (grid.FindName("LinePower2") is Line linePower2)
            {
                linePower2.X1 = powerEnd;
                linePower2.X2 = powerEnd;
                // Drops through the first two rows plus 8, so the grid must have at least two
                // rows.
                linePower2.Y2 = grid.RowDefinitions[0].Height.Value + grid.RowDefinitions[1].Height.Value + 8;
            }

            // The crossing sits at powerEnd, level with the top of row 1, and is hidden rather
            // than collapsed for the last element, so its layout space is kept.
            if (grid.FindName("CrossingPower") is UserControl crossing)
            {
                if (dataContext.IsLast)
                {
                    crossing.Visibility = Visibility.Hidden;
                }
                else
                {
                    crossing.Margin = new Thickness(powerEnd, grid.RowDefinitions[0].Height.Value, 0, 0);
                    crossing.Visibility = Visibility.Visible;
                }
            }
        }

        // Uses the same scheme shifted one column left: with 40, 40, 30, 20 the bus ends at 40 +
        // 20 + 0.5 = 60.5 when last, and otherwise at 130, the same right edge as the power line.
        if (grid.FindName("LineBus1") is Line lineBus)
        {
            lineBus.X1 = -12;

            double widthPower = 0;
            for (int i = 0; i < columns - 3; i++)
            {
                widthPower += grid.ColumnDefinitions[i].Width.Value;
            }

            var powerEnd = widthPower + 0.5 * grid.ColumnDefinitions[grid.ColumnDefinitions.Count - 3].Width.Value + 0.5;
            lineBus.X2 = dataContext.IsLast
                             ? powerEnd
                             : widthPower + grid.ColumnDefinitions[grid.ColumnDefinitions.Count - 3].Width.Value + grid.ColumnDefinitions[grid.ColumnDefinitions.Count - 2].Width.Value + grid.ColumnDefinitions[grid.ColumnDefinitions.Count - 1].Width.Value;

            if (grid.FindName("LineBus2") is Line lineBus2)
            {
                lineBus2.X1 = powerEnd;
                lineBus2.X2 = powerEnd;
                // This drop uses only row 1's height plus 8, while the power drop also adds row 0.
                lineBus2.Y2 = grid.RowDefinitions[1].Height.Value + 8;
            }
        }
    }

    private void FrameworkElement_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A sender that is not a FrameworkElement is passed on as null.
        HandleSizeChanged(MainGrid, sender as FrameworkElement);
    }

    private void UnitTemplateLoaded(object sender, System.EventArgs e)
    {
        // A sender that is not a Grid becomes null, which AlignWiring returns on.
        AlignWiring(sender as Grid);
    }

    /// <summary>
    /// Pairs option i with connector Count - i - 1, so connectors are matched to options from the
    /// end of ConnectorsPanel. That panel must hold at least as many children as OptionsPanel.
    /// Lines are appended to DynamicConnections each time this runs; nothing is removed.
    /// </summary>
    private void OnOutdoorGridLoaded(object sender, RoutedEventArgs e)
    {
        var outdoorTmplt = sender as Grid;
        if (outdoorTmplt is null) return;

        var detContPanel = outdoorTmplt.FindName("ConnectorsPanel") as Panel;
        if (detContPanel is null) return;
        {
            var grdOptPanel = outdoorTmplt.FindName("OptionsPanel") as Panel;
            if (grdOptPanel is null) return;
            var dynaCPanel = outdoorTmplt.FindName("DynamicConnections") as Panel;
            if (dynaCPanel is null) return;
            var dynaCElements = detContPanel.Children.OfType<FrameworkElement>().ToList();
            var optionElements = grdOptPanel.Children.OfType<FrameworkElement>().ToList();

            // Counts drawn elbows so that each one steps its vertical run 10 further right, at 10,
            // 20, 30 and so on, keeping the runs apart.
            int h = 1;

            for (int i = 0; i < optionElements.Count; i++)
            {
                var visOption = optionElements[i].Visibility;
                if (visOption == Visibility.Visible)
                {
                    var connector = dynaCElements[dynaCElements.Count - i - 1];
                    var option = optionElements[i];
                    // The offsets of the MatrixTransform are positions in outdoorTmplt
                    // coordinates, and the lines are drawn with them directly. A pair whose
                    // transform is of any other kind is skipped.
                    var matrixFromConnector = connector.TransformToAncestor(outdoorTmplt) as MatrixTransform;
                    if (matrixFromConnector is null) continue;
                    var matrixFromOption = option.TransformToAncestor(outdoorTmplt) as MatrixTransform;
                    if (matrixFromOption is null) continue;

                    // Only option 0 gets a straight line, from the connector's bottom centre down
                    // to the option's top.
                    if (i == 0)
                    {
                        var line = new Line() { Stroke = Brushes.Black, StrokeThickness = 1 };
                        line.X1 = matrixFromConnector.Matrix.OffsetX + 0.5 * connector.ActualWidth;
                        line.Y1 = matrixFromConnector.Matrix.OffsetY + connector.ActualHeight;
                        line.X2 = matrixFromConnector.Matrix.OffsetX + 0.5 * connector.ActualWidth;
                        line.Y2 = matrixFromOption.Matrix.OffsetY;
                        dynaCPanel.Children.Add(line);
                    }
                    else
                    {
                        // Builds an elbow from the connector's right edge out h * 10, down to the
                        // option's vertical centre, then back to the right-edge x. For a connector
                        // at x 100, width 20 and h 2, the elbow runs from 120 out to 140, drops at
                        // 140, and returns to 120.
                        var line1 = new Line() { Stroke = Brushes.Black, StrokeThickness = 1 };
                        line1.X1 = matrixFromConnector.Matrix.OffsetX + connector.ActualWidth;
                        line1.Y1 = matrixFromConnector.Matrix.OffsetY + 0.5 * connector.ActualHeight;
                        line1.X2 = matrixFromConnector.Matrix.OffsetX + connector.ActualWidth + h * 10;
                        line1.Y2 = matrixFromConnector.Matrix.OffsetY + 0.5 * connector.ActualHeight;

                        var line2 = new Line() { Stroke = Brushes.Black, StrokeThickness = 1 };
                        line2.X1 = line1.X2;
                        line2.Y1 = line1.Y2;
                        line2.X2 = line1.X2;
                        line2.Y2 = matrixFromOption.Matrix.OffsetY + 0.5 * option.ActualHeight;

                        var line3 = new Line() { Stroke = Brushes.Black, StrokeThickness = 1 };
                        line3.X1 = line1.X1;
                        line3.Y1 = line2.Y2;
                        line3.X2 = line2.X2;
                        line3.Y2 = line2.Y2;
                        dynaCPanel.Children.Add(line1);
                        dynaCPanel.Children.Add(line2);
                        dynaCPanel.Children.Add(line3);
                        h++;
                    }
                }
            }
        }
    }

    private void OnElementMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fWiring) return;
        if (fWiring.DataContext is not WiringElement wiring) return;
        // A sub-unit under the pointer takes precedence over the whole unit. The handler only sets
        // Selected to true, never clears it, and leaves e.Handled unset.
        if (e.Source is WiringSubUnitView wSubUnitView && wSubUnitView.DataContext is PlotElement wsUnit)
        {
            wsUnit.Selected = true;
            return;
        }
        if (wiring.Unit is {} unit) unit.Selected = true;
    }
}
