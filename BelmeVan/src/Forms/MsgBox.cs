/*
 * Thin wrappers around the Windows Forms message box. Each public method fixes the button set,
 * icon and default button for one kind of message and passes them to a single private Show. That
 * Show turns on visual styles the first time it runs. It then maps the returned DialogResult to
 * the program's own MsgBoxResult, so callers never handle the Windows Forms enum. The
 * single-argument overloads of ShowInfo, ShowWarning and ShowError supply a fixed English caption.
 */
using System.Linq;
using System.Windows.Forms;

namespace BelmeVan.Forms {
    public class MsgBox {
        /// <summary>
        /// Shared by every call in the process; once true, Application.EnableVisualStyles is not
        /// called again.
        /// </summary>
        private static bool _stylesEnabled = false;

        /// <summary>
        /// Shows the MessageBox from the Windows.Forms namespace.
        /// Use this method makes it easy to use the Windows Forms MessageBox.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="caption"></param>
        /// <param name="buttons"></param>
        /// <param name="icon"></param>
        /// <param name="defaultButton"></param>
        /// <returns></returns>
        private static MsgBoxResult Show(string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton) {
            // Runs before MessageBox.Show so the dialog is drawn with visual styles; the guard
            // inside makes every later call a no-op.
            EnableVisualStyles();

            return TranslateResult(
                MessageBox.Show(text, caption, buttons, icon, defaultButton));
        }

        public static MsgBoxResult ShowInfo(string text) => ShowInfo(text, "Info");
        public static MsgBoxResult ShowInfo(string text, string caption) {
            return Show(text,
                caption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1);
        }

        public static MsgBoxResult ShowQuestion(string text, string caption) => ShowQuestion(text, caption, false);
        /// <summary>
        /// When defaultYes is true, Button1 (Yes) gets the focus; otherwise Button2 (No) does, so
        /// pressing Enter answers No.
        /// </summary>
        public static MsgBoxResult ShowQuestion(string text, string caption, bool defaultYes) {
            return Show(text,
                caption,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                defaultYes ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2);
        }

        /// <summary>
        /// In a Yes/No/Cancel box Button3 is Cancel, so pressing Enter cancels instead of
        /// confirming.
        /// </summary>
        public static MsgBoxResult ShowConfirmation(string text, string caption) {
            return Show(text,
                caption,
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button3);
        }

        public static MsgBoxResult ShowWarning(string text) => ShowWarning(text, "Warning");
        public static MsgBoxResult ShowWarning(string text, string caption) {
            return Show(text,
                caption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);
        }

        public static MsgBoxResult ShowError(string text) => ShowError(text, "Error");
        public static MsgBoxResult ShowError(string text, string caption) {
            return Show(text,
                caption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Translates the result of a DialogResult (Winforms) into a MsgBoxResult
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static MsgBoxResult TranslateResult(DialogResult result) {
            // Each DialogResult that shares a name with a MsgBoxResult maps one to one.
            // DialogResult.None, and any value not listed here, falls to the default branch and
            // becomes MsgBoxResult.None.
            switch (result) {
                case DialogResult.Abort:
                    return MsgBoxResult.Abort;
                case DialogResult.Cancel:
                    return MsgBoxResult.Cancel;
                case DialogResult.Ignore:
                    return MsgBoxResult.Ignore;
                case DialogResult.No:
                    return MsgBoxResult.No;
                case DialogResult.OK:
                    return MsgBoxResult.OK;
                case DialogResult.Retry:
                    return MsgBoxResult.Retry;
                case DialogResult.Yes:
                    return MsgBoxResult.Yes;
                default:
                    return MsgBoxResult.None;
            }
        }

        /// <summary>
        /// Enable VisualStyles only once
        /// Otherwise you'll get a Win32Exception: Cannot change this property at this time
        /// </summary>
        private static void EnableVisualStyles() {
            // The flag is set only after the call returns, so if the call throws, the flag stays
            // false and the next Show tries again.
            if (!_stylesEnabled) {
                Application.EnableVisualStyles();
                _stylesEnabled = true;
            }
        }
    }
}
