/*
 * Hosts the application's pages and keeps polling for the tester device. The constructor registers
 * this instance as Switcher's target, shows a MainWindow, starts a background loop that asks
 * Command whether the device is available, and sets the localization culture. Each poll result is
 * marshalled to the UI thread, where MainWindow.doHandleUI refreshes the screen. Unloading aborts
 * the loop and shuts the application down, and closing can be vetoed through the static
 * pageControlCloseDisable flag.
 */
using BatteryTester_BT1100.DeviceCommand;
using System;
using System.Globalization;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WPFLocalizeExtension.Engine;

namespace BatteryTester_BT1100.Views
{
    public static class Switcher
    {
        /// <summary>
        /// Assigned in the PageControl constructor, and Switch depends on it being set first.
        /// </summary>
        public static PageControl pageSwitcher;

        public static void Switch(UserControl newPage)
        {
            pageSwitcher.Navigate(newPage);
        }
    }

    /// <summary>
    /// PageControl.xaml 的互動邏輯
    /// </summary>
    public partial class PageControl
    {
        /// <summary>
        /// Static, so any code can stop the user from closing this window. OnClosing reads it.
        /// </summary>
        public static bool pageControlCloseDisable = false;

        public void Navigate(UserControl nextPage)
        {
            // Navigation just replaces the content of UserControl_Main, and no history is kept.
            this.UserControl_Main.Content = nextPage;
        }

        private Thread objDetectionDeviceThread = null;
        public MainWindow uiMainWindow = new MainWindow();
        public delegate void didDetectDeviceFinished(bool isAvaliable);

        public PageControl()
        {
            InitializeComponent();

            // Must come before Switch, which routes through pageSwitcher.
            Switcher.pageSwitcher = this;
            Switcher.Switch(this.uiMainWindow);

            objDetectionDeviceThread = new Thread(doDetection);
            objDetectionDeviceThread.Start();

            LocalizeDictionary.Instance.Culture = CultureInfo.CurrentCulture;
        }

        private void doDetection()
        {
            try
            {
                Command objCommand = new Command();
                int nDetectionDeviceSleepTimeMS = 500;
                // Polls every 1000 ms while the device is present and every 500 ms while it is
                // absent.
                while (true)
                {
                    if (objCommand.isDeviceAvailable())
                    {
                        nDetectionDeviceSleepTimeMS = 1000;
                        // Invoke blocks this thread until didFinishedDetection has run on the UI
                        // thread.
                        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                          new didDetectDeviceFinished(didFinishedDetection), true);
                    }
                    else
                    {
                        nDetectionDeviceSleepTimeMS = 500;
                        // An absent device is reported only while Command.detected is false.
                        if (objCommand.detected == false)
                        {
                            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                              new didDetectDeviceFinished(didFinishedDetection), false);
                        }
                    }
                    Thread.Sleep(nDetectionDeviceSleepTimeMS);
                }
            }
            catch (ThreadAbortException ex)
            {
                // The Abort in doUnloaded lands here and ends the loop.
                Logger.e(ex.Message);
            }
        }

        private void didFinishedDetection(bool bIsAvaliable)
        {
            try
            {
                // The bIsAvaliable flag is not read, so doHandleUI runs the same way for both
                // results. Its exceptions are swallowed so the polling Invoke does not fail.
                this.uiMainWindow.doHandleUI();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception )
            {

            }
        }

        private void doUnloaded(object sender, System.EventArgs e)
        {
            if (objDetectionDeviceThread != null && objDetectionDeviceThread.IsAlive)
            {
                // Stops the polling loop before shutdown so it does not keep invoking onto a
                // closing dispatcher.
                objDetectionDeviceThread.Abort();
            }

            System.Windows.Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Setting Cancel keeps the window open while the static flag is set.
            if (pageControlCloseDisable)
                e.Cancel = true;   
        }
    }
}
