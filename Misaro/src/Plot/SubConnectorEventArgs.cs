/*
 * Event data naming the start and target sub-connector elements of a link; both are public fields,
 * and the parameterless constructor leaves them null.
 */
using System;

namespace Misaro.Plot
{
    public class SubConnectorEventArgs : EventArgs
    {
        public PlotElementExternalSubConnector TargetConnectorElement;
        public PlotElementExternalSubConnector StartConnectorElement;

        public SubConnectorEventArgs()
        {
        }

        public SubConnectorEventArgs(PlotElementExternalSubConnector startConnectorElement, PlotElementExternalSubConnector targetConnectorElement)
        {
            StartConnectorElement = startConnectorElement;
            TargetConnectorElement = targetConnectorElement;
        }
    }
}
