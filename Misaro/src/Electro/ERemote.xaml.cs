/*
 * Shows one remote control's group and name and exposes RequiresReceiver as a bindable property.
 * The control is its own DataContext, so XAML bindings to RequiresReceiver refresh through
 * PropertyChanged.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Misaro.Data;

namespace Misaro.Electro
{
    public partial class ERemote : UserControl, INotifyPropertyChanged
    {
        private bool _requiresReceiver;

        public ERemote()
        {
            // Set before the XAML loads so its bindings resolve against this control.
            DataContext = this;

            InitializeComponent();
        }

        public ERemote(RemoteControlDevice rc)
            : this()
        {
            // Without data the text fields are left unset and RequiresReceiver stays false.
            if (rc.HasData())
            {
                Group.Text = rc.Group.ToString();
                RCName.Text = rc.RCData.RCName;
                RequiresReceiver = rc.RequiresReceiver;
            }
        }

        public bool RequiresReceiver
        {
            get { return _requiresReceiver; }
            set { _requiresReceiver = value; OnPropertyChanged("RequiresReceiver"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
