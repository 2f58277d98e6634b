/*
 * Lets the user swap the branch-box model of a plot element. On construction it loads the address
 * and fills AvailableModels with non-archived branch boxes, preselecting the element's current
 * model. A selection change calls UpdateUnitProperties. When the new model has fewer ports and
 * some of the ports it would drop are connected, that method asks the user through
 * PortMappingDialog where to move those connections before applying the model.
 */
using System.Collections.Generic;
using System.Linq;
using Misaro.Data;
using Misaro.Dialogs;
using BelmeVan.Collections;

namespace Misaro.Plot.Wrapper
{
    public class PlotElemenBranchBoxWrapper : ElementWrapperBase
    {
        private SelectableCollection<BranchBoxData> _availableModels;

        public PlotElemenBranchBoxWrapper(PlotElementBranchBox unit) : base(unit)
        {
            Unit = unit;
            InitUnit();
        }

        public PlotElementBranchBox Unit { get; set; }

        public SelectableCollection<BranchBoxData> AvailableModels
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
            // The handler is detached before the collection is replaced and the selection set, so
            // rebuilding the list never triggers UpdateUnitProperties.
            if (AvailableModels != null) AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;
            var availableModels = UnitDataProvider
                .GetBranchBoxes().Where(b => b.Archive ==
                                             ArchiveStatus.Default);
            AvailableModels = new SelectableCollection
                <BranchBoxData>(availableModels);
            var index = AvailableModels.IndexOf(Unit.BranchBoxProperties);
            // If the element's current model is not among the non-archived ones, nothing is
            // preselected.
            if (index != -1)
                AvailableModels.SelectedIndex = index;
            AvailableModels.SelectedItemChanged += AvailableModelsSelectedItemChanged;
        }

        private void UpdateUnitProperties()
        {
            if (Unit == null) return;
            var newBranchBox = AvailableModels.SelectedItem;
            if (newBranchBox == null) return;
            var numNewPorts = (int) newBranchBox.NumPorts;
            var oldNumPorts = (int) Unit.BranchBoxProperties.NumPorts;
            // With an equal or larger port count the model is applied straight away and no
            // connection is touched.
            if (numNewPorts < oldNumPorts)
            {
                var mappingItems = new List<PortMappingItem>();
                // Builds one item per old port with a 1-based number, and ports at or beyond the
                // new count are overhangs. For example, old 8 and new 4 ports make ports 5 to 8
                // overhangs.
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
                if (mappingItems.Any(m => m.IsOverhang
                                          && m.ConnectedState != PortMappingItemConnectionState.NotConnected))
                {
                    var mapping = new PortMappingDialog(mappingItems);
                    mapping.ShowDialog();
                    if (mapping.DialogResult != true)
                    {
                        // On cancel the list is rebuilt, which reselects the element's unchanged
                        // model without firing the handler, and the new model is not applied.
                        UpdateUnitsComboBox();
                        return;
                    }
                    var requested = mappingItems.Where(m => m.IsOverhang && !m.IsPairedPort
                                                            && m.ConnectedState == PortMappingItemConnectionState.ConnectRequested);
                    foreach (var mappingItem in requested)
                    {
                        if (mappingItem.MappingTarget == null) continue;
                        var oldPort = Unit.PortsToIndoorUnits[mappingItem.Port - 1];
                        if (!oldPort.HasConnection) continue;
                        var portToReconnectTo = oldPort.RemotePort;
                        // The old connector is removed before the target port is checked. If the
                        // target is busy or no remote port was known, the connection is dropped
                        // and not recreated.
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
            Unit.BranchBoxProperties = newBranchBox;
        }

        protected override void CleanupOverride()
        {
            if (AvailableModels != null)
            {
                AvailableModels.SelectedItemChanged -= AvailableModelsSelectedItemChanged;
                AvailableModels                     =  null;
            }
            // A null Unit makes any later UpdateUnitProperties call return at once.
            Unit = null;
            base.CleanupOverride();
        }

        private void AvailableModelsSelectedItemChanged(object sender,
                                                        SelectedItemChangedEventArgs<BranchBoxData> e)
        {
            UpdateUnitProperties();
        }
    }
}
