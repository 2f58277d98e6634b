using System.Windows;

namespace Misaro
{
    /// <summary>
    /// The start: opens WindowMain (App.xaml, StartupUri).
    /// </summary>
    public partial class App : Application
    {
    }
}
