using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using BelmeVan.Utils;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Media;
using Misaro.Tracing;
using CR = Misaro.Properties.Resources;

namespace Misaro.Plot
{
    /// <summary>
    /// The Plotelement of a master BC controller.
    /// It can contain indoor units and one slave BC controller.
    /// If it is not accepted by a slave BC controller, it can be used as root.
    /// </summary>
    public class PlotElementMasterBC : PlotElementBC
    {
        #region Fields

        /// <summary>
        /// The capacity code, the slave BC can handle. If the capacity code of all indoor units is greater the slave gets overstrained.
        /// </summary>
        public const uint MAX_CAPACITY_CODE_ON_SLAVE = 350;

        #endregion Fields

        #region Construction / Destruction

        /// <summary>
        /// Initializes a new instance of the <see cref="PlotElementMasterBC"/> class.
        /// </summary>
        /// <param name="cycle">The cycle.</param>
        /// <param name="data">The data.</param>
        public PlotElementMasterBC(CoolingCycle cycle, BCData data) : base(cycle, data) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlotElementMasterBC"/> class.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="data">The data.</param>
        /// <param name="cycle">The cycle.</param>
        public PlotElementMasterBC(uint uid, BCData data, CoolingCycle cycle) : base(uid, data, cycle) { }

        #endregion Construction / Destruction

        #region Public Methods

        /// <summary>
        /// Overrided because of only this element can hold slaves.
        /// This must be the first call before register and init any additional ports in any implementation of this method.
        /// </summary>
        public override void InitElementComponents()
        {
            _labelText = CR.Abbreviation_MasterBCController;
            base.InitElementComponents();
            // Pre-incrementing gives the slave port the next id after the ports the base
            // registered, keeping ids unique within the element.
            PortToSlave = new ConnectionPort(++_currentPortId, this, ConnectionType.ToDescendants) { Direction = Direction.Right };
            
            RegisterPort(PortToSlave);
        }

        /// <inheritdoc />
        public override bool IsRootType(PlotElement pElmRelativeTo)
        {
            return (pElmRelativeTo is PlotElementIndoorUnit || pElmRelativeTo is PlotElementSlaveBC || pElmRelativeTo is PlotElementTPiece);
        }

        /// <inheritdoc />
        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            var remotePe = portRemote.ParentElement;

            if (portLocal == PortToAncestors)
            {
                if (portRemote.ParentElement is PlotElementOutdoorUnit)
                    return (portRemote.ParentElement.CanConnect(portRemote, portLocal));
                if (portRemote.ParentElement is PlotElementExternalConnector)
                    return true;
                // Re-runs this check against the port the sub connector leads to, so the element
                // behind it is judged by the same rules. A sub connector without such a port is
                // refused.
                if (remotePe is PlotElementExternalSubConnector remoteExtSubConnector)
                    return remoteExtSubConnector.RemotePortOnRemoteSubConnectorElement != null &&
                           CanConnect(portLocal, remoteExtSubConnector.RemotePortOnRemoteSubConnectorElement);
            }
            else if (portLocal == PortToSlave)
                return CanConnectToSlave(portRemote);
            else
                return CanConnectToDescendantElement(remotePe, portLocal);
            // Reached only on the ancestor port, when the remote element is none of the types
            // accepted above.
            return false;
        }

        private bool CanConnectToSlave(ConnectionPort portRemote)
        {
            var remotePe = portRemote.ParentElement;

            // A slave is accepted only through its ancestor port; any other slave port is refused.
            if (remotePe is PlotElementSlaveBC)
                return (portRemote.PortType == ConnectionType.ToAncestors);

            // Allow pipe connection only if all branch ports of the T-Piece are having just connections to slave BCs or external connectors (not recommended but not disallowed)
            if (remotePe is PlotElementTPiece)
            {
                // Only the T-piece's other ports are checked. Unconnected ports don't block, so a
                // T-piece with no other connections is accepted.
                foreach (var port in remotePe.Ports)
                {
                    if (port == portRemote) continue;
                    if (port.HasConnection && !(port.RemoteElement is PlotElementSlaveBC || port.RemoteElement is PlotElementExternalConnector))
                        return false;
                }
                return true;
            }
            // Allow external connectors (must be the remote port in the peDic, no need to check) and subconnectors, because they might contain or connect slave BCs
            if (remotePe is PlotElementExternalConnector)
                return true;
            if (remotePe is PlotElementExternalSubConnector)
                return true;
            return false;
        }

        /// <inheritdoc />
        public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
        {
            // Any element is accepted behind the slave port; all other ports use the base rules.
            if (Ports.Contains(localBranchPort))
                if (localBranchPort == PortToSlave)
                    return true;

            return base.AcceptsElementInBranch(pElmToCheck, localBranchPort);
        }
        /// <summary>
        /// Returns children depending on connections. Also children of a both/undefined port are return, because this element is parent.
        /// </summary>
        /// <returns>Child elements</returns>
        public override IEnumerable<PlotChild> GetChildren()
        {
            foreach (var port in _portsToIndoorUnits)
            {
                var pe = port.RemoteElement;
                if (pe != null)
                    yield return new PlotChild(pe, port.Connection);
            }
            // The null check covers calls made before InitElementComponents has created the slave
            // port.
            var remotePe = PortToSlave?.RemoteElement;
            if (remotePe != null)
                yield return new PlotChild(remotePe, PortToSlave.Connection);
        }

