/*
 * Provides helpers for branch-box plots: collecting the connectors that lead into branch boxes,
 * and choosing a diameter pair for indoor units of certain series.
 */
using Misaro.Data;
using Misaro.Data.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Plot
{
    public static class BranchBoxHelper
    {
        public static IEnumerable<List<PlotConnector>> GetBranchBeforeBranchBox(CalculationData cd)
        {
            // A null element list or one without branch boxes yields nothing.
            var branchBoxes = cd.PlotElements?.OfType<PlotElementBranchBox>().ToList();
            if (branchBoxes != null && branchBoxes.Any())
            {
                // This single list is shared across iterations, so each yield returns the same
                // instance holding connectors from all boxes so far.
                var connectionsBeforeBoxes = new List<PlotConnector>();
                foreach (var branchBox in branchBoxes)
                {
                    var element = branchBox.GetPortToParent(); //die darf aber eine Verbindung zu einer T-Stück Box darstellen
                    var pipe = element?.Connection;
                    var parentPlotElement = element?.RemoteElement;
                    if (pipe != null && parentPlotElement != null)
                    {
                        connectionsBeforeBoxes.Add(pipe);
                        // When the box hangs off a T-piece directly below an outdoor unit, the
                        // outdoor unit's outgoing pipe is added too, but only once.
                        if (parentPlotElement is PlotElementTPiece parentTPiece &&
                            parentTPiece.GetParentElement(null) is PlotElementOutdoorUnit parentOu)
                        {
                            var outFlow = parentOu.PortOut.Connection;
                            if (outFlow != null && !connectionsBeforeBoxes.Contains(outFlow))
                                connectionsBeforeBoxes.Add(outFlow);
                        }
                    }
                    // Yields once per branch box, even when that box has no parent connection.
                    yield return connectionsBeforeBoxes;
                }
            }
        }

        public static DiameterSet? GetIndoorDiameters(PlotElementIndoorUnit indoorUnit)
        {
            if (indoorUnit == null)
                return null;
            // Only M or MrSlim series units get a set; every other series returns null. Code 45,
            // for example, falls to the second case and gives (6, 12).
            if (indoorUnit.LesSeries.HasFlag(LesSeries.M) || indoorUnit.LesSeries.HasFlag(LesSeries.MrSlim))
            {
                switch (indoorUnit.UnitProperties.Code)
                {
                    case <= 42:
                        return new DiameterSet(6, 10);
                    case <= 50:
                        return new DiameterSet(6, 12);
                    case <= 60:
                        return new DiameterSet(6, 16);
                    default:
                        return new DiameterSet(10, 16);
                }
            }
            return null;
        }
    }
}
