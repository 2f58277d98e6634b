/*
 * Builds the wiring-diagram panel for one outdoor unit: its name, its address, one of two
 * connector graphics and a panel for each recognised accessory. Both public constructors chain to
 * the private one so the XAML is loaded before they fill the text fields. They then call DrawUnit,
 * which walks the products of every accessory and fills in the matching fixed accessory panel.
 */
using Misaro.Data;
using Misaro.Plot;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Electro
{
    public partial class EOutdoorUnit : UserControl
    {
        /// <summary>
        /// Kept so DrawUnit can read the accessories and print-style flag after a constructor
        /// stores it.
        /// </summary>
        private PlotElementOutdoorUnit _peOu;

        private EOutdoorUnit()
        {
            InitializeComponent();

        }

        public EOutdoorUnit(PlotElementOutdoorUnit unit, bool showIndoorConnector, UnitAddress address)
            : this()
        {
            _peOu = unit;

            UnitName.Text = unit.UnitProperties.FullName;
            // A null address gives empty text rather than an exception; the other constructor
            // reads the unit's own address with no such check.
            Address.Text = address != null ? address.Address.ToString() : "";
            // Exactly one connector is visible: true shows the indoor one, false the outdoor one.
            // Hidden still reserves layout space.
            IndoorConnector.Visibility = showIndoorConnector ? Visibility.Visible : Visibility.Hidden;
            OutdoorConnector.Visibility = !showIndoorConnector ? Visibility.Visible : Visibility.Hidden;

            DrawUnit();
        }

        public EOutdoorUnit(PlotElementOutdoorUnit unit, bool showIndoorConnector)
            : this()
        {
            _peOu = unit;

            UnitName.Text = unit.UnitProperties.FullName;
            Address.Text = unit.Address.Address.ToString();
            IndoorConnector.Visibility = showIndoorConnector ? Visibility.Visible : Visibility.Hidden;
            OutdoorConnector.Visibility = !showIndoorConnector ? Visibility.Visible : Visibility.Hidden;

            DrawUnit();
        }

        private void DrawUnit()
        {
            // Each product is a tuple: Item1 holds the product, Item2 the code that picks a panel,
            // and Item4 a note reference.
            foreach (var accesory in _peOu.UnitAccessories.Select(a => a.Products))
            {
                foreach (var accproduct in accesory)
                {
                    EOutdoorAccessory device = null;
                    // Only these four codes select a panel; any other code leaves device null, so
                    // that product is skipped. A later product with the same code overwrites the
                    // earlier one's text.
                    switch (accproduct.Item2)
                    {
                        case "CN3D":
                            device = AccessoryCN3D;
                            break;
                        case "CN3S":
                            device = AccessoryCN3S;
                            break;
                        case "CN3N":
                            device = AccessoryCN3N;
                            break;
                        case "CN51":
                            device = AccessoryCN51;
                            break;
                    }

                    if (device != null)
                    {
                        device.DeviceName.Text = accproduct.Item1.ProductName;
                        // The note appears only in print style with a non-empty reference, e.g.
                        // "A1" gives "* (s. A1)".
                        if (_peOu.PrintStyleEnabled && !string.IsNullOrEmpty(accproduct.Item4))
                        {
                            device.PrintNote.Text = "* (s. " + accproduct.Item4 + ")";
                            device.PrintNote.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            device.PrintNote.Visibility = Visibility.Hidden;
                        }
                        device.Visibility = Visibility.Visible;
                    }
                }
            }
        }
    }
}
