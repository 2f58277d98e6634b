/*
 * Outdoor unit data for the S series, whose pipe and height limits start from fixed defaults that
 * can be overridden one property at a time. Each limit override passes its own property name and
 * default to GetPipeValue. That method returns the value stored under that name by
 * SetCustomPipeValue, or else the default. The constructor also sets the image and creates the
 * override dictionary.
 */
using System.Collections.Generic;

namespace Misaro.Data
{
	public class OutdoorUnitDataS : OutdoorUnitData
	{
		private static double MaxPipeLength_S					{ get { return 120; } }
		private static double MaxDistanceToRemotestElement_S	{ get { return 80; } }
		private static double MaxPipeLengthAfterFirstBranch_S	{ get { return 30; } }
		private static double MaxHeightToIndoorUnitsBelow_S		{ get { return 30; } }
		private static double MaxHeightToIndoorUnitsAbove_S		{ get { return 20; } }
		private static double MaxHeightBetweenIndoorUnits_S		{ get { return 12; } }
		
		/// <summary>
		/// Keys are the exact names passed by the limit getters. A key that matches none of them is
		/// stored but never read.
		/// </summary>
		private readonly Dictionary<string, double> _customPipeValues;

		public override object ProductSubCategory
		{
			get { return "S"; }
		}

		public override double MaxPipeLength
		{
			get { return GetPipeValue("MaxPipeLength", MaxPipeLength_S); }
		}

		public override double MaxDistanceToRemotestElement
		{
			get { return GetPipeValue("MaxDistanceToRemotestElement", MaxDistanceToRemotestElement_S); }
		}

		public override double MaxPipeLengthAfterFirstBranch
		{
			get { return GetPipeValue("MaxPipeLengthAfterFirstBranch", MaxPipeLengthAfterFirstBranch_S); }
		}

		public override double MaxHeightToIndoorUnitsBelow
		{
			get { return GetPipeValue("MaxHeightToIndoorUnitsBelow", MaxHeightToIndoorUnitsBelow_S); }
		}

		public override double MaxHeightToIndoorUnitsAbove
		{
			get { return GetPipeValue("MaxHeightToIndoorUnitsAbove", MaxHeightToIndoorUnitsAbove_S); }
		}

		public override double MaxHeightBetweenIndoorUnits
		{
			get { return GetPipeValue("MaxHeightBetweenIndoorUnits", MaxHeightBetweenIndoorUnits_S); }
		}

		public double MaxPipeLengthBeforeBranchBoxes
		{
			get { return 55; }
		}

		public double MaxTotalPipeLengthAfterBranchBoxes
		{
			get { return 95; }
		}

		public double IncreaseDiameterPipeLengthLongestBranch
		{
			// Units with code 200 or above use 60, and every smaller code gets 1000.
			get { return (Code >= 200) ? 60 : 1000; }
		}

		public double IncreaseDiameterPipeLengthBeforeBranchBoxes
		{
			get { return (Code >= 200) ? 20 : 1000; }
		}

		public OutdoorUnitDataS(string modelName, string modelSuffix, uint code, double capacity, 
								double capacityHeating, int diameterGas, int diameterLiquid,
								uint maxIndoorUnits, double maxLiqAdd) 
			: base(OutdoorUnitSeries.S, modelName, modelSuffix, code, capacity,
				   capacityHeating, diameterGas, diameterLiquid, maxIndoorUnits, maxLiqAdd)
		{
			Image = "PUMY.png";
			_customPipeValues = new Dictionary<string, double>();
		}

		private double GetPipeValue(string propertyName, double defaultValue)
		{
			double customValue;
			// If the name has no entry, for example before any SetCustomPipeValue call, the
			// default is returned, such as 120 for MaxPipeLength.
			return _customPipeValues.TryGetValue(propertyName, out customValue)
				? customValue
				: defaultValue;
		}

		public void SetCustomPipeValue(string propertyName, double customValue)
		{
			// Assigning through the indexer replaces an earlier value for the same name instead of
			// throwing, so the last call wins.
			_customPipeValues[propertyName] = customValue;
		}
	}
}
