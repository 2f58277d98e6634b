/*
 * Draws an indoor unit's name with connector lines: one own connector, a list of passthroughs and
 * a top passthrough, each shown or hidden when its property is set. IsFirstInRow is fixed before
 * the XAML loads and widens visible lines leftward for a row's first unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Misaro.Plot;

namespace Misaro.Electro {
	/// <summary>
	/// Interaction logic for EIndoorUnitM.xaml
	/// </summary>
	public partial class EIndoorUnitM : UserControl {
		public bool IsFirstInRow { get; }
		private int _ownConnector;
		public int OwnConnector { 
			get { return _ownConnector; }
			set {
				_ownConnector = value;
				OnOwnConnectorChanged();
			} 
		}

		private List<int> _passthroughs;
		public List<int> Passthroughs {
			get { return _passthroughs; }
			set {
				_passthroughs = value;
				OnPassthroughsChanged();
			}
		}

		private bool _showTopPassThrough;
		public bool ShowTopPassThrough {
			get { return _showTopPassThrough; }
			set {
				_showTopPassThrough = value;
				OnTopPassThroughChanged();
			}
		}

		public EIndoorUnitM(PlotElementIndoorUnit indoorUnit, bool isFirstInRow) {
			IsFirstInRow = isFirstInRow;
			InitializeComponent();
			// Runs the passthrough pass with an empty list, hiding them all; OwnConnector is never
			// set here, so its paths keep their XAML visibility until assigned.
			Passthroughs = new List<int>();
			UnitName.Text = indoorUnit.UnitProperties.FullName;
		}

		private void OnOwnConnectorChanged() {
			for(int i=0;i<OwnConnectors.Children.Count;i++) {
				if(!(OwnConnectors.Children[i] is Path p)) continue;
				if(i == OwnConnector) {
					if(IsFirstInRow) {
						// Only Path children count, and i is their panel position. For a row's
						// first unit the line starts 97 left of the origin and spans 111.
						Canvas.SetLeft(p, -97);
						p.Width = 111;
					}
					p.Visibility = Visibility.Visible;
				} else {
					p.Visibility = Visibility.Hidden;
				}
			}
		}

		private void OnPassthroughsChanged() {
			for(int i=0;i<PanelPassthroughs.Children.Count;i++) {
				if(!(PanelPassthroughs.Children[i] is Path p)) continue;
				if(Passthroughs.Contains(i)) {
					if(IsFirstInRow) {
						Canvas.SetLeft(p, -97);
						p.Width = 111;
					}
					p.Visibility = Visibility.Visible;
				} else {
					p.Visibility = Visibility.Hidden;
				}
			}
		}

		private void OnTopPassThroughChanged() {
			PathTopPassThrough.Visibility = ShowTopPassThrough ? Visibility.Visible : Visibility.Hidden;
		}
	}
}
