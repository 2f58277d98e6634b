/*
 * Indoor unit wiring view model that copies accessory products from the wrapped unit into three CN
 * option properties and recomputes them whenever the unit's accessory collection changes. After
 * each recompute it raises a static event shared by every instance. Two side flags record grouping
 * to the left or right and together drive IsInGroup. Cleanup must be called to detach from the
 * unit's collection, since the constructor subscribes to it. A separate abstract sub-element base
 * adds a fixed Height to wiring elements.
 */
using Misaro.Data;
using Misaro.Plot;
using System;
using System.Collections.Specialized;
using System.Linq;

namespace Misaro.Wiring.ViewModel
{
    public abstract class WiringSubElement : WiringElement
    {
        public abstract double Height { get; }

        protected WiringSubElement(PlotElement unit)
            : base(unit)
        { }
    }

    public class WiringElementLocalRemoteControl : WiringSubElement
    {
        /// <summary>
        /// Protected, so only derived types can create this control element.
        /// </summary>
        protected WiringElementLocalRemoteControl(PlotElement unit) 
            : base(unit)
        { }

        /// <summary>
        /// Fixed height of 60 regardless of the wrapped unit.
        /// </summary>
        public override double Height { get { return 60d; } }
    }

    public class WiringElementIndoorUnit : WiringElement
    {

        /// <summary>
        /// Static, so one subscription hears changes from all indoor units; the sender is the
        /// instance whose accessories changed.
        /// </summary>
        public static event System.EventHandler<System.EventArgs> AnyUnitAccessoriesCollectionChanged;

        // --- Accessories expliziter Zugriff ---


        private Tuple<ElementSharedData, string, string, string, string> _cn32Option;
        /// <summary>
        /// Holds the product tuple whose Item2 equals "CN32", or null when no accessory carries
        /// that product.
        /// </summary>
        public Tuple<ElementSharedData, string, string, string, string> Cn32Option
        {
            get { return _cn32Option; }
            set { _cn32Option = value; OnPropertyChanged("Cn32Option"); }
        }


        private Tuple<ElementSharedData, string, string, string, string> _cn51Option;
        public Tuple<ElementSharedData, string, string, string, string> Cn51Option
        {
            get { return _cn51Option; }
            set { _cn51Option = value; OnPropertyChanged("Cn51Option"); }
        }

        private Tuple<ElementSharedData, string, string, string, string> _cn52Option;
        public Tuple<ElementSharedData, string, string, string, string> Cn52Option
        {
            get { return _cn52Option; }
            set { _cn52Option = value; OnPropertyChanged("Cn52Option"); }
        }

        public WiringElementIndoorUnit(PlotElementIndoorUnit unit)
            : base(unit)
        {
            
            // Options are filled before subscribing; the next line dereferences unit directly, so
            // unit and its UnitAccessories must be non-null.
            InitAccessories();

            unit.UnitAccessories.CollectionChanged += OnAccessoriesChanged;
        }

        public PlotElementIndoorUnit IndoorUnit
        {
            get { return Unit as PlotElementIndoorUnit; }
        }

        public bool IsInGroup
        {
            // True when grouping is shown from either side.
            get {return ShowInGroupFromLeft || ShowInGroupFromRight;}
        }

        private bool _showInGroupFromLeft;
        public bool ShowInGroupFromLeft
        {
            get { return _showInGroupFromLeft;}
            // Also notifies IsInGroup because that value is derived from both side flags.
            set { _showInGroupFromLeft = value; OnPropertyChanged("ShowInGroupFromLeft"); OnPropertyChanged("IsInGroup"); }
        }

        private bool _showInGroupFromRight;
        public bool ShowInGroupFromRight
        {
            get { return _showInGroupFromRight; }
            set { _showInGroupFromRight = value; OnPropertyChanged("ShowInGroupFromRight"); OnPropertyChanged("IsInGroup"); }
        }


        private void InitAccessories()
        {
            var accesories = IndoorUnit?.UnitAccessories;
            if (accesories == null)
            {
                return;
            }


            // Takes the first accessory with a "CN32" product, then the first such product in it;
            // if accessories list none, the option is reset to null.
            var cn32 = accesories.FirstOrDefault(a => a.Products.Any(p => p.Item2 == "CN32"));
            Cn32Option = cn32 != null ? cn32.Products.FirstOrDefault(p => p.Item2 == "CN32") : null;

            var cn51 = accesories.FirstOrDefault(a => a.Products.Any(p => p.Item2 == "CN51"));
            Cn51Option = cn51 != null ? cn51.Products.FirstOrDefault(p => p.Item2 == "CN51") : null;

            var cn52 = accesories.FirstOrDefault(a => a.Products.Any(p => p.Item2 == "CN52"));
            Cn52Option = cn52 != null ? cn52.Products.FirstOrDefault(p => p.Item2 == "CN52") : null;
        }

        public override void Cleanup()
        {
            // Undoes the constructor's subscription so the unit's collection stops referencing
            // this view model.
            if (IndoorUnit != null)
                IndoorUnit.UnitAccessories.CollectionChanged -= OnAccessoriesChanged;

            base.Cleanup();
        }

        private void OnAccessoriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InitAccessories();
            // Raised after the options are refreshed, so listeners read updated values.
            WiringElementIndoorUnit.AnyUnitAccessoriesCollectionChanged?.Invoke(this, EventArgs.Empty);
        }


        private void RC_DataChanged(object sender, EventArgs e)
        {

        }
    }
}
