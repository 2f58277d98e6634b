/*
 * Picks fields out of separator-delimited strings, returning null instead of throwing when the
 * input is null or the field is missing.
 */
namespace BelmeVan.Core
{
    public class SxString
    {
        /// <summary>
        /// pos is zero-based; e.g. ("a,b,c", ',', 1) gives "b", and pos 3 gives null.
        /// </summary>
        public static string Split(string s, char separator, int pos)
		{
			if (s != null)
			{
				string[] split = s.Split(new char[] { separator });
				if (split.Length > pos)
				{
					return split[pos];
				}
			}
			return null;
		}

        public static string GetLast(string s, char separator)
        {
            if (s != null)
            {
                string[] split = s.Split(new char[] { separator });
                // Split returns at least one element, so non-null input gives its last field;
                // "a,b," gives "", and a string without separators is returned whole.
                if (split.Length > 0)
                {
                    return split[split.Length - 1];
                }
            }
            return null;
        }
    }
}
