/*
 * Models a branch box on a piping plot: one upward port toward the parent unit and a row of drawn
 * segments, each carrying one downward port for a single multisplit-compatible indoor unit. The
 * segment count follows the assigned data's port count, and segments and ports are added or
 * removed in step at the end of the row. Connection attempts pass through CanConnect or
 * AcceptsElementInBranch, which check the per-port and per-cycle limits and show a pointer message
 * on refusal. Port connects, disconnects and remote changes resize the pipes on the affected port
 * and then notify the parent, so changes travel up the tree. The branch-load override collects the
 * descendants' loads and the longest pipe run below the box.
 */
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Media;
using Misaro.Properties;
using Misaro.Tracing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Plot
{
    public class PlotElementBranchBox : PlotElement, IMultiBranch, IMNetDevice
    {
        private BranchBoxData _branchBoxProperties;
        public ConnectionPort PortToAncestors { get; private set; }
        /// <summary>
        /// Pairs each downward port (key) with its segment control (value), in the same order as
        /// _portsToIndoorUnits and the segment panel's children; AlignPorts reads it to place ports
        /// under their segments.
        /// </summary>
        private List<DictionaryEntry> _portSegments;
        protected List<ConnectionPort> _portsToIndoorUnits;
        public double SegmentWidth { get => 10; }
        public double SegmentHeight { get => 14; }
        public List<ConnectionPort> PortsToIndoorUnits { get => _portsToIndoorUnits; }
        private TextBlock _tbLabel;
        protected string _labelText;

        public string LabelText
        {
            get { return _labelText; }
            private set
            {
                _labelText = value;
                OnPropertyChanged(nameof(LabelText));
                OnPropertyChanged(nameof(CollapsedLabelText));
            }
        }

        public string CollapsedLabelText { get => "PAC-MK"; }

        /// <summary>
        /// A null value keeps the previous data and leaves the segments untouched, yet still raises
        /// the change notification and refreshes the label.
        /// </summary>
        public BranchBoxData BranchBoxProperties
        {
            get
            {
                return _branchBoxProperties;
            }
            set
            {
                if (value != null)
                {
                    _branchBoxProperties = value;
                    DrawSegments();
                }
                RaiseUnitPropertiesChanged(this);
                DrawLabel();
            }
        }
        public override bool IsLogicalElement
        {
            get { return true; }
        }
        public override ElementSharedData Data { get => BranchBoxProperties; }
        public double MNetPoints { get => 2; }
        public BusType Bus { get => BusType.InnerBus; }
        public override OutdoorUnitSeries Series => OutdoorUnitSeries.S;

        public override double InstallationHeight
        {
            get
            {
                // NaN marks that no manual height was entered, so the data's default applies.
                if (!double.IsNaN(ManualInstallationHeight)) return ManualInstallationHeight;

                return BranchBoxProperties.DefaultInstallationHeight;
            }
        }

        public PlotElementBranchBox(CoolingCycle cycle, BranchBoxData data)
        {
            Address = new UnitAddress(cycle.ControlSystem.UId, LesSeries.VRF, AddressType.Indoor);
            BranchBoxProperties = data;
        }
        public PlotElementBranchBox(uint uid, BranchBoxData data, CoolingCycle cycle) : base(uid, cycle, true)
        {
            Address = new UnitAddress(cycle.ControlSystem.UId, LesSeries.VRF, AddressType.Indoor);
            BranchBoxProperties = data;
        }

        protected override void InitElementProperties()
        {
            HasManualEntry = false;
            HasEditableProperties = true;
            IsRotatable = true;
        }

        public override void InitElementComponents()
        {
            base.InitElementComponents();
            this.AddTemplate("PlotShapeMulti");

            // The upward port sits at the top, and its id is taken from the shared counter before
            // any segment ports are created.
            PortToAncestors = new ConnectionPort(++_currentPortId, this, ConnectionType.ToAncestors) { Direction = Direction.Top };
            RegisterPort(PortToAncestors);

            _portSegments = new List<DictionaryEntry>();
            _portsToIndoorUnits = new List<ConnectionPort>();
        }

        /// <summary>
        /// Does nothing until the template has supplied the label text block.
        /// </summary>
        private void DrawLabel()
        {
            if (_tbLabel != null) LabelText = BranchBoxProperties.DeviceName;
        }

        /// <summary>
        /// Brings the segment row to the data's port count by appending or removing at the end, so
        /// existing ports keep their index and connections. For example, going from 4 to 2 erases
        /// index 3, then 2. With no existing ports it only draws and returns, skipping layout and
        /// port alignment.
        /// </summary>
        private void DrawSegments()
        {
            var count = _portsToIndoorUnits.Count;
            var target = _branchBoxProperties.NumPorts;
            // Without the applied template there is no panel, so nothing changes and the port list
            // keeps its current size.
            if (!(Template.FindName("tplStackPanelSegments", this) is StackPanel panel)) return;

            if (count == 0)
            {
                for (int i = 0; i < target; i++) DrawSegment(panel);
                return;
            }
            else if (count != target)
                if (target > count)
                    for (int i = count; i < target; i++) DrawSegment(panel);
                else for (int i = count - 1; i >= target; i--) EraseSegmentAt(panel, i);

            // A forced layout pass gives the segments real sizes and positions, which AlignPorts
            // reads through ActualWidth and TranslatePoint.
            this.Measure(new Size(350, 50));
            this.Arrange(new Rect(0, 0, 350, 50));
            this.UpdateLayout();

            AlignPorts();
        }

        private void DrawSegment(Panel panel)
        {
            if (panel == null) return;
            if (!(Application.Current.Resources["PlotShapeBCSegment"] is ControlTemplate template)) return;
            // Each call creates one visual segment plus its port and appends both to every
            // parallel list, keeping the index of segment, port and entry the same.
            Control segment = new() { Template = template };
            panel.Children.Add(segment);

            //Erstelle Anschlussports an die Inneneinheiten
            ConnectionPort port = new ConnectionPort(++_currentPortId, this, ConnectionType.ToDescendants);
            port.PositionCanFloat = false;
            port.Direction = Direction.Bottom;
            RegisterPort(port);
            _portsToIndoorUnits.Add(port);
            PortPanel.Children.Add(port);
            _portSegments.Add(new DictionaryEntry(port, segment));
        }

        private void EraseSegmentAt(Panel panel, int pos)
        {
            // Removes the segment, entry and port at the same index and unregisters the port;
            // out-of-range positions are ignored.
            if (panel == null || _portsToIndoorUnits.Count <= pos || panel.Children.Count <= pos) return;
            panel.Children.RemoveAt(pos);
            if (_portSegments.Count > pos)
                _portSegments.RemoveAt(pos);
            var port = _portsToIndoorUnits[pos];
            _portsToIndoorUnits.RemoveAt(pos);
            UnregisterPort(port);
            if (PortPanel.Children.Contains(port))
                PortPanel.Children.Remove(port);
        }

        /// <summary>
        /// Decides whether a descendant may attach to the given downward port, showing a message
        /// whenever it refuses. A sub-connector is looked through to the element on its far side.
        /// If that far side is still empty, the connection is allowed.
        /// </summary>
        private bool CanConnectToDescendantElement(PlotElement pElmToCheck, ConnectionPort localPort)
        {
            var potentiallyConnectedElement = pElmToCheck as PlotElementExternalSubConnector;
            var pElmInSubCycle = potentiallyConnectedElement != null ? potentiallyConnectedElement.RemoteElementOnRemoteSubConnectorElement : pElmToCheck;
            if (potentiallyConnectedElement != null && pElmInSubCycle == null) return true;

            if (pElmInSubCycle is PlotElementIndoorUnit indoorUnit)
            {
                // Only indoor units marked multisplit-compatible may hang below this box.
                if (!indoorUnit.IsMultisplitCompatible)
                {
                    PointerMessage.SetMessage(Properties.Resources.Warning_CannotConnectVRFIndoorUnitToBranchBox, Properties.Resources.Title_CannotConnectPipe);
                    return false;
                }

                uint indoorUnitCount = 0;
                uint totalCapacityCode = 0;
                // Looks at the element already on this port, again through a sub-connector; an
                // indoor unit there means the port is taken.
                if (localPort.RemoteElement != null)
                {
                    var elmInSubCycle = localPort.RemoteElement is PlotElementExternalSubConnector siblingConnector ? siblingConnector.RemoteElementOnRemoteSubConnectorElement : localPort.RemoteElement;
                    List<PlotElement> nextMasterIteration = new() { elmInSubCycle };
                    foreach (var descendant in nextMasterIteration)
                    {
                        if (descendant is PlotElementIndoorUnit)
                        {
                            indoorUnitCount++;
                            totalCapacityCode += descendant.GetBranchLoad().TotalCapacityCode;
                        }
                    }
                }
                if (indoorUnitCount > 0)
                {
                    PointerMessage.SetMessage(Properties.Resources.Warning_OnlyOneIndoorUnitAllowedOnBranchBox, Properties.Resources.Title_CannotConnectPipe);
                    return false;
                }

                var cycle = Cycle;
                if (cycle != null)
                {
                    // Limits the indoor units across all boxes of this type in the cycle: 5 for
                    // one box, 10 for two, 12 for three and 0 otherwise. For example, with two
                    // boxes already carrying 10 units in total, 10 >= 10 refuses the next one.
                    // With four or more boxes every unit is refused.
                    var branchBoxes = cycle.PlotElements.OfType<PlotElementBranchBox>().ToList();
                    var currentlyExisting = branchBoxes.Sum(box => box.GetBranchLoad().PlotElements.OfType<PlotElementIndoorUnit>().Count());
                    int validCountTotaly = branchBoxes.Count switch
                    {
                        1 => 5,
                        2 => 10,
                        3 => 12,
                        _ => 0,
                    };
                    if (currentlyExisting >= validCountTotaly)
                    {
                        PointerMessage.SetMessage(string.Format("Insgesamt sind max. {0} Innengeräte an den PAC-MK Boxen möglich.", validCountTotaly), Properties.Resources.Title_CannotConnectPipe);
                        return false;
                    }
                }

                // Once the box-level limits pass, the indoor unit's own general rules decide.
                return indoorUnit.CanGenerallyConnectTo(this);
            }
            else
            {
                PointerMessage.SetMessage(Properties.Resources.Warning_OnlyIndoorUnitsCanConnectToBranchBox, Properties.Resources.Title_CannotConnectPipe);
                return false;
            }
        }

        public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
        {
            // Only this box's downward ports take descendants; the upward port is refused here.
            return _portsToIndoorUnits.Contains(localBranchPort) && CanConnectToDescendantElement(pElmToCheck, localBranchPort);
        }

        /// <summary>
        /// Yields one child per connected downward port, in segment order, together with that
        /// port's pipe.
        /// </summary>
        public override IEnumerable<PlotChild> GetChildren()
        {
            foreach (var port in _portsToIndoorUnits)
            {
                var child = port.RemoteElement;
                if (child != null)
                {
                    yield return new PlotChild(child, port.Connection);
                }
            }
        }

        public override PlotElement GetParentElement(List<PlotElement> initiatorElements)
        {
            // The parent is whatever sits on the upward port; initiatorElements is not consulted.
            return PortToAncestors?.RemoteElement;
        }

        public IEnumerable<ConnectionPort> GetPortsToDescendants()
        {
            return PortsToIndoorUnits;
        }

        public ConnectionPort GetPortToParent()
        {
            return PortToAncestors;
        }

        /// <summary>
        /// The changed element is mapped back to the local port it sits on, so only that port's
        /// pipes are recomputed.
        /// </summary>
        public override void OnRemoteElementChanged(PlotElement pElmChanged)
        {
            base.OnRemoteElementChanged(pElmChanged);
            OnBranchChanged(FindLocalPortForElement(pElmChanged));
        }

        /// <summary>
        /// Resizes pipes below the port first, then tells the parent so its own loads and pipes
        /// follow the new state.
        /// </summary>
        private void OnBranchChanged(ConnectionPort port)
        {
            UpdateDescendantsDataPanels(port);
            PortToAncestors.RemoteElement?.OnRemoteElementChanged(this);
        }

        protected override void PortDisconnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortDisconnected(sender, e);
            // Only downward ports change the branch below, so changes on the upward port are not
            // passed on here.
            if (e.Port.PortType == ConnectionType.ToDescendants)
                OnBranchChanged(e.Port);
        }

        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);
            if (e.Port.PortType == ConnectionType.ToDescendants)
                OnBranchChanged(e.Port);
        }

        public override void UpdateDescendantsDataPanels()
        {
            Ports.ForEach(UpdateDescendantsDataPanels);
        }

        /// <summary>
        /// Ignores the upward port and unknown ports. When the branch contains an indoor unit with
        /// diameters from BranchBoxHelper, those values go to every pipe of the branch and to the
        /// port's own pipe. Otherwise only the port's pipe gets the general calculated diameters.
        /// </summary>
        private void UpdateDescendantsDataPanels(ConnectionPort port)
        {
            if (port == null || !PortsToIndoorUnits.Contains(port)) return;

            var pElmDescendant = port.RemoteElement;
            if (pElmDescendant != null)
            {
                var branchLoad = pElmDescendant.GetBranchLoad();
                var indoorUnit = branchLoad.PlotElements.OfType<PlotElementIndoorUnit>().FirstOrDefault();
                if (indoorUnit != null)
                {
                    var suggestedDiameters = BranchBoxHelper.GetIndoorDiameters(indoorUnit);
                    if (suggestedDiameters.HasValue)
                    {
                        var values = suggestedDiameters.Value;
                        branchLoad.Pipes.ForEach(p => p.SetPipeValues(values));
                        port.Connection.SetPipeValues(values);
                        return;
                    }
                }

                var suggestedValues = DiameterHelper.CalculateDiameters(port);
                port.Connection.SetPipeValues(suggestedValues);
            }
        }

        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            var connectingElement = portRemote.ParentElement;
            // For the upward port, outdoor units, connectors and T-pieces decide for themselves
            // with the ports swapped. A sub-connector is checked against the port on its far side,
            // and every other parent type is refused.
            if (portLocal == PortToAncestors)
            {
                if (connectingElement is PlotElementExternalConnector ||
                    connectingElement is PlotElementOutdoorUnit ||
                    connectingElement is PlotElementTPiece)
                {
                    return portRemote.ParentElement.CanConnect(portRemote, portLocal);
                }
                var subconnector = connectingElement as PlotElementExternalSubConnector;
                if (subconnector != null && subconnector.RemotePortOnRemoteSubConnectorElement != null)
                {
                    return CanConnect(portLocal, subconnector.RemotePortOnRemoteSubConnectorElement);
                }

                PointerMessage.SetMessage(Properties.Resources.Warning_BranchBoxCannotBeConnectedToUnit, Properties.Resources.Title_CannotConnectPipe);
                return false;
            }
            else
            {
                return CanConnectToDescendantElement(connectingElement, portLocal);
            }
        }

        /// <summary>
        /// A box needs data and at least one connected indoor port; a bare box logs an error entry.
        /// </summary>
        public override bool IsValidBranch()
        {
            if (BranchBoxProperties == null)
                return false;

            if (!PortsToIndoorUnits.Any(p => p.RemoteElement != null))
            {
                Tracer.AddMessage(Properties.Resources.Error_BranchBoxWithoutIndoorUnit, TracingCategories.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The visited check stops the box from being counted twice when one load is gathered along
        /// several paths. For each connected port, LongestBranch is cleared so the descendant fills
        /// it with its own longest run, and that run plus the port's pipe is kept if longer than
        /// the best so far. For example, runs of 5+3 and 4+2 keep the first (8 &gt; 6). The winning
        /// pipes are then written back as the load's longest branch.
        /// </summary>
        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            if (totalLoad.PlotElements.Contains(this)) return;

            totalLoad.PlotElements.Add(this);

            var longestBranch = new List<IPipe>();
            totalLoad.LongestBranch.Clear();

            foreach (var descendantPort in _portsToIndoorUnits.Where(p => p.HasConnection))
            {
                totalLoad.LongestBranch.Clear();
                descendantPort.RemoteElement?.GetBranchLoad(totalLoad);

                if (descendantPort.Connection != null)
                {
                    totalLoad.AddPipe(descendantPort.Connection);

                    if (totalLoad.LongestBranchPipeLength + descendantPort.Connection.Length > longestBranch.Sum(pipe => pipe.Length))
                    {
                        longestBranch = totalLoad.LongestBranch.ToList();
                        longestBranch.Add(descendantPort.Connection);
                    }
                }
            }

            totalLoad.LongestBranch.Clear();
            foreach (var item in longestBranch)
            {
                totalLoad.AddToLongestBranch(item);
            }
        }

        /// <summary>
        /// Places every port in PortPanel coordinates and sizes the panel, then redraws the
        /// attached pipes.
        /// </summary>
        protected override void AlignPorts()
        {
            if (PortPanel == null) return;

            if (!(Template.FindName("tplStackPanelSegments", this) is StackPanel panel)) return;

            bool changesMade = false;
            double width;

            // Collapsed, the upward port is centred and the downward ports are spaced evenly
            // across CollapsedWidth, centred in the segment panel. For example, a panel of 100,
            // width 60 and 2 ports give start 20, spacing 20 and x positions 40 and 60. A zero
            // panel width or collapsed width means layout has not happened yet, so nothing moves.
            if (IsCollapsed)
            {
                var panelwidth = panel.ActualWidth;
                if (Math.Abs(panelwidth) < 0.1) return;

                PortToAncestors.InnerPosition = new Point(0.5 * panelwidth, 10);
                if (Math.Abs(CollapsedWidth) < 0.1) return;

                int ind1 = 0;
                int count = PortsToIndoorUnits.Count;
                double start = 0.5 * (panelwidth - CollapsedWidth);
                double distance = CollapsedWidth / (count + 1);
                for (int i = 0; i < PortsToIndoorUnits.Count; i++)
                {
                    var p = PortsToIndoorUnits[i];
                    p.InnerPosition = new Point(Math.Round(start + (i + 1) * distance), 11);
                    if (p.HasConnection)
                    {
                        // Connected ports get offsets 0, 4, 8 and so on in their order, so their
                        // pipes do not run on top of each other.
                        p.AdditionalDistance = 4 * ind1;
                        ind1++;
                    }
                }
                changesMade = true;
                width = CollapsedWidth;
            } else
            {
                // Expanded, the upward port sits at a fixed point and each downward port sits
                // under the middle of its segment, at the bottom edge of PortPanel; the panel
                // width is 20 per segment.
                PortToAncestors.InnerPosition = new Point(10, 0);
                foreach (DictionaryEntry connector in _portSegments)
                {
                    var segment = (Control)connector.Value;
                    ((ConnectionPort)connector.Key).InnerPosition = new Point(segment.TranslatePoint(new Point(segment.ActualWidth / 2, 0), PortPanel).X, PortPanel.ActualHeight);
                }

                width = 20 * _portSegments.Count;
            }

            PortPanel.Measure(new Size(width, 20));
            PortPanel.Arrange(new Rect(new Size(width, 20)));

            // The first argument is true only after the collapsed layout.
            UpdateConnections(changesMade, false);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The upward port joins PortPanel before the segments are drawn, because DrawSegments
            // needs the template's panel, which exists only from here on.
            if (PortPanel != null)
            {
                PortPanel.Children.Add(PortToAncestors);
                DrawSegments();
            }

            // The label block is stored first, since DrawLabel ignores calls until it is set.
            if ((_tbLabel = Template.FindName("tplTextBlockLabel", this) as TextBlock) != null)
            {
                DrawLabel();
            }
        }

        protected override void OnLoad()
        {
            base.OnLoad();

            // Runs alignment again once loaded, when the controls have real sizes.
            AlignPorts();
        }
        protected override void OnToolTip()
        {
            // The figures come from the full branch load below the box, and the port count is the
            // number of drawn segments.
            var branchLoad = GetBranchLoad();
            KPToolTip tip = new()
            {
                Headline = Properties.Resources.Translation_BranchBox,
                Body = $"{Properties.Resources.Translation_Model}:\t\t{BranchBoxProperties.DeviceName} \n" +
                            $"{Properties.Resources.Translation_Ports}:\t{_portSegments.Count} \n\n" +
                            $"{Properties.Resources.Translation_AggregateCapacity}: \n" +
                            $"{Properties.Resources.Translation_CapacityCode}:\tP {branchLoad.TotalCapacityCode} \n" +
                            $"{Properties.Resources.Translation_Capacity}:\t{branchLoad.TotalCoolingCapacity.ToString("0.0")} {Properties.Resources.Unit_KW} \n" +
                            $"{Properties.Resources.Translation_HeatingCapacity}:\t{branchLoad.TotalHeatingCapacity.ToString("0.0")} {Properties.Resources.Unit_KW}\n" +
                            $"{Properties.Resources.Translation_Address}:\t{Address.Address}"
            };
            this.ToolTip = tip;
        }
    }
}
