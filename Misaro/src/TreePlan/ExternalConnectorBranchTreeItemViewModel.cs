using Misaro.Data.Helpers;
using Misaro.Plot;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Tree node of an external connector that joins floors like a T-piece. It shows the T-piece
    /// pair the connector forms, so it has a side port like a T-piece.
    /// </summary>
    public class ExternalConnectorBranchTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public ExternalConnectorBranchTreeItemViewModel(PlotElementExternalConnector peExternalConnector, TPieceSet tPieces)
            : base(peExternalConnector)
        {
            TPieces = tPieces;
            // A box as wide as the outdoor unit's; the bottom lines leave from its middle.
            ContentWidth = 50;
        }

        public PlotElementExternalConnector PlotElementExternalConnector => PlotElement as PlotElementExternalConnector;

        /// <summary>
        /// The liquid and gas T-pieces, as taken when the node was created.
        /// </summary>
        public TPieceSet TPieces { get; }

        public override bool HasSidePort => true;

        public override double BottomPortOffset => ContentWidth / 2;

        /// <summary>
        /// The device name of the T-pieces; null for an empty set.
        /// </summary>
        protected override string GetName()
        {
            return TPieces.IsEmpty ? null : TPieces.Data?.DeviceName;
        }
    }
}
