/*
 * Builds the application's folder and file paths from the directory the running AppDomain was
 * loaded from. Each directory property ends in a separator, so the properties chain by plain
 * concatenation: ImageDir builds on ApplicationBaseDir, each category folder on ImageDir, and each
 * hi-res folder on its category folder. Folder names come partly from the lazily created Settings
 * and partly from literals.
 */
using System.IO;
using System.Threading;

namespace Misaro
{
    class KlimaConfig
    {

        /// <summary>
        /// Created on the first read of Settings, then reused by every path property below.
        /// </summary>
        static Misaro.Properties.Settings _settings = null;
        public static Misaro.Properties.Settings Settings
        {
            get
            {
                if (_settings == null)
                    _settings = new Misaro.Properties.Settings();

                return _settings;
            }
        }

        public static string ApplicationBaseDir
        {
            get
            {
                // GetDirectoryName drops the trailing separator of a base such as C:\App\, giving
                // C:\App, and the separator is appended again, so C:\App\ is returned.
                return Path.GetDirectoryName(Thread.GetDomain().BaseDirectory) + Path.DirectorySeparatorChar;
            }
        }

        public static string ImageDir
        {
            get
            {
                // With base C:\App\ and ImageDirname Images, this yields C:\App\Images\.
                return ApplicationBaseDir + Settings.ImageDirname + Path.DirectorySeparatorChar;
            }
        }

        public static string IndoorUnitsImageDir
        {
            get
            {
                return ImageDir + Settings.IndoorUnitImagesDirname + Path.DirectorySeparatorChar;
            }
        }
        public static string IndoorUnitsHiResImageDir
        {
            get
            {
                // Every category uses the same HiResImagesDirname setting, so each hi-res folder
                // sits inside its category folder.
                return IndoorUnitsImageDir + Settings.HiResImagesDirname + Path.DirectorySeparatorChar;
            }
        }

        public static string OutdoorUnitsImageDir
        {
            get
            {
                return ImageDir + Settings.OutdoorUnitImagesDirname + Path.DirectorySeparatorChar;
            }
        }
        public static string OutdoorUnitsHiResImageDir
        {
            get
            {
                return OutdoorUnitsImageDir + Settings.HiResImagesDirname + Path.DirectorySeparatorChar;
            }
        }

        public static string BcImagesDir
        {
            get
            {
                return ImageDir + Settings.BCImagesDirname + Path.DirectorySeparatorChar;
            }
        }
        public static string BcImagesHiResDir
        {
            get
            {
                return BcImagesDir + Settings.HiResImagesDirname + Path.DirectorySeparatorChar;
            }
        }

        public static string BranchingImagesDir
        {
            get
            {
                // This folder name is a literal rather than a setting, as are RC and Hydro below.
                return ImageDir + "Branching" + Path.DirectorySeparatorChar;
            }
        }
        public static string BranchingImagesHiResDir
        {
            get
            {
                return BranchingImagesDir + Settings.HiResImagesDirname + Path.DirectorySeparatorChar;
            }
        }

        public static string SystemRemoteControlImagesDir
        {
            get
            {
                return ImageDir + "RC" + Path.DirectorySeparatorChar;
            }
        }
        public static string SystemRemoteControlImagesHiResDir
        {
            get
            {
                return SystemRemoteControlImagesDir + Settings.HiResImagesDirname + Path.DirectorySeparatorChar;
            }
        }

        public static string HydroImagesDir
        {
            get
            {
                return ImageDir + "Hydro" + Path.DirectorySeparatorChar;
            }
        }
        public static string HydroImagesHiResDir
        {
            get
            {
                return HydroImagesDir + Settings.HiResImagesDirname + Path.DirectorySeparatorChar;
            }
        }

        public static string HelpFile
        {
            get
            {
                
                // Returns a file path, so no separator is appended.
                return ApplicationBaseDir + "EasyMisaRo.hlp" ;
            }
        }
        public static string G50StartUPPath
        {
            get
            {
                // The G50 paths join their subfolder with a literal backslash, not
                // Path.DirectorySeparatorChar.
                return ApplicationBaseDir + "G50\\start.exe";
            }
        }

        public static string G50StartXmlPathFile
        {
            get
            {
                return ApplicationBaseDir + "G50\\initial_items.xml";
            }
        }

        public static string G50ImportXmlPath
        {
            get
            {
                // Ends in a backslash so a file name can be appended.
                return ApplicationBaseDir + "G50\\";
            }
        }

        public static string G50ImportXmlPathFile
        {
            get
            {
                return ApplicationBaseDir + "G50\\exported_items.xml";
            }
        }
    }
}
