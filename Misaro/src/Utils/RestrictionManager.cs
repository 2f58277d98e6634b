using Misaro.Core;

namespace Misaro.Data.Helpers
{
    /// <summary>
    /// Limits on pipe diameters that parts of the plan impose on a cycle. An outdoor unit
    /// registers a filter while it is connected; every diameter the calculation proposes for a
    /// cycle passes through all filters.
    /// </summary>
    public static class RestrictionManager
    {
        /// <summary>
        /// Returns the diameter allowed for a pipe of the type in the cycle, given the proposed
        /// one.
        /// </summary>
        public delegate int PipeDiameterFilterHook(PipeTypes pipeType, int diameter, CoolingCycle cycle);

        /// <summary>
        /// The registered filters; null while there are none. A field rather than an event, so
        /// that callers can test whether filters are active.
        /// </summary>
        public static PipeDiameterFilterHook PipeDiameterFilters;

        /// <summary>
        /// Passes the diameter through each registered filter in turn; each filter gets the
        /// result of the one before.
        /// </summary>
        public static int ApplyPipeDiameterLimitations(PipeTypes pipeType, int diameter, CoolingCycle cycle)
        {
            PipeDiameterFilterHook filters = PipeDiameterFilters;
            if (filters != null)
            {
                foreach (PipeDiameterFilterHook filter in filters.GetInvocationList())
                {
                    diameter = filter(pipeType, diameter, cycle);
                }
            }
            return diameter;
        }
    }
}
