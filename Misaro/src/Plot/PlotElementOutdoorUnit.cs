/*
 * Represents an outdoor unit on the plot. It holds the selected OutdoorUnitData and derives its
 * texts, image and description label from it. For models with base units, it builds one
 * non-rendered child outdoor-unit element per base unit, and their addresses take the place of its
 * own. The single outgoing port drives everything else: connection checks may swap the model for a
 * fitting one, IsValidBranch checks capacity, unit count and pipe lengths per series before
 * handing over to the connected element, and every connect or disconnect reruns UpdateAllChildren.
 * That method recomputes pipe diameters down the branch and steps up liquid diameters past a
 * length threshold. Transmission boosters come from the M-Net points of inner-bus devices, and
 * design-tool responses refresh the corrected capacities in the label.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Misaro.BlackBoxCommunication;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Hvrf;
using Misaro.Tracing;

namespace Misaro.Plot
{
	/// <summary>
	///     Dieses Klasse repräsentiert ein Außengerät                                 
	/// </summary>
	public class PlotElementOutdoorUnit : PlotElement, IMNetDevice
	{
		#region Fields
		/// <summary>
		/// NaN means no custom multiplier is set. The setter only accepts NaN or a value inside the
		/// model's min/max range.
		/// </summary>
		private double _customCapacityMultiplier = double.NaN;


		/// <summary>
		///     Das Label, welches das Außengerät repräsentiert. (bei T-Stücken gibt es 2, beim Multi-T-Stück gibt es noch weitere Instanzen
		/// </summary>
		private TextBlock _tBlockDescription;
		/// <summary>
		/// Resolved from the template part "tplImage" in OnApplyTemplate. SetImage does nothing
		/// while this is null.
		/// </summary>
		private Image _img;
		/// <summary>
		/// Null until CreateBaseUnits first runs. After that the same list is cleared and refilled
		/// on each model change.
		/// </summary>
		private List<PlotElementOutdoorUnit> _baseUnits;

		private string _unitText;
		private string _modelText;

		private string _fullNameWithDashes;

		/// <summary>
		///     Die Leitungslänge von Außengerät zum ersten Abzweig.
		/// </summary>
		private double _pipeA;

		/// <summary>
		///     Die Leitungslänge vom ersten Abzweig zum Innengerät 1 oder 2B1.
		/// </summary>
		private double _pipeB;

		/// <summary>
		///     Die Leitungslänge vom ersten Abzweig zum Innengerät B oder 2B2.
		/// </summary>
		private double _pipeC;

		/// <summary>
		///     Die Leitungslänge vom zweiten Abzweig zum Innengerät 3A oder B1.
		/// </summary>
		private double _pipeD;

		/// <summary>
		///     Die Leitungslänge vom dritten Abzweig zum Innengerät B2.
		/// </summary>
		private double _pipeE;

		/// <summary>
		///     Die Anzahl der Abbiegungen am Punkt A
		/// </summary>
		private uint _bendA;

		/// <summary>
		///     Die Anzahl der Abbiegungen am Punkt B
		/// </summary>
		private uint _bendB;

		/// <summary>
		///     Die Anzahl der Abbiegungen am Punkt C
		/// </summary>
		private uint _bendC;

		/// <summary>
		///     Die Anzahl der Abbiegungen am Punkt D
		/// </summary>
		private uint _bendD;

		/// <summary>
		///     Die Anzahl der Abbiegungen am Punkt E
		/// </summary>
		private uint _bendE;

		/// <summary>
		/// May be null. The UnitProperties getter hides this behind OutdoorUnitData.Empty, while
		/// Data returns the raw field.
		/// </summary>
		private OutdoorUnitData _unitProperties;
		#endregion

		#region Properties
		#region public specific

        /// <summary>
        /// Assigning the same reference returns early, so base units are not rebuilt needlessly.
        /// The value is dereferenced at once, so it must not be null. Texts, label, image and
        /// colours are set first, then CreateBaseUnits replaces the base units, and only then are
        /// the change events raised.
        /// </summary>
        public OutdoorUnitData UnitProperties
        {
            get => _unitProperties ?? OutdoorUnitData.Empty;
            set
            {
                if (ReferenceEquals(_unitProperties, value))
                {
                    return;
                }

                _unitProperties = value;
                UnitText = value.ModelName;
                ModelText = value.ModelSuffix;
                FullNameWithDashes = $"{value.ModelName}-{value.Efficiency}{value.Code}-{value.ModelSuffix}";

                SetAdditionalDescription();
                SetImage();
                UpdateTextColors();

                CreateBaseUnits();
                RaiseUnitPropertiesChanged(this);

                OnPropertyChanged(nameof(UnitProperties));
            }
        }

        public override bool IsLogicalElement => true;

        /// <summary>
        /// Unlike UnitProperties, this can be null because it returns the field without the Empty
        /// fallback.
        /// </summary>
        public override ElementSharedData Data => _unitProperties;

        public string UnitText
		{
			get => _unitText;
			set
			{
				_unitText = value;
				OnPropertyChanged(nameof(UnitText));
			}
		}
		public string ModelText
		{
			get => _modelText;
			set
			{
				_modelText = value;
				OnPropertyChanged(nameof(ModelText));
			}
		}
		public string FullNameWithDashes
		{
			get => _fullNameWithDashes;
			set
			{
				_fullNameWithDashes = value;
				OnPropertyChanged(nameof(FullNameWithDashes));
			}
		}

		/// <summary>
		/// Read through IMNetDevice by GetTransmissionBoosters when summing points over the branch.
		/// </summary>
		public double MNetPoints => UnitProperties?.MNetPoints ?? 0d;

		/// <summary>
		///     Gets the bus, the device is connected to (only for positioning elements, such as outdoor units)
		/// </summary>
		public BusType Bus => BusType.Root;
		#endregion

		public HashSet<Guid> PipesToIncrease { get; }

		/// <summary>
		///     Bei Leitungsverlängerung muss diese Eigenschaft verwendet werden um sich die Position des Außengeräts zu markieren.
		/// </summary>
		public ConnectionPort PortOut { get; private set; }

		/// <summary>
		/// True only after CreateBaseUnits has added at least one base unit.
		/// </summary>
		public bool HasBaseUnits => BaseUnits != null && BaseUnits.Any();

		/// <inheritdoc />
		public override UnitAddress Address
		{
			// With base units, the first base unit's address acts as this unit's address. The
			// setter writes there as well, and CreateBaseUnits empties base.Address in that case.
			get => HasBaseUnits ? BaseUnits.First().Address : base.Address;
			protected set
			{
				if (HasBaseUnits)
				{
					BaseUnits.First().Address = value;
				}
				else
				{
					base.Address = value;
				}
				OnPropertyChanged("Address");
                OnAddressNumberChanged();
            }
		}

		/// <summary>
		/// Yields one address per base unit, or a one-element list with the unit's own address.
		/// </summary>
		public IEnumerable<UnitAddress> Addresses
		{
			get
			{
				if (HasBaseUnits)
				{
					return BaseUnits.Select(u => u.Address);
				}

				return new List<UnitAddress> { Address };
			}
		}

		public override OutdoorUnitSeries Series => UnitProperties.Series;

		public override bool CanHaveInstallationHeight => true;

		/// <summary>
		/// An unset (NaN) manual height counts as 0.
		/// </summary>
		public override double InstallationHeight => double.IsNaN(ManualInstallationHeight) ? 0 : ManualInstallationHeight;

		public List<PlotElementOutdoorUnit> BaseUnits => _baseUnits;

		public double CustomCapacityMultiplier
		{
			get => _customCapacityMultiplier;
			set
			{
				// Out-of-range values are silently ignored and the old value is kept. For example,
				// with min 0.5 and max 1.3, setting 1.5 changes nothing, while setting NaN always
				// clears the multiplier.
				if (double.IsNaN(value) || UnitProperties != null && value >= UnitProperties.CustomCapacityMultiplierMin && value <= UnitProperties.CustomCapacityMultiplierMax)
				{
					_customCapacityMultiplier = value;
				}
			}
		}
		public bool HasCustomCapacityMultiplier => !double.IsNaN(CustomCapacityMultiplier);
		#endregion

		#region public Properties (R2)
		/// <summary>
		/// A fixed 40×40 square from X,Y. OnLoad places the port at its centre (20,20).
		/// </summary>
		public override Geometry HitTestArea => new RectangleGeometry(new Rect(X, Y, 40, 40));

		/// <summary>
		/// Uses the connector length of the first logical child, which is the pipe to the first
		/// branch. Returns 0 when that child has no connector.
		/// </summary>
		private double GetDistanceBetweenOutdoorUnitAndFirstBranch()
		{
			var firstChild = GetLogicalChildren().FirstOrDefault();
			return firstChild.Connector?.Length ?? 0;
		}

        public double PipeA
		{
			// Without base units, the length is read from the drawn pipe and the stored value is
			// not used.
			get => HasBaseUnits ? _pipeA : GetDistanceBetweenOutdoorUnitAndFirstBranch();
			set
			{
				_pipeA = value;
				OnPropertyChanged("PipeA");
			}
		}

		public double PipeB
		{
			get => _pipeB;
			set
			{
				_pipeB = value;
				OnPropertyChanged("PipeB");
			}
		}

		public double PipeC
		{
			// With exactly two base units, the drawn pipe to the first branch is reported as C
			// instead of the stored value.
			get => HasBaseUnits && BaseUnits.Count == 2 ? GetDistanceBetweenOutdoorUnitAndFirstBranch() : _pipeC;
			set
			{
				_pipeC = value;
				OnPropertyChanged("PipeC");
			}
		}

		public double PipeD
		{
			get => _pipeD;
			set
			{
				_pipeD = value;
				OnPropertyChanged("PipeD");
			}
		}

		public double PipeE
		{
			// With exactly three base units, the drawn pipe to the first branch is reported as E.
			get => HasBaseUnits && BaseUnits.Count == 3 ? GetDistanceBetweenOutdoorUnitAndFirstBranch() : _pipeE;
			set
			{
				_pipeE = value;
				OnPropertyChanged("PipeE");
			}
		}

		public uint BendA
		{
			get => _bendA;
			set
			{
				_bendA = value;
				OnPropertyChanged("BendA");
			}
		}

		public uint BendB
		{
			get => _bendB;
			set
			{
				_bendB = value;
				OnPropertyChanged("BendB");
			}
		}

		public uint BendC
		{
			get => _bendC;
			set
			{
				_bendC = value;
				OnPropertyChanged("BendC");
			}
		}

		public uint BendD
		{
			get => _bendD;
			set
			{
				_bendD = value;
				OnPropertyChanged("BendD");
			}
		}

		public uint BendE
		{
			get => _bendE;
			set
			{
				_bendE = value;
				OnPropertyChanged("BendE");
			}
		}
		#endregion

		/// <summary>
		/// Plain storage. SupportsVaporizationTemperature is true only for series Y and R2.
		/// </summary>
		public int VaporizationTemperature { get; set; }

        public bool SupportsVaporizationTemperature => Series == OutdoorUnitSeries.Y || Series == OutdoorUnitSeries.R2;

        public ObservableCollection<UnitAccessory> UnitAccessories { get; }

		#region Constructors
		/// <summary>
		/// Creates a fresh outdoor address of the VRF series in the given control system.
		/// </summary>
		public static UnitAddress GetNewDefaultAddress(uint controlSystem) => new UnitAddress(controlSystem, LesSeries.VRF, AddressType.Outdoor);

		/// <summary>
		/// Of all the constructors, only this one calls OnCreated. No model is set here, so no base
		/// units exist and Address goes to base.Address.
		/// </summary>
		public PlotElementOutdoorUnit(CoolingCycle cycle)
		{
            Address = GetNewDefaultAddress(cycle.ControlSystem.UId);
            UnitAccessories = new ObservableCollection<UnitAccessory>();

            // The static event keeps a reference to this instance until CleanupOverride removes
            // the handler.
            if (DesignToolInterface.IsAvailable)
            {
                DesignToolInterface.ResponseReceived += OnDesignToolInterfaceResponseReceived;
            }

			PipesToIncrease = new HashSet<Guid>();
			OnCreated();
		}
		public PlotElementOutdoorUnit(uint uid, CoolingCycle cycle) : base(uid, cycle, true)
		{
            Address = GetNewDefaultAddress(cycle.ControlSystem.UId);
            UnitAccessories = new ObservableCollection<UnitAccessory>();

            if (DesignToolInterface.IsAvailable)
            {
                DesignToolInterface.ResponseReceived += OnDesignToolInterfaceResponseReceived;
            }

			PipesToIncrease = new HashSet<Guid>();
		}
		/// <summary>
		/// Base units are created through this constructor with isRendered false.
		/// </summary>
		public PlotElementOutdoorUnit(OutdoorUnitData unitProperties, CoolingCycle cycle, bool isRendered) : base(cycle, isRendered)
		{
            Address = GetNewDefaultAddress(cycle.ControlSystem.UId);
            UnitAccessories = new ObservableCollection<UnitAccessory>();
            // Set after Address, because the setter runs CreateBaseUnits, which works on
            // base.Address.
            UnitProperties = unitProperties;

            if (DesignToolInterface.IsAvailable)
            {
                DesignToolInterface.ResponseReceived += OnDesignToolInterfaceResponseReceived;
            }

			PipesToIncrease = new HashSet<Guid>();
		}
		public PlotElementOutdoorUnit(OutdoorUnitData unitProperties, CoolingCycle cycle, Point position) : base(cycle, true)
		{
            Address = GetNewDefaultAddress(cycle.ControlSystem.UId);
            UnitAccessories = new ObservableCollection<UnitAccessory>();
            X = position.X;
			Y = position.Y;
			UnitProperties = unitProperties;

            if (DesignToolInterface.IsAvailable)
            {
                DesignToolInterface.ResponseReceived += OnDesignToolInterfaceResponseReceived;
            }

			PipesToIncrease = new HashSet<Guid>();
		}
		/// <summary>
		/// Chains to the (uid, cycle) constructor, which creates the address, the accessories and
		/// the design-tool subscription before the position and model are applied here.
		/// </summary>
		public PlotElementOutdoorUnit(uint uid, OutdoorUnitData unitProperties, CoolingCycle cycle, Point position) : this(uid, cycle)
		{
			X = position.X;
			Y = position.Y;
			UnitProperties = unitProperties;
			PipesToIncrease = new HashSet<Guid>();
		}

		/// <summary>
		/// First detaches Address_Changed from the old base units and cleans them up. If the model
		/// lists base units, it empties the unit's own address and creates one element per
		/// base-unit data. Otherwise it ensures an own address exists or re-validates the existing
		/// one. Each base unit's constructor runs its own UnitProperties setter, so its own
		/// CreateBaseUnits runs too.
		/// </summary>
		private void CreateBaseUnits()
		{
			if (_baseUnits != null)
			{
				_baseUnits.ForEach(bu =>
				{
					bu.Address.PropertyChanged -= Address_Changed;
					bu.Cleanup();
				});
				_baseUnits.Clear();
			}
			else
			{
				_baseUnits = new List<PlotElementOutdoorUnit>();
			}

			if (UnitProperties.BaseUnits.Any())
			{
				// Emptied because the Address property now routes to the first base unit.
				base.Address?.SetEmpty();

				// Base units are not rendered (isRendered false). Each has its address change
				// watched through Address_Changed.
				foreach (var baseUnit in UnitProperties.BaseUnits.Select(baseUnit => new PlotElementOutdoorUnit(baseUnit, Cycle, false)))
				{
					baseUnit.Address.PropertyChanged += Address_Changed;
					_baseUnits.Add(baseUnit);
				}
			}
			else
			{
				// An address may be missing here after a switch from a base-unit model, or if no
				// address was ever created.
				if (base.Address == null)
				{
					base.Address = GetNewDefaultAddress(Cycle.ControlSystem.UId);
				}
				else
					base.Address.AutoSetValidAddress();
			}
		}

		#endregion

		#region public

		protected override void InitElementProperties()
		{
			HasManualEntry = true;
			HasEditableProperties = true;
		}

		public override void InitElementComponents()
		{
			base.InitElementComponents();
			// The outgoing port is the unit's only port. The ToDescendants type means everything
			// hangs below the outdoor unit.
			AddTemplate("PlotShapeDeviceOutdoor");

			PortOut = new ConnectionPort(++_currentPortId, this, ConnectionType.ToDescendants);
			RegisterPort(PortOut);
		}

		/// <summary>
		/// An outdoor unit is always a root, whatever element it is compared with.
		/// </summary>
		public override bool IsRootType(PlotElement pElmRelativeTo) => true;

		/// <summary>
		/// Counts over the union of this unit's current load and the candidate's load, as if the
		/// candidate were already attached. Beyond the model's maximum number of indoor units,
		/// branch boxes add limits on VRF indoor units. For example, with one branch box, 6 VRF
		/// indoor units are rejected; with two branch boxes, 4 are rejected.
		/// </summary>
		public override bool AcceptsElementInBranch(PlotElement pElmToCheck, ConnectionPort localBranchPort)
		{
			var currentLoad = GetBranchLoad();
			var elemToCheckLoad = pElmToCheck.GetBranchLoad();

			var plotElements = currentLoad.PlotElements.Concat(elemToCheckLoad.PlotElements).ToList();

            var indoorUnits = plotElements.OfType<PlotElementIndoorUnit>().ToList();
            if (indoorUnits.Count > UnitProperties.MaxIndoorUnits)
			{
                PointerMessage.SetMessage(Properties.Resources.Error_MaxNumberOfIndoorUnitsExceeded, Properties.Resources.Title_CannotConnectPipe);
				return false;
			}

            var branchBoxes = plotElements.OfType<PlotElementBranchBox>().Count();
            if (branchBoxes > 0)
            {
				// PKFY and PFFY indoor units are rejected whenever any branch box is present.
				if (indoorUnits.Any(iu => iu.UnitProperties.UnitName == "PKFY" || iu.UnitProperties.UnitName == "PFFY"))
				{
                    PointerMessage.SetMessage("Innengeräte des Typs PKFY und PFFY können nicht im Mischbetrieb verwendet werden.", Properties.Resources.Title_CannotConnectPipe);
					return false;
				}

				var numberOfIndoorUnitsFromVrf = indoorUnits.Count(iu => iu.LesSeries == LesSeries.VRF);
				if (branchBoxes == 1 && numberOfIndoorUnitsFromVrf > 5)
				{
                    PointerMessage.SetMessage(Properties.Resources.Error_MaxNumberOfIndoorUnitsExceeded, Properties.Resources.Title_CannotConnectPipe);
                    return false;
				}

				if (branchBoxes == 2 && numberOfIndoorUnitsFromVrf > 3)
                {
                    PointerMessage.SetMessage(Properties.Resources.Error_MaxNumberOfIndoorUnitsExceeded, Properties.Resources.Title_CannotConnectPipe);
                    return false;
                }
            }

            return true;
		}

		/// <summary>
		/// This may change UnitProperties as a side effect. It first lists models of the same
		/// series and model name that suit the remote element's branch load, using the current
		/// multiplier and efficiency. It then swaps to a fitting model if needed and applies rules
		/// by element type. Each rejection sets a pointer message.
		/// </summary>
		public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
		{
			var prelements = portRemote.ParentElement;
			var possibleModels = UnitDataProvider.GetOutdoorUnitModelsForSeriesAndTotalIndoorUnitsCapacity(
				UnitProperties.Series,
				prelements.GetBranchLoad(),
				considerLowerLimits: false, capacityMultiplier: CustomCapacityMultiplier, currentOnly: true,
				efficiency: UnitProperties?.Efficiency)
										 .Where(m => m.ModelName == UnitProperties.ModelName).ToList();

			// For a single indoor unit, the current model is kept if the indoor unit lists it as
			// required. Otherwise the first required model that is also in possibleModels is
			// chosen, and if none matches the connection is refused.
			if (prelements is PlotElementIndoorUnit indoor && indoor.IsSingle)
			{
				// wenn die Leistung nicht passt, trotzdem ein Außengerät erlauben
				// der Benutzer wird dann explizit darauf hingewiesen, dass das Außengerät ausgetauscht werden muss
				if (indoor.UnitProperties.RequiredOutdoorUnits.Contains(UnitProperties))
                {
                    return true;
                }

				foreach (var ou in indoor.UnitProperties.RequiredOutdoorUnits)
                {
                    var newOU = possibleModels.FirstOrDefault(o => o == ou);
                    if (newOU != null)
					{
                        UnitProperties = newOU;
                        return true;
                    }
                }

                PointerMessage.SetMessage(string.Format(Properties.Resources.Warning_IndoorUnitNotCompatibleWithOutdoorUnit, indoor.FullNameWithDashes), Properties.Resources.Title_CannotConnectPipe);
                return false;
			}

            var filteredModels = possibleModels;

            // R2 models are narrowed further by the BCs of CoolingCycle.CurrentCycle, unless that
            // cycle has none.
            if (UnitProperties.Series == OutdoorUnitSeries.R2)
            {
                var bcsInCycle = CoolingCycle.CurrentCycle.BCs;
                filteredModels = bcsInCycle.Count == 0 ? possibleModels : UnitDataProvider.GetOutdoorUnitsR2SuitableForBCs(possibleModels, bcsInCycle.ConvertAll(e => e.BCProperties));
			}

			// If the current model is not in the list, it is replaced by the first suitable one.
			// An empty list refuses the connection.
			if (!filteredModels.Contains(UnitProperties))
			{
                if (filteredModels.Count == 0)
                {
					PointerMessage.SetMessage(
						string.Format(
							Properties.Resources.Warning_NoSuitableOutdoorModelFound,
							UnitProperties.Series
						),
						Properties.Resources.Title_CannotConnectPipe
					);
					return false;
                }
				UnitProperties = filteredModels[0];
                this.UpdateLayout();
			}

			// External connectors are accepted without further checks.
			if (prelements is PlotElementExternalConnector) return true;

			if (prelements is PlotElementExternalSubConnector subConnector)
			{
				if (subConnector.RemoteSubConnector == null)
				{
					PointerMessage.SetMessage(
						Properties.Resources.Warning_ExternalSubConnectorWithoutCounterpart,
						Properties.Resources.Title_CannotConnectPipe
					);
					return false;
				}

				var remotePort = subConnector.RemotePortOnRemoteSubConnectorElement;
				if (remotePort == null) return true;
				// Runs the checks again against the port beyond the counterpart sub connector, so
				// the real element behind the pair decides.
				return CanConnect(portLocal, remotePort);
			}

			if (UnitProperties.Series == OutdoorUnitSeries.R2)
			{
				// R2 connects to a standard BC, master BC or master HBC only through their
				// ToAncestors port. Any other element passes only if it is a T-piece without a
				// root; for non-T-pieces the null result compares unequal to false, so they are
				// refused.
				var result = prelements is PlotElementStandardBC || prelements is PlotElementMasterBC || prelements is PlotElementMasterHbc
                    ? portRemote.PortType == ConnectionType.ToAncestors
                    : (prelements as PlotElementTPiece)?.HasRoot() == false;

				if (!result)
				{
					PointerMessage.SetMessage(Properties.Resources.Warning_OutdoorUnitR2CanOnlyBeConnectedToBc, Properties.Resources.Title_CannotConnectPipe);
				}

				return result;
			}

            if (prelements is PlotElementBranchBox)
            {
				// Branch boxes are only allowed with series S.
				var result = UnitProperties.Series == OutdoorUnitSeries.S;
				if (!result)
				{
					PointerMessage.SetMessage(Properties.Resources.Warning_BranchBoxRequiresOutdoorUnitS, Properties.Resources.Title_CannotConnectPipe);
				}
				return result;
            }

			if (prelements is PlotElementTPiece pElmTPiece)
			{
				// A T-piece that already has a root cannot take a second outdoor unit.
				var result = !pElmTPiece.HasRoot();
				if (!result)
				{
					PointerMessage.SetMessage(Properties.Resources.Warning_TPieceIsAlreadyConnectedToRoot, Properties.Resources.Title_CannotConnectPipe);
				}
				return result;
			}

            if (prelements is PlotElementHydroUnit)
            {
				// A hydro unit decides for itself, with local and remote ports swapped.
				return prelements.CanConnect(portRemote, portLocal);
            }

			// Every remaining case is refused except a multi T-piece reached through its
			// ToAncestors port. Non-single indoor units are refused here too.
			if (prelements is PlotElementIndoorUnit || !(prelements is PlotElementMultiTPiece) || portRemote.PortType != ConnectionType.ToAncestors)
			{
				PointerMessage.SetMessage(
					string.Format(Properties.Resources.Warning_UnitCannotBeConnectedToOutdoorUnitSY, prelements?.ShortName),
					Properties.Resources.Title_CannotConnectPipe
				);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Clears all invalid marks in the branch first. It then checks in order: capacity range,
		/// indoor-unit count, and series-specific pipe rules. The first failure traces an error,
		/// marks the offending pipes and returns false. If all pass, it returns the connected
		/// element's own IsValidBranch. An unconnected unit is always invalid.
		/// </summary>
		public override bool IsValidBranch()
		{
			if (PortOut.HasConnection && PortOut.RemoteElement != null)
			{
				var load = GetBranchLoad();
                SetPipesInvalid(load.Pipes, false);
                SetPipesInvalid(load.DependantPipes, false);

				// The range is built from the series, the branch load and the custom multiplier,
				// then checked against the model's lower and upper limits.
				var capacity = CapacityRange.Create(UnitProperties.Series, load, CustomCapacityMultiplier);
				if (!capacity.IsAboveLowerLimit(UnitProperties))
				{
					Tracer.AddMessage($"{Cycle?.Name}: {Properties.Resources.Error_CapacityOutdoorUnitTooLow}", TracingCategories.Error);
					return false;
				}

				if (!capacity.IsBelowUpperLimit(UnitProperties))
				{
					Tracer.AddMessage($"{Cycle?.Name}: {Properties.Resources.Error_CapacityOutdoorUnitTooHigh}", TracingCategories.Error);
					return false;
				}

				// Only indoor units with a connected PortIn count here, whereas
				// AcceptsElementInBranch counts every indoor unit in the combined load.
				if (load.PlotElements.OfType<PlotElementIndoorUnit>().Count(iu => iu.PortIn.HasConnection) > UnitProperties.MaxIndoorUnits)
				{
					Tracer.AddMessage($"{Cycle?.Name}: {Properties.Resources.Error_MaxNumberOfIndoorUnitsExceeded}", TracingCategories.Error);
					return false;
				}

				// validate R2
				if (UnitProperties is OutdoorUnitDataR2 r2)
				{
					if (load.LongestPipeLength > r2.MaxDistanceToRemotestElement)
					{
						Tracer.AddMessage(Properties.Resources.Error_MaxDistanceToRemotestElement, TracingCategories.Error);
						SetPipesInvalid(load.LongestBranch);
						SetPipesInvalid(load.SectionBetweenOutdoorUnitAndFirstBranch);
						return false;
					}

					var hbcs = load.PlotElements.OfType<PlotElementMasterHbc>().ToList();

					if (hbcs.Any())
					{
						foreach (var hbc in hbcs)
						{
							var m = hbc.GetBranchLoad();
							// The longest branch behind each master HBC is checked separately
							// against the water-side pipe limit.
							if (m.LongestPipeLength > OutdoorUnitDataR2.MaxPipeLengthBetweenIndoorUnitAndBC_Water)
							{
								Tracer.AddMessage(Properties.Resources.Error_MaxDistanceToRemotestElementAfterHbc, TracingCategories.Error);
								SetPipesInvalid(m.LongestBranch);
								return false;
							}
						}

						if (hbcs.Count == 1)
						{
                            // With a single master HBC, HvrfRestrictions decides from the model
                            // and the HBC data whether a second master is required.
                            if (HvrfRestrictions.SecondMasterRequired(UnitProperties, hbcs.Select(pe => pe.BCProperties)))
							{
								Tracer.AddMessage($"Ab Baugröße {400} ist ein zweiter {Properties.Resources.Translation_MasterHBC} erforderlich.", TracingCategories.Error);
								return false;
							}
						}

						// With two master HBCs, the first dependant pipe after each is summed and
						// compared with 40. For example, 25 + 20 = 45 > 40 marks both pipes
						// invalid. The check is skipped if either side has no connection or no
						// pipe length.
						if (hbcs.Count == 2)
                        {
							var connection1 = hbcs[0].PortToAncestors.Connection;
							var connectionsAfterBc1 = connection1 is null ? null : (List<Tuple<ConnectionPort, ConnectionPort, IPipe, bool, PlotConnectorDataPanel, uint>>)connection1.DependantConnections?.ToList();

							var connection2 = hbcs[1].PortToAncestors.Connection;
							var connectionsAfterBc2 = connection2 is null ? null : (List<Tuple<ConnectionPort, ConnectionPort, IPipe, bool, PlotConnectorDataPanel, uint>>)connection2.DependantConnections?.ToList();

							if (connectionsAfterBc1 != null && connectionsAfterBc1.Any() && connectionsAfterBc2 != null && connectionsAfterBc2.Any())
							{
								var pipe1 = connectionsAfterBc1[0].Item3?.Length;
								var pipe2 = connectionsAfterBc2[0].Item3?.Length;

								if (pipe1 != null && pipe2 != null)
								{
									var dist = pipe1 + pipe2;
									var maxDist = 40d;

									if (dist > maxDist)
									{
										Tracer.AddMessage(string.Format(Properties.Resources.Error_MaxPipeLengthBetweenHBCs, maxDist), TracingCategories.Error);
										SetPipesInvalid(new List<IPipe> { connectionsAfterBc1[0].Item3, connectionsAfterBc2[0].Item3 });
										return false;
									}
								}
							}
						}
					}

#region distance to bc tests
					// The outdoor-unit-to-first-branch distance must lie between the R2 minimum
					// and maximum distance to the BC. That distance then sets the allowed total
					// length, with water piping for HVRF cycles.
					var dist1 = load.DistanceBetweenOutdoorUnitAndFirstBranch;
					if (dist1 > OutdoorUnitDataR2.MaxDistanceToBC)
					{
						Tracer.AddMessage(Properties.Resources.Error_MaxDistanceBetweenOutdoorUnitAndBC, TracingCategories.Error);
						SetPipesInvalid(load.SectionBetweenOutdoorUnitAndFirstBranch);
						return false;
					}

					if (dist1 < OutdoorUnitDataR2.MinDistanceToBC)
					{
						Tracer.AddMessage(Properties.Resources.Error_MinDistanceOutdoorUnitToBc, TracingCategories.Error);
						SetPipesInvalid(load.SectionBetweenOutdoorUnitAndFirstBranch);
						return false;
					}

					if (load.TotalPipeLength > r2.CalculateMaxAllowedPipeLengthFromDistanceToBc(dist1, GetPipingSystem()))
					{
						Tracer.AddMessage(Properties.Resources.Error_MaxTotalPipeLengthAtBcDistance, TracingCategories.Error);
						SetPipesInvalid(load.Pipes);
						return false;
					}
#endregion

					return PortOut.RemoteElement.IsValidBranch();
				}

				if (UnitProperties is OutdoorUnitDataY || UnitProperties is OutdoorUnitDataS)
				{
					// Series S with branch boxes is checked per branch before the boxes and in
					// total after them. Every other Y or S layout is checked on total length, on
					// the distance to the remotest element, and on the longest run after the first
					// branch.
					if (UnitProperties is OutdoorUnitDataS dataS && load.PlotElements.OfType<PlotElementBranchBox>().Any())
					{
						var branchBeforeBranchBox = BranchBoxHelper.GetBranchBeforeBranchBox(load);
						foreach (var branch in branchBeforeBranchBox)
						{
							// Each branch before the boxes is a sequence of pipes whose lengths
							// are summed.
							var sumPipeBeforeBranchBox = branch.Sum(c => c.Length);
							if (sumPipeBeforeBranchBox > dataS.MaxPipeLengthBeforeBranchBoxes)
							{
								Tracer.AddMessage(string.Format(Properties.Resources.Error_MaxDistanceBeforeBranchBoxes, dataS.MaxPipeLengthBeforeBranchBoxes, sumPipeBeforeBranchBox), TracingCategories.Error);
								SetPipesInvalid(branch);
								return false;
							}
						}

						// Collects the pipes on every connected indoor-unit port of every branch
						// box and compares their total with the model limit.
						var pipesAfterBranchBox = load.PlotElements.OfType<PlotElementBranchBox>().SelectMany(b => b.PortsToIndoorUnits.Where(p => p.HasConnection).Select(p => p.Connection)).ToList();
						var sumPipeAfterBranchBox = pipesAfterBranchBox.Sum(c => c.Length);

						if (sumPipeAfterBranchBox > dataS.MaxTotalPipeLengthAfterBranchBoxes)
						{
							Tracer.AddMessage(string.Format(Properties.Resources.Error_MaxDistanceAfterBranchBoxes, dataS.MaxTotalPipeLengthAfterBranchBoxes, sumPipeAfterBranchBox), TracingCategories.Error);
							SetPipesInvalid(pipesAfterBranchBox);
							return false;
						}
					}
					else
					{
						if (load.TotalPipeLength > UnitProperties.MaxPipeLength)
						{
							Tracer.AddMessage(Properties.Resources.Error_MaxPipeLength, TracingCategories.Error);
							SetPipesInvalid(load.Pipes);
							return false;
						}

						if (load.LongestPipeLength > UnitProperties.MaxDistanceToRemotestElement)
						{
							Tracer.AddMessage(Properties.Resources.Error_MaxDistanceToRemotestElement, TracingCategories.Error);
							SetPipesInvalid(load.LongestBranch);
							SetPipesInvalid(load.SectionBetweenOutdoorUnitAndFirstBranch);
							return false;
						}

						if (load.LongestBranchPipeLength > UnitProperties.MaxPipeLengthAfterFirstBranch)
						{
							Tracer.AddMessage(Properties.Resources.Error_MaxDistanceToRemotestElementAfterFirstBranch, TracingCategories.Error);
							SetPipesInvalid(load.LongestBranch);
							return false;
						}
					}

					return PortOut.RemoteElement.IsValidBranch();
				}

				// Other series get no checks of their own at this level.
				return PortOut.RemoteElement.IsValidBranch();
			}

			Tracer.AddMessage(Properties.Resources.Error_OutdoorUnitNotConnected, TracingCategories.Error);
			return false;

		}

		/// <summary>
		/// Guards against visiting the same element twice. As the root, it resets LongestBranch and
		/// the first section before descending. The remote element's load is gathered first, then
		/// the outgoing pipe is added to both the pipe set and the section to the first branch.
		/// With nothing connected, the load holds only this element.
		/// </summary>
		protected override void GetBranchLoadOverride(CalculationData totalLoad)
		{
			if (totalLoad.PlotElements.Contains(this)) return;

			totalLoad.PlotElements.Add(this);

			/* Außengeräte haben nur die Last von angehängten Leitungen.
			 * An PortIn können weder Leitungen noch Verbraucher angefügt sein.*/

			totalLoad.LongestBranch.Clear();
			totalLoad.SectionBetweenOutdoorUnitAndFirstBranch.Clear();

			var pout = PortOut;
			if (pout?.RemoteElement is {} element)
			{
				element.GetBranchLoad(totalLoad);

				var pipe = pout.Connection;
				if (pipe == null)
				{
					return;
				}
				totalLoad.AddPipe(pipe);
				totalLoad.AddToSectionBetweenOutdoorUnitAndFirstBranch(pipe);
			}
		}

		/// <summary>
		/// Runs only once the template image exists and the model has an image path. The path may
		/// be relative or absolute. An IOException is traced at Debug level and the old image stays
		/// in place.
		/// </summary>
		private void SetImage()
		{
			if (_img != null && UnitProperties.ImageSource != null)
			{
				var src = new BitmapImage();
				try
				{
					src.BeginInit();
					src.UriSource = new Uri(UnitProperties.ImageSource, UriKind.RelativeOrAbsolute);
					src.EndInit();
					_img.Source = src;
					_img.UpdateLayout();
				}
				catch (IOException ex)
				{
					Tracer.AddMessage(ex.Message, TracingCategories.Debug);
				}

			}
		}

		/// <summary>
		/// Nominal cooling, heating and code are always filled in. The corrected values stay NaN,
		/// and the result false, unless a design-tool response has a ref system with this cycle's
		/// id that returns values for this element's uid.
		/// </summary>
		protected bool GetUnitCapacityValues(out double cooling, out double coolingCorrected, out double heating, out double heatingCorrected, out uint code)
		{
			var ud = UnitProperties;
			cooling = ud.Capacity;
			heating = ud.CapacityHeating;
			code = ud.Code;
			coolingCorrected = double.NaN;
			heatingCorrected = double.NaN;

			if (DesignToolInterface.IsAvailable)
			{
				var response = DesignToolInterface.Response;
				if (response != null)
				{
					var refResult = response.RefSystems.FirstOrDefault(r => r.Id == CycleId);

					if (refResult != null)
					{
						var e = refResult.GetUnitCapacityValues(ElementUid, out var coolingCorrectedResult, out _, out var heatingCorrectedResult);
						if (e)
						{
							coolingCorrected = coolingCorrectedResult;
							heatingCorrected = heatingCorrectedResult;
							return true;
						}
					}
				}

			}
			return false;
		}

		/// <summary>
		/// The label holds an optional labeling line, efficiency and code, capacities, and all
		/// addresses. With corrected values, the capacity line reads cooling (corrected) / heating
		/// without a unit. For example, cooling 22.4, corrected 20.16 and heating 25 give "22.4
		/// (20.2) / 25" under the "0.#" format.
		/// </summary>
		private void SetAdditionalDescription()
		{
			if (_tBlockDescription != null && Address != null && UnitProperties != null)
			{
				var text = Labeling == "" ? "" : Labeling + "\n";

				if (GetUnitCapacityValues(out var cooling, out var coolingCorrected, out var heating, out var heatingCorrected, out _))
				{
					text += $"{UnitProperties.Efficiency}{UnitProperties.Code}\n{cooling:0.#} ({coolingCorrected:0.#}) / {heating:0.#}\n{Properties.Resources.Translation_Address}: {string.Join(", ", Addresses.Select(a => a.Address))}";
				}
				else
				{
					text += $"{UnitProperties.Efficiency}{UnitProperties.Code}\n{UnitProperties.Capacity:0.#} / {UnitProperties.CapacityHeating:0.#} {Properties.Resources.Unit_KW}\n{Properties.Resources.Translation_Address}: {string.Join(", ", Addresses.Select(a => a.Address))}";
				}

				_tBlockDescription.Text = text;
			}
		}

		protected override void UpdateTextColors()
		{
			//kein Farbwechsel
		}

		/// <summary>
		/// In print style, the description is forced visible and rebuilt.
		/// </summary>
		protected override void UpdatePrintStyle()
		{
			base.UpdatePrintStyle();

			if (_printStyleEnabled && _tBlockDescription != null)
			{
				_tBlockDescription.Visibility = Visibility.Visible;
				SetAdditionalDescription();
			}
		}

		/// <summary>
		/// Repeats the text derivation from the UnitProperties setter, because the model may have
		/// been set before the template existed and its label and image could not be filled then.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (UnitProperties != null)
			{
				UnitText = UnitProperties.ModelName;
				ModelText = UnitProperties.ModelSuffix;
                FullNameWithDashes = $"{UnitProperties.ModelName}-{UnitProperties.Efficiency}{UnitProperties.Code}-{UnitProperties.ModelSuffix}";
			}

			_tBlockDescription = Template.FindName("tplTextBlockDescription", this) as TextBlock;
			SetAdditionalDescription();

			_img = Template.FindName("tplImage", this) as Image;
			SetImage();

			if (PortPanel != null)
			{
				// The outgoing port is only shown once it is added to the template's port panel.
				PortPanel.Children.Add(PortOut);
			}
			UpdateTextColors();
		}

		protected override void OnLoad()
		{
			base.OnLoad();
			if (PortPanel != null)
			{
				PortOut.InnerPosition = new Point(20, 20);
			}
		}

		protected string GetAddressesAsString()
		{

			// Base-unit addresses are joined with ", ". Otherwise the unit's own address is used.
			return HasBaseUnits ? string.Join(", ", BaseUnits.Select(u => u.Address.Address).ToList()) : Address.Address.ToString();
		}
		/// <summary>
		/// Shows nominal values, corrected values only when the design tool supplied them, the
		/// addresses, and the aggregate capacity code and capacities of the whole branch load.
		/// </summary>
		protected override void OnToolTip()
		{
			var ktt = new KPToolTip();
			var load = GetBranchLoad();
			string additionalProperties;
			string additionalHeadings;
			if (GetUnitCapacityValues(out var cooling, out var coolingCorrected, out var heating, out var heatingCorrected, out _))
			{
                additionalHeadings = $"\n{Properties.Resources.Translation_CoolingCapacityCorrected}:\t{coolingCorrected:0.##} {Properties.Resources.Unit_KW}";
				additionalProperties = $"\n{Properties.Resources.Translation_HeatingCapacityCorrected}:\t{heatingCorrected:0.##} {Properties.Resources.Unit_KW}";
			}
			else
			{
				additionalHeadings = "";
				additionalProperties = "";
			}

			ktt.Headline = Properties.Resources.Translation_OutdoorUnit;
			ktt.Body = $"{Properties.Resources.Translation_Model}:\t\t\t{UnitProperties.FullName} \n{Properties.Resources.Translation_CapacityCode}:\t\t{UnitProperties.Efficiency} {UnitProperties.Code} \n{Properties.Resources.Translation_CoolingCapacity}:\t\t{cooling:0.0} {Properties.Resources.Unit_KW} {additionalHeadings} \n{Properties.Resources.Translation_HeatingCapacity}:\t\t{heating:0.0} {Properties.Resources.Unit_KW} {additionalProperties} \n{Properties.Resources.Translation_Address}:\t\t\t{GetAddressesAsString()} \n\n{Properties.Resources.Translation_AggregateCapacity}: \n{Properties.Resources.Translation_CapacityCode}:\t\tP {load.TotalCapacityCode} \n{Properties.Resources.Translation_CoolingCapacity}:\t\t{load.TotalCoolingCapacity:0.0} {Properties.Resources.Unit_KW} \n{Properties.Resources.Translation_HeatingCapacity}:\t\t{load.TotalHeatingCapacity:0.0} {Properties.Resources.Unit_KW}";
			ToolTip = ktt;
		}

		/// <summary>
		/// HVRF cycles use the water piping system for the R2 total length limit in IsValidBranch.
		/// </summary>
		private PipeSystemType GetPipingSystem() => Cycle?.IsHvrf() == true ? PipeSystemType.Water : PipeSystemType.Refrigerant;

		/// <summary>
		/// Stellt die direkten Kinder dar.
		/// </summary>
		public override IEnumerable<PlotChild> GetChildren()
		{
			// An outdoor unit has at most one direct child: the element on PortOut, together with
			// the connecting pipe.
			var remote = PortOut.RemoteElement;
			if (remote != null)
			{
				yield return new PlotChild(remote, PortOut.Connection);
			}
		}

		public PlotChild GetSelfChildren()
		{
			return new PlotChild(this, null);
		}
		/// <summary>
		/// Liefert eine flache liste aller im Zweig liegenden Kinder.
		/// </summary>
		public IEnumerable<PlotChild> GetAllChildrenFlat(IEnumerable<PlotChild> children = null)
		{
			if (children == null) children = GetChildren();

			foreach (var c in children)
			{
				yield return c;
				foreach (var c1 in GetAllChildrenFlat(c.GetChildren()))
				{
					yield return c1;
				}
			}
		}

		/// <summary>
		/// After the connected element changes, the diameter of the outgoing pipe is recomputed.
		/// </summary>
		public override void OnRemoteElementChanged(PlotElement pElmChanged)
		{
			base.OnRemoteElementChanged(pElmChanged);
			UpdateDescendantsDataPanels();
		}

		/// <summary>
		/// A change to Labeling alters the first line of the description label, so the label is
		/// rebuilt.
		/// </summary>
		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);
			if (propertyName == nameof(Labeling))
			{
				SetAdditionalDescription();
			}
		}

		public override void UpdateDescendantsDataPanels()
		{
			UpdateDescendantsDataPanels(GetBranchLoad());
		}
		/// <summary>
		/// Only sets the pipe on PortOut. Diameters come from GetDiameters for the load and are
		/// then limited by DiameterHelper for this cycle and connection.
		/// </summary>
		private void UpdateDescendantsDataPanels(CalculationData cd)
		{
			if (cd != null)
			{
				if (PortOut?.RemoteElement != null)
				{
					var set = GetDiameters(cd);
					// hier findet KEIN update der downstream elemente statt
					// unit code und noministleistung sind hier final
					var diameterSet = DiameterHelper.ApplyRestrictions(set, Cycle, PortOut.Connection);
					PortOut.Connection.SetPipeValues(diameterSet);
				}
			}
		}

		/// <summary>
		/// Hooked into RestrictionManager by UpdateAllChildren. For pipes in this unit's cycle, it
		/// caps liquid and gas diameters at the unit's own set; for example, a requested liquid 22
		/// with a set liquid of 19 returns 19. Each call rebuilds the branch load and clears
		/// PipesToIncrease through GetDiameters.
		/// </summary>
		private int PipeFilterCallback(PipeTypes t, int d, CoolingCycle c)
		{
			if (c == Cycle)
			{
				var set = GetDiameters();

				switch (t)
				{
					case PipeTypes.Liquid: return Math.Min(d, set.DiameterLiquid);
					case PipeTypes.Gas: return Math.Min(d, set.DiameterGasLow);
					default: return d;
				}
			}
			return d;
		}

		/// <summary>
		/// When connected, it registers the diameter filter once and sets the outgoing pipe. It
		/// then lets every element in the load update its pipes, notifies the remote element and
		/// finally applies length-based increases. When disconnected, it removes the filter.
		/// </summary>
		public void UpdateAllChildren()
		{
			if (PortOut.HasConnection)
			{
				RestrictionManager.PipeDiameterFilterHook filter = PipeFilterCallback;
				// A new delegate for the same method on the same instance compares equal to an
				// earlier one, so Contains finds an existing registration and avoids adding it
				// twice.
				if (RestrictionManager.PipeDiameterFilters?.GetInvocationList().Contains(filter) != true)
				{
					RestrictionManager.PipeDiameterFilters += PipeFilterCallback;
				}

				var load = GetBranchLoad();
				UpdateDescendantsDataPanels(load);

				foreach (var pElm in load.PlotElements)
				{
					pElm?.UpdateDescendantsDataPanels();
				}

				PortOut.RemoteElement?.OnRemoteElementChanged(this);
				ApplyFinalPipeRestrictions(load);
			}
			else
			{
				if (RestrictionManager.PipeDiameterFilters != null)
				{
					RestrictionManager.PipeDiameterFilters -= PipeFilterCallback;
				}
			}
		}


		/// <summary>
		/// The model's custom pipe function runs first. The length-based walk only starts when the
		/// longest run after the first branch exceeds the model threshold, and a NaN threshold
		/// turns it off.
		/// </summary>
		private void ApplyFinalPipeRestrictions(CalculationData cd)
		{
			var customPipeFunction = UnitProperties.CustomPipeFunction;
			customPipeFunction?.UpdateAll(cd);

			var increaseThreshold = UnitProperties.IncreaseDiameterAfterFirstBranch;
			if (!double.IsNaN(increaseThreshold) && cd.LongestBranchPipeLength > increaseThreshold)
			{
				foreach (var child in GetChildren())
				{
					ApplyIncreasePipeRestriction(child, 0, true);
				}
			}
		}

		/// <summary>
		/// Adds up pipe lengths along each path, but does not count pipes while isFirstChild holds.
		/// That flag stays true only through sub connectors and external connectors that are not
		/// T-pieces, so the run to the real first branch is left out. For example, with threshold
		/// 40, pipes 30 (skipped), 25 and 20 reach 45 at the third pipe, which is increased
		/// together with everything beyond it.
		/// </summary>
		private void ApplyIncreasePipeRestriction(PlotChild currentChild, double pipeLengthOfBranch, bool isFirstChild = false)
		{
			var element = currentChild.Element;
			if (element == null)
			{
				return;
			}

			var pipe = currentChild.Connector;
			if (!isFirstChild && pipe != null)
			{
				pipeLengthOfBranch += pipe.Length;
			}

			var children = element.GetChildren().ToList();

			if (!double.IsNaN(UnitProperties.IncreaseDiameterAfterFirstBranch) && pipeLengthOfBranch > UnitProperties.IncreaseDiameterAfterFirstBranch)
			{
				IncreaseDiameter(pipe);
			}

			foreach (var child in children)
			{
				ApplyIncreasePipeRestriction(child, pipeLengthOfBranch, isFirstChild && (element is PlotElementExternalSubConnector || element is PlotElementExternalConnector { IsTPiece: false }));
			}
		}

		/// <summary>
		/// Steps only the liquid diameter up one size and keeps both gas values. Each part of a
		/// combined connector gets the same set.
		/// </summary>
		private void IncreaseDiameter(IPipe connector)
		{
			if (connector != null)
			{
				var set = new DiameterSet(
					PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, connector.DiameterLiquid),
					connector.DiameterGas,
					connector.DiameterGasHigh
				);

				connector.SetPipeValues(set);

				if (connector is CombinedPlotConnector combinedConnector)
				{
					foreach (var part in combinedConnector.Parts.OfType<PlotConnector>())
					{
						part.SetPipeValues(set);
					}
				}
			}
		}

        /// <summary>
        /// Clears and refills PipesToIncrease as a side effect. For series S with branch boxes, any
        /// branch before a box over its threshold returns an increased liquid size without marking
        /// pipes. For S or Y, a longest run over the threshold marks pipes and returns the
        /// increased size. Otherwise the liquid size follows the longest pipe length.
        /// </summary>
        public DiameterSet GetDiameters(CalculationData cd = null)
		{
			PipesToIncrease.Clear();

			cd = cd ?? GetBranchLoad();

			if (UnitProperties is OutdoorUnitDataS dataS)
			{
				if (cd.PlotElements.OfType<PlotElementBranchBox>().Any())
				{
					var branchBeforeBranchBox = BranchBoxHelper.GetBranchBeforeBranchBox(cd);
					foreach (var branch in branchBeforeBranchBox)
					{
						var sumPipeBeforeBranchBox = branch.Sum(c => c.Length);
						if (sumPipeBeforeBranchBox > dataS.IncreaseDiameterPipeLengthBeforeBranchBoxes)
						{
							return new DiameterSet(
								PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, dataS.GetDiameterLiquid(null)), 
								UnitProperties.GetDiameterGas(null), 
								-1
							);
						}
					}
				}

				// S marks the sections between branches, while Y below marks the longest branch.
				if (cd.LongestPipeLength > dataS.IncreaseDiameterPipeLengthLongestBranch)
				{
					foreach (var pUid in cd.GetSectionBetweenBranches().Select(p => p.Uid))
					{
						PipesToIncrease.Add(pUid);
					}

					return new DiameterSet(
						PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, dataS.GetDiameterLiquid(null)), 
						UnitProperties.GetDiameterGas(null), 
						-1
					);
				}
			}

			if (UnitProperties is OutdoorUnitDataY dataY)
			{
				if (cd.LongestPipeLength > dataY.IncreaseDiameterPipeLengthLongestBranch)
				{
					foreach (var pUid in cd.LongestBranch.Select(p=>p.Uid))
					{
						PipesToIncrease.Add(pUid);
					}

					return new DiameterSet( 
						PipeData.GetNextIncreasedDiameterSize(PipeTypes.Liquid, dataY.GetDiameterLiquid(null)), 
						UnitProperties.GetDiameterGas(null), 
						-1
					);
				}
			}
			
			return new DiameterSet(
				UnitProperties.GetDiameterLiquid(cd.LongestPipeLength),
				UnitProperties.GetDiameterGas(null),
				-1
			);
		}

        /// <summary>
        /// An empty list is ignored. With base units, addresses are assigned by index only when the
        /// counts match, and a replaced address is disposed only if the new list does not contain
        /// it. Without base units, the first address replaces the old one, which is then disposed.
        /// The label is refreshed for any non-empty list.
        /// </summary>
        public void TrySetAddresses(IList<UnitAddress> addresses)
		{
			if (addresses.Any())
			{
				if (HasBaseUnits)
				{
					if (addresses.Count == BaseUnits.Count)
					{
						for (var i = 0; i < BaseUnits.Count; i++)
						{
							var currentAddress = BaseUnits[i].Address;
							var newAddress = addresses[i];
							if (currentAddress != newAddress)
							{
								BaseUnits[i].Address = newAddress;
								if (!addresses.Contains(currentAddress))
								{
									currentAddress.Dispose();
								}
							}
						}
					}
				}
				else
				{
					var currentAddress = Address;
					var newAddress = addresses.First();
					if (currentAddress != newAddress)
					{
						Address = newAddress;
						currentAddress.Dispose();
					}
				}

				SetAdditionalDescription();
			}
		}

		/// <summary>
		/// Looks only at inner-bus devices anywhere in the branch. Indoor units and branch boxes
		/// add their M-Net points and other devices add 1 if they have any points. It computes
		/// three counts and returns indices from 0 up to the largest count minus one. For example,
		/// indoor units with 70 points give floor(70/40)=1 and floor(70/32)=2, so the result is [0,
		/// 1].
		/// </summary>
		public IEnumerable<int> GetTransmissionBoosters()
		{
			const double globalMnetPointsOfOneBusThreshold = 40;
			const double mnetPointsFromPortSX = 12;
			const double mnetPointsPerConnectedUnit = 32;

			var mNetDevices = GetAllChildrenFlat().Select(c => c.Element).OfType<IMNetDevice>().Where(d => d.Bus == BusType.InnerBus).ToList(); ;
			var numBoostersGlobalMNetCapacity = 0;

			var mnetPointsThisBus = 0.0d;
			foreach (var d in mNetDevices)
			{
				switch (d)
				{
					case PlotElementIndoorUnit indoorUnit:
						mnetPointsThisBus += indoorUnit.MNetPoints;
						break;
					case PlotElementBranchBox branchBox:
						mnetPointsThisBus += branchBox.MNetPoints;
						break;
					default:
						// Other devices count as one point on this bus, however many M-Net points
						// they report.
						if (d.MNetPoints > 0d) mnetPointsThisBus += 1d;
						break;
				}
			}

			if (mnetPointsThisBus >= globalMnetPointsOfOneBusThreshold) numBoostersGlobalMNetCapacity = (int)Math.Floor(mnetPointsThisBus / globalMnetPointsOfOneBusThreshold);

			var numBoostersMNetCapacityPerBusFromIndoorUnits = 0;
			// This sum uses every device's full M-Net points, unlike the per-bus tally above.
			var mnetPointsOfAllIndoorUnits = mNetDevices.Sum(d => d.MNetPoints);
			if (mnetPointsOfAllIndoorUnits > 0) numBoostersMNetCapacityPerBusFromIndoorUnits = (int)Math.Floor(mnetPointsOfAllIndoorUnits / mnetPointsPerConnectedUnit);

            // For series S, a bus tally of 12 or more needs at least one booster.
            var numBoostersMNetToPortSX = Series == OutdoorUnitSeries.S && mnetPointsThisBus >= mnetPointsFromPortSX ? 1 : 0;

            var numBoostersMax = Math.Max(Math.Max(numBoostersGlobalMNetCapacity, numBoostersMNetCapacityPerBusFromIndoorUnits), numBoostersMNetToPortSX);

            var boosters = new List<int>();
            for (var i = 0; i < numBoostersMax; i++)
            {
                boosters.Add(i);
            }

            return boosters;
        }

        /// <summary>
        /// Base units are cleaned up before the base cleanup, and the static design-tool
        /// subscription is dropped last so the instance is no longer held by it.
        /// </summary>
        protected override void CleanupOverride()
		{
			if (_baseUnits != null)
			{
				_baseUnits.ForEach(bu => bu.Cleanup());
				_baseUnits.Clear();
			}
			base.CleanupOverride();
            DesignToolInterface.ResponseReceived -= OnDesignToolInterfaceResponseReceived;
		}

		/// <summary>
		/// Runs on every connect and disconnect of a port, so diameters and the filter registration
		/// follow the connection state.
		/// </summary>
		private void OnConnectionChanged()
		{
			//wichtig für tooltip und addresses
			UpdateAllChildren();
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

        protected override void OnAddressNumberChangedOverride() => SetAdditionalDescription();

        /// <summary>
        /// A new design-tool response can bring corrected capacities, which the label shows.
        /// </summary>
        private void OnDesignToolInterfaceResponseReceived(object sender, EventArgs e) => SetAdditionalDescription();

        ~PlotElementOutdoorUnit()
		{
			// With base units, the Address setter routes this null to the first base unit;
			// otherwise it goes to base.Address. Either way it raises the address change
			// notifications.
			Address = null;
		}
		#endregion
	}
}
