/*
 * Models a slave HBC element on a cooling-cycle plot, built on PlotElementBC. Its upstream port
 * accepts only master HBCs, T-pieces and external connectors, and follows external sub-connectors
 * through to their far port. Downstream it takes only water-type indoor units and marks attached
 * pipes as water. Branch validation sums capacity codes over alternating groups of four
 * indoor-unit ports and rejects either sum above 175 before the base check runs. Pipe diameters on
 * indoor-unit ports follow each branch's total capacity code.
 */
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Tracing;
using Misaro.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Resx = Misaro.Properties.Resources;

namespace Misaro.Plot
{
    public class PlotElementSlaveHbc : PlotElementBC
    {
        /// <summary>Maximal zulässige Gesamtkapazität (Code)</summary>
        public const uint MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP = 175;

        public PlotElementSlaveHbc(CoolingCycle cycle, BCData data) : base(cycle, data) { }
        public PlotElementSlaveHbc(uint uid, BCData data, CoolingCycle cycle) : base(uid, data, cycle) { }

        public override void InitElementComponents()
        {
            _labelText = Resx.Abbreviation_SlaveHBCController;

            base.InitElementComponents();
        }

        public override bool IsRootType(PlotElement pElmRelativeTo)
        {
            return pElmRelativeTo is PlotElementIndoorUnit;
        }

        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            if (portLocal == PortToAncestors)
            {
                PlotElement peElmAncstr = portRemote.ParentElement;

                // For these types the decision is delegated to the remote element, with the port
                // roles swapped.
                if (peElmAncstr is PlotElementMasterHbc || peElmAncstr is PlotElementTPiece || peElmAncstr is PlotElementExternalConnector)
                    return peElmAncstr.CanConnect(portRemote, portLocal);

                // A sub-connector with no linked far port is accepted; otherwise the check
                // recurses against that far port, so the far element's type decides.
                if (peElmAncstr is PlotElementExternalSubConnector pexc)
                    return pexc.RemotePortOnRemoteSubConnectorElement == null || CanConnect(portLocal, pexc.RemotePortOnRemoteSubConnectorElement);
                return false;
            }

            // Any port other than the upstream one is treated as a descendant port.
            return CanConnectToDescendantElement(portRemote.ParentElement, portLocal);
        }

        protected override bool IsCompatibleIndoorUnit(PlotElementIndoorUnit peIu) => peIu != null && peIu.UnitProperties.PipeSystemType == PipeSystemType.Water;

        public override bool IsValidBranch()
        {
            uint nCodeLoadFirstHalf = 0,
                nCodeLoadSecondHalf = 0;
            // The group flips at every fourth index. Indices 0-3 and 8-11 add to the first sum,
            // and 4-7 and 12-15 add to the second. Blocks 1-4 and 9-12 therefore share one limit,
            // as do blocks 5-8 and 13-16.
            bool bSwitch = true;
            for (int i = 0; i < _portsToIndoorUnits.Count; i++)
            {
                ConnectionPort port = _portsToIndoorUnits[i];
                if (i > 0 && i % 4 == 0)
                    bSwitch = !bSwitch;

                if (port.HasConnection)
                {
                    // The whole branch load behind the port is counted, not only the unit attached
                    // directly to it.
                    uint nCurrentElmCapCode = port.RemoteElement.GetBranchLoad().TotalCapacityCode;
                    if (bSwitch)
                        nCodeLoadFirstHalf += nCurrentElmCapCode;
                    else
                        nCodeLoadSecondHalf += nCurrentElmCapCode;
                }
            }

            // Max 175 Capacity Code on every indoor unit port block (1-4 / 5-8 / 9-12 / 13-16)
            if (nCodeLoadFirstHalf > MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP)
            {
                // With more than eight ports, the label names both blocks feeding this sum.
                // Example: ports 1-4 loaded 50+50+50+40=190 exceed 175 and fail here, and the
                // second sum is never checked.
                string sPortGroup = _portsToIndoorUnits.Count > 8 ? "1-4 / 9-12" : "1-4";
                Tracer.AddMessage(string.Format(Resx.Error_CapacityOfIndoorUnitsOnSlaveHbcPortBlockExceeded, sPortGroup, MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP), TracingCategories.Error);
                return false;
            }

            if (nCodeLoadSecondHalf > MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP)
            {
                string sPortGroup = _portsToIndoorUnits.Count > 8 ? "5-8 / 13-16" : "5-8";
                Tracer.AddMessage(string.Format(Resx.Error_CapacityOfIndoorUnitsOnSlaveHbcPortBlockExceeded, sPortGroup, MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP), TracingCategories.Error);
                return false;
            }

            // Base validation runs only after both group limits have passed.
            return base.IsValidBranch();
        }

        protected override void UpdateDataPanelOnDescendantPort(ConnectionPort port)
        {
            if (port != null && port.HasConnection && _portsToIndoorUnits.Contains(port))
            {
                var calcData = port.RemoteElement.GetBranchLoad();
                // The threshold is strictly above 50. A branch code of 50 gets diameter 20, and 51
                // gets 32.
                DiameterSet ds = calcData.TotalCapacityCode > 50 ? new DiameterSet(32, -1, -1) : new DiameterSet(20, -1, -1);
                // Union adds the port's own connection to the branch pipes without duplicating it,
                // so each pipe gets water type and the same diameter set.
                var allPipes = calcData.Pipes.Union(new List<IPipe> { port.Connection }).ToList();
                foreach (var pipe in allPipes)
                {
                    pipe.PipeSystemType = PipeSystemType.Water;
                    pipe.SetPipeValues(ds);
                }
            }
        }

        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);
            ConnectionPort port = e.Port;
            if (port == PortToAncestors)
            {
                // Behind a master HBC, the dependent water connector attaches to the master's
                // upstream port instead of the port just connected.
                if (port.RemoteElement is PlotElementMasterHbc pehMaster)
                    port.Connection.AddDependentConnection(port, pehMaster.PortToAncestors, new SimplePlotConnector() { PipeSystemType = PipeSystemType.Water }, false, null, ElementUid);

                else port.Connection.AddDependentConnection(port, port.RemotePort, new SimplePlotConnector() { PipeSystemType = PipeSystemType.Water }, false, null, ElementUid);

                // The connector is built only after the dependent connection has been registered.
                port.Connection.ConstructConnector(true);
            }
            else port.Connection.PipeSystemType = PipeSystemType.Water;
        }

        protected override void OnToolTip()
        {
            base.OnToolTip();
            if (ToolTip is KPToolTip kpTt)
            {
                // The water amount is appended after the base tooltip is built, so it comes last
                // in the body.
                kpTt.Body += string.Format("\n\nWassermenge:\t\t{0} l", this.BCProperties.WaterAmount);

                kpTt.Headline = Resx.Translation_SlaveHBC;
            }
        }
    }
}
