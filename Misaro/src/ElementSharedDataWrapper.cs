/*
 * Wraps one ElementSharedData item for display, exposing its name, image, device type and menu
 * index, and keeps an IsVisible flag in step with the plan. The constructor hooks a set of global
 * plan, floor, cycle, control and overlay events to one handler. That handler does nothing while a
 * plan is loading, and otherwise asks PlanValidator whether the element can be placed on the
 * current floor and cycle. Changes to IsVisible are reported through PropertyChanged and through
 * IsVisibleChanged, which a containing group listens to.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;

namespace Misaro
{
    public class ElementSharedDataWrapper : INotifyPropertyChanged
    {
        private string _name;
        private bool _isVisible;

        /// <summary>
        /// Raised after PropertyChanged, and only when IsVisible takes a new value;
        /// TriggerIsVisiblePropertyChanged does not raise it.
        /// </summary>
        public event EventHandler<EventArgs> IsVisibleChanged;

        public ElementSharedData Element { get; }

       

        public ElementSharedDataWrapper(ElementSharedData element)
        {
            Element = element;
            // Starts visible; the first hooked event that fires outside loading recomputes the
            // real value.
            IsVisible = true;
            Floor.PlotElementAdded += State_Changed;
            Floor.PlotElementRemoved += State_Changed;
            CoolingCycle.CurrentCycleChanged += State_Changed;
            CoolingCycle.CurrentCycleSeriesChanged += State_Changed;
            CoolingCycle.CurrentCycleRefrigerantChanged += State_Changed;
            ControlSystem.GlobalControlItemsChanged += State_Changed;
            ControlSystem.ControlItemsChanged += State_Changed;
            PlanManager.Instance.CurrentFloorChanged += State_Changed;
            WindowMain.CurrentOverlayChanged += State_Changed;
            PlanLoader.LoadPlanCompleted +=State_Changed;
        }


        private void CheckCanExecute()
        {
           
            IsVisible = PlanValidator.CanPlaceElementInCurrentFloorAndCycle(Element, true);
        }
        private void State_Changed(object sender, EventArgs e)
        {
            // Checks are skipped while a plan is loading.
            if (PlanLoader.IsLoading)
                return;

            CheckCanExecute();
        }

        public string Name
        {
            get
            {
                // A non-empty explicit name wins; a null or empty one falls back to the element's
                // ShortName.
                if (!string.IsNullOrEmpty(_name))
                    return _name;
                return Element?.ShortName;
            }
            set { _name = value; }
        }

        public string Image => Element?.ImageSource;

        public string DeviceType => TranslationHelper.TryTranslateProductSubCategory(Element.ProductSubCategory);
        /// <summary>
        /// With a null Element the lifted comparison is false, so Name is used; a MenuIndex of 0 or
        /// less also falls back to Name.
        /// </summary>
        public string MenuIndex => Element?.MenuIndex > 0 ? Element.MenuIndex.ToString() : Name;

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged();
                IsVisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public bool IsEnabled => true;

        public static ElementSharedDataWrapper Create(ElementSharedData data)
        {
            return new ElementSharedDataWrapper(data);
        }

        public void TriggerIsVisiblePropertyChanged()
        {
            OnPropertyChanged(nameof(IsVisible));
        }


        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
