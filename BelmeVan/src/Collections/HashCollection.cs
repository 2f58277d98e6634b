using System.Collections.Specialized;

namespace BelmeVan.Collections
{
    /// <summary>
    /// Key/value pairs that keep the order in which they were added, readable by key and by
    /// position.
    /// </summary>
    public class HashCollection
    {
        private readonly OrderedDictionary _items = new OrderedDictionary();

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(object key, object value)
        {
            _items.Add(key, value);
        }

        public bool ContainsKey(object key)
        {
            return _items.Contains(key);
        }

        public object GetKeyAt(int index)
        {
            var keys = new object[_items.Count];
            _items.Keys.CopyTo(keys, 0);
            return keys[index];
        }

        public object GetValue(object key)
        {
            return _items[key];
        }

        public void Remove(object key)
        {
            _items.Remove(key);
        }
    }
}
