using System.Windows;

namespace ChatAppUpdater
{
    /// <summary>
    /// Checks the update feed when the application starts; AppUpdater then starts ChatApp.exe.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppUpdater.CheckUpdate(this);
        }
    }
}
