using System;

namespace Misaro.Data
{
    // ATTENTION:
    // Sortieren ist hier wichtig, um den Operator < einsetzen zu können.
    // Der OutdoorUnitRecordRenderer vergleicht die Serien zweier OutdoorUnits, um in der verkürzten Ansicht
    // entscheiden zu können, ob die Serie im Block eingeblendet wird, also ob eine andere Serie vorherrscht.
    // Der Vergleich zweier OutdoorUnitSerien sagt auch aus, ob Y kompatible Module für S – also R2 Module 
    // eingesetzt werden dürfen.
    
    // S bestimmt, welche Serie im Block angezeigt wird.
    
    [Flags]
    public enum OutdoorUnitSeries
    {
        /// <summary>
        /// Undefined is 0, so HasFlag(Undefined) is true for any value.
        /// </summary>
        Undefined = 0,
        S = 1,  // 10-HP family
        Y = 2,   // More than 10-HP family
        R2 = 4,  // Residential
        /// <summary>
        /// All is -1, so under the &lt; comparison it sorts below Undefined and below every series.
        /// </summary>
        All = -1
    }
}
