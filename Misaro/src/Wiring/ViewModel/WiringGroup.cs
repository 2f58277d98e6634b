/*
 * Keeps an ordered set of indoor-unit wiring elements and sets each one's ShowInGroupFromLeft and
 * ShowInGroupFromRight flags from its position whenever an element is added. It also forwards
 * render-bound changes of its own members as a change of Elements. Cleanup detaches from the
 * static event and resets the flags of every member.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Misaro.Wiring.ViewModel
{
    /// <summary>
    /// Indoor units drawn as one group. It listens to the static RenderBoundsChanged event from the
    /// moment it is constructed until Cleanup is called.
    /// </summary>
    public class WiringGroup : INotifyPropertyChanged
    {
        public WiringGroup()
        {
            // The static event's handler list holds a reference to this group, so the group stays
            // alive and keeps reacting until Cleanup removes the handler.
            WiringElement.RenderBoundsChanged += WiringElement_RenderBoundsChanged;
            Elements = new ObservableCollection<WiringElementIndoorUnit>();
        }

        public string Name { get; set; }

        public ObservableCollection<WiringElementIndoorUnit> Elements { get; }

        public void AddElement(WiringElementIndoorUnit we)
        {
            Elements.Add(we);
            UpdateIndoorUnits();
        }

        /// <summary>
        /// With fewer than two elements no flags are set. Otherwise the first element links only to
        /// the right, the last only to the left, and every middle one both ways; three elements
        /// give (left false, right true), (true, true), (true, false).
        /// </summary>
        private void UpdateIndoorUnits()
        {
            int count = Elements.Count;
            if (count < 2)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                WiringElementIndoorUnit wiringElementIndoorUnit = this.Elements[i];
                if (i == 0)
                {
                    wiringElementIndoorUnit.ShowInGroupFromLeft = false;
                    wiringElementIndoorUnit.ShowInGroupFromRight = true;
                }
                else if (i == count - 1)
                {
                    wiringElementIndoorUnit.ShowInGroupFromLeft = true;
                    wiringElementIndoorUnit.ShowInGroupFromRight = false;
                }
                else
                {
                    wiringElementIndoorUnit.ShowInGroupFromLeft = true;
                    wiringElementIndoorUnit.ShowInGroupFromRight = true;
                }
            }
        }

        public void Cleanup()
        {
            WiringElement.RenderBoundsChanged -= WiringElement_RenderBoundsChanged;
            // Each removed element has both flags reset to false, so no unit keeps a group link.
            while (Elements.Any())
            {
                WiringElementIndoorUnit wiringElementIndoorUnit = Elements.First();
                wiringElementIndoorUnit.ShowInGroupFromLeft = false;
                wiringElementIndoorUnit.ShowInGroupFromRight = false;
                Elements.Remove(wiringElementIndoorUnit);
            }
        }

        private void WiringElement_RenderBoundsChanged(object sender, EventArgs e)
        {
            // Only bounds changes of this group's own members report Elements as changed, so bound
            // views redraw the group.
            if (Elements?.Contains(sender) == true)
            {
                OnPropertyChanged(nameof(Elements));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
