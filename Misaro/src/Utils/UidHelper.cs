using System.Collections.Generic;
using System.Linq;

namespace Misaro.Utils
{
    /// <summary>
    /// Hands out ids for registered objects (control systems, cooling cycles, ducts).
    /// </summary>
    public static class UidHelper
    {
        /// <summary>
        /// The smallest id from 1 upwards that none of the objects holds; 0 stands for no id.
        /// Ids freed by removed objects are given out again.
        /// </summary>
        public static uint GetNextFreeUid(List<IUniqueId> items)
        {
            HashSet<uint> used = new HashSet<uint>(items.Select(item => item.GetUid()));
            uint uid = 1;
            while (used.Contains(uid))
            {
                uid++;
            }
            return uid;
        }
    }
}
