/*
 * Shows a read-only grid of exportable items and offers a CSV stock export and a price-list
 * import. BuildGrid pulls items from UnitDataProvider, filters them, wraps them in a
 * SortableBindingList and defines four bound columns. The category column uses a cell that paints
 * a translated label. BuildGrid runs at construction and again after the import dialog closes, so
 * it clears columns and rows first and the grid is rebuilt rather than appended to. Closing the
 * window through the command marks the current plan as changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using Misaro.Data;
using Misaro.Core;
using Misaro.Properties;
using System.Resources;
using Misaro.Documents;
using BelmeVan.Forms;

namespace Misaro.Dialogs
{
	/// <summary>
	/// Dialog for PriceListDialog.xaml
	/// </summary>
	public partial class PriceListDialog : Window
	{
		public PriceListDialog()
		{
			InitializeComponent();
			BuildGrid();
		}

		private void BuildGrid()
		{
			this.dataGridView.Columns.Clear();
			this.dataGridView.Rows.Clear();

			// Keeps only non-null items whose ProductCode is set and does not start with '#'. A
			// null code makes the ?. chain yield null, GetValueOrDefault(true) turns that into
			// true, and the negation excludes the item; "#12" is excluded the same way, while
			// "A12" is kept.
			var data = UnitDataProvider.GetExportableItems<IExportable>().Where(i => i != null && !(i.ProductCode?.StartsWith("#")).GetValueOrDefault(true)).ToList();

			// remove closed items
			foreach (var item in data.OfType<ElementSharedData>().Where(i => (i.Archive == ArchiveStatus.Closed)).ToList())
				data.Remove(item);

			SortableBindingList<IExportable> dataSource = new SortableBindingList<IExportable>();
			dataSource.AddRange(data);

			this.dataGridView.AutoGenerateColumns = false;
			this.dataGridView.DataSource = dataSource;
			// The returned category column gets the translating cell template and is reused below
			// as the sort column.
			var column = AddStandardColumn(nameof(IExportable.ProductCategory), Properties.Resources.Translation_Category, 120);
			column.CellTemplate = new DataGridViewTranslationTextBoxCell();
			AddStandardColumn(nameof(IExportable.ProductName), Properties.Resources.Translation_Element, 160);
			AddStandardColumn(nameof(IExportable.Sap), Properties.Resources.Translation_MaterialNumber, 80);
			AddStandardColumn(nameof(IExportable.ProductCode), Properties.Resources.Translation_ItemNumber, 80);
			// Sorting uses the bound ProductCategory value, not the translated text the cell
			// paints, so the order follows the raw category keys.
			this.dataGridView.Sort(column, ListSortDirection.Ascending);
		}

		/// <summary>
		/// Builds a read-only text column bound to cName, which also becomes the column name, with
		/// grey text and a light grey selection. It adds the column to the grid and returns it so
		/// the caller can change it further.
		/// </summary>
		private System.Windows.Forms.DataGridViewTextBoxColumn AddStandardColumn(string cName, string cHeader, int cWidth)
		{
			var column = new System.Windows.Forms.DataGridViewTextBoxColumn()
			{
				DataPropertyName = cName,
				Name = cName,
				HeaderText = cHeader,
				ReadOnly = true,
				DefaultCellStyle = { ForeColor = System.Drawing.Color.FromArgb(100, 100, 100), SelectionBackColor = System.Drawing.Color.LightGray },
				Width = cWidth
			};
			this.dataGridView.Columns.Add(column);
			return column;
		}

		#region export

		/// <summary>
		/// export pricelist
		/// </summary>
		/// <param name="filename">filename</param>
		private void ExportPricelist(String filename)
		{
			PlanLoader pl = new PlanLoader();
			if (pl.SavePriceList(filename) == false)
			{
				MsgBox.ShowError(Properties.Resources.Error_writeFile);
			}
		}

		/// <summary>
		/// export csv -> stock list
		/// </summary>
		/// <param name="filename">filename</param>
		private void ExportCsv(String filename)
		{
			// The stock-list CSV is built independently of the grid's rows; a null document means
			// creation failed and nothing is written.
			var doc = (new Documents.StockExport()).CreateCsv();

			if (doc == null)
			{
				MsgBox.ShowError(Properties.Resources.Error_createCsv);
				return;
			}

			if (doc.WriteToFile(filename) == false)
			{
				MsgBox.ShowError(Properties.Resources.Error_writeFile);
			}
		}

		#endregion

		#region eventcallbacks

		private void Close_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			this.Close();
			// Set after every close through this command, whether or not an import took place.
			PlanManager.Instance.IsChangedPlan = true;
		}

		private void buttonExport_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
			// The suggested name is the localized default name followed by the CSV extension.
			dlg.FileName = string.Format("{0}{1}", Properties.Resources.DefaultFileName_ExportAllAvailableItems, Documents.CsvDocument.DefaultFileExtension);
			dlg.DefaultExt = Documents.CsvDocument.DefaultFileExtension;
			dlg.Filter = String.Format("{0} {1} CSV ({2})|*{2}", Settings.Default.AppName, Properties.Resources.Translation_UnitList, Documents.CsvDocument.DefaultFileExtension);

			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				ExportCsv(dlg.FileName);
			}
		}

		private void buttonImport_Click(object sender, RoutedEventArgs e)
		{
			// open dialog to specifiy import options
			PriceListImportDialog dialog = new PriceListImportDialog();
			dialog.ShowDialog();

			// ShowDialog blocks until the import dialog closes, so the grid is rebuilt afterwards
			// from current data, even if nothing was imported.
			BuildGrid();
		}

		#endregion

	}
	/// <summary>
	/// used for datagrids to find translatino property for cell
	/// </summary>
	class DataGridViewTranslationTextBoxCell : System.Windows.Forms.DataGridViewTextBoxCell
	{
		protected override void Paint(System.Drawing.Graphics graphics, System.Drawing.Rectangle clipBounds, System.Drawing.Rectangle cellBounds, int rowIndex, System.Windows.Forms.DataGridViewElementStates cellState, object value, object formattedValue, string errorText, System.Windows.Forms.DataGridViewCellStyle cellStyle, System.Windows.Forms.DataGridViewAdvancedBorderStyle advancedBorderStyle, System.Windows.Forms.DataGridViewPaintParts paintParts)
		{
			// A new ResourceManager is created on every paint, and the lookup key is the formatted
			// category with a prefix: a value of Foo is looked up as ProductCategory_Foo.
			var _rm = new System.Resources.ResourceManager("Misaro.Properties.Resources", this.GetType().Assembly);
			var translatedValue = _rm.GetString("ProductCategory_" + formattedValue);
			// Only the displayed formatted value is replaced; the cell's underlying value stays
			// the raw category.
			base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, translatedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
		}
	}
}
