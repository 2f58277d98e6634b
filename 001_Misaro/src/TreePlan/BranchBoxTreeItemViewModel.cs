using Misaro.Plot;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Tree node of a branch box; all its ports leave at the bottom.
    /// </summary>
    public class BranchBoxTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public BranchBoxTreeItemViewModel(PlotElementBranchBox peBranchBox) : base(peBranchBox)
        {
        }

        public PlotElementBranchBox PlotElementBranchBox => PlotElement as PlotElementBranchBox;

        public override bool HasSidePort => false;

        protected override string GetName()
        {
            return PlotElementBranchBox?.BranchBoxProperties?.DeviceName;
        }
    }
}
