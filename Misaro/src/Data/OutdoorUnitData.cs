using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Misaro.Properties;

namespace Misaro.Data
{
	/// <summary>
	/// Represents all data that can be found in a price list for outdoor units. 
	/// </summary>
	public class OutdoorUnitData : ElementSharedData
	{
		#region Calculation of Liquid additions

		/// <summary>
		/// Max. allowed volume of liquid refrigerant additions.
		/// </summary>
		public double MaxLiqAdd;

		/// <summary>
		/// The formula ID used for calculation of the liquid addition volume. Setting
		/// the value makes all connected boxes inherit the corresponding functor
		/// setting.
		/// </summary>
		public int MaxLiqAddAmountFormulaId { get; set; }

		/// <summary>
		/// Enables the use of individual pipe restrictions. All availble restrictions
		/// are dons by emitting the correct triggers.
		/// <list type="bullet">
		///		<item>
		///			<term>MaxPipeLength</term>
		///			<description>
		///			Trigger values are added to the virtual property of base class, which
		///			will be used throughout the plotter. Deactivate by giving negative value.
		///			</description>
		///		</item>
		///		<item>
		///			<term>MaxDistanceToRemotestElement</term>
		///			<description>
		///			Trigger values are added to the virtual property of base class, which
		///			will be used throughout the plotter. Deactivate by giving negative value.
		///			</description>
		///		</item>
		///		<item>
		///			<term>MaxPipeLengthAfterFirstBranch</term>
		///			<description>
		///			Trigger values are added to the virtual property of base class, which
		///			will be used throughout the plotter. Deactivate by giving negative value.
		///			</description>
		///		</item>
		///		<item>
		///			<term>MaxHeightToIndoorUnitsBelow</term>
		///			<description>
		///			Trigger values are added to the virtual property of base class, which
		///			will be used throughout the plotter. Deactivate by giving negative value.
		///			</description>
		///		</item>
		///		<item>
		///			<term>MaxHeightToIndoorUnitsAbove</term>
		///			<description>
		///			Trigger values are added to the virtual property of base class, which
		///			will be used throughout the plotter. Deactivate by giving negative value.
		///			</description>
		///		</item>
		///		<item>
		///			<term>MaxHeightBetweenIndoorUnits</term>
		///			<description>
		///			Trigger values are added to the virtual property of base class, which
		///			will be used throughout the plotter. Deactivate by giving negative value.
		///			</description>
		///		</item>
		/// </list>
		/// </summary>
		public ICustomPipeFunction CustomPipeFunction { get; set; }

		/// <summary>
		/// -1 is the base default, so the restriction is off unless a series overrides it.
		/// </summary>
		public virtual double MaxPipeLength { get { return -1; } }

		/// <summary>
		/// Multiply this value with this units <see cref="Code" />  and you will get the
		/// correction value which must be added to the MNet correction
		/// </summary>
		public double MNetPoints
		{
			get { return -32; }
		}

		/// <summary>
		/// Pipe length from <see cref="OutdoorUnitData" /> to remotest element, in
		/// [m]. Negative value deactivates this pipe restriction.
		/// </summary>
		public virtual double MaxDistanceToRemotestElement { get { return -1; } }

		/// <summary>
		/// Backup field for original liquid amount of this unit.
		/// </summary>
		private double _originalLiqAmount;

		/// <summary>	Gets or sets the original liquid amount of this unit. </summary>
		/// <value> The original liquid amount. </value>
		public double OriginalLiqAmount
		{
			// With base units the stored value is ignored and their amounts are summed. The setter
			// therefore only matters for a unit without base units.
			get { return CalculateOriginalLiqAmount(); }
			set {	_originalLiqAmount = value;	}
		}

		#endregion

		#region Pipe dimensions

		/// <summary>
		/// Pipe length from <see cref="OutdoorUnitData" /> to the first Y-branch, in
		/// [m]. Negative value deactivates this pipe restriction.
		/// </summary>
		public virtual double MaxPipeLengthAfterFirstBranch { get { return -1; } }

		/// <summary>
		/// The diameter to be used after the first branch. If NaN, the OUs pipe diameter setting will be used.
		/// </summary>
		public virtual double IncreaseDiameterAfterFirstBranch { get { return double.NaN; } }

