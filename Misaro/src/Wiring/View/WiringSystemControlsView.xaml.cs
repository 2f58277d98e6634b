/*
 * Lays out the connector lines of the system controls wiring diagram once each element template
 * has loaded, using column and row sizes read from the template grid. AlignWiring finds the centre
 * of the element's column and stretches bus lines from there towards the neighbouring elements,
 * unless the element is first or last in its chain. RcLoaded places the Ethernet lines under
 * SwitchBorder according to each item's position on the hub, and moves the shared "TextEthernet"
 * label. Clicks select the plot element, plan element or remote control behind the element. Size
 * changes go to the base class through HandleSizeChanged.
 */
using Misaro.Data;
using Misaro.Plot;
using Misaro.Wiring.View;
using Misaro.Wiring.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Misaro.Wiring.View
{
    // Interaktionslogik für WiringSystemControlsView.xaml
    public partial class WiringSystemControlsView : WiringContentBaseView
    {
        /// <summary>
        /// Used as a multiple: lines of elements that are not first start 24 (×2) or 42 (×3.5) left
        /// of the grid origin, reaching back towards the previous element.
        /// </summary>
        private const double DistanceBetweenElements = 12.0;

        public WiringSystemControlsView()
        {
            InitializeComponent();
        }

        #region Align wiring

        /// <summary>
        /// The grid needs at least three columns. Index Count - 3 is the element column and the
        /// last two columns follow it. GridLength.Value is used directly, so the positions are
        /// pixels only for absolute-width columns. Example with widths 20, 20, 60, 10, 12:
        /// columnCount is 2, startX is 40, the centre is 40 + 30 + 0.5 = 70.5, and a line that is
        /// not last ends at 40 + 60 + 10 + 12 = 122.
        /// </summary>
        protected void AlignWiring(Grid grid)
        {
            if (grid?.DataContext is WiringElement wiringElement)
            {
                var columnCount = grid.ColumnDefinitions.Count - 3;
                var midPositionOfElement = 0.0;
                if (grid.FindName("LineBus1") is Line lineBus1)
                {
                    double startX = 0;
                    for (int i = 0; i < columnCount; i++)
                    {
                        startX += grid.ColumnDefinitions[i].Width.Value;
                    }
                    midPositionOfElement = startX + 0.5 * grid.ColumnDefinitions[columnCount].Width.Value + 0.5;
                    // A first element starts its bus at its own centre, while any other element
                    // starts left of its origin so the line meets the previous element's line.
                    lineBus1.X1 = wiringElement.IsFirst ? midPositionOfElement : -DistanceBetweenElements * 2;
                    lineBus1.X2 = wiringElement.IsLast ? midPositionOfElement : (startX
                        + grid.ColumnDefinitions[columnCount].Width.Value
                        + grid.ColumnDefinitions[columnCount + 1].Width.Value
                        + grid.ColumnDefinitions[columnCount + 2].Width.Value);

                    if (grid.FindName("LineBus2") is Line lineBus2)
                    {
                        lineBus2.X1 = midPositionOfElement;
                        lineBus2.X2 = midPositionOfElement;
                        // Elements with a TB7 port extend the vertical drop 8 below the first row.
                        lineBus2.Y2 = wiringElement.HasTb7Port ? grid.RowDefinitions[0].Height.Value + 8.0 : grid.RowDefinitions[0].Height.Value;
                    }
                }

                // Adjust Line for TB3 for Mini and Mxs
                if (wiringElement is WiringElementSystemRemoteControl wiringRemoteControl)
                {
                    if (grid.FindName("LineBusTb3H") is Line lineTb3H)
                    {
                        if (grid.FindName("LineBusTb3V") is Line lineTb3V)
                        {

                            double startX = 0;
                            for (int i = 0; i < columnCount; i++)
                            {
                                startX += grid.ColumnDefinitions[i].Width.Value;
                            }
                            midPositionOfElement = startX + 0.5 * grid.ColumnDefinitions[columnCount].Width.Value + 0.5;
                            // Same geometry as LineBus1, but the far end depends on IsLastOnTb3
                            // instead of IsLast, and the start reaches further left.
                            lineTb3H.X1 = wiringRemoteControl.IsFirst ? midPositionOfElement : -DistanceBetweenElements * 3.5;
                            lineTb3H.X2 = wiringRemoteControl.IsLastOnTb3 ? midPositionOfElement : (startX
                                + grid.ColumnDefinitions[columnCount].Width.Value
                                + grid.ColumnDefinitions[columnCount + 1].Width.Value
                                + grid.ColumnDefinitions[columnCount + 2].Width.Value);
                            lineTb3V.X1 = midPositionOfElement;
                            lineTb3V.X2 = midPositionOfElement;
                            lineTb3V.Y2 = grid.RowDefinitions[0].Height.Value;
                        }
                    }
                }

                // Upper-left element is power unit
                if (wiringElement is WiringElementPowerUnit)
                {
                    double startX = 0;
                    for (int i = 0; i < columnCount; i++)
                    {
                        startX += grid.ColumnDefinitions[i].Width.Value;
                    }

                    // Only recomputes the centre. It is used below as the crossing margin, and it
                    // stays 0.0 if no earlier branch set it.
                    midPositionOfElement = startX + 0.5 * grid.ColumnDefinitions[columnCount].Width.Value + 0.5;
                }

                if (grid.FindName("LineBus3") is Line lineBus3)
                {
                    if (grid.FindName("LineBus4") is Line lineBus4)
                    {
                        if (grid.FindName("Crossing") is UserControl crossing)
                        {
                            // Tb3Connection 0 hides the TB3 bus and its crossing. Value 1 starts
                            // the line at the element's centre and hides the crossing. Value 3
                            // ends the line there. Any other non-zero value spans both sides.
                            if (wiringElement is WiringElementOutdoorUnit wiringOutdoorUnit && wiringOutdoorUnit.Tb3Connection != 0)
                            {
                                // Unlike AlignWiring's element column, this column is Count - 2,
                                // so only one column follows it. Example with widths 20, 60, 10:
                                // the column index is 1, startXOU is 20, the centre is 20 + 30 +
                                // 0.5 = 50.5, and the right end is 20 + 60 + 10 = 90.
                                var lastColumnIndex = grid.ColumnDefinitions.Count - 2;
                                double startXOU = 0;
                                for (int i = 0; i < lastColumnIndex; i++)
                                {
                                    startXOU += grid.ColumnDefinitions[i].Width.Value;
                                }
                                var midPositionOfElementOU = startXOU + 0.5 * grid.ColumnDefinitions[lastColumnIndex].Width.Value + 0.5;
                                lineBus3.X1 = wiringOutdoorUnit.Tb3Connection == 1 ? midPositionOfElementOU : -DistanceBetweenElements * 2;
                                lineBus3.X2 = wiringOutdoorUnit.Tb3Connection == 3 ? midPositionOfElementOU : (startXOU
                                    + grid.ColumnDefinitions[lastColumnIndex].Width.Value
                                    + grid.ColumnDefinitions[lastColumnIndex + 1].Width.Value);
                                lineBus4.X1 = midPositionOfElementOU;
                                lineBus4.X2 = midPositionOfElementOU;
                                lineBus4.Y2 = grid.RowDefinitions[0].Height.Value + 8.0;
                                // The crossing is placed at the centre taken from the Count - 3
                                // column, not at the outdoor centre computed just above.
                                crossing.Margin = new Thickness(midPositionOfElement, 0.0, 0.0, 0.0);

                                if (wiringOutdoorUnit.Tb3Connection == 1)
                                {
                                    crossing.Visibility = Visibility.Hidden;
                                }
                            }
                            else
                            {
                                lineBus3.Visibility = Visibility.Hidden;
                                lineBus4.Visibility = Visibility.Hidden;
                                crossing.Visibility = Visibility.Hidden;
                            }
                        }
                    }
                }
            }
        }

        private void FrameworkElement_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only save width to layout if in edit-modus. Otherwise, the layout is messed up,
            // because the size events will be triggered afterwards.
            // The actual ActualWidth property will be still saved, so the view has the correct size (see base class)
            HandleSizeChanged(MainGrid, sender as FrameworkElement);
        }

        private void UnitTemplateLoaded(object sender, EventArgs e)
        {
            // A sender that is not a Grid becomes null, which AlignWiring ignores through its
            // null-conditional check.
            AlignWiring(sender as Grid);
        }

        #endregion

        #region Interactions

        /// <summary>
        /// Handles Mouse-click interaction (jump to schema)
        /// </summary>
        /// <param name="sender">Ist das Control selbst</param>
        /// <param name="e">Eventargs</param>
        private void OnElementMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                // The order of the checks matters. A WiringElementSystemRemoteControl is itself a
                // WiringElement, so when its Unit is a PlotElement this branch selects it first,
                // and the remote-control branch below is reached only otherwise.
                if (fe.DataContext is WiringElement wiringElement)
                {
                    if (wiringElement.Unit is PlotElement plotElement)
                    {
                        // An outdoor unit that is not drawn itself forwards the selection to the
                        // drawn outdoor unit in the same cycle whose BaseUnits contain it. If
                        // there is none, the click does nothing.
                        if (plotElement is PlotElementOutdoorUnit plotOutdoor && !plotOutdoor.IsPlotRendered)
                        {
                            var renderedOutdoorDevice = plotOutdoor.Cycle.PlotElements.OfType<PlotElementOutdoorUnit>().FirstOrDefault(ou => ou.IsPlotRendered && ou.BaseUnits.Contains(plotOutdoor));
                            if (renderedOutdoorDevice == null) return;
                            renderedOutdoorDevice.Selected = true;
                            return;
                        }

                        plotElement.Selected = true;
                        return;
                    }

                }

                if (fe.DataContext is WiringEthernetOption wiringEthernetOption)
                {
                    wiringEthernetOption.PlanElement.Selected = true;
                    return;
                }

                if (fe.DataContext is WiringElementSystemRemoteControl wiringRcItem)
                {
                    wiringRcItem.RemoteControl.Selected = true;
                    return;
                }
            }
        }

        private void RcLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Grid grid)
            {

                // Reads the hub count and position from either data context type. Any other
                // context leaves the lines untouched.
                int numItemsOnHub = 0, positionOnHub = 0;
                bool showEthernet;

                // Outdoor
                if (grid.DataContext is WiringEthernetItem wiringEthernetItem)
                {
                    numItemsOnHub = wiringEthernetItem.NumItemsOnHub;
                    positionOnHub = wiringEthernetItem.PositionOnHub;
                    showEthernet = true;
                }
                // System Control
                else if (grid.DataContext is WiringElementSystemRemoteControl wiringSystemControl)
                {
                    numItemsOnHub = wiringSystemControl.NumItemsOnHub;
                    positionOnHub = wiringSystemControl.PositionOnHub;
                    // A system control shows the Ethernet lines only when it is first and its
                    // parent control system has an Ethernet connection.
                    showEthernet = wiringSystemControl.IsFirst && wiringSystemControl.Parent is WiringControlSystem controlSystem && controlSystem.HasEthernetConnection;
                }
                else
                {
                    return;
                }

                if (grid.FindName("LineEthernetH") is Line lineH)
                {
                    if (grid.FindName("LineEthernetV") is Line lineV)
                    {
                        if (showEthernet)
                        {
                            lineH.Visibility = Visibility.Visible;
                            lineV.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            lineH.Visibility = Visibility.Hidden;
                            lineV.Visibility = Visibility.Hidden;
                        }

                        // The border width is split into numItemsOnHub + 1 parts and the item sits
                        // at its position's boundary. Example: width 300 with 2 items gives 100
                        // per part, so position 1 gives round(100) - 0.5 = 99.5. With 0 items the
                        // whole width is one part.
                        var widthOneComponent = SwitchBorder.Width / (numItemsOnHub + 1.0);
                        var newStartX = Math.Round(positionOnHub * widthOneComponent) - 1.0 * 0.5;

                        // The matrix offsets give the grid's position relative to SwitchBorder.
                        // Negating them converts the border-relative X and the border's bottom
                        // edge into the line's own coordinates. A transform that is not a
                        // MatrixTransform skips the positioning.
                        if (lineV.TransformToVisual(SwitchBorder) is MatrixTransform transformToBorder)
                        {
                            var newLineX = -transformToBorder.Matrix.OffsetX + newStartX;
                            lineV.X1 = lineV.X2 = newLineX;
                            lineV.Y1 = -transformToBorder.Matrix.OffsetY + SwitchBorder.Height;


                            if (grid.DataContext is WiringEthernetItem)
                            {
                                // Only Ethernet items end the vertical line halfway down their
                                // grid. System controls keep the Y2 already set on the line.
                                lineV.Y2 = 0.5 * grid.ActualHeight;
                            }

                            lineH.X1 = newLineX;
                            if (showEthernet)
                            {
                                if (MainGrid.FindName("TextEthernet") is TextBlock tb)
                                {
                                    var transform = tb.RenderTransform as TranslateTransform;
                                    if (transform == null)
                                    {
                                        transform = new TranslateTransform { X = newStartX };
                                    }
                                    else
                                    {
                                        // The label only moves right, so after all items have
                                        // loaded it sits at the largest start position among the
                                        // items showing Ethernet.
                                        if (transform.X < newStartX)
                                        {
                                            transform.X = newStartX;
                                        }
                                    }

                                    tb.RenderTransform = transform;
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
