/*
 * Once the application raises Startup, a process-wide handler is registered that passes the text
 * of any unhandled exception to Logger.e, so crashes are written to the application log.
 */
using System;
using System.Windows;

namespace BatteryTester_BT1100
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // The AppDomain handler is added only when Startup fires, so an exception thrown
            // before that point is not logged.
            Startup += new StartupEventHandler(this.App_Startup);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.e((e.ExceptionObject as Exception).ToString());
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {

        }
        private void Application_Deactivated(object sender, EventArgs e)
        {

        }
    }
}
