/*
 * Shows one test type's battery report, an HTML page, in an embedded WebBrowser, and lets the user
 * search, edit, delete, print and export its rows. The constructor builds the report with the
 * theme's header row, localized column labels and the image path. It writes that report to the
 * save folder, and a worker thread navigates the browser to the file behind a loading mask that
 * LoadCompleted removes. Page script calls back through an ObjectForScriptingHelper to edit or
 * delete data and to keep focus and caret state. Search, print and export cut rows out of the HTML
 * with regexes; sHtml and sSearchHtml hold the page text, and bIsSearchMode picks which one print
 * and export start from, while the row selection is read from the live page's checkboxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BatteryTester_BT1100.DeviceDataConverter;

namespace BatteryTester_BT1100.Views
{
    /// <summary>
    /// ViewBatteryDataDetailWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ViewBatteryDataDetailWindow : Window
    {
        /// <summary>
        /// Progress window for the latest Excel export; a new one is created for each Excel export.
        /// </summary>
        private ExportToExcelProgressBarWindow showBarWindow = null;
        /// <summary>
        /// Report HTML as this window last built it: set by the constructor, by deletes, by a
        /// non-search export and by a search after an edit.
        /// </summary>
        private string sHtml = null;
        /// <summary>
        /// HTML of the last search result, or sHtml after an empty search; print and export start
        /// from it while bIsSearchMode is true.
        /// </summary>
        private string sSearchHtml = null;
        private TestType iReportType;
        /// <summary>
        /// Set by every edit from the page, even one that fails; doSearchHTML clears it after
        /// reloading the report.
        /// </summary>
        private bool bIsModify = false;
        private bool bIsSearchMode = false;
        /// <summary>
        /// Marks that the current export went to Excel, so the success box is skipped once and the
        /// flag is cleared.
        /// </summary>
        private bool isExportExcel = false;

        /// <summary>
        /// Read only by didDeleteData, which casts it to ViewBatteryDataWindow when no rows remain.
        /// </summary>
        public UserControl uiControl = null;

        /// <summary>
        /// Focus and caret state kept on the C# side for the page script, so the values outlive any
        /// reload of the page.
        /// </summary>
        private string focusingID;
        private int focusingCursorPos;
        private bool bMutexCreated = false;
        /// <summary>
        /// Held for the window's whole life; clearMutex disposes it and sets the field to null.
        /// </summary>
        private Mutex objMutex;

        public ViewBatteryDataDetailWindow(TestType testType)
        {
            // A named mutex per test type lets only one of these windows per type own the name.
            // bMutexCreated is true only when this call created it, and canUse() reports it.
            objMutex = new Mutex(false, "ViewBatteryDataDetailWindow" + testType.ToString(), out bMutexCreated);

            // Named controls exist only after InitializeComponent, so every control access comes
            // after it.
            InitializeComponent();

            Lab_title.Content = "[ " + Translator.getCurrentValue("title_testList") + " ]";
            SearchText.Text = Translator.getCurrentValue("resSearch");
            lbLoading.Content = Translator.getCurrentValue("resLoading");

            // All five image buttons share the same three handlers, which tell them apart by
            // sender.
            btnExportReport.MouseEnter += btnMouseEnter;
            btnExportReport.MouseLeave += btnMouseLeave;
            btnExportReport.MouseLeftButtonDown += btnMouseDown;

            btnPrintReport.MouseEnter += btnMouseEnter;
            btnPrintReport.MouseLeave += btnMouseLeave;
            btnPrintReport.MouseLeftButtonDown += btnMouseDown;

            btnSearch.MouseEnter += btnMouseEnter;
            btnSearch.MouseLeave += btnMouseLeave;
            btnSearch.MouseLeftButtonDown += btnMouseDown;

            ClearSearch.MouseEnter += btnMouseEnter;
            ClearSearch.MouseLeave += btnMouseLeave;
            ClearSearch.MouseLeftButtonDown += btnMouseDown;

            btnDeleteReport.MouseEnter += btnMouseEnter;
            btnDeleteReport.MouseLeave += btnMouseLeave;
            btnDeleteReport.MouseLeftButtonDown += btnMouseDown;

            SearchText.BorderBrush = null;

            // Order matters: the converted report is saved to the file under saveFileName here,
            // and SetHtml() at the end navigates to that file.
            iReportType = testType;
            sHtml = iReportType.getReportHTML();
            BatteryTester_BT1100.DeviceCommand.Command.copyHtmlImageIfNeed();
            sHtml = ConvertColumnsName(sHtml, true);
            // Calls from page script reach this window through the helper's events: delete, edit,
            // and saving or reading the focused id and caret position.
            ObjectForScriptingHelper objForScriptHelper = new ObjectForScriptingHelper();
            objForScriptHelper.didDeleteData += new ObjectForScriptingHelper.didDeleteDataByArray(didDeleteData);
            objForScriptHelper.didEditData += new ObjectForScriptingHelper.didEditDataWithString(didEditData);
            objForScriptHelper.saveTextID += saveTextID;
            objForScriptHelper.getTextID += getTextID;
            objForScriptHelper.saveCursorPos += saveCursorPos;
            objForScriptHelper.getCursorPos += getCursorPos;

            // The constructor runs on the UI thread, so this Invoke runs inline before SetHtml
            // starts the loading thread.
            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() => {
                wbResultView.ObjectForScripting = objForScriptHelper;

            }));

            SetHtml();
        }

        /// <summary>
        /// Turns raw report or theme HTML into displayable HTML: header row taken from the theme,
        /// image path filled in, placeholders replaced by localized labels, and the result saved to
        /// disk when saveOrNot is true.
        /// </summary>
        private string ConvertColumnsName(string theHtml, bool saveOrNot)
        {
            // The pattern has no Singleline option, so .* stops at a line end: the header row
            // through <dhcbreak /> must sit on one line.
            string tableTitleFixedPattern = @"<tr class=""blackBG w01"">.*<dhcbreak />";
            Regex fixedRegex = new Regex(tableTitleFixedPattern, RegexOptions.IgnoreCase);

            MatchCollection fixedMatchs = fixedRegex.Matches(theHtml);

            // Indexing the first match throws when the HTML has no such header; the exception goes
            // to the caller.
            string strFixedTitle = fixedMatchs[0].ToString();


            MatchCollection sampleMatchs = fixedRegex.Matches(iReportType.getThemeHTML());
            string strSampleFixedTitle = sampleMatchs[0].ToString();

            // The report's header is replaced by the theme's, so the placeholders handled below
            // come from the theme version.
            theHtml = theHtml.Replace(strFixedTitle, strSampleFixedTitle);

            theHtml = theHtml.Replace("<{$IMAGE_URL}>", Functions.EscapeToCssUrl(Constance.BATTERYTESTER_SAVE_FOLDER) + Functions.EscapeToCssUrl(Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER));

            // Each key carries both braces, so no key occurs inside another: "{$SOH}" is not a
            // substring of "{$PACK_SOH}", and "{$CRANKING_VOLTAGE}" is not one of
            // "{$CRANKING_VOLTAGE_State}". The order of replacement therefore has no effect.
            Dictionary<string, string> columnNames = new Dictionary<string, string>(){
                {"{$SELECT_ALL}", "resColumnSelectAll"},
                {"{$TEST_INFORMATION}", "resColumnTestInformation"},
                {"{$TEST_NO}",      "resColumnNumber"},
                {"{$TEST_TYPE}",    "resColumnTestType"},
                {"{$TEST_MODE}",    "resTestMode"},
                {"{$SYSTEM_VOLTAGE_CHANNEL}",    "resColumnSystemVoltageChannel"},
                {"{$BATTERY_TYPE}",    "resColumnBatteryType"},
                {"{$CCA_RATING}",    "resColumnCCARating"},
                {"{$SET_CCA}",    "resColumnSetCCA"},
                {"{$BATTERY_IN_VEHICLE}",    "resColumnBatteryInVehicle"},
                {"{$BATTERY_CHARGED}",    "resColumnBatteryCharged"},
                {"{$TESTED_VOLT}",    "resColumnTestedVolt"},
                {"{$SOH}",    "resColumnSOH"},
                {"{$SOC}",    "resColumnSOC"},
                {"{$TESTED_CCA}",    "resColumnTestedCCA"},
                {"{$TEST_RESULT}",    "resColumnTestResult"},
                {"{$DATE_TIME}",    "resColumnDateTime"},
                {"{$BATTERY_DATE_TIME}",    "resColumnDateTime"},
                {"{$SYSTEM_DATE_TIME}",    "resColumnDateTime"},
                {"{$CRANKING_VOLTAGE_State}",    "resColumnCrankingResult"},
                {"{$CRANKING_VOLTAGE}",    "resColumnCrankingVolt"},
                {"{$CRANKING_TIME}",    "resColumnCrankingTime"},
                {"{$LOAD_OFF_VOLTAGE_State}",    "resColumnLoadOffResult"},
                {"{$LOAD_OFF_VOLTAGE}",    "resColumnLoadOffVolt"},
                {"{$RIPPLE_VOLTAGE_State}",    "resColumnRippleResult"},
                {"{$RIPPLE_VOLTAGE}",    "resColumnRippleVolt"},
                {"{$LOAD_ON_VOLTAGE_State}",    "resColumnLoadOnResult"},
                {"{$LOAD_ON_VOLTAGE}",    "resColumnLoadOnVolt"},
                {"{$DISEL_CHECK}",    "resColumnDiselCheck"},
                {"{$PACK_BATTERY_CHARGED}",    "resColumnPackBatteryCharged"},
                {"{$PACK_TESTED_VOLT}",    "resColumnPackTestedVolt"},
                {"{$CONNECTION_RESULT}",    "resColumnConnectionResult"},
                {"{$PACK_TEST_DATE_TIME}",    "resColumnPackTestTime"},
                {"{$PACK_TEST_DATA}",    "resTestData"},
                {"{$PACK_BATTERY_TYPE}",    "resColumnBatteryType"},
                {"{$PACK_CCA_RATING}",    "resColumnCCARating"},
                {"{$PACK_SET_CCA}",    "resColumnSetCCA"},
                {"{$PACK_DATA_BATTERY_CHARGED}",    "resColumnBatteryCharged"},
                {"{$PACK_SOH}",    "resColumnSOH"},
                {"{$PACK_SOC}",    "resColumnSOC"},
                {"{$PACK_IR}",    "resColumnIR"},
                {"{$PACK_TEST_CCA}",    "resColumnTestedCCA"},
                {"{$PACK_TEMP}",    "resColumnTempC"},
                {"{$PACK_TEST_RESULT}",    "resColumnTestResult"},
                {"{$GROUP_INFO}",    "resColumnGroupInfo"},
                {"{$NUMBER_OF_TEST_DATA}",    "resTestData"},
                {"{$TRUCK_TESTED_VOLT}",    "resColumnTestedVolt"},
                {"{$TRUCK_SOH}",    "resColumnSOH"},
                {"{$TRUCK_SOC}",    "resColumnSOC"},
                {"{$TRUCK_IR}",    "resColumnIR"},
                {"{$TRUCK_TESTED_CCA}",    "resColumnTestedCCA"},
                {"{$TRUCK_TEMP}",    "resColumnTempC"},
                {"{$TRUCK_TEST_RESULT}",    "resColumnTestResult"}

            };

            // Several placeholders share one resource key, such as the three date-time columns;
            // each occurrence of every key is replaced.
            foreach (var columnName in columnNames)
            {
                theHtml = theHtml.Replace(columnName.Key, Translator.getCurrentValue(columnName.Value));
            }

            if (saveOrNot)
            {
                // This is the file that SetHtml() and LoadingHtmlFileThread navigate to.
                TestType.saveTxtFile(Constance.BATTERYTESTER_SAVE_FOLDER + iReportType.saveFileName, theHtml);
            }

            return theHtml;
        }

        /// <summary>
        /// Shows an HTML string; a worker thread does the mask handshake so the UI thread stays
        /// free to draw the mask.
        /// </summary>
        private void SetHtml(string sHtml)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(LoadingHtmlThread));
            thread.Start(sHtml);
        }

        /// <summary>
        /// Reloads the page from the saved report file, following the same mask steps as the string
        /// overload.
        /// </summary>
        private void SetHtml()
        {
            Thread thread = new Thread(new ThreadStart(LoadingHtmlFileThread));
            thread.Start();
        }

        /// <summary>
        /// Runs on a worker thread: it hides the browser and shows the mask, waits until the mask
        /// reads Visible, then queues the navigation.
        /// </summary>
        private void LoadingHtmlThread(object html)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() => {
                wbResultView.Visibility = Visibility.Hidden;
                LoadingMask.Visibility = Visibility.Visible;
            }));

            // Each check is a synchronous Invoke; the loop polls every 10 ms until the mask reads
            // Visible.
            while (Dispatcher.Invoke(() => LoadingMask.Visibility) == Visibility.Hidden)
            {
                Thread.Sleep(10);
            }

            // Background priority is below Render, so the dispatcher draws the mask before
            // navigation starts; wbResultView_LoadCompleted later swaps the two back.
            Dispatcher.Invoke(DispatcherPriority.Background, new System.Action(() => {

                wbResultView.NavigateToString((string)html);
            }));

        }

        /// <summary>
        /// Same steps as LoadingHtmlThread, except that the browser navigates to the file that
        /// ConvertColumnsName saved.
        /// </summary>
        private void LoadingHtmlFileThread()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() => {
                wbResultView.Visibility = Visibility.Hidden;
                LoadingMask.Visibility = Visibility.Visible;
            }));

            while (Dispatcher.Invoke(() => LoadingMask.Visibility) == Visibility.Hidden)
            {
                Thread.Sleep(10);
            }

            Dispatcher.Invoke(DispatcherPriority.Background, new System.Action(() => {
                // The Uri is built from the save folder path plus file name, so that path must
                // form an absolute file path.
                wbResultView.Navigate(new Uri(Constance.BATTERYTESTER_SAVE_FOLDER + iReportType.saveFileName));
            }));
        }

        /* Data 뮤텍스 처리 코드 */
        public void clearMutex()
        {
            // The mutex is never owned, so it is disposed without ReleaseMutex; the name is free
            // again once its last handle is closed.
            objMutex?.Dispose();
            objMutex = null;
        }

        public bool canUse()
        {
            return bMutexCreated;
        }

        /// <summary>
        /// Hover state: binds each button's Image.Source to its localized "_hover" image; any
        /// failure is only logged.
        /// </summary>
        private void btnMouseEnter(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnExportReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_exportNEO_hover").SetBinding(btnExportReport, Image.SourceProperty);
                }
                if (sender == btnPrintReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_printNEO_hover").SetBinding(btnPrintReport, Image.SourceProperty);
                }
                if (sender == btnSearch)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_search_hover").SetBinding(btnSearch, Image.SourceProperty);
                }
                if (sender == ClearSearch)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_searchReset_hover").SetBinding(ClearSearch, Image.SourceProperty);
                }
                if (sender == btnDeleteReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_delete_hover1").SetBinding(btnDeleteReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Mouse-leave state: restores each button's normal localized image.
        /// </summary>
        private void btnMouseLeave(object sender, EventArgs e)
        {
            try
            {
                if (sender == btnExportReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_exportNEO").SetBinding(btnExportReport, Image.SourceProperty);
                }
                if (sender == btnPrintReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_printNEO").SetBinding(btnPrintReport, Image.SourceProperty);
                }
                if (sender == btnSearch)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_search").SetBinding(btnSearch, Image.SourceProperty);
                }
                if (sender == ClearSearch)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_searchReset").SetBinding(ClearSearch, Image.SourceProperty);
                }
                if (sender == btnDeleteReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_delete1").SetBinding(btnDeleteReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }

        /// <summary>
        /// Pressed state: shows the "_msover" image; only mouse-leave changes it back, mouse-up
        /// does not.
        /// </summary>
        private void btnMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender == btnExportReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_exportNEO_msover").SetBinding(btnExportReport, Image.SourceProperty);
                }
                if (sender == btnPrintReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_printNEO_msover").SetBinding(btnPrintReport, Image.SourceProperty);
                }
                if (sender == btnSearch)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_search_msover").SetBinding(btnSearch, Image.SourceProperty);
                }
                if (sender == ClearSearch)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_searchReset_msover").SetBinding(ClearSearch, Image.SourceProperty);
                }
                if (sender == btnDeleteReport)
                {
                    new WPFLocalizeExtension.Extensions.LocImageExtension("ResourceAssembly:ResTexts:btn_delete_msover1").SetBinding(btnDeleteReport, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }
    #region js call c#
    public void saveTextID(string id)
        {
            focusingID = id;
        }

        public string getTextID()
        {
            return focusingID;
        }

        public void saveCursorPos(int cursorPos)
        {
            focusingCursorPos = cursorPos;
        }

        public int getCursorPos()
        {
            return focusingCursorPos;
        }

        /// <summary>
        /// Called from page script with a row index and new value; the change is handed to the
        /// report type, and a failure is only logged.
        /// </summary>
        public void didEditData(string sIndex, string sValue)
        {
            if (!iReportType.editDataByArray(sIndex, sValue))
            {
                Logger.i("insert data error ");
            }
            // Set even on failure, so the next search rereads the report and sees any stored
            // edits.
            bIsModify = true;
        }
        /// <summary>
        /// Reverses UTF-16 code units, so a surrogate pair comes out in swapped order.
        /// </summary>
        static string ReverseString(string text)
        {
            char[] chars = text.ToCharArray();
            Array.Reverse(chars);

            return new String(chars);
        }

        /// <summary>
        /// XORs two strings of '0'/'1' digits after left-padding both with zeros to one length,
        /// e.g. "101" and "11" become "101" and "011", giving "110".
        /// </summary>
        private string XorBins(string bin1, string bin2)
        {
            int max = Math.Max(bin1.Length, bin2.Length);

            string ret = "";
            bin1 = bin1.PadLeft(max, '0');
            bin2 = bin2.PadLeft(max, '0');

            // Leading zeros stay in the result: "11" XOR "11" gives "00", not "".
            for (int i = 0; i < max; i++) ret += (bin1[i] == bin2[i] ? '0' : '1');

            return ret;
        }
        /// <summary>
        /// Writes the value's two's-complement bytes most significant first; only the top byte is
        /// unpadded. For example, 5 gives "101", 256 gives "1" then "00000000", and -1 gives
        /// "11111111".
        /// </summary>
        public string BigIntToBinaryString(BigInteger bigint)
        {
            // ToByteArray is little-endian, so the walk starts at the last index and moves down.
            var bytes = bigint.ToByteArray();
            int idx = bytes.Length - 1;

            // Create a StringBuilder having appropriate capacity.
            var base2 = new StringBuilder(bytes.Length * 8);

            // Convert first byte to binary.
            var binary = Convert.ToString(bytes[idx], 2);

            base2.Append(binary);

            // Append remaining bytes in binary.
            for (idx--; idx >= 0; idx--)
            {
                // Each lower byte is padded to eight digits so that place values stay correct.
                base2.Append(Convert.ToString(bytes[idx], 2).PadLeft(8, '0'));
            }

            return base2.ToString();
        }

        /// <summary>
        /// Deletes rows through the report type and shows the HTML it returns. It runs both from
        /// doDeleteClick and from page script.
        /// </summary>
        public void didDeleteData(string[] selectedIndex)
        {
            // Script passes the ids of the checked rows.
            sHtml = iReportType.deleteDataByArray(selectedIndex);
            // A row-number cell holds exactly four digits, e.g. "<td>0012</td>". No match means no
            // rows remain.
            string indexCellPattern = @"<td>(\d){4}</td>";
            Regex indexCellRegex = new Regex(indexCellPattern, RegexOptions.IgnoreCase);

            MatchCollection indexCells = indexCellRegex.Matches(sHtml);
            if (indexCells.Count == 0)
            {
                // uiControl must have been set to a ViewBatteryDataWindow before any delete,
                // otherwise the cast fails.
                // After the last row is deleted, the parent window regenerates the HTML file.
                ((ViewBatteryDataWindow)this.uiControl).doCheckFileExists(); // HTML 파일 재 생성
                wbResultView.NavigateToString(sHtml);

            }
            else
            {
                try
                {
                    // Any failure here goes only to the console; the page stays as it was.
                    wbResultView.NavigateToString(sHtml);
                }
                catch (Exception e)
                {
                    Console.WriteLine("XXX" + e.Message);
                }
            }
        }

        /// <summary>
        /// Called through the mask window's didPrint event once the user confirms, and runs the
        /// page's doPrint script in the second browser.
        /// </summary>
        public void doAgreePrintClick()
        {
            try
            {
                // InvokeScript needs a loaded document, so doPrintClick navigates wbResultView2
                // before the dialog opens.
                wbResultView2.InvokeScript("doPrint");
            }
            catch (Exception e)
            {
                Logger.e("print failed, reason = " + e.Message);
            }
        }

        /// <summary>
        /// Builds the print page from the checked rows, loads it into the second browser, then
        /// waits on a modal mask window whose didPrint event runs the actual print.
        /// </summary>
        private void doPrintClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string theHtml;
                if (bIsSearchMode)
                {
                    theHtml = sSearchHtml;
                }
                else
                {
                    // Outside search mode the report is reread and converted, without saving, so
                    // stored edits are printed.
                    theHtml = ConvertColumnsName(iReportType.getReportHTML(), false);
                }

                theHtml = doGetSelectedHtml(theHtml);
                // This sentinel string is how doGetSelectedHtml signals that no row was checked;
                // it has already shown the warning.
                if (theHtml == "No data was selected")
                {
                    return;
                }
                wbResultView2.NavigateToString(theHtml);

                MaskWindow uiMaskWindow = new MaskWindow();
                uiMaskWindow.didPrint += doAgreePrintClick;
                uiMaskWindow.Owner = this;
                uiMaskWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // ShowDialog blocks until the mask window closes, and printing happens inside it
                // through doAgreePrintClick.
                uiMaskWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.e("print failed, reason = " + ex.Message);
            }
        }
        /// <summary>
        /// Exports the checked rows to HTML, Excel or PDF at a path chosen in a save dialog; any
        /// exception is logged, not shown.
        /// </summary>
        private void doExportListClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string theHtml = null;
                // The report type's column count goes into a shared Constance field before any
                // export branch runs.
                Constance.TEST_REPORT_COLUMN_NUMBER = iReportType.columnNumber;
                // In search mode the last search result is exported and sHtml is left unchanged.
                if (bIsSearchMode)
                {
                    theHtml = sSearchHtml;
                }
                else
                {
                    // The report is reloaded so that edits made on the page are exported, with its
                    // labels and image path as the page shows them.
                    sHtml = ConvertColumnsName(iReportType.getReportHTML(), false);
                    theHtml = sHtml;
                }

                // The sentinel check below stops the export before the save dialog when nothing is
                // checked.
                theHtml = doGetSelectedHtml(theHtml);
                if (theHtml == "No data was selected")
                {
                    return;
                }

                using (System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog())
                {
                    string sPrevFilePath = null;
                    // The last export path is read from a record file under the application folder
                    // and used only to pick the dialog's starting directory.
                    string fullPath = Functions.createApplicationFolder() + Constance.PREV_EXPORT_FILE_PATH_RECORD;
                    if (File.Exists(fullPath))
                    {
                        // 불러온 파일 있으면 
                        sPrevFilePath = File.ReadAllText(fullPath);
                    }

                    sfd.Title = Translator.getCurrentValue("resSpecifyFileTitle");
                    sfd.Filter = Constance.EXPORT_FILE_EXT;
                    sfd.FilterIndex = 1;

                    if (sPrevFilePath != null)
                        sfd.InitialDirectory = Path.GetDirectoryName(sPrevFilePath);

                    // The dialog opens with this literal default name; OverwritePrompt makes it
                    // ask before replacing an existing file.
                    sfd.FileName = "file name";
                    sfd.OverwritePrompt = true;

                    if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // FilterIndex is 1-based and follows the order of
                        // Constance.EXPORT_FILE_EXT. Here 1 means HTML, 2 and 3 mean Excel, and
                        // 4 means PDF.
                        if (sfd.FilterIndex == 2 || sfd.FilterIndex == 3)
                        {
                            // A null type means no Excel COM registration exists, so a message is
                            // shown and the export stops.
                            Type excelType = Type.GetTypeFromProgID("Excel.Application");
                            if (excelType == null)
                            {
                                string strCaption = Translator.getCurrentValue("resNoInstalledExcelTitle");
                                string strText = Translator.getCurrentValue("resNoInstalledExcel");
                                MessageBox.Show(strText, strCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                Console.WriteLine("No Excel Installed");
                                return;
                            }

                            // Version 얻어오기: the COM type only names mscorlib's version, so the
                            // installed Excel's comes from its CurVer, e.g. "Excel.Application.16"
                            string strVersion = (string)Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Excel.Application\CurVer").GetValue("");
                            string strFind = "Excel.Application.";
                            // Two characters are taken after the prefix, so "Excel.Application.16"
                            // gives "16". A one-digit version makes Substring throw, and the outer
                            // catch logs it.
                            strVersion = strVersion.Substring(strVersion.IndexOf(strFind) + strFind.Length, 2);
                            int numVersion = Convert.ToInt32(strVersion);
                            // The Excel export stops when the version is below
                            // Constance.availableExcelVersion.
                            if (numVersion < Constance.availableExcelVersion)
                            {
                                string strCaption = Translator.getCurrentValue("resExcelVersionTooOldTitle");
                                string strText = Translator.getCurrentValue("resExcelVersionTooOld");
                                MessageBox.Show(strText, strCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                Console.WriteLine("Currently Excel Version too old");
                                return;
                            }
                            if (String.IsNullOrEmpty(theHtml)) // Html 이 비어 있을 경우 (Excel Hang 상황 방지)
                            {
                                string strTitle = Translator.getCurrentValue("resInfoDialogTitle");
                                string strText = Translator.getCurrentValue("resDeviceNoData");
                                MessageBox.Show(strText, strTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }

                            // The progress window is shown topmost before exportToExcel is called
                            // with the chosen path and the filtered HTML.
                            showBarWindow = new ExportToExcelProgressBarWindow();
                            showBarWindow.Topmost = true;
                            showBarWindow.Show();
                            showBarWindow.exportToExcel(sfd.FileName, theHtml);
                            isExportExcel = true;
                        }
                        else if (sfd.FilterIndex == 1)
                        {
                            if (String.IsNullOrEmpty(theHtml)) // Html 이 비어 있을 경우 (Excel Hang 상황 방지)
                            {
                                string strTitle = Translator.getCurrentValue("resInfoDialogTitle");
                                string strText = Translator.getCurrentValue("resDeviceNoData");
                                MessageBox.Show(strText, strTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }
                            // The HTML export writes the filtered page text to the chosen file as
                            // is.
                            System.IO.File.WriteAllText(sfd.FileName, theHtml);
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(theHtml)) // Html 이 비어 있을 경우 (Excel Hang 상황 방지)
                            {
                                string strTitle = Translator.getCurrentValue("resInfoDialogTitle");
                                string strText = Translator.getCurrentValue("resDeviceNoData");
                                MessageBox.Show(strText, strTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }

                            // Pechkin renders the HTML string to PDF bytes in memory, and those
                            // bytes are then written to the chosen file.
                            var converter = new Pechkin.SimplePechkin(new Pechkin.GlobalConfig());
                            var pdfBuf = converter.Convert(theHtml);
                            System.IO.File.WriteAllBytes(sfd.FileName, pdfBuf);
                        }
                        // Only HTML and PDF exports show the success box; after an Excel export
                        // the flag is reset for the next export.
                        if (isExportExcel)
                        {
                            isExportExcel = false;
                        }
                        else
                        {
                            MessageBox.Show(Translator.getCurrentValue("resExportSucceed") + "      ", Translator.getCurrentValue("resExportSucceedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Clears the box on focus only when it holds exactly "search.."; any other text, including
        /// the translated prompt set in the constructor, stays.
        /// </summary>
        private void doSearchTextFocus(object sender, RoutedEventArgs e)
        {
            if (SearchText.Text == "search..")
            {
                SearchText.Text = "";
            }
        }

        /// <summary>
        /// Filters rows by text. An empty box restores the full report. Otherwise the rows that
        /// contain the text are put into the theme page, which becomes the search result.
        /// </summary>
        private void doSearchHTML(object sender, RoutedEventArgs e)
        {
            // After an edit, sHtml is reread from the report so the search sees the stored values.
            if (bIsModify)
            { // 재 갱신
                sHtml = iReportType.getReportHTML();
                bIsModify = false;
            }

            // An empty search shows sHtml and copies it to sSearchHtml, leaving search mode off.
            if (SearchText.Text.Length == 0)
            {
                SetHtml(sHtml);
                sSearchHtml = sHtml;
                bIsSearchMode = false;
            }
            else
            {
                // Each match is a row's opening "<tr id" tag plus the next htmlITAG tag ends, so
                // only that stretch of each row is searched and copied.
                string trPattern = @"<tr id[^>]+>([^>]+>){" + iReportType.htmlITAG + "}";
                Regex trMatchs = new Regex(trPattern, RegexOptions.IgnoreCase);
                string sampleHtml = iReportType.getThemeHTML();

                StringBuilder replacer = new StringBuilder("");
                sampleHtml = sampleHtml.Replace("<{$IMAGE_URL}>", Functions.EscapeToCssUrl(Constance.BATTERYTESTER_SAVE_FOLDER) + Functions.EscapeToCssUrl(Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER));

                foreach (Match m in trMatchs.Matches(sHtml))
                {
                    // Escaping makes the text literal and case-insensitive: "12.5" becomes "12\.5"
                    // and does not match "1205".
                    string pattern = Regex.Escape(SearchText.Text);
                    Regex rgx = new Regex(pattern, RegexOptions.IgnoreCase);
                    if (rgx.Matches(m.ToString()).Count > 0)
                    {
                        replacer.Append(m.ToString());
                    }
                }
                // clear temp html
                GC.Collect();

                // The matching rows fill the theme's content slot, and the page is then converted
                // without being saved, so the file used by SetHtml() keeps the full report.
                sampleHtml = sampleHtml.Replace("<{$CONTENT}>", replacer.ToString());
                sampleHtml = ConvertColumnsName(sampleHtml, false);

                SetHtml(sampleHtml);
                sSearchHtml = sampleHtml;
                bIsSearchMode = true;
            }
        }

        /// <summary>
        /// Enter in the search box runs the same search as the button; the arguments passed are not
        /// read.
        /// </summary>
        private void doSearchTextDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                doSearchHTML(btnSearch, null);
            }
        }

        /// <summary>
        /// Clears the box and reloads the full report from the saved file, leaving search mode off.
        /// </summary>
        private void doClearSearch(object sender, MouseButtonEventArgs e)
        {
            SearchText.Text = "";
            SetHtml();
            bIsSearchMode = false;
        }

        /// <summary>
        /// Collects the element ids of checked "cbdelete" boxes in the live page, asks for a Yes/No
        /// confirmation, then deletes those rows.
        /// </summary>
        private void doDeleteClick(object sender, MouseButtonEventArgs e)
        {
            List<string> arrSelectedIndex = new List<string>();

            // The selection comes from the browser's current DOM, not from sHtml, so checkbox
            // states set on the page count.
            mshtml.HTMLDocument doc = (mshtml.HTMLDocument)wbResultView.Document;
            mshtml.IHTMLElementCollection elementsInTag = doc.getElementsByName("cbdelete");
            for (int i = 0; i < elementsInTag.length; i++)
            {
                var element = ((mshtml.IHTMLOptionButtonElement)(elementsInTag.item(i)));

                if (element.@checked)
                {
                    arrSelectedIndex.Add(((mshtml.IHTMLElement)(elementsInTag.item(i))).id);
                }
            }

            // With nothing checked, a warning is shown and nothing is deleted.
            if (arrSelectedIndex.Count == 0)
            {
                MessageBox.Show(Translator.getCurrentValue("resNoDataWasSelected"), Translator.getCurrentValue("resNoticeDialogTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                string strCaption = Translator.getCurrentValue("resNoticeDialogTitle");
                string strText = Translator.getCurrentValue("resDeleteDataMessage");
                MessageBoxResult result = MessageBox.Show(strText, strCaption, MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    didDeleteData(arrSelectedIndex.ToArray());
                }
            }
        }

        /// <summary>
        /// Keeps only the rows that are checked on the live page and returns the filtered HTML, or
        /// the sentinel "No data was selected" after a warning.
        /// </summary>
        private string doGetSelectedHtml(string theHtml)
        {
            List<string> arrSelectedIndex = new List<string>();

            // This list gathers ids of the unchecked boxes, the rows to drop. For example, 0001
            // checked and 0002 unchecked gives ["0002"], so only row 0001 is kept.
            mshtml.HTMLDocument doc = (mshtml.HTMLDocument)wbResultView.Document;
            mshtml.IHTMLElementCollection elementsInTag = doc.getElementsByName("cbdelete");
            for (int i = 0; i < elementsInTag.length; i++)
            {
                var element = ((mshtml.IHTMLOptionButtonElement)(elementsInTag.item(i)));
                if (!element.@checked)
                {
                    arrSelectedIndex.Add(((mshtml.IHTMLElement)(elementsInTag.item(i))).id);
                }
            }

            // Every box unchecked, or no boxes at all (0 == 0), counts as nothing selected.
            if (arrSelectedIndex.Count == elementsInTag.length)
            {
                MessageBox.Show(Translator.getCurrentValue("resNoDataWasSelected"), Translator.getCurrentValue("resNoticeDialogTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return "No data was selected";
            }

            StringBuilder replacer = new StringBuilder("");
            // Group 1 is the four-digit row id. A row whose id has no checkbox on the page is not
            // in the list, so it is kept.
            string trPattern = @"<tr id=""(\d{4})"">([^>]+>){" + iReportType.htmlITAG + "}";
            Regex trMatchs = new Regex(trPattern, RegexOptions.IgnoreCase);

            foreach (Match m in trMatchs.Matches(theHtml))
            {
                // The kept row text is the opening tag plus htmlITAG tag ends, the same slice that
                // search uses.
                if (!arrSelectedIndex.Contains(m.Groups[1].Value))
                {
                    replacer.Append(m.Groups[0].Value);
                }
            }

            // Greedy .* without Singleline covers everything from the first row tag to the last
            // "</tr>" on a line, so rows written on one line are replaced as one block by the kept
            // rows.
            string trTotalPattern = @"(<tr id="".{4}"">.*</tr>)";
            // clear temp html
            GC.Collect();

            theHtml = Regex.Replace(theHtml, trTotalPattern, replacer.ToString());

            return theHtml;
        }
    #endregion

        /// <summary>
        /// On close, the browser is disposed first, then memory is collected, then clearMutex
        /// releases the per-type name.
        /// </summary>
        private void doWindowClose(object sender, EventArgs e)
        {
            wbResultView.Dispose();
            GC.Collect();
            // Disposes the mutex, the same as clearMutex.
            clearMutex();
        }

        /// <summary>
        /// Ends the loading state that LoadingHtmlThread and LoadingHtmlFileThread began. It fires
        /// after every navigation of wbResultView, including the ones from deletes.
        /// </summary>
        private void wbResultView_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            wbResultView.Visibility = Visibility.Visible;
            LoadingMask.Visibility = Visibility.Hidden;
        }
    }
}
