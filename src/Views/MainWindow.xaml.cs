/*
 * The main page shows whether a tester is connected, leads to the receive and report pages, and
 * updates firmware. doHandleUI sets the status label and the update button from
 * Command.emDeviceType and objUpdateThread. It runs at construction, after each detection poll and
 * around an update. An update runs BootloaderCommand on a worker thread. That thread's progress
 * and its ending are passed back to the UI thread through the Dispatcher, where the page's
 * controls are restored.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BatteryTester_BT1100.DeviceCommand;

namespace BatteryTester_BT1100.Views
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯: the main page, with receive, reports and firmware update
    /// </summary>
    public partial class MainWindow : UserControl, ISwitchable
    {
        /// <summary>
        /// Non-null while an update runs; it is set and cleared only on the UI thread.
        /// </summary>
        private Thread objUpdateThread = null;

        public MainWindow()
        {
            InitializeComponent();
            Lab_title.Content = "[ " + Translator.getCurrentValue("title_main") + " ]";

            // Each button's Tag holds its image key; hover and pressed images add _hover and _msover.
            foreach (Image btn in new Image[] { btnReceive, btnReport, btnUpdate })
            {
                // Each loop pass has its own btn, so every lambda changes its own button.
                btn.MouseEnter += (sender, e) => doSetButtonImage(btn, "_hover");
                btn.MouseLeave += (sender, e) => doSetButtonImage(btn, "");
                btn.MouseLeftButtonDown += (sender, e) => doSetButtonImage(btn, "_msover");
            }
            doHandleUI();
        }

        private void doSetButtonImage(Image btn, string sState)
        {
            try
            {
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:" + btn.Tag + sState).SetBinding(btn, Image.SourceProperty);
            }
            catch (Exception ex)
            {
                // A failure to bind the image is logged, and the button keeps the image it had.
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// PageControl's detection thread calls this on the UI thread after every poll.
        /// </summary>
        public void doHandleUI()
        {
            if (Command.emDeviceType == DEVICE_TYPE.UNKNOW)
            {
                Lab_DeviceStatus.Content = Translator.getCurrentValue("resDeviceNotConnected");
            }
            else
            {
                Lab_DeviceStatus.Content = Translator.getCurrentValue("resDeviceConnected") + " " + Constance.currentFirmwareVersion;
            }

            // Only a tester in its normal mode can be switched to the bootloader, and one update runs at a time.
            btnUpdate.IsEnabled = Command.emDeviceType == DEVICE_TYPE.READWRITE && objUpdateThread == null;
            // A disabled button is dimmed to 30% opacity.
            btnUpdate.Opacity = btnUpdate.IsEnabled ? 1 : 0.3;
        }

        private void gotoRecieveBatteryDataWindow(object sender, MouseButtonEventArgs e)
        {
            Switcher.Switch(new RecieveBatteryDataWindow(RecieveBatteryDataWindow.CONTROL_TYPE.RECIEVE));
        }

        private void gotoViewBatteryDataWindow(object sender, MouseButtonEventArgs e)
        {
            Switcher.Switch(new ViewBatteryDataWindow());
        }

        private void doUpdateFirmware(object sender, MouseButtonEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog objOpenDialog = new System.Windows.Forms.OpenFileDialog())
            {
                objOpenDialog.Title = Translator.getCurrentValue("resChooseBinTitle");
                objOpenDialog.Filter = Constance.IMPORT_BIN_FILE_EXT;
                // On cancel nothing has been changed yet.
                if (objOpenDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                string sBinFile = objOpenDialog.FileName;
                UpdateProgressBar.Value = 0;
                UpdateProgressBar.Visibility = Visibility.Visible;
                // Receiving stays off until the update ends.
                btnReceive.IsEnabled = false;

                objUpdateThread = new Thread(() =>
                {
                    string sMessage;
                    MessageBoxImage emIcon = MessageBoxImage.Information;
                    try
                    {
                        // doUpdateProgress is called on this thread: 10 once the bootloader is
                        // reached, then the further percents from RewriteFlash.
                        new BootloaderCommand().doUpdateFirmware(sBinFile, doUpdateProgress);
                        sMessage = Translator.getCurrentValue("resFWUpdateSucceed");
                    }
                    catch (Exception ex)
                    {
                        Logger.e(ex.Message);
                        sMessage = ex.Message;
                        emIcon = MessageBoxImage.Error;
                    }

                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // Cleared before doHandleUI so the button can be enabled again if a tester
                        // in normal mode is present.
                        objUpdateThread = null;
                        UpdateProgressBar.Visibility = Visibility.Hidden;
                        btnReceive.IsEnabled = true;
                        doHandleUI();
                        MessageBox.Show(sMessage, Translator.getCurrentValue("resNoticeDialogTitle"), MessageBoxButton.OK, emIcon);
                    }));
                });
                objUpdateThread.Start();
                // Runs after the thread is set, so the update button is disabled at once.
                doHandleUI();
            }
        }

        private void doUpdateProgress(int iPercent)
        {
            // Invoke waits until the bar is set, holding the worker for that time.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { UpdateProgressBar.Value = iPercent; }));
        }

        /// <summary>
        /// The main page takes no state.
        /// </summary>
        public void UtilizeState(object state)
        {
        }
    }
}
