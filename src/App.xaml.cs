using System.Windows;
using EvlaTra.Launcher.Services;

namespace EvlaTra.Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// servers.json is brought up to date before the main window reads it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ServersBootstrap.EnsureDefaults();
            new MainWindow().Show();
        }
    }
}
