/*
 * Chooses the plan tree item view model for a plot element by matching its runtime type, and
 * returns null for any element the tree does not show.
 */
namespace Misaro.TreePlan
{
    public static class PlanTreeItemFactory
    {
        public static PlanTreeItemViewModelBase CreateFromPlotElment(Plot.PlotElement plotElement)
        {
            switch (plotElement)
            {
                case Plot.PlotElementOutdoorUnit pEO:
                    return new OutdoorUnitTreeItemViewModel(pEO);
                case Plot.PlotElementIndoorUnit pEI:
                    return new IndoorUnitTreeItemViewModel(pEI);
                case Plot.PlotElementTPiece pET:
                    return new BranchTreeItemViewModel(pET);
                case Plot.PlotElementMultiTPiece pEMT:
                    return new MtpTreeItemViewModel(pEMT);
                case Plot.PlotElementBC pEBC:
                    return new BcTreeItemViewModel(pEBC);
                case Plot.PlotElementBranchBox pEBB:
                    return new BranchBoxTreeItemViewModel(pEBB);
                case Plot.PlotElementHydroUnit pEH:
                    return new HydroUnitTreeItemViewModel(pEH);
                // An external connector gets an item only when it acts as a T-piece, built with
                // its T-piece breakdown; otherwise the break leads to the final null.
                case Plot.PlotElementExternalConnector pEExt:
                    if (pEExt.IsTPiece)
                        return new ExternalConnectorBranchTreeItemViewModel(pEExt, pEExt.GetAsTPieces());
                    //else we don't show it.
                    break;
                //subconnectors are not represented explicitly
                default:
                    // A null plotElement also lands here, since no type pattern matches null.
                    return null;
            }
            return null;
        }
    }
}
