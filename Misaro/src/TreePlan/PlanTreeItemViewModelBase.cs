/*
 * Base view model for one node of the plan tree. It wraps a PlotElement and supplies the layout
 * sizes and port data that NestedPlanTreeItemsView uses to draw connector lines. Subclasses supply
 * the name, the side port flag and the bottom port count and index. It listens to the element's
 * UnitPropertiesChanged until Cleanup detaches the handler and drops the element.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Plot;

namespace Misaro.TreePlan
{
    public abstract class PlanTreeItemViewModelBase : INotifyPropertyChanged
    {
        public double HorizontalConnectorPointY
        {
            get;
            set;
        }

        protected abstract string GetName();

        public abstract bool HasSidePort { get; }

        protected PlanTreeItemViewModelBase(PlotElement plotElement)
        {
            PlotElement = plotElement;
            Width = 125.0;
            Height = 65.0;
            ContentHeight = 35.0;
            // 17.5 is half of ContentHeight 35, so connector lines meet the content at its
            // vertical middle; ContentWidth stays 0 until it is set.
            HorizontalConnectorPointY = 17.5;
            AddEventListeners();
        }

        private void AddEventListeners()
        {
            PlotElement.UnitPropertiesChanged += PlotElement_UnitPropertiesChanged;
        }

        private void RemoveEventListeners()
        {
            PlotElement.UnitPropertiesChanged -= PlotElement_UnitPropertiesChanged;
        }

        public PlotElement PlotElement { get; protected set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double ContentWidth { get; set; }
        public double ContentHeight { get; set; }
        public string Name => GetName();

        public virtual bool ShowText => true;

        public virtual bool HasCustomSelectionStyle => false;

        public int NumBottomPorts => GetNumBottomPorts();

        public virtual double BottomPortOffset => 0.0;

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public virtual void Cleanup()
        {
            RemoveEventListeners();
            PlotElement = null;
        }

        private void PlotElement_UnitPropertiesChanged(object sender, System.EventArgs e)
        {
            if (@sender == PlotElement)
            {
                // A null property name tells WPF bindings that every property may have changed, so
                // Name and the other derived values are read again.
                OnPropertyChanged(null);
            }
        }

        /// <summary>
        /// Base nodes put every child on port 0 and use a port offset of 0, so bottom lines start
        /// at the content's left edge.
        /// </summary>
        public virtual int GetPortIndex(PlanTreeItemViewModelBase child)
        {
            return 0;
        }

        protected virtual int GetNumBottomPorts()
        {
            return 0;
        }
    }
}
