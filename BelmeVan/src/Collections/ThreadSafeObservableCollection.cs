using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace BelmeVan.Collections
{
    /// <summary>
    /// An ObservableCollection that may be filled from a worker thread: every change is carried
    /// out on the dispatcher of the thread that created it, so bound views are told on their
    /// own thread.
    /// </summary>
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
    {
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        protected override void InsertItem(int index, T item)
        {
            Invoke(() => base.InsertItem(index, item));
        }

        protected override void RemoveItem(int index)
        {
            Invoke(() => base.RemoveItem(index));
        }

        protected override void SetItem(int index, T item)
        {
            Invoke(() => base.SetItem(index, item));
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            Invoke(() => base.MoveItem(oldIndex, newIndex));
        }

        protected override void ClearItems()
        {
            Invoke(() => base.ClearItems());
        }

        private void Invoke(System.Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dispatcher.Invoke(action);
            }
        }
    }
}