		/// <summary>
		/// Height difference to the highest indoor unit, in [m], length positive value.
		/// This height restriction is only applied to indoor units that are
		/// installed (most of the times) *below* the outdoor unit. However, source
		/// outdoor unit data must specify this restriction as a positive value.
		/// Negative value deactivates this restriction.
		/// </summary>
		public virtual double MaxHeightToIndoorUnitsBelow { get { return -1; } }

		/// <summary>
		/// Height difference to the highest indoor unit, in [m], length positive value.
		/// This height restriction is only applied to indoor units that are
		/// installed (most of the times) *above* the outdoor unit. However, source
		/// outdoor unit data must specify this restriction as a positive value.
		/// Negative value deactivates this restriction.
		/// </summary>
		public virtual double MaxHeightToIndoorUnitsAbove { get { return -1; } }

		/// <summary>
		/// Height difference between the highest and lowest indoor unit, in [m],
		/// length positive value.
		/// </summary>
		public virtual double MaxHeightBetweenIndoorUnits { get { return -1; } }

		/// <summary>
		/// Base multipliers are 1.3 and 2, and series classes may override them.
		/// </summary>
		public virtual double CustomCapacityMultiplierMin { get { return 1.3; } }

		public virtual double CustomCapacityMultiplierMax { get { return 2; } }

		/// <summary>
		/// The gas pipe diameter in mm.
		/// </summary>
		protected int _diameterGas;

		/// <summary>
		/// The liquid pipe size in mm of a specific outdoor unit.
		/// </summary>
		protected int _diameterLiquid;

		/// <summary>
		/// The base class ignores parameters and returns the constructor value. Series classes may
		/// use parameters.
		/// </summary>
		public virtual int GetDiameterGas(object parameters)
		{
			return _diameterGas;
		}

		public virtual int GetDiameterLiquid(object parameters)
		{
			return _diameterLiquid;
		}



		#endregion

		#region Outdoor Unit configuration settings

		/// <summary>
		/// Architecture series - this is the new name for families (e.g. SET_FREE_V, R2).
		/// </summary>
		public OutdoorUnitSeries Series;

		/// <summary>
		/// Model name, e.g. 'SET_FREE_V'.
		/// </summary>
		public string ModelName;

		public List<OutdoorUnitData> BaseUnits { get; }

		/// <summary>
		/// BaseUnits is assigned in the constructor, so it is never null here.
		/// </summary>
		public bool HasBaseUnits
		{
			get { return BaseUnits.Count != 0; }
		}

		/// <summary>
		/// Unit code suffix (after efficiency designation), e.g. 'SET_FREE_V 12'
		/// unit will have 12 here (after 'P').
		/// </summary>
		public string              ModelSuffix;

		/// <summary>
		/// Efficiency designation - the character (not single digit value) indicating efficiency of the
		/// system. Default: P - high efficiency. 
		/// </summary>
		public string              Efficiency;

		/// <summary>
		/// Full price list code of this unit, e.g. 140.
		/// </summary>
		public uint                    Code;

		/// <summary>
		/// Full product name
		/// </summary>
		public override string FullName
		{
			get { return $"{ModelName}-{Efficiency}{Code}{ModelSuffix}"; }
		}

		/// <summary> Maximum number of indoor units that can be connected to this unit. </summary>
		public uint MaxIndoorUnits;

		/// <summary>
		/// Whether or not there is a twinning kit for this outdoor unit
		/// </summary>
		public bool HasTwinningKit
		{
			// Null or empty TwinningKit means there is no kit.
			get { return !string.IsNullOrEmpty(TwinningKit); }
		}

		public string TwinningKit;

		private HashSet<UnitAccessory> _unitAccessories;
		private List<RefrigerantType> _refrigerants;

		/// <summary>
		/// Outdoor unit data
		/// </summary>
		public static OutdoorUnitData Empty
		{
			// A new placeholder on every read, with zero code, capacity and diameters.
			get { return new OutdoorUnitData(OutdoorUnitSeries.Undefined, "Undefined", "", 0, 0, 0, 0, 0, 0, 0); }
		}

		public HashSet<UnitAccessory> UnitAccessories
		{
			get { return _unitAccessories ?? (_unitAccessories = new HashSet<UnitAccessory>()); }
		}

		public string Image
		{
			set
			{
				ImageSource = KlimaConfig.OutdoorUnitsImageDir + value;
				ImageSourceHi = KlimaConfig.OutdoorUnitsHiResImageDir + value;
			}
		}

