namespace Misaro.Hvrf
{
    using System.Linq;

    using Misaro.Core;
    using Misaro.Data;
    using Misaro.Plot;

    public static class HvrfExtensions
    {
        /// <summary>
        /// Extension method to check if a given <see cref="CoolingCycle"/> includes at least one Indoor Unit
        /// which has <see cref="PipeSystemType"/> water
        /// </summary>
        /// <param name="cycle">Extending <see cref="CoolingCycle"/></param>
        public static bool? IsHvrf(this CoolingCycle cycle)
        {
            if (cycle == null)
            {
                return default;
            }

            // Only the R2, None and Y series can be HVRF. Every other series is false at once.
            if (cycle.Series != OutdoorUnitSeries.R2 && cycle.Series != OutdoorUnitSeries.Undefined && cycle.Series != OutdoorUnitSeries.Y)
            {
                return false;
            }

            bool hasIndoorUnit = false;
            foreach (PlotElement element in cycle.PlotElements)
            {
                if (element is PlotElementBC bc)
                {
                    return bc.BCProperties.SystemType == Data.BCData.BcSystemType.Hbc;
                }
                else if (element is PlotElementIndoorUnit unit)
                {
                    if (unit.UnitProperties.PipeSystemType == Data.PipeSystemType.Water)
                    {
                        return true;
                    }

                    hasIndoorUnit = true;
                }
                else if (element is PlotElementHydroUnit hydroUnit)
                {
                    return true;
                }
                else if (element is PlotElementOutdoorUnit outdoorUnit)
                {
                    // An outdoor unit only decides the result when it is a Y unit that requires
                    // hydro units. Otherwise the scan goes on.
                    if (outdoorUnit.UnitProperties is Data.OutdoorUnitDataY yUnit)
                    {
                        if (yUnit.RequiredHydroUnits?.Any() == true)
                        {
                            return true;
                        }
                    }
                }
            }

            // When nothing decided, Y or a cycle with only non-water indoor units gives false, while R2 and None give null (undetermined).
            if (cycle.Series == OutdoorUnitSeries.Y || hasIndoorUnit)
            {
                return false;
            }

            return default;
        }

        /// <summary>
        /// Extension method to detect a <see cref="CoolingCycle"/> with mixed water and refrigerant indoor units
        /// </summary>
        public static bool HasMixedIndoorUnits(this CoolingCycle cycle)
        {
            if (!cycle.PlotElements.OfType<PlotElementIndoorUnit>().All(iu => iu.UnitProperties.PipeSystemType == Data.PipeSystemType.Water))
            {
                return !cycle.PlotElements.OfType<PlotElementIndoorUnit>().All(iu => iu.UnitProperties.PipeSystemType == Data.PipeSystemType.Refrigerant);
            }

            return false;
        }
    }
}
