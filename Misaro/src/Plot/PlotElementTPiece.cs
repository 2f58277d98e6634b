/*
 * Models a three-way pipe junction in a cooling-cycle plot that joins one root-side connection to
 * two downstream branches. Each of its three ports can take either role: recursive walks over
 * neighbouring elements decide which port leads toward the root. These walks carry a list of
 * visited elements so that loops of T-pieces end. The root-side port drives connection checks
 * (CanConnect), branch validation, load totals with the longest pipe run, and diameter sizing on
 * the downstream pipes. Connecting, disconnecting or a neighbour's change calls OnBranchChanged,
 * which resizes downstream pipes, passes the change toward the root and settles the shared
 * water/refrigerant pipe type.
 */
using Misaro.Controls;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Media;
using Misaro.Core;
using Misaro.Properties;
using BelmeVan.Utils;
using Misaro.Tracing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Plot
{
    public class PlotElementTPiece : PlotElement
    {
        #region Member

        private bool _isCollapsed;
        /// <summary>
        /// Backing field for PipeSystemType; it is written only through the private setter so that
        /// each change raises PropertyChanged.
        /// </summary>
        private PipeSystemType _pipeSystemType;

        #endregion

        #region Properties

        public ConnectionPort PortIn { get; private set; }
        public ConnectionPort PortOut1 { get; private set; }
        public ConnectionPort PortOut2 { get; private set; }

        public override bool IsLogicalElement
        {
            get { return true; }
        }

        /// <summary>
        /// Looked up anew on each read from the cycle's series and the total capacity code of a
        /// freshly computed branch load, so reading it walks the whole downstream branch.
        /// </summary>
        public override ElementSharedData Data
        {
            get { return TPieceSharedData.GetTPieceDataFromCapacityCode(Cycle.Series, GetBranchLoad().TotalCapacityCode); }
        }

        public override bool CanOverlap
        {
            get { return true; }
        }

        /// <summary>
        /// With no manual value (NaN), the height is 0.3 below the parent floor's height, e.g. a
        /// floor height of 2.7 gives 2.4. With no parent floor it is NaN. Setting NaN brings back
        /// the derived value.
        /// </summary>
        public override double InstallationHeight
        {
            get { return double.IsNaN(ManualInstallationHeight) ? ParentFloor?.FloorHeight - 0.3 ?? Double.NaN : ManualInstallationHeight; }
            set { ManualInstallationHeight = value; }
        }

        public PipeSystemType PipeSystemType
        {
            get { return _pipeSystemType; }
            private set
            {
                _pipeSystemType = value;
                OnPropertyChanged("PipeSystemType");
            }
        }

        #endregion

        #region Constructor

        public PlotElementTPiece()
        {
        }

        public PlotElementTPiece(CoolingCycle cycle)
            : base(cycle, true)
        {
        }

        public PlotElementTPiece(uint uid, CoolingCycle cycle)
            : base(uid, cycle, true)
        {
        }

        #endregion

        #region Initialization

        protected override void InitElementProperties()
        {
            IsRotatable = true;
        }

        /// <summary>
        /// The three ports are created as Unspecified, so none is fixed as inlet or outlet; the
        /// topology decides that. The ids come from the shared ++_currentPortId counter. The ports
        /// must exist before OnApplyTemplate places them on PortPanel and before AlignPorts
        /// positions them.
        /// </summary>
        public override void InitElementComponents()
        {
            base.InitElementComponents();
            AddTemplate("PlotShapeTPiece");

            PortIn = new ConnectionPort(++_currentPortId, this, ConnectionType.Unspecified);
            PortIn.Direction = Direction.Top;
            RegisterPort(PortIn);
            PortOut1 = new ConnectionPort(++_currentPortId, this, ConnectionType.Unspecified);
            PortOut1.Direction = Direction.Left;
            RegisterPort(PortOut1);
            PortOut2 = new ConnectionPort(++_currentPortId, this, ConnectionType.Unspecified);
            PortOut2.Direction = Direction.Right;
            RegisterPort(PortOut2);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null while TPieceSharedData.IsThirdParty is set; otherwise the data matching the
        /// branch's total capacity code.
        /// </summary>
        public TPieceSharedData GetUnitProperties()
        {
            return TPieceSharedData.IsThirdParty ? null : TPieceSharedData.GetTPieceDataFromCapacityCode(Cycle.Series, GetBranchLoad().TotalCapacityCode);
        }

        /// <summary>
        /// Diameter1 is the left port, Diameter2 the top (in) port and Diameter3 the right port,
        /// each -1 when unconnected. The liquid and gas pieces share the same unit data, which can
        /// be null for third-party pieces.
        /// </summary>
        public TPieceSet GetTPieces()
        {
            var data = GetUnitProperties();
            var pLiquid = new TPiece { Diameter1 = PortOut1.HasConnection ? PortOut1.Connection.DiameterLiquid : -1, Diameter2 = PortIn.HasConnection ? PortIn.Connection.DiameterLiquid : -1, Diameter3 = PortOut2.HasConnection ? PortOut2.Connection.DiameterLiquid : -1, UnitData = data };
            var pGas = new TPiece { Diameter1 = PortOut1.HasConnection ? PortOut1.Connection.DiameterGas : -1, Diameter2 = PortIn.HasConnection ? PortIn.Connection.DiameterGas : -1, Diameter3 = PortOut2.HasConnection ? PortOut2.Connection.DiameterGas : -1, UnitData = data };
            return new TPieceSet(pLiquid, pGas, ElementUid);
        }

        /// <summary>
        /// Adding this element first makes a second visit return at once, so loops of T-pieces end.
        /// Indoor units are collected as leaves, and only neighbouring T-pieces are walked further.
        /// Other element types and ports typed ToAncestors are not followed.
        /// </summary>
        protected override void GetConnectedDescendants(List<PlotElement> elements)
        {
            if (elements.Contains(this))
                return;
            elements.Add(this);
            foreach (var port in Ports)
            {
                if (!port.HasConnection)
                    continue;
                if (port.RemoteElement == null)
                    continue;
                if (port.PortType == ConnectionType.ToAncestors)
                    continue;
                var remoteElement = port.RemoteElement;
                var indoorUnit = remoteElement as PlotElementIndoorUnit;
                if (indoorUnit != null)
                    elements.Add(indoorUnit);
                else if (remoteElement is PlotElementTPiece)
                    ((PlotElementTPiece)remoteElement).GetConnectedDescendants(elements);
            }
        }

        /// <summary>
        /// The parent is computed once when enumeration starts; every connected neighbour other
        /// than it is yielded along with the pipe on that port.
        /// </summary>
        public override IEnumerable<PlotChild> GetChildren()
        {
            var parent = GetParentElement(null);
            foreach (var port in Ports)
            {
                PlotElement childElement = port.RemoteElement;
                if (childElement != null && childElement != parent)
                    yield return new PlotChild(childElement, port.Connection);
            }
        }

        /// <summary>
        /// Returns the neighbour that leads toward the root, or null. The visited list stops the
        /// recursion from coming back into this element.
        /// </summary>
        public override PlotElement GetParentElement(List<PlotElement> initiatorElements)
        {
            if (initiatorElements?.Contains(this) == true)
                return null;
            // The list is passed by ref so the visited set built here is shared by every nested
            // GetParentElement call below.
            AddSelfToElements(ref initiatorElements);

            List<PlotElement> children = new List<PlotElement>();
            foreach (var port in Ports)
            {
                var portElement = port.RemoteElement;
                if (portElement == null)
                    continue;
                if (initiatorElements.Contains(portElement))
                    continue;
                // An outdoor unit next to this piece is its parent at once.
                if (portElement is PlotElementOutdoorUnit)
                    return portElement;
                var multiBranch = portElement as IMultiBranch;
                // A multi-branch neighbour is the parent when the port joined to this piece is one
                // of its descendant ports.
                if (multiBranch != null && multiBranch.GetPortsToDescendants().Contains(port.RemotePort))
                    return portElement;

                // If the neighbour reports some other parent, the neighbour sits on the root side.
                // If it reports this piece, it is a child and is recorded.
                var parentElement = portElement.GetParentElement(initiatorElements);
                if (parentElement != null)
                {
                    if (parentElement != this)
                        return portElement;
                    if (!children.Contains(portElement))
                        children.Add(portElement);
                }
            }
            // A fallback for when no neighbour was found to be the parent directly. If all three
            // ports are connected and exactly two neighbours called this piece their parent, the
            // third neighbour is the parent. Example: left and right report this piece and top
            // reports nothing, so top is returned.
            return Ports.All((p) => p.HasConnection) && children.Count == 2
                       ? Ports.FirstOrDefault((p) => !children.Contains(p.RemoteElement))?.RemoteElement
                       : null;
        }

        /// <summary>
        /// To an indoor unit, a T-piece stands on the root side.
        /// </summary>
        public override bool IsRootType(PlotElement pElmRelativeTo)
        {
            return pElmRelativeTo is PlotElementIndoorUnit;
        }

        /// <summary>
        /// Passes the question up the chain toward the root. It applies only when localBranchPort
        /// belongs to this piece and is not its root port; the parent then answers for the port it
        /// shares with this piece. With no root it returns false.
        /// </summary>
        public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
        {
            var portRoot = GetPortToRoot();
            if (portRoot != null && Ports.Contains(localBranchPort) && portRoot != localBranchPort)
            {
                var parentElement = portRoot.RemoteElement;
                return parentElement != null && parentElement.AcceptsElementInBranch(pElmToCheck, portRoot.RemotePort);
            }
            return false;
        }

        /// <summary>
        /// First caps how other ports are already used. There may be at most one other link to a
        /// ToDescendants remote port, and fewer than two other links to ToAncestors remote ports.
        /// After that, the remote element's type picks the rule, and a type not listed below is
        /// refused.
        /// </summary>
        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            PlotElement elementRemote = portRemote.ParentElement;
            if (portRemote.PortType == ConnectionType.ToDescendants)
            {
                if (Ports.Any((port) => port != portLocal && port.HasConnection &&
                                        port.RemotePort.PortType == ConnectionType.ToDescendants))
                    return false;
            }
            else if (portRemote.PortType == ConnectionType.ToAncestors)
            {
                uint toAncestorsConnectionCount = 0;
                foreach (var port in Ports)
                {
                    if (port != portLocal && port.HasConnection && port.RemotePort.PortType == ConnectionType.ToAncestors)
                    {
                        if (++toAncestorsConnectionCount == 2)
                            return false;
                    }
                }
            }

            var elementRemoteAsIndoorUnit = elementRemote as PlotElementIndoorUnit;
            if (elementRemoteAsIndoorUnit != null)
            {
                // An indoor unit must accept a T-piece in general. Once a root exists, the root's
                // branch must also accept the unit along the root port.
                if (!elementRemoteAsIndoorUnit.CanGenerallyConnectTo(this))
                    return false;
                var portRoot = GetPortToRoot();
                return portRoot == null || portRoot.RemoteElement.AcceptsElementInBranch(elementRemote, portRoot.RemotePort);
            }

            // Multi T-pieces and branch boxes may join only through their ToAncestors port.
            if (elementRemote is PlotElementMultiTPiece)
                return portRemote.PortType == ConnectionType.ToAncestors;

            if (elementRemote is PlotElementBranchBox)
                return portRemote.PortType == ConnectionType.ToAncestors;

            // A root-type element decides for itself, with the ports swapped into its own point of
            // view.
            if (elementRemote.IsRootType(this))
                return elementRemote.CanConnect(portRemote, portLocal);

            if (elementRemote is PlotElementSlaveBC)
            {
                // Joining a slave BC through its ancestor side needs every connected port to lead
                // to a master BC, an external connector or sub-connector, or another slave BC.
                if (portRemote.PortType == ConnectionType.ToAncestors)
                    return Ports.All((port) => !port.HasConnection ||
                                               (port.RemoteElement is PlotElementMasterBC ||
                                               port.RemoteElement is PlotElementExternalConnector ||
                                               port.RemoteElement is PlotElementExternalSubConnector ||
                                               (port.RemoteElement is PlotElementSlaveBC && portRemote.PortType == ConnectionType.ToAncestors)));
                if (portRemote.PortType == ConnectionType.ToDescendants)
                    return elementRemote.CanConnect(portRemote, portLocal);
            }
            if (elementRemote is PlotElementSlaveHbc)
            {
                if (portRemote.PortType == ConnectionType.ToAncestors)
                {
                    // With a known root, that branch decides. Without one, neighbours are limited
                    // to master HBCs, external connectors, sub-connectors, T-pieces and slave
                    // HBCs.
                    var validPortRoot = GetPortToRoot();
                    if (validPortRoot != null)
                        return validPortRoot.RemoteElement.AcceptsElementInBranch(elementRemote, validPortRoot.RemotePort);
                    return Ports.All((port) => !port.HasConnection ||
                                               (port.RemoteElement is PlotElementMasterHbc ||
                                               port.RemoteElement is PlotElementExternalConnector ||
                                               port.RemoteElement is PlotElementExternalSubConnector ||
                                               port.RemoteElement is PlotElementTPiece ||
                                               (port.RemoteElement is PlotElementSlaveHbc && portRemote.PortType == ConnectionType.ToAncestors)));
                }
                if (portRemote.PortType == ConnectionType.ToDescendants)
                    return elementRemote.CanConnect(portRemote, portLocal);
            }

            if (elementRemote is PlotElementExternalConnector)
            {
                // An external connector is allowed when there is no root yet or when rootPort
                // equals portRemote; otherwise the root's branch decides.
                var rootPort = GetPortToRoot();
                if (rootPort == null)
                    return true;
                if (rootPort == portRemote)
                    return true;
                return rootPort.RemoteElement.AcceptsElementInBranch(elementRemote, rootPort.RemotePort);
            }

            var elementRemoteAsSubConnector = elementRemote as PlotElementExternalSubConnector;
            if (elementRemoteAsSubConnector != null)
            {
                // A sub-connector is judged as if this port joined the port its paired
                // sub-connector points at; with no such port it is allowed.
                var remotePort = elementRemoteAsSubConnector.RemotePortOnRemoteSubConnectorElement;
                return remotePort == null || CanConnect(portLocal, remotePort);
            }

            if (elementRemote is PlotElementTPiece)
            {
                // A second link to a T-piece that IsConnectedTo already reports is refused.
                // Otherwise whichever side has a root decides; when neither has one, the link is
                // allowed.
                if (IsConnectedTo((PlotElementTPiece)elementRemote))
                    return false;

                if (HasRoot())
                    return AcceptsElementInBranch(elementRemote, portLocal);
                return !((PlotElementTPiece)elementRemote).HasRoot() || ((PlotElementTPiece)elementRemote).AcceptsElementInBranch(this, portRemote);
            }
            return false;
        }

        /// <summary>
        /// A branch is valid only with a root port, a valid subtree behind each connected non-root
        /// port, and all ports connected. A failing child returns before the unconnected-port
        /// check, so only the first error found is traced.
        /// </summary>
        public override bool IsValidBranch()
        {
            var rootPort = GetPortToRoot();
            if (rootPort == null)
            {
                Tracer.AddMessage(Properties.Resources.Error_TPieceWithoutRoot, TracingCategories.Error);
                return false;
            }

            uint count = 0;
            foreach (var port in Ports)
            {
                if (!port.HasConnection)
                    continue;
                count++;
                if (port != rootPort && !port.RemoteElement.IsValidBranch())
                    return false;
            }
            if (count < Ports.Count)
            {
                Tracer.AddMessage(Properties.Resources.Error_TPieceWithUnconnectedPorts, TracingCategories.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds this branch's load to totalLoad and leaves in totalLoad.LongestBranch the longest
        /// pipe run below this piece. totalLoad.PlotElements serves as the visited set, so an
        /// element reached twice counts once.
        /// </summary>
        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            if (totalLoad.PlotElements.Contains(this))
                return;
            totalLoad.PlotElements.Add(this);

            List<IPipe> longestBranch = new List<IPipe>();
            totalLoad.LongestBranch.Clear();
            foreach (ConnectionPort port1 in Ports)
            {
                PlotConnector thisConn = port1.Connection;
                if (thisConn == null)
                    continue;

                // Cleared before each port so that whatever a descent leaves in LongestBranch
                // belongs only to that port's subtree.
                totalLoad.LongestBranch.Clear();
                PlotElement otherElement = port1.RemoteElement;
                if (otherElement != null && !totalLoad.PlotElements.Contains(otherElement))
                {
                    if (otherElement is PlotElementIndoorUnit || otherElement is PlotElementMultiTPiece || otherElement is PlotElementBranchBox)
                    {
                        otherElement.GetBranchLoad(totalLoad);
                        // Keeps the subtree run plus this pipe if it beats the best so far.
                        // Example: a 12 m run behind a 3 m pipe (15) is later beaten by a 10 m run
                        // behind an 8 m pipe (18), so the second list is kept.
                        if (totalLoad.LongestBranchPipeLength + thisConn.Length > longestBranch.Sum((pipe) => pipe.Length))
                        {
                            longestBranch = totalLoad.LongestBranch.ToList();
                            longestBranch.Add(thisConn);
                        }
                    }
                    else if (otherElement is PlotElementTPiece)
                    {
                        PlotElementTPiece otherTPiece = (PlotElementTPiece)otherElement;
                        // A neighbouring T-piece is walked only if it is a child of this piece:
                        // either it has no root apart from this piece while this piece has one, or
                        // its parent is this piece.
                        if ((!otherTPiece.HasRoot(this) && HasRoot(this)) || otherTPiece.GetParentElement(null) == this)
                        {
                            otherTPiece.GetBranchLoad(totalLoad);
                            if (totalLoad.LongestBranchPipeLength + thisConn.Length > longestBranch.Sum((pipe) => pipe.Length))
                            {
                                longestBranch = totalLoad.LongestBranch.ToList();
                                longestBranch.Add(thisConn);
                            }
                        }
                    }
                    else if (otherElement is PlotElementBC && port1.RemotePort.PortType == ConnectionType.ToAncestors ||
                             otherElement is PlotElementExternalConnector && ((PlotElementExternalConnector)otherElement).ConnectionBehavior == ConnectionType.ToDescendants)
                    {
                        otherElement.GetBranchLoad(totalLoad);
                        if (totalLoad.LongestBranchPipeLength + thisConn.Length > longestBranch.Sum((pipe) => pipe.Length))
                        {
                            longestBranch = totalLoad.LongestBranch.ToList();
                            longestBranch.Add(thisConn);
                        }
                    }
                    else
                    {
                        var otherConnector = otherElement as PlotElementExternalSubConnector;
                        if (otherConnector != null && otherConnector.ConnectionBehavior == ConnectionType.ToDescendants)
                        {
                            otherConnector.GetBranchLoad(totalLoad);
                            if (totalLoad.LongestBranchPipeLength + thisConn.Length > longestBranch.Sum((pipe) => pipe.Length))
                            {
                                longestBranch = totalLoad.LongestBranch.ToList();
                                longestBranch.Add(thisConn);
                            }
                        }
                    }
                }
                // Each connected pipe is added, including the root-side pipe and pipes to
                // neighbours that were not walked.
                totalLoad.AddPipe(thisConn);
            }

            // The scratch contents left by the last descent are replaced by the best run found
            // across all ports.
            totalLoad.LongestBranch.Clear();
            foreach (var pipe in longestBranch)
            {
                totalLoad.AddToLongestBranch(pipe);
            }
        }

        /// <summary>
        /// True when the port leads to the root in one of three ways. The neighbour on it may be
        /// this piece's parent, a T-piece that reaches a root without passing through this piece,
        /// or a root-type element. It may also be a slave BC joined to its ToDescendants port, or a
        /// connector whose behaviour is ToAncestors.
        /// </summary>
        private bool HasRootOnPort(ConnectionPort port)
        {
            if (!Ports.Contains(port))
                return false;
            PlotElement elementOnPort = port.RemoteElement;
            if (elementOnPort != null)
            {
                PlotElement parentElement = GetParentElement(null);
                // ReSharper disable once PossibleUnintendedReferenceComparison
                if (parentElement != null && parentElement == elementOnPort)
                    return true;
                PlotElementTPiece tPieceOnPort = elementOnPort as PlotElementTPiece;
                if (tPieceOnPort != null)
                    return tPieceOnPort.HasRoot(this);
                if (elementOnPort.IsRootType(this) || port.RemotePort.PortType == ConnectionType.ToDescendants && elementOnPort is PlotElementSlaveBC ||
                    elementOnPort is PlotElementExternalConnector && (((PlotElementExternalConnector)elementOnPort).ConnectionBehavior == ConnectionType.ToAncestors) ||
                    elementOnPort is PlotElementExternalSubConnector && ((PlotElementExternalSubConnector)elementOnPort).ConnectionBehavior == ConnectionType.ToAncestors)
                    return true;
            }
            return false;
        }

        public bool HasRoot()
        {
            return HasRoot(this);
        }

        /// <summary>
        /// The initiator goes into the visited list, so paths back through it are ignored. Example:
        /// otherTPiece.HasRoot(this) asks whether the other piece reaches a root without going
        /// through this one. Passing this piece itself starts with an empty list.
        /// </summary>
        public bool HasRoot(PlotElement initiatorElement)
        {
            var initiatorElements = new List<PlotElement>();
            if (initiatorElement != this)
                initiatorElements.Add(initiatorElement);
            return HasRoot(initiatorElements);
        }

        /// <summary>
        /// Depth-first search through neighbouring T-pieces. It returns true at the first neighbour
        /// that is a root-type element, a slave BC joined to its ToDescendants port, or a connector
        /// whose behaviour is ToAncestors. The shared visited list stops cycles.
        /// </summary>
        public bool HasRoot(List<PlotElement> initiatorElements)
        {
            if (initiatorElements.Contains(this))
                return false;
            initiatorElements.Add(this);
            foreach (ConnectionPort port in Ports)
            {
                if (!port.HasConnection)
                    continue;
                PlotElement elementOnPort = port.RemoteElement;
                if (elementOnPort == null)
                    continue;
                if (initiatorElements.Contains(elementOnPort))
                    continue;
                if (elementOnPort is PlotElementTPiece && ((PlotElementTPiece)elementOnPort).HasRoot(initiatorElements) ||
                    elementOnPort.IsRootType(this) || port.RemotePort.PortType == ConnectionType.ToDescendants && elementOnPort is PlotElementSlaveBC ||
                    elementOnPort is PlotElementExternalConnector && (((PlotElementExternalConnector)elementOnPort).ConnectionBehavior == ConnectionType.ToAncestors) ||
                    elementOnPort is PlotElementExternalSubConnector && ((PlotElementExternalSubConnector)elementOnPort).ConnectionBehavior == ConnectionType.ToAncestors)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first port, in Ports order, that HasRootOnPort accepts, or null when there
        /// is no path to a root.
        /// </summary>
        public ConnectionPort GetPortToRoot()
        {
            return Ports.FirstOrDefault(HasRootOnPort);
        }

        public override void OnRemoteElementChanged(PlotElement pElmChanged)
        {
            base.OnRemoteElementChanged(pElmChanged);
            OnBranchChanged(FindLocalPortForElement(pElmChanged));
        }

        /// <summary>
        /// The port the change came from is skipped so the update does not bounce back; if port is
        /// null, no port is skipped. Downstream ports get new pipe sizes. The root-side neighbour
        /// is told of the change, so it climbs toward the root.
        /// </summary>
        private void OnBranchChanged(ConnectionPort port)
        {
            foreach (var p in Ports.Where((p) => p != port))
            {
                if (p.RemoteElement != null)
                {
                    UpdateDescendantsDataPanel(p);
                    if (HasRootOnPort(p))
                        p.RemoteElement.OnRemoteElementChanged(this);
                }
            }
            UpdatePipingSystem();
        }

        protected override void OnSelectedChanged()
        {
            // The piece is drawn expanded only while selected.
            IsCollapsed = !Selected;
        }
        
        public override void UpdateDescendantsDataPanels()
        {
            foreach (ConnectionPort port in Ports)
            {
                UpdateDescendantsDataPanel(port);
            }
        }

        /// <summary>
        /// Sizes only the pipe on a downstream port; the root-side pipe and unknown or foreign
        /// ports are left alone.
        /// </summary>
        private void UpdateDescendantsDataPanel(ConnectionPort port)
        {
            PlotElement remoteElement = port?.RemoteElement;
            if (remoteElement == null || !Ports.Contains(port))
                return;
            if (!HasRootOnPort(port))
            {
                // In a water system, the pipe to a child T-piece takes the largest diameters among
                // that child's other pipes. Example: child pipes with liquid 22 and 28 give 28.
                if (PipeSystemType == PipeSystemType.Water && 
                    remoteElement is PlotElementTPiece otherTPiece &&
                    remoteElement.GetParentElement(null) == this)
                {
                    // RemotePort != port leaves out the child's pipe that leads back to this
                    // piece.
                    var pipes = otherTPiece.Ports.Where((p) => p.Connection != null && p.RemotePort != port).Select((p) => p.Connection).ToList();
                    if (pipes.Any())
                        port.Connection.SetPipeValues(new DiameterSet
                        {
                            DiameterLiquid = pipes.Max((c) => c.DiameterLiquid),
                            DiameterGasLow = pipes.Max((c) => c.DiameterGas),
                            PipeSystemType = PipeSystemType.Water
                        });
                    return;
                }
                // With no root on either side, the pipe size cannot be worked out, so it is marked
                // unknown.
                if (remoteElement is PlotElementTPiece && !HasRoot(this))
                {
                    port.Connection.SetPipeValuesUnknown();
                    return;
                }
                port.Connection.SetPipeValues(DiameterHelper.CalculateDiameters(port));
            }
        }

        /// <summary>
        /// Switches between the tplDefault and tplPrint canvases of the template, and acts only
        /// when both are found. Hidden, unlike Collapsed, keeps each canvas's layout space.
        /// </summary>
        protected override void UpdatePrintStyle()
        {
            base.UpdatePrintStyle();
            if (Template != null)
            {
                var canvasDefault = Template.FindName("tplDefault", this) as Canvas;
                var canvasPrint = Template.FindName("tplPrint", this) as Canvas;
                if (canvasDefault != null && canvasPrint != null)
                {
                    if (_printStyleEnabled)
                    {
                        canvasDefault.Visibility = Visibility.Hidden;
                        canvasPrint.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        canvasDefault.Visibility = Visibility.Visible;
                        canvasPrint.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Puts the three ports into the template's PortPanel, so InitElementComponents must have
        /// created them first.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (PortPanel != null)
            {
                PortPanel.Children.Add(PortIn);
                PortPanel.Children.Add(PortOut1);
                PortPanel.Children.Add(PortOut2);
            }
        }

        /// <summary>
        /// Ports sit on a 40×20 box. Collapsed, all three share its centre (20,10). Expanded, the
        /// in port is at the top centre and the outputs at the left and right middle. The flag
        /// tells UpdateConnections whether the collapsed layout was applied.
        /// </summary>
        protected override void AlignPorts()
        {
            if (PortPanel == null)
                return;

            bool visibilityChanged = false;
            if (IsCollapsed)
            {
                foreach (var port in Ports)
                {
                    port.InnerPosition = new Point(20, 10);
                }
                visibilityChanged = true;
            }
            else
            {
                PortIn.InnerPosition = new Point(20, 0);
                PortOut1.InnerPosition = new Point(0, 10);
                PortOut2.InnerPosition = new Point(40, 10);
            }
            // Calculate correct size
            PortPanel.Measure(new Size(40, 20));
            PortPanel.Arrange(new Rect(new Size(40, 20)));
            UpdateConnections(visibilityChanged, false);
        }

        /// <summary>
        /// Makes this piece and all its pipes agree on one pipe system type, and water wins any
        /// mix. Example: current Refrigerant with pipes {Refrigerant, Water} becomes Water, and the
        /// refrigerant pipe is switched to Water. If every pipe already matches, nothing changes.
        /// </summary>
        private void UpdatePipingSystem()
        {
            List<PlotConnector> connections = Ports.Where((p) => p.Connection != null).Select((p) => p.Connection).ToList();
            if (!connections.Any())
            {
                // With no pipes, the type falls back to Refrigerant.
                PipeSystemType = PipeSystemType.Refrigerant;
                return;
            }
            List<PipeSystemType> types = connections.Select((c) => c.PipeSystemType).Distinct().ToList();
            // Without water, the first distinct type among the pipes is taken.
            if (types.Any((t) => t != PipeSystemType))
                PipeSystemType = types.Any((t) => t == PipeSystemType.Water) ? PipeSystemType.Water : types.FirstOrDefault();
            foreach (PlotConnector pipe in Ports.Where((p) => p.Connection != null && p.Connection.PipeSystemType != PipeSystemType).Select((p) => p.Connection))
                pipe.PipeSystemType = PipeSystemType;
        }


        #endregion

        #region Event Handler

        protected override void OnLoad()
        {
            base.OnLoad();
            // Ports are positioned once the element has loaded and its PortPanel is available.
            AlignPorts();
        }

        /// <summary>
        /// Reports the aggregated load of this branch. A capacity code of 0 and cooling or heating
        /// values below 0.1 show as "? ", and corrected or sensible lines appear only when they are
        /// not NaN. Values use "0.##" in the current culture, e.g. 12.345 shows as 12.35.
        /// </summary>
        protected override void OnToolTip()
        {
            KPToolTip tooltip = new KPToolTip();
            CalculationData cd = GetBranchLoad();
            string corr1 = !double.IsNaN(cd.TotalCoolingCapacityCorrected) ?  $"\n{Properties.Resources.Translation_CoolingCapacityCorrected}:\t{cd.TotalCoolingCapacityCorrected.ToString("0.##")} {Properties.Resources.Unit_KW}" : "" ;
            string corr2 = !double.IsNaN(cd.TotalCoolingSensibleCapacity) ?  $"\n{Properties.Resources.Translation_CoolingSensibleCapacity}:\t{cd.TotalCoolingSensibleCapacity.ToString("0.##")} {Properties.Resources.Unit_KW}" : "" ;
            string corr3 = !double.IsNaN(cd.TotalHeatingCapacityCorrected) ?  $"\n{Properties.Resources.Translation_HeatingCapacityCorrected}:\t{cd.TotalHeatingCapacityCorrected.ToString("0.##")} {Properties.Resources.Unit_KW}" : "" ;
            tooltip.Headline = Properties.Resources.Translation_TPiece;
            string text = $"{Properties.Resources.Translation_AggregateCapacity}: " +
                          $"\n{Properties.Resources.Translation_CapacityCode}:\t\tP {(cd.TotalCapacityCode == 0 ? "? " : cd.TotalCapacityCode.ToString(CultureInfo.InvariantCulture))} " +
                          $"\n{Properties.Resources.Translation_CoolingCapacity}:\t\t{(cd.TotalCoolingCapacity < 0.1 ? "? " : cd.TotalCoolingCapacity.ToString("0.##"))} {Properties.Resources.Unit_KW}{corr1}{corr2}" +
                          $"\n{Properties.Resources.Translation_HeatingCapacity}:\t\t{(cd.TotalHeatingCapacity < 0.1 ? "? " : cd.TotalHeatingCapacity.ToString("0.##"))} {Properties.Resources.Unit_KW}{corr3}";
            tooltip.Body = text;

            ToolTip = tooltip;
        }

        /// <summary>
        /// Only the cycle, X, Y and rotation carry over to the new piece; it starts without
        /// connections.
        /// </summary>
        public override PlotElement CloneAtPoint(Point p)
        {
            PlotElementTPiece tPiece = new PlotElementTPiece(Cycle)
            {
                X = X,
                Y = Y
            };
            tPiece.Rotate(RotationAngle);
            return tPiece;
        }

        protected override void PortDisconnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortDisconnected(sender, e);
            OnBranchChanged(e.Port);
            UpdatePipingSystem();
        }

        /// <summary>
        /// The new link changes which side is root and which pipes are downstream, so sizes and the
        /// pipe system type are recomputed.
        /// </summary>
        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);
            OnBranchChanged(e.Port);
            UpdatePipingSystem();
        }
        #endregion
    }
}
