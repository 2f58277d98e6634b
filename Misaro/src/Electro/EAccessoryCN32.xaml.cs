/*
 * Positions the named parts of its XAML layout from a ContentHeight dependency property, and once
 * loaded shifts itself left by half its width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Misaro.Electro
{
	/// <summary>
	/// Interaction logic for EAccessoryCN32.xaml
	/// </summary>
	public partial class EAccessoryCN32: UserControl
	{
		public static readonly DependencyProperty ContentHeightProperty = DependencyProperty.Register
		(
			"ContentHeight",
			typeof(double),
			typeof(EAccessoryCN32),
			new PropertyMetadata(0d, OnContentHeightChanged)
		);

		public double ContentHeight
		{
			get { return (double)GetValue(ContentHeightProperty); }
			set { SetValue(ContentHeightProperty, value); }
		}

		/// <summary>
		/// Stacks the parts below the new height: for 50, LineToTop is 40 high, Square starts 40
		/// down where the line ends, DeviceName 50 down, and PrintNote 45 down and 15 in.
		/// </summary>
		private static void OnContentHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var eaCn32 = d as EAccessoryCN32;
			var height = (double) e.NewValue;
			eaCn32.LineToTop.Height = height - 10;
			eaCn32.Square.Margin = new Thickness(0, height - 10, 0, 0);
            eaCn32.DeviceName.Margin = new Thickness(0, height, 0, 0);
            eaCn32.PrintNote.Margin = new Thickness(15, height - 5, 0, 0);
		}

		public EAccessoryCN32()
		{
			this.InitializeComponent();
			Loaded += EAccessoryCN32_Loaded;
		}

		void EAccessoryCN32_Loaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribing keeps the shift from being applied again if Loaded fires later.
			Loaded -= EAccessoryCN32_Loaded;
			TranslateTransform.X = -.5 * this.ActualWidth;
		}
	}
}
