using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Misaro.Annotations;

namespace Misaro.Tools
{
    /// <summary>
    /// A pipe route point. Position is the committed location and NewPosition is the preview while
    /// dragging. Both start out equal.
    /// </summary>
    public class PipeControlPointViewModel : INotifyPropertyChanged
    {
        private ConnectorEditMode _editMode;

        public PipeControlPointViewModel(Point position)
        {
            Position = position;
            NewPosition = position;
        }

        /// <summary>
        /// Current position in plot coordinates
        /// </summary>
        public Point Position { get; set; }

        /// <summary>
        /// Moved position in plot coordinates
        /// </summary>
        public Point NewPosition { get; set; }

        public int Index { get; set; }

        public ConnectorEditMode EditMode
        {
            get => _editMode;
            set
            {
                _editMode = value;
                OnPropertyChanged();
            }
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static utility function for raising property changed events
        /// </summary>
        /// <param name="propertyName">Name of changed property</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
