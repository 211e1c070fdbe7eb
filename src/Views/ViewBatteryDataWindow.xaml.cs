/*
 * Drives the test-list screen. It enables one report button per test type only when that type's
 * report file exists on disk, and opens one detail window per test type. It also imports a chosen
 * report file on a worker thread. Detail windows live in static fields, so each test type has at
 * most one across every instance of this control, and each window's Closed handler clears its
 * field so the next click builds a fresh one. The import routes progress through TestType's static
 * didProcessImportData event into the progress bar and marshals each UI change back with
 * Dispatcher.Invoke. Unload and dispatcher shutdown detach handlers and abort the worker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using BatteryTester_BT1100.DeviceDataConverter;
using ToolsKits;


namespace BatteryTester_BT1100.Views
{
    /// <summary>
    /// ViewBatteryDataWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ViewBatteryDataWindow : UserControl, ISwitchable
    {

        //===================================
        // singleton
        //===================================
        private static ViewBatteryDataDetailWindow uiBatteryTestWindow = null;
        /// <summary>
        /// These static fields, with uiBatteryTestWindow above, hold at most one open detail window
        /// per test type. Because they are static, they are shared by every instance of this
        /// control and outlive any single one. Each is null while no window of that type is open.
        /// </summary>
        private static ViewBatteryDataDetailWindow uiSystemTestWindow = null;
        private static ViewBatteryDataDetailWindow uiInVehicleTestWindow = null;
        private static ViewBatteryDataDetailWindow uiPackTestWindow = null;
        private static ViewBatteryDataDetailWindow uiTruckTestWindow = null;
        /// <summary>
        /// Keeps the latest import worker so unload or dispatcher shutdown can abort it. It is
        /// cleared only when aborted, not when an import finishes normally.
        /// </summary>
        private Thread mImportThread = null;

        public ViewBatteryDataWindow()
        {
            InitializeComponent();

            // The translated title_testList text is shown inside square brackets, as "[ " + text +
            // " ]".
            Lab_title.Content = "[ " + Translator.getCurrentValue("title_testList") + " ]";


            //停止服務觸發
            this.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;


            // All seven image buttons get the same three mouse handlers, which tell the buttons
            // apart by comparing sender to each field. A new button therefore needs its own wiring
            // here and a matching line in each of the three handlers.
            btnImport.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnImport.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnImport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnGoBack.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnGoBack.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnGoBack.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnBTReport.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnBTReport.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnBTReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnSYSReport.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnSYSReport.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnSYSReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnIVTReport.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnIVTReport.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnIVTReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnPTReport.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnPTReport.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnPTReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);

            btnTTReport.MouseEnter += new MouseEventHandler(btnMouseEnter);
            btnTTReport.MouseLeave += new MouseEventHandler(btnMouseLeave);
            btnTTReport.MouseLeftButtonDown += new MouseButtonEventHandler(btnMouseDown);


        }

        /// <summary>
        /// Swaps the hovered button's image to its _hover resource. The image is bound through
        /// LocImageExtension rather than set once, so Source follows the current localization.
        /// Sender is compared by reference, so exactly one branch matches a known button and an
        /// unknown sender changes nothing. Errors are logged and swallowed so a bad resource key
        /// never breaks mouse handling.
        /// </summary>
        private void btnMouseEnter(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnGoBack) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back_hover").SetBinding(btnGoBack, Image.SourceProperty); }
                if (sender == btnImport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_importList_hover").SetBinding(btnImport, Image.SourceProperty); }

                if (sender == btnBTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Battery_Test_hover").SetBinding(btnBTReport, Image.SourceProperty); }
                if (sender == btnSYSReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:System_Test_hover").SetBinding(btnSYSReport, Image.SourceProperty); }
                if (sender == btnIVTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:In_Vehicle_Test_hover").SetBinding(btnIVTReport, Image.SourceProperty); }
                if (sender == btnPTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Pack_Test_hover").SetBinding(btnPTReport, Image.SourceProperty); }
                if (sender == btnTTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Truck_Test_hover").SetBinding(btnTTReport, Image.SourceProperty); }

            }
            catch (Exception err)
            {
                Logger.e("error : reason = {0}", err.Message);
            }
        }

        /// <summary>
        /// Puts back the plain resource for the button being left. No MouseLeftButtonUp handler is
        /// attached, so this is also what replaces the pressed image set by btnMouseDown; the
        /// pressed look stays until the pointer leaves.
        /// </summary>
        private void btnMouseLeave(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnGoBack) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back").SetBinding(btnGoBack, Image.SourceProperty); }
                if (sender == btnImport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_importList").SetBinding(btnImport, Image.SourceProperty); }

                if (sender == btnBTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Battery_Test").SetBinding(btnBTReport, Image.SourceProperty); }
                if (sender == btnSYSReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:System_Test").SetBinding(btnSYSReport, Image.SourceProperty); }
                if (sender == btnIVTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:In_Vehicle_Test").SetBinding(btnIVTReport, Image.SourceProperty); }
                if (sender == btnPTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Pack_Test").SetBinding(btnPTReport, Image.SourceProperty); }
                if (sender == btnTTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Truck_Test").SetBinding(btnTTReport, Image.SourceProperty); }

            }
            catch (Exception err)
            {
                Logger.e("error : reason = {0}", err.Message);
            }
        }

        /// <summary>
        /// Shows the _msover image while the left button is pressed. It only changes the picture;
        /// navigation and import are done by the goto and do handlers.
        /// </summary>
        private void btnMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender == btnGoBack) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_back_msover").SetBinding(btnGoBack, Image.SourceProperty); }
                if (sender == btnImport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_importList_msover").SetBinding(btnImport, Image.SourceProperty); }

                if (sender == btnBTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Battery_Test_msover").SetBinding(btnBTReport, Image.SourceProperty); }
                if (sender == btnSYSReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:System_Test_msover").SetBinding(btnSYSReport, Image.SourceProperty); }
                if (sender == btnIVTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:In_Vehicle_Test_msover").SetBinding(btnIVTReport, Image.SourceProperty); }
                if (sender == btnPTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Pack_Test_msover").SetBinding(btnPTReport, Image.SourceProperty); }
                if (sender == btnTTReport) { new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:Truck_Test_msover").SetBinding(btnTTReport, Image.SourceProperty); }

            }
            catch (Exception err)
            {
                Logger.e("error : reason = {0}", err.Message);
            }
        }

        /// <summary>
        /// Navigates back by handing Switcher the main page stored on pageSwitcher. Open detail
        /// windows are held in static fields and are not closed by leaving this screen.
        /// </summary>
        private void goBackMainWidnow(object sender, RoutedEventArgs e)
        {
            Switcher.Switch(Switcher.pageSwitcher.uiMainWindow);
        }



        /// <summary>
        /// Runs each time the control is loaded, so the report buttons match the files on disk
        /// whenever this screen is shown, not only when it is constructed.
        /// </summary>
        private void onLoadWindow(object sender, RoutedEventArgs e)
        {
            doCheckFileExists();
        }

        /// <summary>
        /// Sets each report button from whether its report file exists. A present file gives an
        /// enabled button at full opacity; an absent one gives a disabled button at 0.3 opacity.
        /// Each path is the save-folder constant joined to a file-name constant by plain
        /// concatenation, with no separator added here. Both branches run, so a button is disabled
        /// again if its file has gone. It touches controls, so callers must be on the UI thread.
        /// </summary>
        public void doCheckFileExists()
        {
            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_BT_REPORT_FILE_NAME))
            {
                btnBTReport.IsEnabled = true;
                btnBTReport.Opacity = 1;
            }
            else
            {
                btnBTReport.IsEnabled = false;
                btnBTReport.Opacity = 0.3;
            }
            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME))
            {
                btnSYSReport.IsEnabled = true;
                btnSYSReport.Opacity = 1;
            }
            else
            {
                btnSYSReport.IsEnabled = false;
                btnSYSReport.Opacity = 0.3;
            }
            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME))
            {
                btnIVTReport.IsEnabled = true;
                btnIVTReport.Opacity = 1;
            }
            else
            {
                btnIVTReport.IsEnabled = false;
                btnIVTReport.Opacity = 0.3;
            }
            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_PACK_TEST_REPORT_FILE_NAME))
            {
                btnPTReport.IsEnabled = true;
                btnPTReport.Opacity = 1;
            }
            else
            {
                btnPTReport.IsEnabled = false;
                btnPTReport.Opacity = 0.3;
            }
            if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_TRUCK_TEST_REPORT_FILE_NAME))
            {
                btnTTReport.IsEnabled = true;
                btnTTReport.Opacity = 1;
            }
            else
            {
                btnTTReport.IsEnabled = false;
                btnTTReport.Opacity = 0.3;
            }
        }

        //gotoViewBTReportWindow
        private void gotoViewBTReportWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                // The first click builds the battery-test window, titles it, passes this control
                // through uiControl, hooks Closed so the static field gets cleared, and shows it
                // modeless. Later clicks while it is open restore and focus it instead of opening
                // a second copy. Unlike the other four openers, this one writes failures to the
                // console rather than to Logger.
                if (uiBatteryTestWindow == null)
                {
                    uiBatteryTestWindow = new ViewBatteryDataDetailWindow(TestTypeFactory.batteryTest_BT1100);
                    uiBatteryTestWindow.Title = Translator.getCurrentValue("resTitleBatteryTester_BatteryTester");
                    uiBatteryTestWindow.uiControl = this;
                    uiBatteryTestWindow.Closed += uiBatteryTestWindow_Closed;
                    uiBatteryTestWindow.Show();
                }
                else
                {
                    // The window is taken out of the Minimized state before Focus is called, so
                    // that it becomes visible again.
                    if (uiBatteryTestWindow.WindowState == WindowState.Minimized)
                        uiBatteryTestWindow.WindowState = WindowState.Normal;
                    uiBatteryTestWindow.Focus();
                }
            }
            catch (Exception Exp)
            {
                //攔截ThreadAbortException例外錯誤
                Console.WriteLine(Exp.Message);
            }
        }

        //gotoViewSYSReportWindow
        private void gotoViewSYSReportWindow(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same create-or-focus pattern for the system test type. Any failure is logged
                // with its full ToString, stack trace included.
                if (uiSystemTestWindow == null)
                {
                    uiSystemTestWindow = new ViewBatteryDataDetailWindow(TestTypeFactory.systemTest_BT1100);
                    uiSystemTestWindow.Title = Translator.getCurrentValue("resTitleBatteryTester_SystemTester");
                    uiSystemTestWindow.uiControl = this;
                    uiSystemTestWindow.Closed += uiSystemTestWindow_Closed;
                    uiSystemTestWindow.Show();
                }
                else
                {
                    if (uiSystemTestWindow.WindowState == WindowState.Minimized)
                        uiSystemTestWindow.WindowState = WindowState.Normal;
                    uiSystemTestWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.ToString());
            }
        }

        //gotoViewInVehicleTestReportWindow
        private void gotoViewInVehicleTestReportWindow(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same pattern for the in-vehicle test type. This handler's signature takes
                // MouseButtonEventArgs, so it matches a mouse-button event rather than a plain
                // routed event.
                if (uiInVehicleTestWindow == null)
                {
                    uiInVehicleTestWindow = new ViewBatteryDataDetailWindow(TestTypeFactory.inVehicleTest_BT1100);
                    uiInVehicleTestWindow.Title = Translator.getCurrentValue("resTitleBatteryTester_InVehicleTester");
                    uiInVehicleTestWindow.uiControl = this;
                    uiInVehicleTestWindow.Closed += uiInVehicleTestWindow_Closed;
                    uiInVehicleTestWindow.Show();
                }
                else
                {
                    if (uiInVehicleTestWindow.WindowState == WindowState.Minimized)
                        uiInVehicleTestWindow.WindowState = WindowState.Normal;
                    uiInVehicleTestWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.ToString());
            }
        }

        //gotoViewPackTestReportWindow
        private void gotoViewPackTestReportWindow(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same create-or-focus pattern for the pack test type.
                if (uiPackTestWindow == null)
                {
                    uiPackTestWindow = new ViewBatteryDataDetailWindow(TestTypeFactory.packTest_BT1100);
                    uiPackTestWindow.Title = Translator.getCurrentValue("resTitleBatteryTester_PackTester");
                    uiPackTestWindow.uiControl = this;
                    uiPackTestWindow.Closed += uiPackTestWindow_Closed;
                    uiPackTestWindow.Show();
                }
                else
                {
                    if (uiPackTestWindow.WindowState == WindowState.Minimized)
                        uiPackTestWindow.WindowState = WindowState.Normal;
                    uiPackTestWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.ToString());
            }
        }

        //gotoViewTruckTestReportWindow
        private void gotoViewTruckTestReportWindow(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same create-or-focus pattern for the truck test type.
                if (uiTruckTestWindow == null)
                {
                    uiTruckTestWindow = new ViewBatteryDataDetailWindow(TestTypeFactory.truckTest_BT1100);
                    uiTruckTestWindow.Title = Translator.getCurrentValue("resTitleBatteryTester_TruckTester");
                    uiTruckTestWindow.uiControl = this;
                    uiTruckTestWindow.Closed += uiTruckTestWindow_Closed;
                    uiTruckTestWindow.Show();
                }
                else
                {
                    if (uiTruckTestWindow.WindowState == WindowState.Minimized)
                        uiTruckTestWindow.WindowState = WindowState.Normal;
                    uiTruckTestWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.ToString());
            }
        }


        /// <summary>
        /// Detaches the handler before clearing the field, so the closed window holds no delegate
        /// back to this control. The null field then makes the next click create a new window.
        /// Because the field is static, the instance that opened the window clears it for all
        /// instances.
        /// </summary>
        private void uiBatteryTestWindow_Closed(object sender, EventArgs e)
        {
            uiBatteryTestWindow.Closed -= uiBatteryTestWindow_Closed;
            uiBatteryTestWindow = null;
        }

        private void uiInVehicleTestWindow_Closed(object sender, EventArgs e)
        {
            uiInVehicleTestWindow.Closed -= uiInVehicleTestWindow_Closed;
            uiInVehicleTestWindow = null;
        }

        private void uiPackTestWindow_Closed(object sender, EventArgs e)
        {
            uiPackTestWindow.Closed -= uiPackTestWindow_Closed;
            uiPackTestWindow = null;
        }

        private void uiTruckTestWindow_Closed(object sender, EventArgs e)
        {
            uiTruckTestWindow.Closed -= uiTruckTestWindow_Closed;
            uiTruckTestWindow = null;
        }

        private void uiSystemTestWindow_Closed(object sender, EventArgs e)
        {
            uiSystemTestWindow.Closed -= uiSystemTestWindow_Closed;
            uiSystemTestWindow = null;
        }



        /// <summary>
        /// Progress callback that TestType raises on the import thread. Dispatcher.Invoke is
        /// synchronous, so the worker waits until the UI thread has set the bar. The value is
        /// written unchanged; for example, 40 moves the bar to 40 on its scale.
        /// </summary>
        private void didProcessData(int iPercent)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(

                delegate ()
                {
                    ImageTransmissionBar.Value = iPercent;
                }
            ));
        }

        /// <summary>
        /// Lets the user pick a file, then imports it on a new thread while ImportMask covers the
        /// screen. The mask is shown on the UI thread before the thread starts. The worker hides it
        /// after success, unsupported format or failure alike, but not if the thread is aborted
        /// before reaching that step.
        /// </summary>
        private void doImportList(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog objOpenDialog = new System.Windows.Forms.OpenFileDialog())
            {
                objOpenDialog.Title = Translator.getCurrentValue("resChooseImportTitle");
                objOpenDialog.Filter = Constance.IMPORT_FILE_EXT;
                // FilterIndex is 1-based, so this selects the first pattern in IMPORT_FILE_EXT.
                objOpenDialog.FilterIndex = 1;
                if (objOpenDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ImportMask.Visibility = Visibility.Visible;
                    try
                    {
                        // IsBackground is not set, so this is a foreground thread that keeps the
                        // process alive until it ends. Dispatcher_ShutdownStarted and
                        // doWindowUnload abort it.
                        mImportThread = new Thread(new ThreadStart(delegate ()
                        {
                            // The handler is attached before the import starts so every progress
                            // callback reaches the bar. TestType raises this event statically, so
                            // it stays attached until it is removed below or the screen unloads.
                            TestType.didProcessImportData += didProcessData;


                            // Blocks this worker for the whole import and returns a status string.
                            // SUCCEED and FORMAT_NO_SUPPORT get their own branches, and any other
                            // value is treated as failure.
                            string sImportResult = TestType.importReportByString(objOpenDialog.FileName);



                            //開始匯入資料

                            if (sImportResult == "SUCCEED")//內容物符合。。。。。
                            {

                                // This block only enables buttons whose files now exist. The
                                // MessageBox is modal inside a synchronous Invoke, so the worker
                                // waits until the user dismisses it. doCheckFileExists then runs
                                // the full check, which can also disable buttons.
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                                    delegate ()
                                    {
                                        //更新顯示按鈕 
                                        if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_BT_REPORT_FILE_NAME))
                                        {
                                            btnBTReport.IsEnabled = true;
                                            btnBTReport.Opacity = 1;
                                        }

                                        if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME))
                                        {
                                            btnSYSReport.IsEnabled = true;
                                            btnSYSReport.Opacity = 1;
                                        }
                                        if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME))
                                        {
                                            btnIVTReport.IsEnabled = true;
                                            btnIVTReport.Opacity = 1;
                                        }

                                        if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_PACK_TEST_REPORT_FILE_NAME))
                                        {
                                            btnPTReport.IsEnabled = true;
                                            btnPTReport.Opacity = 1;
                                        }
                                        if (File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_TRUCK_TEST_REPORT_FILE_NAME))
                                        {
                                            btnTTReport.IsEnabled = true;
                                            btnTTReport.Opacity = 1;
                                        }

                                        System.Windows.MessageBox.Show(Translator.getCurrentValue("resImportSucceed"), Translator.getCurrentValue("resNoticeDialogTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                                        doCheckFileExists();
                                    }


                                ));

                            }
                            else if (sImportResult == "FORMAT_NO_SUPPORT")//檔案不是標準的。。。。
                            {

                                //開啟警報視窗
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                                    delegate ()
                                    {
                                        // An unsupported format gets its own message. Nothing on
                                        // disk is rechecked, so the buttons keep their earlier
                                        // state.
                                        System.Windows.MessageBox.Show(Translator.getCurrentValue("resImportFormatError"), Translator.getCurrentValue("resErrorDialogTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                    }
                                ));


                            }
                            else//失敗
                            {

                                //開啟警報視窗
                                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                                    delegate ()
                                    {
                                        // Every other status string falls through to the generic
                                        // import-failed message.
                                        System.Windows.MessageBox.Show(Translator.getCurrentValue("resImportFailed"), Translator.getCurrentValue("resErrorDialogTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                    }
                                ));
                            }

                            //離開mask
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                                delegate ()
                                {
                                    // Runs after every outcome: the mask is hidden and the bar
                                    // zeroed so the next import starts from empty.
                                    ImportMask.Visibility = Visibility.Hidden;
                                    ImageTransmissionBar.Value = 0;
                                }
                            ));


                            // Without this, each import would add another subscription to the
                            // static event, and every progress report would set the bar once per
                            // stacked handler.
                            TestType.didProcessImportData -= didProcessData;
                        }));



                        // Start returns at once. The catches around it cover only creating and
                        // starting the thread, not exceptions thrown inside the worker.
                        mImportThread.Start();
                    }
                    catch (ThreadAbortException Exp)
                    {
                        //攔截ThreadAbortException例外錯誤
                        Logger.e(Exp.Message);
                    }
                    catch (Exception Exp)
                    {
                        //攔截ThreadAbortException例外錯誤
                        Logger.e(Exp.Message);
                    }

                }
            }
        }

        /// <summary>
        /// Starts the folder path returned by Functions.createAppCopyFolder; Process.Start on a
        /// directory path opens it in the shell's folder view.
        /// </summary>
        private void doOpenFileFolder(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Functions.createAppCopyFolder());
        }

        /// <summary>
        /// Required by ISwitchable. The state passed on a switch is ignored, so this screen takes
        /// nothing from the page that opens it.
        /// </summary>
        public void UtilizeState(object state)
        {
        }

        /// <summary>
        /// Aborts a running import when the dispatcher starts shutting down, so the foreground
        /// worker does not keep the process alive once the UI is gone. The ThreadAbortException is
        /// raised inside the worker; the catches here log only what the Abort call itself throws.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            try
            {
                if (mImportThread != null)
                {
                    mImportThread.Abort();
                    mImportThread = null;
                }
            }
            catch (ThreadAbortException Exp)
            {
                //攔截ThreadAbortException例外錯誤
                Logger.e(Exp.Message);
            }
            catch (Exception Exp)
            {
                //攔截ThreadAbortException例外錯誤
                Logger.e(Exp.Message);
            }
        }

        /// <summary>
        /// Undoes what construction and import attached. The static TestType event and the
        /// dispatcher's ShutdownStarted event would otherwise keep references to this control after
        /// it leaves the screen. It then aborts any import thread still stored and clears the
        /// field.
        /// </summary>
        private void doWindowUnload(object sender, RoutedEventArgs e)
        {
            try
            {
                TestType.didProcessImportData -= didProcessData;
                this.Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
                if (mImportThread != null)
                {
                    mImportThread.Abort();
                    mImportThread = null;
                }
            }
            catch (ThreadAbortException Exp)
            {
                //攔截ThreadAbortException例外錯誤
                Logger.e(Exp.Message);
            }
            catch (Exception Exp)
            {
                //攔截ThreadAbortException例外錯誤
                Logger.e(Exp.Message);
            }
        }


    }
}
