/*
 * Lets the user swap a BC element's model among non-archived models of the same BC type and system
 * type as its current one. Like the other wrappers, it preselects the current model without firing
 * its own handler. When a selection change brings fewer ports, it offers a PortMappingDialog for
 * the overhanging ports. Unlike the other wrappers, it counts blocked ports as occupied and links
 * each connected port with the blocked port paired to it, so the dialog can show both as twins.
 */
using System.Collections.Generic;
using System.Linq;
using Misaro.Data;
using Misaro.Dialogs;
using BelmeVan.Collections;

namespace Misaro.Plot.Wrapper
{
    public class PlotElementBcWrapper : ElementWrapperBase
    {
        private SelectableCollection<BCData> _availableModels;

        public PlotElementBcWrapper(PlotElementBC unit) : base(unit)
        {
            Unit = unit;
            InitUnit();
        }

        public PlotElementBC Unit { get; set; }

        public SelectableCollection<BCData> AvailableModels
        {
            get => _availableModels;
            set
            {
                _availableModels = value;
                OnPropertyChanged(nameof(AvailableModels));
            }
        }

        private void InitUnit()
        {
            InitAddress();
            UpdateUnitsComboBox();
        }

        private void UpdateUnitsComboBox()
        {
            if (AvailableModels != null) AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;
            var availableModels = UnitDataProvider.GetAllBCs()
                                                  .Where(b => b.Archive == ArchiveStatus.Default
                                                              && b.BCType == Unit?.BCProperties?.BCType
                                                              && b.SystemType == Unit?.BCProperties?.SystemType);
            AvailableModels = new SelectableCollection<BCData>(availableModels);
            var index = AvailableModels.IndexOf(Unit.BCProperties);
            if (index != -1) AvailableModels.SelectedIndex = index;
            AvailableModels.SelectedItemChanged += AvailableModelsSelectedItemChanged;
        }

        private void UpdateUnitProperties()
        {
            if (Unit == null) return;
            var bc = AvailableModels.SelectedItem;
            if (bc == null) return;
            var numNewPorts = (int) bc.NumPorts;
            var oldNumPorts = (int) Unit.BCProperties.NumPorts;
            if (numNewPorts < oldNumPorts)
            {
                List<PortMappingItem> overHangs = new List<PortMappingItem>();
                var pairings = new Dictionary<PortMappingItem, int>();

                for (int i = 0; i < oldNumPorts; i++)
                {
                    var port    = Unit.PortsToIndoorUnits[i];
                    var mapping = new PortMappingItem {
                        Port = i + 1,
                        ConnectedState =
                            port.HasConnection || port.Blocked
                                ? PortMappingItemConnectionState.Connected
                                : PortMappingItemConnectionState.NotConnected,
                        IsPairedPort = !port.HasConnection && port.Blocked,
                        IsOverhang   = i >= numNewPorts
                    };
                    overHangs.Add(mapping);
                    // For a connected port the paired blocked port is looked up, and its 1-based
                    // number is stored against this item so the twins can be linked once every
                    // item exists.
                    if (port.HasConnection)
                    {
                        var blockedPort = Unit.GetPairedBlockedPort(port);
                        var blockIndex  = Unit.PortsToIndoorUnits.IndexOf(blockedPort);
                        if (blockIndex != -1)
                            pairings[mapping] = blockIndex + 1;
                    }
                }
                // Linking waits until the loop ends because a pairing can point to a later port.
                // For example, item 3 paired with index 3 stores 4, and items 3 and 4 then point
                // at each other.
                foreach (var pairing in pairings)
                {
                    var port       = overHangs.FirstOrDefault(m => m == pairing.Key);
                    var pairedWith = overHangs.FirstOrDefault(m => m.Port == pairing.Value);
                    if (port != null && pairedWith != null)
                    {
                        port.Twin       = pairedWith;
                        pairedWith.Twin = port;
                    }
                }
                // Only overhang ports in the Connected state, blocked ones included, make the
                // dialog appear; otherwise the model is applied directly.
                var enabledOverhangs = overHangs
                                       .Where(m => m.IsOverhang && m.ConnectedState
                                                   == PortMappingItemConnectionState.Connected);
                if (enabledOverhangs.Any())
                {
                    var mapping = new PortMappingDialog(overHangs);
                    mapping.ShowDialog();
                    if (mapping.DialogResult == true)
                    {
                        // Paired ports are skipped, so only a port with its own connection is
                        // moved, and its blocked partner is not moved on its own.
                        var mappingEnabled = overHangs.Where(m => m.IsOverhang && !m.IsPairedPort
                                                                              && m.ConnectedState == PortMappingItemConnectionState.ConnectRequested);
                        foreach (var mappingItem in mappingEnabled)
                        {
                            if (mappingItem.MappingTarget != null)
                            {
                                var currentIndex = mappingItem.Port - 1;
                                var oldPort      = Unit.PortsToIndoorUnits[currentIndex];
                                if (oldPort.HasConnection)
                                {
                                    var portToReconnectTo = oldPort.RemotePort;
                                    // The old connector is removed first, so a busy target port or
                                    // an unknown remote port leaves the connection dropped.
                                    Unit.ParentFloor.RemovePlotConnector(oldPort.Connection);
                                    var mappingIndex = mappingItem.MappingTarget.Port - 1;
                                    var newPort      = Unit.PortsToIndoorUnits[mappingIndex];
                                    if (portToReconnectTo != null && newPort != null && !newPort.Busy)
                                    {
                                        var newConnection = newPort.ConnectTo(portToReconnectTo);
                                        Unit.ParentFloor.AddPlotConnector(newConnection);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // On cancel the method returns before BCProperties is assigned, so the
                        // element keeps its old model.
                        return;
                    }
                }
            }
            Unit.BCProperties = bc;
        }

        protected override void CleanupOverride()
        {
            if (AvailableModels != null)
            {
                AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;
                AvailableModels                     =  null;
            }
            // Base cleanup detaches the static PlotElement handlers.
            base.CleanupOverride();
        }

        private void AvailableModelsSelectedItemChanged(object sender,
                                                        SelectedItemChangedEventArgs<BCData> e)
        {
            UpdateUnitProperties();
        }
    }
}
