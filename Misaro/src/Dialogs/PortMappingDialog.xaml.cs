/*
 * Lets the user move connections from overhang ports, those beyond a multi-T-piece's new port
 * count, onto free ports within range. The dialog edits the caller's own list of mapping items:
 * clicks mark a connected overhang item pending, pair it with a free in-range item, or undo a
 * pairing. A new item is marked pending only when none is. OK only sets the dialog result, and the
 * caller then reads the edited items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Dialogs
{
    public partial class PortMappingDialog : Window
    {
        public List<PortMappingItem> Mappings { get; set; }
        public ICommand ItemClicked { get; set; }
        public ICommand OkClicked { get; set; }

        public PortMappingDialog(List<PortMappingItem> mappings)
        {
            InitializeComponent();
            this.DataContext = this;

            Mappings = mappings;
            ItemClicked = new RelayCommand(OnItemClicked);
            OkClicked = new RelayCommand(p => OnOkClicked());
        }

        #region Events
        private void OnItemClicked(object o)
        {
            if (!(o is PortMappingItem item)) return;

            // With nothing pending, a click either starts a mapping or undoes one; with an item
            // pending, the click picks its target.
            var pending = Mappings.FirstOrDefault(m => m.IsPending);

            if (pending == null)
            {
                if (item.IsOverhang &&
                    item.ConnectedState == PortMappingItemConnectionState.Connected &&
                    !item.IsPairedPort)
                {
                    // An item with a twin needs two free in-range ports, one for itself and one
                    // for the twin, so with only one free port the click is ignored.
                    if (item.Twin != null)
                    {
                        var numAvailable = Mappings.Count(m => !m.IsOverhang && m.ConnectedState == PortMappingItemConnectionState.NotConnected);
                        if (numAvailable <= 1)
                            return;
                    }

                    item.IsPending = true;
                    return;
                }

                else
                {
                    // Undoing returns each involved item to its starting state, with overhang
                    // items back to Connected and in-range items back to NotConnected, and clears
                    // their targets. The twin is taken from the clicked item or from its target,
                    // and the twin's own target is released too.
                    if (item.ConnectedState == PortMappingItemConnectionState.ConnectRequested)
                    {
                        var target = item.MappingTarget;
                        item.ConnectedState = item.IsOverhang ? PortMappingItemConnectionState.Connected : PortMappingItemConnectionState.NotConnected;
                        item.MappingTarget = null;

                        if (target != null)
                        {
                            target.ConnectedState = target.IsOverhang ? PortMappingItemConnectionState.Connected : PortMappingItemConnectionState.NotConnected;
                            target.MappingTarget = null;
                        }

                        var paired = item.Twin ?? target?.Twin;
                        if (paired != null)
                        {
                            paired.ConnectedState = paired.IsOverhang ? PortMappingItemConnectionState.Connected : PortMappingItemConnectionState.NotConnected;
                            var target2 = paired.MappingTarget;
                            paired.MappingTarget = null;
                            if (target2 != null)
                            {
                                target2.ConnectedState = target2.IsOverhang ? PortMappingItemConnectionState.Connected : PortMappingItemConnectionState.NotConnected;
                                target2.MappingTarget = null;
                            }
                        }
                    }
                }
            }
            else
            {
                // Only a free in-range item can accept the pending connection; clicks on other
                // items leave the pending item waiting.
                if (!item.IsOverhang && item.ConnectedState == PortMappingItemConnectionState.NotConnected)
                {
                    pending.IsPending = false;
                    pending.ConnectedState = PortMappingItemConnectionState.ConnectRequested;
                    pending.MappingTarget = item;

                    item.MappingTarget = pending;
                    item.ConnectedState = PortMappingItemConnectionState.ConnectRequested;

                    // When the pending item has a twin, a target for the twin is chosen near the
                    // port just picked.
                    var pairedOverhang = pending.Twin;
                    if (pairedOverhang != null)
                    {
                        PortMappingItem potentialPairedTarget = null;
                        int indexInList = Mappings.IndexOf(item);
                        if (indexInList != -1)
                        {
                            // The search first looks for the next free port after the picked item
                            // and stops at the first overhang item, so picking port 2 with port 3
                            // free maps the twin to port 3.
                            for (int i = indexInList + 1; i < Mappings.Count; i++)
                            {
                                var nextPort = Mappings[i];
                                if (nextPort.IsOverhang) break;
                                if (nextPort.ConnectedState == PortMappingItemConnectionState.NotConnected)
                                {
                                    potentialPairedTarget = nextPort;
                                    break;
                                }
                            }

                            if (potentialPairedTarget == null)
                            {
                                // Failing that, it takes the nearest free port before the picked
                                // one; in the order the caller builds, overhang items come last,
                                // so this search only reaches in-range ports.
                                for (int i = indexInList - 1; i >= 0; i--)
                                {
                                    var prevPort = Mappings[i];
                                    if (prevPort.ConnectedState == PortMappingItemConnectionState.NotConnected)
                                    {
                                        potentialPairedTarget = prevPort;
                                        break;
                                    }
                                }
                            }

                            // If no free port is found, the twin stays unmapped while the pending
                            // item keeps its target.
                            if (potentialPairedTarget != null)
                            {
                                pairedOverhang.ConnectedState = PortMappingItemConnectionState.ConnectRequested;
                                pairedOverhang.MappingTarget = potentialPairedTarget;
                                potentialPairedTarget.MappingTarget = pairedOverhang;
                                potentialPairedTarget.ConnectedState = PortMappingItemConnectionState.ConnectRequested;
                            }
                        }
                    }
                }
            }
        }

        private void OnOkClicked()
        {
            // A true DialogResult is what the caller checks before applying the mappings.
            this.DialogResult = true;
            this.Close();
        }
        #endregion
    }
}
