/*
 * Combines a numeric text box, a unit label and a description label into one control. Value passes
 * straight through to the numeric box, and the inner controls are exposed for styling. An empty
 * Label hides the description. If AutoSize is true when Loaded fires, the control sets its width
 * to the right edge of its content panel's bounds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Misaro.Controls
{
	public partial class NumericUnitTextBox : UserControl
	{
		/// <summary>
		/// Read only once, in the Loaded handler, so setting it after the control has loaded does
		/// not resize anything.
		/// </summary>
		private bool _autoSize = false;

		#region [properties]

		public double Value
		{
			get { return this.tbValue.Value; }
			set { this.tbValue.Value = value; }
		}

		public BelmeVan.Controls.NumericTextBox ValueControl
		{
			get { return this.tbValue; }
		}

		public Label UnitControl
		{
			get { return this.labelUnit; }
		}

		public Label DiscriptionControl
		{
			get { return this.labelDescription; }
		}

		public string Label
		{
			get { return this.labelDescription.Content.ToString(); }
			set
			{
				if (value == null || value == "")
				{
					this.labelDescription.Content = "";
					// Hidden rather than Collapsed, so the label keeps its layout space even while
					// empty.
					this.labelDescription.Visibility = System.Windows.Visibility.Hidden;
				}
				else
				{
					this.labelDescription.Content = value;
					this.labelDescription.Visibility = System.Windows.Visibility.Visible;
				}
			}
		}

		public bool AutoSize
		{
			get { return _autoSize; }
			set { _autoSize = value; }
		}

		#endregion

		public NumericUnitTextBox()
		{
			InitializeComponent();
			this.Loaded += new RoutedEventHandler(NumericUnitTextBox_Loaded);
		}

		void NumericUnitTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (_autoSize)
			{
				Rect rect = VisualTreeHelper.GetDescendantBounds(this.spContent);
				// A panel with no content yields empty bounds with an infinite edge, and this
				// guard skips the resize in that case.
				if (!(double.IsNaN(rect.Right) || double.IsInfinity(rect.Right)))
				{
					this.Width = rect.Right;
					// The height is fixed at 23 for this layout pass; only the width follows the
					// content.
					this.Measure(new Size(rect.Right, 23));
					this.Arrange(new Rect(new Size(rect.Right, 23)));
					this.UpdateLayout();
				}
			}
		}

	}
}
