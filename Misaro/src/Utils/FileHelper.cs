using System.Collections.Generic;

namespace Misaro.Utils
{
    /// <summary>
    /// Helpers for file names.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// The characters Windows does not allow in a file name: control characters and
        /// " &lt; &gt; | : * ? \ /. Fixed here, so that names come out alike on every system.
        /// </summary>
        private static readonly char[] _invalidFilenameChars = GetInvalidFilenameChars();

        /// <summary>
        /// Replaces every character that a file name must not hold by
        /// <paramref name="replacement"/>, e.g. "Büro 1/2" with '0' gives "Büro 102".
        /// </summary>
        public static string MakeValidFilename(string filename, char replacement)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return string.Empty;
            }

            foreach (char c in _invalidFilenameChars)
            {
                filename = filename.Replace(c, replacement);
            }
            return filename;
        }

        private static char[] GetInvalidFilenameChars()
        {
            var chars = new List<char> { '"', '<', '>', '|', ':', '*', '?', '\\', '/' };
            for (char c = '\0'; c < ' '; c++)
            {
                chars.Add(c);
            }
            return chars.ToArray();
        }
    }
}
