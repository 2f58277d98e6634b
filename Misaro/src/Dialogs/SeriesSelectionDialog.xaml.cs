/*
 * Lets the user choose an outdoor-unit series by clicking tiles, and for R2 also a refrigerant. A
 * first click on a tile selects it, and a second click on the already selected tile confirms
 * through OnOk. OkCommand confirms the same way and is enabled only once a series is set. Unless
 * OnOk confirmed, the Closing handler resets Series to Undefined and PreferredRefrigerant to null.
 * Any other way out, OnOpen included, therefore leaves Undefined for the caller to read.
 */
using Misaro.Annotations;
using Misaro.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Dialogs
{
	/// <summary>
	/// Interaction logic for SeriesSelectionDialog.xaml
	/// </summary>
	public partial class SeriesSelectionDialog : System.ComponentModel.INotifyPropertyChanged
	{
		OutdoorUnitSeries _series;
		RefrigerantType? _preferredRefrigerant;
		private bool _confirmed = false;

		public SeriesSelectionDialog()
		{
			InitializeComponent();
			OkCommand = new RelayCommand(p => OnOk(), p => CanOk());
			OpenCommand = new RelayCommand(p => OnOpen());
			DataContext = this;
		}

		public OutdoorUnitSeries Series
		{
			get => _series;
			set
			{
				_series = value;
				OnPropertyChanged();
			}
		}

		public RefrigerantType? PreferredRefrigerant
		{
			get => _preferredRefrigerant;
			set
			{
				_preferredRefrigerant = value;
				OnPropertyChanged();
			}
		}

		public ICommand OkCommand { get; set; }
		public ICommand OpenCommand { get; set; }

		void OnOk()
		{
			if (Series != OutdoorUnitSeries.Undefined)
			{
				_confirmed = true;
				Close();
			}
		}

		void OnOpen()
		{
			// Closes only when the main window's open dialog reports success, and the Closing
			// handler then clears the selection because nothing was confirmed.
			var main = WindowMain.Instance;
			if (main != null)
				if (main.ShowOpenDialog())
					Close();
		}

		bool CanOk()
		{
			return Series != OutdoorUnitSeries.Undefined;
		}

		private void S_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (Series == OutdoorUnitSeries.S)
			{
				OnOk();
			}
			else
				Series = OutdoorUnitSeries.S;
		}

		private void Y_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (Series == OutdoorUnitSeries.Y)
			{
				OnOk();
			}
			else
				Series = OutdoorUnitSeries.Y;
		}

		private void R2_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Two tiles share the R2 series, so confirming also needs the refrigerant to match
			// this tile; clicking the other R2 tile only switches the refrigerant.
			if (Series == OutdoorUnitSeries.R2 && PreferredRefrigerant == RefrigerantType.R32)
			{
				OnOk();
			}
			else
			{
				Series = OutdoorUnitSeries.R2;
				PreferredRefrigerant = RefrigerantType.R32;
			}
		}

		private void R2_410A_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (Series == OutdoorUnitSeries.R2 && PreferredRefrigerant == RefrigerantType.R410A)
			{
				OnOk();
			}
			else
			{
				Series = OutdoorUnitSeries.R2;
				PreferredRefrigerant = RefrigerantType.R410A;
			}
		}

		private void SeriesSelectionDialog_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!_confirmed)
			{
				Series = OutdoorUnitSeries.Undefined;
				PreferredRefrigerant = null;
			}
		}

		private void OnA2LClick(object sender, MouseButtonEventArgs e)
		{
			// Marking the click handled stops the routed mouse event from reaching further
			// handlers on ancestor elements.
			e.Handled = true;
			Process.Start("https://a2l-tool.example/");
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
