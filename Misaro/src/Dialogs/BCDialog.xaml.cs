/*
 * Lets the user swap a plot element's BC model for another with the same BC type and system type,
 * and edit its address. The constructor fills AvailableBCs and SelectedBC for the window's
 * bindings. On OK, the address is applied first and then UpdateUnitProperties assigns the new BC.
 * If the new model has fewer ports and a port beyond the new count is in use, a PortMappingDialog
 * lets the user move those connections first; cancelling it keeps the window open with the old BC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Misaro.Controls;
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Dialogs
{
    public partial class BCDialog : Window
    {
        /// <summary>
        /// Element being edited; it is set in the constructor and set to null in OnClosed, so
        /// nothing may use it after the window closes.
        /// </summary>
        private PlotElementBC _pElm;

        public BCDialog (PlotElementBC pElm)
        {
            InitializeComponent ();

            // Binding the window to itself lets the XAML reach AvailableBCs and SelectedBC
            // directly.
            this.DataContext = this;

            _pElm = pElm;
            avbAddress.Address = _pElm.Address;

            BCData currentBCData = _pElm.BCProperties;
            // Only models that match both the current BC type and system type are offered, so a
            // swap never changes either of them.
            var allBCs = from b in UnitDataProvider.GetAllBCs ()
                         where (b.BCType == currentBCData.BCType) && (b.SystemType == currentBCData.SystemType)
                         select b;
            AvailableBCs = new System.Collections.ObjectModel.ObservableCollection<BCData>(allBCs);
            SelectedBC = _pElm.BCProperties;
        }

        public System.Collections.ObjectModel.ObservableCollection<BCData> AvailableBCs { get; set; }
        public BCData SelectedBC { get; set; }

        private bool UpdatePlotElement()
        {
            avbAddress.ApplyAddress ();
            // The address is applied before the BC check, so it stays applied even when
            // UpdateUnitProperties returns false. If the selection still equals the current BC,
            // nothing else is touched and the result is success.
            return (SelectedBC == _pElm.BCProperties) || UpdateUnitProperties ();
        }

        private bool UpdateUnitProperties ()
        {
            if (SelectedBC == null)
            {
                return false;
            }

            var newPortCount = (int)SelectedBC.NumPorts;
            var oldPortCount = (int)_pElm.BCProperties.NumPorts;

            // Remapping is needed only when shrinking; with equal or more ports, the BC is
            // assigned directly further down.
            if (newPortCount < oldPortCount)
            {
                var items = new List<PortMappingItem>();
                var pairings = new Dictionary<PortMappingItem, int>();

                // One item is built per old port, with a 1-based Port number. A blocked port with
                // no connection of its own counts as connected and is marked as the paired half.
                // Going from 8 to 6 ports, for example, marks ports 7 and 8 as overhang.
                for (var i = 0; i < oldPortCount; ++i)
                {
                    var port = _pElm.PortsToIndoorUnits[i];
                    var item = new PortMappingItem
                    {
                        Port = (i + 1),
                        ConnectedState = (port.HasConnection || port.Blocked)
                                              ? PortMappingItemConnectionState.Connected
                                              : PortMappingItemConnectionState.NotConnected,
                        IsPairedPort = ((!port.HasConnection) && port.Blocked),
                        IsOverhang = (i >= newPortCount)
                    };
                    items.Add (item);

                    // For a connected port, its paired blocked port is remembered by 1-based
                    // number, so the items for both halves can be linked once all items exist.
                    if (port.HasConnection)
                    {
                        var pairingPort = _pElm.GetPairedBlockedPort (port);
                        var pairingIndex = _pElm.PortsToIndoorUnits.IndexOf (pairingPort);
                        if (pairingIndex != -1)
                        {
                            pairings[item] = (pairingIndex + 1);
                        }
                    }
                }

                foreach (var pairing in pairings)
                {
                    var item1 = items.FirstOrDefault (m => m == pairing.Key);
                    // The key is the item itself. Its partner is found by port number, and the two
                    // are set as each other's twin.
                    var item2 = items.FirstOrDefault (m => (m.Port == pairing.Value));

                    if ((item1 != null) && (item2 != null))
                    {
                        item1.Twin = item2;
                        item2.Twin = item1;
                    }
                }

                // The mapping dialog opens only if some overhang port is connected or blocked; if
                // every overhang port is free, the shrink goes ahead without asking.
                if (items.Any (m => m.IsOverhang && (m.ConnectedState != PortMappingItemConnectionState.NotConnected)))
                {
                    var mappingDialog = new PortMappingDialog (items)
                    {
                        Owner = this
                    };
                    mappingDialog.ShowDialog ();
                    if (mappingDialog.DialogResult == true)
                    {
                        // Paired halves are skipped, and only items the user set to
                        // ConnectRequested are handled.
                        var itemsForMapping = from m in items
                                              where m.IsOverhang && (!m.IsPairedPort) && (m.ConnectedState == PortMappingItemConnectionState.ConnectRequested)
                                              select m;

                        foreach (var itemForMapping in itemsForMapping)
                        {
                            if (itemForMapping.MappingTarget != null)
                            {
                                var sourcePortIndex = itemForMapping.Port - 1;
                                var sourcePort = _pElm.PortsToIndoorUnits[sourcePortIndex];
                                if (sourcePort.HasConnection)
                                {
                                    // The remote port is read before the old connector is removed
                                    // from the floor. It is then connected to the chosen target
                                    // port, but only when that port exists and is not busy.
                                    var connected = sourcePort.RemotePort;
                                    _pElm.ParentFloor.RemovePlotConnector(sourcePort.Connection);
                                
                                    var targetPortIndex = itemForMapping.MappingTarget.Port - 1;
                                    var targetPort = _pElm.PortsToIndoorUnits[targetPortIndex];

                                    if ((connected != null) && (targetPort != null) && (targetPort.Busy == false))
                                    { 
                                        var connector = targetPort.ConnectTo (connected);
                                        _pElm.ParentFloor.AddPlotConnector (connector);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Cancelling the mapping leaves BCProperties unchanged and returns false,
                        // so this dialog stays open.
                        return false;
                    }
                }
            }

            _pElm.BCProperties = SelectedBC;

            return true;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // The window closes only when the update succeeded; otherwise the user can choose
            // again.
            if (UpdatePlotElement ())
                Close ();
        }

        protected override void OnClosed (EventArgs e)
        {
            base.OnClosed(e);
            // Releases the element reference and empties the list after the window has closed.
            _pElm = null;
            AvailableBCs.Clear ();
        }
    }
}
