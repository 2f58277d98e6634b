/*
 * Collects import options for a price list and runs the import. The user picks a mode with radio
 * buttons and sets a multiplier, then OK opens a file picker. The chosen file goes to
 * LoadFromFile, which passes the file, mode and factor to PlanLoader.LoadPriceList. It then closes
 * the dialog, reports the count or an error, and marks the plan changed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Misaro.Core;
using BelmeVan.Forms;
using Misaro.Properties;
using System.Diagnostics;
using BelmeVan;

namespace Misaro.Dialogs
{
	/// <summary>
	/// Interaction logic for PriceListImportDialog.xaml
	/// </summary>
	public partial class PriceListImportDialog : Window
	{
		public PriceListImportDialog()
		{
			InitializeComponent();
			// The factor starts at 1.0 and is read only when a file is loaded.
			textBoxMultiplier.Value = 1.0;
		}

		/// <summary>
		/// show file open dialog
		/// </summary>
		private void ShowOpenDialog()
		{
			System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
			dlg.DefaultExt = Settings.Default.MisaroPricelistFileExtension;
			dlg.Filter = String.Format("easyMISARO {0} ({1})|*{1}|easyMISARO {2} ({3})|*{3}", Properties.Resources.Translation_PriceList, Settings.Default.MisaroPricelistFileExtension, Properties.Resources.Translation_Project, Settings.Default.DefaultMisaroFileExtension); // Filter files by extension

			// Show open file dialog box
			System.Windows.Forms.DialogResult result = dlg.ShowDialog();

			// Process open file dialog box results 
			if (result == System.Windows.Forms.DialogResult.OK)
			{
				// FilterIndex is 1-based: index 1 is the price-list filter and 2 the project
				// filter, and both take the same load path; other values do nothing.
				switch (dlg.FilterIndex)
				{
					case 1:
					case 2:
						this.LoadFromFile(dlg.FileName);
						break;

					default:
						break;
				}
			}
		}

		/// <summary>
		/// handle pricelist file or project file
		/// </summary>
		/// <param name="filename"></param>
		private void LoadFromFile(String filename)
		{
			PlanLoader pl = new PlanLoader();
			double factor = textBoxMultiplier.Value;
			// Stays 0 if no radio button is checked, so no load happens and the success note
			// reports 0 prices.
			int amount = 0;

			if (radioButtonOverwrite.IsChecked == true)
			{
				amount = pl.LoadPriceList(filename, ImportOptions.Overwrite, factor);
			}
			else if (radioButtonOverwriteAll.IsChecked == true)
			{
				amount = pl.LoadPriceList(filename, ImportOptions.OverwriteAll, factor);
			}
			else if (radioButtonIncrement.IsChecked == true)
			{
				amount = pl.LoadPriceList(filename, ImportOptions.Increment, factor);
			}

			// close dialog
			Close();

			// A return of -1 from LoadPriceList signals failure.
			if (amount == -1)
			{
				MsgBox.ShowError(Properties.Resources.Error_PriceListImport);
			}
			else
			{
				MsgBox.ShowInfo(string.Format(Properties.Resources.Note_numImportedPrices, amount, factor), Properties.Resources.Translation_ImportSuccess);
			}

			// Set after success, failure or zero imports alike.
			PlanManager.Instance.IsChangedPlan = true;
		}

		private void Close_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			this.Close();
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			ShowOpenDialog();
		}
	}
}
