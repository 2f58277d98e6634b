/*
 * Offers a save dialog for exporting cooling cycles as a CSV part list, then builds the CSV and
 * writes it to the chosen path. A radio list inside the dialog chooses between two option sets.
 * Its initial selection comes from whether the passed options contain LongNames. Cancelling does
 * nothing, and a failed write shows an error box.
 */
using System;
using System.Windows;

using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
using BelmeVan.Forms;

using Misaro.Core;
using Misaro.Documents;
using Misaro.Properties;

namespace Misaro.Dialogs
{
	public static class ExportFileDialog
	{
		public static void ShowCsvExportDialog(CoolingCycle[] cycles, string defaultFileName, PartListCreateOptions options)
		{
            if (String.IsNullOrEmpty(defaultFileName))
            {
                // Without a given name, the project name plus a local timestamp is used, in the
                // form name_yyyyMMdd_HHmmss.
                defaultFileName = String.Format("{0}_{1:yyyyMMdd_HHmmss}", PlanManager.Instance.ProjectName, DateTime.Now);
            }

            var dialog = new CommonSaveFileDialog
            {
                Title = "Export",
                DefaultFileName = defaultFileName,
                AlwaysAppendDefaultExtension = false,
                DefaultExtension = "csv"
            };

			using (dialog)
			{
				dialog.Filters.Add(new CommonFileDialogFilter("CSV", "*.csv"));
                CommonFileDialogGroupBox groupBox = new CommonFileDialogGroupBox(Resources.Label_ExportOptions);
                var dialogOptions = new CommonFileDialogRadioButtonList("Options");
                dialogOptions.Items.Add(new CommonFileDialogRadioButtonListItem(Resources.FileDialogOption_ExtendExport));
                dialogOptions.Items.Add(new CommonFileDialogRadioButtonListItem(Resources.FileDialogOption_ExportForCms));
                // Item 0 is the extended export and item 1 the CMS export.
                dialogOptions.SelectedIndex = (options.HasFlag(PartListCreateOptions.LongNames)) ? 0 : 1;

                groupBox.Items.Add(dialogOptions);
                dialog.Controls.Add(groupBox);
				if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
				{
                    // Index 0 maps to the builder's default options. Any other selection uses this
                    // fixed flag set with quoted CSV fields.
                    var saveOptions = (dialogOptions.SelectedIndex == 0)
                        ? PartListBuilder.DefaultOptions
                        : PartListCreateOptions.MaterialOnly |
                         PartListCreateOptions.ManufacturerHideAnsi |
                         PartListCreateOptions.ShortProductTypeName  |
                         PartListCreateOptions.SortByProductTypeName |
                         PartListCreateOptions.CsvWithQuotation;
                    
                    var csvBuilder = PartListBuilder.CreateCsv(cycles, saveOptions);
                    
                    // A false return means the file was not written.
                    if (!csvBuilder.WriteToFile(dialog.FileName))
                    {
                        MsgBox.ShowError(Resources.Error_writeFile);
                    }
				}
			}
		}
	}
}
