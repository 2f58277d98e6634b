/*
 * Lets the user switch the branch box model of a plot element and keeps its indoor-unit
 * connections consistent when the new model has fewer ports. The dialog is its own DataContext, so
 * bindings see AvailableBoxes and SelectedBox, which starts as the element's current properties.
 * OK calls UpdatePlotElement. It closes the window only when the selection is unchanged or was
 * applied. A null selection or a cancelled port mapping leaves the window open.
 */
using Misaro.Data;
using Misaro.Plot;
using Misaro.Properties;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Interaction logic for BranchBoxDialog.xaml
    /// </summary>
    public partial class BranchBoxDialog : Window
    {
        /// <summary>
        /// The plot element being edited; connections and properties are changed on it directly,
        /// not on a copy.
        /// </summary>
        private PlotElementBranchBox _pElm;

        public ObservableCollection<BranchBoxData> AvailableBoxes { get; set; }
        public BranchBoxData SelectedBox { get; set; }

        public BranchBoxDialog(PlotElementBranchBox branchBox)
        {
            this.InitializeComponent();
            this.DataContext = this;

            _pElm = branchBox;

            this.AvailableBoxes = new ObservableCollection<BranchBoxData>(UnitDataProvider.GetBranchBoxes());
            // This is the same reference as the element's properties, so UpdatePlotElement's
            // reference comparison treats an untouched selection as no change.
            this.SelectedBox = _pElm.BranchBoxProperties;
        }

        private bool UpdateUnitProperties()
        {
            if (this.SelectedBox == null)
            {
                return false;
            }

            // Example: current box 8 ports, new box 4. Indices 4 to 7 (ports 5 to 8) get
            // IsOverhang set.
            int newNumPorts = (int)this.SelectedBox.NumPorts;
            int currentNumPorts = (int)_pElm.BranchBoxProperties.NumPorts;

            if (newNumPorts < currentNumPorts)
            {
                // There is possible data loss by resizing the box.
                // Prompt for mapping.

                List<PortMappingItem> mappingItemsIU = new List<PortMappingItem>();
                // Indexing up to currentNumPorts requires PortsToIndoorUnits to hold at least that
                // many ports.
                for (int i = 0; i < currentNumPorts; ++i)
                {
                    ConnectionPort p = _pElm.PortsToIndoorUnits[i];
                    PortMappingItem item = new PortMappingItem()
                    {
                        Port = i + 1,
                        ConnectedState = p.HasConnection ? PortMappingItemConnectionState.Connected : PortMappingItemConnectionState.NotConnected,
                        IsOverhang = (i >= newNumPorts),
                    };

                    mappingItemsIU.Add(item);
                }

                // The mapping dialog opens only if an overhanging port is connected. Otherwise the
                // smaller box is assigned without asking.
                if (mappingItemsIU.Any(m => m.IsOverhang && m.ConnectedState != PortMappingItemConnectionState.NotConnected))
                {
                    var dialog = new PortMappingDialog(mappingItemsIU) { Owner = this };
                    dialog.ShowDialog();

                    if (dialog.DialogResult == true)
                    {
                        // Only overhanging, unpaired items the user marked ConnectRequested are
                        // moved. All other overhanging connections are left untouched by this
                        // loop.
                        foreach (var item in mappingItemsIU.Where(m => m.IsOverhang && !m.IsPairedPort && m.ConnectedState == PortMappingItemConnectionState.ConnectRequested))
                        {
                            if (item.MappingTarget != null)
                            {
                                // Port numbers are 1-based, so subtract one to get the list index.
                                int idx = item.Port - 1;
                                ConnectionPort port = _pElm.PortsToIndoorUnits[idx];

                                if (port.HasConnection)
                                {
                                    // The remote end is read before the connector is removed, so
                                    // it can be reattached to the target port afterwards.
                                    ConnectionPort remote = port.RemotePort;
                                    _pElm.ParentFloor.RemovePlotConnector(port.Connection);

                                    var newPort = _pElm.PortsToIndoorUnits[item.MappingTarget.Port - 1];
                                    // If the target port is busy or missing, the old connector
                                    // stays removed and no replacement is added.
                                    if (remote != null && newPort != null && !newPort.Busy)
                                    {
                                        var newConn = newPort.ConnectTo(remote);
                                        _pElm.ParentFloor.AddPlotConnector(newConn);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Cancelling happens before any connection was changed, so returning false
                        // leaves the element as it was.
                        return false;
                    }
                }
            }

            _pElm.BranchBoxProperties = this.SelectedBox;

            return true;
        }

        private bool UpdatePlotElement()
        {
            // Reference equality short-circuits, so an unchanged selection skips the port check
            // entirely.
            return (this.SelectedBox == _pElm.BranchBoxProperties) || this.UpdateUnitProperties();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (this.UpdatePlotElement())
            {
                this.Close();
            }
        }
    }
}
