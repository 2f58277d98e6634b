/*
 * Represents a standard BC controller in a cooling cycle plot, taking its label and tooltip
 * headline from resources and restricting what it may connect to. On the ancestor port it accepts
 * outdoor units (by their own rule), external connectors, or an external sub connector's linked
 * remote port. Other ports defer to the descendant check. Branch validity adds a longest-pipe
 * check ahead of the base rules.
 */
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;

namespace Misaro.Plot
{
    public class PlotElementStandardBC : PlotElementBC
    {

        #region Constructors

        public PlotElementStandardBC(CoolingCycle cycle, BCData data)
            : base(cycle, data)
        { }

        public PlotElementStandardBC(uint uid, BCData data, CoolingCycle cycle)
            : base(uid, data, cycle)
        { }

        #endregion

        public override void InitElementComponents()
        {
            // Assigned before the base call, so any base code reading _labelText during
            // initialisation sees this value.
            _labelText = Properties.Resources.Abbreviation_StandardBCController;
            base.InitElementComponents();
        }

        public override bool IsRootType(PlotElement pElmRelativeTo)
        {
            return ((pElmRelativeTo is PlotElementIndoorUnit)
                   || (pElmRelativeTo is PlotElementTPiece));
        }

        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            PlotElement remoteElement = portRemote.ParentElement;
            bool result = false;

            if (portLocal == PortToAncestors)
            {
                if (remoteElement is PlotElementOutdoorUnit)
                {
                    // Ports are swapped so the outdoor unit decides using its own rule.
                    return remoteElement.CanConnect(portRemote, portLocal);
                }

                else if (remoteElement is PlotElementExternalConnector)
                {
                    return true;
                }

                else if (remoteElement is PlotElementExternalSubConnector
                         && ((PlotElementExternalSubConnector)remoteElement).RemotePortOnRemoteSubConnectorElement != null)
                {
                    // Recurses with the port the sub connector links to, so the sub connector is
                    // looked through rather than judged itself.
                    result = CanConnect(portLocal, ((PlotElementExternalSubConnector)remoteElement).RemotePortOnRemoteSubConnectorElement);
                    return result;
                }
            }
            else
            {
                return CanConnectToDescendantElement(remoteElement, portLocal);
            }

            // Reached for the ancestor port when the remote is none of the accepted kinds, or is a
            // sub connector with no linked remote port.
            return false;
        }

        public override bool IsValidBranch()
        {

            // A failed longest-pipe check returns false without running the base checks.
            if (!RefrigerantMainBcValidBranchHandler.CheckLongestPipe(this)) return false;

            return base.IsValidBranch();
        }

        protected override void OnToolTip()
        {
            base.OnToolTip();

            KPToolTip toolTip = ToolTip as KPToolTip;
            if (toolTip != null)

            {
                toolTip.Headline = Properties.Resources.Translation_StandardBC;
            }
        }
    }
}
