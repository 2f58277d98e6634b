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
            // A box as wide as the outdoor unit's; the bottom lines leave from its middle.
            ContentWidth = 50;
        }

        public PlotElementBranchBox PlotElementBranchBox => PlotElement as PlotElementBranchBox;

        public override bool HasSidePort => false;

        public override double BottomPortOffset => ContentWidth / 2;

        protected override string GetName()
        {
            return PlotElementBranchBox?.BranchBoxProperties?.DeviceName;
        }
    }
}
