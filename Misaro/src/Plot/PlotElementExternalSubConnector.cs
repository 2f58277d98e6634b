using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Properties;
using Misaro.Tracing;
using BelmeVan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Plot
{
	public class PlotElementExternalSubConnector : PlotElement, IExternalConnector
	{
		#region fields

		MenuItem _ductContextMenuItem;
		private SubConnector _subConnection;
		private uint _pairingId;

		private bool _isConnectedDisplayMember;
		private ConnectionType _connectionBehavior;
		private ConnectionType _upperConnectionBehaviorDisplayMember;
		private ConnectionType _lowerConnectionBehaviorDisplayMember;

		#endregion

		#region props

		public ConnectionType ConnectionBehavior
		{
			get
			{
				// Every read recomputes the direction and rewrites both arrow display members,
				// which raises property change notifications, so reading this in a loop or binding
				// has side effects.
				_connectionBehavior = GetConnectionBehavior();
				SetConnectionBehaviorDisplayMembers(_connectionBehavior);

				return _connectionBehavior;
			}
		}

		/// <summary>
		/// The outgoing (_portOut) remote connection
		/// </summary>
		public IPipe Connection => PortOut?.Connection;

		public ConnectionType UpperConnectionBehaviorDisplayMember
		{
			get => _upperConnectionBehaviorDisplayMember;
			set
			{
				_upperConnectionBehaviorDisplayMember = value;
				OnPropertyChanged(nameof(UpperConnectionBehaviorDisplayMember));
			}
		}

		public ConnectionType LowerConnectionBehaviorDisplayMember
		{
			get => _lowerConnectionBehaviorDisplayMember;
			set
			{
				_lowerConnectionBehaviorDisplayMember = value;
				OnPropertyChanged(nameof(LowerConnectionBehaviorDisplayMember));
			}
		}

		public ConnectionPort PortOut { get; private set; }

		/// <summary>
		/// <see cref="PlotElement"/> that is connected with this <see cref="PlotElementExternalSubConnector"/>
		/// </summary>
		public PlotElement RemoteElement => PortOut.RemoteElement;

		/// <summary>
		/// The corresponding <see cref="PlotElementExternalSubConnector"/> that is being displayed on another floor
		/// </summary>
		public SubConnector SubConnection
		{
			get => _subConnection;
			set
			{
				_subConnection = value;
				// The value must not be null because the subscription dereferences it. Assigning
				// also refreshes PairingId and the connected flag right away.
				_subConnection.ConnectionChanged += OnSubConnectionChanged;
				DisplayConnection();
			}
		}

		/// <summary>
		/// The corresponding <see cref="PlotElementExternalSubConnector"/> to which this instance is connected
		/// </summary>
		public PlotElementExternalSubConnector RemoteSubConnector
		{
			get
			{
				if (IsConnected)
				{
					// A SubConnector links exactly two parts, so the counterpart is whichever
					// target is not this instance.
					if (SubConnection.TargetConnectorElement1 != this)
					{
						return SubConnection.TargetConnectorElement1;
					}

					return SubConnection.TargetConnectorElement2;
				}

				return null;
			}
		}

		/// <summary>
		/// The remote element on the corresponding <see cref="PlotElementExternalSubConnector"/>
		/// </summary>
		public PlotElement RemoteElementOnRemoteSubConnectorElement
		{
			get
			{
				if (RemoteSubConnector is null)
				{
					return null;
				}

				return RemoteSubConnector.PortOut.RemoteElement;
			}
		}

		/// <summary>
		/// The remote port on the remote element of the corresponding <see cref="PlotElementExternalSubConnector"/>
		/// </summary>
		public ConnectionPort RemotePortOnRemoteSubConnectorElement
		{
			get
			{
				if (RemoteSubConnector is null)
				{
					return null;
				}

				return RemoteSubConnector.PortOut.RemotePort;
			}
		}

		/// <summary>
		/// A disconnected instance of <see cref="PlotElementExternalSubConnector"/> is initiation point for a new branch or 
		/// an existing one that got connected after the branch had been determined (connect element or draw connector)
		/// </summary>
		public bool IsStartElement => SubConnection is not null && SubConnection.TargetConnectorElement1 == this;

		/// <summary>
		/// A disconnected instance of <see cref="PlotElementExternalSubConnector"/> is target point for a new branch, 
		/// if an existing one that got adjusted by inserting a new element or sub-connector part far upper
		/// </summary>
		public bool IsTargetElement => SubConnection is not null && SubConnection.TargetConnectorElement2 == this;

		/// <summary>
		/// Holds info about the connection with the other part of the sub-connector
		/// </summary>
		public bool IsConnected => SubConnection is not null && SubConnection.IsConnected;

		public bool IsConnectedDisplayMember
		{
			get => _isConnectedDisplayMember;
			set
			{
				_isConnectedDisplayMember = value;
				OnPropertyChanged(nameof(IsConnectedDisplayMember));
			}
		}

		public uint ConnectionId => SubConnection?.ConnectionId ?? 0;

		public override double InstallationHeight
		{
			get
			{
				// A manual height, any value other than NaN, always wins over the derived one.
				if (double.IsNaN(ManualInstallationHeight))
				{
					var FromFloor = ParentFloor;

					if (FromFloor is not null && RemoteSubConnector is { } remoteElement && remoteElement.ParentFloor is not null)
					{
						// This compares list positions in Floors. At the same or a later position
						// than the counterpart's floor the height is 0. Otherwise it sits 0.3
						// below this floor's height, e.g. FloorHeight 3.0 gives 2.7.
						if (PlanManager.Instance.Floors.IndexOf(FromFloor) >= PlanManager.Instance.Floors.IndexOf(remoteElement.ParentFloor))
						{
							return 0;
						}

						return FromFloor.FloorHeight - 0.3;
					}

					// Without a counterpart, the part takes the height of the element on its own
					// port.
					if (RemoteElement is { } element)
					{
						return element.InstallationHeight;
					}
				}

				return ManualInstallationHeight;
			}
		}

		public uint PairingId
		{
			get => _pairingId;
			set
			{
				_pairingId = value;
				OnPropertyChanged("PairingId");
			}
		}

		public override bool CanOverlap => true;

		public SimplePlotConnector RisingPipe { get; private set; }

		#endregion

		#region ctor

		public PlotElementExternalSubConnector() : base()
		{

		}

		public PlotElementExternalSubConnector(SubConnector subConnection)
		{
			SubConnection = subConnection;
		}

		public PlotElementExternalSubConnector(uint uid, CoolingCycle cycle) : base(uid, cycle, true)
		{

		}

		public PlotElementExternalSubConnector(uint uid, CoolingCycle cycle, Point position) : this(uid, cycle)
		{
			X = position.X;
			Y = position.Y;
		}

		#endregion

		#region methods

		/// <summary>
		/// Checks to which direction this <see cref="PlotElementExternalSubConnector"/> connects.
		/// </summary>
		/// <returns>Trully enum value of <see cref="ConnectionType"/></returns>
		private ConnectionType GetConnectionBehavior()
		{
			//	Check, if connected to mind part
			if (GetParentElement(null) is PlotElementExternalSubConnector)
			{
				return ConnectionType.ToAncestors;
			}
			//	Check if the remote element is branch start
			if (RemoteSubConnector?.GetParentElement(null) == this)
			{
				return ConnectionType.ToDescendants;
			}
			//	Check if this element is connected with a branch start (remote element is outdoor will be recognized instead) or on corresponding element
			if (GetConnectedElementsOnRemoteElement().OfType<PlotElementOutdoorUnit>().Any())
			{
				return ConnectionType.ToDescendants;
			}
			// This runs only when the search on this side finds no outdoor unit, so an outdoor
			// unit reachable on both sides yields ToDescendants.
			if (GetConnectedElementsOnRemoteSubConnector().OfType<PlotElementOutdoorUnit>().Any())
			{
				return ConnectionType.ToAncestors;
			}
			else
			{
				return ConnectionType.Unspecified;
			}
		}

		/// <summary>
		/// Depending on <see cref="ConnectionBehavior"/> decides display order of arrows on top and bottom of <see cref="PlotElementExternalSubConnector"/>
		/// </summary>
		/// <param name="connectionBehavior"></param>
		private void SetConnectionBehaviorDisplayMembers(ConnectionType connectionBehavior)
		{
			if (connectionBehavior == ConnectionType.Unspecified)
			{
				UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
				LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
				return;
			}

			// Without a known distance to the root floor, neither arrow can be placed, so both are
			// hidden.
			if (!PlanManager.Instance.GetDistanceToRootFloor(ParentFloor, Cycle, out var floorsFromRoot))
			{
				UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
				LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
				return;
			}
			//	External element Steigstrang is on root floor
			if (floorsFromRoot == 0)
			{
				// On the root floor the arrow goes to the bottom only on the top floor; otherwise
				// it goes to the top.
				if (ParentFloor.IsTopFloor)
				{
					UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
					LowerConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
				}
				else
				{
					UpperConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
					LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
				}
				return;
			}

			// This reduces the distance to its sign, e.g. -3 becomes -1. Division by zero cannot
			// occur because the root-floor case returned above.
			floorsFromRoot /= Math.Abs(floorsFromRoot);
			if (connectionBehavior == ConnectionType.ToAncestors)
			{
				if (floorsFromRoot > 0)
				{
					UpperConnectionBehaviorDisplayMember = ConnectionType.ToAncestors;
					LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
				}
				else
				{
					UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
					LowerConnectionBehaviorDisplayMember = ConnectionType.ToAncestors;
				}
				return;
			}
			else if (connectionBehavior == ConnectionType.ToDescendants)
			{
				if (floorsFromRoot < 0)
				{
					UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
					LowerConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
				}
				else
				{
					UpperConnectionBehaviorDisplayMember = ConnectionType.ToDescendants;
					LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
				}
				return;
			}

			UpperConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
			LowerConnectionBehaviorDisplayMember = ConnectionType.Unspecified;
		}

		public override void InitElementComponents()
		{
			base.InitElementComponents();

			AddTemplate("PlotShapeExternalSubConnector");

			// Port ids come from a shared counter that is pre-incremented, so each new port gets
			// the next unused id.
			PortOut = new(++_currentPortId, this, ConnectionType.Unspecified);
			RegisterPort(PortOut);
		}

		protected override List<MenuItem> CreateCustomContextMenuEntries()
		{
			var menuItems = base.CreateCustomContextMenuEntries();

			//	menu item for duct selection
			_ductContextMenuItem = new()
			{
				SnapsToDevicePixels = true,
				Header = Properties.Resources.Translation_Duct,
				IsEnabled = false
			};

			menuItems.Add(_ductContextMenuItem);

			return menuItems;
		}

		protected override void OnContextMenuOpening(ContextMenuEventArgs e)
		{
			UpdateContextMenu();
		}

		// Updates menu item for duct selection
		private void UpdateContextMenu()
		{
			// Refresh menu item for duct selection
			_ductContextMenuItem.Items.Clear();

			// The duct list is rebuilt on every opening so the check mark reflects the current
			// assignment. With no ducts the entry stays disabled and empty.
			if (DuctData.Ducts.Count > 0)
			{
				DuctData currentDuct = PlanManager.Instance.GetDuctForPlotElement(this);

				foreach (var duct in DuctData.Ducts)
				{
					var ductDataItem = new MenuItem()
					{
						SnapsToDevicePixels = true,
						Header = string.Format("{0}", duct.UId),
						CommandTarget = this,
						CommandParameter = duct,
						IsCheckable = true,
						IsChecked = duct == currentDuct,
					};
					ductDataItem.Click += OnMenuItemDuctClick;
					_ductContextMenuItem.Items.Add(ductDataItem);
				}

				_ductContextMenuItem.IsEnabled = true;
				return;
			}
			_ductContextMenuItem.IsEnabled = false;
		}

		private void OnMenuItemDuctClick(object sender, RoutedEventArgs e)
		{
			// The chosen DuctData travels in CommandParameter. The menu is rebuilt afterwards so
			// the check mark moves to the new duct.
			PlanManager.Instance.AddPlotElementToDuct(this, ((MenuItem)sender).CommandParameter as DuctData);
			UpdateContextMenu();
		}


		/// <summary>
		/// Connects with passed <see cref="PlotElementExternalSubConnector"/> to make a new branch. All references will be set and updated.
		/// </summary>
		/// <param name="peTargetSubEC">Target element which the new branch will be connected to</param>
		public SubConnector ConnectTo(PlotElementExternalSubConnector peTargetSubEC)
		{
			if (!IsStartElement)
			{
				// A part that is not already target 1 gets a fresh SubConnector with itself as
				// target 1. The setter then subscribes and refreshes the display.
				SubConnection = new(this);
			}

			SubConnection.TargetConnectorElement2 = peTargetSubEC;

			return SubConnection;
		}

		private void DisplayConnection()
		{
			if (SubConnection is null)
			{
				return;
			}

			PairingId = SubConnection.ConnectionId;
			IsConnectedDisplayMember = IsConnected;
		}

		/// <summary>
		/// Checks if <see cref="PlotElement"/> or corresponding <see cref="PlotElementExternalSubConnector"/> have the requested
		/// <see cref="ConnectionPort"/> to insert a <see cref="PlotElement"/> or <see cref="PlotElementExternalSubConnector"/> part.
		/// <br/>
		/// When element is located relatively to this element on remote host on corresponding element<br/>
		/// This should not be called in case the <see cref="PlotElement"/> is on remote host with current floor! (If yes, complete branch wouldn't be altered because it has to be inserted on this part!)
		/// </summary>
		/// <param name="pElmToCheck"><see cref="PlotElement"/> which requests to attach for accepting a connection for the element being dragged</param>
		/// <param name="localBranchPort"><see cref="ConnectionPort"/> of <paramref name="pElmToCheck"/></param>
		/// <returns>True, if this element accepts the passed port that can connect with passed element.</returns>
		public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
		{
			PlotElement peRemoteOnRemote = RemoteElementOnRemoteSubConnectorElement;

			// Without an element behind the counterpart, anything is accepted. Otherwise the
			// decision is delegated to that element, using the port it is attached with.
			return peRemoteOnRemote is null || peRemoteOnRemote.AcceptsElementInBranch(pElmToCheck, RemotePortOnRemoteSubConnectorElement);
		}

		public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
		{
			// Two sub-connector parts are never joined by a drawn pipe; they are paired only
			// through SubConnector.
			if (portRemote.ParentElement is PlotElementExternalSubConnector)
			{
				return false;
			}

			return portRemote.CanConnect(portLocal);
		}

		protected override void GetBranchLoadOverride(CalculationData totalLoad)
		{
			// The visited check stops the recursion, since the two parts call each other's
			// GetBranchLoad.
			if (totalLoad.PlotElements.Contains(this))
			{
				return;
			}

			totalLoad.PlotElements.Add(this);

			//	Process to ancestor element
			if (ConnectionBehavior == ConnectionType.ToAncestors)
			{
				if (RemoteElement is not null)
				{
					RemoteElement.GetBranchLoad(totalLoad);

					//	Check if we have a connection
					if (PortOut.Connection is PlotConnector plotConnector)
					{
						totalLoad.AddPipe(PortOut.Connection);

						//	Ignore outdoor unit
						if (RemoteElementOnRemoteSubConnectorElement is not PlotElementOutdoorUnit)
						{
							totalLoad.AddToLongestBranch(plotConnector);
						}
					}
				}
			}
			//	Process to descendants mind element
			else
			{
				var remoteSubConnector = RemoteSubConnector;

				if (remoteSubConnector is not null)
				{
					remoteSubConnector.GetBranchLoad(totalLoad);

					//	Check if we have a connection
					if (remoteSubConnector.Connection is PlotConnector connection)
					{
						var diameters = connection.GetPipeValues();

						if (!diameters.IsEmpty)
						{
							// The rising pipe spans the height difference between both parts. For
							// example, 6.0 and 2.7 above street level give a length of 3.3. It
							// gets the diameters of the counterpart's pipe.
							var risingPipe = new SimplePlotConnector()
							{
								Length = Math.Abs(InstallationHeightFromStreetLevel - remoteSubConnector.InstallationHeightFromStreetLevel)
							};

							risingPipe.SetPipeValues(diameters);

							totalLoad.AddPipe(risingPipe);
						}
					}
				}
			}
		}


		/// <summary>
		/// Gets parent
		/// </summary>
		/// <param name="initiatorElements"></param>
		/// <returns></returns>
		public override PlotElement GetParentElement(List<PlotElement> initiatorElements)
		{
			// If this part is already among the initiators, the walk has looped back, and null
			// ends that path.
			if (initiatorElements?.Contains(this) == true)
			{
				return null;
			}

			AddSelfToElements(ref initiatorElements);

			//	try ancestor on this part
			PlotElement connectedElement = PortOut.RemoteElement;
			if (connectedElement is not null && !initiatorElements.Contains(connectedElement))
			{
				//	return if remote is outdoor even if it isn't in the list of initiators
				if (connectedElement is PlotElementOutdoorUnit)
				{
					return connectedElement;
				}

				//	Return if remote is a multiBranch and is connected to descendants port
				if (connectedElement is IMultiBranch branch && branch.GetPortsToDescendants().Contains(PortOut.RemotePort))
				{
					return connectedElement;
				}

				// Ask the element on this side for its parent. If the answer comes back to this
				// part, the branch is fed from the other floor.
				var sourceElement = connectedElement.GetParentElement(initiatorElements);

				if (sourceElement is not null)
				{
					//	Return if ancestor is not this element & which element we received is different from the main connected element we queried 
					if (sourceElement != this)
					{
						return connectedElement;
					}
					//	Ancestor is this element (circular reference)
					else
					{
						// The walk from this side led back here, so the parent must be reached
						// through the counterpart.
						return RemoteSubConnector;
					}
				}
			}

			//	try ancestor on corresponding part 
			PlotElementExternalSubConnector remoteSubConnector = RemoteSubConnector;

			// This is reached when this side yields no parent. The counterpart is returned only
			// when its own search finds a parent other than this part.
			if (remoteSubConnector is not null && !initiatorElements.Contains(remoteSubConnector))
			{
				var sourceElement = remoteSubConnector.GetParentElement(initiatorElements);

				//	Return if ancestor is not this element & which element we received is different from the main connected element we queried 
				if (sourceElement is not null && sourceElement != this)
				{
					return remoteSubConnector;
				}
			}


			return null;
		}

		public override bool IsValidBranch()
		{
			if (RemoteElement is null)
			{
				Tracer.AddMessage("Sub-Steigleitung ohne angeschlossenes Gerät", TracingCategories.Error);

				return false;
			}

			// Toward ancestors, validity depends on the element on this floor. In every other case
			// it depends on the counterpart's side.
			switch (ConnectionBehavior)
			{
				case ConnectionType.ToAncestors:
					return RemoteElement.IsValidBranch();

				default:
					PlotElementExternalSubConnector remoteElement = RemoteSubConnector;

					if (remoteElement is null)
					{
						Tracer.AddMessage("Sub-Steigleitung ohne Gegenstück", TracingCategories.Error);

						return false;
					}

					return remoteElement.IsValidBranch();
			}
		}

		protected override void OnSelectedChanged()
		{
			// The element stays collapsed whenever it is not selected.
			IsCollapsed = !Selected;
		}

		public override void UpdateDescendantsDataPanels()
		{
			PlotConnector plotConnector = PortOut.Connection;

			if (plotConnector is null)
			{
				return;
			}

			// Water pipes are left as they are. Only refrigerant pipes on the ancestor side get
			// diameters assigned here.
			if (plotConnector.PipeSystemType == PipeSystemType.Water)
			{
				return;
			}

			ConnectionType connectionType = ConnectionBehavior;

			if (connectionType == ConnectionType.ToAncestors)
			{
				plotConnector.SetPipeValues(GetDiameters(PortOut));
			}
		}

		private DiameterSet GetDiameters(ConnectionPort port)
		{
			// When diameter filters are active and the counterpart hangs on an outdoor unit, the
			// counterpart's diameters are used so both floors size alike.
			if ((RestrictionManager.PipeDiameterFilters != null) && (RemoteSubConnector is { } remoteSubConnector && remoteSubConnector.PortOut.RemoteElement is PlotElementOutdoorUnit))
			{
				return remoteSubConnector.GetDiameters((PlotElement)remoteSubConnector);
			}
			return DiameterHelper.CalculateDiameters(port);
		}

		private DiameterSet GetDiameters(PlotElement plotElement)
		{
			// With filters active, an outdoor unit on this side supplies the diameters directly.
			// The next check covers an outdoor unit on the counterpart's side.
			if ((RestrictionManager.PipeDiameterFilters != null) && (PortOut.RemoteElement is PlotElementOutdoorUnit outdoorUnit))
			{
				return outdoorUnit.GetDiameters(null);
			}
			if ((RestrictionManager.PipeDiameterFilters != null) && (RemoteSubConnector is { } remoteSubConnector && remoteSubConnector.PortOut.RemoteElement is PlotElementOutdoorUnit))
			{
				return remoteSubConnector.GetDiameters();
			}
			return DiameterHelper.CalculateDiameters(plotElement, (ConnectionPort)null);
		}

		private DiameterSet GetDiameters()
		{
			return GetDiameters((PlotElement)this);
		}

		/// <summary>
		/// Fills list with <see cref="PlotElement"/> on remote element beginning from this element
		/// </summary>
		/// <returns>List of elements that are routed from this <see cref="RemoteElement"/></returns>
		private List<PlotElement> GetConnectedElementsOnRemoteElement()
		{
			List<PlotElement> elements = [];

			if (RemoteElement is not null)
			{
				// This part is added first so the walk cannot come back through it and stays on
				// the remote element's side.
				elements.Add(this);
				RemoteElement.GetConnectedElements(elements);
			}

			return elements;
		}

		/// <summary>
		/// Fills list with <see cref="PlotElement"/> on remote element of the corresponding sub-connector beginning from this element
		/// </summary>
		/// <returns>List of elements that are routed from this <see cref="RemoteSubConnector"/></returns>
		private List<PlotElement> GetConnectedElementsOnRemoteSubConnector()
		{
			List<PlotElement> elements = [];

			PlotElementExternalSubConnector subConnector = RemoteSubConnector;

			if (subConnector is not null)
			{
				// Adding this part first keeps the counterpart's walk from crossing back to this
				// floor.
				elements.Add(this);
				subConnector.GetConnectedElements(elements);
			}

			return elements;
		}

		private IPipe GetRisingPipe(PlotElementExternalSubConnector nextDescendantEsc, DiameterSet diameters)
		{
			if (!diameters.IsEmpty)
			{
				var risingPipe = new SimplePlotConnector()
				{
					PipeSystemType = diameters.PipeSystemType,
					Length = Math.Abs(InstallationHeightFromStreetLevel - nextDescendantEsc.InstallationHeightFromStreetLevel)
				};

				risingPipe.SetPipeValues(diameters);

				return risingPipe;
			}

			return null;
		}

		private IPipe GetRisingPipe(PlotElementExternalSubConnector nextDescendantEsc)
		{
			PlotConnector plotConnector = nextDescendantEsc.PortOut.Connection;

			if (plotConnector is null)
			{
				return null;
			}

			// The rising pipe copies the diameters and pipe system type of the counterpart's own
			// pipe. Without that pipe there is no rising pipe.
			return GetRisingPipe(nextDescendantEsc, new(plotConnector.DiameterLiquid, plotConnector.DiameterGas, plotConnector.DiameterGasHigh, plotConnector.PipeSystemType));
		}

		/// <summary>
		/// Fills list with connected <see cref="PlotElement"/>s beginning from this element
		/// </summary>
		public override void GetConnectedElements(List<PlotElement> elements)
		{
			// The two parts reference each other, so the visited check is what ends the walk.
			if (elements.Contains(this))
			{
				return;
			}

			elements.Add(this);

			if (RemoteElement is not null)
			{
				RemoteElement.GetConnectedElements(elements);
			}

			PlotElementExternalSubConnector subConnector = RemoteSubConnector;

			if (subConnector is not null)
			{
				subConnector.GetConnectedElements(elements);
			}
		}

		#endregion

		#region event handling

		protected override void CleanupOverride()
		{
			if (SubConnection is not null)
			{
				// Unsubscribe before leaving the SubConnector so no change notice reaches a
				// removed element.
				SubConnection.ConnectionChanged -= OnSubConnectionChanged;
				SubConnection.RemoveElement(this);
			}

			_ductContextMenuItem.Items.Clear();

			base.CleanupOverride();
		}

		private void OnConnectionChanged(ConnectionPort port)
		{
			// This element has only PortOut, but base events may report other ports, and those are
			// ignored.
			if (port == PortOut)
			{
				//	Notify connection change
				OnRemoteElementChanged(PortOut.RemoteElement);
			}
		}

		protected override void PortDisconnected(object sender, ConnectionPortEventArgs e)
		{
			base.PortDisconnected(sender, e);

			OnConnectionChanged(e.Port);
		}

		protected override void PortConnected(object sender, ConnectionPortEventArgs e)
		{
			base.PortConnected(sender, e);

			OnConnectionChanged(e.Port);
		}

		public override IEnumerable<PlotChild> GetChildren()
		{
			ConnectionType connectionType = ConnectionBehavior;

			// Children exist only in the descendant direction. One child is reported for the
			// element behind the counterpart.
			if (connectionType.HasFlag(ConnectionType.ToDescendants))
			{
				PlotElementExternalSubConnector remoteSubConnector = RemoteSubConnector;

				if (remoteSubConnector is not null)
				{
					PlotElement connectedElement = remoteSubConnector.PortOut.RemoteElement;

					if (connectedElement is not null)
					{
						IPipe risingPipe = GetRisingPipe(remoteSubConnector);
						if (risingPipe is not null)
						{
							// The child's connection chains the rising pipe, the counterpart's
							// pipe and, if present, this part's own pipe.
							var combinedConnection = new CombinedPlotConnector();

							combinedConnection.AddPipe(risingPipe);
							combinedConnection.AddPipe(remoteSubConnector.PortOut.Connection);
							if (PortOut.Connection is not null)
							{
								combinedConnection.AddPipe(PortOut.Connection);
							}

							yield return new(connectedElement, combinedConnection);
						}
					}
				}
			}
		}

		public override void OnRemoteElementChanged(PlotElement pElmChanged)
		{
			base.OnRemoteElementChanged(pElmChanged);

			UpdateDescendantsDataPanels();

			//	Notify remote element
			if (RemoteElement is not null && pElmChanged != RemoteElement)
			{
				RemoteElement.OnRemoteElementChanged(this);
			}
			//	Notify remote element on corresponding element
			else if (RemoteElementOnRemoteSubConnectorElement is { } remoteElement && pElmChanged != remoteElement)
			{
				remoteElement.OnRemoteElementChanged(this);
			}
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			if (PortPanel is not null)
			{
				PortPanel.Children.Add(PortOut);
			}

			DisplayConnection();
		}

		protected override void OnLoad()
		{
			base.OnLoad();

			if (PortPanel is not null)
			{
				// The port sits at the centre of the port panel, using its size after layout.
				PortOut.InnerPosition = new(PortPanel.ActualWidth / 2, PortPanel.ActualHeight / 2);
			}
		}

		protected override void OnToolTip()
		{
			KPToolTip tip = new()
			{
				Headline = Properties.Resources.Translation_ExternalSubConnector,
				Body = Properties.Resources.Translation_Part
			};

			if (IsConnected)
			{
				tip.Body += Environment.NewLine;
				CalculationData load = GetBranchLoad();

				switch (ConnectionBehavior)
				{
					case ConnectionType.ToAncestors:
						// If the counterpart or its floor is missing, the "none" text replaces the
						// floor name.
						tip.Body += $"{Properties.Resources.Translation_fromFloor}: {(RemoteSubConnector is null || RemoteSubConnector.ParentFloor is null ? Properties.Resources.Translation_none : RemoteSubConnector.ParentFloor.FloorName)} " +
							$"\n{Properties.Resources.Translation_toThisFloor}";
						break;

					case ConnectionType.Unspecified:
					case ConnectionType.ToDescendants:
					default:
						tip.Body += $"{Properties.Resources.Translation_fromThisFloor} \n{Properties.Resources.Translation_toFloor}: {(RemoteSubConnector is null || RemoteSubConnector.ParentFloor is null ? Properties.Resources.Translation_none : RemoteSubConnector.ParentFloor.FloorName)}";
						break;
				}

				// A zero total is shown as "? ". The capacity code uses the invariant culture,
				// while the kW values use the current culture with one decimal.
				tip.Body += $"\n\n{Properties.Resources.Translation_AggregateCapacity}: " +
					$"\n{Properties.Resources.Translation_CapacityCode}:\tP {(load.TotalCapacityCode == 0 ? "? " : load.TotalCapacityCode.ToString(System.Globalization.CultureInfo.InvariantCulture))} " +
					$"\n{Properties.Resources.Translation_CoolingCapacity}:\t{(load.TotalCoolingCapacity == 0 ? "? " : load.TotalCoolingCapacity.ToString("0.0"))} {Properties.Resources.Unit_KW} " +
					$"\n{Properties.Resources.Translation_HeatingCapacity}:\t{(load.TotalHeatingCapacity == 0 ? "? " : load.TotalHeatingCapacity.ToString("0.0"))} {Properties.Resources.Unit_KW}";
			}
			else
			{
				// Without a counterpart, no load is calculated and only a note is shown.
				tip.Body += $"\n({Properties.Resources.Note_SubConnectorNoCounterPart})\n";
			}

			ToolTip = tip;
		}

		#endregion

		#region event handling

		private void OnSubConnectionChanged(object sender, EventArgs e)
		{
			DisplayConnection();
		}

		#endregion
	}
}
