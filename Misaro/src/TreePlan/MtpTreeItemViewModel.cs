using Misaro.Plot;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Tree node of a multi T-piece (header); all its outlets leave at the bottom.
    /// </summary>
    public class MtpTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public MtpTreeItemViewModel(PlotElementMultiTPiece peMultiTPiece) : base(peMultiTPiece)
        {
            // A box as wide as the outdoor unit's; the bottom lines leave from its middle.
            ContentWidth = 50;
        }

        public PlotElementMultiTPiece PlotElementMultiTPiece => PlotElement as PlotElementMultiTPiece;

        public override bool HasSidePort => false;

        public override double BottomPortOffset => ContentWidth / 2;

        protected override string GetName()
        {
            return PlotElementMultiTPiece?.MultiTPieceProperties?.DeviceName;
        }
    }
}