		public List<RefrigerantType> Refrigerants
		{
			get { return _refrigerants ?? (_refrigerants = new List<RefrigerantType>()); }
		}

		public double Capacity               { get; set; }
		public double CapacityHeating        { get; set; }

		/// <summary>
		/// Total liquid addition along this unit.
		/// </summary>
		public double AdditionalLiquidAmountSelf
		{
			// Only the total, including base units, can be read from outside.
			protected get; set;
		}

		public double AdditionalLiquidAmount
		{
			// Recursive. For example, 0.5 of its own plus base units holding 1.2 and 0.8 gives
			// 2.5.
			get { return AdditionalLiquidAmountSelf + BaseUnits.Sum(u => u.AdditionalLiquidAmount); }
		}

		/// <summary> Product Category: Outdoor unit. </summary>
		public override ProductCategories ProductCategory
		{
			get { return ProductCategories.OutdoorUnits; }
		}

		public override bool IsPlottableElement
		{
			get { return true; }
		}

		#endregion

		public OutdoorUnitData(OutdoorUnitSeries series, 
			string modelName, string modelSuffix, uint code, double capacity, 
			double capacityHeating, int diameterGas, int diameterLiquid, uint maxIndoorUnits, double maxLiqAdd)
		{
			Series            = series;
			ModelName         = modelName;
			ModelSuffix       = modelSuffix;
			Code              = code;
			Capacity          = capacity;
			CapacityHeating   = capacityHeating;
			MaxIndoorUnits    = maxIndoorUnits;
			MaxLiqAdd         = maxLiqAdd;

			_diameterGas      = diameterGas;
			_diameterLiquid   = diameterLiquid;

			// Every unit starts as "P". FullName example: ModelName "M", Code 140, empty suffix
			// gives "M-P140".
			Efficiency        = "P";
			// Must be assigned before UpdateImageSource, which reads BaseUnits.Count.
			BaseUnits      = new List<OutdoorUnitData>();

			Price             = 0;
			Image             = "";

			// The short name leaves out efficiency and code. ModelName "M" with suffix "X" gives
			// "M-X".
			ShortName = $"{ModelName}-{ModelSuffix}";
			// Runs last so that its count-based file name replaces the paths set through Image
			// above.
			UpdateImageSource();
		}

		/// <summary>
		/// Returns the full product name string, e.g. 'ModelName-EfficiencyCode', used in output files and
		/// debug functions. Description field in the price lists takes preference.
		/// </summary>
		/// <returns> Product name </returns>
		protected override string GetProductName()
		{
			return $"{ModelName}-{Efficiency}{Code}{ModelSuffix}";
		}

		private void UpdateImageSource()
		{
			// The file is named after the number of base units, at least 1: none gives "1", three
			// give "3". The invariant culture keeps the digits the same in every locale.
			ImageSource =   KlimaConfig.OutdoorUnitsImageDir   + (BaseUnits.Count == 0 ? 1 : BaseUnits.Count).ToString(CultureInfo.InvariantCulture) + KlimaConfig.Settings.DefaultImageFileExtension;
			ImageSourceHi = KlimaConfig.OutdoorUnitsHiResImageDir + (BaseUnits.Count == 0 ?  1 : BaseUnits.Count).ToString(CultureInfo.InvariantCulture) + KlimaConfig.Settings.DefaultImageFileExtension;
		}

		public void AddBaseUnit(OutdoorUnitData data)
		{
			// Null is ignored. Duplicates are kept, and the image is refreshed after each add.
			if (data != null)
			{
				BaseUnits.Add(data); UpdateImageSource();
			}
		}

		public void AddAccessory(UnitAccessory accessory)
		{
			UnitAccessories.Add(accessory);
		}

		/// <summary>
		/// The base class returns Code unchanged for any pipe length.
		/// </summary>
		public virtual uint GetCorrectedCode(double longestPipeLength)
		{
			return Code;
		}

		public double CalculateOriginalLiqAmount()
		{
			// Recursive. For example, two base units holding 5.2 and 4.8 give 10.0, and the unit's
			// own stored value is not used.
			return (BaseUnits?.Count > 0) ? BaseUnits.Sum(b => b.OriginalLiqAmount) : _originalLiqAmount;
		}

		public override string ToString()
		{
			return $"[{GetType()}], Unit: {Series}, Model: {ModelName}, CapacityCode: {Efficiency}{Code}";
		}
	}
}
