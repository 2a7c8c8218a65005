using System.Windows;

namespace GarraNor
{
    /// <summary>
    /// Builds the main window with the command line; its constructor runs the sign-in dialogs, and
    /// a window they closed is not shown.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow window = new MainWindow(e.Args);
            if (window.IsClosed)
            {
                Shutdown();
                return;
            }
            window.Show();
        }
    }
}
