/*
 * Represents a system remote control that is not rendered on the plot and gets a SystemRc address
 * derived from its cycle's control system. Its data lives in the RCProperties dependency property;
 * changing that property refreshes the template title and raises the unit-properties change. As an
 * IMNetDevice it reports its MNetPoints, which are zero when a power unit supplies it. It also
 * reports expansion controllers, whose number depends on how many indoor units its cycles contain,
 * and a power unit that is created lazily from RCProperties.PowerUnitId.
 */
namespace Misaro.Plot
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    using Misaro.Controls;
    using Misaro.Core;
    using Misaro.Data;
    using Misaro.Data.Helpers;
    using Misaro.Properties;

    /// <summary>
    /// Represents a system remote control.
    /// </summary>
    public class PlotElementRC : PlotElement, IMNetDevice
    {
        #region Fields

        /// <summary>
        /// Created once, with three entries, on the first request that needs them;
        /// ExpansionControllers returns a subset of these same instances.
        /// </summary>
        private List<SimplePlanElement> _expansionControllers;
        /// <summary>
        /// Cached once found; while the lookup fails it stays null and is retried on the next
        /// access.
        /// </summary>
        private PowerUnit _powerUnit;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Every change to the value goes through OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty RCPropertiesProperty =
            DependencyProperty.Register("RCProperties", typeof(RemoteControlSystemData), typeof(PlotElementRC),
            new PropertyMetadata(new PropertyChangedCallback(OnPropertyChanged)));

        public RemoteControlSystemData RCProperties
        {
            get { return (RemoteControlSystemData)this.GetValue(RCPropertiesProperty); }
            set { SetValue(RCPropertiesProperty, value); }
        }

        public override ElementSharedData Data {
            get { return RCProperties; }
        }

        #region IMNetDevice

        public double MNetPoints
        {
            get
            {
                var rcData = RCProperties;
                if(rcData == null)
                {
                    // No data means no points.
                    return 0;
                }
                else if(PowerUnit != null)
                {
                    /* We don't take the consumption of the system remote control
                       into account because it is connected directly to the
                       power unit. */
                    return 0;
                }
                else
                {
                    return rcData.MNetPoints;
                }
            }
        }

        public BusType Bus { get { return BusType.OuterBus; } }

        public IEnumerable<SimplePlanElement> ExpansionControllers
        {
            get
            {
                var props = RCProperties;
                // Without an expansion controller id, no controllers are reported.
                if (string.IsNullOrEmpty(props?.ExpansionControllerId))
                {
                    return Enumerable.Empty<SimplePlanElement>();
                }
                else
                {
                    // Indoor units are counted across all of this element's cycles. Below 51 none
                    // are needed; 51–100 need one, 101–150 need two, and 151 or more need three.
                    // For example, 120 units yield two.
                    int num = this.Cycles.Sum(cycle => cycle.PlotElements.OfType<PlotElementIndoorUnit>().Count());
                    if (num < 51)
                    {
                        return Enumerable.Empty<SimplePlanElement>();
                    }

                    if (_expansionControllers == null)
                    {
                        // If no data matches the product code, the list stays null and the lookup
                        // is repeated next time.
                        var expCtrlData = ElementSharedData.ElementsAll.FirstOrDefault(d => d.ProductCode == props.ExpansionControllerId);
                        if (expCtrlData == null)
                        {
                            return Enumerable.Empty<SimplePlanElement>();
                        }
                        _expansionControllers = new List<SimplePlanElement>
                        {
                            new SimplePlanElement(expCtrlData),
                            new SimplePlanElement(expCtrlData),
                            new SimplePlanElement(expCtrlData)
                        };
                    }

                    if (num < 101)
                    {
                        return new SimplePlanElement[] { _expansionControllers[0] };
                    }
                    else if (num < 151)
                    {
                        return new SimplePlanElement[] { _expansionControllers[0], _expansionControllers[1] };
                    }

                    return new SimplePlanElement[] { _expansionControllers[0], _expansionControllers[1], _expansionControllers[2] };
                }
            }
        }

        public PowerUnit PowerUnit
        {
            get
            {
                if (_powerUnit != null)
                {
                    return _powerUnit;
                }

                // RCProperties is read without a null check here, so it must be set before this
                // getter is used.
                if (RCProperties.PowerUnitId == null)
                {
                    return null;
                }

                var data = UnitDataProvider.GetExportableItems<IExportable>().FirstOrDefault(e => e.ProductCode == RCProperties.PowerUnitId) as ElementSharedData;
                if (data != null)
                {
                    // The new unit takes over this element's CycleId.
                    _powerUnit = new PowerUnit(data)
                    {
                        CycleId = this.CycleId,
                        MNetPoints = -5 // Power supply: One of the 5 POWER devices offers all necessary power for one controller group by default.
                    };
                }

                return _powerUnit;
            }
        }

        #endregion IMNetDevice

        #endregion Properties

        #region Constructors

        public PlotElementRC(CoolingCycle cycle)
        {
            IsPlotRendered = false;
            // The address uses the cycle's control system id with the SystemRc type.
            Address = new UnitAddress(cycle.ControlSystem.UId, LesSeries.VRF, AddressType.SystemRc, true, 0);
        }

        public PlotElementRC(uint uid, CoolingCycle cycle, Point position)
            : base(uid, cycle, true)
        {
            IsPlotRendered = false;
            Address = new UnitAddress(cycle.ControlSystem.UId, LesSeries.VRF, AddressType.SystemRc, true, 0);
            this.X = position.X;
            this.Y = position.Y;
        }

        #endregion Constructors

        #region Methods

        protected override void InitElementProperties()
        {
            HasManualEntry = true;
            HasEditableProperties = true;
        }

        public override void InitElementComponents()
        {
            base.InitElementComponents();

            AddTemplate("PlotShapeRC");
        }

        private void SetTitle()
        {
            // The title is only set when both the template label and the data are present.
            var label = Template.FindName("tplTextBlockRCName", this) as System.Windows.Controls.TextBlock;

            if (label != null && RCProperties != null)
            {
                label.Text = RCProperties.RCName;
            }
        }

        /// <seealso cref="Misaro.Plot.PlotElement.GetChildren"/>
        public override IEnumerable<PlotChild> GetChildren()
        {
            // A system remote control has no plot children.
            yield break;
        }

        /// <seealso cref="Misaro.Plot.PlotElement.OnApplyTemplate"/>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            /* Assign the localized string to the label in the visual tree. */
            this.SetTitle();
        }

        protected override void OnToolTip()
        {
            KPToolTip toolTip = new KPToolTip();

            toolTip.Headline = Misaro.Properties.Resources.Translation_SystemRemoteControl;

            string body = "";

            if (RCProperties != null)
            {
                body += $"{Misaro.Properties.Resources.Translation_Model}:\t{RCProperties.RCName}\n";
                // The parenthesised description line is added only when Description is not the
                // empty string.
                if (RCProperties.Description != "")
                    body += $"({RCProperties.Description})\n";
            }

            if (Address != null)
            {
                body += $"{Misaro.Properties.Resources.Translation_Address}:\t{Address.Address}";
            }

            toolTip.Body = body;
            this.ToolTip = toolTip;
        }

        protected override void CleanupOverride()
        {
            if (_expansionControllers != null)
            {
                // The cached controllers are emptied, but the list stays allocated.
                _expansionControllers.Clear();
            }

            base.CleanupOverride();
        }

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only changes to RCProperties refresh the title and raise the unit-properties change.
            if (e.Property.Name == nameof(RCProperties))
            {
                PlotElementRC ctrl = d as PlotElementRC;
                if (ctrl != null)
                {
                    ctrl.SetTitle();
                    ctrl.RaiseUnitPropertiesChanged(ctrl);
                }
            }
        }

        #endregion Methods
    }
}
