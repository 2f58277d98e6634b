/*
 * Builds named cooling-load option groups, each option carrying a multiplier, the first time the
 * manager singleton is reached. CoolingLoadManager's constructor runs InitProperties, which
 * creates four groups through CLProperty.CreateProperty, adds items to each and sets a default.
 * Every CLPropertyItem also registers itself in the static AllItems list when constructed. Later
 * lookups go through CLProperty.GetPropertyByKey, either through the static group accessors or
 * through GetPropertyItem with a group key and an item name.
 */
using System.Collections.Generic;
using Misaro.Utils;

namespace Misaro.CoolingLoad
{
    public class CLPropertyItem
    {
        /// <summary>
        /// Shared by all items and created on first use. Because the constructor fills it, it gains
        /// an entry for every item ever built, including same-named items such as "Room" under both
        /// the floor and the ceiling groups.
        /// </summary>
        private static List<CLPropertyItem> _allItems;
        private string _name;
        private double _multiplier;
        private string _displayText;

        public static List<CLPropertyItem> AllItems
        {
            get
            {
                if (_allItems == null)
                {
                    _allItems = new List<CLPropertyItem>();
                }
                return _allItems;
            }
        }

        public string Name
        {
            get { return _name; }
        }

        public double Multiplier
        {
            get { return _multiplier; }
        }

        public string DisplayText
        {
            get
            {
                // Resolved from the key "Translation_" + Name and cached, so "Outdoor" looks up
                // "Translation_Outdoor". A null result leaves the cache empty, so the lookup
                // repeats on the next read.
                if (_displayText == null)
                {
                    _displayText = ResourceHelper.GetString("Translation_" + Name);
                }
                return _displayText;
            }
        }

        public CLPropertyItem(string name, double multiplier)
        {
            _name = name;
            _multiplier = multiplier;
            // Registration happens here, separately from any AddItem call on a group.
            AllItems.Add(this);
        }

        /// <summary>
        /// Returns null when either the group key or the item name finds no match.
        /// </summary>
        public static CLPropertyItem GetPropertyItem(string propertyKey, string itemName)
        {
            CLProperty property = CLProperty.GetPropertyByKey(propertyKey);
            if (property != null)
            {
                CLPropertyItem item = property.GetPropertyItemByName(itemName);
                if (item != null)
                {
                    return item;
                }
            }
            return null;
        }
    }

    internal class CoolingLoadCalculator
    {
        public CoolingLoadCalculator()
        {

        }
    }

    public class CoolingLoadManager
    {
        private static CoolingLoadManager _instance;

        public static CoolingLoadManager Instance
        {
            get
            {
                // Init builds the instance only when none exists, so the first read of Instance or
                // of either static group accessor triggers InitProperties.
                Init();
                return _instance;
            }
        }

        public static void Init()
        {
            if (_instance == null)
            {
                _instance = new CoolingLoadManager();
            }
        }

        private CoolingLoadManager()
        {
            // Set before InitProperties runs, so any read of Instance during setup finds this
            // object instead of constructing a second one.
            _instance = this;
            InitProperties();
        }

        public static CLProperty WallBehindProperty
        {
            get { return Instance.GetProperty("WallBehind"); }
        }

        public static CLProperty RoomFloorProperty
        {
            // Reads the group registered under "FloorBehind" in InitProperties.
            get { return Instance.GetProperty("FloorBehind"); }
        }

        private CLProperty GetProperty(string key)
        {
            return CLProperty.GetPropertyByKey(key);
        }

        /// <summary>
        /// Each default names one of that group's own items; for example, WallBehind defaults to
        /// "Outdoor", whose multiplier is 0.4.
        /// </summary>
        private void InitProperties()
        {
            CLProperty wallBehindProperty = CLProperty.CreateProperty("WallBehind");
            wallBehindProperty.AddItem(new CLPropertyItem("Indoor", 0.3));
            wallBehindProperty.AddItem(new CLPropertyItem("IndoorAC", 0.2));
            wallBehindProperty.AddItem(new CLPropertyItem("Outdoor", 0.4));
            wallBehindProperty.SetDefault("Outdoor");

            // WindowShading and CeilingBehind have no static accessor and are reached by key.
            CLProperty windowShadingProperty = CLProperty.CreateProperty("WindowShading");
            windowShadingProperty.AddItem(new CLPropertyItem("Unshaded", 0.3));
            windowShadingProperty.AddItem(new CLPropertyItem("ShadedInside", 0.2));
            windowShadingProperty.AddItem(new CLPropertyItem("ShadedOutside", 0.4));
            windowShadingProperty.SetDefault("ShadedInside");

            CLProperty floorBehindProperty = CLProperty.CreateProperty("FloorBehind");
            floorBehindProperty.AddItem(new CLPropertyItem("Room", 0.3));
            floorBehindProperty.AddItem(new CLPropertyItem("RoomAC", 0.2));
            floorBehindProperty.SetDefault("RoomAC");

            CLProperty ceilingBehindProperty = CLProperty.CreateProperty("CeilingBehind");
            ceilingBehindProperty.AddItem(new CLPropertyItem("Room", 0.3));
            ceilingBehindProperty.AddItem(new CLPropertyItem("RoomAC", 0.2));
            ceilingBehindProperty.AddItem(new CLPropertyItem("FlatRoof", 0.2));
            ceilingBehindProperty.AddItem(new CLPropertyItem("Attic", 0.2));
            ceilingBehindProperty.SetDefault("RoomAC");
        }
    }
}
