/*
 * Shows a branch box's device name and address, uses its properties as the data context, and shows
 * only the connector panel children whose index is in VisibleConnectors, re-checking when the
 * collection changes or is replaced.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Misaro.Plot;

namespace Misaro.Electro {
	/// <summary>
	/// Interaction logic for EBranchBox.xaml
	/// </summary>
	public partial class EBranchBox : UserControl {
		private ObservableCollection<int> _visibleConnectors;
		public ObservableCollection<int> VisibleConnectors {
			get { return _visibleConnectors; }
			set {
				_visibleConnectors = value;
				OnVisibleConnectorsChanged();
			}
		}

		public EBranchBox(PlotElementBranchBox branchBox) {
			InitializeComponent();

			// Going through the setter runs the visibility pass at once, so every connector starts
			// hidden; the change handler is attached only to this collection.
			VisibleConnectors = new ObservableCollection<int>();
			VisibleConnectors.CollectionChanged += VisibleConnectors_CollectionChanged;

			UnitName.Text = branchBox.BranchBoxProperties.DeviceName;
			this.DataContext = branchBox.BranchBoxProperties;
			Address.Text = branchBox.AddressNumber.ToString();
		}

		private void VisibleConnectors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			OnVisibleConnectorsChanged();
		}

		private void OnVisibleConnectorsChanged() {
			for(int i=0;i<OwnConnectorsPanel.Children.Count;i++) {
				// Child position doubles as connector number: with {0, 2}, children 0 and 2 show.
				// Hidden keeps each child's layout slot.
				OwnConnectorsPanel.Children[i].Visibility = 
					VisibleConnectors.Contains(i) ? Visibility.Visible : Visibility.Hidden;
			}
		}
	}
}
