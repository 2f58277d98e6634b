/*
 * Extension methods that classify a cooling cycle by the water or refrigerant pipe system of its
 * plot elements.
 */
using System.Linq;

using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Extensions
{
    public static class HvrfExtensions
    {
        /// <summary>
        /// Only the first BC or indoor unit in PlotElements order decides the result, and null
        /// means the cycle has neither.
        /// </summary>
        public static bool? IsHvrf(this CoolingCycle cycle)
        {
            foreach (PlotElement elt in cycle.PlotElements)
            {
                var bc = elt as PlotElementBC;
                if (bc != null) { return bc.BCProperties.SystemType == BCData.BcSystemType.Hbc; }
                var iu = elt as PlotElementIndoorUnit;
                if (iu != null) { return iu.UnitProperties.PipeSystemType == PipeSystemType.Water; }
            }
            return null;
        }

        /// <summary>
        /// With no indoor units both All checks are true, so the cycle counts as not mixed.
        /// </summary>
        public static bool HasMixedIndoorUnits(this CoolingCycle cycle)
        {
            return !cycle.PlotElements.OfType<PlotElementIndoorUnit>().All(iu => iu.UnitProperties.PipeSystemType == PipeSystemType.Water) &&
                   !cycle.PlotElements.OfType<PlotElementIndoorUnit>().All(iu => iu.UnitProperties.PipeSystemType == PipeSystemType.Refrigerant);
        }
    }
}
