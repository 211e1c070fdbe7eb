/*
 * Exercises TestType's report handling on files in the per-test save folder: converting records
 * into rows, saving them into a theme, viewing, editing notes, deleting rows, importing an
 * exported page, and the running row index kept in the last-index file. Save builds a report the
 * way the program does, prepending each converted row so that the last record comes first. RowIds
 * lists the four-digit row ids in page order, so tests check both which rows exist and their
 * order. The last test checks every type's row and header against the patterns the detail windows
 * rely on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BatteryTester_BT1100.DeviceDataConverter;
using Xunit;

namespace BatteryTester_BT1100.Tests
{
    public class ReportTests : ProgramTest
    {
        /// <summary>
        /// A type 1 record: the type digit, then 12 values, the last being a date and time.
        /// </summary>
        const string RECORD = "1,12V,CCA,600,550,NO,YES,12.61V,98%,95%,590,GOOD,2026/12/13 10:00";
        static readonly TestType Battery = TestTypeFactory.batteryTest_BT1100;

        /// <summary>Saves the records as Command.Convert2HTMLAndSave does: newest row first, in the theme.</summary>
        private static void Save(TestType type, params string[] arrRecords)
        {
            string sRows = "";
            foreach (string sRecord in arrRecords)
            {
                // Prepending reverses the order: records A, B give rows B then A, so the newest
                // row is on top.
                sRows = type.ConvertRawData(sRecord) + sRows;
            }
            // The rows take the place of the theme's <{$CONTENT}> placeholder before the page is
            // saved.
            type.saveReportToFile(type.getThemeHTML().Replace("<{$CONTENT}>", sRows));
        }

        private static string[] RowIds(string sHtml)
        {
            // Captures only the digits of each row id, in the order the rows appear.
            return Regex.Matches(sHtml, @"<tr id=""(\d{4})"">").Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void View_a_saved_report_and_a_second_save_puts_its_rows_first()
        {
            // The two rows get ids 0001 and 0002 from the running index, and the second save adds
            // 0003.
            Save(Battery, RECORD, RECORD);
            Save(Battery, RECORD.Replace("GOOD", "RECHARGE"));

            string sReport = Battery.getReportHTML();
            Assert.Matches(@"<tr class=""blackBG w01"">.*\{\$TEST_NO\}.*</tr><dhcbreak />", sReport);
            Assert.Equal(new[] { "0003", "0002", "0001" }, RowIds(sReport));
            // The row shows its id, then the 12 values after the type digit; the type digit itself
            // is not a cell.
            Assert.Contains(@"<td>0003</td><td>12V</td><td>CCA</td><td>600</td><td>550</td><td>NO</td><td>YES</td><td>12.61V</td><td>98%</td><td>95%</td><td>590</td><td>RECHARGE</td><td>2026/12/13 10:00</td>", sReport);
            // The index file holds the last id used, 3 after three rows.
            Assert.Equal("LastIndex=3", File.ReadAllText(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.LAST_INDEX_FILE_NAME).Trim());
        }

        [Fact]
        public void Row_index_starts_again_at_1_after_the_data_limit()
        {
            // Setting the stored index to the limit makes the next row wrap round to 0001 instead
            // of limit + 1.
            TestType.saveTxtFile(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.LAST_INDEX_FILE_NAME, "LastIndex=" + Constance.DATA_LIMIT_NUMBER);

            Assert.StartsWith(@"<tr id=""0001"">", Battery.ConvertRawData(RECORD));
        }

        [Fact]
        public void Edit_stores_the_encoded_note_in_that_row_only()
        {
            Save(Battery, RECORD, RECORD);

            // The note goes into row 0001's n0001 input with < and > HTML-encoded, so the value
            // attribute holds it as text.
            Assert.True(Battery.editDataByArray("0001", "AB<1>"));
            string sReport = Battery.getReportHTML();
            Assert.Contains(@"id=""n0001"" value=""AB&lt;1&gt;"" />", sReport);
            // Row 0002's note stays empty.
            Assert.Contains(@"id=""n0002"" value="""" />", sReport);
            // an unknown row, and a type with no saved report
            Assert.False(Battery.editDataByArray("0042", "x"));
            Assert.False(TestTypeFactory.systemTest_BT1100.editDataByArray("0001", "x"));
        }

        [Fact]
        public void Delete_removes_the_given_rows_and_the_report_with_its_last_row()
        {
            Save(Battery, RECORD, RECORD, RECORD);

            // Of rows 0001 to 0003, deleting 0001 and 0003 leaves 0002, both in the returned HTML
            // and in the saved file.
            Assert.Equal(new[] { "0002" }, RowIds(Battery.deleteDataByArray(new[] { "0001", "0003" })));
            Assert.Equal(new[] { "0002" }, RowIds(Battery.getReportHTML()));

            Assert.Empty(RowIds(Battery.deleteDataByArray(new[] { "0002" })));
            // Deleting the only remaining row removes the report file rather than leaving an empty
            // one.
            Assert.False(File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Battery.saveFileName));
        }

        [Fact]
        public void Import_an_exported_page_adds_its_rows_with_new_indexes()
        {
            TestType objPack = TestTypeFactory.packTest_BT1100;
            // One pack group of 14 values; with the eight head values (type digit, 2, P, AUTO,
            // YES, 25.2V, OK, date) a record has 22 fields.
            string sGroup = "1,12V,CCA,600,550,YES,12.60V,98%,95%,4.1,590,25,GOOD,2026/12/13 10:00";
            Save(objPack, "4,2,P,AUTO,YES,25.2V,OK,2026/12/13 10:00," + sGroup, "4,2,P,AUTO,YES,25.2V,OK,2026/12/13 10:00," + sGroup.Replace("GOOD", "BAD"));
            string sExport = sFolder + "/export.html";
            // The saved report itself serves as the exported page, holding row 0002 (BAD) above
            // row 0001 (GOOD).
            File.Copy(Constance.BATTERYTESTER_SAVE_FOLDER + objPack.saveFileName, sExport);
            List<int> listPercent = new List<int>();
            TestType.didProcessImportDataEvent objProgress = listPercent.Add;

            // didProcessImportData is static, so the handler is removed in finally to keep it from
            // seeing other tests' imports.
            TestType.didProcessImportData += objProgress;
            try
            {
                Assert.Equal("SUCCEED", TestType.importReportByString(sExport));
            }
            finally
            {
                TestType.didProcessImportData -= objProgress;
            }

            string sReport = objPack.getReportHTML();
            // Imported rows are renumbered from the stored index in page order, so 0002 becomes
            // 0003 and 0001 becomes 0004, and they go ahead of the existing rows.
            Assert.Equal(new[] { "0003", "0004", "0002", "0001" }, RowIds(sReport));
            // The row starts with the delete checkbox, then the id, then P: the type digit and the
            // 2 are not cells.
            Assert.Contains(@"<tr id=""0003""><td><input type=""checkbox"" name=""cbdelete"" id=""0003"" /></td><td>0003</td><td>P</td>", sReport);
            Assert.Contains(@"<td>BAD</td><td>2026/12/13 10:00</td><td><input type=""text"" class=""note"" id=""n0003"" value="""" /></td></tr>", sReport);
            // One progress step per imported row: 50 after the first of two, 100 after the second.
            Assert.Equal(new[] { 50, 100 }, listPercent);
        }

        [Fact]
        public void Import_refuses_a_page_without_report_type_or_rows_and_fails_on_a_missing_file()
        {
            string sPage = Battery.getThemeHTML().Replace("<{$CONTENT}>", Battery.ConvertRawData(RECORD));
            // Renaming the report-type meta leaves the page with no type the import can recognise.
            File.WriteAllText(sFolder + "/no-type.html", sPage.Replace("report-type", "description"));
            File.WriteAllText(sFolder + "/no-rows.html", Battery.getThemeHTML());

            Assert.Equal("FORMAT_NO_SUPPORT", TestType.importReportByString(sFolder + "/no-type.html"));
            Assert.Equal("FORMAT_NO_SUPPORT", TestType.importReportByString(sFolder + "/no-rows.html"));
            // A missing file gives FAILED rather than FORMAT_NO_SUPPORT, and none of the three
            // imports saves a battery report.
            Assert.Equal("FAILED", TestType.importReportByString(sFolder + "/missing.html"));
            Assert.False(File.Exists(Constance.BATTERYTESTER_SAVE_FOLDER + Battery.saveFileName));
        }

        [Fact]
        public void Rows_and_headers_fit_the_detail_windows_patterns_in_every_theme()
        {
            // fields a record (types 4 and 5: 8 head fields and one group), the type digit included
            Dictionary<TestType, int> dictFields = new Dictionary<TestType, int>
            {
                { Battery, 13 }, { TestTypeFactory.systemTest_BT1100, 13 }, { TestTypeFactory.inVehicleTest_BT1100, 16 },
                { TestTypeFactory.packTest_BT1100, 22 }, { TestTypeFactory.truckTest_BT1100, 18 }
            };
            foreach (KeyValuePair<TestType, int> item in dictFields)
            {
                TestType objType = item.Key;
                // The type digit plus n - 1 placeholders; for battery that is "1,f1,...,f12", 13
                // fields.
                string sRow = objType.ConvertRawData(objType.representNumber + string.Concat(Enumerable.Range(1, item.Value - 1).Select(i => ",f" + i)));
                string sTheme = objType.getThemeHTML();
                // Without Singleline the dot stops at a line break, so the header row must sit on
                // one line of the theme.
                string sHeader = Regex.Match(sTheme, @"<tr class=""blackBG w01"">.*<dhcbreak />", RegexOptions.IgnoreCase).Value;

                // doGetSelectedHtml's row pattern takes the whole row, doSearchHTML's too
                Assert.Matches(@"^<tr id=""(\d{4})"">([^>]+>){" + objType.htmlITAG + "}$", sRow);
                Assert.Matches(@"^<tr id[^>]+>([^>]+>){" + objType.htmlITAG + "}$", sRow);
                // Row and header must both have columnNumber cells.
                Assert.Equal(objType.columnNumber, Regex.Matches(sRow, "<td>").Count);
                Assert.Equal(objType.columnNumber, Regex.Matches(sHeader, "<td>").Count);
                // Each theme names its type in the report-type meta, which import depends on, and
                // holds the content placeholder alone on one line.
                Assert.Contains(@"<meta name=""report-type"" content=""" + objType.representNumber + @""" />", sTheme);
                Assert.Matches(@"(?m)^<\{\$CONTENT\}>$", sTheme);
            }
        }
    }
}
