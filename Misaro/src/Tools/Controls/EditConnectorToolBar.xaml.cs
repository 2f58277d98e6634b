/*
 * A WPF toolbar whose three button-click handlers each raise a matching public event, with the
 * toolbar as sender and empty event data, so the hosting code decides what each mode switch does.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Tools.Controls
{
	/// <summary>
	/// Interaction logic for EditConnectorToolBar.xaml
	/// </summary>
	public partial class EditConnectorToolBar : UserControl
	{
		public EditConnectorToolBar()
		{
			// Loads the markup; without it the buttons are never created.
			this.InitializeComponent();
		}

		private void Done_Click(object sender, RoutedEventArgs e)
		{
			// The null-conditional call means a click with no subscribers does nothing instead of
			// throwing.
			this.DoneAction?.Invoke(this, EventArgs.Empty);
		}

		private void AddControlPoint_Click(object sender, RoutedEventArgs e)
		{
			this.AddModeAction?.Invoke(this, EventArgs.Empty);
		}

		private void DefaultMode_Click(object sender, RoutedEventArgs e)
		{
			this.DefaultModeAction?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Subscribers receive the toolbar as sender.
		/// </summary>
		public event EventHandler<EventArgs> DefaultModeAction;

		public event EventHandler<EventArgs> AddModeAction;

		public event EventHandler<EventArgs> DoneAction;
	}
}
