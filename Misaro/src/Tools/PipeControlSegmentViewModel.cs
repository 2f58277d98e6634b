/*
 * Joins two control point view models into one pipe segment, classifies it as horizontal or
 * vertical from their positions, and exposes an edit mode that raises PropertyChanged when set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Misaro.Annotations;

namespace Misaro.Tools
{
    public class PipeControlSegmentViewModel : INotifyPropertyChanged
    {
        private ConnectorEditMode _editMode;

        public PipeControlSegmentViewModel(PipeControlPointViewModel start, PipeControlPointViewModel end)
        {
            Start = start;
            End = end;
            var v = end.Position - start.Position;
            // Horizontal when the X span is larger than the Y span: (0, 0) to (10, 3) is
            // horizontal, while equal spans or a zero-length segment count as vertical. It is
            // computed only here, so later changes to Start or End leave it as it was.
            IsHorizontal = System.Math.Abs(v.X) > System.Math.Abs(v.Y);
        }

        public PipeControlPointViewModel Start { get; set; }

        public PipeControlPointViewModel End { get; set; }

        public bool IsHorizontal { get; private set; }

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
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
