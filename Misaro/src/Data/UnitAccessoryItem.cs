using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Misaro.Annotations;

namespace Misaro.Data
{
    /// <summary>
    /// A check box entry for one accessory in the unit dialogs. Accessories that need a port on
    /// board that another set accessory already uses are disabled.
    /// </summary>
    public class UnitAccessoryItem : INotifyPropertyChanged
    {
        private bool _isSet;
        private bool _isEnabled = true;

        /// <summary>
        /// Raised for every item whose IsSet changes, with the item as sender.
        /// </summary>
        public static event EventHandler<EventArgs> IsSetChanged;

        public UnitAccessoryItem(UnitAccessory accessory)
        {
            Accessory = accessory;
        }

        public UnitAccessory Accessory { get; private set; }

        public bool IsSet
        {
            get => _isSet;
            set
            {
                if (_isSet == value) return;
                _isSet = value;
                OnPropertyChanged();
                IsSetChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            private set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set items stay enabled. An item that is not set is disabled when one of its ports is
        /// used by a set item, e.g. a second accessory on CN3D while one is set.
        /// </summary>
        public static void DisableAccessoriesWithOccupiedPorts(IEnumerable<UnitAccessoryItem> items)
        {
            var itemList = items.ToList();
            var occupiedPorts = new HashSet<string>(itemList.Where(i => i.IsSet).SelectMany(i => i.Accessory.Products.Select(p => p.Item2)));
            foreach (var item in itemList)
            {
                item.IsEnabled = item.IsSet || !item.Accessory.Products.Any(p => occupiedPorts.Contains(p.Item2));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
