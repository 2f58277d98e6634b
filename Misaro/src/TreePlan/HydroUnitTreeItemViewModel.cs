using Misaro.Plot;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Tree node of a hydro unit; all its ports leave at the bottom.
    /// </summary>
    public class HydroUnitTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public HydroUnitTreeItemViewModel(PlotElementHydroUnit peHydroUnit) : base(peHydroUnit)
        {
            // A box as wide as the outdoor unit's; the bottom lines leave from its middle.
            ContentWidth = 50;
        }

        public PlotElementHydroUnit PlotElementHydroUnit => PlotElement as PlotElementHydroUnit;

        public override bool HasSidePort => false;

        public override double BottomPortOffset => ContentWidth / 2;

        protected override string GetName()
        {
            return PlotElementHydroUnit?.HydroUnitProperties?.ShortName;
        }
    }
}
