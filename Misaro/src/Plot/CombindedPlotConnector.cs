/*
 * Connector that stands for several pipes combined into one. Each added pipe raises the gas,
 * liquid and high-side gas diameters to the largest value seen so far. Its length is added to the
 * running total length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Plot
{
    public class CombindedPlotConnector : SimplePlotConnector
    {
        private readonly List<IPipe> _pipes; 

        public CombindedPlotConnector()
        {
            _pipes = new List<IPipe>();
        }

        public IEnumerable<IPipe> Parts
        {
            get { return _pipes.AsEnumerable(); }
        }

        public void AddPipe(IPipe pipe)
        {
            _pipes.Add(pipe);
            // Maximum, not sum: a current 22 and an added 28 give 28.
            DiameterGas = Math.Max(DiameterGas, pipe.DiameterGas);
            DiameterLiquid = Math.Max(DiameterLiquid, pipe.DiameterLiquid);
            DiameterGasHigh = Math.Max(DiameterGasHigh, pipe.DiameterGasHigh);
            Length = Length + pipe.Length;
        }
    }
}
