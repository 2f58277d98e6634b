/*
 * Hooks the placement of new plot elements so the user is warned when a placed indoor unit leaves
 * water and refrigerant indoor units mixed in one cycle, or when an Hbc master or slave is placed
 * in a cycle that holds any non-water indoor unit. Initialize attaches the handler to a static
 * event, so each call adds one more subscription and repeats the warnings.
 */
namespace Misaro.Hvrf
{
    using System;
    using System.Linq;

    using Misaro.Controls;
    using Misaro.Core;
    using Misaro.Data;
    using Misaro.Plot;
    using Misaro.Properties;
    using Misaro.Tools;
    using Misaro.Tracing;

    public static class HvrfInitializer
    {
        public static void Initialize()
        {
            ToolCreateElement.ElementPlaced += ToolCreateElement_ElementPlaced;
        }

        private static void ToolCreateElement_ElementPlaced(object sender, EventArgs e)
        {
            if (sender is PlotElementIndoorUnit indoorUnit)
            {
                if (indoorUnit.Cycle != null && indoorUnit.Cycle.HasMixedIndoorUnits())
                {
                    Notifier.ShowMessage(
                            Resources.Warning_HvrfMixedIndoorUnitsTitle,
                            Resources.Warning_HvrfMixedIndoorUnits,
                            TracingCategories.Warning);
                }
            }
            else if (sender is PlotElementBC bc)
            {
                // Only these two types warn, and other BC elements pass silently. The check covers
                // the indoor units already in the cycle at the moment of placement.
                if (sender is PlotElementMasterHbc || sender is PlotElementSlaveHbc)
                {
                    if (bc.Cycle != null)
                    {
                        if (bc.Cycle.PlotElements.OfType<PlotElementIndoorUnit>().Any(p => p.UnitProperties.PipeSystemType != PipeSystemType.Water))
                        {
                            Notifier.ShowMessage(
                                Resources.Warning_HvrfNonWaterIndoorUnitTitle,
                                Resources.Warning_HvrfNonWaterIndoorUnit,
                                TracingCategories.Warning);
                        }
                    }
                }
            }
        }
    }
}
