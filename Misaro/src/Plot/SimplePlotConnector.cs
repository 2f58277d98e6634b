/*
 * Holds the data of one pipe connection: a generated Guid, length, bends, system type and three
 * diameters kept in a DiameterSet, which SetPipeValues replaces as a whole. The diameter
 * properties read and write through that set, and -1 marks a diameter as absent, which drives
 * HasDiameterGasHigh and the label built by GetFormattedDiameterText.
 */
using System;
using Misaro.Data;
using Misaro.Data.Helpers;

namespace Misaro.Plot
{
    public class SimplePlotConnector : IPipe
    {
        private DiameterSet _diameters;

        public SimplePlotConnector()
        {
            Uid = Guid.NewGuid();
            DiameterGas = 0;
            DiameterLiquid = 0;
            // Gas-high starts as -1, so a new connector reports HasDiameterGasHigh as false.
            DiameterGasHigh = -1;
        }

        public PipeSystemType PipeSystemType
        {
            get; 
            set;
        }

        public Guid Uid { get; }
        public double Length { get; set; }
        public int Bends { get; set; }
        public int DiameterGas
        {
            get { return _diameters.DiameterGasLow; }
            set { _diameters.DiameterGasLow = value; }
        }
        public int DiameterGasHigh
        {
            get { return _diameters.DiameterGasHigh; }
            set { _diameters.DiameterGasHigh = value; }
        }
        public int DiameterLiquid
        {
            get { return _diameters.DiameterLiquid; }
            set { _diameters.DiameterLiquid = value; }
        }
        public bool IsInvalid { get; set; }
        public bool HasDiameterGasHigh { get { return DiameterGasHigh != -1; } }

        public void SetPipeValues(DiameterSet diameters)
        {
            _diameters = diameters;
        }

        public string GetFormattedDiameterText()
        {
            // Water systems get a W prefix, and when only the liquid size is known it is repeated;
            // e.g. liquid 15 with gas -1 gives "W 15/15".
            if (PipeSystemType == PipeSystemType.Water)
            {
                if (DiameterLiquid != -1 && DiameterGas != -1)
                {
                    return string.Format("W {0}/{1}", DiameterLiquid, DiameterGas);
                }

                if (DiameterLiquid != -1)
                {
                    return string.Format("W {0}/{0}", DiameterLiquid);
                }

                return "?";
            }

            // Other systems need a liquid size; e.g. liquid 10, gas 16, gas-high -1 gives "10/16",
            // and gas-high 22 gives "10/16/22".
            if (DiameterLiquid != -1)
            {
                if (DiameterGas == -1)
                {
                    return DiameterLiquid.ToString();
                }

                if (DiameterGasHigh == -1)
                {
                    return string.Format("{0}/{1}", DiameterLiquid, DiameterGas);
                }

                return string.Format("{0}/{1}/{2}", DiameterLiquid, DiameterGas, DiameterGasHigh);
            }

            return "?";

        }
    }
}
