using Misaro.Plot;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Tree node of a BC controller (standard, master or slave); all its ports leave at the bottom.
    /// </summary>
    public class BcTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public BcTreeItemViewModel(PlotElementBC peBC) : base(peBC)
        {
        }

        public PlotElementBC PlotElementBC => PlotElement as PlotElementBC;

        public override bool HasSidePort => false;

        protected override string GetName()
        {
            return PlotElementBC?.BCProperties?.DeviceName;
        }
    }
}
