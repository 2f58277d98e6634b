/*
 * Code-behind for a plain window whose only logic is a close-command handler that shuts the
 * window.
 */
using System.Windows;
using System.Windows.Input;

namespace Misaro.Dialogs
{
	/// <summary>
	/// Interaction logic for LegalInformationDialog.xaml
	/// </summary>
	public partial class LegalInformationDialog : Window
	{
		public LegalInformationDialog()
		{
			InitializeComponent();
		}

		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}
	}
}
