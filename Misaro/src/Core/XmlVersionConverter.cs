using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Misaro.Data;

namespace Misaro.Core
{
    /// <summary>
    /// Brings the data XML of a plan saved with an older catalogue up to the current one before
    /// PlanLoader reads it. An element that updates an archived one names the archived number in
    /// its sapPredecessor attribute; plans saved before the update still carry that number.
    /// </summary>
    public static class XmlVersionConverter
    {
        /// <summary>
        /// Exchanges, in the ProductId attributes of the elements and the ProductCode attributes of
        /// the price list, every number that the catalogue names as the sapPredecessor of an
        /// element, and that no current element carries, by the product code of the last element
        /// of that chain of updates.
        /// </summary>
        public static string Replace(string xml)
        {
            Dictionary<string, string> updates = GetUpdates();
            foreach (string archived in updates.Keys)
            {
                string update = archived;
                var seen = new HashSet<string>();
                while (updates.ContainsKey(update) && seen.Add(update))
                {
                    update = updates[update];
                }

                xml = xml.Replace($"ProductId=\"{archived}\"", $"ProductId=\"{update}\"")
                    .Replace($"ProductCode=\"{archived}\"", $"ProductCode=\"{update}\"");
            }

            return xml;
        }

        /// <summary>
        /// PlanLoader finds indoor and outdoor units by their names and only then by their
        /// ProductId. Where Replace gave a unit the ProductId of an update while its names still
        /// describe the archived element, the names are set to those of the update.
        /// </summary>
        public static void ApplyConversions(XmlDocument xml)
        {
            var indoorUnits = UnitDataProvider.GetIndoorUnitsAll(false);
            foreach (XmlElement node in xml.SelectNodes("//ElementIndoorUnit/Data | //ElementIndoorUnit/AdaptedUnit"))
            {
                var update = indoorUnits.FirstOrDefault(u => u.ProductCode == node.GetAttribute("ProductId"));
                var named = indoorUnits.FirstOrDefault(u => u.UnitName == node.GetAttribute("UnitName")
                    && u.ModelName == node.GetAttribute("ModelName")
                    && u.Code.ToString(CultureInfo.InvariantCulture) == node.GetAttribute("CapacityCode"));

                if (update != null && named != null && named != update && named.Archive != ArchiveStatus.Default)
                {
                    node.SetAttribute("UnitName", update.UnitName);
                    node.SetAttribute("ModelName", update.ModelName);
                    node.SetAttribute("CapacityCode", update.Code.ToString(CultureInfo.InvariantCulture));
                }
            }

            var outdoorUnits = UnitDataProvider.GetOutdoorUnitsAll().ToList();
            foreach (XmlElement node in xml.SelectNodes("//ElementOutdoorUnit"))
            {
                var update = outdoorUnits.FirstOrDefault(u => u.ProductCode == node.GetAttribute("ProductId"));
                var named = outdoorUnits.FirstOrDefault(u => u.Series.ToString() == node.GetAttribute("UnitName")
                    && u.ModelName == node.GetAttribute("ModelName")
                    && u.ModelSuffix == node.GetAttribute("Suffix")
                    && u.Code.ToString(CultureInfo.InvariantCulture) == node.GetAttribute("CapacityCode"));

                if (update != null && named != null && named != update && named.Archive != ArchiveStatus.Default)
                {
                    node.SetAttribute("UnitName", update.Series.ToString());
                    node.SetAttribute("ModelName", update.ModelName);
                    node.SetAttribute("Suffix", update.ModelSuffix);
                    node.SetAttribute("Efficiency", update.Efficiency);
                    node.SetAttribute("CapacityCode", update.Code.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Maps each archived number to the element that names it as its sapPredecessor.
        /// </summary>
        private static Dictionary<string, string> GetUpdates()
        {
            var items = UnitDataProvider.GetExportableItems<IExportable>().ToList();
            var currentCodes = new HashSet<string>(items
                .Where(i => !(i is ElementSharedData data) || data.Archive == ArchiveStatus.Default)
                .Select(i => i.ProductCode));

            var updates = new Dictionary<string, string>();
            foreach (IExportable item in items.Where(i => !string.IsNullOrEmpty(i.SapPredecessor)
                && i.SapPredecessor != i.ProductCode && !currentCodes.Contains(i.SapPredecessor)))
            {
                updates[item.SapPredecessor] = item.ProductCode;
            }

            return updates;
        }
    }
}
