/*
 * Builds the allowed outdoor unit capacity window for a calculation and tests outdoor units
 * against it. Create picks the variant from the series: S compares the double Capacity, every
 * other series compares the integer Code and accepts only Y or R2 units. When every indoor unit is
 * PWFY, or any is a PAC of model AH, the lower limit is the full total. Otherwise it is the total
 * divided by the multiplier. The upper limit is always twice the total.
 */
using System;
using System.Linq;
using Misaro.Plot;

namespace Misaro.Data
{
    internal abstract class CapacityRange
    {
        public static CapacityRange Create(OutdoorUnitSeries series, CalculationData cd, double capacityMultiplier)
        {
            var indoorUnits = cd.PlotElements.OfType<PlotElementIndoorUnit>().ToList();

            // All returns true on an empty list, so a calculation with no indoor units also takes
            // this branch.
            var allPwfy = indoorUnits.All(pe => pe.UnitProperties.UnitName == "PWFY");
            if (allPwfy)
            {
                switch (series)
                {
                    case OutdoorUnitSeries.S: return new CapacityRangeS(cd.TotalCoolingCapacity, cd.TotalCoolingCapacity * 2);
                    default: return new CapacityRangeR2Y(cd.TotalCapacityCode, cd.TotalCapacityCode * 2);
                }
            }

            var pac = indoorUnits.Any(pe => pe.UnitProperties.UnitName == "PAC" && pe.UnitProperties.ModelName == "AH");
            if (pac)
            {
                switch (series)
                {
                    case OutdoorUnitSeries.S: return new CapacityRangeS(cd.TotalCoolingCapacity, cd.TotalCoolingCapacity * 2);
                    default: return new CapacityRangeR2Y(cd.TotalCapacityCode, cd.TotalCapacityCode * 2);
                }
            }

            // NaN means no multiplier was given, so R2 defaults to 1.5 and other series to 1.3.
            var multiplier = double.IsNaN(capacityMultiplier) ? (series == OutdoorUnitSeries.R2 ? 1.5 : 1.3) : capacityMultiplier;
            switch (series)
            {
                // For example a total of 20 with multiplier 1.3 gives a lower limit of about 15.38
                // and an upper limit of 40.
                case OutdoorUnitSeries.S: return new CapacityRangeS(cd.TotalCoolingCapacity / multiplier, cd.TotalCoolingCapacity * 2);
                // Lower code limit is rounded up, for example code 100 on R2 gives ceil(100 / 1.5)
                // = 67 and an upper limit of 200.
                default: return new CapacityRangeR2Y(Convert.ToUInt32(Math.Ceiling(cd.TotalCapacityCode / multiplier)), cd.TotalCapacityCode * 2);
            }
        }

        public abstract bool IsInRange(OutdoorUnitData outdoorUnit);
        public abstract bool IsAboveLowerLimit(OutdoorUnitData outdoorUnit);
        public abstract bool IsBelowUpperLimit(OutdoorUnitData outdoorUnit);
    }

    internal class CapacityRangeR2Y : CapacityRange
    {
        public uint Min;
        public uint Max;
        public CapacityRangeR2Y(uint min, uint max)
        {
            Min = min;
            Max = max;
        }

        public override bool IsInRange(OutdoorUnitData outdoorUnit)
        {
            return IsAboveLowerLimit(outdoorUnit) && IsBelowUpperLimit(outdoorUnit);
        }

        public override bool IsAboveLowerLimit(OutdoorUnitData outdoorUnit)
        {
            // Units of any other class fail both limit checks, so they are never in range.
            return (outdoorUnit is OutdoorUnitDataY || outdoorUnit is OutdoorUnitDataR2) && outdoorUnit.Code >= Min;
        }

        public override bool IsBelowUpperLimit(OutdoorUnitData outdoorUnit)
        {
            return (outdoorUnit is OutdoorUnitDataY || outdoorUnit is OutdoorUnitDataR2) && outdoorUnit.Code <= Max;
        }

        public override string ToString()
        {
            return $"[{Min}..{Max}]";
        }
    }

    internal class CapacityRangeS : CapacityRange
    {
        public double Min;
        public double Max;
        public CapacityRangeS(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public override bool IsInRange(OutdoorUnitData outdoorUnit)
        {
            return IsAboveLowerLimit(outdoorUnit) && IsBelowUpperLimit(outdoorUnit);
        }

        public override bool IsAboveLowerLimit(OutdoorUnitData outdoorUnit)
        {
            // Only OutdoorUnitDataS units pass, compared by Capacity rather than Code.
            return outdoorUnit is OutdoorUnitDataS && outdoorUnit.Capacity >= Min;
        }

        public override bool IsBelowUpperLimit(OutdoorUnitData outdoorUnit)
        {
            return outdoorUnit is OutdoorUnitDataS && outdoorUnit.Capacity <= Max;
        }

        public override string ToString()
        {
            return $"[{Min}..{Max}]";
        }
    }
}
