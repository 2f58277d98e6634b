/*
 * Carries the previous and the new value of a changed selection, both set once by the constructor
 * and read-only afterwards.
 */
using System;

namespace BelmeVan.Collections
{
    public class SelectedItemChangedEventArgs<T> : EventArgs
    {
        public SelectedItemChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }

        public T NewValue { get; private set; }
    }
}
