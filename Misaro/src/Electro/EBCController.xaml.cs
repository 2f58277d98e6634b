/*
 * Shows a bus controller plot element as a labelled control. The plot-element constructor copies
 * the device name and address and picks a type caption from the element's runtime class. The
 * three-argument constructor then shows or hides one of two bus connector elements.
 */
using System.Windows;
using System.Windows.Controls;
using Misaro.Plot;

namespace Misaro.Electro
{
  /// <summary>
  /// Interaction logic for EBCController.xaml
  /// </summary>
  public partial class EBCController
  {
    public EBCController()
    {
      InitializeComponent();
    }

    public EBCController(PlotElementBC plotUnit)
      : this()
    {
      UnitName.Text = plotUnit.BCProperties.DeviceName;
      Address.Text = plotUnit.Address.Address.ToString();

      // Matches on the runtime type; an element that is none of the four listed classes leaves
      // BCType.Text unchanged.
      switch (plotUnit)
      {
        case PlotElementMasterBC _:
          BCType.Text = "BC (Master)";
          break;
        case PlotElementSlaveBC _:
          BCType.Text = "BC (Slave)";
          break;
        case PlotElementMasterHbc _:
          BCType.Text = "HBC (Master)";
          break;
        case PlotElementSlaveHbc _:
          BCType.Text = "HBC (Slave)";
          break;
      }
    }

    public EBCController(PlotElementBC plotUnit, bool showBusConnector, bool row)
      : this(plotUnit)
    {
      // row chooses which connector element is set, and the other one is left as it was.
      if (row)
        BusConnectorRow.Visibility = showBusConnector ? Visibility.Visible : Visibility.Hidden;
      else
        BusConnector.Visibility = showBusConnector ? Visibility.Visible : Visibility.Hidden;
    }
  }
}
