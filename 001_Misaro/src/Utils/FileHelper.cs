using System.IO;

namespace Misaro.Utils
{
    /// <summary>
    /// Helpers for file names.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// Replaces every character that a file name must not hold (e.g. \ / : * ? " &lt; &gt; |)
        /// by <paramref name="replacement"/>.
        /// </summary>
        public static string MakeValidFilename(string filename, char replacement)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return string.Empty;
            }

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(c, replacement);
            }
            return filename;
        }
    }
}
