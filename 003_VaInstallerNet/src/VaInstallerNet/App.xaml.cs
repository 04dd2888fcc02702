using System.Windows;

namespace VaInstallerNet
{
    public partial class App : Application
    {
        /// <summary>Started as a program the app opens the main window; the native installer's HandShake turns this off and opens windows on request.</summary>
        public bool AutoOpenWindow { get; set; } = true;

        void App_Startup(object sender, StartupEventArgs e)
        {
            if (!AutoOpenWindow)
                return;

            new MainWindow().ShowDialog();
            Shutdown();
        }
    }
}
