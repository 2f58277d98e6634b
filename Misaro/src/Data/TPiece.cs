using System;
using Misaro.Properties;

namespace Misaro.Data
{
    /// <summary>
    /// One fitting of a T-piece, liquid or gas, with the pipe diameters at its three ports.
    /// Diameter2 is the inlet between the outlets Diameter1 and Diameter3; -1 marks an open port.
    /// </summary>
    public class TPiece
    {
        public int Diameter1 { get; set; } = -1;

        public int Diameter2 { get; set; } = -1;

        public int Diameter3 { get; set; } = -1;

        /// <summary>
        /// Null for third-party T-pieces.
        /// </summary>
        public TPieceSharedData UnitData { get; set; }

        public string ProductName => UnitData != null ? UnitData.DeviceName : Resources.Translation_ThirdPartyTPiece;

        /// <summary>
        /// Inlet first, then the larger and the smaller outlet, so mirrored fittings give the same
        /// text. For example, outlets 10 and 12 at inlet 16 give "16/12/10".
        /// </summary>
        public string DiametersToOrderedString()
        {
            return $"{Diameter2}/{Math.Max(Diameter1, Diameter3)}/{Math.Min(Diameter1, Diameter3)}";
        }
    }
}
