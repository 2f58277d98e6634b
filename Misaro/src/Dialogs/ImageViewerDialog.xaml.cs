/*
 * Displays one image, loaded from a path or URI, in a window owned by the application's main
 * window. Callers construct the window, then call LoadImage to set both the picture and the title.
 */
using Misaro.Tracing;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
namespace Misaro.Dialogs
{
	/// <summary>
	/// Interaction logic for ImageViewerDialog.xaml
	/// </summary>
	public partial class ImageViewerDialog : Window
	{
		public ImageViewerDialog()
		{
			InitializeComponent();
			Owner = Application.Current.MainWindow;
		}
		public void LoadImage( string imageSource, string windowTitle)
		{
			// A null imageSource skips loading, but the window title is still set.
			if (imageUnit != null && imageSource != null)
			{
				BitmapImage image = new BitmapImage();

				try
				{
					image.BeginInit();
					// RelativeOrAbsolute accepts both plain file paths and full URIs. A missing
					// file or directory is only traced, leaving the previous picture.
					image.UriSource = new Uri(imageSource, UriKind.RelativeOrAbsolute);
					image.EndInit();
					imageUnit.Source = image;
					imageUnit.UpdateLayout();
				}
				catch (DirectoryNotFoundException exc)
				{
					Tracer.AddMessage(exc.Message, TracingCategories.Debug);
				}
				catch (FileNotFoundException exc)
				{
					Tracer.AddMessage(exc.Message, TracingCategories.Debug);
				}
			}

			Title = windowTitle;
		}

		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}
	}
}
