using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Misaro.Dialogs
{
	/// <summary>
	/// A binding list a Windows Forms grid can sort by clicking a column header: it sorts its items
	/// by the value of the column's property.
	/// </summary>
	public class SortableBindingList<T> : BindingList<T>
	{
		private bool _isSorted;
		private PropertyDescriptor _sortProperty;
		private ListSortDirection _sortDirection;

		protected override bool SupportsSortingCore => true;

		protected override bool IsSortedCore => _isSorted;

		protected override PropertyDescriptor SortPropertyCore => _sortProperty;

		protected override ListSortDirection SortDirectionCore => _sortDirection;

		/// <summary>
		/// Adds the items and tells the bound grid once, at the end.
		/// </summary>
		public void AddRange(IEnumerable<T> items)
		{
			RaiseListChangedEvents = false;
			foreach (T item in items)
			{
				Add(item);
			}
			RaiseListChangedEvents = true;
			ResetBindings();
		}

		protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
		{
			List<T> sorted = direction == ListSortDirection.Ascending
				? Items.OrderBy(i => prop.GetValue(i)).ToList()
				: Items.OrderByDescending(i => prop.GetValue(i)).ToList();

			Items.Clear();
			foreach (T item in sorted)
			{
				Items.Add(item);
			}

			_sortProperty = prop;
			_sortDirection = direction;
			_isSorted = true;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}

		protected override void RemoveSortCore()
		{
			_isSorted = false;
			_sortProperty = null;
		}
	}
}
