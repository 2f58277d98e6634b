/*
 * Models a connector element that carries a pipe run of a cooling cycle from one floor of the plan
 * to another. Connectors of the same cycle on different floors that share a PairingId form one
 * vertical chain, and the floor that holds the cycle's outdoor unit is the root floor. Each
 * connector works out its role on demand from its parent element, found through its single port or
 * through its paired connectors on neighbouring floors. That role drives load collection, diameter
 * sizing, child listing, validation and the info texts shown on the element. Most lookups rescan
 * PlanManager.Instance.Floors on every call, so results follow plan edits without any cache.
 * Static handlers renumber pairing ids, and a context menu assigns the element to a duct.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Misaro.Controls;
using BelmeVan.Utils;

namespace Misaro.Plot
{
    /// <summary>
    /// Has exactly one port, PortOut. Its relations to elements on other floors are never stored as
    /// connections; they are rebuilt from list position in PlanManager.Instance.Floors, the Cycle
    /// and PairingId.
    /// </summary>
    public class PlotElementExternalConnector : PlotElement, IExternalConnector
    {
        /// <summary>
        /// Parent "Duct" entry of the context menu. It is created disabled in
        /// CreateCustomContextMenuEntries, and UpdateContextMenu rebuilds its sub-items each time
        /// the menu opens.
        /// </summary>
        private MenuItem _ductContextMenuItem;
        /// <summary>
        /// Backing field for the upper-side arrow/label state. It is written only through its
        /// property by SetConnectionBehaviorDisplayMembers.
        /// </summary>
        private ConnectionType _upperConnectionBehaviorDisplayMember;
        private ConnectionType _lowerConnectionBehaviorDisplayMember;
        /// <summary>
        /// Text shown on the element, in the form "liquid/gas". It is filled by
        /// UpdateAdditionalInfo and UpdateAdditionalInfoFromDescendantFloor.
        /// </summary>
        private string _incomingInfo;
        private string _outgoingInfo;
        /// <summary>
        /// Holds only the value from the last read of ConnectionBehavior. The getter recomputes it
        /// on every read, so nothing else should rely on it as a cache.
        /// </summary>
        private ConnectionType _connectionBehavior;
        private DuctData _duct;

        /// <summary>
        /// Passes no cycle to the base class. PortOut is only created later, by
        /// InitElementComponents.
        /// </summary>
        public PlotElementExternalConnector(int pairingId)
        {
            PairingId = pairingId;
        }

        public PlotElementExternalConnector(int pairingId, CoolingCycle cycle) : base(cycle, true)
        {
            PairingId = pairingId;
        }

        public PlotElementExternalConnector(int pairingId, uint uid, CoolingCycle cycle) : base(uid, cycle, true)
        {
            PairingId = pairingId;
        }

        /// <summary>
        /// Chains to the uid constructor, then places the element at the given point.
        /// </summary>
        public PlotElementExternalConnector(int pairingId, uint uid, CoolingCycle cycle, Point position) : this(pairingId, uid, cycle)
        {
            X = position.X;
            Y = position.Y;
        }

        /// <summary>
        /// A C# static constructor runs once, before the type is first used. The two subscriptions
        /// are never removed, so every later plan load, and every removal of an external connector,
        /// reruns ResetParingIds for the whole plan.
        /// </summary>
        static PlotElementExternalConnector()
        {
            Floor.PlotElementRemoved += PlotElementRemoved;
            PlanLoader.LoadPlanCompleted += PlanLoader_LoadPlanCompleted;
        }

        /// <summary>
        /// For each cycle, this collects the connectors of every floor. It sets PairingId to 1 only
        /// when no floor holds more than one connector of that cycle. Example: one connector on
        /// each of floors 0, 1 and 2 gives all three id 1. If floor 1 holds two, the list is
        /// cleared and the loop breaks, so the ids of that cycle stay as they were.
        /// </summary>
        private static void ResetParingIds()
        {
            List<PlotElementExternalConnector> external = new List<PlotElementExternalConnector>();

            foreach (CoolingCycle cycle in CoolingCycle.CoolingCycles)
            {
                // Cleared for each cycle, so connectors gathered for the previous cycle are not
                // renumbered a second time.
                external.Clear();

                foreach (Floor f in PlanManager.Instance.Floors)
                {
                    List<PlotElementExternalConnector> connectors = f.GetPlotElements(cycle).OfType<PlotElementExternalConnector>().ToList();

                    // A floor with several connectors of one cycle means the chains need distinct
                    // ids. Clearing drops the connectors already collected from earlier floors,
                    // and the break skips the remaining floors.
                    if (connectors.Count > 1)
                    {
                        external.Clear();
                        break;
                    }

                    external.AddRange(connectors);
                }

                foreach (PlotElementExternalConnector c in external)
                {
                    c.PairingId = 1;
                }
            }
        }

        /// <summary>
        /// Builds the pair of T-pieces used where a connector sits between paired floors: t1 takes
        /// liquid diameters, t2 takes low-pressure gas diameters. Diameter1 is the side away from
        /// this connector, Diameter2 is this connector's own port and Diameter3 is the third leg.
        /// Non-T-piece connectors get TPieceSet.Empty.
        /// </summary>
        public TPieceSet GetAsTPieces()
        {
            if (IsTPiece)
            {
                TPiece t1 = new TPiece();
                TPiece t2 = new TPiece();

                // On the root floor, the two legs on other floors come from the descendant floors
                // on each side of the root.
                if (IsInRootFloor())
                {
                    // set to opposite side
                    List<Floor> floors = GetNextDescendantFloors();

                    // Two descendant floors exist only for a root floor that has a neighbour in
                    // both list directions. With one, Diameter1 and Diameter3 keep the TPiece
                    // defaults.
                    if (floors.Count == 2)
                    {
                        // The ancestors-facing connector with the same PairingId on the first
                        // descendant floor feeds Diameter1. The one on the second floor feeds
                        // Diameter3.
                        PlotElementExternalConnector pe = floors[0].GetExternalConnectorToAncestors(Cycle, PairingId);

                        if (pe != null && pe.PortOut.HasConnection)
                        {
                            DiameterSet d = DiameterHelper.CalculateDiameters(pe.PortOut);

                            t1.Diameter1 = d.DiameterLiquid;
                            t2.Diameter1 = d.DiameterGasLow;
                        }

                        pe = floors[1].GetExternalConnectorToAncestors(Cycle, PairingId);

                        if (pe != null && pe.PortOut.HasConnection)
                        {
                            DiameterSet d = DiameterHelper.CalculateDiameters(pe.PortOut);

                            t1.Diameter3 = d.DiameterLiquid;
                            t2.Diameter3 = d.DiameterGasLow;
                        }
                    }

                    // set to closer side
                    if (PortOut.HasConnection)
                    {
                        DiameterSet d = DiameterHelper.CalculateDiameters(PortOut);

                        t1.Diameter2 = d.DiameterLiquid;
                        t2.Diameter2 = d.DiameterGasLow;
                    }

                    return new TPieceSet(t1, t2, GetTPieceId());
                }
                // Off the root floor, Diameter1 is sized from the load collected on the floors
                // beyond this connector. The first recorded pipe is used, and -1 marks that no
                // pipe was found.
                CalculationData totalLoad = new CalculationData();
                IPipe biggestPipe = null;
                // Appends each descendant branch before that branch's rising pipe, so the first
                // entry of Pipes comes from the first descendant branch's own load.
                GetBranchLoadOfDescendantFloors(totalLoad);

                biggestPipe = totalLoad.Pipes.FirstOrDefault();
                // set to opposite side of the diameter of the parent external connector
                t1.Diameter1 = biggestPipe==null? -1 : biggestPipe.DiameterLiquid;
                t2.Diameter1 = biggestPipe == null ? -1 : biggestPipe.DiameterGas;

                // set to closer side of the diameter of the parent external connector
                if (PortOut.HasConnection)
                {
                    DiameterSet d = DiameterHelper.CalculateDiameters(PortOut);

                    t1.Diameter2 = d.DiameterLiquid;
                    t2.Diameter2 = d.DiameterGasLow;
                }
                else
                {
                    // Without a connection on its own port, the connector has no usable middle
                    // leg, so no T-piece set is produced.
                    return TPieceSet.Empty;
                }

                // Walks toward the root floor and stops at the first floor that qualifies. A floor
                // qualifies if its only connector of the cycle lies on the root floor, or if its
                // ancestors-facing connector with this PairingId lies on the root floor or has a
                // connected port.
                Floor nextAncestorFloor = GetAncestorFloorByCondition(Cycle, f =>
                {
                    if(f!= null)
                    {
                        List<PlotElementExternalConnector> ExternalConnectors = f.GetExternalConnectors(this.Cycle);
                        if (ExternalConnectors.Count() == 1 && ExternalConnectors[0].IsInRootFloor()) return true;
                        PlotElementExternalConnector phelp = f.GetExternalConnectorToAncestors(this.Cycle, this.PairingId);
                        return phelp != null && (phelp.IsInRootFloor() || phelp.PortOut.HasConnection);
                    }

                    return false;
                });

                if(nextAncestorFloor != null)
                {
                    PlotElementExternalConnector pe;
                    try
                    {
                        // SingleOrDefault throws when more than one connector on that floor shares
                        // the PairingId. The catch treats that case like "none", so Diameter3
                        // keeps its default.
                        pe = nextAncestorFloor.GetExternalConnectors(Cycle).SingleOrDefault(ex => ex.PairingId == PairingId);
                    }
                    catch (Exception)
                    {
                        pe = null;
                    }

                    // Comparing with true makes a null pe count as "no connection".
                    if(pe?.PortOut.HasConnection == true)
                    {
                        DiameterSet d = DiameterHelper.CalculateDiameters(pe.PortOut);

                        t1.Diameter3 = d.DiameterLiquid;
                        t2.Diameter3 = d.DiameterGasLow;
                    }
                }

                return new TPieceSet(t1, t2, GetTPieceId());
            }
            return TPieceSet.Empty;
        }

        /// <summary>
        /// uint.MaxValue means "not yet assigned". The id is drawn once per instance, so repeated
        /// GetAsTPieces calls return sets with the same id.
        /// </summary>
        private uint _tPieceId = uint.MaxValue;

        private uint GetTPieceId()
        {
            if(_tPieceId == uint.MaxValue)
            {
                _tPieceId = ElementUidHelper.GetNextUid();
            }

            return _tPieceId;
        }

        public override bool CanOverlap => true;

        /// <summary>
        /// The only place PortOut is assigned. Methods below dereference PortOut, so they depend on
        /// this having run, apart from IsTPiece, Connection and GetConnectedElements, which check
        /// for null. The port starts as Unspecified, and its id is the base counter after the
        /// pre-increment.
        /// </summary>
        public override void InitElementComponents()
        {
            base.InitElementComponents();
            AddTemplate("PlotShapeExternalConnector");
            PortOut = new ConnectionPort(++_currentPortId, this, ConnectionType.Unspecified);
            RegisterPort(PortOut);
        }

        
        /// <summary>
        /// Adds the duct entry disabled. Whether it becomes usable is decided each time the menu
        /// opens, in UpdateContextMenu.
        /// </summary>
        protected override List<MenuItem> CreateCustomContextMenuEntries()
        {
            var entries = base.CreateCustomContextMenuEntries();

            this._ductContextMenuItem = new MenuItem
            {
                SnapsToDevicePixels = true,
                Header = Misaro.Properties.Resources.Translation_Duct,
                IsEnabled = false
            };

            entries.Add(_ductContextMenuItem);

            return entries;
        }
        /// <summary>
        /// Rebuilds the duct submenu just before display, so it reflects the current DuctData.Ducts
        /// list and the element's current assignment.
        /// </summary>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            this.UpdateContextMenu();
        }

        /// <summary>
        /// Creates one checkable item per known duct, labelled with its UId and carrying the duct
        /// as CommandParameter. Only the duct that PlanManager reports for this element is checked.
        /// Example: ducts with UIds 3 and 7, with this element in duct 7, give items "3" and "7",
        /// with "7" checked.
        /// </summary>
        private void UpdateContextMenu()
        {
            // Clearing first keeps repeated openings from stacking duplicate items. The click
            // handlers belong to the discarded items, so none accumulate.
            this._ductContextMenuItem.Items.Clear();

            if(DuctData.Ducts.Count > 0)
            {
                DuctData selected = PlanManager.Instance.GetDuctForPlotElement(this);
                foreach (DuctData duct in DuctData.Ducts)
                {
                    MenuItem item = new MenuItem
                    {
                        SnapsToDevicePixels = true,
                        Header = $"{duct.UId}"
                    };
                    item.Click += OnMenuItemDuctClick;
                    item.CommandTarget = this;
                    item.CommandParameter = duct;
                    item.IsCheckable = true;
                    item.IsChecked = duct == selected;
                    this._ductContextMenuItem.Items.Add(item);
                }
                this._ductContextMenuItem.IsEnabled = true;
            }
            else
            {
                this._ductContextMenuItem.IsEnabled = false;
            }
        }

        /// <summary>
        /// Pins the single port at (20, 20) inside a 20×20 port panel, then redraws attached
        /// connections. Before the template supplies PortPanel there is nothing to lay out.
        /// </summary>
        protected override void AlignPorts()
        {
            if (PortPanel == null) return;

            PortOut.InnerPosition = new Point(20, 20);
            PortPanel.Measure(new Size(20, 20));
            PortPanel.Arrange(new Rect(new Size(20, 20)));
            UpdateConnections(true, false);
        }

        /// <summary>
        /// After assigning the chosen duct, the menu is rebuilt so the check marks come from
        /// PlanManager again rather than from the item's own toggle. Clicking the already assigned
        /// duct leaves the assignment unchanged.
        /// </summary>
        private void OnMenuItemDuctClick(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;

            this.SetDuct(menuItem.CommandParameter as DuctData);

            this.UpdateContextMenu();
        }

        /// <summary>
        /// Assigning the current duct again does nothing. Otherwise the Removed handler moves from
        /// the old duct to the new one, and the new duct is registered with PlanManager. Passing
        /// null only detaches the old handler and clears Duct; PlanManager is not called.
        /// </summary>
        private void SetDuct(DuctData duct)
        {
            if(Duct == duct) return;
            if (Duct != null)
            {
                Duct.Removed -= OnDuctRemoved;
            }
            if(duct != null)
            {
                PlanManager.Instance.AddPlotElementToDuct(this, duct);
                // Removing before adding keeps at most one handler from this element on the duct,
                // even if it was attached earlier.
                duct.Removed -= OnDuctRemoved;
                duct.Removed += OnDuctRemoved;
            }
            Duct = duct;
        }

        /// <summary>
        /// Returns true only when the reference element is an outdoor unit that is not a
        /// PlotElementTPiece.
        /// </summary>
        public override bool IsRootType(PlotElement pElmRelativeTo)
        {
            if (pElmRelativeTo is PlotElementTPiece) return false;
            return pElmRelativeTo is PlotElementOutdoorUnit;
        }

        /// <summary>
        /// The root floor of a cycle is the floor that holds one of its outdoor units. This test is
        /// repeated by many methods below, and it assumes ParentFloor is set.
        /// </summary>
        public bool IsInRootFloor()
        {
            return ParentFloor.GetPlotElements(Cycle).OfType<PlotElementOutdoorUnit>().Any();
        }

        public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
        {
            return true;
        }

        /// <summary>
        /// Outdoor units, T-pieces, master BCs and standard BCs decide for themselves, with the
        /// port roles swapped. Other external and external-sub connectors are always accepted.
        /// Indoor units, multi T-pieces, slave BCs and branch boxes are accepted only when this
        /// connector is off the root floor and their port is a ToAncestors port. Everything else is
        /// refused.
        /// </summary>
        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            PlotElement pElmRemote = portRemote.ParentElement;

            if (pElmRemote is PlotElementOutdoorUnit)
            {
                return pElmRemote.CanConnect(portRemote, portLocal);
            }

            if (pElmRemote is PlotElementTPiece || pElmRemote is PlotElementMasterBC || pElmRemote is PlotElementStandardBC)
            {
                return pElmRemote.CanConnect(portRemote, portLocal);
            }

            if (pElmRemote is PlotElementExternalConnector)
            {
                return true;
            }

            if (pElmRemote is PlotElementExternalSubConnector)
            {
                return true;
            }

            return (!this.IsInRootFloor() && (pElmRemote is PlotElementIndoorUnit || pElmRemote is PlotElementMultiTPiece || pElmRemote is PlotElementSlaveBC || pElmRemote is PlotElementBranchBox) && (portRemote.PortType == ConnectionType.ToAncestors));
        }

        /// <summary>
        /// Builds the vertical pipe between this connector and one on another floor. Its length is
        /// the absolute difference of the two installation heights from street level. Example: 12.7
        /// and 3.2 give 9.5. Empty diameters yield null, and callers then skip the pipe.
        /// </summary>
        private IPipe GetRisingPipe(PlotElementExternalConnector nextDescendantExternalConnector, DiameterSet diameters)
        {
            if (diameters.IsEmpty == false)
            {
                SimplePlotConnector pipe = new SimplePlotConnector
                {
                    PipeSystemType = diameters.PipeSystemType,
                    Length = Math.Abs(this.InstallationHeightFromStreetLevel - nextDescendantExternalConnector.InstallationHeightFromStreetLevel),
                };

                pipe.SetPipeValues(diameters);

                return pipe;
            }
            return null;
        }

        /// <summary>
        /// Sizes the rising pipe from the pipe already attached to the other connector's port. An
        /// unconnected connector yields null.
        /// </summary>
        private IPipe GetRisingPipe(PlotElementExternalConnector nextDescendantExternalConnector)
        {
            PlotConnector connection = nextDescendantExternalConnector.PortOut.Connection;
            if (connection == null) return null;
            return this.GetRisingPipe(nextDescendantExternalConnector, new DiameterSet(
                connection.DiameterLiquid, connection.DiameterGas, connection.DiameterGasHigh, connection.PipeSystemType));
        }

        /// <summary>
        /// Extends a load with everything reached through the floors beyond this connector. It does
        /// nothing in single-floor plans, or when the connection behaviour check against
        /// ToDescendants fails. For each neighbour connector other than the parent, it appends that
        /// neighbour's whole branch load, then a rising pipe sized from that branch's largest
        /// diameters for the neighbour's pipe system type.
        /// </summary>
        protected void GetBranchLoadOfDescendantFloors(CalculationData totalLoad)
        {
            if(PlanManager.Instance.Floors.Count < 2)
            {
                return;
            }

            if(CSet.In(ConnectionType.ToDescendants, ConnectionBehavior) == false)
            {
                return;
            }

            // The parent is excluded from the neighbours so the walk never climbs back toward the
            // root.
            PlotElement parentElement = GetParentElement(null);

            List<PlotElementExternalConnector> nextExtPlotElements = GetNextDescendantExternalConnectors2(parentElement);

            foreach (PlotElementExternalConnector next in nextExtPlotElements)
            {
                CalculationData nextBranch = next.GetBranchLoad();

                totalLoad.Append(nextBranch);

                IPipe pipe = this.GetRisingPipe(next, nextBranch.GetMaxDiameters(next.PortOut?.Connection?.PipeSystemType));

                if (pipe != null)
                {
                    totalLoad.AddPipe(pipe);

                    this.AddToSectionBetweenOutdoorUnitAndFirstBranchIfBeforeFirstBranch(pipe, totalLoad);
                }

            }
        }

        /// <summary>
        /// Only a non-T-piece connector whose logical parent is an outdoor unit places its pipes in
        /// the section between the outdoor unit and the first branch.
        /// </summary>
        private void AddToSectionBetweenOutdoorUnitAndFirstBranchIfBeforeFirstBranch(IPipe pipe, CalculationData load)
        {
            if(IsTPiece == false && GetLogicalParentElement() is PlotElementOutdoorUnit)
            {
                load.AddToSectionBetweenOutdoorUnitAndFirstBranch(pipe);
            }
        }

        /// <summary>
        /// Collects this connector's own-floor branch, then the descendant floors. The PlotElements
        /// list doubles as a visited set: connectors on different floors reach each other, and
        /// without the early return the recursion would cycle.
        /// </summary>
        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            if(totalLoad.PlotElements.Contains(this))
            {
                return;
            }

            // Clearing resets the longest-branch record that was accumulated before this connector
            // was entered.
            totalLoad.LongestBranch.Clear();
            totalLoad.AddPlotElement(this);

            PlotElement nextPlotElement = PortOut?.RemoteElement;

            // The same-floor element is followed only when its parent is this connector, that is,
            // when it lies downstream. A connector whose port leads back to the feeding side adds
            // nothing here.
            if (nextPlotElement != null && nextPlotElement.GetParentElement(null) == this)
            {
                CalculationData nextBranch = nextPlotElement.GetBranchLoad();
                totalLoad.Append(nextBranch);
                totalLoad.Pipes.Add((IPipe)PortOut.Connection);

                this.AddToSectionBetweenOutdoorUnitAndFirstBranchIfBeforeFirstBranch(PortOut.Connection, totalLoad);

                // The port pipe counts toward the longest branch except when this connector is fed
                // directly by an outdoor unit.
                if (!(GetParentElement(null) is PlotElementOutdoorUnit))
                {
                    totalLoad.AddToLongestBranch((IPipe)PortOut.Connection);
                }
            }

            GetBranchLoadOfDescendantFloors(totalLoad);
        }

        public CalculationData GetBranchLoadOfParentFloorOnly()
        {
            CalculationData totalLoad = new CalculationData();
            GetBranchLoadOfParentFloorOnly(totalLoad);

            return totalLoad;
        }

        /// <summary>
        /// Load limited to the connector's own floor, used for the tooltip's per-floor capacity.
        /// The port's side is followed only when the behaviour includes ToAncestors; descendant
        /// floors are never visited. The visited check stops repeated entry.
        /// </summary>
        public void GetBranchLoadOfParentFloorOnly(CalculationData totalLoad)
        {
            if (totalLoad.PlotElements.Contains(this))
            {
                return;
            }

            totalLoad.PlotElements.Add(this);

            PlotElement nextPlotElement = PortOut.RemoteElement;

            if (nextPlotElement != null)
            {
                if (CSet.In(ConnectionType.ToAncestors, ConnectionBehavior))
                {
                    nextPlotElement.GetBranchLoad(totalLoad);
                    PlotConnector connection = PortOut.Connection;

                    if (connection != null)
                    {
                        totalLoad.AddPipe(PortOut.Connection);

                        if (!(GetNextAncestorElement() is PlotElementOutdoorUnit))
                        {
                            totalLoad.AddToLongestBranch(connection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An Unspecified behaviour or an unconnected port records an error message and fails. A
        /// connector facing ancestors delegates to the element on its port. A pure feeder is valid
        /// when every ancestors-facing connector with the same PairingId on its descendant floors
        /// is valid. Floors without such a connector are skipped, and having no descendant floors
        /// counts as valid.
        /// </summary>
        public override bool IsValidBranch()
        {
            ConnectionType connectionType = ConnectionBehavior;

            if (connectionType == ConnectionType.Unspecified || PortOut.RemoteElement == null)
            {
                Tracer.AddMessage(Misaro.Properties.Resources.Error_ExternalConnectorHasNoConnection, TracingCategories.Error);
                return false;
            }

            if (CSet.In(ConnectionType.ToAncestors, connectionType))
            {
                return PortOut.RemoteElement.IsValidBranch();
            }

            if (CSet.In(ConnectionType.ToDescendants, connectionType))
            {
                List<Floor> nextFloors = GetNextDescendantFloors();

                if (nextFloors.Count > 0)
                {
                    foreach (Floor nextFloor in nextFloors)
                    {
                        PlotElementExternalConnector next = nextFloor.GetExternalConnectorToAncestors(this.Cycle, this.PairingId);

                        if (next == null)
                        {
                            continue;
                        }

                        if (!next.IsValidBranch())
                        {
                            return false;
                        }
                    }

                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists the floors adjacent to this one, on the side away from the root floor. It needs a
        /// connected port and a ToDescendants behaviour, and otherwise returns an empty list.
        /// Example with floors 0 to 4 and root 2: a connector on 2 gives [1, 3], one on 1 gives
        /// [0], one on 3 gives [4], and one on 4 gives none.
        /// </summary>
        public List<Floor> GetNextDescendantFloors()
        {
            List<Floor> floors = new List<Floor>();

            if (PortOut.HasConnection && CSet.In(ConnectionType.ToDescendants, ConnectionBehavior))
            {
                int rootFloorIndex = PlanManager.Instance.Floors.IndexOf(PlanManager.Instance.GetRootFloor(Cycle));
                int index = PlanManager.Instance.Floors.IndexOf(ParentFloor);

                if (rootFloorIndex == -1 || index == -1)
                {
                    return floors;
                }

                // A root-floor connector may feed floors on both list sides, so each neighbour
                // that exists is added.
                if (index == rootFloorIndex)
                {
                    if (index > 0)
                    {
                        floors.Add(PlanManager.Instance.Floors[index - 1]);
                    }
                    if (index < PlanManager.Instance.Floors.Count - 1)
                    {
                        floors.Add(PlanManager.Instance.Floors[index + 1]);
                    }

                    return floors;
                }
                else if (index < rootFloorIndex && index > 0)
                {
                    floors.Add(PlanManager.Instance.Floors[index - 1]);
                    return floors;
                }
                else if (index < PlanManager.Instance.Floors.Count - 1)
                {
                    floors.Add(PlanManager.Instance.Floors[index + 1]);
                    return floors;
                }

            }

            return floors;
        }

        /// <summary>
        /// go to floor closet to root
        /// </summary>
        /// <returns></returns>
        public Floor GetNextAncestorFloor()
        {
            // Requires a connected port and a ToAncestors behaviour. It returns the adjacent floor
            // one index toward the root floor. Example with root 2: a connector on 0 gets floor 1
            // and one on 4 gets floor 3. The root floor itself, and floors missing from the list,
            // give null.
            if (PortOut.HasConnection && CSet.In(ConnectionType.ToAncestors, ConnectionBehavior))
            {
                int rootFloorIndex = PlanManager.Instance.Floors.IndexOf(PlanManager.Instance.GetRootFloor(Cycle));
                int index = PlanManager.Instance.Floors.IndexOf(ParentFloor);

                if (rootFloorIndex == -1 || index == -1 || index == rootFloorIndex)
                {
                    return null;
                }

                if (index < rootFloorIndex && index < PlanManager.Instance.Floors.Count - 1)
                {
                    return PlanManager.Instance.Floors[index + 1];
                }
                else if (index > rootFloorIndex && index > 0)
                {
                    return PlanManager.Instance.Floors[index - 1];
                }

            }

            return null;
        }

        /// <summary>
        /// Recursive walk toward the root. It tests the next ancestor floor, and if that floor
        /// fails, continues from the ancestors-facing connector with this PairingId on that floor.
        /// Each hop moves one floor closer to the root, where GetNextAncestorFloor returns null, so
        /// the recursion is bounded by the floor count. A floor without such a connector also ends
        /// the walk with null.
        /// </summary>
        public Floor GetAncestorFloorByCondition(CoolingCycle cycle, Func<Floor, bool> condition)
        {
            Floor nextFloor = this.GetNextAncestorFloor();

            if(nextFloor != null)
            {
                if(condition(nextFloor))
                {
                    return nextFloor;
                }

                PlotElementExternalConnector next = nextFloor.GetExternalConnectorToAncestors(cycle, PairingId);

                if(next != null)
                {
                    return next.GetAncestorFloorByCondition(cycle, condition);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null, not an empty list, for single-floor plans, for connectors without the
        /// ToDescendants flag, and for floors missing from the list; callers must check for null.
        /// The root floor is scanned in both directions, lower-index floors only downward, and
        /// higher-index floors only upward.
        /// </summary>
        public List<PlotElementExternalConnector> GetNextDescendantExternalConnectors()
        {
            if (PlanManager.Instance.Floors.Count <= 1 || !ConnectionBehavior.HasFlag(ConnectionType.ToDescendants))
            {
                return null;
            }

            int rootFloorIndex = PlanManager.Instance.Floors.IndexOf(PlanManager.Instance.GetRootFloor(Cycle));
            int index = PlanManager.Instance.Floors.IndexOf(ParentFloor);

            if (rootFloorIndex == -1 || index == -1)
            {
                return null;
            }

            List<PlotElementExternalConnector> neighbors = new List<PlotElementExternalConnector>();

            if (index <= rootFloorIndex)
            {
                for (int floorIndex = index - 1; floorIndex >= 0; floorIndex--)
                {
                    // Floors with no connectors of this cycle are skipped. At the first floor that
                    // has any, the scan ends whether or not a matching connector is found:
                    // toAncestors is null in the else branch, so the break condition holds there
                    // too. Each direction therefore yields at most one connector.
                    if (PlanManager.Instance.Floors[floorIndex].GetExternalConnectors(Cycle).Count != 0)
                    {
                        PlotElementExternalConnector toAncestors = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToAncestors(this.Cycle, this.PairingId);

                        if (toAncestors != null)
                        {
                            neighbors.Add(toAncestors);
                            break;
                        }
                        else
                        {
                            PlotElementExternalConnector toDescendants = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToDescendants(this.Cycle, this.PairingId);

                            if (toDescendants == null || toDescendants != toAncestors)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // For the root floor both this block and the one above run, so up to two neighbours
            // are returned.
            if (index >= rootFloorIndex)
            {
                for (int floorIndex = index + 1; floorIndex < PlanManager.Instance.Floors.Count; floorIndex++)
                {
                    if (PlanManager.Instance.Floors[floorIndex].GetExternalConnectors(Cycle).Count != 0)
                    {

                        PlotElementExternalConnector toAncestors = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToAncestors(this.Cycle, this.PairingId);

                        if (toAncestors != null)
                        {
                            neighbors.Add(toAncestors);
                            break;
                        }
                        else
                        {
                            PlotElementExternalConnector toDescendants = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToDescendants(this.Cycle, this.PairingId);

                            if (toDescendants == null || toDescendants != toAncestors)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return neighbors;
        }

        /// <summary>
        /// Searches from this floor toward the root floor, including the root floor itself, for the
        /// descendants-facing connector with this PairingId. It returns null for single-floor
        /// plans, for connectors without the ToAncestors flag, and on the root floor.
        /// </summary>
        public PlotElementExternalConnector GetNextAncestorExternalConnector()
        {
            if (PlanManager.Instance.Floors.Count <= 1 || !ConnectionBehavior.HasFlag(ConnectionType.ToAncestors))
            {
                return null;
            }
            int rootFloorIndex = PlanManager.Instance.Floors.IndexOf(PlanManager.Instance.GetRootFloor(Cycle));
            int index = PlanManager.Instance.Floors.IndexOf(ParentFloor);

            if (rootFloorIndex == -1 || index == -1 || rootFloorIndex == index)
            {
                return null;
            }

            if (index < rootFloorIndex)
            {
                for (int floorIndex = index + 1; floorIndex <= rootFloorIndex; floorIndex++)
                {
                    // As in the descendant search, the first floor holding connectors of the cycle
                    // ends the scan. Either its descendants-facing match is returned, or the loop
                    // breaks.
                    if (PlanManager.Instance.Floors[floorIndex].GetExternalConnectors(Cycle).Count != 0)
                    {

                        PlotElementExternalConnector toDescendants = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToDescendants(this.Cycle, this.PairingId);

                        if (toDescendants != null)
                        {
                            return toDescendants;
                        }
                        else
                        {
                            PlotElementExternalConnector toAncestors = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToAncestors(this.Cycle, this.PairingId);

                            if (toAncestors == null || toAncestors != toDescendants)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            if (index > rootFloorIndex)
            {
                for (int floorIndex = index - 1; floorIndex >= rootFloorIndex; floorIndex--)
                {
                    if (PlanManager.Instance.Floors[floorIndex].GetExternalConnectors(Cycle).Count != 0)
                    {
                        PlotElementExternalConnector toDescendants = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToDescendants(this.Cycle, this.PairingId);

                        if (toDescendants != null)
                        {
                            return toDescendants;
                        }
                        else
                        {
                            PlotElementExternalConnector toAncestors = PlanManager.Instance.Floors[floorIndex].GetExternalConnectorToAncestors(this.Cycle, this.PairingId);

                            if (toAncestors == null || toAncestors != toDescendants)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// On the root floor, the answer is the element on the port. Elsewhere it climbs connector
        /// by connector until it reaches one whose behaviour is exactly ToDescendants, a pure
        /// feeder, and returns that connector's port partner. Each step moves strictly toward the
        /// root, so the loop ends.
        /// </summary>
        public PlotElement GetNextAncestorElement()
        {
            if (IsInRootFloor())
            {
                return PortOut.RemoteElement;
            }

            PlotElementExternalConnector nextExtCon = this;

            while (nextExtCon != null)
            {
                nextExtCon = nextExtCon.GetNextAncestorExternalConnector();

                if (nextExtCon != null && nextExtCon.ConnectionBehavior == ConnectionType.ToDescendants)
                {
                    return nextExtCon.PortOut.RemoteElement;
                }
            }
            return null;
        }

        /// <summary>
        /// Derives the role from the parent: no parent gives Unspecified. A parent reached through
        /// the port on this floor makes this a feeder (ToDescendants). A parent that is the paired
        /// connector on one side of the floor list makes this ToAncestors, with ToDescendants added
        /// when a paired connector also exists on the other side.
        /// </summary>
        private ConnectionType GetConnectionBehavior()
        {
            PlotElement parentElement = GetParentElement(null);

            if (parentElement == null)
            {
                return ConnectionType.Unspecified;
            }

            if (PortOut.RemoteElement == parentElement)
            {
                return ConnectionType.ToDescendants;
            }

            PlotElementExternalConnector upperNeighbor = GetNextHigherExternalConnector();
            PlotElementExternalConnector lowerNeighbor = GetNextLowerExternalConnector();

            if (upperNeighbor == parentElement)
            {
                if (lowerNeighbor != null)
                {
                    return ConnectionType.ToAncestors | ConnectionType.ToDescendants;
                }

                return ConnectionType.ToAncestors;
            }
            if (lowerNeighbor == parentElement)
            {
                if (upperNeighbor != null)
                {
                    return ConnectionType.ToAncestors | ConnectionType.ToDescendants;
                }

                return ConnectionType.ToAncestors;
            }

            return ConnectionType.Unspecified;
        }

        /// <summary> 
        /// Returns the sub-elements and a the connection to them. 
        /// </summary>
        /// <remarks>
        /// This method get all branches of all ancestors in other floors 
        /// too and all elemets of the own floor excepot root-childeren.
        /// </remarks>
        public override IEnumerable<PlotChild> GetChildren()
        {
            // Yields the children used to draw or compute the tree. The parent is resolved first,
            // because both the same-floor element and the neighbour list exclude it. Without a
            // parent, nothing is yielded.
            PlotElement parent = GetParentElement(null);
            if (parent == null) yield break;

            bool remoteElementReturned = false;
            List<PlotElementExternalConnector> descendantExternalConnectors = GetNextDescendantExternalConnectors2(parent);
            // Local T-piece test: a connected port plus paired connectors on both list sides.
            // Unlike the IsTPiece property, it does not require those neighbours to be connected.
            bool isTpiece = PortOut.RemoteElement != null && GetNextHigherExternalConnector() != null && GetNextLowerExternalConnector() != null;
            PlotElement PortOutRemoteElement = PortOut.RemoteElement;

            // The same-floor element is a child unless it is the parent, so a connector fed
            // through its port does not list its feeder.
            if (PortOutRemoteElement != null && PortOutRemoteElement != parent)
            {
                yield return new PlotChild(PortOutRemoteElement, PortOut.Connection);
                remoteElementReturned = true;
            }

            if (descendantExternalConnectors.Any())
            {
                if (isTpiece)
                {
                    // handle differently if in root floor or other floor

                    if (IsInRootFloor())
                    {
                        // On the root floor each neighbour is handled separately. A neighbour that
                        // is itself a T-piece is listed with a riser sized from this port's pipe.
                        // Otherwise the element beyond the neighbour is listed directly, through
                        // one combined connection: a riser sized from the whole descendant load,
                        // plus the neighbour's own floor pipe.
                        foreach (PlotElementExternalConnector nextDescendantExternalConnector in descendantExternalConnectors)
                        {
                            if (nextDescendantExternalConnector.IsTPiece)
                            {
                                // is TPiece
                                PlotConnector connection = PortOut.Connection;

                                if (connection != null)
                                {
                                    yield return new PlotChild(nextDescendantExternalConnector, GetRisingPipe(nextDescendantExternalConnector, connection.Diameters));
                                }
                            }
                            else
                            {
                                if (nextDescendantExternalConnector.PortOut.RemoteElement != null)
                                {
                                    CalculationData totalLoad = new CalculationData();

                                    GetBranchLoadOfDescendantFloors(totalLoad);

                                    IPipe risingPipe = GetRisingPipe(nextDescendantExternalConnector, totalLoad.GetMaxDiameters(nextDescendantExternalConnector.PortOut?.Connection?.PipeSystemType));

                                    if (risingPipe != null)
                                    {
                                        CombinedPlotConnector connector = new CombinedPlotConnector();

                                        connector.AddPipe(risingPipe);
                                        connector.AddPipe(nextDescendantExternalConnector.PortOut.Connection);

                                        yield return new PlotChild(nextDescendantExternalConnector.PortOut.RemoteElement, connector);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Off the root floor only the first neighbour (lower index first) is used.
                        // A T-piece neighbour gets a riser sized on the root side. Otherwise the
                        // element beyond it is listed, with riser and floor pipe combined.
                        PlotElementExternalConnector peNext = descendantExternalConnectors.FirstOrDefault();

                        if (peNext != null)
                        {
                            bool nextIsTPiece = peNext.IsTPiece;

                            if (nextIsTPiece)
                            {
                                DiameterSet diameter = GetDiameters(peNext, onRootSide: true);

                                yield return new PlotChild(peNext, GetRisingPipe(peNext, diameter));
                            }
                            if (remoteElementReturned == false && PortOut.RemoteElement != null && PortOut.RemoteElement != parent)
                            {
                                yield return new PlotChild(PortOut.RemoteElement, PortOut.Connection);
                            }

                            if (!nextIsTPiece)
                            {
                                if (peNext.PortOut.RemoteElement != null)
                                {
                                    CalculationData totalLoad = new CalculationData();

                                    GetBranchLoadOfDescendantFloors(totalLoad);

                                    IPipe risingPipe = GetRisingPipe(peNext, totalLoad.GetMaxDiameters(peNext.PortOut?.Connection?.PipeSystemType));

                                    if (risingPipe != null)
                                    {
                                        CombinedPlotConnector connector = new CombinedPlotConnector();

                                        connector.AddPipe(risingPipe);
                                        connector.AddPipe(peNext.PortOut.Connection);

                                        yield return new PlotChild(peNext.PortOut.RemoteElement, connector);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Plain connector with at least one neighbour. A T-piece neighbour is linked
                    // by riser plus this port's pipe. Otherwise the element beyond the neighbour
                    // is linked by riser, the neighbour's pipe and, when present, this port's
                    // pipe, so the one child connection spans the whole route.
                    PlotElementExternalConnector next = descendantExternalConnectors.FirstOrDefault();

                    if (next == null)
                    {
                        yield break;
                    }

                    if (next.IsTPiece)
                    {
                        if (PortOut.Connection != null)
                        {
                            DiameterSet diameter = GetDiameters(next, true);
                            IPipe risingPipe = GetRisingPipe(next, diameter);

                            if (risingPipe != null)
                            {
                                CombinedPlotConnector connector = new CombinedPlotConnector();

                                connector.AddPipe(risingPipe);
                                connector.AddPipe(PortOut.Connection);

                                yield return new PlotChild(next, connector);
                            }
                        }
                    }
                    else
                    {
                        PlotElement nextPlotElement = next.PortOut.RemoteElement;

                        if (nextPlotElement != null)
                        {
                            IPipe risingPipe = GetRisingPipe(next);

                            if (risingPipe != null)
                            {
                                CombinedPlotConnector connector = new CombinedPlotConnector();

                                connector.AddPipe(risingPipe);
                                connector.AddPipe(next.PortOut.Connection);

                                if (PortOut.Connection != null)
                                {
                                    connector.AddPipe(PortOut.Connection);
                                }

                                yield return new PlotChild(nextPlotElement, connector);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paired connectors in both list directions, lower index first, with the parent left out.
        /// Unlike GetNextDescendantExternalConnectors, it ignores behaviour and the root floor's
        /// position, and returns an empty list instead of null.
        /// </summary>
        private List<PlotElementExternalConnector> GetNextDescendantExternalConnectors2(PlotElement parentElement)
        {
            PlotElementExternalConnector upperNeighbor = GetNextHigherExternalConnector();
            PlotElementExternalConnector lowerNeighbor = GetNextLowerExternalConnector();

            List<PlotElementExternalConnector> neighbors = new List<PlotElementExternalConnector>();

            if (lowerNeighbor != null && lowerNeighbor != parentElement)
            {
                neighbors.Add(lowerNeighbor);
            }
            if (upperNeighbor != null && upperNeighbor != parentElement)
            {
                neighbors.Add(upperNeighbor);
            }

            return neighbors;
        }

        /// <summary>
        /// The initiator list records every element visited on this search, so cycles through
        /// paired connectors end with null. It is passed by ref, and the same list goes down every
        /// recursive call, so elements visited on one path count as dead ends for later checks.
        /// </summary>
        public override PlotElement GetParentElement(List<PlotElement> initiatorElements)
        {
            if (initiatorElements != null && initiatorElements.Contains(this))
            {
                return null;
            }

            AddSelfToElements(ref initiatorElements);

            PlotElement remote = PortOut.RemoteElement;

            // The port partner is preferred. It is the parent if it is an outdoor unit, or a
            // multi-branch element whose descendant ports include the port this connector plugs
            // into, or if it resolves a parent of its own other than this.
            if (remote != null && !initiatorElements.Contains(remote))
            {
                if (remote is PlotElementOutdoorUnit)
                {
                    return remote;
                }

                if (remote is IMultiBranch mb && mb.GetPortsToDescendants().Contains(this.PortOut.RemotePort))
                {
                    return remote;
                }

                PlotElement parent = remote.GetParentElement(initiatorElements);
                if (parent != null && parent != this)
                {
                    return remote;
                }
            }

            // Otherwise the paired connector on the higher-index side is tried first, then the one
            // on the lower-index side. Each is accepted if it can reach a parent other than this
            // connector.
            PlotElementExternalConnector neighbor = GetNextHigherExternalConnector();
            if (neighbor != null)
            {
                PlotElement parent = neighbor.GetParentElement(initiatorElements);
                if (parent != null && parent != this)
                {
                    return neighbor;
                }
            }

            neighbor = GetNextLowerExternalConnector();
            if (neighbor != null)
            {
                PlotElement parent = neighbor.GetParentElement(initiatorElements);
                if (parent != null && parent != this)
                {
                    return neighbor;
                }
            }
            return null;
        }

        /// <summary>
        /// Backing field for PairingId. Connectors match each other across floors by this value
        /// together with Cycle, and ResetParingIds may overwrite it.
        /// </summary>
        private int _pairingId;

        public int PairingId
        {
            get { return _pairingId; }
            set
            {
                _pairingId = value;
                OnPropertyChanged("PairingId");
            }
        }

        /// <summary>
        /// Flood fill over everything reachable. It follows the port partner, the next ancestor
        /// connector and the descendant connectors, and the list doubles as the visited set.
        /// Without a port, only this element is added.
        /// </summary>
        public override void GetConnectedElements(List<PlotElement> elements)
        {
            if (elements.Contains(this))
            {
                return;
            }

            elements.Add(this);

            if (this.PortOut == null)
            {
                return;
            }

            PlotElement outPeer = PortOut.RemoteElement;

            if (outPeer != null)
            {
                outPeer.GetConnectedElements(elements);
            }


            PlotElementExternalConnector next = this.GetNextAncestorExternalConnector();

            if (next != null)
            {
                next.GetConnectedElements(elements);
            }

            List<PlotElementExternalConnector> connextors = GetNextDescendantExternalConnectors();

            if (connextors != null)
            {
                foreach (PlotElementExternalConnector item in connextors)
                {
                    item.GetConnectedElements(elements);
                }
            }
        }

        /// <summary>
        /// Refreshes this element's panels, then passes the change on. The port partner is notified
        /// unless it is the element that just notified this one, which avoids an immediate echo.
        /// The descendants-facing connector on the next floor toward the root is also notified, so
        /// changes travel up the chain.
        /// </summary>
        public override void OnRemoteElementChanged(PlotElement pElmChanged)
        {
            base.OnRemoteElementChanged(pElmChanged);

            UpdateDescendantsDataPanels();

            if (PortOut.HasConnection && pElmChanged != PortOut.RemoteElement)
            {
                PortOut.RemoteElement.OnRemoteElementChanged(this);
            }

            Floor next = GetNextAncestorFloor();

            if (next != null)
            {
                PlotElementExternalConnector element = next.GetExternalConnectorToDescendants(Cycle, this.PairingId);

                if (element != null)
                {
                    element.OnRemoteElementChanged(this);
                }
            }
        }

        /// <summary>
        /// When the port leads to the parent, the incoming text shows this port's own pipe sizes.
        /// Otherwise it reads the first connector of the cycle on the given floor, whatever its
        /// PairingId, and shows its diameters. The text goes to IncomingInfo when that floor has a
        /// higher list index and to OutgoingInfo otherwise. With no connector found, the text is
        /// empty.
        /// </summary>
        private void UpdateAdditionalInfoFromDescendantFloor(Floor nextFloor)
        {
            IPipe connectionProperties = Connection;
            PlotElement remoteElement = PortOut?.RemoteElement;
            PlotElement parent = GetParentElement(null);

            if (remoteElement == parent)
            {
                IncomingInfo = $"{connectionProperties.DiameterLiquid}/{connectionProperties.DiameterGas}";
                return;
            }

            int currentFloorIndex = PlanManager.Instance.Floors.IndexOf(ParentFloor);
            PlotElementExternalConnector first = nextFloor.GetPlotElements(Cycle).OfType<PlotElementExternalConnector>().FirstOrDefault();
            string currentInfo = "";

            if (first != null)
            {
                DiameterSet diameters = first.GetDiameters();
                currentInfo = $"{diameters.DiameterLiquid}/{diameters.DiameterGasLow}";
            }

            if (PlanManager.Instance.Floors.IndexOf(nextFloor) > currentFloorIndex)
            {
                IncomingInfo = currentInfo;
            }
            else
            {
                OutgoingInfo = currentInfo;
            }
        }

        /// <summary>
        /// Refreshes the two info texts from the current behaviour. A pass-through connector takes
        /// its incoming text from the largest diameters of the first descendant connector's branch.
        /// A pure feeder reads each descendant floor. The outgoing side shows "-" when there is no
        /// ancestor floor. Otherwise it shows root-side diameters for pass-through connectors and
        /// port diameters for plain ones.
        /// </summary>
        private void UpdateAdditionalInfo()
        {
            ConnectionType behavior = ConnectionBehavior;

            if (behavior.HasFlag(ConnectionType.ToDescendants))
            {
                if (behavior.HasFlag(ConnectionType.ToAncestors))
                {
                    PlotElementExternalConnector external = GetNextDescendantExternalConnectors()?.FirstOrDefault();

                    if (external != null)
                    {
                        DiameterSet diameters = external.GetBranchLoad().GetMaxDiameters(external.PortOut?.Connection?.PipeSystemType);
                        
                        IncomingInfo = $"{diameters.DiameterLiquid}/{diameters.DiameterGasLow}";
                    }
                }
                else
                {
                    List<Floor> nextDescendantFloors = GetNextDescendantFloors();

                    foreach (Floor nextFloor in nextDescendantFloors)
                    {
                        UpdateAdditionalInfoFromDescendantFloor(nextFloor);
                    }
                }
            }

            if (behavior.HasFlag(ConnectionType.ToAncestors))
            {
                Floor nextFloor = GetNextAncestorFloor();
                
                if (nextFloor == null)
                {
                    OutgoingInfo = $"-";
                    return;
                }

                if (behavior.HasFlag(ConnectionType.ToDescendants))
                {
                    DiameterSet diameters = GetDiameters(this, onRootSide: true);
                    
                    OutgoingInfo = $"{diameters.DiameterLiquid}/{diameters.DiameterGasLow}";
                    return;
                }

                DiameterSet diameters2 = GetDiameters(PortOut);
                
                OutgoingInfo = $"{diameters2.DiameterLiquid}/{diameters2.DiameterGasLow}";
            }

        }

        /// <summary>
        /// After the texts are refreshed, a connected connector facing ancestors writes its
        /// computed diameters onto the pipe on its port. This is how restriction-based sizing
        /// reaches that pipe. A RemoteElement implies a Connection here.
        /// </summary>
        public override void UpdateDescendantsDataPanels()
        {
            UpdateAdditionalInfo();

            if (PortOut.RemoteElement != null)
            {
                ConnectionType behavior = ConnectionBehavior;

                if (CSet.In(ConnectionType.ToAncestors, behavior))
                {
                    PortOut.Connection.SetPipeValues(GetDiameters(PortOut));
                }
            }
        }

        /// <summary>
        /// When pipe diameter filters are active and this connector is not a T-piece, it copies the
        /// sizes of the next ancestor connector, if that connector is a non-T-piece on the root
        /// floor wired to an outdoor unit. Otherwise the sizes are calculated from the given port.
        /// </summary>
        private DiameterSet GetDiameters(ConnectionPort port)
        {
            if(RestrictionManager.PipeDiameterFilters != null && !this.IsTPiece)
            {
                PlotElementExternalConnector nextAncestorExternalConnectorOfSameBranch = this.GetNextAncestorExternalConnector();

                if(nextAncestorExternalConnectorOfSameBranch != null && 
                    nextAncestorExternalConnectorOfSameBranch.PortOut.RemoteElement is PlotElementOutdoorUnit && 
                    nextAncestorExternalConnectorOfSameBranch.IsInRootFloor() &&
                    !nextAncestorExternalConnectorOfSameBranch.IsTPiece)
                {
                    return nextAncestorExternalConnectorOfSameBranch.GetDiameters();
                }
            }

            return DiameterHelper.CalculateDiameters(port);
        }

        /// <summary>
        /// With filters active, a root-floor connector on an outdoor unit takes the unit's
        /// diameters. Otherwise a non-T-piece ancestor connector supplies them when asked for the
        /// root side, or when it sits on the root floor at an outdoor unit. Each step moves to an
        /// ancestor closer to the root, so the recursion ends. All other cases fall back to the
        /// descendants' maxima, or to a direct calculation.
        /// </summary>
        private static DiameterSet GetDiameters(PlotElementExternalConnector node, bool onRootSide = false)
        {
            if (RestrictionManager.PipeDiameterFilters != null)
            {
                if (node.IsInRootFloor() && node.PortOut.RemoteElement is PlotElementOutdoorUnit)
                {
                    PlotElementOutdoorUnit outdoorUnit = (PlotElementOutdoorUnit)node.PortOut.RemoteElement;

                    return outdoorUnit.GetDiameters(); // this also applies the general restrictions
                }

                PlotElementExternalConnector nextAncestorConnector = node.GetNextAncestorExternalConnector();

                if(nextAncestorConnector != null && !nextAncestorConnector.IsTPiece)
                {
                    if(onRootSide ||
                    (nextAncestorConnector.PortOut.RemoteElement is PlotElementOutdoorUnit && nextAncestorConnector.IsInRootFloor()))
                    {
                        DiameterSet diametersToReturn = nextAncestorConnector.GetDiameters();
                        // It could be T-Piece and reduction diameter from restriction of next ancestor connector.
                        if (node.IsTPiece)
                        {
                            // take T-piece diameter from restricted maxGasCode to next ancestor.
                            DiameterSet diameterTPiece = DiameterHelper.ApplyRestrictions(
                                DiameterSet.FromCapacityCode(node.GetBranchLoad(), diametersToReturn.DiameterGasHigh == -1),
                                node.Cycle, null);

                            // A T-piece may need more than its ancestor's sizes. The set derived
                            // from its own branch capacity, after restrictions, replaces the
                            // ancestor's set when it compares greater.
                            if (diameterTPiece > diametersToReturn)
                            {
                                diametersToReturn = diameterTPiece;
                            }
                        }

                        return diametersToReturn;
                    }
                }
            }

            DiameterSet r = GetDiametersOfDescendants(node);

            if(r.IsEmpty)
            {
                return DiameterHelper.CalculateDiameters(node);
            }

            return r;
        }

        /// <summary>
        /// Takes each diameter separately as the maximum over the descendant connectors, starting
        /// from -1. Example: (9.52, 15.88, -1) and (6.35, 19.05, -1) give (9.52, 19.05, -1). A null
        /// neighbour list returns DiameterSet.Empty, and the caller then calculates directly.
        /// </summary>
        private static DiameterSet GetDiametersOfDescendants(PlotElementExternalConnector node)
        {
            // using only descendants diametes to no duct artifacts get into the calculation
            List<PlotElementExternalConnector> descExternalConnectors = node.GetNextDescendantExternalConnectors();

            if (descExternalConnectors != null)
            {
                DiameterSet diameters = new DiameterSet
                {
                    DiameterLiquid = -1,
                    DiameterGasLow = -1,
                    DiameterGasHigh = -1
                };

                foreach (PlotElementExternalConnector connector in descExternalConnectors)
                {
                    DiameterSet d = DiameterHelper.CalculateDiameters(connector);
                    diameters.DiameterLiquid = Math.Max(diameters.DiameterLiquid, d.DiameterLiquid);
                    diameters.DiameterGasLow = Math.Max(diameters.DiameterGasLow, d.DiameterGasLow);
                    diameters.DiameterGasHigh = Math.Max(diameters.DiameterGasHigh, d.DiameterGasHigh);
                }

                return diameters;
            }
            return DiameterSet.Empty;
        }

        private DiameterSet GetDiameters()
        {
            return GetDiameters(this, onRootSide: false);
        }

        /// <summary>
        /// Each read recomputes the role, and through SetConnectionBehaviorDisplayMembers raises
        /// two property-change notifications. Many methods read it repeatedly, so it is neither
        /// cheap nor free of side effects.
        /// </summary>
        public ConnectionType ConnectionBehavior
        {
            get
            {
                this._connectionBehavior = this.GetConnectionBehavior();

                this.SetConnectionBehaviorDisplayMembers(this._connectionBehavior);

                return this._connectionBehavior;
            }
        }

        /// <summary>
        /// Null until InitElementComponents has created PortOut.
        /// </summary>
        public IPipe Connection
        {
            get { return PortOut?.Connection; }
        }

        /// <summary>
        /// Chooses which side of the symbol (upper or lower) shows which role. Unspecified, or a
        /// floor whose distance to the root floor cannot be determined, clears both sides. On the
        /// root floor, a T-piece shows descendants on both sides, a top floor shows them below, and
        /// any other floor shows them above.
        /// </summary>
        private void SetConnectionBehaviorDisplayMembers(ConnectionType connectionBehavior)
        {
            if(connectionBehavior == ConnectionType.Unspecified)
            {
                this.UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                this.LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                return;
            }

            PlanManager pm = PlanManager.Instance;

            if (pm.GetDistanceToRootFloor(ParentFloor, Cycle, out int distance) == false)
            {
                this.UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                this.LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                return;
            }

            if (distance == 0) // root floor
            {
                if(this.IsTPiece)
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                }
                else if(this.ParentFloor.IsTopFloor)
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                }
                else
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                }
                return;
            }

            if (connectionBehavior == (ConnectionType.ToAncestors | ConnectionType.ToDescendants))
            {
                // set directions according to root floor level
                if (distance != 0) distance = distance / Math.Abs(distance); // normalize to int in range from -1 to 1

                if (distance == -1)
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.ToAncestors;
                    return;
                }
                if (distance == 1)
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.ToAncestors;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                    return;
                }
            }

            // counted stays true only if no floor with a smaller list index holds a connector of
            // this cycle. It then picks the upper side for single-role connectors, and the lower
            // side otherwise.
            bool counted = true;

            int parentFloorIndex = pm.Floors.IndexOf(ParentFloor);

            if(parentFloorIndex > 0)
            {
                for (int i = parentFloorIndex - 1; i >= 0; i--)
                {
                    if (pm.Floors[i].GetExternalConnectors(Cycle).Any())
                    {
                        // higher to root level
                        counted = false;
                        break;
                    }
                }
            }

            if (connectionBehavior == ConnectionType.ToAncestors)
            {
                if(counted)
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.ToAncestors;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                }
                else
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.ToAncestors;
                }
                return;
            }

            if (connectionBehavior == ConnectionType.ToDescendants)
            {
                if (counted)
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                    
                }
                else
                {
                    this.UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
                    this.LowerConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
                }
                return;
            }


            this.UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
            this.LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
        }

        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public ConnectionType UpperConnectionBehaviorDisplayMember
        {
            get { return _upperConnectionBehaviorDisplayMember; }
            set
            {
                _upperConnectionBehaviorDisplayMember = value;
                OnPropertyChanged("UpperConnectionBehaviorDisplayMember");
            }
        }

        public ConnectionType LowerConnectionBehaviorDisplayMember
        {
            get { return _lowerConnectionBehaviorDisplayMember; }
            set
            {
                _lowerConnectionBehaviorDisplayMember = value;
                OnPropertyChanged("LowerConnectionBehaviorDisplayMember");
            }
        }

        /// <summary>
        /// A T-piece needs a connected port, a floor that is neither the first nor the last in the
        /// list, and a connected connector with the same PairingId somewhere on each side. Example
        /// with floors 0 to 3: a connector on 1 with connected partners on 0 and 3 is a T-piece,
        /// and with a partner only on 0 it is not. It is recomputed on every read.
        /// </summary>
        public bool IsTPiece
        {
            get
            {
                if(this.PortOut == null)
                {
                    return false;
                }

                List<Floor> floors = PlanManager.Instance.Floors;
                int index = floors.IndexOf(this.ParentFloor);

                if (this.PortOut.HasConnection == false || index == -1 || index == 0 || index == floors.Count - 1)
                {
                    return false;
                }

                bool upperCountConnector = false;
                bool lowerCountConnector = false;
                for (int i = 0; i < index; i++)
                {
                    if (floors[i].GetPlotElements(Cycle).OfType<PlotElementExternalConnector>().Any(ec => ec.PairingId == this.PairingId && ec.PortOut.HasConnection))
                    {
                        upperCountConnector = true;
                        break;
                    }
                }
                for (int i = index + 1; i < floors.Count; i++)
                {
                    if (floors[i].GetPlotElements(Cycle).OfType<PlotElementExternalConnector>().Any(ec => ec.PairingId == this.PairingId && ec.PortOut.HasConnection))
                    {
                        lowerCountConnector = true;
                        break;
                    }
                }

                return upperCountConnector & lowerCountConnector;
            }
        }

        /// <summary>
        /// Set only by the info update methods; the setter always raises a change notification.
        /// </summary>
        public string IncomingInfo
        {
            get { return _incomingInfo; }
            set
            {
                _incomingInfo = value;
                OnPropertyChanged("IncomingInfo");
            }
        }

        public string OutgoingInfo
        {
            get { return _outgoingInfo; }
            set
            {
                _outgoingInfo = value;
                OnPropertyChanged("OutgoingInfo");
            }
        }

        public ConnectionPort PortOut { get; private set; }

        /// <summary>
        /// The setter only stores the value and notifies. Subscribing to the duct's Removed event
        /// and registering with PlanManager happen in SetDuct.
        /// </summary>
        public DuctData Duct
        {
            get => this._duct;
            set
            {
                this._duct = value;
                this.OnPropertyChanged(nameof(Duct));
            }
        }

        /// <summary>
        /// A manual height that is not NaN wins, so assigning NaN returns to the computed value.
        /// Without a floor the result is NaN. It is floor height minus 0.3 when there is no
        /// lower-index partner or there is a higher-index one, and 0 only when the sole partner
        /// lies at a lower index. Example: floor height 3.0 gives 2.7.
        /// </summary>
        public override double InstallationHeight
        {
            get
            {
                if (!double.IsNaN(ManualInstallationHeight))
                {
                    return ManualInstallationHeight;
                }

                Floor floor = ParentFloor;

                if (floor == null)
                {
                    return Double.NaN;
                }

                if (this.GetNextLowerExternalConnector() == null || this.GetNextHigherExternalConnector() != null)
                {
                    return floor.FloorHeight - 0.3;
                }
                return 0;
            }

            set
            {
                ManualInstallationHeight = value;
            }
        }

        /// <summary>
        /// Nearest floor with a smaller list index that has a connector of this cycle and
        /// PairingId. It scans down the list and takes the first match on each floor. An index
        /// below 1 covers both a missing floor and floor 0.
        /// </summary>
        private PlotElementExternalConnector GetNextLowerExternalConnector()
        {
            List<Floor> floors = PlanManager.Instance.Floors;
            int currentFloorIndex = floors.IndexOf(ParentFloor);

            if (currentFloorIndex < 1)
            {
                return null;
            }

            for (int i = currentFloorIndex - 1; i >= 0; i--)
            {
                PlotElementExternalConnector next = floors[i].GetExternalConnectors(Cycle).FirstOrDefault(ec => ec.PairingId == this.PairingId);

                if (next != null)
                {
                    return next;
                }
            }

            return null;
        }

        /// <summary>
        /// Nearest floor with a larger list index that has a matching connector. A missing floor or
        /// the last floor gives null.
        /// </summary>
        private PlotElementExternalConnector GetNextHigherExternalConnector()
        {
            List<Floor> floors = PlanManager.Instance.Floors;
            int currentFloorIndex = floors.IndexOf(ParentFloor);

            if (currentFloorIndex == -1 || currentFloorIndex > floors.Count - 2)
            {
                return null;
            }

            for (int i = currentFloorIndex + 1; i < floors.Count; i++)
            {
                PlotElementExternalConnector next = floors[i].GetExternalConnectors(Cycle).FirstOrDefault(ec => ec.PairingId == this.PairingId);

                if (next != null)
                {
                    return next;
                }

            }
            return null;
        }

        /// <summary>
        /// The port can only be placed once the template has supplied PortPanel. The duct
        /// assignment is then restored from PlanManager, and the Removed handler is attached.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (PortPanel != null)
            {
                PortPanel.Children.Add(PortOut);
            }

            this.SetDuct(PlanManager.Instance.GetDuctForPlotElement(this));
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            AlignPorts();
        }

        /// <summary>
        /// Reacts only when the removed duct is the current one. The handler is detached before
        /// Duct is cleared.
        /// </summary>
        private void OnDuctRemoved(object sender, EventArgs e)
        {
            if(sender is DuctData duct)
            {
                if(this.Duct == duct)
                {
                    this.Duct.Removed -= this.OnDuctRemoved;
                    this.Duct = null;
                }
            }
        }

        /// <summary>
        /// Builds the tooltip on each request. It computes two loads: this floor only, and the full
        /// recursive load including other floors. A pass-through connector shares the headline text
        /// of a connector that only faces ancestors. The body ends with the duct (or none) and
        /// "PairingId#CycleId".
        /// </summary>
        protected override void OnToolTip()
        {
            KPToolTip tt = new KPToolTip();
            CalculationData capacityOfFloor = GetBranchLoadOfParentFloorOnly();
            CalculationData capacityOfRec = GetBranchLoad();
            DuctData duct = this.Duct;

            string title = Misaro.Properties.Resources.Translation_ExternalConnector;

            switch (ConnectionBehavior)
            {
                case ConnectionType.ToAncestors:
                case ConnectionType.ToAncestors | ConnectionType.ToDescendants:

                    title += $" ({Misaro.Properties.Resources.Translation_ExternalConnectorToOutdoorUnitAndOtherFloors}).";

                    break;
                case ConnectionType.ToDescendants:

                    title += $" ({Misaro.Properties.Resources.Translation_ExternalConnectorToOtherFloors}).";

                    break;
                case ConnectionType.Unspecified:
                default:

                    title += $" ({Misaro.Properties.Resources.Translation_undetermined}).";

                    break;
            }

            tt.Headline = title;

            tt.Body = $"{Misaro.Properties.Resources.Translation_CapacityOfCurrentFloor}: \n" +
                $"{Misaro.Properties.Resources.Translation_CapacityCode}:\tP {capacityOfFloor.TotalCapacityCode} \n" +
                $"{Misaro.Properties.Resources.Translation_CoolingCapacity}:\t{capacityOfFloor.TotalCoolingCapacity.ToString("0.0")} \n" +
                $"{Misaro.Properties.Resources.Translation_HeatingCapacity}:\t{capacityOfFloor.TotalHeatingCapacity.ToString("0.0")} {Misaro.Properties.Resources.Unit_KW} \n" +
                $"\n{Misaro.Properties.Resources.Translation_CapacityOfAllFloorsUntilCurrentFloor}: \n" +
                $"{Misaro.Properties.Resources.Translation_CapacityCode}:\tP {capacityOfRec.TotalCapacityCode} \n" +
                $"{Misaro.Properties.Resources.Translation_CoolingCapacity}:\t{capacityOfRec.TotalCoolingCapacity.ToString("0.0")} {Misaro.Properties.Resources.Unit_KW} \n" +
                $"{Misaro.Properties.Resources.Translation_HeatingCapacity}:\t{capacityOfRec.TotalHeatingCapacity.ToString("0.0")} {Misaro.Properties.Resources.Unit_KW}"
                + $"\n\n{Misaro.Properties.Resources.Translation_Duct}:\t {(duct == null? Misaro.Properties.Resources.Translation_none : duct.UId.ToString())}";
            tt.Body += $"\n\nID: {PairingId}#{CycleId}";

            this.ToolTip = tt;
        }

        /// <summary>
        /// Runs after every connect and disconnect. The panels are refreshed first, so the partner
        /// that is notified next sees the updated pipe sizes.
        /// </summary>
        private void OnConnectionChanged()
        {
            UpdateDescendantsDataPanels();

            if (PortOut.RemoteElement != null)
            {
                PortOut.RemoteElement.OnRemoteElementChanged(this);
            }
        }

        /// <summary>
        /// The copy keeps PairingId, cycle and the X/Y of this element. It gets a fresh element
        /// through the cycle constructor, and the duct assignment and manual height are not carried
        /// over.
        /// </summary>
        public override PlotElement CloneAtPoint(Point p)
        {
            return new PlotElementExternalConnector(this.PairingId, this.Cycle)
            {
                X = this.X,
                Y = this.Y
            };
        }

        protected override void PortDisconnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortDisconnected(sender, e);

            OnConnectionChanged();
        }

        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);

            OnConnectionChanged();
        }

        /// <summary>
        /// After a plan load, pairing ids are normalised for cycles that have at most one connector
        /// per floor.
        /// </summary>
        private static void PlanLoader_LoadPlanCompleted(object sender, EventArgs e)
        {
            ResetParingIds();
        }

        /// <summary>
        /// Only removal of an external connector can change the per-floor connector count, so other
        /// removals are ignored.
        /// </summary>
        private static void PlotElementRemoved(object sender, PlanItemEventArgs e)
        {
            if (e.PlanElement is PlotElementExternalConnector)
                ResetParingIds();
        }

    }
}
