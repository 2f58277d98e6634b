using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Data
{
	/// <summary>
	/// R2 series: the allowed total pipe length shrinks linearly as the distance to the branch box
	/// grows, and branch boxes must be listed as suitable.
	/// </summary>
	public class OutdoorUnitDataR2 : OutdoorUnitData
	{
		public List<BCData>        SuitableStandardBCs;
		public List<BCData>        SuitableMasterBCs;
		public List<BCData>        SuitableSlaveBCs;

		private double              _slope;
		private double              _maxPipeLengthAtZero;

		public override object ProductSubCategory
		{
			get { return "R2"; }
		}

		public static double MaxDistanceToRemotestElement_R2
		{
			get { return 190; }
		}

		/// <summary> Minimum pipe length between the (branching or reducing) device and
		/// the connected BC (box). In [m], this value must be positive.
		/// </summary>
		public static double MinDistanceToBC
		{
			get { return 1; }
		}
        
		/// <summary> Maximum pipe length between the (branching or reducing) device
		/// and the connected BC (box). In [m], this value must be positive.
		/// </summary>
		public static double MaxDistanceToBC
		{
			get { return 110; }
		}

		/// <summary> Maximum pipe length between an indoor unit and the connected BC
		/// (box). This value must be positive.
		/// </summary>
		public static double MaxPipeLengthBetweenIndoorUnitAndBC
		{
			get { return 40; }
		}

		/// <summary> Maximum pipe length between an indoor unit and the connected BC
		/// (box) in case of water systems. This value must be positive.
		/// </summary>
		public static double MaxPipeLengthBetweenIndoorUnitAndBC_Water
		{
			get { return 60; }
		}

		/// <summary>
		/// Maximum allowed height difference between this unit and the highest indoor unit 
		/// when the outdoor unit is installed above all indoor units. This value must be 
		/// positive.
		/// </summary>
		public static double MaxHeightToIndoorUnitsBelow_R2
		{
			get { return 50; }
		}

		/// <summary>
		/// Maximum allowed height difference between this unit and the highest indoor unit 
		/// when the outdoor unit is installed below all indoor units. This value must be 
		/// positive.
		/// </summary>
		public static double MaxHeightToIndoorUnitsAbove_R2
		{
			get { return 40; }
		}

		public override double MaxDistanceToRemotestElement
		{
			get { return MaxDistanceToRemotestElement_R2; }
		}

		public override double IncreaseDiameterAfterFirstBranch
		{
			// R2 always uses 40 after the first branch, where the base class returns NaN.
			get { return 40; }
		}

		public override double MaxHeightToIndoorUnitsBelow
		{
			get { return MaxHeightToIndoorUnitsBelow_R2; }
		}

		public override double MaxHeightToIndoorUnitsAbove
		{
			get { return MaxHeightToIndoorUnitsAbove_R2; }
		}

		public override double MaxHeightBetweenIndoorUnits
		{
			get
			{
				// Code 250 and below allows 10, and larger codes allow 15.
				return Code <= 250 ? 10 : 15;
			}
		}
		public override double CustomCapacityMultiplierMin
		{
			get { return 1.5; }
		}

		public override double CustomCapacityMultiplierMax
		{
			get { return 2; }
		}

		/// <summary>
		/// Gets the maximum allowed pipe length (SUM piping) when connecting to a branching 
		/// device/branching box with the minimum allowed distance. This is usually the most 
		/// constrictive pipe length value.
		/// Use <see cref="CalculateMaxAllowedPipeLengthFromDistanceToBc" /> for best resolution.
		/// </summary>
		/// <value>
		/// The maximum pipe length at minimum distance to BC.
		/// </value>
		public double MaxPipeLengthAtMinDistanceToBC { get; private set; }

		/// <summary>
		/// Gets the maximum allowed pipe length (SUM piping) when connecting to a branching 
		/// device/branching box with the maximum allowed distance. This is usually the lowest 
		/// pipe length value.
		/// Use <see cref="CalculateMaxAllowedPipeLengthFromDistanceToBc" /> for best resolution.
		/// </summary>
		/// <value>
		/// The maximum pipe length at maximum distance to BC.
		/// </value>
		public double MaxPipeLengthAtMaxDistanceToBC { get; private set; }

		public OutdoorUnitDataR2(string modelName, string modelSuffix, uint code, double capacity, double capacityHeating, int diameterGas, int diameterLiquid, uint maxIndoorUnits, double maxLiqAdd, double maxPipeLengthAtMinDistanceToBC, double maxPipeLengthAtMaxDistanceToBC)
			: base(OutdoorUnitSeries.R2, modelName, modelSuffix, code, capacity, capacityHeating, diameterGas, diameterLiquid, maxIndoorUnits, maxLiqAdd)
		{
			MaxPipeLengthAtMinDistanceToBC = maxPipeLengthAtMinDistanceToBC;
			MaxPipeLengthAtMaxDistanceToBC = maxPipeLengthAtMaxDistanceToBC;

			// Always 1 - 110 = -109 with the current constants. The zero check only avoids
			// dividing by zero.
			double distanceRange = MinDistanceToBC - MaxDistanceToBC;

		    // The line runs through (MinDistanceToBC, length at min) and (MaxDistanceToBC, length
		    // at max). With 500 and 300: slope = 200 / -109 ≈ -1.835, and length at zero = 500 +
		    // 1.835 = 501.835.
		    _slope = (distanceRange == 0.0) ? 0 : (MaxPipeLengthAtMinDistanceToBC - MaxPipeLengthAtMaxDistanceToBC) / distanceRange;
		    _maxPipeLengthAtZero = MaxPipeLengthAtMinDistanceToBC - MinDistanceToBC*_slope;

		    SuitableStandardBCs = new List<BCData>();
			SuitableMasterBCs = new List<BCData>();
			SuitableSlaveBCs = new List<BCData>();
		}

		public double CalculateMaxAllowedPipeLengthFromDistanceToBc(double distanceToBc, PipeSystemType pipeSystemType)
		{
			// Water systems get 1000 whatever the distance.
			if (pipeSystemType == PipeSystemType.Water) { return 1000; }
			
			// Distances outside 1..110 are extrapolated here, not rejected. Rounded to 2 decimals
			// with banker's rounding. With the example line, distance 110 gives 300.00.
			return Math.Round(_slope * distanceToBc + _maxPipeLengthAtZero, 2, MidpointRounding.ToEven);
		}

		public bool IsAllowedPipeLength(double totalPipLength, double distanceToBc, PipeSystemType pipeSystemType)
		{
			// Both distance bounds are inclusive and apply to water systems too.
			return distanceToBc >= MinDistanceToBC && 
				   distanceToBc <= MaxDistanceToBC && 
				   totalPipLength <= CalculateMaxAllowedPipeLengthFromDistanceToBc(distanceToBc, pipeSystemType);
		}

		public bool IsSuitableForBCs(List<BCData> bcs)
		{
			// Each box must appear in the suitable list for its own type. An empty list passes,
			// and a null list throws.
			foreach (var bc in bcs)
			{
				if ((bc.BCType == BCData.BCDataType.Standard && !SuitableStandardBCs.Contains(bc)) ||
					(bc.BCType == BCData.BCDataType.Master && !SuitableMasterBCs.Contains(bc)) ||
					(bc.BCType == BCData.BCDataType.Slave && !SuitableSlaveBCs.Contains(bc)))
				{
					return false;
				}
			}

			// Exactly two master boxes are accepted only for Code 350 and above.
			if (bcs.Count(bc => bc.BCType == BCData.BCDataType.Master) == 2)
			{
				return Code >= 350;
			}

			return true;
		}
	}
}
