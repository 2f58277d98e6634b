/*
 * Builds the list of items attached to the ethernet hub. It holds one WiringControlSystem per
 * control system that has remote controls, followed by one WiringEthernetOption per global control
 * item and per global-scope remote control with an IP address. Each item is given the hub size and
 * its position and is then initialised. IsEmpty, HasEthernetHub and the IsLast flag are derived
 * from the finished list. The list is built once in the constructor; later changes of the current
 * control system only move the selection to the matching item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using BelmeVan.Collections;

namespace Misaro.Wiring.ViewModel
{
    public class WiringSystemControlsViewModel : INotifyPropertyChanged
    {
        private SelectableCollection<WiringEthernetItem> _controlSystems;
        private bool _isEmpty = false;
        private bool _hasEthernetHub = false;

        public WiringSystemControlsViewModel()
        {
            // Subscribing to a static event keeps this view model alive until Cleanup removes the
            // handler.
            ControlSystem.CurrentControlSystemChanged += ControlSystem_CurrentControlSystemChanged;
            InitializeAll();
        }

        public SelectableCollection<WiringEthernetItem> ControlSystems
        {
            get => _controlSystems;
            set
            {
                _controlSystems = value;
                OnPropertyChanged();
            }
        }

        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                _isEmpty = value;
                OnPropertyChanged();
            }
        }

        public bool HasEthernetHub
        {
            get => _hasEthernetHub;
            set
            {
                _hasEthernetHub = value;
                OnPropertyChanged();
            }
        }

        private void InitializeAll()
        {
            if (ControlSystems != null)
            {
                foreach (WiringEthernetItem item in ControlSystems)
                {
                    item.Cleanup();
                }

                ControlSystems.Clear();
            }

            SelectableCollection<WiringEthernetItem> controlSystems = new SelectableCollection<WiringEthernetItem>();

            SelectableCollection<WiringEthernetItem> ethernetOptions = new SelectableCollection<WiringEthernetItem>();

            foreach (SystemRemoteControl ethernetOption in ControlSystem.GlobalControlItems)
            {
                ethernetOptions.Add(new WiringEthernetOption(ethernetOption));
            }


            // Check if Remote Controls with EthernetHub Option are in ControlSystems
            foreach (SystemRemoteControl ethernetOption in ControlSystem.ControlSystems
                .SelectMany(c => c.RemoteControls)
                .Where(
                    r => r.RCData.SystemControlOptions.HasFlag(SystemControlOptions.ScopeGlobal)
                         && r.IpAddress != null
                )
            )
            {
                ethernetOptions.Add(new WiringEthernetOption(ethernetOption));
            }

            // Control systems without remote controls get no item, so they cannot be selected
            // later.
            foreach (ControlSystem controlSystem in ControlSystem.ControlSystems
                .Where(c => c.RemoteControls.Any()))
            {
                controlSystems.Add(new WiringControlSystem(controlSystem));
            }

            // Options are appended after all control systems, so they take the lower hub
            // positions.
            controlSystems.AddRange(ethernetOptions);

            // PositionOnHub counts down from the hub size: with four items the positions are 4, 3,
            // 2 and 1. Both values are set before InitializeAll, because WiringControlSystem
            // copies them into its remote control elements there.
            int count = controlSystems.Count;
            for (int i = 0; i < count; i++)
            {
                WiringEthernetItem controlSystem = controlSystems[i];
                controlSystem.NumItemsOnHub = count;
                controlSystem.PositionOnHub = count - i;
                controlSystem.InitializeAll();
            }

            IsEmpty = !controlSystems.Any();
            // Reads HasEthernetConnection, which each WiringControlSystem sets only during its
            // InitializeAll, so this must follow the loop above.
            HasEthernetHub = controlSystems.OfType<WiringEthernetOption>().Any() ||
                             controlSystems.OfType<WiringControlSystem>().Any(w => w.HasEthernetConnection);

            // IsLast is set only when the list ends with a control system, which means there are
            // no ethernet options.
            if (controlSystems.LastOrDefault() is WiringControlSystem lastControlSystem)
            {
                lastControlSystem.IsLast = true;
            }

            ControlSystems = controlSystems;
            SelectCurrentControlSystem();
        }

        /// <summary>
        /// Selects the item whose ControlSystem is ControlSystem.Current. If there is none, for
        /// example because the current system has no remote controls, the previous selection stays.
        /// </summary>
        private void SelectCurrentControlSystem()
        {
            if (ControlSystems != null)
            {
                ControlSystem currentControlSystem = ControlSystem.Current;
                WiringControlSystem found = ControlSystems.OfType<WiringControlSystem>()
                    .FirstOrDefault(cs => cs.ControlSystem == currentControlSystem);
                if (found != null)
                {
                    ControlSystems.SelectedItem = found;
                }
            }
        }

        /// <summary>
        /// Detaches from the static event and cleans every item; ControlSystems keeps the emptied
        /// collection.
        /// </summary>
        public void Cleanup()
        {
            ControlSystem.CurrentControlSystemChanged -= ControlSystem_CurrentControlSystemChanged;

            if (ControlSystems != null)
            {
                foreach (WiringEthernetItem item in ControlSystems)
                {
                    item.Cleanup();
                }

                ControlSystems.Clear();
            }
        }

        /// <summary> Event that is raised when the CurrentControlSystem changes in WindowMain </summary>
        private void ControlSystem_CurrentControlSystemChanged(object sender, EventArgs e)
        {
            SelectCurrentControlSystem();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
