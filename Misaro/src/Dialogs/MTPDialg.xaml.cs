/*
 * Lets the user pick a different multi-T-piece type for an element and applies it when OK is
 * pressed. Picking the same type closes without changes. Picking a type with fewer ports while
 * connections exist on ports beyond the new count first opens the port mapping dialog, so those
 * connections can be moved onto remaining ports. Cancelling that dialog leaves the element
 * unchanged and this dialog open.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Misaro.Data;
using Misaro.Plot;
using System.Linq;

namespace Misaro.Dialogs
{
    public partial class MTPDialg : Window
    {
        PlotElementMultiTPiece _pElm;

        /// <summary>
        /// The dialog binds to itself, offers every type the data provider returns and starts with
        /// the element's current type selected.
        /// </summary>
        public MTPDialg(PlotElementMultiTPiece pElm)
        {
            InitializeComponent();
            this.DataContext = this;
            _pElm = pElm;
            AvailableMTPs = new System.Collections.ObjectModel.ObservableCollection<MultiTPieceData>(UnitDataProvider.GetMultiTPieces());
            SelectedMTP = _pElm.MultiTPieceProperties;
        }

        public System.Collections.ObjectModel.ObservableCollection<MultiTPieceData> AvailableMTPs { get; set; }
        public MultiTPieceData SelectedMTP { get; set; }

        bool UpdateUnitProperties()
        {
            // Handle PortMapping first, potentially trigger a PortMapping Dialog; If that return false, terminate UpdateUnitProperties()
            // We get here when the user changed to MultiTPiece with less ports. There might / might not be connections established to the indoor units at those ports 
            if (SelectedMTP == null) return false;

            // Port counts are compared to detect a shrink; with the same or more ports, the new
            // type is applied directly.
            int numPortsNew = (int)SelectedMTP.NumPorts;
            int numPortsOld = (int)_pElm.MultiTPieceProperties.NumPorts;

            if (numPortsNew < numPortsOld)
            {
                var portMappings = new List<PortMappingItem>();
                // One mapping item is made per old port, numbered from 1, so going from 8 to 4
                // ports marks ports 5 to 8 as overhang.
                for (int i = 0; i < numPortsOld; i++)
                {
                    ConnectionPort port1 = _pElm.PortsToIndoorUnits[i];

                    var item = new PortMappingItem
                    {
                        Port = i + 1,
                        ConnectedState = port1.HasConnection ? PortMappingItemConnectionState.Connected : PortMappingItemConnectionState.NotConnected,
                        IsOverhang = i >= numPortsNew,
                    };
                    portMappings.Add(item);
                }
                // The mapping dialog is needed only when an overhang port still has a connection;
                // otherwise the type is simply switched.
                bool overhangingConnections = portMappings.Any(m => m.IsOverhang && m.ConnectedState != PortMappingItemConnectionState.NotConnected);

                if (overhangingConnections)
                {
                    PortMappingDialog portMappingDialog = new PortMappingDialog(portMappings)
                    {
                        Owner = this
                    };
                    portMappingDialog.ShowDialog();
                    bool result = portMappingDialog.DialogResult == true;
                    if (result)
                    {
                        // Only unpaired overhang ports that the user mapped onto a target are
                        // moved here; paired ports and unmapped overhang connections are left as
                        // they are.
                        var connectionsToBeRemapped = portMappings.Where(m => m.IsOverhang && !m.IsPairedPort && m.ConnectedState == PortMappingItemConnectionState.ConnectRequested);
                        foreach (var mapping in connectionsToBeRemapped)
                        {
                            if (mapping.MappingTarget != null)
                            {
                                int ind1 = mapping.Port - 1;
                                ConnectionPort port1 = _pElm.PortsToIndoorUnits[ind1];
                                if (port1.HasConnection)
                                {
                                    // The remote end is read before the connector is removed from
                                    // the floor, then linked to the target port, which must exist
                                    // and not be busy; otherwise the connection is not recreated.
                                    ConnectionPort remotePort = port1.RemotePort;
                                    _pElm.ParentFloor.RemovePlotConnector(port1.Connection);
                                    ConnectionPort port2 = _pElm.PortsToIndoorUnits[mapping.MappingTarget.Port - 1];
                                    if (remotePort != null && port2 != null && !port2.Busy)
                                    {
                                        PlotConnector connection = port2.ConnectTo(remotePort);
                                        _pElm.ParentFloor.AddPlotConnector(connection);
                                    }
                                }
                            }
                        }
                    }
                    else
                        return false;
                }
            }
            _pElm.MultiTPieceProperties = SelectedMTP;

            return true;
        }

        bool UpdatePlotElement()
        {
            // This is a reference comparison: if the selection is unchanged the element needs no
            // update and the dialog may close.
            if (SelectedMTP == _pElm.MultiTPieceProperties)
                return true;
            else
                return UpdateUnitProperties();
        }

        #region Events
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // The dialog stays open when the update returns false, that is when no type is
            // selected or the mapping dialog was cancelled.
            if (UpdatePlotElement())
                Close();
        }
        #endregion Events
    }
}
