/*
 * Combines several IPipe segments into one connector whose diameters, length and system type
 * summarize the pipes added through AddPipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Plot
{
    public class CombinedPlotConnector : SimplePlotConnector
    {
        private readonly List<IPipe> _pipes; 

        public CombinedPlotConnector()
        {
            _pipes = new List<IPipe>();
        }

        public CombinedPlotConnector(params IPipe[] connectors)
        {
            _pipes = connectors.ToList();
        }

        public IEnumerable<IPipe> Parts { get { return _pipes.AsEnumerable(); } }

        public void AddPipe(IPipe pipe)
        {
            if (pipe == null) return;
            _pipes.Add(pipe);
            // Each diameter keeps the largest value seen, but a negative incoming value replaces
            // it outright; e.g. gas 22 then 28 gives 28, then -1 gives -1, and a later 18 gives
            // max(-1, 18) = 18.
            DiameterGas = pipe.DiameterGas < 0 ? pipe.DiameterGas : Math.Max(DiameterGas, pipe.DiameterGas);
            DiameterLiquid = pipe.DiameterLiquid < 0 ? pipe.DiameterLiquid : Math.Max(DiameterLiquid, pipe.DiameterLiquid);
            DiameterGasHigh = pipe.DiameterGasHigh < 0 ? pipe.DiameterGasHigh : Math.Max(DiameterGasHigh, pipe.DiameterGasHigh);
            // Lengths add up, while the system type is overwritten by whichever pipe was added
            // last.
            Length += pipe.Length;
            PipeSystemType = pipe.PipeSystemType;
        }
    }
}
