/*
 * Computes a water total for a cycle from its branch-load result: a per-length share for each
 * water pipe, plus the amount stored on each water indoor unit and on each BC of the Hbc system
 * type. IsHvrf from HvrfExtensions and the easy validity check act as gates before anything is
 * read, and the other two methods return fixed diameter sets.
 */
namespace Misaro.Hvrf
{
    using System.Linq;

    using Misaro.Core;
    using Misaro.Data;
    using Misaro.Data.Helpers;
    using Misaro.Plot;

    public static class HvrfCalculator
    {
        public static double GetTotalWaterAmount(this CoolingCycle cycle)
        {
            // IsHvrf can return null for R2 or Undefined cycles where nothing decides; only a true
            // result passes, so null also ends in -1.
            if (cycle?.IsHvrf() == true && cycle?.IsValidCycle?.IsEasyValid == true)
            {
                var cycleCalculation = cycle?.OutdoorUnit.GetBranchLoad();

                if (cycleCalculation != null)
                {
                    double totalWaterAmount = 0.0;

                    IPipe[] pipelines = cycleCalculation.Pipes
                        .Where(p => p.PipeSystemType == PipeSystemType.Water)
                        .ToArray();

                    // Only liquid diameters 20 and 32 add anything, and any other diameter
                    // contributes zero. Example: a pipe of length 10 at diameter 20 adds 10 ×
                    // 0.341 = 3.41.
                    foreach (var pipe in pipelines)
                    {
                        if (pipe.DiameterLiquid == 20)
                        {
                            totalWaterAmount += pipe.Length * 0.341;
                        }
                        else if (pipe.DiameterLiquid == 32)
                        {
                            totalWaterAmount += pipe.Length * 0.804;
                        }
                    }

                    PlotElementIndoorUnit[] indoorUnits = cycleCalculation.PlotElements
                        .OfType<PlotElementIndoorUnit>()
                        .Where(i => i.UnitProperties.PipeSystemType == PipeSystemType.Water)
                        .ToArray();

                    foreach (var indoorUnit in indoorUnits)
                    {
                        totalWaterAmount += indoorUnit.UnitProperties.WaterAmount;
                    }

                    PlotElementBC[] heatBc = cycleCalculation.PlotElements
                        .OfType<PlotElementBC>()
                        .Where(bc => bc.BCProperties.SystemType == BCData.BcSystemType.Hbc)
                        .ToArray();

                    foreach (var h in heatBc)
                    {
                        totalWaterAmount += h.BCProperties.WaterAmount;
                    }

                    return totalWaterAmount;
                }
            }

            // -1.0 marks that there is no result (not a water cycle, not valid, or no branch
            // load), which keeps it apart from a real total of 0.0 for a cycle with nothing
            // water-based.
            return -1.0;
        }

        public static DiameterSet GetPipeDiametersBetweenTPieceAndHbc(OutdoorUnitData outdoorUnit)
        {
            // Example: Code 400 gives (16, 18), while Code 450 or more gives (18, 22).
            if (outdoorUnit.Code < 450)
            {
                return new DiameterSet(16, 18);
            }
            else
            {
                return new DiameterSet(18, 22);
            }
        }

        public static DiameterSet GetDefaultWaterPipeValues()
        {
            return new DiameterSet(20, -1, -1)
            {
                PipeSystemType = PipeSystemType.Water,
            };
        }
    }
}
