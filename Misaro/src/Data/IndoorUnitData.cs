using System;
using System.Collections.Generic;
using System.Linq;
using Misaro.Properties;

namespace Misaro.Data
{
	/// <summary>
	/// Represents all data that can be found in a price list for an indoor unit.
	/// </summary>
	public class IndoorUnitData : ElementSharedData, ISpecialOutdoorUnitRequiringDevice
	{
		/// <summary>
		/// Sets the short name of an element without concatenating the generated name parts.
		/// </summary>
		public string ExplicitName;

		/// <summary>
		/// Size of the gas connection ([mm], fraction, NOT pipe diameter in [mm]). If not set, the
		/// standard connection size will be used. Set the correct value in a configuration trigger
		/// with <code>Property= CustomDiameterGas, Value= <i>ConnectionSizeHere</i></code>.
		/// </summary>
		public int? CustomDiameterGas;

		/// <summary>
		/// Size of the liquid connection ([mm], fraction, NOT pipe diameter in [mm]). If not set, the
		/// standard connection size will be used. Set the correct value in a configuration trigger
		/// with <code>Property= CustomDiameterLiquid, Value= <i>ConnectionSizeHere</i></code>.
		/// </summary>
		public int? CustomDiameterLiquid;

		public double WaterAmount;

		private HashSet<OutdoorUnitData> _requiredOutdoorUnits;
		private HashSet<IndoorUnitData> _foreignUnits;
		private HashSet<IExportable> _irReceivers;
		private HashSet<UnitAccessory> _unitAccessories;
		private List<RefrigerantType> _refrigerants;

		private string _pipingCode;

		/// <summary> Product Category: Indoor unit. </summary>
		public override ProductCategories ProductCategory
		{
			get { return ProductCategories.IndoorUnits; }
		}
		/// <summary> Product Sub-Category: Indoor unit type. </summary>
		public override object ProductSubCategory
		{
			get { return UnitType; }
		}

		/// <summary> Unit name, e.g. 'Multi Flexi' </summary>
		public string      UnitName            { get; set; }
		/// <summary> Unit type </summary>
		public IndoorUnitTypes UnitType            { get; set; }
		/// <summary>
		/// Unit description
		/// </summary>
		public string UnitDescription { get; set; }
		/// <summary> Model name, e.g. '13'a </summary>
		public string      ModelName           { get; set; }
		/// <summary> Description of the model on this price list. Will be used to output an indoor unit description. </summary>
		public string      ModelDescription    { get; set; }
		/// <summary> Indoor unit code </summary>
		public uint            Code                { get; set; }
		/// <summary> Cooling capacity </summary>
		public double              Capacity            { get; set; }
		/// <summary> Heating capacity </summary>
		public double              CapacityHeating     { get; set; }

		/// <summary>
		/// Builds a new instance on every read, so changes made to one "Empty" unit never reach
		/// another.
		/// </summary>
		public static IndoorUnitData Empty
		{
			get { return new IndoorUnitData(LesSeries.VRF, "Undefined", "Undefined", "", "", IndoorUnitTypes.Box); }
		}

		/// <summary>
		/// Indicates whether or not this is a single indoor unit. Indoor units that are single don't use level
		/// shifters usually, or they can't be used in master circuits when using Klimalights. Needed to measure
		/// distances from the unit's edge when one-row plotting is used.
		/// </summary>
		public bool IsSingle { get; set; }
		/// <summary>
		/// Created on first read, so callers never get null.
		/// </summary>
		public HashSet<UnitAccessory> UnitAccessories
		{
			get { return _unitAccessories ?? (_unitAccessories = new HashSet<UnitAccessory>()); }
		}

		public string Image
		{
			set
			{
				ImageSource = KlimaConfig.IndoorUnitsImageDir + value;
				ImageSourceHi = KlimaConfig.IndoorUnitsHiResImageDir + value;
			}
		}

		public List<RefrigerantType> Refrigerants
		{
			get { return _refrigerants ?? (_refrigerants = new List<RefrigerantType>()); }
		}

		/// <summary>
		/// Returns the full product name string, e.g. 'UnitName-ModelNameCode', used in output files and
		/// debug functions. Description field in the price lists takes preference.
		/// </summary>
		/// <returns> Product name </returns>
		protected override string GetProductName()
		{
			return FullName;
		}

		/// <summary>
		/// Get this indoor unit's default installation height.
		/// </summary>
		public double DefaultInstallationHeight
		{
			get
			{
				// Ceiling- and channel-mounted types, including Undetermined, give -1, wall units
				// -2, and every other type 0.
				switch (UnitType)
				{
					case IndoorUnitTypes.Undetermined:
					case IndoorUnitTypes.Channel:
					case IndoorUnitTypes.Ceiling:
					case IndoorUnitTypes.Ceiling2:
					case IndoorUnitTypes.Ceiling4:
					case IndoorUnitTypes.UnderCeiling:
					case IndoorUnitTypes.ConnectionKit:
						return -1;
					case IndoorUnitTypes.Wall:
						return -2;
					default:
						return 0;
				}
			}
		}

		/// <summary>
		/// A MinCapacity of zero or below means the unit has no custom capacity range.
		/// </summary>
		public bool HasCustomCapacity
		{
			get { return MinCapacity > 0.0; }
		}

		public double MinCapacity { get; set; }

		public double MaxCapacity { get; set; }

