using System;

namespace Misaro.Utils
{
    /// <summary>
    /// Parsing of enum values from data files.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// Parses a list of member names of a [Flags] enum, separated by ',' or '|' (e.g. "S, Y"
        /// or "S|Y"), into the combined value. Case does not matter; a name that is not a member
        /// throws an ArgumentException.
        /// </summary>
        public static T ParseFlags<T>(string value) where T : struct, Enum
        {
            long result = 0;
            foreach (string name in value.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (name.Trim().Length > 0)
                {
                    result |= Convert.ToInt64(Enum.Parse(typeof(T), name.Trim(), true));
                }
            }
            return (T)Enum.ToObject(typeof(T), result);
        }
    }
}
