/*
 * Models a multi-port plot element whose segment ports lead down to indoor units and T-pieces, and
 * which validates and draws those connections. Setting BCProperties runs DrawSegments, which adds
 * or removes segment controls and their descendant ports to match NumPorts, and AlignPorts then
 * positions the ports. Connection events and remote-change callbacks all lead into
 * OnBranchChanged, which recomputes the reducer and joint adapters (blocking a partner port for
 * high-capacity units), pipe diameters and RC group numbers, and then notifies the ancestor
 * element. CanConnectToDescendantElement and IsValidBranch enforce unit-count, T-piece-count and
 * capacity limits, reporting failures through PointerMessage or Tracer. _portSegments,
 * _portsToIndoorUnits and the segment panel children are grown and trimmed together, so a given
 * index refers to the same segment in each.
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
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace Misaro.Plot
{
    /// <summary>
    /// Represents a BC device.
    /// </summary>
    public abstract class PlotElementBC : PlotElement, IMultiBranch, IMNetDevice
    {
        /// <summary>
        /// Upper bound on indoor units counted on one descendant port in
        /// CanConnectToDescendantElement, so a fourth unit is refused.
        /// </summary>
        private const uint NUM_MAX_ALLOWED_INDOOR_UNITS_ON_PORT = 3;
        /// <summary>
        /// Used twice: HasFreePortsToBlock needs this many non-busy ports, and
        /// CanConnectToDescendantElement refuses a branch whose T-piece count exceeds it.
        /// </summary>
        private const uint NUM_MAX_ALLOWED_TPIECE_ON_PORT = 2;
        /// <summary>
        /// Capacity codes at or below this make the segment show its reducer; for example, code 50
        /// shows it and code 56 does not.
        /// </summary>
        private const uint MAX_REDUCER_REQUIRING_CAPACITY = 50;
        /// <summary>
        /// Capacity codes at or above this show the joint adapter and need a second port blocked.
        /// Codes strictly between the reducer limit and this value show neither adapter.
        /// </summary>
        private const uint MIN_JOINT_REQUIRING_CAPACITY = 81;
        /// <summary>
        /// The BCProperties holds <see cref="BCData"/> which is a storage for device information.
        /// </summary>
        private BCData _bcProperties;

        /// <summary>
        /// Maps each port that carries a joint-requiring unit to the port blocked for it.
        /// UnblockAllPorts clears it at the start of every UpdatePortAdapters run, so it is rebuilt
        /// from scratch each time.
        /// </summary>
        private readonly Dictionary<ConnectionPort, ConnectionPort> _portPairings = new Dictionary<ConnectionPort, ConnectionPort>();
        /// <summary>
        /// Key is the descendant ConnectionPort and value is its segment Control, kept in the same
        /// order as _portsToIndoorUnits. It is null until InitElementComponents runs.
        /// </summary>
        private List<DictionaryEntry> _portSegments;
        /// <summary>
        /// Descendant ports in segment order. Index i matches child i of the segment StackPanel and
        /// entry i of _portSegments.
        /// </summary>
        protected List<ConnectionPort> _portsToIndoorUnits;
        private TextBlock _tbLabel;
        protected string _labelText;
        /// <summary>
        /// Set when a joint-requiring unit found no port to block. IsValidBranch checks it first
        /// and fails the branch.
        /// </summary>
        private bool _hasBlockedPortConflict;

        /// <summary>
        /// Gets or sets the <see cref="BCProperties"/>.
        /// Property changes automatically require updating the display/drawing.
        /// </summary>
        public BCData BCProperties
        {
            get => _bcProperties;
            set
            {
                // A null value keeps the previous data and segments, but the change notification
                // below is still raised.
                if (value != null)
                {
                    _bcProperties = value;
                    // DrawSegments compares the new NumPorts with the current segment count and
                    // adds or removes segments accordingly.
                    DrawSegments();
                }
                RaiseUnitPropertiesChanged(this);
            }
        }

        public override bool IsLogicalElement => true;
        public override ElementSharedData Data => _bcProperties;
        public override OutdoorUnitSeries Series => OutdoorUnitSeries.R2;

        public ConnectionPort PortToAncestors { get; private set; }

        public List<ConnectionPort> PortsToIndoorUnits => _portsToIndoorUnits;

        public double SegmentWidth => 20;
        public double SegmentHeight => 14;
        /// <summary>
        /// A positive MaxOutdoorCapacity takes precedence; zero falls back to
        /// MaxTotalIndoorUnitCapacity. For example, 0 and 200 give 200, while 180 and 200 give 180.
        /// </summary>
        private uint MaxTotalIndoorUnitCapacity => BCProperties.MaxOutdoorCapacity > 0 ? BCProperties.MaxOutdoorCapacity : BCProperties.MaxTotalIndoorUnitCapacity;
        private uint MaxTotalIndoorUnitCapacityOnPort => BCProperties.MaxTotalIndoorUnitCapacityOnPort;
        private uint MaxSingleIndoorUnitCapacityOnPort => BCProperties.MaxSingleIndoorUnitCapacityOnPort;

        public override bool CanHaveInstallationHeight => true;
        /// <summary>
        /// A NaN ManualInstallationHeight means no manual value is present, so the device default
        /// is used.
        /// </summary>
        public override double InstallationHeight => !double.IsNaN(ManualInstallationHeight) ? ManualInstallationHeight : BCProperties.DefaultInstallationHeight;

        public string LabelText => _labelText;
        public string CollapsedLabelText => LabelText;
        /// <summary>
        /// Zero when no BCProperties are set.
        /// </summary>
        public double MNetPoints => BCProperties?.MNetPoints ?? 0;
        public BusType Bus => BusType.InnerBus;

        /// <summary>
        /// Initializes a new instance of the class <see cref="PlotElementBC" />.
        /// </summary>
        protected PlotElementBC(CoolingCycle cycle, BCData data)
        {
            // Assigning through the property rather than the field also triggers DrawSegments and
            // the change notification.
            BCProperties = data;
            // The address is built from the cycle's control system UId with the BC address type.
            Address = new UnitAddress(cycle.ControlSystem.UId, LesSeries.VRF, AddressType.Bc);
        }

        /// <summary>
        /// Initializes a new instance of the class <see cref="PlotElementBC" />.
        /// </summary>
        protected PlotElementBC(uint uid, BCData data, CoolingCycle cycle) : base(uid, cycle, true)
        {
            BCProperties = data;
            Address = new UnitAddress(cycle.ControlSystem.UId, LesSeries.VRF, AddressType.Bc);
        }

        protected override void InitElementProperties()
        {
            HasManualEntry = true;
            HasEditableProperties = true;
            IsRotatable = true;
        }

        public override void InitElementComponents()
        {
            base.InitElementComponents();

            AddTemplate("PlotShapeMulti");

            // The ancestor port is registered first and faces the top. Its id comes from the
            // shared _currentPortId counter, which is incremented before use so each port gets a
            // new id.
            PortToAncestors = new ConnectionPort(++_currentPortId, this, ConnectionType.ToAncestors)
            {
                Direction = Direction.Top,
            };
            RegisterPort(PortToAncestors);

            // Both lists start empty here, and DrawSegments treats an empty port list as the case
            // in which every segment must be created.
            _portSegments = new List<DictionaryEntry>();
            _portsToIndoorUnits = new List<ConnectionPort>();
        }

        /// <summary>
        /// Draws the label of this element.
        /// </summary>
        private void DrawLabel()
        {
            if (_tbLabel != null)
            {
                // Empty label text falls back to the resource abbreviation, and that value stays
                // in _labelText for later calls.
                if (string.IsNullOrEmpty(_labelText))
                {
                    _labelText = Properties.Resources.Abbreviation_BCController;
                }

                _tbLabel.Background = Brushes.Transparent;
                _tbLabel.FontSize = 8;
                _tbLabel.Margin = new Thickness(1, 5, 0, 0);
                _tbLabel.Text = _labelText;
            }
        }

        private void DrawLabelForPrint()
        {
            if (_tbLabel != null)
            {
                _tbLabel.Background = Brushes.White;
                _tbLabel.FontSize = 5;
                _tbLabel.Margin = new Thickness(1, 6.5, 0, 0);
                // The print label adds the device name and address. It does not touch _labelText,
                // so a later DrawLabel restores the normal text.
                _tbLabel.Text = $@" {Properties.Resources.Abbreviation_BCController} ({BCProperties.DeviceName}), {Properties.Resources.Abbreviation_Address} {Address.Address} ";
            }
        }

        /// <summary>
        /// Draws the <see cref="Segment"/>s of this element.
        /// </summary>
        private void DrawSegments()
        {
            // segmentCount comes from the existing ports and numPorts from the data. Their
            // difference decides whether segments are created, appended or removed.
            int segmentCount = _portsToIndoorUnits.Count;
            uint numPorts = _bcProperties.NumPorts;

            // Without the applied template the panel is not found and nothing changes.
            // OnApplyTemplate calls DrawSegments again once the template exists.
            if (!(Template.FindName("tplStackPanelSegments", this) is StackPanel pnlSegments))
            {
                return;
            }

            // First draw: one segment per port. This path returns before the layout pass and
            // AlignPorts below.
            if (segmentCount == 0)
            {
                // create segments
                for (int iSegment = 0; iSegment < numPorts; iSegment++)
                {
                    DrawSegment(pnlSegments);
                }
                return;
            }
            else
            {
                // update segments
                if (segmentCount != numPorts)
                {
                    if (numPorts > segmentCount)
                    {
                        // Appends only the missing segments at the end. For example, 4 segments
                        // and NumPorts 6 add two, and the existing ports and their connections
                        // stay in place.
                        for (int iSegment = segmentCount; iSegment < numPorts; iSegment++)
                        {
                            DrawSegment(pnlSegments);
                        }
                    }
                    else
                    {
                        // Removes from the last index downward so each remaining index stays
                        // valid. For example, going from 6 segments to 4 erases index 5 and then
                        // index 4.
                        for (int iSegment = segmentCount - 1; iSegment >= numPorts; iSegment--)
                        {
                            EraseSegmentAt(pnlSegments, iSegment);
                        }
                    }
                }
            }

            // Refresh layout so we can retrieve the correct ActualWidth
            Measure(new Size(350, 50));
            Arrange(new Rect(0, 0, 350, 50));
            UpdateLayout();
            // AlignPorts places each port using TranslatePoint on its segment and the panel's
            // ActualWidth, which is why the layout pass above must run first.
            AlignPorts();
        }

        /// <summary>
        /// Adds one segment control from the application resource template, creates and registers a
        /// matching bottom-facing descendant port, and records the pair. It does nothing if the
        /// panel or the resource is missing.
        /// </summary>
        private void DrawSegment(Panel panel)
        {
            if (panel == null)
            {
                return;
            }

            if (!(Application.Current.Resources["PlotShapeBCSegment"] is ControlTemplate ctpl))
            {
                return;
            }

            var rootElement = panel;

            rootElement.Children.Add(new Control
            {
                Template = ctpl,
            });

            var port = new ConnectionPort(++_currentPortId, this, ConnectionType.ToDescendants)
            {
                PositionCanFloat = false,
                Direction = Direction.Bottom
            };
            RegisterPort(port);

            _portsToIndoorUnits.Add(port);
            PortPanel.Children.Add(port);
            // The last child just added is this segment's control, so the entry links the port to
            // its own segment at the same index it has in _portsToIndoorUnits.
            _portSegments.Add(new DictionaryEntry(port, rootElement.Children[rootElement.Children.Count - 1]));
        }

        /// <summary>
        /// Does nothing when pos is beyond either the port list or the panel children. The panel
        /// child, segment entry and port at pos are removed together, and the port is also
        /// unregistered and taken off PortPanel.
        /// </summary>
        private void EraseSegmentAt(Panel panel, int pos)
        {
            if (panel == null || _portsToIndoorUnits.Count <= pos || panel.Children.Count <= pos)
            {
                return;
            }

            panel.Children.RemoveAt(pos);
            if (_portSegments.Count > pos)
            {
                _portSegments.RemoveAt(pos);
            }
            ConnectionPort port = _portsToIndoorUnits[pos];
            _portsToIndoorUnits.RemoveAt(pos);
            UnregisterPort(port);
            if (PortPanel.Children.Contains(port))
            {
                PortPanel.Children.Remove(port);
            }
        }

        private Canvas GetCanvasJointAdapterFromControl(Control c)
        {
            // FindName returns null when the template has no part with this name; callers check
            // for null before using the result.
            return c.Template.FindName("tplJointPipeAdapter", c) as Canvas;
        }

        private Canvas GetCanvasReducerFromControl(Control c)
        {
            return c.Template.FindName("tplReducer", c) as Canvas;
        }

        /// <summary>
        /// Rebuilds adapter state for every segment. All blocks and pairings are cleared and both
        /// canvases hidden, then each busy port whose indoor unit is connected directly or behind
        /// an external sub-connector shows the reducer for small codes or the joint for large ones;
        /// the joint also blocks a partner port.
        /// </summary>
        private void UpdatePortAdapters()
        {
            _hasBlockedPortConflict = false;
            UnblockAllPorts();
            foreach (DictionaryEntry kvp in _portSegments)
            {
                var port = (ConnectionPort)kvp.Key;
                var segmentControl = (Control)kvp.Value;
                var jointCanvas = GetCanvasJointAdapterFromControl(segmentControl);
                var reducerCanvas = GetCanvasReducerFromControl(segmentControl);
                if (jointCanvas == null || reducerCanvas == null)
                {
                    continue;
                }

                jointCanvas.Visibility = System.Windows.Visibility.Hidden;
                reducerCanvas.Visibility = System.Windows.Visibility.Hidden;

                // Free ports keep both adapters hidden.
                if (port.Busy)
                {
                    var iu = port.RemoteElement as PlotElementIndoorUnit;
                    if (iu == null)
                    {
                        var extBcPort = port.RemoteElement as PlotElementExternalSubConnector;
                        if (extBcPort == null)
                        {
                            continue; // should not happen --> indoor unit expected or external size changer for bc
                        }

                        iu = extBcPort.RemoteElementOnRemoteSubConnectorElement as PlotElementIndoorUnit; // this cast cannot be false since the method "CanConnectToDescendantElement" does not allow elements apart from indoor units or t-pieces inside port to indoor unit ports 
                    }
                    // When a sub-connector's far side is not an indoor unit, iu stays null and the
                    // segment shows no adapter.
                    if (iu != null)
                    {
                        // Example: code 40 shows the reducer, code 100 shows the joint and blocks
                        // another port, and code 63 shows neither.
                        if (iu.UnitProperties.Code <= MAX_REDUCER_REQUIRING_CAPACITY)
                        {
                            reducerCanvas.Visibility = System.Windows.Visibility.Visible;
                        }
                        else if (iu.UnitProperties.Code >= MIN_JOINT_REQUIRING_CAPACITY)
                        {
                            // When no partner port is found, the conflict flag makes IsValidBranch
                            // fail later, but the joint is still shown.
                            if (!BlockFreePort(port))
                            {
                                _hasBlockedPortConflict = true; // This should not happen at this point since a check is made before connecting
                            }

                            jointCanvas.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The counter only increases for non-busy ports, because &amp;&amp; skips the increment
        /// for busy ones. Any stops as soon as the count reaches 2. For example, [busy, free, busy,
        /// free] returns true at the fourth port, and a single free port returns false.
        /// </summary>
        private bool HasFreePortsToBlock()
        {
            uint numFreeports = 0;
            return _portsToIndoorUnits.Any(port => !port.Busy && ++numFreeports == NUM_MAX_ALLOWED_TPIECE_ON_PORT);
        }

        /// <summary>
        /// Picks the partner for portStart: the nearest later non-busy descendant port, otherwise
        /// the nearest earlier one. It marks that port Blocked, records the pairing, and returns
        /// false when neither direction has a candidate. Example with ports 0 to 3 and start 1: if
        /// port 2 is busy and port 3 is free, port 3 is blocked; if port 3 is also busy, port 0 is
        /// blocked.
        /// </summary>
        private bool BlockFreePort(ConnectionPort portStart)
        {
            int indexOfStartPort = _portsToIndoorUnits.IndexOf(portStart);
            for (int i_up = indexOfStartPort; i_up < _portsToIndoorUnits.Count; i_up++)
            {
                ConnectionPort portToBlock = _portsToIndoorUnits[i_up];
                if (i_up > indexOfStartPort && portToBlock.PortType == ConnectionType.ToDescendants && !portToBlock.Busy)
                {
                    portToBlock.Blocked = true;
                    _portPairings[portStart] = portToBlock;
                    return true;
                }
            }
            for (int i_down = indexOfStartPort; i_down >= 0; i_down--)
            {
                ConnectionPort portToBlock = _portsToIndoorUnits[i_down];
                if (i_down < indexOfStartPort && portToBlock.PortType == ConnectionType.ToDescendants && !portToBlock.Busy)
                {
                    portToBlock.Blocked = true;
                    _portPairings[portStart] = portToBlock;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears every pairing and the Blocked flag on every ToDescendants port in Ports, not only
        /// on those in _portsToIndoorUnits.
        /// </summary>
        private void UnblockAllPorts()
        {
            _portPairings.Clear();
            foreach (ConnectionPort portToBlock in Ports.Where(portToBlock => portToBlock.PortType == ConnectionType.ToDescendants))
            {
                portToBlock.Blocked = false;
            }
        }

        protected override void PortDisconnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortDisconnected(sender, e);

            // Only descendant-side changes recompute the branch; an ancestor port change just runs
            // the base handling.
            if (e.Port.PortType == ConnectionType.ToDescendants)
            {
                OnBranchChanged(e.Port);
            }
        }

        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);

            if (e.Port.PortType == ConnectionType.ToDescendants)
            {
                OnBranchChanged(e.Port);
            }
        }

        /// <summary>
        /// This method gets called by the remote element whenever its properties have changed.
        /// Example: If an indoor unit is connected to a BC, the IU can tell the BC that its properties have changed via this method.
        /// This gives the BC the chance to react to the changes in the IU if necessary.
        /// </summary>
        /// <param name="pElmChanged"> The element that has been changed. (Often the one that sends the callback.) </param>
        public override void OnRemoteElementChanged(PlotElement pElmChanged)
        {
            base.OnRemoteElementChanged(pElmChanged);
            // The local port for the changed element may be null or may not be a segment port.
            // Most helpers in OnBranchChanged ignore such a port, but UpdatePortAdapters and the
            // ancestor notification always run.
            var localport = FindLocalPortForElement(pElmChanged);
            OnBranchChanged(localport);
        }

        /// <summary>
        /// Order: adapters first so that blocked ports are current, then pipe diameters and RC
        /// groups for this port, and finally the ancestor is told so that it can react to this
        /// element's change.
        /// </summary>
        private void OnBranchChanged(ConnectionPort port)
        {
            UpdatePortAdapters();
            UpdateDataPanelOnDescendantPort(port);
            UpdateRcGroupsOfDescendantIndoorUnits(port);

            PortToAncestors.RemoteElement?.OnRemoteElementChanged(this);
        }
        //--------------------------- RemoteControl Group ----------------------------

        private void UpdateRcGroupsOfDescendantIndoorUnits(ConnectionPort port)
        {
            // Merges differing RC group numbers on one port's branch into the lowest; for example,
            // groups 3, 5 and 3 all become 3. It returns early when there are fewer than two
            // indoor units or fewer than two distinct groups among units with an RC.
            // PlanManager.CreateNewAction is called before these checks.
            var remoteElement = port?.RemoteElement;
            if (remoteElement != null && _portsToIndoorUnits.Contains(port))
            {
                PlanManager.CreateNewAction();

                var connectedIndoorUnits = remoteElement.GetBranchLoad().PlotElements.OfType<PlotElementIndoorUnit>().ToList();
                if (connectedIndoorUnits.Count < 2)
                {
                    return;
                }

                var rcGroupNumbers = connectedIndoorUnits.Where(iu => iu.RC != null).Select(iu => iu.RC.Group);
                if (rcGroupNumbers.Distinct().Count() < 2)
                {
                    return;
                }

                // rcGroupNumbers is a lazy query, but Min is evaluated here, before any
                // assignment, so it sees the original groups.
                uint lowestRcGroupNumber = rcGroupNumbers.Min();
                // The ids are exposed through RcGroupBulkUpdateUnitIds while groups are assigned,
                // so that CheckIfRcGroupUpdateOfDescendantIndoorUnitAllowed accepts these units
                // during the bulk change. The list is cleared afterwards.
                _rcGroupBulkUpdateUnitIds = new List<uint>();
                _rcGroupBulkUpdateUnitIds.AddRange(connectedIndoorUnits.Select(iu => iu.ElementUid));
                foreach (var iu in connectedIndoorUnits)
                {
                    var rc = iu.RC;
                    if (rc != null)
                    {
                        rc.Group = lowestRcGroupNumber;
                    }
                }

                _rcGroupBulkUpdateUnitIds.Clear();
            }
        }

        private void UpdateRcGroupsOfDescendantIndoorUnits()
        {
            // Runs the per-port merge for every descendant port; the null-conditional skips the
            // call before InitElementComponents has created the list.
            _portsToIndoorUnits?.ForEach(UpdateRcGroupsOfDescendantIndoorUnits);
        }

        //Store for BulkUpdateGroup
        private List<uint> _rcGroupBulkUpdateUnitIds;
        /// <summary>
        /// Yields an empty sequence before any bulk update and again after each one, because the
        /// list is cleared when it ends.
        /// </summary>
        public IEnumerable<uint> RcGroupBulkUpdateUnitIds => _rcGroupBulkUpdateUnitIds ?? Enumerable.Empty<uint>();

        /// <summary>
        /// Sets every indoor unit with an RC on the port's branch to groupNumber and records their
        /// ids for the duration, as the automatic merge does. It does nothing for a port that is
        /// null, empty or not one of this element's descendant ports, and it returns early when the
        /// branch has fewer than two indoor units.
        /// </summary>
        public void ForceUpdateRcGroupOfDescendantIndoorUnits(ConnectionPort port, uint groupNumber)
        {
            var remoteElement = port?.RemoteElement;
            if (remoteElement != null && _portsToIndoorUnits.Contains(port))
            {
                PlanManager.CreateNewAction();

                var allDescendantIndoorUnits = remoteElement.GetBranchLoad().PlotElements.OfType<PlotElementIndoorUnit>().ToList();
                if (allDescendantIndoorUnits.Count < 2)
                {
                    return;
                }

                if (allDescendantIndoorUnits.Count == 1)
                {
                    var rc = allDescendantIndoorUnits[0].RC;
                    if (rc != null)
                    {
                        rc.Group = groupNumber;
                        return;
                    }
                }

                //remember elements for ensuring a valid update (see "CheckIfRcGroupUpdateOfDescendantIndoorUnitAllowed") in view model
                _rcGroupBulkUpdateUnitIds = new List<uint>();
                _rcGroupBulkUpdateUnitIds.AddRange(allDescendantIndoorUnits.Select(iu => iu.ElementUid));

                foreach (var rc in allDescendantIndoorUnits.Where(iu => iu.RC != null).Select(iu => iu.RC))
                {
                    rc.Group = groupNumber;
                }

                _rcGroupBulkUpdateUnitIds.Clear();
            }
        }             

        public void ForceUpdateRcGroupOfDescendantIndoorUnits(PlotElementIndoorUnit indoorUnit, uint groupNumber)
        {
            // A unit that is not found under this element resolves to a null port, and the
            // overload then does nothing.
            ForceUpdateRcGroupOfDescendantIndoorUnits(FindPortByChildUnit(indoorUnit), groupNumber);
        }

        /// <summary>
        /// Matches a port whose remote element is the unit itself, or whose remote T-piece has the
        /// unit in its branch load. Units behind an external sub-connector are not matched, and the
        /// result is null.
        /// </summary>
        private ConnectionPort FindPortByChildUnit(PlotElement possibleChild)
        {
            if (possibleChild == null)
            {
                return null;
            }
            foreach (var port in PortsToIndoorUnits)
            {
                if (port.RemoteElement == possibleChild)
                {
                    return port;
                }
                var tpiece = port.RemoteElement as PlotElementTPiece;
                if (tpiece != null)
                {
                    var branchLoad = tpiece.GetBranchLoad();
                    if (branchLoad != null && branchLoad.PlotElements.OfType<PlotElementIndoorUnit>().ToList().Contains(possibleChild))
                    {
                        return port;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Units in the current bulk update are accepted outright. Otherwise only units on a
        /// T-piece port are constrained: every unit on that branch, including this one, must have
        /// group 0 or the requested number. For example, groups 0 and 4 with a request for 4 pass,
        /// but a request for 5 fails. Units directly on a port, or not found at all, pass.
        /// </summary>
        public bool CheckIfRcGroupUpdateOfDescendantIndoorUnitAllowed(PlotElementIndoorUnit indoorUnit, uint rcGroupNumber)
        {
            if (indoorUnit == null)
            {
                return false;
            }

            //is the indoor unit part of a group operation that got started by a BC?
            if (RcGroupBulkUpdateUnitIds.Contains(indoorUnit.ElementUid))
            {
                return true;
            }

            var tPiecePort = PortsToIndoorUnits.Where(p => p.RemoteElement is PlotElementTPiece);
            foreach (var port in tPiecePort)
            {
                var branchLoad = port.RemoteElement?.GetBranchLoad();
                if (branchLoad != null)
                {
                    var indoorUnitsOnPort = branchLoad.PlotElements.OfType<PlotElementIndoorUnit>().ToList();
                    if (indoorUnitsOnPort.Contains(indoorUnit))
                    {
                        //check if all other indoor units (besides the ones with group set to 0 and the current one) have the same group number
                        return indoorUnitsOnPort.All(iu => (iu.RC.Group == 0 || iu.RC.Group == rcGroupNumber));
                    }
                }
            }
            return true;
        }

        //--------------------------------------------------------------

        public uint GetNumJoinAdapters()
        {
            // Counts segments whose joint canvas is Visible, so the result reflects the last
            // UpdatePortAdapters run.
            uint counter = 0;
            foreach (DictionaryEntry kvpSegment in _portSegments)
            {
                var segmentControl = (Control)kvpSegment.Value;
                var jointCanvas = GetCanvasJointAdapterFromControl(segmentControl);
                if (jointCanvas != null && jointCanvas.Visibility == System.Windows.Visibility.Visible)
                {
                    counter++;
                }
            }
            return counter;
        }

        public uint GetNumReducers()
        {
            // Counts visible reducer canvases, so like the joint count it depends on the last
            // UpdatePortAdapters run.
            uint counter = 0;
            foreach (DictionaryEntry kvpSegment in _portSegments)
            {
                var segmentControl = (Control)kvpSegment.Value;
                var reducerCanvas = GetCanvasReducerFromControl(segmentControl);
                if (reducerCanvas != null && reducerCanvas.Visibility == System.Windows.Visibility.Visible)
                {
                    counter++;
                }
            }
            return counter;
        }

        public ConnectionPort GetPairedBlockedPort(ConnectionPort port)
        {
            // Returns null when no pairing was recorded for this port, for example when it carries
            // no joint-requiring unit.
            if (!_portPairings.ContainsKey(port))
            {
                return null;
            }
            return _portPairings[port];
        }

        public override void Rotate(double angle)
        {
            base.Rotate(angle);

            var rectText = Template.FindName("tplTextBlockLabel", this) as TextBlock;
            if (rectText != null)
            {
                // The label turns 180 degrees only when the element sits at exactly 180; every
                // other angle resets it to 0 around the text's centre, and the LayoutTransform
                // makes the surrounding layout account for the turn.
                var myRotateTransform = new RotateTransform(RotationAngle == 180 ? 180 : 0, rectText.ActualWidth / 2, rectText.ActualHeight / 2);
                rectText.LayoutTransform = myRotateTransform;
            }
        }

        /// <summary>
        /// Validates a proposed element on localPort, looking through an external sub-connector to
        /// the element behind it. An empty sub-connector is accepted. Only indoor units that pass
        /// CanGenerallyConnectTo and T-pieces get further checks. After that the port's existing
        /// load and the new element's load are counted against the per-port limits, and for an
        /// empty port the total limit is checked too. Each refusal except the root checks sets its
        /// own message.
        /// </summary>
        protected bool CanConnectToDescendantElement(PlotElement pElmToCheck, ConnectionPort localPort)
        {
            //Check generally element to be connected
            var extBcPort = pElmToCheck as PlotElementExternalSubConnector;
            // remoteElement is the element whose type and load are checked: the element itself, or
            // the one on the sub-connector's remote side.
            var remoteElement = extBcPort == null ? pElmToCheck : extBcPort.RemoteElementOnRemoteSubConnectorElement;

            if (extBcPort != null && remoteElement == null)
            {
                return true; //empty BC port
            }

            var iu = remoteElement as PlotElementIndoorUnit;
            if (iu != null)
            {
                if (!iu.CanGenerallyConnectTo(this))
                {
                    //Error message set in "CanGenerallyConnectTo"
                    return false;
                }
            }
            else if (!(remoteElement is PlotElementTPiece))
            {
                //Not an indoor unit nor a valid t-piece
                PointerMessage.SetMessage(Properties.Resources.Warning_OnlyTpiecesOrIndoorUnitAllowedAfterBc, Properties.Resources.Title_CannotConnectPipe);
                return false;
            }

            //Check for port size
            uint indoorUnitCounter = 0;
            uint accumulatedCapacity = 0;
            uint tpieceCounter = 0;
            // An empty port with a direct indoor unit is checked for compatibility, single-unit
            // capacity, enough free ports for a joint, and the total across all ports, and returns
            // here. A T-piece on an empty port falls through with all counters at zero.
            if (localPort.RemoteElement == null) //Check over total capacity
            {
                //Iu is supposed to be connected to this BC without any previous connections, yet
                if (iu != null)
                {
                    if (!IsCompatibleIndoorUnit(iu))
                    {
                        PointerMessage.SetMessage(string.Format(Properties.Resources.Warning_IndoorUnitIsNotCompatibleWithThisBc, iu.ShortName), Properties.Resources.Title_CannotConnectPipe);
                        return false;
                    }

                    uint indoorUnitCapacity = remoteElement.GetBranchLoad().TotalCapacityCode;
                    // The single-unit limit is checked before the joint rule; for example, a unit
                    // with code 100 also needs HasFreePortsToBlock to be true.
                    if (indoorUnitCapacity > MaxSingleIndoorUnitCapacityOnPort)
                    {
                        PointerMessage.SetMessage(Properties.Resources.Error_TooHighIndoorUnitCapacityOnBCPort, Properties.Resources.Title_CannotConnectPipe);
                        return false;
                    }
                    else if (indoorUnitCapacity >= MIN_JOINT_REQUIRING_CAPACITY && !HasFreePortsToBlock())
                    {
                        PointerMessage.SetMessage(Properties.Resources.Warning_JointRequiredAndFreePortsToBlock, Properties.Resources.Title_CannotConnectPipe);
                        return false;
                    }

                    // Sums the branch loads on every connected descendant port and adds the new
                    // unit before the total check. For example, 150 already connected plus 80
                    // against a limit of 200 fails.
                    uint totalConnectedCapacity = (uint)_portsToIndoorUnits.Where(p => p.HasConnection).Sum(p => (int)p.RemoteElement.GetBranchLoad().TotalCapacityCode);

                    return CheckTotalIndoorUnitCapacity(totalConnectedCapacity + indoorUnitCapacity);
                }
            }
            else
            {
                // For an occupied port the counters start from what is already there: the existing
                // descendant (behind a sub-connector if present) and, for a T-piece, all of its
                // connected descendants.
                var existingDescendant = localPort.RemoteElement is PlotElementExternalSubConnector extBcPort1 ? extBcPort1.RemoteElementOnRemoteSubConnectorElement : localPort.RemoteElement;
                var pieceOfDescendants = existingDescendant is PlotElementTPiece ? existingDescendant.GetConnectedDescendants() : new List<PlotElement>();
                pieceOfDescendants.Add(existingDescendant);
                foreach (var piece in pieceOfDescendants)
                {
                    if (piece is PlotElementIndoorUnit)
                    {
                        indoorUnitCounter++;
                        accumulatedCapacity += piece.GetBranchLoad().TotalCapacityCode;
                    }
                    else if (piece is PlotElementTPiece)
                    {
                        tpieceCounter++;
                    }
                }
            }

            //Check if a single indoor unit is supposed to be connected directly to this BC --> Check "indoorUnitCounter" as well
            if (iu != null)
            {
                // An indoor unit may join an occupied port only while at most two units are
                // already there and the summed codes stay within the per-port cap. For example,
                // two units of 40 plus a new 50 against a cap of 140 give 130, which is allowed,
                // while a third existing unit refuses it regardless of capacity.
                bool isConnectionPossible = (indoorUnitCounter < NUM_MAX_ALLOWED_INDOOR_UNITS_ON_PORT) && !((accumulatedCapacity + iu.GetBranchLoad().TotalCapacityCode) > MaxTotalIndoorUnitCapacityOnPort);
                if (!isConnectionPossible)
                {
                    PointerMessage.SetMessage(string.Format(Properties.Resources.Warning_CannotConnectToBcBecauseMaximumNumberOfIndoorUnitsOrCapacityExceeds, NUM_MAX_ALLOWED_INDOOR_UNITS_ON_PORT, MaxTotalIndoorUnitCapacityOnPort), Properties.Resources.Title_CannotConnectPipe);
                }
                return isConnectionPossible;
            }

            // Only a T-piece reaches this point: indoor units returned above, and every other type
            // was refused earlier.
            var tpiece = (PlotElementTPiece)remoteElement;

            var descendants = tpiece.GetConnectedElements();

            if (extBcPort == null)
            {
                //Check without a size changer only: More than one road to root implies to be INVALID
                if (tpiece.HasRoot())
                {
                    return false;
                }
            }
            else
            {
                //Check if pipe to the root element exists,
                //if the tpiece contains a size changer enter counter is not allowed
                if (extBcPort.IsStartElement)
                {
                    ConnectionPort portTpieceToRoot = tpiece.GetPortToRoot();
                    if (portTpieceToRoot != null && portTpieceToRoot.RemoteElement != null)
                    {
                        if (portTpieceToRoot.RemoteElement != extBcPort.RemoteSubConnector)
                        {
                            //false and not "CanConnectTo" == true because Blowout Section not handled
                            return false;
                        }
                        //Pipe exists and is connected to size changer
                        //Need to avoid setting size changer values
                    }
                }
            }

            // The counts continue from the occupied port's totals. Each indoor unit adds one unit
            // and its UnitProperties.Code, each T-piece is counted against the T-piece limit,
            // sub-connectors are skipped, and any other type is refused.
            foreach (var element in descendants)
            {
                if (element is PlotElementIndoorUnit plotElementIndoorUnit)
                {
                    if (((++indoorUnitCounter) > NUM_MAX_ALLOWED_INDOOR_UNITS_ON_PORT) || ((accumulatedCapacity += plotElementIndoorUnit.UnitProperties.Code) > MaxTotalIndoorUnitCapacityOnPort))
                    {
                        PointerMessage.SetMessage(string.Format(Properties.Resources.Warning_CannotConnectToBcBecauseMaximumNumberOfIndoorUnitsOrCapacityExceeds, NUM_MAX_ALLOWED_INDOOR_UNITS_ON_PORT, MaxTotalIndoorUnitCapacityOnPort), Properties.Resources.Title_CannotConnectPipe);
                        return false;
                    }
                }
                else if (element is PlotElementTPiece)
                {
                    if (++tpieceCounter > NUM_MAX_ALLOWED_TPIECE_ON_PORT)
                    {
                        PointerMessage.SetMessage(string.Format(Properties.Resources.Warning_CannotConnectToBcBecauseMaximumNumberOfTpiecesOnPortExceeds, NUM_MAX_ALLOWED_TPIECE_ON_PORT), Properties.Resources.Title_CannotConnectPipe);
                        return false;
                    }
                }
                else if (!(element is PlotElementExternalSubConnector))
                {
                    PointerMessage.SetMessage(Properties.Resources.Warning_OnlyTpiecesOrIndoorUnitAllowedAfterBc, Properties.Resources.Title_CannotConnectPipe);
                    return false;
                }
            }

            return true;
        }

        protected virtual bool IsCompatibleIndoorUnit(PlotElementIndoorUnit peIu)
        {
            // The base rule accepts only refrigerant pipe systems; derived classes can override
            // it.
            return peIu.UnitProperties.PipeSystemType == PipeSystemType.Refrigerant;
        }

        public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
        {
            // Only this element's own descendant ports accept branch elements, so the ancestor
            // port always refuses.
            return _portsToIndoorUnits.Contains(localBranchPort) && CanConnectToDescendantElement(pElmToCheck, localBranchPort);
        }

        public override IEnumerable<PlotChild> GetChildren()
        {
            // Yields one child with its pipe connection per occupied descendant port; the ancestor
            // is not included.
            foreach (var port in _portsToIndoorUnits)
            {
                PlotElement remoteElement = port.RemoteElement;
                if (remoteElement != null)
                {
                    yield return new PlotChild(remoteElement, port.Connection);
                }
            }
        }

        private Int32 GetNumConnectedIndoorUnits()
        {
            // Counts indoor units among the descendants collected from every descendant port.
            return GetConnectedDescendantsOnIndoorUnitPorts().OfType<PlotElementIndoorUnit>().Count();
        }

        public List<PlotElement> GetConnectedDescendantsOnIndoorUnitPorts()
        {
            var result = new List<PlotElement>();
            foreach (var port in _portsToIndoorUnits)
            {
                result.AddRange(GetConnectedDescendantsOnIndoorUnitPort(port));
            }
            return result;
        }

        /// <summary>
        /// For a direct unit or T-piece, returns the element and its descendants. For a
        /// sub-connector, returns only the descendants of its remote sub-connector, not the
        /// connector itself. Any other element type yields an empty list.
        /// </summary>
        public List<PlotElement> GetConnectedDescendantsOnIndoorUnitPort(ConnectionPort port)
        {
            var result = new List<PlotElement>();
            if (port.HasConnection)
            {
                if (port.RemoteElement is PlotElementIndoorUnit || port.RemoteElement is PlotElementTPiece)
                {
                    result.Add(port.RemoteElement);
                    result.AddRange(port.RemoteElement.GetConnectedDescendants());
                }
                else if (port.RemoteElement is PlotElementExternalSubConnector remoteSubConnector)
                {
                    var myRemoteSubConnector = remoteSubConnector.RemoteSubConnector;
                    if (myRemoteSubConnector != null)
                    {
                        result.AddRange(myRemoteSubConnector.GetConnectedDescendants());
                    }
                }
            }
            return result;
        }

        public override PlotElement GetParentElement(List<PlotElement> initiatorElements)
        {
            // initiatorElements is not used; the parent is whatever sits on the ancestor port, or
            // null.
            return PortToAncestors?.RemoteElement;
        }

        public virtual IEnumerable<ConnectionPort> GetPortsToDescendants()
        {
            return PortsToIndoorUnits;
        }

        public ConnectionPort GetPortToParent() => PortToAncestors;

        /// <summary>
        /// Fails first on a recorded blocked-port conflict. Then a direct unit is held to the
        /// single-unit cap and a T-piece branch to the per-port cap, and both add to the total that
        /// is checked against MaxTotalIndoorUnitCapacity. Other connected elements count as
        /// connected but add no capacity.
        /// </summary>
        public override bool IsValidBranch()
        {
            if (_hasBlockedPortConflict)
            {
                Tracer.AddMessage(Properties.Resources.Error_TooFewPortsForHighCapacityJoints, TracingCategories.Error);
                return false;
            }

            uint countConnectedDescendants = 0;
            uint totalCapacityJUs = 0;
            foreach (var port in _portsToIndoorUnits)
            {
                if (port.HasConnection)
                {
                    if (port.RemoteElement is PlotElementIndoorUnit)
                    {
                        uint puCapacity = port.RemoteElement.GetBranchLoad().TotalCapacityCode;
                        if (puCapacity > MaxSingleIndoorUnitCapacityOnPort)
                        {
                            Tracer.AddMessage($"{Properties.Resources.Error_TooHighIndoorUnitCapacityOnBCPort}\n({ShortName}, P{puCapacity}, max. P{MaxSingleIndoorUnitCapacityOnPort})", TracingCategories.Error);
                            return false;
                        }

                        totalCapacityJUs += puCapacity;
                    }
                    else if (port.RemoteElement is PlotElementTPiece)
                    {
                        uint puCapacity = port.RemoteElement.GetBranchLoad().TotalCapacityCode;
                        if (puCapacity > MaxTotalIndoorUnitCapacityOnPort)
                        {
                            Tracer.AddMessage($"{Properties.Resources.Error_TooHighIndoorUnitBranchCapacityOnBCPortBranch}\n({ShortName}, P{puCapacity}, max. P{MaxTotalIndoorUnitCapacityOnPort})", TracingCategories.Error);
                            return false;
                        }

                        totalCapacityJUs += puCapacity;
                    }

                    countConnectedDescendants++;
                }
            }

            // Having no connections only produces a warning; the total of 0 then passes the
            // capacity check.
            if (countConnectedDescendants == 0)
            {
                Tracer.AddMessage(Properties.Resources.Warning_BCWithoutIndoorUnits, TracingCategories.Warning);
            }

            return CheckTotalIndoorUnitCapacity(totalCapacityJUs);
        }

        /// <summary>
        /// The limit is inclusive, so a total equal to the maximum passes. For example, 210 against
        /// 200 fails and is reported to both the tracer and the pointer message.
        /// </summary>
        private bool CheckTotalIndoorUnitCapacity(uint totalCapacity)
        {
            if (totalCapacity > MaxTotalIndoorUnitCapacity)
            {
                var strErrorMessage = $"{Properties.Resources.Error_TooHighIndoorUnitCapacityOnBC}\n({ShortName}, P{totalCapacity}, max. P{MaxTotalIndoorUnitCapacity})";
                Tracer.AddMessage(strErrorMessage, TracingCategories.Error);
                PointerMessage.SetMessage(strErrorMessage, Properties.Resources.Title_CannotConnectPipe);
                return false;
            }

            return true;
        }

        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            //protect against infinite recursion
            if (totalLoad.PlotElements.Contains(this))
            {
                //this BC unit was already added ==> do nothing further
                return;
            }
            // Added before visiting descendants, so the check above stops a second visit to this
            // element.
            totalLoad.PlotElements.Add(this);

            List<IPipe> longestBranch = new List<IPipe>();
            totalLoad.LongestBranch.Clear();
            // For each connected descendant port, LongestBranch is cleared, the remote element
            // refills it, and the port's own pipe is added; the longest path seen so far is kept
            // as a snapshot. For example, a remote length of 10 plus a 5 m pipe beats 12 plus 2,
            // so the first port's path is kept.
            foreach (var port in Ports)
            {
                if (port.HasConnection && port.PortType == ConnectionType.ToDescendants)
                {
                    totalLoad.LongestBranch.Clear();
                    port.RemoteElement?.GetBranchLoad(totalLoad);
                    if (port.Connection != null)
                    {
                        totalLoad.AddPipe(port.Connection);

                        if (totalLoad.LongestBranchPipeLength + port.Connection.Length > longestBranch.Sum(pipe => pipe.Length))
                        {
                            longestBranch = totalLoad.LongestBranch.ToList();
                            longestBranch.Add(port.Connection);
                        }
                    }
                }
            }

            // The per-port clearing destroyed the accumulated longest branch, so it is rebuilt
            // here from the kept snapshot.
            totalLoad.LongestBranch.Clear();
            foreach (var pipe in longestBranch)
            {
                totalLoad.AddToLongestBranch(pipe);
            }
        }

        public override void UpdateDescendantsDataPanels()
        {
            foreach (ConnectionPort port in _portsToIndoorUnits)
            {
                UpdateDataPanelOnDescendantPort(port);
            }
        }

        /// <summary>
        /// Sets the port's pipe diameters. A unit, whether direct or behind a sub-connector, uses
        /// DiameterHelper.CalculateDiameters. A T-piece uses capacity tables followed by
        /// ApplyRestrictions, and takes its capacity from port.RemoteElement, which is the
        /// sub-connector when one is present.
        /// </summary>
        protected virtual void UpdateDataPanelOnDescendantPort(ConnectionPort port)
        {
            if (port != null && port.HasConnection && _portsToIndoorUnits.Contains(port))
            {
                var element = port.RemoteElement is PlotElementExternalSubConnector connector ? connector.RemoteElementOnRemoteSubConnectorElement : port.RemoteElement; //when size changer is involved connectption ports are never idu or t-pieces

                if (element is PlotElementIndoorUnit)
                {
                    port.Connection.SetPipeValues(DiameterHelper.CalculateDiameters(element, port));
                }
                else if (element is PlotElementTPiece)
                {
                    var capacity = port.RemoteElement.GetBranchLoad().TotalCapacityCode;
                    port.Connection.SetPipeValues(DiameterHelper.ApplyRestrictions(new DiameterSet(PipeData.GetDiameterLiquid_BC_TPiece(capacity), PipeData.GetDiameterGas_BC_TPiece(capacity), -1), Cycle, port.Connection));
                }
            }
        }

        /// <summary>
        /// Sets opacity on segments and alters the visibility of ports and copies.
        /// </summary>
        protected override void UpdatePrintStyle()
        {
            base.UpdatePrintStyle();
            if (_portSegments != null)
            {
                // special styling for segments and special ports
                foreach (DictionaryEntry kvpSegment in _portSegments)
                {
                    var segmentControl = kvpSegment.Value as Control;
                    var tplDefault = segmentControl?.Template.FindName("tplDefault", segmentControl) as Canvas;
                    var tplPrint = segmentControl?.Template.FindName("tplPrint", segmentControl) as Canvas;
                    if (tplDefault != null && tplPrint != null)
                    {
                        // Each segment switches between its default and print canvases; segments
                        // whose template lacks either canvas are left unchanged.
                        if (_printStyleEnabled)
                        {
                            tplDefault.Visibility = System.Windows.Visibility.Hidden;
                            tplPrint.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            tplDefault.Visibility = System.Windows.Visibility.Visible;
                            tplPrint.Visibility = System.Windows.Visibility.Hidden;
                        }
                    }
                }
            }

            if (Template != null)
            {
                var rectangleDefault = Template.FindName("tplRectangleTopBorder", this) as Rectangle;
                if (rectangleDefault != null)
                {
                    rectangleDefault.Visibility = _printStyleEnabled ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                }

                var lineDefault = Template.FindName("tplShapeTopLineDefault", this) as Shape;
                if (lineDefault != null)
                {
                    lineDefault.Visibility = _printStyleEnabled ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                }

                var linePrint = Template.FindName("tplShapeTopLinePrint", this) as Shape;
                if (linePrint != null)
                {
                    linePrint.Visibility = _printStyleEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                }

                // The label text follows the same print switch as the shapes above.
                if (_printStyleEnabled)
                {
                    DrawLabelForPrint();
                }
                else
                {
                    DrawLabel();
                }
            }
        }

        /// <summary>
        /// Aligns the port to have the correct values in connections.
        /// </summary>
        protected override void AlignPorts()
        {
            // Collapsed mode spreads the ports across CollapsedWidth; expanded mode centres each
            // port under its segment. Both then size PortPanel to the used width and refresh the
            // connections.
            if (PortPanel == null)
            {
                return;
            }

            if (!(Template.FindName("tplStackPanelSegments", this) is StackPanel pnlSegments))
            {
                return;
            }

            bool hasCollapsed = false;

            double panelWidth;
            if (IsCollapsed)
            {
                double totalPanelWidth = pnlSegments.ActualWidth;

                // A zero width means layout has not run yet, so the ports are left where they are.
                if (totalPanelWidth == 0)
                {
                    return;
                }

                PortToAncestors.InnerPosition = new Point(0.5 * totalPanelWidth, 10);

                if (CollapsedWidth == 0)
                {
                    return;
                }
                int pos = 0;
                int count = PortsToIndoorUnits.Count;
                // Ports are spaced evenly across CollapsedWidth, centred in the panel. For
                // example, a width of 100, CollapsedWidth of 60 and 3 ports give shift 20, step 15
                // and x positions 35, 50 and 65.
                double shift = 0.5 * (totalPanelWidth - CollapsedWidth);
                double step = CollapsedWidth / (count + 1);
                for (int current = 0; current < PortsToIndoorUnits.Count; current++)
                {
                    var port = PortsToIndoorUnits[current];
                    port.InnerPosition = new Point(Math.Round(shift + (current + 1) * step), 11);
                    if (port.HasConnection)
                    {
                        // Connected ports get increasing AdditionalDistance values 0, 4, 8 and so
                        // on, in port order.
                        port.AdditionalDistance = 4 * pos;
                        pos++;
                    }
                }

                hasCollapsed = true;
                panelWidth = CollapsedWidth;
                // The bounds passed for extra ports cover the left margin beside the collapsed
                // area.
                AlignAdditionalBcPorts(new Rect(new Point(0, 0), new Size(0.5 * (ActualWidth - panelWidth), 20)));
            }
            else
            {
                // Each port is placed at its segment's horizontal centre, converted to PortPanel
                // coordinates, at PortPanel's bottom edge; pos stays 0 here.
                int pos = 0;
                PortToAncestors.InnerPosition = new Point(0.5 * SegmentWidth, 0);
                foreach (DictionaryEntry item in _portSegments)
                {
                    Control segment = (Control)item.Value;
                    ((ConnectionPort)item.Key).InnerPosition = new Point(segment.TranslatePoint(new Point(segment.ActualWidth / 2, 0), PortPanel).X, PortPanel.ActualHeight);
                }
                // For example, 8 segments give a panel width of 160.
                panelWidth = SegmentWidth * _portSegments.Count;
                AlignAdditionalBcPorts(new Rect(new Point(pos, 0), new Size(panelWidth, 20)));
            }
            PortPanel.Measure(new Size(panelWidth, 20));

            PortPanel.Arrange(new Rect(new Size(panelWidth, 20)));

            UpdateConnections(hasCollapsed, false);
        }

        /// <summary>
        /// Alignes the ports that are above or below the segments. Does NOT include the port pointing to transitions.
        /// </summary>
        protected virtual void AlignAdditionalBcPorts(Rect bounds)
        {
        }

        public override Rect GetBoundsForConnectorDrawing()
        {
            if (Parent is UIElement element)
            {
                // The bounds use the collapsed width and a height of 20, scaled by ItemScale and
                // transformed into the parent's coordinates.
                Rect result = new Rect(0, 0, CollapsedWidth * ItemScale, 20 * ItemScale);
                result.Transform((TransformToAncestor(element) as MatrixTransform).Value);
                return result;
            }

            return base.GetBoundsForConnectorDrawing();
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (PortPanel != null)
            {
                // The ancestor port is added to PortPanel before DrawSegments adds the descendant
                // ports.
                PortPanel.Children.Add(PortToAncestors);
                DrawSegments();
            }

            // The assignment stores the label so DrawLabel and DrawLabelForPrint can update it
            // later.
            if ((_tbLabel = Template.FindName("tplTextBlockLabel", this) as TextBlock) != null)
            {
                DrawLabel();
            }
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            AlignPorts();
        }

        protected override void OnToolTip()
        {
            var toolTip = new KPToolTip();
            // The tooltip is rebuilt on each call from the current branch load, and the port count
            // comes from the segment list.
            var load = GetBranchLoad();

            toolTip.Headline = Properties.Resources.Translation_BCController;
            toolTip.Body = $"{Properties.Resources.Translation_Model}:\t\t{BCProperties.DeviceName} " +
                           $"\n{Properties.Resources.Translation_Ports}:\t{_portSegments.Count} " +
                           $"\n\n{Properties.Resources.Translation_AggregateCapacity}: " +
                           $"\n{Properties.Resources.Translation_CapacityCode}:\tP {load.TotalCapacityCode} " +
                           $"\n{Properties.Resources.Translation_Capacity}:\t{load.TotalCoolingCapacity:0.0} {Properties.Resources.Unit_KW} " +
                           $"\n{Properties.Resources.Translation_HeatingCapacity}:\t{load.TotalHeatingCapacity:0.0} {Properties.Resources.Unit_KW} " +
                           $"\n\n{Properties.Resources.Translation_Address}:\t\t{Address.Address}";

            ToolTip = toolTip;
        }

        ~PlotElementBC()
        {
            Address = null;
        }
    }
}
