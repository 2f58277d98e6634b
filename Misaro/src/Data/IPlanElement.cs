/*
 * Contract for a plan element: a numeric uid, a short name, shared data, a selection flag,
 * cooling-cycle membership calls and cleanup.
 */
using Misaro.Core;
using Misaro.Plot;
using Misaro.Plot3D;

namespace Misaro.Data
{
    public interface IPlanElement
    {
        uint ElementUid { get; }
        string ShortName { get; }
        ElementSharedData Data { get; }
        bool Selected { get; set; }

        void AddCycle(CoolingCycle cycle);
        bool IsInCycle(CoolingCycle cycle);
        void RemoveFromCycle(CoolingCycle cycle);
        void Cleanup();
    }
}
