/*
 * Menu item view models: an empty base shared by items and separators, and a clickable item whose
 * command raises Executed. Subclasses change what a click does by overriding OnExecuted.
 */
using Misaro.Core;
using System;
using System.Windows.Input;

namespace Misaro
{
    public class MainMenuItemViewModelBase : BaseViewModel
    {
        #region Constructors

        #endregion
    }

    public class MainMenuItemViewModel : MainMenuItemViewModelBase
    {
        #region Fields

        private bool _isChecked;

        #endregion Fields

        #region Events

        public event EventHandler<EventArgs> Executed;

        #endregion Events

        #region Constructors

        public MainMenuItemViewModel()
        {
            // The command ignores its parameter and routes every execution through the virtual
            // OnExecuted.
            Command = new RelayCommand(o => OnExecuted());
        }

        #endregion Constructors

        #region Properties

        public string Header { get; set; }

        public ICommand Command { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                // Raised on every set, even when the value is unchanged.
                OnPropertyChanged("IsChecked");
            }
        }

        #endregion Properties

        #region Methods

        protected virtual void OnExecuted()
        {
            Executed?.Invoke(this, EventArgs.Empty);
        }

        #endregion Methods
    }
}
