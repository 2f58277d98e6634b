namespace Misaro.Plot
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using Misaro.BlackBoxCommunication;
	using Misaro.Controls;
	using Misaro.Core;
	using Misaro.Data;
	using Misaro.Properties;
	using Misaro.Tracing;

	/// <summary>
	/// A class holding data for an indoor unit placed in the active floor plot.
	/// </summary>
	/// <seealso cref="Misaro.Plot.PlotElement" />
	/// <seealso cref="Misaro.Data.IMNetDevice" />
	public class PlotElementIndoorUnit : PlotElement, IMNetDevice, IComparable
	{
		private IndoorUnitData _unitProperties;
		private TextBlock _tBlockDescription;
		private Image _img;
		private MenuItem _capacityContextMenuItem;
		private IndoorUnitData _adaptedUnit;
		private string _modelText;
		private string _unitText;
		private string _fullNameWithDashes;
		private IndoorCapacityRange _capacityRange;
		private IndoorCapacityRange _capacityRangeHeating;
		private RemoteControlDevice? _rc;
		private string? _description;
		private string? _capacityDescription;

		/// <summary>
		/// Initializes a new instance of the <see cref="PlotElementIndoorUnit" /> class.
		/// Wird verwendet, um das Klonen einzuschränken.
		/// </summary>
		/// <param name="unitProperties">The unit's properties.</param>
		/// <param name="position">The position.</param>
		private PlotElementIndoorUnit(IndoorUnitData unitProperties, Point position)
		{
			this.InitAddress(unitProperties);
			this.IsCopyPasteEnabled = true;
			this.UnitAccessories = new ObservableCollection<UnitAccessory>();
			// The response handler is only attached when the calculation server interface is
			// present.
			if (DesignToolInterface.IsAvailable)
			{
				DesignToolInterface.ResponseReceived += this.OnDesignToolInterfaceResponseReceived;
			}

			PlanManager.Instance.ViewOptionChanged += this.OnViewOptionChanged;

			this.X = position.X;
			this.Y = position.Y;
			this.UnitProperties = unitProperties;
			this.OnCreated();
		}

		/// <summary>
		/// Gets or sets the indoor unit's properties.
		/// </summary>
		/// <value>The unit's properties.</value>
		public IndoorUnitData UnitProperties
		{
			get => this._unitProperties;
			set
			{
				this._unitProperties = value;

				this.UnitText = value.UnitName;
				this.FullNameWithDashes = value.FullName;

				if (value.HasCustomCapacity)
				{
					// A new range is built each time custom-capacity data is assigned, so any
					// value selected for the previous data is dropped.
					this._capacityRange = new IndoorCapacityRange(value.MinCapacity, value.MaxCapacity);
					this._capacityRangeHeating = new IndoorCapacityRange(value.MinHeatingCapacity, value.MaxHeatingCapacity);
				}
				else
				{
					this._capacityRange = null;
					this._capacityRangeHeating = null;
				}

				this.SetImage();
				this.UpdateContextMenu();
				this.LocalDataChanged();

				// Falls sich Daten bei diesem (gewählten) Innengerät ändern, soll doch im BestellPakete das Innengerät neu ausgewählt werden
				this.RaiseUnitPropertiesChanged(this);

				this.OnPropertyChanged(nameof(this.UnitProperties));
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a logical element in the layout.
		/// </summary>
		/// <value><c>true</c> if this instance is a logical element; otherwise, <c>false</c>.</value>
		public override bool IsLogicalElement => true;

		/// <summary>
		/// Gets the plot element's underlying data.
		/// </summary>
		/// <value>The data.</value>
		public override ElementSharedData Data => this._unitProperties;

		/// <summary>
		/// Gets the LES series of the unit.
		/// </summary>
		public LesSeries LesSeries => this.UnitProperties.Series;

		/// <summary>
		/// Gets the remote control.
		/// </summary>
		/// <value>The remote control.</value>
		public RemoteControlDevice RC => this._rc ??= new RemoteControlDevice(null, 0, 0, this.Cycle);

		/// <summary>
		/// Gets or sets the remote control group.
		/// </summary>
		/// <value>The remote control group.</value>
		public uint GroupName
		{
			get => this.RC.Group;
			set => this.RC.Group = value;
		}

		/// <summary>
		/// Gets a value indicating whether the unit is in rc group with a bus remote control.
		/// </summary>
		/// <value><c>true</c> if this instance is in rc group with a bus remote control; otherwise, <c>false</c>.</value>
		public bool IsInGroupWithBusRc
		{
			get
			{
				if (this.RC?.RCData?.Bus == true)
				{
					// Unit selber hat ein RC mit Bus
					return true;
				}

				// Without its own bus remote control, the unit counts as bus-controlled if any
				// known remote control with bus shares its group number.
				uint group = this.GroupName;
				return RemoteControlDevice.AllInstances.Any(rc => rc.RCData?.Bus == true && rc.Group == group);
			}
		}

		/// <summary>
		/// Gets or sets the adapted unit.
		/// </summary>
		/// <value>The adapted unit.</value>
		public IndoorUnitData? AdaptedUnit
		{
			get => this._adaptedUnit;

			set
			{
				this._adaptedUnit = value;
				this.UpdateContextMenu();
				this.LocalDataChanged();
				this.OnPropertyChanged(nameof(this.AdaptedUnit));
			}
		}

		/// <summary>
		/// Gets the amount of M-Net points.
		/// </summary>
		/// <value>The M-net points.</value>
		public double MNetPoints => this.UnitProperties?.MNetPoints ?? 0;

		/// <summary>
		/// Gets the bus to use for connecting.
		/// </summary>
		/// <value>The transmit bus.</value>
		public BusType Bus => BusType.InnerBus;

		/// <summary>
		/// Gets a value indicating whether this instance is VRF compatible.
		/// </summary>
		/// <value><c>true</c> if this instance is VRF compatible; otherwise, <c>false</c>.</value>
		public bool IsVrfCompatible => this.UnitProperties.Series == LesSeries.VRF;

		/// <summary>
		/// Gets a value indicating whether this instance is multisplit compatible.
		/// </summary>
		/// <value><c>true</c> if this instance is multisplit compatible; otherwise, <c>false</c>.</value>
		public bool IsMultisplitCompatible => this.UnitProperties.Series is LesSeries.M or LesSeries.MrSlim;

		/// <summary>
		/// Gets the series of the unit, e.g. V for VRF or S for SLim.
		/// </summary>
		/// <value>The series.</value>
		public override OutdoorUnitSeries Series => this.UnitProperties.Series switch
		{
			LesSeries.M or LesSeries.MrSlim => OutdoorUnitSeries.S,
			_ => OutdoorUnitSeries.All
		};

		/// <summary>
		/// Gets a string containing description message for this unit.
		/// </summary>
		/// <value>The description message.</value>
		public string? Description => $"{this.UnitProperties?.ModelName} / {this.Address?.Address}\n{this.CapacityDescription}";

		/// <summary>
		/// Gets or sets the capacity description.
		/// </summary>
		/// <value>The capacity description.</value>
		public string? CapacityDescription
		{
			get => this._capacityDescription;

			set
			{
				// Description is built from this value, so listeners are told about both.
				this._capacityDescription = value;
				this.OnPropertyChanged(nameof(this.CapacityDescription));
				this.OnPropertyChanged(nameof(this.Description));
			}
		}

		/// <summary>
		/// Gets the port at which incoming refrigerant lines can be connected.
		/// </summary>
		/// <value>The port connecting to the source.</value>
		public ConnectionPort PortIn { get; private set; }

		/// <inheritdoc/>
		public override bool CanHaveInstallationHeight => true;

		/// <inheritdoc/>
		public override double InstallationHeight =>
			double.IsNaN(this.ManualInstallationHeight) && this.UnitProperties is not null
				? this.UnitProperties.DefaultInstallationHeight
				: this.ManualInstallationHeight;

		/// <summary>
		/// Gets a boolean value whether the element is a wall unit or not.
		/// </summary>
		/// <value>Boolean value if the element is a wall unit or not.</value>
		public bool IsSingle => this.UnitProperties is not null && this.UnitProperties.IsSingle;

		/// <summary>
		/// Gets the area for inner control placements. Does not take grid margin into consideration.
		/// </summary>
		/// <value>The hit test area.</value>
		public override Geometry HitTestArea => new RectangleGeometry(new Rect(this.X, this.Y, 40 * this.ItemScale, 40 * this.ItemScale));

		/// <summary>
		/// Gets or sets the unit text.
		/// </summary>
		/// <value>The unit text.</value>
		public string? UnitText
		{
			get => this._unitText;

			set
			{
				this._unitText = value;
				this.OnPropertyChanged(nameof(this.UnitText));
			}
		}

		/// <summary>
		/// Gets or sets the model text.
		/// </summary>
		/// <value>The model text.</value>
		public string? ModelText
		{
			get => this._modelText;

			set
			{
				this._modelText = value;
				this.OnPropertyChanged(nameof(this.ModelText));
			}
		}

		/// <summary>
		/// Gets or sets the full name with dashes.
		/// </summary>
		/// <value>The full name with dashes.</value>
		public string? FullNameWithDashes
		{
			get => this._fullNameWithDashes;

			set
			{
				this._fullNameWithDashes = value;
				this.OnPropertyChanged(nameof(this.FullNameWithDashes));
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance has custom capacity.
		/// </summary>
		/// <value><c>true</c> if this instance has custom capacity; otherwise, <c>false</c>.</value>
		public bool HasCustomCapacity => this.UnitProperties.HasCustomCapacity;

		/// <summary>
		/// Gets or sets the capacity.
		/// </summary>
		/// <value>The capacity.</value>
		public double Capacity
		{
			// Only custom-capacity units have a range. Otherwise the catalogue capacity is
			// returned and the setter below ignores writes.
			get => this._capacityRange?.SelectedValue ?? this.UnitProperties.Capacity;

			set
			{
				if (!this.UnitProperties.HasCustomCapacity)
				{
					return;
				}

				this._capacityRange.SelectedValue = value;
				this.OnPropertyChanged(nameof(this.Capacity));
			}
		}

		/// <summary>
		/// Gets or sets the capacity heating.
		/// </summary>
		/// <value>The capacity heating.</value>
		public double CapacityHeating
		{
			get => this._capacityRangeHeating?.SelectedValue ?? this.UnitProperties.CapacityHeating;

			set
			{
				if (!this.UnitProperties.HasCustomCapacity)
				{
					return;
				}

				this._capacityRangeHeating.SelectedValue = value;
				this.OnPropertyChanged(nameof(this.CapacityHeating));
			}
		}

		/// <summary>
		/// Gets the unit accessories.
		/// </summary>
		/// <value>The unit accessories.</value>
		public ObservableCollection<UnitAccessory> UnitAccessories { get; }

		/// <summary>
		/// Erzeugt eine new instance of the <see cref="PlotElementIndoorUnit"/> class.
		/// </summary>
		/// <param name="unitProperties">Die unit properties.</param>
		/// <param name="cycle">Der cycle.</param>
		/// <param name="position">Die position.</param>
		public PlotElementIndoorUnit(IndoorUnitData unitProperties, CoolingCycle cycle, Point position)
			: base(cycle, true)
		{
			this.InitAddress(unitProperties);
			this.UnitAccessories = new ();
			this.X = position.X;
			this.Y = position.Y;
			this.UnitProperties = unitProperties;
			if (DesignToolInterface.IsAvailable)
			{
				DesignToolInterface.ResponseReceived += this.OnDesignToolInterfaceResponseReceived;
			}

			PlanManager.Instance.ViewOptionChanged += this.OnViewOptionChanged;

			this.OnCreated();
		}

		/// <summary>
		/// Erzeugt eine new instance of the <see cref="PlotElementIndoorUnit"/> class.
		/// </summary>
		/// <param name="uid">Die uid.</param>
		/// <param name="unitProperties">Die unit properties.</param>
		/// <param name="cycle">Der cycle.</param>
		/// <param name="position">Die position.</param>
		public PlotElementIndoorUnit(uint uid, IndoorUnitData unitProperties, CoolingCycle cycle, Point position)
				: base(uid, cycle, true)
		{
			this.InitAddress(unitProperties);
			this.UnitAccessories = new ();
			if (DesignToolInterface.IsAvailable)
			{
				DesignToolInterface.ResponseReceived += this.OnDesignToolInterfaceResponseReceived;
			}

			PlanManager.Instance.ViewOptionChanged += this.OnViewOptionChanged;
			this.X = position.X;
			this.Y = position.Y;
			this.UnitProperties = unitProperties;
			this.OnCreated();
		}

		/// <summary>
		/// Die init address.
		/// </summary>
		/// <param name="unitProperties">Die unit properties.</param>
		private void InitAddress(IndoorUnitData unitProperties)
		{
			// VRF units get a VRF address the user may change. All other series get a fixed
			// Foreigns address. Cycle.ControlSystem must be set before this runs.
			if (unitProperties.Series == LesSeries.VRF)
			{
				this.Address = new UnitAddress(this.Cycle.ControlSystem!.UId, LesSeries.VRF, AddressType.Indoor) { IsChangableByUser = true };
			}
			else
			{
				this.Address = new UnitAddress(this.Cycle.ControlSystem!.UId, LesSeries.Foreigns, AddressType.Indoor);
				this.Address.IsChangableByUser = false;
			}
		}

		/// <summary>
		/// Determines whether this instance can create address.
		/// </summary>
		/// <param name="cycle">The cycle.</param>
		/// <param name="unitProperties">Die unit properties.</param>
		/// <returns><c>true</c> if this instance can create address; otherwise, <c>false</c>.</returns>
		public static bool CanCreateAddress(CoolingCycle? cycle, IndoorUnitData? unitProperties)
		{
			// Without unit data there is nothing to address, so creation is allowed. Otherwise a
			// control system must exist and the series' pool must still have an address in 1 to
			// 50.
			if (unitProperties is null)
			{
				return true;
			}

			return cycle?.ControlSystem is not null
				&& (unitProperties.Series != LesSeries.VRF
					? UnitAddress.CanCreate(cycle.ControlSystem.UId, LesSeries.Foreigns, 1, 50)
					: UnitAddress.CanCreate(cycle.ControlSystem.UId, LesSeries.VRF, 1, 50));
		}

		/// <summary>
		/// Compares this instance to another object.
		/// </summary>
		/// <param name="obj">Das Vergleichsobjekt.</param>
		/// <returns>Integer.</returns>
		/// <exception cref="System.ArgumentException">Passiert bei ungültigen Übergabeparametern.</exception>
		public int CompareTo(object? obj)
		{
			// Units sort by remote-control group first, then by address. Any other object,
			// including null, throws.
			if (obj is PlotElementIndoorUnit compareUnit && compareUnit.RC != null && this.RC != null)
			{
				int comparisonResult = this.RC.Group.CompareTo(compareUnit.RC.Group);
				if (comparisonResult == 0)
				{
					return this.Address.Address.CompareTo(compareUnit.Address.Address);
				}
				else
				{
					return comparisonResult;
				}
			}
			else
			{
				throw new ArgumentException("Object is not a PlotElementIndoorUnit");
			}
		}

		#region Element interaction logic

		/// <summary>
		/// Initialize the element's properties based on the element type.
		/// </summary>
		protected override void InitElementProperties()
		{
			this.IsCopyPasteEnabled = true;
			this.HasHiResImage = true;
			this.HasManualEntry = true;
			this.HasEditableProperties = true;
		}

		/// <summary>
		/// Erzeugt a dispose overriden hook which can be overriden by children to perform additional cleanup actions.
		/// </summary>
		protected override void CleanupOverride()
		{
			base.CleanupOverride();
			// The handlers hang on static and singleton events. Removing them lets the element be
			// collected, and removing one that was never added is harmless.
			DesignToolInterface.ResponseReceived -= this.OnDesignToolInterfaceResponseReceived;
			PlanManager.Instance.ViewOptionChanged -= this.OnViewOptionChanged;
			this.CleanupMenuItems();

			// The remote control is cleaned up only when it carries its own data.
			if (this.HasOwnRC())
			{
				this.RC.Cleanup();
			}
		}

		#region Component creation

		/// <summary>
		/// Erzeugt component children.
		/// </summary>
		public override void InitElementComponents()
		{
			base.InitElementComponents();

			// Template
			this.AddTemplate("PlotShapeDevice");

			// port ids
			this.PortIn = new ConnectionPort(++this._currentPortId, this, ConnectionType.ToAncestors);
			this.RegisterPort(this.PortIn);
		}

		#region Addresses

		/// <summary>
		/// Retrieves all addresses this element is using.
		/// </summary>
		/// <returns>A list of addresses.</returns>
		protected override IEnumerable<UnitAddress> GetAllAddressesOverride()
		{
			// Only the remote control's address is reported here.
			if (this.RC?.RCAddress != null)
			{
				yield return this.RC.RCAddress;
			}
		}
		#endregion

		#endregion
		#region Context menu handling

		/// <summary>
		/// Creates the custom context menu entries.
		/// </summary>
		/// <returns>List&lt;MenuItem&gt;.</returns>
		protected override List<MenuItem> CreateCustomContextMenuEntries()
		{
			List<MenuItem> menuItems = base.CreateCustomContextMenuEntries();
			this._capacityContextMenuItem = new MenuItem
			{
				SnapsToDevicePixels = true,
				Header = Properties.Resources.Translation_Capacity,
				IsEnabled = false,
			};
			menuItems.Add(this._capacityContextMenuItem);

			return menuItems;
		}

		/// <summary>
		/// Update context menu.
		/// </summary>
		private void UpdateContextMenu()
		{
			// The menu entry exists only after CreateCustomContextMenuEntries has run. Before
			// that, changes to the unit data leave the menu alone. Adapter units get no
			// alternatives.
			if (this._capacityContextMenuItem is not null)
			{
				var unitData = this.UnitProperties;
				if (unitData is not null && !unitData.IsAdapter)
				{
					// Old entries are unhooked and removed first so repeated updates don't stack
					// handlers or duplicate entries.
					this.CleanupMenuItems();
					{
						foreach (IndoorUnitData item in UnitDataProvider.GetIndoorUnits(unitData.UnitName, unitData.ModelName, unitData.PipeSystemType, unitData.PipingCode, true))
						{
							MenuItem menuItem = new MenuItem
							{
								SnapsToDevicePixels = true,
								Header = $"{item.PipingCode}{item.Code} ({(item.HasCustomCapacity ? $"{item.MinCapacity}-{item.MaxCapacity} / {item.CapacityHeating}-{item.MaxHeatingCapacity}" : $"{item.Capacity} / {item.CapacityHeating}")} {Properties.Resources.Unit_KW})",
								CommandTarget = this,
								CommandParameter = item,
								IsCheckable = true,
								IsChecked = unitData.ProductCode == item.ProductCode,
							};
							menuItem.Click += this.OnCapacityContextMenuItem_Click;

							this._capacityContextMenuItem.Items.Add(menuItem);
						}
					}

					// The entry is greyed out when the catalogue returns no alternatives.
					this._capacityContextMenuItem.IsEnabled = this._capacityContextMenuItem.HasItems;
				}
			}
		}

		/// <summary>
		/// Cleanup menu items.
		/// </summary>
		private void CleanupMenuItems()
		{
			if (this._capacityContextMenuItem is not null)
			{
				foreach (MenuItem item in this._capacityContextMenuItem.Items.OfType<MenuItem>())
				{
					item.Click -= this.OnCapacityContextMenuItem_Click;
				}

				this._capacityContextMenuItem.Items.Clear();
			}
		}

		/// <summary>Ereignismethode, die aufgerufen wird, wenn das ContextMenuOpening-Ereignis an diesem Element ausgelöst wird.</summary>
		/// <param name="e">Die Ereignisdaten.</param>
		/// <inheritdoc/>
		protected override void OnContextMenuOpening(ContextMenuEventArgs e)
		{
			base.OnContextMenuOpening(e);

			// Placement rules depend on the current floor and cycle, so each alternative is
			// re-checked every time the menu opens rather than when it is built.
			foreach (MenuItem item in this._capacityContextMenuItem.Items.OfType<MenuItem>())
			{
				if (item.CommandParameter is IndoorUnitData data)
				{
					item.IsEnabled = PlanValidator.CanPlaceIndoorUnitInFloor(this.Cycle, this.ParentFloor, data, true);
				}
			}
		}

		/// <summary>
		/// Called on capacity context menu item click.
		/// Dieser Ereignishandler ändert nur die Innengeräte dieses Plots! und löst CapacityChanged für jedes Gerät aus.
		/// </summary>
		/// <param name="sender">Das sender-Objekt.</param>
		/// <param name="e">Die e.</param>
		private void OnCapacityContextMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// CommandTarget guards against entries belonging to another element. Picking the
			// current product code does nothing.
			if (sender is MenuItem item && item.CommandTarget == this && item.CommandParameter is IndoorUnitData)
			{
				IndoorUnitData unitData = (IndoorUnitData)item.CommandParameter;
				if (this.UnitProperties.ProductCode != unitData.ProductCode)
				{
					this.UnitProperties = (IndoorUnitData)item.CommandParameter;
					this.LocalDataChanged();
				}
			}
		}
		#endregion

		/// <summary>
		/// Determines whether wheter this element can connect to another element at a given port.
		/// </summary>
		/// <param name="portLocal">The local port.</param>
		/// <param name="portRemote">The remote port.</param>
		/// <returns><c>true</c> if this element can connect at the given port; otherwise, <c>false</c>.</returns>
		public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
		{
			PlotElement remoteElement = portRemote.ParentElement;
			if (remoteElement is null)
			{
				return false;
			}

			if (!this.CanGenerallyConnectTo(remoteElement))
			{
				return false;
			}

			// A sub-connector stands in for the element on its far side, and the checks below run
			// against that element. A sub-connector with nothing on the far side is accepted
			// without the further checks.
			if (remoteElement is PlotElementExternalSubConnector subConnector)
			{
				var sbcRemoteElement = subConnector.RemoteElementOnRemoteSubConnectorElement;
				if (sbcRemoteElement is null)
				{
					return true;
				}

				remoteElement = sbcRemoteElement;
			}

			// Indoor units never pipe directly into other indoor units.
			if (remoteElement is PlotElementIndoorUnit)
			{
				return false;
			}

			// The cycle's outdoor unit gets a veto on whether this unit fits in its branch.
			PlotElementOutdoorUnit? outerUnit = this.Cycle.OutdoorUnit;
			if (outerUnit != null && !outerUnit.AcceptsElementInBranch(this, outerUnit.PortOut))
			{
				return false;
			}

			// The ports are swapped so the remote element judges the link from its own side. Both
			// sides must agree.
			return remoteElement.CanConnect(portRemote, portLocal);
		}

		/// <summary>
		/// Determines whether this element can connect in principle to another plot element.
		/// </summary>
		/// <param name="plotElement">Das Plotelement.</param>
		/// <returns>Connectable or not.</returns>
		public bool CanGenerallyConnectTo(PlotElement plotElement)
		{
			// A branch box counts whether it is attached directly or reached through a
			// sub-connector.
			bool isParentPlotElementABranchBox = plotElement is PlotElementBranchBox || plotElement is PlotElementExternalSubConnector { RemoteElementOnRemoteSubConnectorElement: PlotElementBranchBox };

			// Multisplit units need a branch box and VRF units must not have one. Other series
			// skip this rule. A refusal also shows a pointer message to the user.
			if (this.IsMultisplitCompatible)
			{
				if (!isParentPlotElementABranchBox)
				{
					PointerMessage.SetMessage(Properties.Resources.Warning_MultisplitIndoorUnitMustBeConnectedToBranchBox, Properties.Resources.Title_CannotConnectPipe);
					return false;
				}
			}
			else if (this.IsVrfCompatible)
			{
				if (isParentPlotElementABranchBox)
				{
					PointerMessage.SetMessage(Properties.Resources.Warning_CannotConnectVRFIndoorUnitToBranchBox, Properties.Resources.Title_CannotConnectPipe);
					return false;
				}
			}

			// Single units connect only to an element whose data is outdoor unit data. If the unit
			// lists required outdoor units, the target must be one of them.
			if (this.UnitProperties.IsSingle)
			{
				OutdoorUnitData? outerUnit = plotElement.Data as OutdoorUnitData;
				if (outerUnit is null)
				{
					return false;
				}

				if (this.UnitProperties.RequiresSpecialOutdoorUnits)
				{
					bool validOuterUnit = this.UnitProperties.RequiredOutdoorUnits.Contains(outerUnit);
					return validOuterUnit;
				}
			}

			return true;
		}

		/// <summary>
		/// Gets the children referenced by this element.
		/// </summary>
		/// <returns>An enumeration of the element's children.</returns>
		public override IEnumerable<PlotChild> GetChildren() => Enumerable.Empty<PlotChild>();

		/// <summary>
		/// Gets the unit's parent.
		/// </summary>
		/// <param name="initiatorElements">The elements initiating the lookup for passing them to <see cref="PlotElement.CanConnect(ConnectionPort, ConnectionPort)"/>.</param>
		/// <returns>The parent element or null if no connection is attached.</returns>
		public override PlotElement? GetParentElement(List<PlotElement> initiatorElements) => this.PortIn?.RemoteElement;

		/// <summary>
		/// Determines whether the current element is part of a valid line system, i.e. something is connected to tha port.
		/// </summary>
		/// <returns>A value indicating whether this element is valid.</returns>
		public override bool IsValidBranch() => true;

		/// <summary>
		/// Gets the branch's total load.
		/// </summary>
		/// <param name="totalLoad">Total load of the branch.</param>
		protected override void GetBranchLoadOverride(CalculationData totalLoad)
		{
			// A unit may be reached more than once while a branch is walked. Only the first visit
			// adds its capacities, so each unit counts once per CalculationData.
			if (!totalLoad.PlotElements.Contains(this))
			{
				// avoid duplicate entries
				totalLoad.PlotElements.Add(this);

				// Each of the three corrected values stays NaN when the server is validating, has
				// no response, has no result for this cycle, or has no entry for this element's
				// uid. NaN is the "no corrected value" marker that the tooltip and totals test
				// for.
				this.GetUnitCapacityValues(out double cooling, out double coolingCorrected, out double coolingSensible, out double heating, out double heatingCorrected, out uint code);
				totalLoad.AddValues(cooling, coolingCorrected, coolingSensible, heating, heatingCorrected, code);
			}
		}

		/// <summary>
		/// When a foreign unit is adapted, its data drives capacities, code and model text instead
		/// of the placed unit's own data.
		/// </summary>
		private IndoorUnitData GetPerformanceIndoorUnitData() => this.AdaptedUnit ?? this.UnitProperties;

		/// <summary>
		/// Gets the unit's capacity values.
		/// </summary>
		/// <param name="cooling">Kühlkapazität.</param>
		/// <param name="coolingCorrected">Kühlkapazität korregiert.</param>
		/// <param name="coolingSensible">Sensible Kühlkapazität.</param>
		/// <param name="heating">Heizkapazität.</param>
		/// <param name="heatingCorrected">Heizkapazität korregiert.</param>
		/// <param name="code">Kapazitätsschlüssel.</param>
		protected void GetUnitCapacityValues(out double cooling, out double coolingCorrected, out double coolingSensible, out double heating, out double heatingCorrected, out uint code)
		{
			IndoorUnitData data = this.GetPerformanceIndoorUnitData();
			cooling = data.Capacity;
			heating = data.CapacityHeating;
			code = data.Code;

			if (DesignToolInterface.IsAvailable)
			{
				if (DesignToolInterface.IsValidating)
				{
					coolingCorrected = double.NaN;
					coolingSensible = double.NaN;
					heatingCorrected = double.NaN;
					return;
				}

				DesignToolResponse? response = DesignToolInterface.Response;
				if (response != null)
				{
					// get capacities corrected by ref system depending on the element uid
					RefSystemResult? refSystem = response.RefSystems.FirstOrDefault(r => r.Id == this.CycleId);
					// When refSystem is null the null-conditional skips the call and leaves the
					// out values unassigned, so the NaN assignments below are needed on every path
					// that doesn't return.
					if (refSystem?.GetUnitCapacityValues(this.ElementUid, out coolingCorrected, out coolingSensible, out heatingCorrected) == true)
					{
						return;
					}
				}
			}

			coolingCorrected = double.NaN;
			coolingSensible = double.NaN;
			heatingCorrected = double.NaN;
		}

		/// <summary>
		/// Notify change of data locally.
		/// </summary>
		private void LocalDataChanged()
		{
			// The upstream element is told first so it can recompute from the new data before this
			// element's texts refresh and its change event fires. PortIn must already exist here;
			// it is created in InitElementComponents.
			if (this.PortIn.RemoteElement is not null)
			{
				this.PortIn.RemoteElement.OnRemoteElementChanged(this);
			}

			this.SetModelText();
			this.SetAdditionalDescription();
			this.FireElementChangedEvent();
		}
		#endregion

		#region Element style

		/// <summary>
		/// Set the unit's image.
		/// </summary>
		private void SetImage()
		{
			// The image is only set once the template has supplied the image part. An IOException
			// while loading is logged and the old image stays. Other exceptions propagate.
			if (this._img != null && this.UnitProperties.ImageSource != null)
			{
				BitmapImage b = new BitmapImage();
				try
				{
					b.BeginInit();
					b.UriSource = new Uri(this.UnitProperties.ImageSource, UriKind.RelativeOrAbsolute);
					b.EndInit();
					this._img.Source = b;
					this._img.UpdateLayout();
				}
				catch (IOException ex)
				{
					Tracer.AddMessage(ex.Message, TracingCategories.Debug);
				}
			}
		}

		/// <summary>
		/// Set the unit's additional textual description.
		/// </summary>
		private void SetModelText()
		{
			var data = this.GetPerformanceIndoorUnitData();
			// For example, piping code "P" with code 25 gives "P25". The text is "?" when there is
			// no data.
			this.ModelText = data is not null ? $"{data.PipingCode}{data.Code}" : "?";
		}

		private void SetAdditionalDescription()
		{
			if (this.UnitProperties is null)
			{
				return;
			}

			PlanManager planManager = PlanManager.Instance;
			List<string> outputTexts = [];

			// Lines appear in this order: nominal, corrected, labeling. Within each, the combined
			// cooling-and-heating option wins over the single ones. "0.##" trims trailing zeros,
			// so 2.80 shows as "2.8" and 3.456 as "3.46".
			if (planManager.IsActiveViewOption(ViewOption.NominalCapacity))
			{
				// nominale Kühl-/Heizleistung anzeigen
				if (planManager.IsActiveViewOption(ViewOption.CoolingAndHeatingCapacity))
				{
					outputTexts.Add($"{this.UnitProperties.Capacity:0.##} / {this.UnitProperties.CapacityHeating:0.##}");
				}
				else if (planManager.IsActiveViewOption(ViewOption.CoolingCapacity))
				{
					outputTexts.Add($"{this.UnitProperties.Capacity:0.##}");
				}
				else if (planManager.IsActiveViewOption(ViewOption.HeatingCapacity))
				{
					outputTexts.Add($"{this.UnitProperties.CapacityHeating:0.##}");
				}
			}

			// Corrected values show only while the calculation server interface exists. A
			// placeholder stands in while it validates or starts.
			if (planManager.IsActiveViewOption(ViewOption.CorrectedCapacity) && DesignToolInterface.IsAvailable)
			{
				// korrigierte Kühl-/Heizleistung anzeigen
				if (DesignToolInterface.IsValidating)
				{
					outputTexts.Add("wird berechnet ...");
				}
				else if (DesignToolInterface.ServerState == DesignToolServerState.Starting)
				{
					outputTexts.Add("wird berechnet ...");
				}
				else
				{
					this.GetUnitCapacityValues(out double cooling, out double coolingCorrected, out double coolingSensible, out double heating, out double heatingCorrected, out uint code);
					if (planManager.IsActiveViewOption(ViewOption.CoolingAndHeatingCapacity))
					{
						outputTexts.Add($"{coolingCorrected:0.##} / {heatingCorrected:0.##}");
					}
					else if (planManager.IsActiveViewOption(ViewOption.CoolingCapacity))
					{
						outputTexts.Add($"{coolingCorrected:0.##}");
					}
					else if (planManager.IsActiveViewOption(ViewOption.HeatingCapacity))
					{
						outputTexts.Add($"{heatingCorrected:0.##}");
					}
				}
			}

			if (planManager.IsActiveViewOption(ViewOption.Description) && !string.IsNullOrEmpty(this.Labeling))
			{
				outputTexts.Add(this.Labeling ?? string.Empty);
			}

			// With no active options, the description is an empty string.
			this.CapacityDescription = string.Join("\n", outputTexts);
		}
		#endregion

		#region Remote control logic

		/// <summary>
		/// Determines whether the unit has its own remote control.
		/// </summary>
		/// <returns>A value indicating whether this instance has remote control.</returns>
		public bool HasOwnRC() => this.RC is not null && this.RC.HasData();

		/// <summary>
		/// Determines whether the unit is in rc group.
		/// </summary>
		/// <returns>A value indicating whether the unit is in rc group.</returns>
		public bool IsInRCGroup() => this.RC is not null && this.RC.Group != 0;
		#endregion

		/// <summary>
		/// Implementierung des UpdatePrintStyle.
		/// </summary>
		protected override void UpdatePrintStyle()
		{
			base.UpdatePrintStyle();

			if (this._tBlockDescription != null)
			{
				// Print mode forces the description visible at a smaller font and refreshes its
				// text. Screen mode only restores the font size.
				if (this._printStyleEnabled)
				{
					this._tBlockDescription.Visibility = Visibility.Visible;
					this._tBlockDescription.FontSize = 6;
					this.SetAdditionalDescription();
				}
				else
				{
					this._tBlockDescription.FontSize = 8;
				}
			}
		}

		/// <summary>
		/// Gets all data of this element and the data of all other element subsystems.
		/// </summary>
		/// <returns>An enumeration of all data.</returns>
		public override IEnumerable<ElementSharedData> GetSelfAndChildrenData()
		{
			yield return this.Data;

			// Remote-control data is included only for a unit with its own remote control.
			if (this.HasOwnRC())
			{
				yield return this.RC.Data;
			}
		}

		/// <summary>
		/// OnApplyTemplate ist bei der Template-Verarbeitung wirksam.
		/// </summary>
		/// <inheritdoc/>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			this.SetModelText();
			if (this.UnitProperties != null)
			{
				this.UnitText = this.UnitProperties.UnitName;
				this.FullNameWithDashes = this.UnitProperties.FullName;
			}

			// Template parts are found by name. If the template lacks one, the field stays null
			// and the image or description step is skipped.
			this._tBlockDescription = this.Template.FindName("tplTextBlockDescription", this) as TextBlock;
			this._img = this.Template.FindName("tplImage", this) as Image;
			this.SetImage();
			this.PortPanel?.Children.Add(this.PortIn);
		}

		/// <summary>
		/// Tätigkeiten beim Laden initialisieren.
		/// </summary>
		protected override void OnLoad()
		{
			base.OnLoad();

			// connect to canvas
			if (this.PortPanel != null)
			{
				// 20, 20 is the centre of the unscaled 40 × 40 element area.
				this.PortIn.InnerPosition = new Point(20, 20);
			}

			this.SetAdditionalDescription();
		}

		/// <summary>
		/// Hook method to process housekeeping tasks after the address number has changed.
		/// </summary>
		protected override void OnAddressNumberChangedOverride()
		{
			if (this.RC is not null)
			{
				// The remote control keeps a copy of the parent unit's address number, so it is
				// synced before the description refreshes.
				this.RC.ParentIndoorUnitAddressNumber = this.AddressNumber;
			}

			this.SetAdditionalDescription();
		}

		private void OnDesignToolInterfaceResponseReceived(object? sender, EventArgs e)
		{
			this.SetAdditionalDescription();
		}

		protected override void PortConnected(object? sender, ConnectionPortEventArgs e)
		{
			base.PortConnected(sender, e);
			// Connecting a water unit switches the attached connection to water piping.
			if (e.Port == this.PortIn && this.UnitProperties.PipeSystemType == PipeSystemType.Water)
			{
				// change pipe system type of connection if needed
				this.PortIn.Connection!.PipeSystemType = PipeSystemType.Water;
			}
		}

		/// <summary>
		/// Sets the Tooltip.
		/// </summary>
		protected override void OnToolTip()
		{
			KPToolTip resultToolTip = new ();
			resultToolTip.Headline = Properties.Resources.Translation_IndoorUnit;
			string resultBody = string.Empty;

			if (this.UnitProperties != null)
			{
				// For an adapted unit the tooltip lists both the placed unit and the foreign unit,
				// and it shows no branch load.
				if (this.AdaptedUnit is not null)
				{
					resultBody += $"{Properties.Resources.Translation_Name}:\t\t{this.UnitProperties.UnitName} \n{Properties.Resources.Translation_Model}:\t\t{this.UnitProperties.ModelName} \n\nForeign Unit: \n{Properties.Resources.Translation_Name}:\t\t{this.AdaptedUnit.UnitName} \n{Properties.Resources.Translation_Model}:\t\t{this.AdaptedUnit.ModelName} \n{Properties.Resources.Translation_CapacityCode}:\tP {this.AdaptedUnit.Code} \n{Properties.Resources.Translation_CoolingCapacity}:\t{this.AdaptedUnit.Capacity.ToString("0.##")} {Properties.Resources.Unit_KW} \n{Properties.Resources.Translation_HeatingCapacity}:\t{this.AdaptedUnit.CapacityHeating.ToString("0.##")} {Properties.Resources.Unit_KW} \n\n{Properties.Resources.Translation_Labeling}:\t{this.Labeling}";
				}
				else
				{
					CalculationData load = this.GetBranchLoad();

					// Each corrected line is left out while its value is NaN.
					string cooling = !double.IsNaN(load.TotalCoolingCapacityCorrected) ? $"\n{Properties.Resources.Translation_CoolingCapacityCorrected}:\t{load.TotalCoolingCapacityCorrected.ToString("0.##")} {Properties.Resources.Unit_KW}" : string.Empty;
					string sensibleCooling = !double.IsNaN(load.TotalCoolingSensibleCapacity) ? $"\n{Properties.Resources.Translation_CoolingSensibleCapacity}:\t{load.TotalCoolingSensibleCapacity.ToString("0.##")} {Properties.Resources.Unit_KW}" : string.Empty;
					string heating = !double.IsNaN(load.TotalHeatingCapacityCorrected) ? $"\n{Properties.Resources.Translation_HeatingCapacityCorrected}:\t{load.TotalHeatingCapacityCorrected.ToString("0.##")} {Properties.Resources.Unit_KW}" : string.Empty;
					resultBody += $"{Properties.Resources.Translation_Name}:\t\t\t{this.UnitProperties.UnitName} \n{Properties.Resources.Translation_Model}:\t\t\t{this.UnitProperties.ModelName} \n{Properties.Resources.Translation_CapacityCode}:\t\t{this.UnitProperties.PipingCode} {this.UnitProperties.Code} \n\n{Properties.Resources.Translation_CoolingCapacity}:\t\t{load.TotalCoolingCapacity.ToString("0.##")} {Properties.Resources.Unit_KW}{cooling}{sensibleCooling}\n\n{Properties.Resources.Translation_HeatingCapacity}:\t\t{load.TotalHeatingCapacity.ToString("0.##")} {Properties.Resources.Unit_KW}{heating}{(this.UnitProperties.PipeSystemType == PipeSystemType.Water ? $"\nWassermenge:\t\t{this.UnitProperties.WaterAmount} l" : string.Empty)}\n\n{Properties.Resources.Translation_Labeling}:\t\t{this.Labeling}";
				}
			}

			// show addresses
			if (this.Address != null)
			{
				resultBody += $"\n{Properties.Resources.Translation_Address}:\t\t\t{this.Address.Address}";
			}

			// M-Net Punkte
			resultBody += $"\n{Properties.Resources.Translation_MNetPoints}:\t\t{this.MNetPoints}";

			if (this.RC is not null)
			{
				var group = this.RC.Group;
				var rcData = this.RC.RCData;
				resultBody += $"\n\n{Properties.Resources.Translation_DeviceRemoteControl} \n{Properties.Resources.Translation_OwnRemoteControl}:\t\t";
				if (rcData is not null)
				{
					resultBody += $"{rcData.RCName} \n";
					if (group != 0)
					{
						resultBody += $"{Properties.Resources.Translation_Group}:\t\t\t{group}";
					}
					else
					{
						resultBody += $"{Properties.Resources.Translation_Group}:\t\t\t{Properties.Resources.Translation_none} !";
					}
				}
				else
				{
					resultBody += $"{Properties.Resources.Translation_none} \n";
					if (group != 0)
					{
						resultBody += $"{Properties.Resources.Translation_Group}:\t\t\t{group}";
					}
				}
			}

			resultToolTip.Body = resultBody;

			this.ToolTip = resultToolTip;
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);
			// Labeling is part of the description text, so a change to it rebuilds the
			// description.
			if (propertyName == nameof(this.Labeling))
			{
				this.SetAdditionalDescription();
			}
		}

		#region Common
		/// <summary>
		/// Gibt a string that represents the object.
		/// </summary>
		/// <returns>Eine string that represents the object.</returns>
		public override string ToString()
		{
			return $"{base.ToString()}, Title: {this.UnitProperties.UnitName}, ImageSource: {this.UnitProperties.ImageSource}";
		}

		/// <summary>
		/// Gibt a cloned element at a point.
		/// </summary>
		/// <param name="p">The point.</param>
		/// <returns>Element.</returns>
		public override PlotElement CloneAtPoint(Point p)
		{
			// The private constructor is used here. Cycle and AdaptedUnit are copied onto the
			// clone after it is built.
			return new PlotElementIndoorUnit(this.UnitProperties, p) { Cycle = this.Cycle, AdaptedUnit = this.AdaptedUnit };
		}

		/// <summary>
		/// Called if view options changed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">Die e.</param>
		private void OnViewOptionChanged(object? sender, EventArgs e)
		{
			this.SetAdditionalDescription();
		}
		#endregion

		/// <summary>
		/// Finalizes an instance of the <see cref="PlotElementIndoorUnit"/> class.
		/// </summary>
		~PlotElementIndoorUnit()
		{
			this.Address = null;
		}
	}
}
