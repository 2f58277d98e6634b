using System.Windows;
using System.Windows.Documents;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Shows a finished print document (e.g. the XPS pages of PrintHelper.ShowPreviewXps) in a
    /// document viewer, from which it can also be printed.
    /// </summary>
    public partial class PrintPreviewDialog : Window
    {
        public PrintPreviewDialog()
        {
            InitializeComponent();
        }

        public IDocumentPaginatorSource Document
        {
            get { return documentViewer1.Document; }
            set { documentViewer1.Document = value; }
        }
    }
}
