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
            // A box as wide as the outdoor unit's; the bottom lines leave from its middle.
            ContentWidth = 50;
        }

        public PlotElementBC PlotElementBC => PlotElement as PlotElementBC;

        public override bool HasSidePort => false;

        public override double BottomPortOffset => ContentWidth / 2;

        protected override string GetName()
        {
            return PlotElementBC?.BCProperties?.DeviceName;
        }
    }
}
