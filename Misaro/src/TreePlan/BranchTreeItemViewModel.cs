using Misaro.Plot;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Tree node of a T-piece. One outlet continues the line through the side port, the other
    /// branches off at the bottom.
    /// </summary>
    public class BranchTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public BranchTreeItemViewModel(PlotElementTPiece peTPiece) : base(peTPiece)
        {
            // A box as wide as the outdoor unit's; the bottom lines leave from its middle.
            ContentWidth = 50;
        }

        public PlotElementTPiece PlotElementTPiece => PlotElement as PlotElementTPiece;

        public override bool HasSidePort => true;

        public override double BottomPortOffset => ContentWidth / 2;

        /// <summary>
        /// The T-piece's device name; null for third-party T-pieces, which have no data set.
        /// </summary>
        protected override string GetName()
        {
            return PlotElementTPiece?.GetUnitProperties()?.DeviceName;
        }
    }
}
