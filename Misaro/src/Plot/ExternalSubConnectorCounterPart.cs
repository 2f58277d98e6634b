/*
 * Pairs an external sub-connector element with its counterpart; Image builds new connector data on
 * each read.
 */
using System;
using Misaro.Data;

namespace Misaro.Plot
{
    public class ExternalSubConnectorCounterPart
    {
        public PlotElementExternalSubConnector FirstPart { get; }
        public String Image => new ExternalSubConnectorData().ImageSourceHi;
        
        public ExternalSubConnectorCounterPart(PlotElementExternalSubConnector firstPart)
        {
            FirstPart = firstPart;
        }
    }
}
