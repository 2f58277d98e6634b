using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BelmeVan.Forms;
using BelmeVan.Printing;
using Misaro.Core;
using Misaro.Documents;
using Microsoft.Win32;

namespace Misaro.Printing
{
    /// <summary>
    /// The print dialog of the plan (Ctrl+P): prints the project overview and the floor pages of
    /// PrintComposer2 on a printer or saves them as a PDF file, both through PrintHelper.
    /// </summary>
    public partial class MisaroPrintDialog : Window
    {
        public MisaroPrintDialog()
        {
            InitializeComponent();
        }

        private void buttonPrint_Click(object sender, RoutedEventArgs e)
        {
            var pd = new PrintDialog();
            // The pages are composed for A4 landscape.
            pd.PrintTicket.PageOrientation = PageOrientation.Landscape;
            if (pd.ShowDialog() == true)
            {
                Print(pd);
            }
        }

        private void buttonPdf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                FileName = $"{PlanManager.Instance.ProjectName}.pdf",
                DefaultExt = ".pdf",
                Filter = "PDF (.pdf)|*.pdf"
            };
            if (dialog.ShowDialog() == true)
            {
                Print(dialog.FileName);
            }
        }

        /// <summary>
        /// target is a PrintDialog or a PDF file path, as PrintHelper.PrintVisualsAsXpsDocument
        /// takes it. The floors are put back from their print state afterwards.
        /// </summary>
        private void Print(object target)
        {
            var visuals = new List<Visual>();
            WindowMain window = WindowMain.Instance;
            int selectedFloorIndex = window.tabFloors.SelectedIndex;
            var showGrid = PlanManager.Instance.Floors.ToDictionary(f => f, f => f.ShowGrid);
            MisaroPrintJob job = null;

            if (checkBoxFloors.IsChecked == true)
            {
                job = new PrintComposer2().CreatePrintJob();
            }

            if (checkBoxOverview.IsChecked == true)
            {
                // The overview is paginated on the same page size as the floor pages, in one
                // column across the page.
                FlowDocument overview = new PrintOverview().Document;
                DocumentPaginator paginator = ((IDocumentPaginatorSource)overview).DocumentPaginator;
                paginator.PageSize = new PrintPageProperties { PageSizeInch = new Size(11.692, 8.267) }.PageSize;
                overview.ColumnWidth = paginator.PageSize.Width;
                paginator.ComputePageCount();
                for (int i = 0; i < paginator.PageCount; i++)
                {
                    visuals.Add(paginator.GetPage(i).Visual);
                }
            }

            if (job != null)
            {
                visuals.AddRange(job.Visuals);
            }

            bool printed = visuals.Any() && PrintHelper.PrintVisualsAsXpsDocument(visuals, PlanManager.Instance.ProjectName, target, null);

            if (job != null)
            {
                job.Win.Close();
                foreach (var floor in PlanManager.Instance.Floors)
                {
                    floor.PrintStyleEnabled = false;
                    floor.ShowGrid = showGrid[floor];
                }
                window.tabFloors.SelectedIndex = selectedFloorIndex;
            }

            if (printed)
            {
                DialogResult = true;
            }
            else
            {
                MsgBox.ShowWarning("Plan konnte nicht gedruckt werden.", Properties.Resources.Translation_Warning);
            }
        }
    }
}
