/*
 * Shows a progress window while report rows are written into a new Excel workbook. exportToExcel
 * parses the header and the data rows out of the report HTML on the calling thread. It then starts
 * a worker thread that drives Excel through COM late binding, pushes each row's percent to the bar
 * through the Dispatcher, saves the book as CSV or .xls by the file's extension and quits Excel.
 * Only when that is done, failed or not, does the worker close the window and show the result box
 * on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BatteryTester_BT1100.Views
{
    /// <summary>
    /// ExportToExcelProgressBarWindow.xaml 的互動邏輯: writes the report rows into Excel
    /// </summary>
    public partial class ExportToExcelProgressBarWindow : Window
    {
        // Excel的XlFileFormat: xlCSV, xlExcel8 (.xls)
        const int XL_CSV = 6;
        const int XL_EXCEL8 = 56;

        public ExportToExcelProgressBarWindow()
        {
            InitializeComponent();
            Lab_PleaseWait.Content = Translator.getCurrentValue("resLoading");
        }

        /// <summary>
        /// The header labels, then each row's first Constance.TEST_REPORT_COLUMN_NUMBER cells, are
        /// written into Excel by late binding on a worker thread, which moves the bar per row.
        /// </summary>
        public void exportToExcel(string sFileName, string sHtml)
        {
            List<string[]> listRows = new List<string[]>();
            // Without the Singleline option the match stays on one line; if no header is found,
            // the empty match gives an empty first row.
            listRows.Add(getCells(Regex.Match(sHtml, @"<tr class=""blackBG w01"">.*<dhcbreak />", RegexOptions.IgnoreCase).Value));
            // The lazy .*? ends each row at its own </tr>.
            foreach (Match m in Regex.Matches(sHtml, @"<tr id=""\d{4}"">.*?</tr>"))
            {
                listRows.Add(getCells(m.Value));
            }

            Thread objExportThread = new Thread(() =>
            {
                dynamic objExcel = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
                string sMessage = Translator.getCurrentValue("resExportSucceed");
                string sTitle = Translator.getCurrentValue("resExportSucceedTitle");
                MessageBoxImage emIcon = MessageBoxImage.Information;
                try
                {
                    // Keeps Excel from stopping on a prompt, such as the one for overwriting an
                    // existing file.
                    objExcel.DisplayAlerts = false;
                    dynamic objBook = objExcel.Workbooks.Add();
                    dynamic objSheet = objBook.Worksheets[1];
                    for (int iRow = 0; iRow < listRows.Count; iRow++)
                    {
                        for (int iColumn = 0; iColumn < listRows[iRow].Length; iColumn++)
                        {
                            // Excel cells are 1-based: listRows[0][0] goes to A1.
                            objSheet.Cells[iRow + 1, iColumn + 1].Value = listRows[iRow][iColumn];
                        }
                        // The header counts as a row: with a header and three data rows the bar
                        // reads 25, 50, 75, 100.
                        int iPercent = (iRow + 1) * 100 / listRows.Count;
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { ExportProgressBar.Value = iPercent; }));
                    }
                    objBook.SaveAs(sFileName, sFileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? XL_CSV : XL_EXCEL8);
                    objBook.Close(false);
                }
                catch (Exception ex)
                {
                    Logger.e("export failed, reason = " + ex.Message);
                    sMessage = ex.Message;
                    sTitle = Translator.getCurrentValue("resErrorDialogTitle");
                    emIcon = MessageBoxImage.Error;
                }
                finally
                {
                    // This is in finally, so the Excel process is ended after a failure too.
                    objExcel.Quit();
                }

                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    this.Close();
                    MessageBox.Show(sMessage, sTitle, MessageBoxButton.OK, emIcon);
                }));
            });
            objExportThread.Start();
        }

        /// <summary>
        /// A cell's text without its tags; for the note cell, its input's value.
        /// </summary>
        private static string[] getCells(string sRow)
        {
            MatchCollection objCells = Regex.Matches(sRow, "<td>(.*?)</td>");
            string[] arrCells = new string[Math.Min(objCells.Count, Constance.TEST_REPORT_COLUMN_NUMBER)];
            for (int i = 0; i < arrCells.Length; i++)
            {
                // The note cell's text sits in its input's value attribute, so that is taken;
                // other cells lose their tags, which leaves the checkbox cell empty.
                Match objNote = Regex.Match(objCells[i].Groups[1].Value, @"class=""note""[^>]*value=""([^""]*)""");
                string sText = objNote.Success ? objNote.Groups[1].Value : Regex.Replace(objCells[i].Groups[1].Value, "<[^>]+>", "");
                // Decoding undoes the HTML encoding that editDataByArray puts on a note.
                arrCells[i] = WebUtility.HtmlDecode(sText).Trim();
            }
            return arrCells;
        }
    }
}
