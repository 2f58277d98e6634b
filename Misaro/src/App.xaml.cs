/*
 * Sets the culture chosen in the settings on the UI thread before the main window is built, and
 * shows any exception left unhandled on the dispatcher in an ExceptionDialog rather than letting
 * it end the application.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Misaro.FormsDialogs;
using Misaro.Properties;

namespace Misaro
{
    /// <summary>
    /// The start: opens WindowMain (App.xaml, StartupUri).
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Die in den Optionen gewählte Sprache, bevor das Hauptfenster entsteht
            CultureInfo ci = Settings.Default.UserCulture;
            // A null culture or the invariant one leaves both thread cultures at the system
            // defaults.
            if (ci != null && ci.Name != CultureInfo.InvariantCulture.Name)
            {
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            base.OnStartup(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            using (ExceptionDialog dlg = new ExceptionDialog())
            {
                dlg.ShowDialog(e.Exception);
            }
            // Marking the exception handled keeps the application running once the dialog is
            // closed.
            e.Handled = true;
        }
    }
}
