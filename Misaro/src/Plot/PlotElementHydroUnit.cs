/*
 * Plots a hydro unit with one upstream port on the left and one downstream port on the right.
 * Upstream, it only connects to an outdoor unit whose OutdoorUnitDataY lists this unit's data as
 * required. Downstream, it takes water-system indoor units and T-pieces. Load collection marks the
 * unit as visited, descends through the downstream port and rebuilds the longest branch from this
 * point. Descendant pipes are forced to the water system before their diameters are calculated.
 */
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Media;
using Misaro.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Misaro.Plot
{
    public class PlotElementHydroUnit : PlotElement, IMultiBranch
    {
        #region Private fields

        private HydroUnitData _hydroUnitProperties;

        private string _labelText;

        #endregion

        #region Constructors

        public PlotElementHydroUnit(CoolingCycle cycle, HydroUnitData data)
            : base(cycle, true)
        {
            HydroUnitProperties = data;
        }

        public PlotElementHydroUnit(uint uid, HydroUnitData data, CoolingCycle cycle)
            : base(uid, cycle, true)
        {
            HydroUnitProperties = data;
        }

        public override ElementSharedData Data => _hydroUnitProperties;

        #endregion

        #region Public properties

        public ConnectionPort PortToAncestors { get; private set; }

        public ConnectionPort PortToDescendants { get; private set; }

        public HydroUnitData HydroUnitProperties
        {
            get => _hydroUnitProperties;
            set
            {
                // A null value keeps the current data, but the change event still fires and the
                // label is reset from the data already held.
                if (value != null)
                    _hydroUnitProperties = value;
                RaiseUnitPropertiesChanged(this);
                LabelText = _hydroUnitProperties?.ShortName;
            }
        }

        public string LabelText
        {
            get => _labelText;
            private set
            {
                _labelText = value;
                OnPropertyChanged(nameof(LabelText));
            }
        }

        #endregion

        #region Methodes
        
        public override void InitElementComponents()
        {
            base.InitElementComponents();
            AddTemplate("PlotShapeHydroUnit");
            ConnectionPort port;
            // Port ids come from the shared _currentPortId counter and are pre-incremented, so
            // each port gets a new id.
            PortToAncestors = port = new ConnectionPort(++_currentPortId, this, ConnectionType.ToAncestors) { Direction = Direction.Left };
            RegisterPort(port);

            PortToDescendants = port = new ConnectionPort(++_currentPortId, this, ConnectionType.ToDescendants) { Direction = Direction.Right };
            RegisterPort(port);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The port panel exists only once the template is applied, so ports cannot be added to
            // it before then.
            if (PortPanel == null)
                return;

            PortPanel.Children.Add(PortToAncestors);
            PortPanel.Children.Add(PortToDescendants);
        }

        protected override void AlignPorts()
        {
            if (PortPanel == null)
                return;

            PortToAncestors.InnerPosition = new Point(1, 8);
            PortToDescendants.InnerPosition = new Point(60, 8);

            // Measuring and arranging the 60×20 panel applies the inner port positions before the
            // connections are redrawn.
            PortPanel.Measure(new Size(60, 20));
            PortPanel.Arrange(new Rect(new Size(60, 20)));

            UpdateConnections(true);
        }

        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            if (portLocal == PortToAncestors)
            {
                // Upstream, the only valid partner is an outdoor unit with OutdoorUnitDataY data
                // that lists this hydro unit's data; a null list gives false.
                if (portRemote?.ParentElement is PlotElementOutdoorUnit ou &&
                    ou.UnitProperties is OutdoorUnitDataY oudy)
                {
                    return oudy.RequiredHydroUnits?.Contains(HydroUnitProperties) ?? false;
                }
            }
            else if (portLocal == PortToDescendants)
            {
                return AcceptsElementInBranch(portRemote?.ParentElement, portLocal);
            }
            return false;
        }

        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            // Having the element already in the list means it was visited, which stops repeated
            // counting when traversal loops back.
            if (totalLoad.PlotElements.Contains(this))
                return;
            totalLoad.PlotElements.Add(this);
            var lenPlotConnectors = new List<IPipe>();
            // Cleared so that the downstream call fills LongestBranch only from this unit's
            // branch.
            totalLoad.LongestBranch.Clear();
            PortToDescendants.RemoteElement?.GetBranchLoad(totalLoad);

            var plotConnector = PortToDescendants.Connection;
            if (plotConnector != null)
            {
                totalLoad.AddPipe(plotConnector);
                // The list starts empty, so its sum is 0 and the test holds whenever the combined
                // length is positive. For example, a downstream longest branch of 12 m plus a 3 m
                // connector gives 15 > 0, so the branch becomes those pipes plus this connector.
                if (totalLoad.LongestBranchPipeLength + plotConnector.Length > lenPlotConnectors.Sum(pipe => pipe.Length))
                {
                    lenPlotConnectors = totalLoad.LongestBranch.ToList();
                    lenPlotConnectors.Add(plotConnector);
                }
            }

            // Rebuilt through AddToLongestBranch rather than assigned directly, so the load object
            // records each pipe itself.
            totalLoad.LongestBranch.Clear();
            foreach (var pc in lenPlotConnectors)
            {
                totalLoad.AddToLongestBranch(pc);
            }
        }

        public override IEnumerable<PlotChild> GetChildren()
        {
            // There is at most one child, through the single downstream port.
            if (PortToDescendants.RemoteElement is { } element)
            {
                yield return new PlotChild(element, PortToDescendants.Connection);
            }
        }

        public override PlotElement GetParentElement(List<PlotElement> initiatorElements)
        {
            // Returns null if this element already appears in the initiator list, which breaks
            // cycles while walking upward.
            if (initiatorElements?.Contains(this) == true)
                return null;
            AddSelfToElements(ref initiatorElements);
            return PortToAncestors?.RemoteElement;
        }

        public override bool IsRootType(PlotElement pElmRelativeTo)
        {
            // Counts as a root relative to any element except an outdoor unit.
            return pElmRelativeTo is not PlotElementOutdoorUnit;
        }

        public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
        {
            if (pElmToCheck is PlotElementIndoorUnit plotElementIndoorUnit)
                return plotElementIndoorUnit.UnitProperties.PipeSystemType == PipeSystemType.Water;
            if (pElmToCheck is PlotElementMultiTPiece)
                return true;
            if (pElmToCheck is PlotElementTPiece)
                return true;
            return false;
        }

        public IEnumerable<ConnectionPort> GetPortsToDescendants()
        {
            return new[] { PortToDescendants };
        }

        public ConnectionPort GetPortToParent()
        {
            return PortToAncestors;
        }

        public override void UpdateDescendantsDataPanels()
        {
            var pipe = PortToDescendants.Connection;
            if (pipe != null)
            {
                // The downstream pipe is switched to the water system before diameters are
                // calculated from the port.
                if (pipe.PipeSystemType != PipeSystemType.Water)
                    pipe.PipeSystemType = PipeSystemType.Water;
                pipe.SetPipeValues(DiameterHelper.CalculateDiameters(PortToDescendants));
            }
        }

        protected override void OnToolTip()
        {
            var toolTip = new KPToolTip();
            var load = GetBranchLoad();
            toolTip.Headline = Properties.Resources.Translation_BCController;
            toolTip.Body = $"{Properties.Resources.Translation_Model}:\t\t{HydroUnitProperties.FullName} \n\n{Properties.Resources.Translation_AggregateCapacity}: \n" +
                $"{Properties.Resources.Translation_CapacityCode}:\tP {load.TotalCapacityCode} \n{Properties.Resources.Translation_Capacity}:\t{load.TotalCoolingCapacity:0.0} \n" +
                    $"{Properties.Resources.Translation_HeatingCapacity}:\t{load.TotalHeatingCapacity:0.0} {Properties.Resources.Unit_KW}";
            ToolTip = toolTip;
        }

        #endregion
    }
}