        /// <summary>
        /// Returns all ports which connect this element with a descendant
        /// </summary>
        /// <returns>All ports which connect to a descendant</returns>
        public override IEnumerable<ConnectionPort> GetPortsToDescendants()
        {
            // The slave port is always listed last, even when it is unconnected.
            return PortsToIndoorUnits.Concat(new[] { PortToSlave });
        }

        /// <inheritdoc />
        public override bool IsValidBranch()
        {
            // Slave check only if the branch doesn't end here (on the slave side)
            if (PortToSlave.HasConnection)
            {
                // The summed capacity code of everything behind the slave may be at most 350. For
                // example, units of 200 and 160 give 360 and fail, while exactly 350 still passes.
                if (PortToSlave.RemoteElement.GetBranchLoad().TotalCapacityCode > MAX_CAPACITY_CODE_ON_SLAVE)
                {
                    Tracer.AddMessage(CR.Error_MaxCapacityOfIndoorUnitsOnSlaves, TracingCategories.Error);
                    return false;
                }

                // The slave branch is validated only after the capacity check passes, and the
                // first failure ends validation.
                if (!PortToSlave.RemoteElement.IsValidBranch())
                    return false;
            }
            else
                Tracer.AddMessage(CR.Warning_MasterWithoutSlave, TracingCategories.Warning);

            // Runs whether or not a slave is connected, because a missing slave is only a warning.
            if (!RefrigerantMainBcValidBranchHandler.CheckLongestPipe(this))
                return false;

            return base.IsValidBranch();
        }

        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// The port which connects the slave BC controller.
        /// </summary>
        public ConnectionPort PortToSlave { get; private set; }

        #endregion Public Properties

        #region Protected Methods

        /// <inheritdoc />
        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            base.GetBranchLoadOverride(totalLoad);
            // Applied after the base load, so the master flag is combined with the constraints the
            // base set rather than replacing them.
            totalLoad.Constrains = totalLoad.Constrains.Union(CalculationDataConstrains.MasterBCInBranch);
        }

        /// <summary>
        /// Updates the data relevant stuff depending on connections to ancestor or descendant the element has.
        /// </summary>
        public override void UpdateDescendantsDataPanels()
        {
            base.UpdateDescendantsDataPanels();
            UpdateDataPanelOnDescendantPort(PortToSlave);
        }

        /// <inheritdoc />
        protected override void UpdateDataPanelOnDescendantPort(ConnectionPort port)
        {
            // An unconnected slave port falls through to the base handling.
            if (port == PortToSlave && PortToSlave.HasConnection)
                PortToSlave.Connection.SetPipeValues(DiameterHelper.CalculateDiameters(port));
            else
                base.UpdateDataPanelOnDescendantPort(port);
        }

        /// <summary>
        /// Align ports which are carefully.
        /// </summary>
        /// <param name="bounds">The bounds.</param>
        protected override void AlignAdditionalBcPorts(Rect bounds)
        {
            // Collapsed, the port sits on the right edge; expanded, it sits 5 units further out,
            // vertically at half the bounds height.
            if (PortPanel != null && PortToSlave != null)
                PortToSlave.InnerPosition = IsCollapsed ? new Point(bounds.Right, bounds.Height / 2) : new Point(bounds.Right + 5, bounds.Height / 2);
        }

        /// <summary>
        /// Additional actions on port connected.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ConnectionPortEventArgs"/> instance containing the event data.</param>
        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);
            var connectedPort = e.Port;
            // A slave BC on this port needs nothing extra. For a T-piece or connector in between,
            // a dependent refrigerant connection is added from the remote port back to this
            // element's ancestor port.
            if (connectedPort == PortToSlave && connectedPort.HasConnection && !(connectedPort.RemoteElement is PlotElementSlaveBC))
            {
                connectedPort.Connection.AddDependentConnection(connectedPort.RemotePort, PortToAncestors, new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant }, false, null, ElementUid);
                connectedPort.Connection.ConstructConnector(true);
            }
        }

        /// <summary>
        /// Stores the additional ports in an panel to be part of the visual tree of the element. All other appearance definitions are defined in the xml template and in the style of the class, which does not support events.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Without a port panel in the template, the slave port is not added to the visual
            // tree.
            if (PortPanel != null) PortPanel.Children.Add(PortToSlave);
            Shape adapter = Template.FindName("tplPortAdapterRight", this) as Shape;
            if (adapter != null)
                adapter.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Are called when a tooltip is created on this element
        /// </summary>
        protected override void OnToolTip()
        {
            base.OnToolTip();
            // The headline is set only when the tooltip is a KPToolTip.
            if (ToolTip is KPToolTip tooltip)
                tooltip.Headline = CR.Translation_MasterBC;
        }

        #endregion Protected Methods
    }
}
