/*
 * A WPF screen that watches for a tester device and, when asked, pulls its stored test data. On
 * load, a background thread polls the shared command object and marshals each result to the UI
 * thread, where the start button and the connection images are switched between ready and error
 * states. Pressing start disables the back button, shows a progress panel, subscribes four
 * handlers to the command's events and requests the data. Whichever of the end, empty or error
 * handlers runs unsubscribes all four and restores the controls. The threads and the command are
 * torn down on unload or on dispatcher shutdown, and the mode given at construction changes how
 * detection and the end of a transfer behave.
 */
namespace BatteryTester_BT1100.Views
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Resources;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Threading;

    /// <summary>
    /// RecieveBatteryDataWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class RecieveBatteryDataWindow : UserControl, ISwitchable
    {
        /// <summary>
        /// Signature the detection thread uses to hand a bool result to didFinishedDetection
        /// through Dispatcher.Invoke.
        /// </summary>
        public delegate void didDetectDeviceFinished(bool isAvaliable);
        /// <summary>
        /// Started on each load and stopped only by Abort in unLoadWindow or
        /// Dispatcher_ShutdownStarted.
        /// </summary>
        private Thread objDetectionDeviceThread = null;
        /// <summary>
        /// Created when a transfer starts and aborted, then cleared, when the progress panel is
        /// hidden again.
        /// </summary>
        private Thread objTransmissionDataThread = null;
        /// <summary>
        /// Started when the command signals an upcoming connection, and aborted by the next
        /// detection result.
        /// </summary>
        private Thread objConnectedDeviceThread = null;
        private CONTROL_TYPE emType;
        /// <summary>
        /// Read by the detection thread and by UI handlers. didErrorReceive replaces it, and unload
        /// or shutdown disposes it and leaves it null.
        /// </summary>
        private DeviceCommand.Command objDeviceCommand = new DeviceCommand.Command();

        /// <summary>
        /// RECIEVE is 1, so RENEW is 2.
        /// </summary>
        public enum CONTROL_TYPE
        { 
            RECIEVE = 1, 
            RENEW
        };

        public RecieveBatteryDataWindow(CONTROL_TYPE emType)
        {
            InitializeComponent();
            // Lets the threads be stopped if the application exits without raising Unloaded;
            // unLoadWindow removes this handler again.
            this.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            this.btnGoBack.MouseEnter += this.btnMouseEnter;
            this.btnGoBack.MouseLeave += this.btnMouseLeave;
            this.btnGoBack.MouseLeftButtonDown += this.btnMouseDown;
            Lab_title.Content = "[ " + Translator.getCurrentValue("title_getBatterData") + " ]";
            string sConnectError = Translator.getCurrentValue("ill_connect_error");
            // The localized text is split after its last '!': "Connection failed! Please connect."
            // gives "Connection failed!" and "Please connect.". With no '!', the index is -1, the
            // first label gets an empty string and the second gets the whole text.
            int iSplitIndex = sConnectError.LastIndexOf("!");
            this.Lab_ConnectError.Content = sConnectError.Substring(0, iSplitIndex + 1).Trim();
            this.Lab_PleaseConnect.Content = sConnectError.Substring(iSplitIndex + 1).Trim();

            this.emType = emType;
            this.startReceiveButton.MouseEnter += this.btnMouseEnter;
            this.startReceiveButton.MouseLeave += this.btnMouseLeave;
            this.startReceiveButton.MouseLeftButtonDown += this.btnMouseDown;

        }
        /// <summary>
        /// Shared by both buttons: binds the localized hover image to the sender's Image.Source,
        /// and only logs failures.
        /// </summary>
        private void btnMouseEnter(object sender, EventArgs e)
        {
            try
            {
                if (sender == this.btnGoBack)
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back_hover").SetBinding(this.btnGoBack, Image.SourceProperty);


                if (sender == this.startReceiveButton)
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_start_hover").SetBinding(this.startReceiveButton, Image.SourceProperty);

            }
            catch (Exception except)
            {
                Logger.e("error : reason = {0}", except.Message);
            }
        }
        /// <summary>
        /// Restores the normal localized image for whichever button the pointer left.
        /// </summary>
        private void btnMouseLeave(object sender, EventArgs e)
        {
            try
            {
                if (sender == this.btnGoBack)
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back").SetBinding(this.btnGoBack, Image.SourceProperty);


                if (sender == this.startReceiveButton)
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_start").SetBinding(this.startReceiveButton, Image.SourceProperty);

            }
            catch (Exception except)
            {
                Logger.e("error : reason = {0}", except.Message);
            }
        }
        /// <summary>
        /// Shows the pressed image for the clicked button; the next leave event puts back the
        /// normal image.
        /// </summary>
        private void btnMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender == this.btnGoBack)
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back_msover").SetBinding(this.btnGoBack, Image.SourceProperty);


                if (sender == this.startReceiveButton)
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_start_msover").SetBinding(this.startReceiveButton, Image.SourceProperty);

            }
            catch (Exception except)
            {
                Logger.e("error : reason = {0}", except.Message);
            }
        }

        /// <summary>
        /// A new detection thread is created on every load, so unLoadWindow must abort the previous
        /// one before the control is loaded again.
        /// </summary>
        private void onLoadWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                this.objDetectionDeviceThread = new Thread(doDetection);
                this.objDetectionDeviceThread.Start();
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }
        }
        /// <summary>
        /// Sets the button directly, so this must run on the UI thread, as it does when called from
        /// didFinishedDetection. The image swap is queued with BeginInvoke and is applied after the
        /// current dispatcher work.
        /// </summary>
        private void doLockReceiveDataButton()
        {
            try
            {
                this.startReceiveButton.IsEnabled = false;
                this.startReceiveButton.Opacity = 0.3;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.canReceiveDataImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/BatteryTester_BT1100;component/Resource/ill_connect_error.png"));
                    // The error picture is shown 157 high, against 177 for the ready picture in
                    // doUnlockReceiveDataButton.
                    this.canReceiveDataImage.Height = 157;

                    this.canReceiveDataBorderImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/BatteryTester_BT1100;component/Resource/d_error.png"));
                    this.SP_ConnectError.Visibility = System.Windows.Visibility.Visible;
                }));

            }
            catch (Exception e)
            {
                Logger.e(e.Message);
            }

        }
        private void doUnlockReceiveDataButton()
        {
            try
            {
                this.startReceiveButton.IsEnabled = true;
                this.startReceiveButton.Opacity = 1;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.canReceiveDataImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/BatteryTester_BT1100;component/Resource/ill_connect.png"));
                    this.canReceiveDataImage.Height = 177;

                    this.canReceiveDataBorderImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/BatteryTester_BT1100;component/Resource/d.png"));
                    this.SP_ConnectError.Visibility = System.Windows.Visibility.Hidden;
                }));

            }
            catch (Exception e)
            {
                Logger.e(e.Message);
            }
        }
        /// <summary>
        /// Must run on the UI thread. It replaces the start button with the progress panel and
        /// starts the animation thread that doEndTrasmissionImageShow later aborts.
        /// </summary>
        private void doStartTrasmissionImageShow()
        {
            this.startReceiveButton.Visibility = System.Windows.Visibility.Hidden;
            this.SP_Transmission.Visibility = System.Windows.Visibility.Visible;
            this.objTransmissionDataThread = new Thread(doSwitchImage);
            this.objTransmissionDataThread.Start();
        }
        /// <summary>
        /// Must follow one call to doStartTrasmissionImageShow, because it uses the transmission
        /// thread field and then clears it. The start button comes back only in RECIEVE mode, so a
        /// RENEW screen offers one transfer per visit.
        /// </summary>
        private void doEndTrasmissionImageShow()
        {
            if (this.emType == CONTROL_TYPE.RECIEVE)
                this.startReceiveButton.Visibility = System.Windows.Visibility.Visible;
            this.SP_Transmission.Visibility = System.Windows.Visibility.Hidden;
            this.objTransmissionDataThread.Abort();
            this.objTransmissionDataThread = null;

        }
        /// <summary>
        /// Also called with null arguments from didFinishedDetection, since neither argument is
        /// read.
        /// </summary>
        private void goBackMainWidnow(object sender, RoutedEventArgs e)
        {
            Switcher.Switch(Switcher.pageSwitcher.uiMainWindow);
        }

        /// <summary>
        /// Runs on the UI thread once per polling pass. Any running connect thread is aborted
        /// first, because a definite result has now arrived. In RENEW mode, a device whose command
        /// reports READ type is refused with a dialog, and the screen returns to the main window
        /// instead of unlocking.
        /// </summary>
        private void didFinishedDetection(bool bIsAvaliable)
        {
            try
            {
                if (this.objConnectedDeviceThread != null)
                {
                    this.objConnectedDeviceThread.Abort();
                    this.objConnectedDeviceThread = null;
                }

                if (bIsAvaliable)
                {
                    if (this.objDeviceCommand.devicetype == DeviceCommand.DEVICE_TYPE.READ && this.emType == CONTROL_TYPE.RENEW)
                    {
                        MessageBox.Show(Translator.getCurrentValue("resNoSupportRenewFunction"), Translator.getCurrentValue("resNoSupportRenewFunctionTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                        goBackMainWidnow(null, null); return;
                    }
                    doUnlockReceiveDataButton();

                }
                else
                {
                    doLockReceiveDataButton();
                }
            }
            catch (ThreadAbortException abortException)
            {
                if (bIsAvaliable)
                {
                    doUnlockReceiveDataButton();
                }
                else
                {
                    doLockReceiveDataButton();
                }
                Logger.e(abortException.Message);
            }
            catch (Exception e)
            {
                Logger.e(e.Message);
            }
        }


        /// <summary>
        /// The willConnected subscription is made on the command present when this thread starts,
        /// and didErrorReceive repeats it for each replacement. The field is read again on every
        /// pass, so a replaced command is picked up, and a null left by unload or shutdown is
        /// skipped until the abort arrives. The loop ends only through ThreadAbortException.
        /// </summary>
        private void doDetection()
        {

            try
            {
                int sleepTimer = 500;
                this.objDeviceCommand.willConnectedLANDARENDevice += this.willConnected;
                while (true)
                {
                    if (this.objDeviceCommand != null)
                    {
                        if (this.objDeviceCommand.isDeviceAvailable())
                        {
                            // While a device is available, a true result is reported every 1000
                            // ms, so the unlock runs again each second.
                            sleepTimer = 1000;
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new didDetectDeviceFinished(this.didFinishedDetection), true);
                        }
                        else
                        {
                            sleepTimer = 500;
                            // While no device is available, polling runs every 500 ms, and the
                            // locked state is reported only while the command's detected flag is
                            // false.
                            if (!this.objDeviceCommand.detected)
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new didDetectDeviceFinished(this.didFinishedDetection), false);
                        }
                    }
                    Thread.Sleep(sleepTimer);
                }
            }
            catch (ThreadAbortException abortException)
            {
                Logger.e(abortException.Message);
                return;
            }

        }

        /// <summary>
        /// Every 100 ms it makes a blocking call onto the UI thread. imgNo cycles 1, 2, 3, 4, and
        /// the 5 reached after the increment is reset to 1 at the top of the next pass.
        /// </summary>
        private void doSwitchImage()
        {
            int imgNo = 1;
            while (true)
            {
                imgNo = (imgNo > 4 ? 1 : imgNo);
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { ; }));
                imgNo++;
                Thread.Sleep(100);

            }
        }

        /// <summary>
        /// The handlers are attached before getDeviceTestData, so events raised during that call
        /// are delivered. Any exception goes through didErrorReceive, which restores the controls
        /// and replaces the command. The finally block forces a collection on every path.
        /// </summary>
        private void startReceiveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnGoBack.Opacity = 0.3;
                btnGoBack.IsEnabled = false;
                doStartTrasmissionImageShow();
                this.objDeviceCommand.didEndReceivedData += didEndReceive;
                this.objDeviceCommand.didErrorReceivedData += didErrorReceive;
                this.objDeviceCommand.didEmptyReceivedData += didEmptyReceive;
                this.objDeviceCommand.didReceivedProgressData += doReceivedData;
                this.objDeviceCommand.getDeviceTestData();
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                didErrorReceive();
            }
            finally
            {
                GC.Collect();
            }

        }
        /// <summary>
        /// Progress arrives off the UI thread. Invoke blocks the caller until the bar holds the new
        /// percent.
        /// </summary>
        private void doReceivedData(int iPercent)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { this.ImageTransmissionBar.Value = iPercent; }));
        }


        /// <summary>
        /// Reached on the UI thread through willConnected. It disables start and shows the linking
        /// images until the next detection result, which aborts the thread started here and sets
        /// the final images.
        /// </summary>
        private void doWillConnectedImageShow()
        {
            try
            {
                this.startReceiveButton.IsEnabled = false;
                this.startReceiveButton.Opacity = 0.3;

                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:icon_linking").SetBinding(this.canReceiveDataImage, Image.SourceProperty);
                new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:d_error").SetBinding(this.canReceiveDataBorderImage, Image.SourceProperty);
                this.objConnectedDeviceThread = new Thread(doSwitchConnectImage);
                this.objConnectedDeviceThread.Start();
            }
            catch (Exception e)
            {
                Logger.e(e.Message);
            }
        }
        private void doSwitchConnectImage()
        {
        }

        /// <summary>
        /// Handler for the command's connection event, which the detection thread subscribes. It
        /// may fire on a non-UI thread, so the UI work is marshalled.
        /// </summary>
        private void willConnected()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { this.doWillConnectedImageShow(); }));
        }
        /// <summary>
        /// The handlers are detached first, so later events from this command no longer reach the
        /// screen. The controls are restored through a blocking Invoke, and the dialog is then
        /// shown from the calling thread.
        /// </summary>
        private void didEmptyReceive()
        {
            this.objDeviceCommand.didEndReceivedData -= didEndReceive;
            this.objDeviceCommand.didErrorReceivedData -= didErrorReceive;
            this.objDeviceCommand.didEmptyReceivedData -= didEmptyReceive;
            this.objDeviceCommand.didReceivedProgressData -= doReceivedData;

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doEndTrasmissionImageShow();
                this.btnGoBack.Opacity = 1;
                btnGoBack.IsEnabled = true;
            }));


            string sTitle = Translator.getCurrentValue("resInfoDialogTitle");
            string sContent = Translator.getCurrentValue("resDeviceNoData");

            MessageBox.Show(sContent,
                            sTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
        }
        /// <summary>
        /// The failed command object is disposed here and replaced, so the detection thread and a
        /// later start on this screen use a new command.
        /// </summary>
        private void didErrorReceive()
        {
            this.objDeviceCommand.didEndReceivedData -= didEndReceive;
            this.objDeviceCommand.didErrorReceivedData -= didErrorReceive;
            this.objDeviceCommand.didEmptyReceivedData -= didEmptyReceive;
            this.objDeviceCommand.didReceivedProgressData -= doReceivedData;
            
            // The new command gets the willConnected subscription again, because the detection
            // thread subscribed only the old instance.
            this.objDeviceCommand.Dispose();
            this.objDeviceCommand = new DeviceCommand.Command();
            this.objDeviceCommand.willConnectedLANDARENDevice += this.willConnected;

            // The progress panel, the back button and the error dialog are all handled on the UI
            // thread, and the calling thread waits until the dialog is closed.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doEndTrasmissionImageShow();
                this.btnGoBack.Opacity = 1;
                btnGoBack.IsEnabled = true;


                string sTitle = Translator.getCurrentValue("resErrorDialogTitle");
                string sContent = Translator.getCurrentValue("resTransmissionFailure");

                MessageBox.Show(sContent,
                                sTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

            }));

        }
        /// <summary>
        /// The steps run in order because each Invoke blocks. First the progress panel is hidden.
        /// Then the user confirms twice before the device data is erased. The back button is
        /// re-enabled, and only after every dialog is closed does the screen switch to
        /// ViewBatteryDataWindow.
        /// </summary>
        private void didEndReceive(bool bReceiveStatus)
        {
            this.objDeviceCommand.didEndReceivedData -= didEndReceive;
            this.objDeviceCommand.didErrorReceivedData -= didErrorReceive;
            this.objDeviceCommand.didEmptyReceivedData -= didEmptyReceive;
            this.objDeviceCommand.didReceivedProgressData -= doReceivedData;

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                doEndTrasmissionImageShow();

            }));

            string sTitle = Translator.getCurrentValue("resNoticeDialogTitle");
            string sContent = Translator.getCurrentValue("resDeleteDeviceData");

            // Declared outside the lambda and assigned only inside it, before each comparison.
            MessageBoxResult result;


            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                result = MessageBox.Show(sContent, sTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    result = MessageBox.Show(Translator.getCurrentValue("resDeleteFinalNotice"), Translator.getCurrentValue("resWarningDialogTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == System.Windows.MessageBoxResult.Yes)
                    {

                        // The erase runs on the UI thread, so the window does not respond until it
                        // returns. Success and failure both use the Information icon.
                        if (this.objDeviceCommand.doEraseDeviceData())
                        {
                            MessageBox.Show(Translator.getCurrentValue("resDeleteDeviceDataSuccess"), Translator.getCurrentValue("resDeleteDeviceDataSuccessTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show(Translator.getCurrentValue("resDeleteDeviceDataError"), Translator.getCurrentValue("resDeleteDeviceDataErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Information);

                        }


                    }
                }
            }));

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                this.startReceiveButton.IsHitTestVisible = true;
                this.btnGoBack.Opacity = 1;
                btnGoBack.IsEnabled = true;

            }));
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                Switcher.Switch(new ViewBatteryDataWindow());
            }));
        }

        /// <summary>
        /// Required by ISwitchable; any state passed when switching to this screen is ignored.
        /// </summary>
        public void UtilizeState(object state)
        {
        }
        /// <summary>
        /// The command is disposed and cleared before the threads are aborted, so the detection
        /// loop's null check skips further calls while its abort is pending. Each thread is aborted
        /// only if it was started.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            try
            {
                if (this.objDeviceCommand != null)
                {
                    this.objDeviceCommand.Dispose();
                    this.objDeviceCommand = null;
                }
                if (this.objConnectedDeviceThread != null)
                {
                    this.objConnectedDeviceThread.Abort();
                    this.objConnectedDeviceThread = null;
                }

                if (this.objTransmissionDataThread != null)
                {
                    this.objTransmissionDataThread.Abort();
                    this.objTransmissionDataThread = null;
                }

                if (this.objDetectionDeviceThread != null)
                {
                    this.objDetectionDeviceThread.Abort();
                    this.objDetectionDeviceThread = null;
                }
            }
            catch (ThreadAbortException abortException)
            {
                Logger.e(abortException.Message);
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
            }

        }
        /// <summary>
        /// Removes the shutdown handler so a later shutdown does not reach this unloaded control,
        /// then disposes the command and aborts the threads. This assumes onLoadWindow ran, since
        /// the command and the detection thread are used without a null check.
        /// </summary>
        private void unLoadWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
                this.objDeviceCommand.Dispose();
                this.objDeviceCommand = null;
                if (this.objConnectedDeviceThread != null)
                {
                    this.objConnectedDeviceThread.Abort();
                    this.objConnectedDeviceThread = null;
                }

                if (this.objTransmissionDataThread != null)
                {
                    this.objTransmissionDataThread.Abort();
                    this.objTransmissionDataThread = null;
                }
                this.objDetectionDeviceThread.Abort();
                this.objDetectionDeviceThread = null;

            }
            catch (ThreadAbortException abortException)
            {
                Logger.e(abortException.Message);
            }

        }
    }
}
