/*
 * Models a master HBC element in a cooling-cycle plot: on top of the indoor-unit ports supplied by
 * PlotElementBC, it adds one port to a slave HBC branch. It decides which connections may be made,
 * checks capacity limits on the indoor ports and the slave branch, and sets water or refrigerant
 * pipe values on its connections. Whenever a master HBC is connected, disconnected or cleaned up,
 * a shared static routine counts the master HBCs in the cycle. Depending on that count, it adds or
 * removes the refrigerant lines that are tagged with an HBC's ElementUid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;

using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Properties;
using Misaro.Tracing;

using BelmeVan.Utils;

namespace Misaro.Plot
{
	public class PlotElementMasterHbc : PlotElementBC
	{
		/// <summary>
		/// Created in InitElementComponents, so it stays null until that method has run.
		/// </summary>
		public ConnectionPort PortToSlave { get; private set; }

		/// <summary>
		/// Limit for the summed TotalCapacityCode of all connected indoor-unit ports.
		/// </summary>
		public const uint MAX_CAPACITY_CODE_ON_MASTER = 350;
		/// <summary>
		/// Limit for the TotalCapacityCode of the whole branch behind PortToSlave.
		/// </summary>
		public const uint MAX_CAPACITY_CODE_ON_SLAVE = 350;
		/// <summary>
		/// Limit for each four-port block (one pump) of indoor-unit ports; IsValidBranch explains
		/// how ports are assigned to blocks.
		/// </summary>
		public const uint MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP = 175;

		public PlotElementMasterHbc(CoolingCycle cycle, BCData data)
			: base(cycle, data)
		{
		}

		public PlotElementMasterHbc(uint uid, BCData data, CoolingCycle cycle)
			: base(uid, data, cycle)
		{
		}

		/// <summary>
		/// Maximal zulässige Anzahl Slave-Pumpen.
		/// </summary>
		/// <remarks>Wert wird im Konstruktor der Template-Klasse (aktuell BCTemplate) aus dem Parameter MaxSlaves gesetzt.</remarks>
		public int MaxSlaves => BCProperties.GetCustomProperty("maxSlaves", 2);

		/// <summary>
		/// Zulässige Liste von Slave-Pumpen-ID.
		/// </summary>
		/// <remarks>Wert wird im Konstruktor der Template-Klasse (aktuell BCTemplate) aus dem Parameter Slaves gesetzt.</remarks>
		public string[] Slaves => BCProperties.GetCustomProperty<string[]>("slaves", null);

		public override void InitElementComponents()
		{
			// The label is set before the base initialisation runs.
			this._labelText = Properties.Resources.Abbreviation_MasterHBCController;

			base.InitElementComponents();

			// The pre-increment gives the slave port the next id after the ports the base created;
			// it connects toward descendants and faces right.
			this.PortToSlave = new ConnectionPort(++this._currentPortId, this, ConnectionType.ToDescendants)
			{
				Direction = Media.Direction.Right
			};
			this.RegisterPort(this.PortToSlave);
		}

		/// <summary>
		/// Returns false for the element on the ancestor port; otherwise true only for indoor
		/// units, slave HBCs and T-pieces.
		/// </summary>
		public override bool IsRootType(PlotElement pElmRelativeTo)
		{
			if (this.PortToAncestors.RemoteElement == pElmRelativeTo)
			{
				return false;
			}

			return pElmRelativeTo is PlotElementIndoorUnit || pElmRelativeTo is PlotElementSlaveHbc || pElmRelativeTo is PlotElementTPiece;
		}

		/// <summary>
		/// The ancestor port accepts outdoor units, external connectors, external sub-connectors
		/// and qualifying T-pieces. The slave port is checked by CanConnectToSlave, and every other
		/// port by CanConnectToDescendantElement.
		/// </summary>
		public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
		{
			var peRemote = portRemote.ParentElement;

			if (portLocal == this.PortToAncestors)
			{
				// The decision is handed to the outdoor unit, with local and remote ports swapped.
				if (portRemote.ParentElement is PlotElementOutdoorUnit)
				{
					// Verbindung mit Außengerät
					return portRemote.ParentElement.CanConnect(portRemote, portLocal);
				}
				else if (portRemote.ParentElement is PlotElementExternalConnector)
				{
					// Verbindung mit externem Anschluss (Außeneinheit, HBC, ...)
					return true;
				}
				else if (peRemote is PlotElementExternalSubConnector apRemoteExternSubConn && apRemoteExternSubConn.RemotePortOnRemoteSubConnectorElement != null)
				{
					// Verbindung mit externem Unteranschluss (Außeneinheit, HBC, ...)
					return this.CanConnect(portLocal, apRemoteExternSubConn.RemotePortOnRemoteSubConnectorElement);
				}
				else if (portRemote.ParentElement is PlotElementTPiece tPiece)
				{
					// Verbindung mit externem Anschlussstück (T-Stück)

					List<PlotElement> listConnectedRemotePorts = new List<PlotElement>();
					// Collects the elements already attached to the T-piece, so the T-piece is
					// judged by what it already joins.
					foreach (var apOnTPiece in tPiece.Ports.Where(p => p != portLocal))
					{
						if (apOnTPiece.HasConnection)
						{
							listConnectedRemotePorts.Add(apOnTPiece.RemoteElement);
						}
					}

					// active Anschlüsse auf T-Stück sind allowed?
					if (listConnectedRemotePorts.Count == 0)
					{
						// An unconnected T-piece is always accepted.
						return true;
					}

					// Every neighbour must be an outdoor unit, a master HBC or an external
					// connector, with at most one outdoor unit, one master HBC and two external
					// sub-connectors. For example, two outdoor units on the T-piece give false.
					if (listConnectedRemotePorts.All(pe => pe is PlotElementOutdoorUnit || pe is PlotElementMasterHbc || pe is IExternalConnector)
						&& listConnectedRemotePorts.OfType<PlotElementOutdoorUnit>().Count() <= 1
						&& listConnectedRemotePorts.OfType<PlotElementMasterHbc>().Count() <= 1
						&& listConnectedRemotePorts.OfType<PlotElementExternalSubConnector>().Count() <= 2)
					{
						return true;
					}
				}
				// Reached when the remote element fits no accepted case, or when the T-piece rule
				// fails.
				return false;
			}

			if (portLocal == this.PortToSlave)
			{
				return this.CanConnectToSlave(portRemote);
			}

			return this.CanConnectToDescendantElement(peRemote, portLocal);
		}

		/// <summary>
		/// Only indoor units with a water pipe system count as compatible; null gives false.
		/// </summary>
		protected override bool IsCompatibleIndoorUnit(PlotElementIndoorUnit peIu)
		{
			return
				peIu != null && peIu.UnitProperties.PipeSystemType == PipeSystemType.Water;
		}

		/// <summary>
		/// An empty or unset Slaves list allows every slave. Otherwise the slave's ShortName must
		/// be in the list, and a rejection shows a pointer message unless showPointerMessage is
		/// false.
		/// </summary>
		private bool IsAllowedSlave(PlotElementSlaveHbc slave, bool showPointerMessage = true)
		{
			if (this.Slaves?.Any() == true)
			{
				if (this.Slaves.Contains(slave.ShortName))
				{
					return true;
				}

				// Setzen der Fehlermeldung je nach Parameter
				if (showPointerMessage)
				{
					PointerMessage.SetMessage("Der Slave-HBC ist nicht mit dem Master-HBC kompatibel.", "Unpassender Slave-HBC");
				}
				return false;
			}

			return true;
		}

		private bool CanConnectToSlave(ConnectionPort portRemote)
		{
			var peRemote = portRemote.ParentElement;

			// A direct slave must be attached by its ancestor port and must pass the Slaves list.
			if (peRemote is PlotElementSlaveHbc plotElmSlave)
			{
				return portRemote.PortType == ConnectionType.ToAncestors && this.IsAllowedSlave(plotElmSlave);
			}
			else if (peRemote is PlotElementTPiece)
			{
				// Counts every slave HBC in the T-piece's branch load. With the default MaxSlaves
				// of 2, three slaves fail; a MaxSlaves of zero or less falls through to false.
				int maxSlaves = this.MaxSlaves;
				if (maxSlaves > 0)
				{
					return peRemote.GetBranchLoad().PlotElements.OfType<PlotElementSlaveHbc>().ToList().Count <= maxSlaves;
				}
			}
			else if (peRemote is PlotElementExternalConnector)
			{
				// External connectors and sub-connectors are accepted only when they have no
				// logical parent and lead to at least one slave HBC.
				if (peRemote.GetLogicalParentElement() == null)
				{
					return peRemote.GetBranchLoad().PlotElements.Any(p => p is PlotElementSlaveHbc);
				}
			}
			else if (peRemote is PlotElementExternalSubConnector)
			{
				if (peRemote.GetLogicalParentElement() == null)
				{
					return peRemote.GetBranchLoad().PlotElements.Any(p => p is PlotElementSlaveHbc);
				}
			}

			return false;
		}

		public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
		{
			// A slave HBC is accepted only on this element's own PortToSlave, and only if
			// IsAllowedSlave passes.
			if (pElmToCheck is PlotElementSlaveHbc slaveHbc)
			{
				return this.Ports.Contains(localBranchPort) && localBranchPort == this.PortToSlave && this.IsAllowedSlave(slaveHbc);
			}
			else if (pElmToCheck is PlotElementTPiece peTpiece && localBranchPort == this.PortToSlave)
			{
				// Alle Slaves separat prüfen
				var listConnPort = peTpiece.Ports.Where(p => p.RemoteElement != null).Select(p => p.RemoteElement).ToList();

				// A T-piece on the slave port passes if nothing is attached to it; otherwise every
				// attached element must be an allowed slave, so any other element type gives
				// false.
				return listConnPort.Any() == false || listConnPort.All(
					pe =>
					{
						if (pe is PlotElementSlaveHbc sl)
						{
							return IsAllowedSlave(sl);
						}

						return false;
					});
			}

			// Every other case is left to the base rules.
			return base.AcceptsElementInBranch(pElmToCheck, localBranchPort);
		}

		public override IEnumerable<PlotChild> GetChildren()
		{
			// Yields indoor-unit children in port order first, then the slave branch last,
			// skipping unconnected ports.
			foreach (var p in this._portsToIndoorUnits)
			{
				var r = p.RemoteElement;
				if (r != null)
				{
					yield return new PlotChild(r, p.Connection);
				}
			}
			var rP = this.PortToSlave.RemoteElement;
			if (rP != null)
			{
				yield return new PlotChild(rP, this.PortToSlave.Connection);
			}
		}

		public override IEnumerable<ConnectionPort> GetPortsToDescendants()
		{
			// The slave port is always appended, whether or not it is connected.
			return this.PortsToIndoorUnits.Concat(new[] { this.PortToSlave });
		}

		public override bool IsValidBranch()
		{
			// The slave branch is checked first, for its capacity and then for its own validity. A
			// missing slave only writes a warning and does not fail validation.
			if (this.PortToSlave.HasConnection)
			{
				// Slave Zweig muss gültig sein
				if (this.PortToSlave.RemoteElement.GetBranchLoad().TotalCapacityCode > MAX_CAPACITY_CODE_ON_SLAVE)
				{
					Tracer.AddMessage(string.Format(Properties.Resources.Error_MaxCapacityOfIndoorUnitsOnSlaveHbc, MAX_CAPACITY_CODE_ON_SLAVE), TracingCategories.Error);
					return false;
				}

				if (this.PortToSlave.RemoteElement.IsValidBranch() == false)
				{
					return false;
				}
			}
			else
			{
				Tracer.AddMessage(Properties.Resources.Warning_MasterWithoutSlave, TracingCategories.Warning);
			}

			// The two sums give the load on the right and left pumps.
			var blockLoadRight = 0u;
			var blockLoadLeft = 0u;
			bool isRight = true; // first block load is on right side

			for (int i = 0; i < this._portsToIndoorUnits.Count; i++)
			{
				ConnectionPort p = this._portsToIndoorUnits[i];
				// The side flips at indices 4, 8 and 12. Indices 0–3 and 8–11 count as right, and
				// 4–7 and 12–15 as left; for example, index 9 adds to blockLoadRight.
				if (i > 0 && i % 4 == 0)
				{
					// switch used block (right side/left side) every four ports
					isRight = !isRight;
				}

				// Unconnected ports add nothing. Each connected port adds the TotalCapacityCode of
				// its whole branch.
				if (p.HasConnection)
				{
					// Zweigringbelastungstest pro Pumpe
					uint capCode = p.RemoteElement.GetBranchLoad().TotalCapacityCode;
					if (isRight)
					{
						blockLoadRight += capCode;
					}
					else
					{
						blockLoadLeft += capCode;
					}
				}
			}

			// For example, codes of 100 on ports 1 and 3 give a right load of 200, which is over
			// 175 and fails. The port text names two ranges only when there are more than eight
			// indoor ports.
			if (blockLoadRight > MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP)
			{
				// max capacity of right pump is exceeded
				var portRangeText = this._portsToIndoorUnits.Count > 8 ? "1-4 / 9-12" : "1-4";
				Tracer.AddMessage(string.Format(Properties.Resources.Error_CapacityOfIndoorUnitsOnMasterHbcPortBlockExceeded, portRangeText, MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP), TracingCategories.Error);
				return false;
			}

			if (blockLoadLeft > MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP)
			{
				// max capacity of left pump is exceeded
				var portRangeText = this._portsToIndoorUnits.Count > 8 ? "5-8 / 13-16" : "5-8";
				Tracer.AddMessage(string.Format(Properties.Resources.Error_CapacityOfIndoorUnitsOnMasterHbcPortBlockExceeded, portRangeText, MAX_CAPACITY_CODE_ON_INDOOR_PORTS_PER_PUMP), TracingCategories.Error);
				return false;
			}

			// Gesamter Zweigringbelastungstest
			uint sumLineLoad = 0;
			// Even if both blocks are within limits, their sum may still break the master limit;
			// 170 + 170 = 340 passes, but a total of 351 fails.
			foreach (var p in this._portsToIndoorUnits.Where(p2 => p2.HasConnection))
			{
				sumLineLoad += p.RemoteElement.GetBranchLoad().TotalCapacityCode;
			}

			if (sumLineLoad > MAX_CAPACITY_CODE_ON_MASTER)
			{
				Tracer.AddMessage(string.Format(Properties.Resources.Error_MaxCapacityOfIndoorUnitsOnMasterHbc, MAX_CAPACITY_CODE_ON_MASTER), TracingCategories.Error);
				return false;
			}

			// The base checks run only after all master-specific limits have passed.
			return base.IsValidBranch();
		}

		protected override void GetBranchLoadOverride(CalculationData totalLoad)
		{
			base.GetBranchLoadOverride(totalLoad);

			// Flags the computed load so it records that a master HBC lies in the branch.
			totalLoad.Constrains = (CalculationDataConstrains)CSet.Union(totalLoad.Constrains, CalculationDataConstrains.MasterBCInBranch);
		}

		public override void UpdateDescendantsDataPanels()
		{
			base.UpdateDescendantsDataPanels();

			// The base covers the other descendant ports, and this call adds the slave port.
			this.UpdateDataPanelOnDescendantPort(this.PortToSlave);
		}

		protected override void UpdateDataPanelOnDescendantPort(ConnectionPort port)
		{
			// Unconnected or null ports are ignored.
			if (port == null || port.HasConnection == false)
			{
				return;
			}

			if (port == this.PortToSlave)
			{
				if (port.Connection != null)
				{
					// Slave connections get the default water pipe values. When the slave port
					// ends at an external sub-connector, the connection beyond that sub-connector
					// gets the same values.
					this.SetDefaultWaterPipe(port.Connection);

					if (port.RemoteElement is PlotElementExternalSubConnector apExternalSubConnElmRemote)
					{
						this.SetDefaultWaterPipe(apExternalSubConnElmRemote.RemotePortOnRemoteSubConnectorElement?.Connection);
					}
				}
			}
			else if (this._portsToIndoorUnits.Contains(port))
			{
				// Each connected indoor port sizes its pipes by branch load: a code up to 50 gets
				// diameter 20, and anything above gets 32 (for example, 50 gives 20 and 51 gives
				// 32).
				var totalLoad = port.RemoteElement.GetBranchLoad();
				var diamSet = totalLoad.TotalCapacityCode <= 50 ? new DiameterSet(20, -1, -1) : new DiameterSet(32, -1, -1);
				// connected IndoorUnit pipes
				var pipes = totalLoad.Pipes;

				List<IPipe> collConn = new List<IPipe>();
				// The port's own connection is added to the branch pipes, so it is re-typed as
				// water and resized too; Union drops it if it is already in the list.
				collConn.Add(port.Connection);

				foreach (var p in pipes.Union(collConn))
				{
					p.PipeSystemType = PipeSystemType.Water;
					p.SetPipeValues(diamSet);
				}
			}
		}

		/// <summary>
		/// Standardwasserrohr auf plotConnector anwenden.
		/// </summary>
		/// <param name="plotConnector"></param>
		private void SetDefaultWaterPipe(IPipe plotConnector)
		{
			// Null is ignored, so callers can pass a connection that may be missing.
			if (plotConnector != null)
			{
				plotConnector.PipeSystemType = PipeSystemType.Water;
				plotConnector.SetPipeValues(Hvrf.HvrfCalculator.GetDefaultWaterPipeValues());
			}
		}

		/// <summary>
		/// Notwendige Kältemittelleitung vom Master-HBC zum Außen- oder Externen Anschluss (Wasserseitig).
		/// Diese Leitung bleibt immer im Plan.
		/// </summary>
		/// <param name="addDataPanel">Soll Datenpanel neu gesetzt werden.</param>
		private void AddDependentConnection(bool addDataPanel = false, bool isPartialConnection = true)
		{
			// Abhängige Leitungen auf dem Isolationspiping nachziehen
			// zur Außeneinheit bzw. zum externen Anschluss.

			// Nur für den T-Stück-Fall bzw. beim externen Anschluss
			if (this.PortToAncestors.RemoteElement is PlotElementTPiece || this.PortToAncestors.RemoteElement is IExternalConnector)
			{
				// Runs only when the ancestor port leads to a T-piece or external connector and no
				// dependent line exists yet, so repeated calls add nothing. The new refrigerant
				// line has liquid diameter 16 and is tagged with this element's ElementUid, which
				// OnMasterHbcSetupChanged later uses to find and remove it.
				if (this.PortToAncestors.Connection.DependantConnections.Any() == false)
				{
					if (addDataPanel)
					{
						// The panel hides length and bends, is read-only, and shows only the
						// liquid diameter of 16.
						var connPanel = new PlotConnectorDataPanel();
						connPanel.ShowLength = false;
						connPanel.ShowBends = false;
						connPanel.IsEditable = false;
						connPanel.DisplayDiameters(diameterGas: -1, diameterLiquid: 16);

						this.PortToAncestors.Connection.AddDependentConnection(
							this.PortToAncestors,
							this.PortToAncestors.RemotePort,
							new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant, DiameterLiquid = 16 },
							isPartialConnection,
							connPanel,
							this.ElementUid);
					}
					else
					{
						// Auch bei schon vorhandenen externen
						// Anschlüssen (AE, HBC, ...) wird eine Kältemittelleitung
						// eingetragen (auch wenn wasserseitig eine Isolations-
						// leitung verwendet wird).
						this.PortToAncestors.Connection.AddDependentConnection(
							this.PortToAncestors,
							this.PortToAncestors.RemotePort,
							new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant, DiameterLiquid = 16 },
							isPartialConnection,
							null,
							this.ElementUid);
					}

					// Rebuilds the connector so the newly added dependent line is drawn.
					this.PortToAncestors.Connection.ConstructConnector();
				}
			}
		}

		protected override void AlignAdditionalBcPorts(Rect bounds)
		{
			if (this.PortPanel != null && this.PortToSlave != null)
			{
				// When collapsed, the slave port sits on the right edge; otherwise it sits 5 units
				// further right. In both cases it is vertically centred.
				this.PortToSlave.InnerPosition = this.IsCollapsed ? new Point(bounds.Right, bounds.Height / 2) : new Point(bounds.Right + 5, bounds.Height / 2);
			}
		}

		protected override void PortConnected(object sender, ConnectionPortEventArgs e)
		{
			base.PortConnected(sender, e);

			var port = e.Port;
			// A change on the ancestor port can change which HBCs need refrigerant lines, so the
			// whole setup is recalculated.
			if (port == this.PortToAncestors)
			{
				// Verbindung zum Ältervorfahr wurde neu hergestellt (z. B. TPice vorher nicht da;
				// wurde ein TPiece neu eingebunden, so ist eine Kältemittelleitung zum Außengerät nötig

				// HBC-Wasserleitung - Isolationsmaterial
				OnMasterHbcSetupChanged(this);
			}
			else
			{
				// HBC-Wasserleitung
				port.Connection.PipeSystemType = PipeSystemType.Water;
			}

			// When the slave port ends at something other than a slave HBC, a refrigerant line is
			// added from the remote port to the ancestor port, tagged with this element's uid and
			// not partial.
			if (port == this.PortToSlave && port.HasConnection && (port.RemoteElement is PlotElementSlaveHbc) == false)
			{
				port.Connection.AddDependentConnection(port.RemotePort, this.PortToAncestors, new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant }, false, null, this.ElementUid);
				port.Connection.ConstructConnector();
			}
		}

		protected override void PortDisconnected(object sender, ConnectionPortEventArgs e)
		{
			base.PortDisconnected(sender, e);

			if (e.Port == this.PortToAncestors)
			{
				// Verbindungsleitung zum Ältervorfahr wurde aufgehoben
				// HBC-Wasserleitung - Isolationsmaterial
				OnMasterHbcSetupChanged(this);
			}
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// The slave port is placed in the template's port panel, and the right-hand port
			// adapter shape is made visible.
			this.PortPanel?.Children.Add(this.PortToSlave);

			// left and right handed sides
			if (this.Template.FindName($"tplPortAdapter{"Right"}", this) is Shape rightPortAdapter)
			{
				rightPortAdapter.Visibility = Visibility.Visible;
			}
		}

		protected override void OnToolTip()
		{
			base.OnToolTip();

			if (this.ToolTip is KPToolTip kpToolTip)
			{
				kpToolTip.Body += $"\n\nWassermenge:\t\t{this.BCProperties.WaterAmount} l";
				kpToolTip.Headline = Properties.Resources.Translation_MasterHBC;
			}
		}

		protected override void CleanupOverride()
		{
			// The setup is recalculated before the base cleanup runs.
			OnMasterHbcSetupChanged(this);

			base.CleanupOverride();
		}

		/// <summary>
		/// Nothing happens when the element has no cycle or the cycle has no master HBCs; counts
		/// above two also change nothing.
		/// </summary>
		private static void OnMasterHbcSetupChanged(PlotElementMasterHbc hbc)
		{
			var cycle = hbc?.Cycle;

			if (cycle != null)
			{
				var hbcElements = cycle.PlotElements.OfType<PlotElementMasterHbc>().ToList();

				if (hbcElements.Any())
				{
					// With exactly one master HBC, every dependent line on any floor tagged with
					// its uid (Item6) is removed. The removal goes through the line's first port's
					// connection.
					var hbcCount = hbcElements.Count;

					// genau 1 HBC im ganzen Plan
					if (hbcCount == 1)
					{
						// alle verbliebenen abhängigen Leitungen entfernen
						var tuplesToRemove = Misaro.Core.PlanManager.Instance.Floors
							.SelectMany(f => f.PlotConnectors)
							.SelectMany(c => c.DependantConnections)
							.Where(d => d.Item6 == hbcElements[0].ElementUid).ToList();

						foreach (var t in tuplesToRemove)
						{
							t.Item1?.Connection?.RemoveDependentConnection(t);
						}
						return;
					}
					else if (hbcCount == 2)
					{
						// With two master HBCs, lines are added only if both have an element on
						// their ancestor port.
						var hbcRefConPes = hbcElements.Select(h => h.PortToAncestors.RemoteElement).Where(r => r != null).ToList();
						if (hbcRefConPes.Count == 2)
						{
							// kältemittelverbundene HBCs

							// Prüfung auf das Vorhandensein von beiden HBCs auf dem selben Stockwerk (=Floor)
							if (hbcElements[0].ParentFloor == hbcElements[1].ParentFloor)
							{
								// nur 1 externer Anschluss (=bestehendes Isolationspiping)
								// kann vorhanden sein. Alle evtl. vorhanden abhängigen Leitungen
								// am Außengerät oder dessen anderen Externen Anschlüsse entfernen.
								hbcElements[0].AddDependentConnection(true, true);
								hbcElements[1].AddDependentConnection(false, true);
							}
							else
							{
								// Hier Mehrgerätesystem Cluster im Einsatz

								// Prüfung, ob am entfernten Ende ein oder mehrere Außengeräte zugeoderten sind.
								// Falls keine, dann addDataPanel
								if (hbcRefConPes[0] is IExternalConnector)
								{
									hbcElements[0].AddDependentConnection(true, false);
								}
								else if (hbcRefConPes[0] is PlotElementTPiece peTPiece)
								{
									var tPiecePort = peTPiece.Ports.FirstOrDefault(p => p.RemoteElement is IExternalConnector);
									if (tPiecePort != null)
									{
										hbcElements[0].AddDependentConnection(true, true);
										tPiecePort.Connection.AddDependentConnection(
												tPiecePort.RemotePort,
												tPiecePort,
												new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant, DiameterLiquid = 16 },
												true,
												null,
												hbcElements[0].ElementUid);
									}
								}

								if (hbcRefConPes[1] is IExternalConnector)
								{
									hbcElements[1].AddDependentConnection(true, false);
								}
								else if (hbcRefConPes[1] is PlotElementTPiece peTPiece)
								{
									var tPiecePort = peTPiece.Ports.FirstOrDefault(p => p.RemoteElement is IExternalConnector);
									if (tPiecePort != null)
									{
										hbcElements[1].AddDependentConnection(true, true);
										tPiecePort.Connection.AddDependentConnection(
												tPiecePort.RemotePort,
												tPiecePort,
												new SimplePlotConnector() { PipeSystemType = PipeSystemType.Refrigerant, DiameterLiquid = 16 },
												true,
												null,
												hbcElements[1].ElementUid);
									}
								}
							}
						}
						else
						{
							// ist keine (allg. korrekte) Verbindung zwischen Hbc und Außeneinheit,
							// so alle vohandenen Isolations-Leitungen entfernen
							// (das betrifft jegliche Verbindungen vom HBC
							// im aktuell gegebenen Kältemittelkreislauf)

							// alle verbliebenen abhängigen Leitungen entfernen
							var tuplesToRemove = Misaro.Core.PlanManager.Instance.Floors
											.SelectMany(f => f.PlotConnectors)
											.SelectMany(c => c.DependantConnections)
											.Where(d => d.Item6 == hbcElements[0].ElementUid).ToList();

							foreach (var t in tuplesToRemove)
							{
								t.Item1?.Connection?.RemoveDependentConnection(t);
							}

							tuplesToRemove = Misaro.Core.PlanManager.Instance.Floors
											.SelectMany(f => f.PlotConnectors)
											.SelectMany(c => c.DependantConnections)
											.Where(d => d.Item6 == hbcElements[1].ElementUid).ToList();

							foreach (var t in tuplesToRemove)
							{
								t.Item1?.Connection?.RemoveDependentConnection(t);
							}
						}

						// Finally, each floor holding one of the two HBCs refreshes its dependent
						// connections; this runs only in the two-HBC case.
						var floorsWithHbcS = hbcElements.Select(h => h.ParentFloor).Where(f => f != null).ToList();
						floorsWithHbcS.ForEach(f => f.UpdateDependantConnections());
					}
				}
			}
		}
	}
}
