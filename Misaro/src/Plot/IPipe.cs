/*
 * Pipe contract: system type, Guid uid, length, bend count, gas, GasHigh and liquid diameters with
 * a GasHigh presence flag, an invalid flag, setting diameters from a DiameterSet and formatting
 * them as text.
 */
using System;
using Misaro.Data;
using Misaro.Data.Helpers;

namespace Misaro.Plot
{
    public interface IPipe
    {
        PipeSystemType PipeSystemType { get; set; }
        Guid Uid { get; }
        double Length { get; set; }
        int Bends { get; }
        int DiameterGas { get; }
        int DiameterGasHigh { get; }
        int DiameterLiquid { get; }
        bool IsInvalid { get; set; }
        bool HasDiameterGasHigh { get; }

        void SetPipeValues (DiameterSet diameters);
        string GetFormattedDiameterText ();
    }
}
