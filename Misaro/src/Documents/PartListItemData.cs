/*
 * Keeps one process-wide list of part entries and merges repeated additions with the same category
 * and item name into one entry whose Count is the running total. GetParts returns the entries of
 * one category sorted by name. Totals from earlier AddItem calls stay until Reset replaces the
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Resources;

using Misaro.Data;
using Misaro.Properties;

namespace Misaro.Documents
{
    internal class PartListItemData
    {
        public ProductCategories Category;

        public string ItemName;

        public double Count;

        public string Sap;

        private PartListItemData(ProductCategories itemCategory, string itemName, string sap, double count)
        {
            Category = itemCategory;
            ItemName = itemName;
            Sap = sap;
            Count = count;
        }

        private static List<PartListItemData> _allItems = new List<PartListItemData>();
        public static void AddItem(ProductCategories itemCategory, string itemName, string sap)
        {
            AddItem(itemCategory, itemName, sap, 1);
        }
        public static void AddItem(ProductCategories itemCategory, string itemName, string sap, double count)
        {
            // Entries match on category and name only, so the SAP value from the first addition is
            // kept and later SAP values are ignored.
            PartListItemData item = _allItems.FirstOrDefault(i => i.Category == itemCategory && i.ItemName == itemName);

            if (item == null)
            {
                // A null or empty SAP is stored as an empty string.
                _allItems.Add(new PartListItemData(itemCategory, itemName, string.IsNullOrEmpty(sap) ? "" : sap, count));
            }
            else
            {
                item.Count += count;
            }
        }

        public static SortedList<string, PartListItemData> GetParts(ProductCategories itemCategory)
        {
            var list = new SortedList<string, PartListItemData>();

            foreach (var item in _allItems.Where(i => i.Category == itemCategory))
            {
                // AddItem merges equal names within a category, so no duplicate key reaches Add; a
                // null ItemName would make SortedList throw.
                list.Add(item.ItemName, item);
            }
            return list;
        }

        public static void Reset()
        {
            _allItems = new List<PartListItemData>();
        }
    }
}
