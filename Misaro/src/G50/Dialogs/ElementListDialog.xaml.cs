/*
 * Shows the given elements as one row per product code, with a count and euro-formatted prices,
 * and records which of three replace choices the user clicked. Callers read ReplaceOption after
 * the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using BelmeVan.Collections;
using Misaro.Data;

namespace Misaro.G50.Dialogs
{
	/// <summary>
	/// Interaction logic for ElementListDialog.xaml
	/// </summary>
	public partial class ElementListDialog: Window
	{
		public ElementListDialog (List<ElementSharedData> items)
		{
			InitializeComponent();

			DataContext = this;
			
			// The clone lets the currency symbol change without touching the culture's shared
			// format, so separators and symbol placement still follow the user's culture.
			var nfi = (NumberFormatInfo)System.Globalization.CultureInfo.CurrentCulture.NumberFormat.Clone();
			nfi.CurrencySymbol = "€";
		
			Items = new ThreadSafeObservableCollection<object>();
			
			var itemsByCode = items.GroupBy(e => e.ProductCode).ToList();

			foreach (var g in itemsByCode) {
				var e = g.FirstOrDefault();
				if (e != null) {
					int amount = g.Count();
					// Only the group's first element supplies the display data and unit price. For
					// example, three elements priced 12.50 give amount 3 and a total of 37.50 with
					// the euro symbol.
					var kItem = new { element = e, price = e.Price.ToString("C", nfi), amount = amount, totalPrice = (amount * e.Price).ToString("C", nfi) };
					Items.Add (kItem);
				}
			}
		}

		public ItemsReplaceOption ReplaceOption { get; private set; }

		public ThreadSafeObservableCollection<object> Items { get; private set; }

		public bool HasConflicts { get; private set; }

		/// <summary>
		/// Closing the window any other way leaves ReplaceOption at its default value.
		/// </summary>
		private void ButtonCancel_Click (object sender, RoutedEventArgs e)
		{
			ReplaceOption = ItemsReplaceOption.None;
			this.Close();
		}
		private void ButtonReplace_Click (object sender, RoutedEventArgs e)
		{
			ReplaceOption = ItemsReplaceOption.Replace;
			this.Close();
		}

		private void ButtonReplaceIgnore_Click (object sender, RoutedEventArgs e)
		{
			ReplaceOption = ItemsReplaceOption.ReplaceIgnore;
			this.Close();
		}
	}
}
