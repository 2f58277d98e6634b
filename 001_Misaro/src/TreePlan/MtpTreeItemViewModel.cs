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
        }

        public PlotElementMultiTPiece PlotElementMultiTPiece => PlotElement as PlotElementMultiTPiece;

        public override bool HasSidePort => false;

        protected override string GetName()
        {
            return PlotElementMultiTPiece?.MultiTPieceProperties?.DeviceName;
        }
    }
}
