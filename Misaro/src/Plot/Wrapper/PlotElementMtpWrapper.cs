/*
 * Lets the user swap the model of a multi T-piece plot element among non-archived models,
 * preselecting its current one. Changing the selection runs UpdateUnitProperties. A model with at
 * least as many ports is applied directly. A model with fewer ports, where a dropped port is
 * connected, opens PortMappingDialog so the user can move those connections first. Cancelling
 * rebuilds the list and keeps the old model.
 */
using System.Collections.Generic;
using System.Linq;
using Misaro.Data;
using Misaro.Dialogs;
using BelmeVan.Collections;

namespace Misaro.Plot.Wrapper
{
    public class PlotElementMtpWrapper : ElementWrapperBase
    {
        private SelectableCollection<MultiTPieceData> _availableModels;

        public PlotElementMtpWrapper(PlotElementMultiTPiece unit) : base(unit)
        {
            Unit = unit;
            InitUnit();
        }

        public PlotElementMultiTPiece Unit { get; set; }

        public SelectableCollection<MultiTPieceData> AvailableModels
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
            UpdateUnitsComboBox();
        }

        private void UpdateUnitsComboBox()
        {
            // The handler is detached before the rebuild and attached only after the selection is
            // set, so the initial or restored selection does not re-run UpdateUnitProperties.
            if (AvailableModels != null) AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;
            var availableModels = UnitDataProvider
                .GetMultiTPieces().Where(b => b.Archive ==
                                              ArchiveStatus.Default);
            AvailableModels = new SelectableCollection<MultiTPieceData>(availableModels);
            var index = AvailableModels.IndexOf(Unit.MultiTPieceProperties);
            if (index != -1)
                AvailableModels.SelectedIndex = index;
            AvailableModels.SelectedItemChanged += AvailableModelsSelectedItemChanged;
        }

        private void UpdateUnitProperties()
        {
            if (Unit == null) return;
            var newMTP = AvailableModels.SelectedItem;
            if (newMTP == null) return;
            var numNewPorts = (int) newMTP.NumPorts;
            // Both counts are cast to int so they can drive the loop and the overhang test below.
            var oldNumPorts = (int) Unit.MultiTPieceProperties.NumPorts;
            if (numNewPorts < oldNumPorts)
            {
                var mappingItems = new List<PortMappingItem>();
                // Port numbers are 1-based, and an index at or past the new count is an overhang,
                // so old 6 and new 4 ports make ports 5 and 6 overhangs.
                for (int i = 0; i < oldNumPorts; i++)
                {
                    var port = Unit.PortsToIndoorUnits[i];
                    mappingItems.Add(new PortMappingItem {
                        Port = i + 1,
                        ConnectedState = port.HasConnection
                                             ? PortMappingItemConnectionState.Connected
                                             : PortMappingItemConnectionState.NotConnected,
                        IsOverhang = i >= numNewPorts
                    });
                }
                // The dialog is needed only when a port that would disappear still carries a
                // connection.
                if (mappingItems.Any(m => m.IsOverhang
                                          && m.ConnectedState != PortMappingItemConnectionState.NotConnected))
                {
                    var mapping = new PortMappingDialog(mappingItems);
                    mapping.ShowDialog();
                    if (mapping.DialogResult != true)
                    {
                        UpdateUnitsComboBox();
                        return;
                    }
                    // Only overhangs the user asked to move are processed, and items without a
                    // MappingTarget or without a live connection are skipped.
                    var requested = mappingItems.Where(m => m.IsOverhang && !m.IsPairedPort
                                                            && m.ConnectedState == PortMappingItemConnectionState.ConnectRequested);
                    foreach (var mappingItem in requested)
                    {
                        if (mappingItem.MappingTarget == null) continue;
                        var oldPort = Unit.PortsToIndoorUnits[mappingItem.Port - 1];
                        if (!oldPort.HasConnection) continue;
                        var portToReconnectTo = oldPort.RemotePort;
                        // The remote port is read before the connector is removed. Removal comes
                        // before the busy check, so a busy target leaves the connection dropped.
                        Unit.ParentFloor.RemovePlotConnector(oldPort.Connection);
                        var newPort = Unit.PortsToIndoorUnits[mappingItem.MappingTarget.Port - 1];
                        if (portToReconnectTo != null && newPort != null && !newPort.Busy)
                        {
                            var newConnection = newPort.ConnectTo(portToReconnectTo);
                            Unit.ParentFloor.AddPlotConnector(newConnection);
                        }
                    }
                }
            }
            // Reached after a confirmed dialog, when no dropped port is connected, or when the
            // port count does not shrink.
            Unit.MultiTPieceProperties = newMTP;
        }

        protected override void CleanupOverride()
        {
            if (AvailableModels != null)
            {
                AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;
                AvailableModels                     =  null;
            }
            base.CleanupOverride();
        }

        private void AvailableModelsSelectedItemChanged(object sender,
                                                        SelectedItemChangedEventArgs<MultiTPieceData> e)
        {
            UpdateUnitProperties();
        }
    }
}
