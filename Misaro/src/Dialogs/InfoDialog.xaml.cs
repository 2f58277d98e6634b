/*
 * About window that fills in the application's long version string once loaded and closes through
 * a command binding. Clicking the manufacturer or email text starts an external web or mail link.
 */
using Misaro.Utils;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
namespace Misaro.Dialogs
{
	/// <summary>
	/// Interaction logic for InfoDialog.xaml
	/// </summary>
	public partial class InfoDialog : Window
	{
		public InfoDialog()
		{
			InitializeComponent();

			// The version text is filled in after the window loads, not during construction.
			Loaded += InfoDialog_Loaded;
		}

		private void InfoDialog_Loaded(object sender, RoutedEventArgs e)
		{
			// Unhook from Loaded-Event, because it is not needed anymore
			Loaded -= InfoDialog_Loaded;
			Version.Text = VersionHelper.GetVersionLongString();
		}

		private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}

		private void txtManufacturer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Process.Start("http://www.maker.example/");
		}

		private void txtEmail_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Process.Start("mailto:support@customer.example");
		}
	}
}
