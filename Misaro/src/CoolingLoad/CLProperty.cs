using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.CoolingLoad
{
    /// <summary>
    /// Represents a category of properties and sub items. For a type of property (e.g. window coverage), this represents a category of settings for it (e.g. no shadowing, indoor shadowing)
    /// </summary>
    public class CLProperty
    {
        /// <summary>
        /// Process-wide registry of categories, created on first use. Only CreateProperty adds to
        /// it.
        /// </summary>
        private static List<CLProperty> _allProperties;
        private static CLProperty _emptyProperty;

        /// <summary>
        /// A list of all properties
        /// </summary>
        public static List<CLProperty> AllProperties
        {
            get { if (_allProperties == null) _allProperties = new List<CLProperty>(); return _allProperties; }
        }

        /// <summary>
        /// Returned by GetPropertyByKey for unknown keys, so callers can read Items without a null
        /// check. It is built with the private constructor and never enters AllProperties.
        /// </summary>
        public static CLProperty EmptyProperty
        {
            get
            {
                if (_emptyProperty == null)
                {
                    _emptyProperty = new CLProperty("");
                }
                return _emptyProperty;
            }
        }

        private string _key;
        /// <summary>
        /// The unique key that defines the category
        /// </summary>
        public string Key
        {
            get { return _key; }
        }

        private List<CLPropertyItem> _items;
        /// <summary>
        /// Represents the items (values) that this category contains.
        /// </summary>
        public List<CLPropertyItem> Items
        {
            get
            {
                if (_items == null) _items = new List<CLPropertyItem>();
                return _items;
            }
        }

        /// <summary>
        /// Fetches the default item. If it has been manually set using SetDefault(), the item is returned, otherwise the first item is returned.
        /// </summary>
        public CLPropertyItem DefaultItem
        {
            get
            {
                if (_defaultItem != null) return _defaultItem;
                // With items A and B and no default set, A is returned. After SetDefault(B), B is
                // returned. A category without items returns null.
                if (!IsEmpty) return Items[0];
                return null;
            }
        }

        /// <summary>
        /// True is the property has no items.
        /// </summary>
        public bool IsEmpty
        {
            get { return Items.Count == 0; }
        }

        private CLPropertyItem _defaultItem;

        /// <summary>
        /// Creates a new property category with a unique key
        /// </summary>
        /// <param name="key">the key</param>
        private CLProperty(string key)
        {
            _key = key;
        }

        /// <summary>
        /// Creates a new category with a given unique key. Returns null if a category with the same key already exists.
        /// </summary>
        public static CLProperty CreateProperty(string key)
        {
            //-- Assure uniqueness of key
            if (AllProperties.Where(p => p.Key == key).Count() == 0) {
                CLProperty p = new CLProperty(key);
                AllProperties.Add(p);
                return p;
            }
            // On a duplicate key the existing category is not returned, and callers get null. Keys
            // compare case-sensitively, so "Floor" and "floor" are distinct.
            return null;
        }

        /// <summary>
        /// Adds an item.
        /// </summary>
        public void AddItem(CLPropertyItem item)
        {
            // Duplicates are not checked. An item added twice appears twice in any list bound to
            // Items.
            Items.Add(item);
        }

        /// <summary>
        /// Explicitly sets the default item
        /// </summary>
        /// <param name="item">the default item</param>
        public void SetDefault(CLPropertyItem item)
        {
            // An item from another category is ignored, so the default is always one of this
            // category's own items.
            if (Items.Contains(item)) _defaultItem = item;
        }

        /// <summary>
        /// Explicitly sets the default item by name
        /// </summary>
        public void SetDefault(string name)
        {
            CLPropertyItem item = GetPropertyItemByName(name);
            // An unknown name yields null. Unless a null item was added, that fails the Contains
            // check and the default stays as it was.
            if (Items.Contains(item)) _defaultItem = item;
        }

        /// <summary>
        /// Returns the item with a given item name; returns null if the item doesn't exist. This method should generally be avoided, use the object itself instead.
        /// </summary>
        /// <param name="name">the item name</param>
        /// <returns>the item</returns>
        public CLPropertyItem GetPropertyItemByName(string name)
        {
            // The first item with a matching name wins. The comparison is case-sensitive.
            foreach (CLPropertyItem item in Items)
            {
                if (item.Name == name) return item;
            }
            return null;
        }

        /// <summary>
        /// Returns the category with a given key; returns an empty property if not found. This method should generally be avoided, use the object itself instead.
        /// </summary>
        /// <param name="key">the key</param>
        /// <returns>the category</returns>
        public static CLProperty GetPropertyByKey(string key)
        {
            foreach (CLProperty p in AllProperties)
            {
                if (p.Key == key) return p;
            }
            // Never returns null. Any list bound to an unknown key shows no items, and its
            // DefaultItem is null.
            return EmptyProperty;
        }
    }
}
