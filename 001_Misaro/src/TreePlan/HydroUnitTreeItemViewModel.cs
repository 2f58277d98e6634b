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
        }

        public PlotElementHydroUnit PlotElementHydroUnit => PlotElement as PlotElementHydroUnit;

        public override bool HasSidePort => false;

        protected override string GetName()
        {
            return PlotElementHydroUnit?.HydroUnitProperties?.ShortName;
        }
    }
}