		public double MinHeatingCapacity { get; set; }

		public double MaxHeatingCapacity { get; set; }

		private bool _isPlottableElement = true;
		public override bool IsPlottableElement
		{
			get { return _isPlottableElement; }
		}

		public PipeSystemType PipeSystemType { get; set; }

		public LesSeries Series { get; private set; }

		/// <summary>
		/// A null or empty Sap falls back to ProductCode.
		/// </summary>
		public string ProductCodeOrSap
		{
			get { return string.IsNullOrEmpty(Sap) ? ProductCode : Sap; }
		}

		public List<uint> AllowedRCGroups = new List<uint>();

        public IndoorUnitData(
			LesSeries series,
			string unitName, string model, string imageSource, string imageSourceHi,
			IndoorUnitTypes unitType)
		{
			// Assigned directly rather than through the Image setter, so the given paths are used
			// exactly as passed.
			Series = series;
			UnitName			= unitName;
			UnitType			= unitType;
			ModelName			= model;
			ImageSource			= imageSource;
			ImageSourceHi		= imageSourceHi;
		}

		public override string FullName
		{
			get
			{
				// A name set through ExplicitName or the ShortName setter replaces the generated
				// name completely.
				if (!string.IsNullOrEmpty(ExplicitName)) return ExplicitName;
				if (Series == LesSeries.VRF)
				{
					// VRF example: UnitName "X", PipingCode "P", Code 50, ModelName "A" gives
					// "X-P50A". With Code 0 the piping code and code are left out, giving "X-A".
					// Other series join the parts with no dash: "X50A".
					if (Code > 0)
						return $"{UnitName}-{PipingCode}{Code}{ModelName}";
					else return $"{UnitName}-{ModelName}";
				}
				else
					return $@"{UnitName}{Code}{ModelName}";
			}
		}

		/// <summary>
		/// Reading gives FullName and writing sets ExplicitName, so a value written here comes back
		/// unchanged from both FullName and ShortName.
		/// </summary>
		public override string ShortName
		{
			get { return FullName; }
			set { ExplicitName = value;}
		}

		public string PipingCode
		{
			// An explicit value wins even when empty, because only null falls back. Water systems
			// then default to "WP" and all other systems to "P".
			get { return _pipingCode ?? (PipeSystemType == PipeSystemType.Water ? "WP" : "P"); }
			set { _pipingCode = value; }
		}

		#region ISpecialOutdoorUnitRequiringDevice member functions

		public HashSet<OutdoorUnitData> RequiredOutdoorUnits
		{
			get { return _requiredOutdoorUnits ?? (_requiredOutdoorUnits = new HashSet<OutdoorUnitData>()); }
		}

		/// <summary>
		/// An empty set means the unit has no restriction, not that no outdoor unit fits.
		/// </summary>
		public bool RequiresSpecialOutdoorUnits
		{
			get { return RequiredOutdoorUnits.Count > 0; }
		}

		public bool IsCompatibleOutdoorUnit(OutdoorUnitData outdoorUnit)
		{
			// Return correct value for non-special IUs
			if (!RequiresSpecialOutdoorUnits)
				return true;

			// The getter never returns null, so only Contains decides the result here.
			return (RequiredOutdoorUnits?.Contains(outdoorUnit)) ?? false;
		}

		#endregion

		public void SetIsPlottableElement(bool isPlottable)
		{
			_isPlottableElement = isPlottable;
		}

		public HashSet<IndoorUnitData> ForeignUnits
		{
			get { return _foreignUnits ?? (_foreignUnits = new HashSet<IndoorUnitData>()); }
		}

		/// <summary>
		/// Reads the field instead of ForeignUnits so that checking does not create an empty set.
		/// Null or empty gives false.
		/// </summary>
		public bool IsAdapter
		{
			get { return (_foreignUnits != null && _foreignUnits.Any()); }
		}

		[Obsolete]
		public HashSet<IExportable> IrReceivers
		{
			get { return _irReceivers ?? (_irReceivers = new HashSet<IExportable>()); }
		}

		public double MNetPoints
		{
			// Codes up to and including 140 count 1 point, and larger codes count 7.
			get { return Code <= 140 ? 1 : 7; }
		}

		public void AddReceiver(IExportable receiverData)
		{
			IrReceivers.Add(receiverData);
		}

		public void AddAccessory(UnitAccessory accessory)
		{
			UnitAccessories.Add(accessory);
		}

		public override string ToString()
		{
			return $"[{GetType()}], Unit: {UnitName}, Model: {ModelName}, CapacityCode: {Code}";
		}

		public int GetDiameterLiquid()
		{
			// A custom size wins whenever it is set, including zero.
			if (CustomDiameterLiquid != null)
			{
				return (int)CustomDiameterLiquid;
			}

			// Code 50 and below gives 6 and anything above gives 10, e.g. Code 56 gives 10.
			return (Code > 50) ? 10 : 6;
		}

		public int GetDiameterGas()
		{
			if (CustomDiameterGas != null)
			{
				return (int)CustomDiameterGas;
			}

			// Bands by Code: up to 50 gives 12, 51 to 140 gives 16, 141 to 200 gives 18, and above
			// 200 gives 22. For example, Code 160 gives 18.
			if (Code <= 50)
			{
				return 12;
			}

			if (Code <= 140)
			{
				return 16;
			}

			return Code <= 200 ? 18 : 22;
		}
	}
}
