using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Misaro.Properties;

namespace Misaro.Utils
{
    /// <summary>
    /// Reads texts from the program's resources by a key built at run time and lists the
    /// languages the program has texts for.
    /// </summary>
    public static class ResourceHelper
    {
        /// <summary>
        /// The text for the key in the current resource culture; null when there is none.
        /// </summary>
        public static string GetString(string key)
        {
            return Resources.ResourceManager.GetString(key, Resources.Culture);
        }

        /// <summary>
        /// The cultures the program has texts for: the culture of the built-in (neutral) texts,
        /// German, and the culture of each satellite assembly beside the program. Each is given as a
        /// specific culture (de gives de-DE), so it can be chosen as the user's culture.
        /// </summary>
        public static IEnumerable<CultureInfo> GetLocalizedCultures()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string neutralName = assembly.GetCustomAttribute<NeutralResourcesLanguageAttribute>()?.CultureName;
            var cultures = new List<CultureInfo> { CultureInfo.CreateSpecificCulture(string.IsNullOrEmpty(neutralName) ? "de" : neutralName) };

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string satelliteName = assembly.GetName().Name + ".resources.dll";
            foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                if (ci.Name.Length > 0 && File.Exists(Path.Combine(baseDirectory, ci.Name, satelliteName)))
                {
                    CultureInfo specific = CultureInfo.CreateSpecificCulture(ci.Name);
                    if (cultures.All(c => c.Name != specific.Name))
                    {
                        cultures.Add(specific);
                    }
                }
            }
            return cultures;
        }
    }
}
