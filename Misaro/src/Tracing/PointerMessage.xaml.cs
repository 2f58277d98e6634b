/*
 * Holds the text, title, optional position and visibility of one pointer message in a single
 * lazily created shared instance whose setters each raise PropertyChanged, so bound views can
 * follow every change. Static SetMessage writes Text and then Title on that instance, raising two
 * notifications in that order. Hide leaves IsVisible as it is and only raises the static
 * HideRequested event, so what happens then is up to its subscribers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Misaro.Annotations;

namespace Misaro.Tracing
{
    public class PointerMessage : INotifyPropertyChanged
    {
        #region Felder

        /// <summary>
        /// Stays null until Instance is first read.
        /// </summary>
        private static PointerMessage _pointerMessage;

        #region Eigenschaftsänderungsfelder

        private Nullable<Point> _position;
        private String _text;
        private String _title;
        private Boolean _isVisible;

        #endregion

        #endregion

        #region Eigenschaften

        public static PointerMessage Instance
        {
            get
            {
                // The first read creates and stores the object, and every later read returns that
                // same one.
                return _pointerMessage ?? (_pointerMessage = new PointerMessage());
            }
        }
        public static event EventHandler<EventArgs> HideRequested;
        #endregion

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private PointerMessage()
        {

        }

        #region Eigenschaften deren Werte von TEST geändert werden können

        public String Text
        {
            get
            {
                return _text;
            }
            set
            {
                // Raised on every assignment, even when the new value equals the old one.
                _text = value;
                OnPropertyChanged();
            }
        }

        public String Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                OnPropertyChanged();
            }
        }

        public Nullable<Point> Position
        {
            get
            {
                return _position;
            }
            set
            {
                _position = value;
                OnPropertyChanged();
            }
        }

        public Boolean IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
                OnPropertyChanged();
            }
        }

        public static void SetMessage(String text, String title)
        {
            Instance.Text = text;
            Instance.Title = title;
        }

        public static void Hide()
        {
            // The sender is null because the event is static, and with no subscribers nothing
            // happens.
            HideRequested?.Invoke(null, EventArgs.Empty);
        }



        #endregion

        #region IPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]String propertyName = null)
        {
            // CallerMemberName fills propertyName with the calling member's name, for example Text
            // when called from the Text setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
