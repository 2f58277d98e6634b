/*
 * Outdoor unit data for the Y series, with fixed pipe and height limits and a list of required
 * hydro units. Its liquid pipe diameter depends on the code and on a length passed in as an
 * object. GetEquivalentPipeLength maps a longest pipe length to a code-dependent sum.
 * GetCorrectedCode returns the code unchanged.
 */
using System.Collections.Generic;

namespace Misaro.Data
{
	public class OutdoorUnitDataY : OutdoorUnitData
	{
		public IList<HydroUnitData> RequiredHydroUnits { get; set; }

		public override object ProductSubCategory
		{
			get { return "Y"; }
		}

		private static double MaxPipeLength_Y					{ get { return 1000; } }
		private static double MaxDistanceToRemotestElement_Y	{ get { return 190; } }
        private static double MaxPipeLengthAfterFirstBranch_Y	{ get { return 40; } }
        private static double MaxHeightToIndoorUnitsBelow_Y		{ get { return 50; } }
        private static double MaxHeightToIndoorUnitsAbove_Y		{ get { return 40; } }
        private static double MaxHeightBetweenIndoorUnits_Y		{ get { return 15; } }

		public override double MaxPipeLength					{ get { return MaxPipeLength_Y; } }

		public override double MaxDistanceToRemotestElement		{ get { return MaxDistanceToRemotestElement_Y; } }

		public override double MaxPipeLengthAfterFirstBranch	{ get { return MaxPipeLengthAfterFirstBranch_Y; } }

		public override double MaxHeightToIndoorUnitsBelow		{ get { return MaxHeightToIndoorUnitsBelow_Y; } }

		public override double MaxHeightToIndoorUnitsAbove		{ get { return MaxHeightToIndoorUnitsAbove_Y; } }

		public override double MaxHeightBetweenIndoorUnits		{ get { return MaxHeightBetweenIndoorUnits_Y; } }

		public double IncreaseDiameterPipeLengthLongestBranch
		{
			get { return 40; }
		}

		public OutdoorUnitDataY(string modelName, string modelSuffix, uint code, double capacity, 
			double capacityHeating, int diameterGas, int diameterLiquid, 
			uint maxIndoorUnits, double maxLiqAdd)
			: base(OutdoorUnitSeries.Y, modelName, modelSuffix, code, capacity,
				   capacityHeating, diameterGas, diameterLiquid, maxIndoorUnits, maxLiqAdd)
		{

		}

		public override int GetDiameterLiquid(object parameters)
		{
			// Only a boxed double counts as a length; any other argument, including null, leaves
			// the stored diameter. Code 250 above 90, or code 300 above 40, raises the diameter to
			// at least 12. For example, a stored 10 with 95 at code 250 yields 12, while a stored
			// 16 stays 16.
			if (Code == 250 && parameters is double && ((double)parameters) > 90.0)
				return System.Math.Max(12, _diameterLiquid);
			else if(Code == 300 && parameters is double && ((double)parameters) > 40.0)
				return System.Math.Max(12, _diameterLiquid);

			return _diameterLiquid;
		}

		private double GetEquivalentPipeLength(double longestPipeLength)
		{
			// Branches are checked in order, so code 200 adds 0.35 and other codes up to 300 add
			// 0.42. For example, code 250 with 50 gives 50.42. Codes above 1250 return the length
			// unchanged.
			if (Code == 200)
				return longestPipeLength + 0.35;
			else if (Code <= 300)
				return longestPipeLength + 0.42;
			else if (Code <= 350)
				return longestPipeLength + 0.47;
			else if (Code <= 650)
				return longestPipeLength + 0.5;
			else if (Code <= 800)
				return longestPipeLength + 0.7;
			else if (Code <= 1250)
				return longestPipeLength + 0.8;
			else
				return longestPipeLength;
		}

		public override uint GetCorrectedCode(double longestPipeLength)
		{
			return Code;
		}
	}
}
