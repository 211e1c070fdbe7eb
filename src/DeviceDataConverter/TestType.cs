using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace BatteryTester_BT1100.DeviceDataConverter
{
    /// <summary>
    ///     一種測試的報表: its theme, its saved report file and its rows
    /// </summary>
    public class TestType
    {
        // Every row sits on the theme's <{$CONTENT}> line, so one line-bound match covers them all.
        const string ROWS_PATTERN = @"<tr id=""\d{4}"">.*</tr>";
        const string ROW_PATTERN = @"<tr id=""{0}"">.*?</tr>";
        const string ROW_HEAD = @"<tr id=""{0}""><td><input type=""checkbox"" name=""cbdelete"" id=""{0}"" /></td><td>{0}</td>";
        const string ROW_TAIL = @"<td><input type=""text"" class=""note"" id=""n{0}"" value=""{1}"" /></td></tr>";
        const string NOTE_PATTERN = @"(<input type=""text"" class=""note"" id=""n{0}"" value="")[^""]*";

        public delegate void didProcessImportDataEvent(int iPercent);
        public static event didProcessImportDataEvent didProcessImportData;

        public readonly int representNumber;
        public readonly string saveFileName;
        // <td> cells of a row: checkbox, number, the shown fields, note
        public readonly int columnNumber;
        // '>' after the <tr id=...> tag: 2 for each of the five fixed tags, 2 per field, </tr>
        public readonly ushort htmlITAG;
        private readonly string sName;
        private readonly bool bHasCountField;

        public TestType(int representNumber, string sName, string saveFileName, int iShownFields, bool bHasCountField)
        {
            this.representNumber = representNumber;
            this.sName = sName;
            this.saveFileName = saveFileName;
            this.bHasCountField = bHasCountField;
            columnNumber = iShownFields + 3;
            htmlITAG = (ushort)(2 * iShownFields + 9);
        }

        public override string ToString()
        {
            return sName;
        }

        /// <summary>
        ///     One report row from one record (types 4 and 5: head and one group). Every field
        ///     after the type is shown, but the battery count of types 4 and 5.
        /// </summary>
        public string ConvertRawData(string sRawData)
        {
            string[] arrFields = sRawData.Split(',');
            string sIndex = getNextIndex();
            StringBuilder sRow = new StringBuilder(string.Format(ROW_HEAD, sIndex));

            for (int i = bHasCountField ? 2 : 1; i < arrFields.Length; i++)
            {
                sRow.Append("<td>" + arrFields[i] + "</td>");
            }

            return sRow.Append(string.Format(ROW_TAIL, sIndex, "")).ToString();
        }

        public string getThemeHTML()
        {
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                                 "DeviceDataConverter", "Resource", sName + ".html"));
        }

        public string getReportHTML()
        {
            string sReportFile = Constance.BATTERYTESTER_SAVE_FOLDER + saveFileName;
            return File.Exists(sReportFile) ? File.ReadAllText(sReportFile) : null;
        }

        /// <summary>
        ///     The page's rows go in front of the saved rows; with no saved report the page is saved.
        /// </summary>
        public void saveReportToFile(string sPage)
        {
            string sReport = getReportHTML();
            Match objSavedRows = null == sReport ? Match.Empty : Regex.Match(sReport, ROWS_PATTERN);

            if (objSavedRows.Success)
            {
                sPage = sReport.Insert(objSavedRows.Index, Regex.Match(sPage, ROWS_PATTERN).Value);
            }
            saveTxtFile(Constance.BATTERYTESTER_SAVE_FOLDER + saveFileName, sPage);
        }

        public bool editDataByArray(string sIndex, string sValue)
        {
            string sReport = getReportHTML();
            Regex objNote = new Regex(string.Format(NOTE_PATTERN, Regex.Escape(sIndex)));

            if (null == sReport || !objNote.IsMatch(sReport))
            {
                return false;
            }

            sReport = objNote.Replace(sReport, m => m.Groups[1].Value + WebUtility.HtmlEncode(sValue), 1);
            saveTxtFile(Constance.BATTERYTESTER_SAVE_FOLDER + saveFileName, sReport);
            return true;
        }

        /// <summary>
        ///     Removes the rows and returns the page; with no row left the report file is deleted.
        /// </summary>
        public string deleteDataByArray(string[] arrIndex)
        {
            string sReport = getReportHTML();

            foreach (string sIndex in arrIndex)
            {
                sReport = Regex.Replace(sReport, string.Format(ROW_PATTERN, Regex.Escape(sIndex)), "");
            }

            if (Regex.IsMatch(sReport, ROWS_PATTERN))
            {
                saveTxtFile(Constance.BATTERYTESTER_SAVE_FOLDER + saveFileName, sReport);
            }
            else
            {
                File.Delete(Constance.BATTERYTESTER_SAVE_FOLDER + saveFileName);
            }
            return sReport;
        }

        public static void saveTxtFile(string sFilePath, string sText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sFilePath));
            File.WriteAllText(sFilePath, sText, Encoding.UTF8);
        }

        /// <summary>
        ///     Adds the rows of an exported page to its type's report, each with a new index.
        /// </summary>
        /// <returns>SUCCEED, FORMAT_NO_SUPPORT or FAILED</returns>
        public static string importReportByString(string sFilePath)
        {
            try
            {
                string sPage = File.ReadAllText(sFilePath);
                Match objMeta = Regex.Match(sPage, @"<meta name=""report-type"" content=""(\d+)"" />");
                TestType objType = objMeta.Success ? TestTypeFactory.GetTestType(int.Parse(objMeta.Groups[1].Value)) : null;
                MatchCollection objRows = Regex.Matches(sPage, string.Format(ROW_PATTERN, @"\d{4}"));

                if (null == objType || 0 == objRows.Count)
                {
                    return "FORMAT_NO_SUPPORT";
                }

                StringBuilder sRows = new StringBuilder();
                for (int i = 0; i < objRows.Count; i++)
                {
                    string sIndex = objType.getNextIndex();
                    string sRow = Regex.Replace(objRows[i].Value, "^" + string.Format(ROW_HEAD, @"\d{4}"), string.Format(ROW_HEAD, sIndex));
                    sRows.Append(Regex.Replace(sRow, @"id=""n\d{4}""", @"id=""n" + sIndex + @""""));

                    if (didProcessImportData != null)
                    {
                        didProcessImportData((i + 1) * 100 / objRows.Count);
                    }
                }

                objType.saveReportToFile(objType.getThemeHTML().Replace("<{$CONTENT}>", sRows.ToString()));
                return "SUCCEED";
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                return "FAILED";
            }
        }

        /// <summary>
        ///     The next row index, kept in lastIndex.ini of the save folder; after DATA_LIMIT_NUMBER it
        ///     starts again at 1.
        /// </summary>
        private string getNextIndex()
        {
            string sIniFile = Constance.BATTERYTESTER_SAVE_FOLDER + Constance.LAST_INDEX_FILE_NAME;
            string sKey = Constance.INI_LAST_INDEX_KEY + "=";
            int iIndex = 0;

            if (File.Exists(sIniFile))
            {
                foreach (string sLine in File.ReadAllLines(sIniFile))
                {
                    if (sLine.StartsWith(sKey))
                    {
                        iIndex = int.Parse(sLine.Substring(sKey.Length));
                    }
                }
            }

            iIndex = iIndex >= Constance.DATA_LIMIT_NUMBER ? 1 : iIndex + 1;
            saveTxtFile(sIniFile, sKey + iIndex);
            return iIndex.ToString("D4");
        }
    }
}
