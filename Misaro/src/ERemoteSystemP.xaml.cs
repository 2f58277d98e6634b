using System.Windows;
using System.Windows.Controls;

namespace Misaro
{
    /// <summary>
    /// Interaction logic for ERemoteSystemP.xaml
    /// </summary>
    public partial class ERemoteSystemP
    {
        /// <summary>
        /// Blank symbol: takes no data, so only the XAML layout is built.
        /// </summary>
        public ERemoteSystemP()
        {
            InitializeComponent();
        }
    }
}
