/*
 * Singleton property panel that shows one room's name and its floor and ceiling category items,
 * and copies the user's edits back to that room. GetInstance assigns the room, which refills the
 * controls, and subscribes to the room's change event so renames made elsewhere reach the text
 * box; Clear unsubscribes and empties the panel. The _isFilling and _isFilled flags keep the
 * control's own change handlers from writing back while values are being loaded.
 */
using Misaro.CoolingLoad;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Floorplan.Controls
{
    /// <summary>
    /// Interaction logic for FPRoomControl.xaml
    /// </summary>
    public partial class FPRoomControl : UserControl
    {
        /// <summary>
        /// One shared panel, created on first access to Instance.
        /// </summary>
        private static FPRoomControl _instance;
        private RoomDrawing _room;
        /// <summary>
        /// Stays false until the first FillControls, so change events raised during
        /// InitializeComponent, before any room is assigned, are not pushed to a null Room.
        /// </summary>
        private bool _isFilled;
        private bool _isFilling;

        private static FPRoomControl Instance
        {
            get { if (_instance == null) _instance = new FPRoomControl(); return _instance; }
        }

        public static RoomDrawing Room
        {
            get { return Instance._room; }
            // Any assignment, including null, refreshes the controls at once.
            private set { Instance._room = value; Instance.FillControls(); }
        }

        private FPRoomControl()
        {
            InitializeComponent();
            InitControls();
        }

        private void InitControls()
        {
            cbFloor.DisplayMemberPath = "DisplayText";
            // The lookup runs once when the panel is built; if no "FloorBehind" category exists by
            // then, the combo box gets the shared empty category's list.
            cbFloor.ItemsSource = CLProperty.GetPropertyByKey("FloorBehind").Items;
            cbCeiling.DisplayMemberPath = "DisplayText";
            cbCeiling.ItemsSource = CLProperty.GetPropertyByKey("CeilingBehind").Items;
        }

        public static FPRoomControl GetInstance(RoomDrawing room)
        {
            Room = room;
            // Clear is the matching unsubscribe.
            Room.RoomPropertyChanged += Instance.Room_RoomPropertyChanged;
            return Instance;
        }

        public static void Clear()
        {
            // RemoveRoom needs a non-null Room, since it unsubscribes from it first.
            Instance.RemoveRoom();
        }

        private void FillControls()
        {
            // The SelectionChanged and TextChanged events raised by the assignments below are
            // ignored while this is true.
            _isFilling = true;
            if (Room != null)
            {
                tbRoomName.Text = Room.RoomName;
                // With no SelectedValuePath set, SelectedValue is the CLPropertyItem itself, so
                // the room's item is selected by matching it in the list.
                cbFloor.SelectedValue = Room.FloorBehind;
                cbCeiling.SelectedValue = Room.CeilingBehind;
            }
            _isFilling = false;
            _isFilled = true;
        }

        private void RemoveRoom()
        {
            Room.RoomPropertyChanged -= Room_RoomPropertyChanged;
            Room = null;
        }

        private void cbFloor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isFilled && !_isFilling)
            {
                Room.FloorBehind = (CLPropertyItem)cbFloor.SelectedValue;
            }
        }

        private void cbCeiling_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isFilled && !_isFilling)
            {
                Room.CeilingBehind = (CLPropertyItem)cbCeiling.SelectedValue;
            }
        }

        private void tbRoomName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isFilled && !_isFilling)
            {
                Room.RoomName = tbRoomName.Text;
            }
        }

        private void Room_RoomPropertyChanged(object sender, EventArgs e)
        {
            // Only the name is mirrored; the comparison avoids reassigning the same text, which
            // would raise TextChanged and write it back to the room.
            if (_isFilled && !_isFilling && Room.RoomName != tbRoomName.Text)
            {
                tbRoomName.Text = Room.RoomName;
            }
        }
    }
}
