/*
 * Checks whether the longest pipe run after a BC exceeds a limit that shrinks with the height
 * difference to the first indoor unit found on that run.
 */
using Misaro.Tracing;
using Misaro.Properties;
using System;
using System.Linq;

namespace Misaro.Plot
{
    internal static class RefrigerantMainBcValidBranchHandler
    {
        public static bool CheckLongestPipe(PlotElementStandardBC bc)
        {
            return CheckLongestPipeInternal(bc);
        }

        public static bool CheckLongestPipe(PlotElementMasterBC bc)
        {
            return CheckLongestPipeInternal(bc);
        }

        private static bool CheckLongestPipeInternal(PlotElementBC bc)
        {
            // A null BC fails the check.
            if (bc == null)
                return false;
            var load = bc.GetBranchLoad();
            var bcInstallationHeight = bc.InstallationHeightFromStreetLevel;
            var firstIndoorElement = load.LongestBranch.OfType<PlotConnector>()
                .SelectMany(p => p.GetConnectedElements()).OfType<PlotElementIndoorUnit>().FirstOrDefault();
            // When no indoor unit is connected on the longest branch, no limit applies and the
            // check passes.
            if (firstIndoorElement != null && load.LongestBranchPipeLength > CalculateMaxPipeLengthBetweenIndoorUnitAndBc(Math.Abs(bcInstallationHeight - firstIndoorElement.InstallationHeightFromStreetLevel)))
            {
                Tracer.AddMessage(Resources.Error_MaxDistanceToRemotestElementAfterFirstBC, TracingCategories.Error);
                // On failure, an error is logged and every pipe of the longest branch is marked
                // invalid.
                bc.SetPipesInvalid(load.LongestBranch, true);
                return false;
            }
            return true;
        }

        private static double CalculateMaxPipeLengthBetweenIndoorUnitAndBc(double heightDiff)
        {
            // The limit is 60 minus 4/3 per unit of height difference, with a floor of 40. A 6
            // difference gives 52, and 15 or more gives 40.
            return Math.Max(60 - 80d / 60 * heightDiff, 40);
        }
    }
}
