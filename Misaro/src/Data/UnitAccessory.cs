using System;
using System.Collections.Generic;

namespace Misaro.Data
{
    /// <summary>
    /// An accessory kind that can be added to indoor or outdoor units, e.g. an external status
    /// display on a board port. Each product tuple holds the product, the port on board, the
    /// schematic document, its section and the schematic image.
    /// </summary>
    public class UnitAccessory
    {
        /// <summary>
        /// Every accessory registers itself here, so plans can find it again by its Id. A later
        /// accessory with the same Id replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<Guid, UnitAccessory> _all = new Dictionary<Guid, UnitAccessory>();

        public UnitAccessory(Guid id, string title)
        {
            Id = id;
            Title = title;
            Products = new List<Tuple<ElementSharedData, string, string, string, string>>();
            _all[id] = this;
        }

        public Guid Id { get; private set; }

        public string Title { get; private set; }

        public List<Tuple<ElementSharedData, string, string, string, string>> Products { get; private set; }

        /// <summary>
        /// Returns null for a null, malformed or unknown id.
        /// </summary>
        public static UnitAccessory GetById(string id)
        {
            return Guid.TryParse(id, out var guid) && _all.TryGetValue(guid, out var accessory) ? accessory : null;
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
