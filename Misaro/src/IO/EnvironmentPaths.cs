/*
 * Supplies folder paths under the system temp directory. The work folder is created on first
 * access and cached; the backup folder path is rebuilt on every call and is not created here.
 */
using System.IO;
using Misaro.Properties;

namespace Misaro.IO
{
    public static class EnvironmentPaths
    {
        private static string _tempFolder;
        public static string TempFolder
        {
            get
            {
                // If the temp directory does not exist, nothing is cached and null is returned, so
                // the next access tries again.
                if (string.IsNullOrEmpty(_tempFolder))
                {
                    string tempPath = Path.GetTempPath();
                    if (Directory.Exists(tempPath))
                    {
                        DirectoryInfo di = new DirectoryInfo(Path.Combine(tempPath, Settings.Default.TempFolderName + @"\"));
                        if (!di.Exists)
                        {
                            di.Create();
                        }
                        _tempFolder = di.FullName;
                    }
                }
                return _tempFolder;
            }
        }
        public static string BackupFolder
        {
            // The trailing backslash makes the path end in a separator, which callers that append
            // file names to it depend on.
            get { return Path.Combine(Path.GetTempPath(), Settings.Default.BackupFolderName + @"\"); }
        }
    }
}
