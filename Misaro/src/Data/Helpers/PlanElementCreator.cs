/*
 * Turns shared element data into a plan element: plottable remote-control data becomes a
 * PlotElementRC, and anything else becomes a SimplePlanElement wrapper.
 */
using Misaro.Core;
using Misaro.Plot;

namespace Misaro.Data.Helpers
{
  internal class PlanElementCreator
  {
    public static IPlanElement CreateFromData(CoolingCycle cycle, ElementSharedData data)
    {
      if (data.IsPlottableElement && data is RemoteControlSystemData rcData)
      {
        return new PlotElementRC(cycle) { RCProperties = rcData };
      }
      return new SimplePlanElement(data);
    }
  }
}
