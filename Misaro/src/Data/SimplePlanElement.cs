using System.Collections.Generic;
using Misaro.Core;
using Misaro.Data.Helpers;

namespace Misaro.Data
{
    /// <summary>
    /// A plan element that is not drawn, such as an expansion controller or a power unit. It only
    /// carries its catalogue data into part lists and plan files.
    /// </summary>
    public class SimplePlanElement : IPlanElement
    {
        private readonly HashSet<CoolingCycle> _cycles = new HashSet<CoolingCycle>();

        public SimplePlanElement(ElementSharedData data)
        {
            // Null data leaves the uid at 0.
            ElementUid = data != null ? ElementUidHelper.GetNextUid() : 0;
            Data = data;
        }

        public uint ElementUid { get; private set; }

        public string ShortName => Data == null ? "N/A" : Data.ShortName;

        public ElementSharedData Data { get; private set; }

        public bool Selected
        {
            get => SelectionHelper.IsSelected(this);
            set => SelectionHelper.Select(this, value);
        }

        public void AddCycle(CoolingCycle cycle)
        {
            if (cycle != null)
            {
                _cycles.Add(cycle);
            }
        }

        public bool IsInCycle(CoolingCycle cycle)
        {
            return _cycles.Contains(cycle);
        }

        public void RemoveFromCycle(CoolingCycle cycle)
        {
            _cycles.Remove(cycle);
        }

        public void Cleanup()
        {
            Selected = false;
            _cycles.Clear();
        }
    }
}
