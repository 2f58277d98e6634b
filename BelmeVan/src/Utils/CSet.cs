using System;

namespace BelmeVan.Utils
{
    /// <summary>
    /// Set operations on [Flags] enums.
    /// </summary>
    public static class CSet
    {
        /// <summary>
        /// True when every bit of flag is set in set.
        /// </summary>
        public static bool In<T>(T flag, T set) where T : Enum
        {
            return set.HasFlag(flag);
        }

        public static T Union<T>(this T a, T b) where T : Enum
        {
            return (T)Enum.ToObject(typeof(T), Convert.ToInt64(a) | Convert.ToInt64(b));
        }
    }
}
