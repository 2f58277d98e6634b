/*
 * Keeps one selected item beside the list. Both setters and the collection-change hook go through
 * Select, which stores the selection and raises change notifications for SelectedIndex,
 * SelectedItem and then SelectedItemChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BelmeVan.Collections
{
    /// <summary>
    /// An ObservableCollection that also holds the selected item, for ComboBoxes and lists bound
    /// to SelectedItem. An item that is not in the collection, or an index out of range, clears
    /// the selection, and so does removing the selected item.
    /// </summary>
    public class SelectableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Kept apart from _selectedItem so that default(T), such as null, can itself be a selected
        /// item.
        /// </summary>
        private bool _hasSelection;
        private T _selectedItem;

        public SelectableCollection() { }

        public SelectableCollection(IEnumerable<T> items) : base(items) { }

        public event EventHandler<SelectedItemChangedEventArgs<T>> SelectedItemChanged;

        public int SelectedIndex
        {
            // IndexOf finds the first equal item, so with duplicates the index may point to an
            // earlier copy.
            get { return _hasSelection ? IndexOf(_selectedItem) : -1; }
            set { Select(value >= 0 && value < Count, value >= 0 && value < Count ? this[value] : default(T)); }
        }

        public T SelectedItem
        {
            get { return _hasSelection ? _selectedItem : default(T); }
            set { Select(Contains(value), value); }
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        private void Select(bool hasSelection, T item)
        {
            var oldItem = SelectedItem;
            // Nothing is raised when both the flag and the item are unchanged; selecting a
            // contained default(T) while nothing is selected still counts as a change.
            if (hasSelection == _hasSelection && EqualityComparer<T>.Default.Equals(item, oldItem))
            {
                return;
            }

            _hasSelection = hasSelection;
            _selectedItem = hasSelection ? item : default(T);
            OnPropertyChanged(new PropertyChangedEventArgs("SelectedIndex"));
            OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));
            SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs<T>(oldItem, SelectedItem));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            // Runs after the base notification; while an equal item remains in the list, the
            // selection stays.
            if (_hasSelection && !Contains(_selectedItem))
            {
                Select(false, default(T));
            }
        }
    }
}
