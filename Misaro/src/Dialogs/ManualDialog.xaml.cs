/*
 * Shows an XPS file read-only in a document viewer and opens it at a chosen page. The constructors
 * only store the path and start page. Loading and navigation wait for the Loaded event, when the
 * viewer control exists.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.IO;
using System.ComponentModel;


namespace Misaro.Dialogs
{

    public partial class ManualDialog : Window
    {
        string _path = null;
        int _startupPage;

        #region "Constructors"

        public ManualDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the two-argument constructor with page 1, the viewer's first page.
        /// </summary>
        public ManualDialog(string path) : this(path, 1)
        {
        }

        public ManualDialog(string path, int page) : this()
        {
            _path = path;
            _startupPage = page;
        }

        #endregion //Constructors

        #region "Events"

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_path != null && File.Exists(_path))
            {
                OpenDocument(_path);
                // The page is set only after the document is assigned, because the setter checks
                // the page against the loaded document.
                Page = _startupPage;
            }
        }

        private void OpenDocument(string path)
        {
            try
            {
                XpsDocument xpsDocument = new XpsDocument(path, FileAccess.Read);
                documentViewer1.Document = (IDocumentPaginatorSource)xpsDocument.GetFixedDocumentSequence();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public int Page
        {
            set
            {
                // Pages outside the document's range, such as 0 or one past the last page, are
                // skipped instead of navigated to.
                if (documentViewer1.CanGoToPage(value))
                {
                    documentViewer1.GoToPage(value);
                }
            }
        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        #endregion //Events
    }
}
