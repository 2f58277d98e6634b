/*
 * Event payload that carries one value of any type, fixed at construction.
 */
using System;

namespace BelmeVan.Events {
    public class ItemEventArgs<T>: EventArgs {
        public T Item { get; }
        public ItemEventArgs(T item) {
            Item = item;
        }
    }
}
