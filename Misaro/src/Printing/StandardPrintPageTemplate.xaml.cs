/*
 * WPF user control code-behind; its constructor only loads the paired XAML layout.
 */
using System.Drawing.Printing;
using System.Printing;
using System.Windows;
using System.Windows.Controls;


namespace Misaro.Printing
{
    public partial class StandardPrintPageTemplate : UserControl
    {
        public StandardPrintPageTemplate()
        {
            // Named XAML elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
