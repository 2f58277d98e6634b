/*
 * Bit flags for part list creation, each a distinct power of two from 1 to 2048, combinable with
 * bitwise OR; no member has the value 0.
 */
using System;

namespace Misaro.Documents
{
    [Flags]
    public enum PartListCreateOptions
    {
        Categories = 1,
        OnlyItemWithSap = 2,
        Headlines = 4,
        Units = 8,
        LongNames = 16,
        AdditionalLiquidAmount = 32,
        AdditionalMaterial = 64,
        Notes = 128,
        ColumnHeaders = 256,
        ScaleUnits = 512,
        Tpieces = 1024,
        /// <summary>Include water amount.</summary>
        WaterAmount = 2048
    }
}
