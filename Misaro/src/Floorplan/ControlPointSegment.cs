using System;
using System.Linq;
using System.Windows;

namespace Misaro.Floorplan {
    /// <summary>
    /// Segment connects two control points
    /// </summary>
    public class ControlPointSegment {
        /// <summary>
        /// Public fields that can be replaced directly; Destroy sets both to null.
        /// </summary>
        public ControlPoint CP1;
        public ControlPoint CP2;
        /// <summary>
        /// Is empty. CP1 and CP2 are null.
        /// </summary>
        public bool IsEmpy {
            get {
                return (CP1 == null && CP2 == null);
            }
        }
        /// <summary>
        /// Returns an empty ControlPointSegment. All CPs are null.
        /// </summary>
        public static ControlPointSegment Empty {
            get {
                // Returns a new instance on every call, so test emptiness with IsEmpy rather than
                // comparing references.
                return new ControlPointSegment();
            }
        }


        // event Removed
        public event EventHandler<EventArgs> Removed = delegate { };

        /// <summary>
        /// constructor, create an empty segment
        /// all CPs are null. 
        /// </summary>
        private ControlPointSegment() {
            CP1 = null;
            CP2 = null;
        }

        /// <summary>
        /// constructor, create a segment from two control points
        /// </summary>
        /// <param name="cp1"></param>
        /// <param name="cp2"></param>
        public ControlPointSegment(ControlPoint cp1, ControlPoint cp2) {
            CP1 = cp1;
            CP2 = cp2;

            // Both arguments must be non-null. Removing either endpoint destroys the segment. The
            // handlers stay attached, so a later removal of the other endpoint calls Destroy
            // again.
            cp1.Removed += ControlPoint_Removed;
            cp2.Removed += ControlPoint_Removed;
        }

        protected bool _isSelected;
        public virtual bool IsSelected {
            get { return (this._isSelected); }
            set {
                this._isSelected = value;
            }
        }

        private void ControlPoint_Removed(object sender, EventArgs e) {
            Destroy();
        }

        /// <summary>
        /// Destroy itself
        /// </summary>
        public virtual void Destroy() {
            // After this, IsEmpy is true and any code that dereferences CP1 or CP2 fails.
            CP1 = null;
            CP2 = null;
            this.Removed.Invoke(this, new EventArgs());
        }
    }
}
