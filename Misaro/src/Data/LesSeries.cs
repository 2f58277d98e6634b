using System;

namespace Misaro.Data
{
    // Do not change indices of entries, because they are saved in ProductData class
    [Flags]
    public enum LesSeries
    {
        VRF = 1,
        M = 2,
        MrSlim = 4,
        Foreigns = M | MrSlim,
        /// <summary>
        /// -1 has every bit set, so All contains every flag, even later ones.
        /// </summary>
        All = -1
    }
}
