/*
 * Displays the text passed to its constructor in the PageText element.
 */
using System.Windows.Controls;

namespace Misaro.Controls
{
    public partial class PrintPageIndicator : UserControl
    {
        public PrintPageIndicator(string pageText)
        {
            InitializeComponent();
            PageText.Text = pageText;
        }
    }
}
