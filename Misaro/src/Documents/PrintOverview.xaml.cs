/*
 * Header panel for printed output. It fills its text blocks with the version string and with
 * project name, dates and description from the PlanManager singleton. It exposes the FlowDocument
 * named document from its markup.
 */
using Misaro.Core;
using Misaro.Utils;
using System;
using System.Windows.Controls;

namespace Misaro.Documents
{
    /// <summary>
    /// Interaction logic for PrintOverview.xaml
    /// </summary>
    public partial class PrintOverview : DockPanel
    {
        public PrintOverview()
        {
            this.InitializeComponent();

            PlanManager planManager = PlanManager.Instance;

            TBlockVersion.Text = VersionHelper.GetVersionLongString();
            ProjectName.Text = planManager.ProjectName;
            Creation.Text = GetPrintDate(planManager.CreationDate);
            Modification.Text = GetPrintDate(planManager.ModificationDate);
            Description.Text = planManager.ProjectDescription;

            // The print time is taken when the panel is constructed, not when the document is
            // actually sent to the printer.
            Print.Text = GetPrintDate(DateTime.Now);
        }

        public System.Windows.Documents.FlowDocument Document
        {
            get { return this.document; }
        }

        private string GetPrintDate(DateTime date)
        {
            // Joins the long date and the short time around fixed words; both parts follow the
            // current culture's formatting.
            return string.Format("{0} um {1} Uhr", date.ToLongDateString(), date.ToShortTimeString());
        }
    }
}
