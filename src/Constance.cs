/*
 * Holds program-wide settings as static members: a release flag, retry counts, USB vendor and
 * product identifiers in numeric and hex-text form, folder paths, file names, file-dialog filters
 * and device names. Most members are mutable statics that other classes read directly, so a change
 * at run time is seen by later readers. Functions is the exception: it copies ENCRYPT_KEY into
 * bytes once, when it is first used. Folder paths end with a directory separator, so file names
 * are appended by plain concatenation.
 */
using System;
using System.IO;

namespace BatteryTester_BT1100
{
    public class Constance
    {
        /// <summary>
        /// When true, Logger drops every INFO entry and writes only ERROR entries.
        /// </summary>
        public static bool IS_PRODUCT = false;
        public const int IMPORT_IMAGE_WIDTH = 384;
        public const int IMPORT_IMAGE_HEIGHT = 80;

        public static int SEND_DATA_RETRY_TIMES = 5;
        public static int INIT_DEVICE_RETRY_TIMES = 2;
        public static string ENCRYPT_KEY = "CHANGEME";
        public static string SHOW_HIDDEN_KEY = "landaren";

        // 要用ushort的原因是， 這樣CompareAttribute處理時不會有型態不同產生exception
        public static ushort LANDAREN_STANDARD_PID = 0x0002;
        /// <summary>
        /// Each ushort field has a string twin that holds the same value as four uppercase hex
        /// digits, for example 0x1CBE and "1CBE". Changing one without the other makes numeric and
        /// text comparisons disagree.
        /// </summary>
        public static ushort LANDAREN_STANDARD_VID = 0x1CBE;
        public static string sLANDAREN_STANDARD_PID = "0002";
        public static string sLANDAREN_STANDARD_VID = "1CBE";

        public static string sLANDAREN_BT2000_PID = "EA60";
        public static string sLANDAREN_BT2000_VID = "10C4";

        public static string sLANDAREN_BT2400_PID = "5740";
        public static string sLANDAREN_BT2400_VID = "0483";

        /// <summary>
        /// These two values are identical to the pair above, so matching on vendor and product text
        /// alone cannot tell these two device entries apart.
        /// </summary>
        public static string sLANDAREN_BT1100_PID = "5740";
        public static string sLANDAREN_BT1100_VID = "0483";

        public static ushort LANDAREN_BOOTLOADER_PID = 0xDF11;
        public static ushort LANDAREN_BOOTLOADER_VID = 0x0483;
        public static string sLANDAREN_BOOTLOADER_PID = "DF11";
        public static string sLANDAREN_BOOTLOADER_VID = "0483";

        public static string MASH_NAME = "LANDAREN_BATTERY_TESTER";
        public static int DATA_LIMIT_NUMBER = 9999;
        /// <summary>
        /// Desktop path with a trailing separator, so a file name can be appended directly.
        /// </summary>
        public static string BATTERY_COPY_PATH = Environment.GetFolderPath(
                                                    Environment.SpecialFolder.Desktop) +
                                                    Path.DirectorySeparatorChar;
        /// <summary>
        /// Per-user folder under the Personal folder. Functions.createApplicationFolder creates it
        /// as hidden, and Logger writes its log file here.
        /// </summary>
        public static string BATTERYTESTER_SAVE_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                                                         Path.DirectorySeparatorChar + ".batterytester_bt1100" + Path.DirectorySeparatorChar;

        /// <summary>
        /// A second folder beside the one above, which Functions.createAppCopyFolder creates as a
        /// visible folder.
        /// </summary>
        public static string BATTERYTESTER_COPY_SAVE_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                                                         Path.DirectorySeparatorChar + "BatteryTester" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Relative path with a trailing separator, meant to be appended after one of the folder
        /// paths above.
        /// </summary>
        public static string BATTERYTESTER_IMAGE_SAVE_FOLDER = "images" + Path.DirectorySeparatorChar;
        public static string LAST_INDEX_FILE_NAME = "lastIndex.ini";
        public static string INI_LAST_INDEX_KEY = "LastIndex";
        public static string BATTERYTESTER_BT_REPORT_FILE_NAME = "BatteryBTReport.html";
        public static string BATTERYTESTER_SYSTEM_REPORT_FILE_NAME = "SystemReport.html";
        public static string BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME = "BatteryInVehicleTestReport.html";
        public static string BATTERYTESTER_PACK_TEST_REPORT_FILE_NAME = "BatteryPTReport.html";
        public static string BATTERYTESTER_TRUCK_TEST_REPORT_FILE_NAME = "BatteryTTReport.html";
        public static string BATTERYTESTER_SS_REPORT_FILE_NAME = "BatterySSReport.html";
        public static string BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME = "landaren.log";
        public static string PREV_EXPORT_FILE_PATH_RECORD = "ep.pth";
        /// <summary>
        /// Dialog filters alternate a label and a pattern, all separated by '|', so each filter
        /// must have an even number of parts. This one offers three Excel choices.
        /// </summary>
        public static string EXCEL_FILTER = "Excel Files(.xls)|*.xls|Excel Files(.xlsx)|*.xlsx| Excel Files(*.xlsm)|*.xlsm";

        public static string EXPORT_FILE_EXT = "HTML|*.html|XLS|*.xls|CSV|*.csv|PDF|*.pdf";

        public static string IMPORT_FILE_EXT = "HTML|*.html";
        public static string IMPORT_PRINT_TITLE_IMAGE_FILE_EXT = "BMP|*.bmp|PNG|*.png|JPEG|*.jpg";
        public static string IMPORT_BIN_FILE_EXT = "BIN File|*.bin";
        /// <summary>
        /// Bare extension without a leading dot, unlike the filter strings around it.
        /// </summary>
        public static string DATE_FILE_EXT = "html";
        public static string ENCRYPT_FILE_EXT = "TEXT|*.txt";
        public static string ENCRYPT_OUT_FILE = "LANDAREN|*.landaren";
        public static string ENCRYPT_OUT_FILE_EXT = "landaren";

        public const string DEVICE_NAME = "DHCBT2000";

        public const string DEVICE_NAME_2200 = "DHCBT2200";

        public const string DEVICE_NAME_2400 = "BT2400_BT";

        public const string DEVICE_NAME_1100 = "BT1100_TY";
        public static string CONNECT_DEVICE = "";

        public const string ZIP_KeyName = "BT1100_TY";
        public static string ZIP_Password = "ZIP_PASSWORD_PLACEHOLDER";
        public static string currentFirmwareVersion = "";

        public static bool IS_FIRST_USE = false;

        public static int TEST_REPORT_COLUMN_NUMBER = 18;


        /// <summary>
        ///     2007 = 12
        /// </summary>
        public static int availableExcelVersion = 12;

        public static string sTimeOut = "time out";
        public static string handshakeCmd = "z";

    }
}
