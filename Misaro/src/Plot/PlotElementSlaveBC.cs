/*
 * Models a slave BC controller as a PlotElementBC that restricts and extends how its ports
 * connect. Its ancestor port accepts only a master BC, T-piece or external connector, or a
 * sub-connector that leads on to another port; other ports follow the descendant rules. When the
 * ancestor port is connected, a dependent refrigerant connection is added and the connector is
 * rebuilt. Branch load totals also carry a SlaveBCInBranch constraint.
 */
using System.Linq;
using System.Windows;
using BelmeVan;
using BelmeVan.Utils;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;

namespace Misaro.Plot
{
    public class PlotElementSlaveBC : PlotElementBC
    {
        public PlotElementSlaveBC(CoolingCycle cycle, BCData data)
            : base(cycle, data)
        {
        }

        public PlotElementSlaveBC(uint uid, BCData data, CoolingCycle cycle)
            : base(uid, data, cycle)
        {
        }

        public override void InitElementComponents()
        {
            // Assigned before the base call so the label is already set when base initialization
            // runs.
            _labelText = Properties.Resources.Abbreviation_SlaveBCController;
            base.InitElementComponents();
        }

        public override bool IsRootType(PlotElement pElmRelativeTo)
        {
            // Only an indoor unit counts as root relative to this element; every other element
            // gives false.
            return pElmRelativeTo is PlotElementIndoorUnit;
        }

        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            PlotElement parentRemote = portRemote.ParentElement;
            if (portLocal == this.PortToAncestors)
            {
                // For these types the decision is handed to the remote element with the ports
                // swapped, so its own connection rules apply.
                if (parentRemote is PlotElementMasterBC ||
                    parentRemote is PlotElementTPiece ||
                    parentRemote is PlotElementExternalConnector)
                    return parentRemote.CanConnect(portRemote, portLocal);
                else
                {
                    PlotElementExternalSubConnector PElmSubConnector = parentRemote as PlotElementExternalSubConnector;
                    // A sub-connector is looked through: the check recurses against the port on
                    // its paired sub-connector, and gives false if it has none.
                    if (PElmSubConnector != null && PElmSubConnector.RemotePortOnRemoteSubConnectorElement != null)
                        return CanConnect(portLocal, PElmSubConnector.RemotePortOnRemoteSubConnectorElement);
                }
                return false;
            }
            else
                return CanConnectToDescendantElement(portRemote.ParentElement, portLocal);
        }

        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            base.GetBranchLoadOverride(totalLoad);
            // Base totals are computed first; the union keeps their existing constraints and adds
            // SlaveBCInBranch.
            totalLoad.Constrains = (CalculationDataConstrains)CSet.Union(totalLoad.Constrains, CalculationDataConstrains.SlaveBCInBranch);
        }

        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);
            var port = e.Port;
            // Only the ancestor port matters here, and only once it really has a connection.
            if (port == this.PortToAncestors && port.HasConnection)
            {
                PlotElementMasterBC pElmMaster = port.RemoteElement as PlotElementMasterBC;
                if (pElmMaster != null)
                {
                    // With a master BC upstream, the dependent refrigerant link goes to the
                    // master's own ancestor port instead of the directly connected port.
                    port.Connection.AddDependentConnection(port, pElmMaster.PortToAncestors, new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant }, false, null, ElementUid);
                    port.Connection.ConstructConnector(true);
                }
                else
                {
                    // Any other upstream element gets the dependent link on the directly connected
                    // remote port.
                    port.Connection.AddDependentConnection(port, port.RemotePort, new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant }, false, null, ElementUid);
                    port.Connection.ConstructConnector(true);
                }
            }
        }

        protected override void OnToolTip()
        {
            base.OnToolTip();
            KPToolTip Tooltip = ToolTip as KPToolTip;
            if (Tooltip != null)
            {
                // Only the headline changes; a tooltip of another type is left as the base set it.
                Tooltip.Headline = Properties.Resources.Translation_SlaveBC;
            }
        }
    }
}
