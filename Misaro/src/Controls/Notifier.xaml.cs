/*
 * A WPF control that shows a popup bubble with a title, text and a tracing category, reachable
 * through static methods that act on the first instance constructed. ShowMessage fills the text
 * and opens the popup. A WinForms timer ticking every 10 ms fades it in and closes it after about
 * ten seconds. After that, the active icon stays visible so a click reopens the message, while
 * RemoveMessage closes it and collapses the icon.
 */
using Misaro.Properties;
using Misaro.Tracing;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Misaro.Controls
{
	/// <summary>
	/// Interaction logic for Notifier.xaml
	/// </summary>
	public partial class Notifier : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Milliseconds the bubble stays open, counted in _ticks by adding the timer interval on
		/// each tick.
		/// </summary>
		const int StayOpenTime = 10000;
		static Notifier _instance;
		TracingCategories _tracingCategory;
		int _ticks;

		public TracingCategories TracingCategory
		{
			get { return _tracingCategory; }
			private set
			{
				_tracingCategory = value;
				OnPropertyChanged("TracingCategory");
			}
		}

		public Notifier()
		{
			// Only the first instance initializes its parts and becomes the target of the static
			// methods.
			if (_instance == null)
			{
				InitializeComponent();

				tbText.MaxWidth = 450;
				tbText.TextWrapping = TextWrapping.Wrap;

				shapeIconActive.Visibility = Visibility.Collapsed;
				((Canvas)shapeIconActive.Parent).MouseLeftButtonUp += shapeIconActive_MouseLeftButtonUp;
				LayoutUpdated += Notifier_LayoutUpdated;

				SetToolTip(Properties.Resources.Note_NotifierToolTip);
				_instance = this;
			}
		}

		public static void ShowMessage(string title, string text, TracingCategories category)
		{
			if (_instance != null)
			{
				_instance.InitMessage(title, text);
				_instance.TracingCategory = category;
			}
		}

		public static void HideMessage()
		{
			_instance?.hideMessage();
		}

		public static void RemoveMessage()
		{
			_instance?.removeMessage();
		}

		void InitMessage(string title, string text)
		{
			tbTitle.Text = title;
			tbText.Text = text;

			DisplayMessage();
		}

		void DisplayMessage()
		{
			popupBubble.IsOpen = true;
			_ticks = 0;
			mainContainer.Opacity = 0;
			shapeIconActive.Visibility = Visibility.Visible;

			// With a 10 ms interval and 0.02 opacity steps, the fade-in takes 50 ticks and the
			// timeout 1000 ticks.
			var timer = new WinForms.Timer();
			timer.Interval = 10;
			timer.Tick += t_Tick;
			timer.Start();

			ToolTip = null;
		}

		void t_Tick(object sender, EventArgs e)
		{
			var timer = sender as WinForms.Timer;
			if (timer != null)
			{
				if ((_ticks += timer.Interval) >= StayOpenTime)
				{
					timer.Dispose();
					hideMessage();
				}
				else if (mainContainer.Opacity < 1)
				{
					mainContainer.Opacity += 0.02;
				}
			}
		}

		void hideMessage()
		{
			popupBubble.IsOpen = false;

			// After a timeout the icon is still visible, so the tooltip switches to the minimized
			// text.
			if (shapeIconActive.Visibility == Visibility.Visible)
			{
				SetToolTip(Properties.Resources.Note_NotifierToolTipMinimizied);
			}
		}

		void removeMessage()
		{
			popupBubble.IsOpen = false;
			shapeIconActive.Visibility = Visibility.Collapsed;
			SetToolTip(Properties.Resources.Note_NotifierToolTip);
		}

		void SetToolTip(string msg)
		{
			ToolTip = new ToolTip() { Content = msg };
		}

		void shapeIconActive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Reopens only a message that is pending but hidden, restarting the fade and the
			// timeout.
			if (shapeIconActive.Visibility == Visibility.Visible && !popupBubble.IsOpen)
			{
				DisplayMessage();
			}
		}

		void Notifier_LayoutUpdated(object sender, EventArgs e)
		{
			// Recomputed on each layout pass so the offset follows the content height as the text
			// changes.
			popupBubble.VerticalOffset = -innerContainer.ActualHeight;
		}

		void OnCopyClick(object sender, RoutedEventArgs e)
		{
			// Copies the title and text as two lines.
			Clipboard.SetText($"{_instance.tbTitle.Text}{Environment.NewLine}{_instance.tbText.Text}");
		}

		void OnCloseClick(object sender, RoutedEventArgs e)
		{
			RemoveMessage();
		}

		void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
