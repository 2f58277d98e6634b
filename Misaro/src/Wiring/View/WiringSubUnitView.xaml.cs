/*
 * Shows or hides the remote-control area of a sub unit whenever SubRemoteControl changes. A device
 * tagged "WiFi_Adapter" is shown as the adapter, labelled with its own short name, with "App" as
 * the control and a dashed connector. Any other device gets its short name plus the product name
 * of the first matching non-WiFi RC adapter, drawn with a solid connector. A null value hides the
 * whole area.
 */
using Misaro.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Misaro.Wiring.View
{
    public partial class WiringSubUnitView : UserControl
    {
        /// <summary>
        /// Registered with a change callback, so every assignment, whether by binding or through
        /// the setter, runs OnSubRemoteControlChanged.
        /// </summary>
        public static readonly DependencyProperty SubRemoteControlProperty =
            DependencyProperty.Register(nameof(SubRemoteControl), typeof(RemoteControlDeviceData), typeof(WiringSubUnitView),
                new PropertyMetadata(OnSubRemoteControlChanged));

        public WiringSubUnitView()
        {
            InitializeComponent();
        }

        private static void OnSubRemoteControlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WiringSubUnitView subUnitView)
            {
                if (e.NewValue is RemoteControlDeviceData rc)
                {
                    subUnitView.RcGrid.Visibility = Visibility.Visible;

                    // A null Tags collection counts as not tagged, because the null-conditional
                    // result falls back to false.
                    if (rc.Tags?.Contains("WiFi_Adapter") ?? false)
                    {
                        subUnitView.TbAdapterName.Text = rc.ShortName;
                        subUnitView.TbShortName.Text = "App";
                        // WPF reads dash values in multiples of the stroke thickness, so a single
                        // 2.0 gives dashes and gaps of equal length.
                        subUnitView.LineToRc.StrokeDashArray = new DoubleCollection { 2.0 };
                    }
                    // search for inner unit adapter
                    else
                    {
                        // search all available RC adapters
                        var rcAdapter = UnitDataProvider.GetRcAdapters().FirstOrDefault(a =>
                            (a.SourceSeries == LesSeries.M || a.SourceSeries == LesSeries.MrSlim) &&
                            a.AdapterConnectionType != RcAdapterConnectionType.WiFi);
                        subUnitView.TbShortName.Text = rc.ShortName;
                        // When no adapter matches, FirstOrDefault yields null and the text ends up
                        // null, so the label shows nothing.
                        subUnitView.TbAdapterName.Text = rcAdapter?.Element?.ProductName;
                        // Clearing the dash array restores a solid line after this view has
                        // earlier shown a WiFi adapter.
                        subUnitView.LineToRc.StrokeDashArray = null;

                        // The DataContext is read only at the moment the property changes, so a
                        // DataContext assigned later does not apply the "SLZ-M" override.
                        if (d is FrameworkElement fe && fe.DataContext is Plot.PlotElementIndoorUnit indoorUnit)
                        {
                            if (indoorUnit.UnitProperties.UnitName == "SLZ-M")
                            {
                                subUnitView.TbAdapterName.Text = "TB5";
                                subUnitView.LineToAdapter.Visibility = Visibility.Hidden;
                            }
                        }
                    }
                }
                else
                {
                    // Values that are null or of another type hide the grid, and the text blocks
                    // keep whatever they showed before.
                    subUnitView.RcGrid.Visibility = Visibility.Hidden;
                }
            }
        }

        public RemoteControlDeviceData SubRemoteControl
        {
            get { return (RemoteControlDeviceData)GetValue(SubRemoteControlProperty); }
            set { SetValue(SubRemoteControlProperty, value); }
        }
    }
}
