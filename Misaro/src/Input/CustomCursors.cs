using System.Windows;
using System.Windows.Input;
using Misaro.Utils;

namespace Misaro.Input {
    /// <summary>
    /// Custom cursors for floor plan editor
    /// </summary>
    class CustomCursors {

        /// <summary>
        /// Cursor indicates connectable control point
        /// </summary>
        static System.Windows.Input.Cursor _connect;
        /// <summary>
        /// Cursor indicates connectable control point
        /// </summary>
        public static System.Windows.Input.Cursor Connect {
            get {
                // Built on first access and cached afterwards. This needs Application.Current and
                // the "CursorPlus" resource to be available by then. The hotspot sits at 10,10
                // inside the cursor image.
                if (_connect == null) {
                    _connect = CursorHelper.CreateCursor(Application.Current.Resources["CursorPlus"] as UIElement, 10, 10);
                }
                return CustomCursors._connect;
            }
        }

        /// <summary>
        /// Cursor indicates not connectable control point
        /// </summary>
        static System.Windows.Input.Cursor _noConnect;
        /// <summary>
        /// Cursor indicates not connectable control point
        /// </summary>
        public static System.Windows.Input.Cursor NoConnect {
            get {
                // Lazily created and cached like Connect, using the "CursorNoConnect" resource
                // with the hotspot at 10,10.
                if (_noConnect == null) {
                    _noConnect = CursorHelper.CreateCursor(Application.Current.Resources["CursorNoConnect"] as UIElement, 10, 10);
                }
                return CustomCursors._noConnect;
            }
        }

        /// <summary>
        /// Cursor indicates disconnectable control point
        /// </summary>
        static System.Windows.Input.Cursor _disconnect;
        /// <summary>
        /// Cursor indicates disconnectable control point
        /// </summary>
        public static System.Windows.Input.Cursor Disconnect {
            get {
                // Lazily created and cached like Connect, using the "CursorDisconnect" resource
                // with the hotspot at 10,10.
                if (_disconnect == null) {
                    _disconnect = CursorHelper.CreateCursor(Application.Current.Resources["CursorDisconnect"] as UIElement, 10, 10);
                }
                return CustomCursors._disconnect;
            }
        }

        /// <summary>
        /// Cursor indicates drawing mode
        /// </summary>
        static System.Windows.Input.Cursor _createElement;
        /// <summary>
        /// Cursor indicates drawing mode
        /// </summary>
        public static System.Windows.Input.Cursor CreateElement {
            get {
                if (_createElement == null) {
                    // The hotspot is the top-left corner (0,0), unlike the connect cursors, which
                    // use 10,10.
                    _createElement = CursorHelper.CreateCursor(Application.Current.Resources["CursorCreateElement"] as UIElement, 0, 0);
                }
                return CustomCursors._createElement;
            }
        }

        /// <summary>
        /// Cursor to rotate something
        /// </summary>
        static System.Windows.Input.Cursor _rotate;
        /// <summary>
        /// Cursor to rotate something
        /// </summary>
        public static System.Windows.Input.Cursor Rotate {
            get {
                if (_rotate == null) {
                    // Lazily created and cached, using the "CursorRotate" resource with the
                    // hotspot at 0,0.
                    _rotate = CursorHelper.CreateCursor(Application.Current.Resources["CursorRotate"] as UIElement, 0, 0);
                }
                return CustomCursors._rotate;
            }
        }

    }
}
