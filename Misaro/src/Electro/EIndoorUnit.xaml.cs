/*
 * Draws one indoor unit of a wiring diagram from a PlotElementIndoorUnit, showing its names,
 * address, an optional adapted unit, remote-control group borders, bus and remote connector lines,
 * and accessory socket labels. The constructors chain: the parameterless one loads the XAML and
 * clears grouping, the plotUnit one fills the texts and sets HasAdaptedUnit, and the layout
 * constructors pick bus connector visuals and then call DrawRemote, which needs Unit already
 * assigned. SetIsLastInRow and SuppressBusConnector are meant for after construction, because they
 * read the connector flags and IsRow stored by the layout constructor. HasAdaptedUnit must be set
 * before IsInRemoteControlGroup, since the latter's callback ignores changes while the unit is not
 * adapted.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Electro
{
    /// <summary>
    /// Interaction logic for EIndoorUnit.xaml
    /// </summary>
    public partial class EIndoorUnit : UserControl
    {
        public static readonly DependencyProperty HasAdaptedUnitProperty = DependencyProperty.Register(
            "HasAdaptedUnit", typeof(bool), typeof(EIndoorUnit), new PropertyMetadata(false, HasAdaptedUnitPropertyChangedCallback));

        private static void HasAdaptedUnitPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            EIndoorUnit ctrl = dependencyObject as EIndoorUnit;
            if (ctrl == null) return;

            // The callback only runs when the value actually changes, so a unit without an adapted
            // unit never gets here from the constructor and keeps the default single width.
            ctrl.AdaptedUnit.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            // Adapted units take two unit widths plus the left margin, e.g. MinWidth 120 and
            // Margin.Left 10 give 250; clearing the flag returns to MinWidth.
            ctrl.Width = (bool)e.NewValue ? ctrl.MinWidth * 2 + ctrl.Margin.Left : ctrl.MinWidth;

            // Falls back to "Unknown" when no plot unit or adapted unit is attached, as with the
            // parameterless constructor.
            ctrl.AdpatedUnitName.Text = (ctrl.Unit != null && ctrl.Unit.AdaptedUnit != null) ? ctrl.Unit.AdaptedUnit.FullName : "Unknown";
        }

        public bool HasAdaptedUnit
        {
            get { return (bool)GetValue(HasAdaptedUnitProperty); }
            set { SetValue(HasAdaptedUnitProperty, value); }
        }

        public static readonly DependencyProperty IsInRemoteControlGroupProperty = DependencyProperty.Register(
            "IsInRemoteControlGroup", typeof(bool), typeof(EIndoorUnit), new PropertyMetadata(false, IsInRemoteControlGroupPropertyChangedCallback));

        private static void IsInRemoteControlGroupPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            EIndoorUnit ctrl = dependencyObject as EIndoorUnit;
            if (ctrl == null) return;
            // Changes made while the unit is not adapted are dropped and not replayed if
            // HasAdaptedUnit later becomes true.
            if (!ctrl.HasAdaptedUnit) return;

            // Hidden rather than Collapsed keeps the adapter's layout space reserved.
            ctrl.RemoteAdapter.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Hidden;
        }

        public bool IsInRemoteControlGroup
        {
            get { return (bool)GetValue(IsInRemoteControlGroupProperty); }
            set { SetValue(IsInRemoteControlGroupProperty, value); }
        }
        
        /// <summary>
        /// Has no backing field; the state is the visibility of GroupBorder itself.
        /// </summary>
        public bool IsGrouped
        {
            get { return GroupBorder.Visibility == Visibility.Visible; }
            set
            {
                GroupBorder.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public bool IsGroupStart
        {
            get { return IsGrouped && GroupBorderPrevious.Visibility == Visibility.Visible; }
            // Setting true also marks the unit grouped, but setting false leaves IsGrouped
            // unchanged.
            set
            {
                if (value) IsGrouped = true;
                GroupBorderPrevious.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public bool IsGroupEnd
        {
            get { return IsGrouped && GroupBorderNext.Visibility == Visibility.Visible; }
            set
            {
                if (value) IsGrouped = true;
                GroupBorderNext.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }
        
        private bool _useLongBusConnector;
        private bool _rowConnectorToAdapter;
        private bool _showBusConnector;
        private bool _suppressBusConnector;

        public bool SuppressBusConnector
        {
            get { return _suppressBusConnector; }
            // The handler runs on every assignment, even when the value does not change.
            set
            {
                _suppressBusConnector = value;
                OnSuppressBusConnectorChanged();
            }
        }
        /// <summary>
        /// RC and Unit are assigned only by the constructors that take a plot unit.
        /// </summary>
        public RemoteControlDevice RC { get; private set; }
        public PlotElementIndoorUnit Unit { get; private set; }
        
        public EIndoorUnit()
        {
            InitializeComponent();
            IsGrouped = false;
        }

        public EIndoorUnit(PlotElementIndoorUnit plotUnit)
            : this()
        {
            Unit = plotUnit;
            
            UnitName.Text = plotUnit.UnitProperties.FullName;
            UnitLabeling.Text = plotUnit.Labeling;
            // The address number is formatted with the current UI culture.
            Address.Text = plotUnit.Address.Address.ToString(CultureInfo.CurrentUICulture);
            RC = plotUnit.RC;
            // Unit is assigned before this so the HasAdaptedUnit callback can read the adapted
            // unit's name.
            HasAdaptedUnit = plotUnit.AdaptedUnit != null;
        }

        public EIndoorUnit(PlotElementIndoorUnit plotUnit, bool drawRemote)
            : this(plotUnit)
        {
            // Passing 0 as the previous group means any nonzero group is drawn as a group start,
            // and row layout is never used here.
            if (drawRemote) DrawRemote(plotUnit.RC, 0, false);
        }

        /// <summary>
        /// prevRemoteGroup is the remote group of the unit drawn just before; DrawRemote compares
        /// it with this unit's group to tell a group start from a continuation.
        /// </summary>
        public EIndoorUnit(PlotElementIndoorUnit plotUnit, bool showBusConnector, int prevRemoteGroup, bool row, bool useLongBusConnector = false)
            : this(plotUnit)
        {
            _useLongBusConnector = useLongBusConnector;
            _showBusConnector = showBusConnector;
            // Kept so OnSuppressBusConnectorChanged knows whether the short connector applies.
            IsRow = row;

            if (!row)
            {
                // In column layout at most one of the short and long connectors is visible.
                BusConnector.Visibility = _showBusConnector && !useLongBusConnector ? Visibility.Visible : Visibility.Hidden;
                BusConnectorLong.Visibility = _showBusConnector && useLongBusConnector ? Visibility.Visible : Visibility.Hidden;
            }
            else
            {
                BusConnectorRow.Visibility = _showBusConnector ? Visibility.Visible : Visibility.Hidden;
            }

            DrawRemote(plotUnit.RC, prevRemoteGroup, row);
        }

        public bool IsRow { get; set; }
        

        /// <summary>
        /// Decides group borders from this unit's group and the previous one, adds a remote control
        /// view or a connector to a shared group remote, and finally fills the accessory sockets.
        /// </summary>
        private void DrawRemote(RemoteControlDevice rc, int prevRemoteGroup, bool row)
        {
            if (rc.Group == 0)
            {
                IsGrouped = false;
            }
            else
            {
                IsGrouped = true;
                //Remotegruppe vorhanden -> border anhand der start und ende anzeigen

                if (prevRemoteGroup != rc.Group)
                {
                    // A group different from the predecessor's opens a new group by showing the
                    // left border; IsGroupEnd is reset in both branches.
                    IsGroupStart = true;
                    IsGroupEnd = false;
                }
                else
                {
                    IsGroupStart = false;
                    IsGroupEnd = false;
                }
                
                if (Unit.AdaptedUnit != null) //wenn in der socket das Sammelsteuergerät angesteckt wird, muss die adaptet unit korrezt positioniert werden
                {
                    // The borders stretch to match the doubled control width, e.g. a right border
                    // at 110 moves to 220.
                    Canvas.SetLeft(GroupBorderNext, Canvas.GetLeft(GroupBorderNext) * 2);

                    GroupBorderBottom.Width *= 2;
                    GroupBorderTop.Width *= 2;
                }
            }

            // A remote with its own data is drawn either as a bus remote or as a standard remote.
            if (rc.HasData())
            {
                if(rc.RCData.Bus)
                    ControlContent.Children.Add(new ERemoteBus(rc));
                else
                {
                    ERemote er = new ERemote(rc);
                    ControlContent.Children.Add(er);
                    if (Unit.AdaptedUnit != null)
                    {
                        // With an adapted unit the remote is placed at a fixed canvas offset and
                        // shows its adapter part.
                        Canvas.SetLeft(er, 118);
                        er.Adapter.Visibility = Visibility.Visible;
                    }

                    // The group connector is drawn only when this unit continues the previous
                    // unit's group.
                    if (rc.Group != 0 && prevRemoteGroup == rc.Group) //Verbinder für Sammelsteuerung
                    {
                        SetRemoteConnectorVisibility(row);//soll anzeigen, dass sich die unit in einer gruppe befindet
                    }
                }
            }
            else if (rc.Group != 0 && rc.Group == prevRemoteGroup && !PlanManager.Instance.IsInBusRcGroup(Unit)) //wenn das prev element ein bus rc war und die eigenheit mit einbinden muss
            {
                // Reached when the unit has no remote data of its own, shares the previous group
                // and is not in a bus remote group. The flag is set first because
                // SetRemoteConnectorVisibility reads it.
                IsInRemoteControlGroup = Unit.AdaptedUnit != null; //den verbinder zum bus rc anzeigen lassen, bei adapted auf den adapter
                SetRemoteConnectorVisibility(row);
            }

            // Each accessory's products are tuples whose Item2 names the socket; unknown sockets
            // are ignored and a later tuple for the same socket overwrites the earlier one.
            foreach (var p in Unit.UnitAccessories.Select(a => a.Products).ToList())
            {
                foreach (Tuple<ElementSharedData, string, string, string, string> tuple in p)
                {
                    EAccessoryCN32 ctrl = null;
                    switch (tuple.Item2)
                    {
                        case "CN32":
                            ctrl = AccessoryCn32;
                            break;
                        case "CN52":
                            ctrl = AccessoryCn52;
                            break;
                        case "CN51":
                            ctrl = AccessoryCn51;
                            break;
                    }

                    if (ctrl != null)
                    {
                        ctrl.DeviceName.Text = tuple.Item1.ProductName;
                        if (Unit.PrintStyleEnabled && !string.IsNullOrEmpty(tuple.Item4))
                        {
                            // For example an Item4 of "A" yields the note "* (s. A)".
                            ctrl.PrintNote.Text = "* (s. " + tuple.Item4 + ")";
                            ctrl.PrintNote.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            ctrl.PrintNote.Visibility = Visibility.Collapsed;
                        }
                        ctrl.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// In column layout the adapter-side connectors are used only when the unit is both adapted
        /// and in a remote group; otherwise the terminal-side ones are. The long flag picks between
        /// the paired variants.
        /// </summary>
        private void SetRemoteConnectorVisibility(bool rowConnector)
        {
            if (!rowConnector)
            {
                if (HasAdaptedUnit && IsInRemoteControlGroup) //wenn ich ein adaptiertes bin, dann mit adapter verbinden
                {
                    RemoteConnectorTbToTb.Visibility = Visibility.Collapsed;
                    RemoteConnectorTbToAd.Visibility = Visibility.Collapsed;
                    RemoteConnectorAdToAd.Visibility = _useLongBusConnector ? Visibility.Visible : Visibility.Hidden;
                    RemoteConnectorAdToTb.Visibility = _useLongBusConnector ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    RemoteConnectorAdToAd.Visibility = Visibility.Collapsed;
                    RemoteConnectorAdToTb.Visibility = Visibility.Collapsed;
                    RemoteConnectorTbToTb.Visibility = _useLongBusConnector ? Visibility.Hidden : Visibility.Visible;
                    RemoteConnectorTbToAd.Visibility = _useLongBusConnector ? Visibility.Visible : Visibility.Hidden;
                }
            }
            else
            {
                // Row layout always shows the row connector plus either the adapter or terminal
                // end.
                RemoteConnectorRow.Visibility = Visibility.Visible;
                RemoteConnectorRowAd.Visibility = HasAdaptedUnit ? Visibility.Visible : Visibility.Hidden;
                RemoteConnectorRowTb.Visibility = HasAdaptedUnit ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>
        /// The remote end connector is shown only when RC.Group equals rcGroup, so with the default
        /// 0 it applies to ungrouped units.
        /// </summary>
        public void SetIsLastInRow(uint rcGroup = 0)
        {
            if(_showBusConnector)
                BusConnectorLastRowItem.Visibility = Visibility.Visible;

            if (RC.Group == rcGroup)
            {
                RemoteConnectorLastRowItemAd.Visibility = HasAdaptedUnit && IsInRemoteControlGroup ? Visibility.Visible : Visibility.Hidden;
                // The terminal end shows for every non-adapted unit here, regardless of
                // IsInRemoteControlGroup.
                RemoteConnectorLastRowItemTb.Visibility = HasAdaptedUnit ? Visibility.Hidden : Visibility.Visible;
            }
        }

        private void OnSuppressBusConnectorChanged()
        {
            // Only the short BusConnector is affected; the long and row connectors keep their
            // visibility.
            if (SuppressBusConnector)
            {
                BusConnector.Visibility = Visibility.Hidden;
            }
            else
            {
                // In row layout unsuppressing leaves the short connector as it is, matching the
                // constructor, which never shows it for rows.
                if (!IsRow)
                    BusConnector.Visibility = _showBusConnector && !_useLongBusConnector ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }

}
