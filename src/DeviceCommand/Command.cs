/*
 * Talks to a battery tester over a serial port at 115200 baud, 8 data bits, no parity and one stop
 * bit. isDeviceAvailable must run first: it finds COM ports by matching USB VID/PID strings in WMI
 * entries and handshakes with each one to store the port name, and without that name the other
 * commands throw IOException. Downloading is asynchronous. getDeviceTestData writes the request,
 * and cbPortDataReceived gathers the reply until the record count in its header is reached.
 * Convert2HTMLAndSave then turns each record into HTML through the test-type factory and saves one
 * report per test type. Static fields share the port name, device type and detection flag across
 * instances. The instance fields objPort, sReceiveString and iCMD link each sending method to its
 * receive handler, and RewriteFlash uses its own handler and ReadData to flash firmware page by
 * page.
 */
using ToolsKits;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;

namespace BatteryTester_BT1100.DeviceCommand
{
    /// <summary>
    /// Static fields hold the detected port, device type and flags for every instance, so a port
    /// found by one instance is used by all. Instance fields hold the open port and reply buffer of
    /// the command in progress.
    /// </summary>
    class Command
    {
        /// <summary>
        /// While true, isDeviceAvailable returns false at once without probing USB or any COM port.
        /// </summary>
        public static bool isUpdating = false;
        /// <summary>
        /// Time of the last non-empty read in cbPortDataReceived; the idle timeout is counted from
        /// it.
        /// </summary>
        DateTime startTiming;
        /// <summary>
        /// Sent by getDeviceTestData. The reply starts with two characters and then a record count
        /// up to the first '\r', followed by one record per '\r'.
        /// </summary>
        const string RECEIVE_DATA_COMMAND = "r^\r";
        const char RENEW_DATE_COMMAND = 'b';
        /// <summary>
        /// Handshake command for TryHandshake, which expects a comma-separated reply whose first
        /// field contains DEVICE_NAME_1100 and ends with a version after its last '_'.
        /// </summary>
        const string CHECK_DEVICE_IS_LANDAREN_COMMAND = "zf\r";
        /// <summary>
        /// Written by doEraseDeviceData, which takes any reply chunk ending in '\r' as completion
        /// without checking its text.
        /// </summary>
        const string ERASE_DEVICE_DATA_COMMAND = "call\r";
        const string SEND_PRINT_TITLE_TO_DEVICE_COMMAND = "p";
        const string SEND_END_TO_PRINT_TITLE_TO_DEVICE_COMMAND = "@";
        const string ERASE_PRINT_TITLE = "g";
        const string BREAKLINE_CHAR = "0D";
        /// <summary>
        /// Written by doBootLoader, which closes the port right after writing and reads no reply.
        /// </summary>
        const string CHANGE_TO_BOOTLOADER_MODE_COMMAND = "d^\r";
        const string SIGN_OF_DATA_IS_FULL = "full";
        const Parity DEFAULT_PARITY = Parity.None;
        const StopBits DEFAULT_STOPBITS = StopBits.One;
        const int DATA_BITS = 8;
        /// <summary>
        /// Every SerialPort created in this class uses these four settings.
        /// </summary>
        const int BAUD_RATE = 115200;
        /// <summary>
        /// TryHandshake sleeps at most six times 200 ms (1.2 s) before it gives up waiting.
        /// doEraseDeviceData sleeps at most six times 500 ms (3 s) before it throws
        /// TimeoutException.
        /// </summary>
        const int GET_DEVICE_STATUS_RETRY_TIMES = 5;
        /// <summary>
        /// Set to true by ScanComNamesByPIDVID when a matching COM entry is found. Cleared by
        /// Dispose and by a failed isDeviceAvailable.
        /// </summary>
        static bool isDetected = false;
        /// <summary>
        /// True while cbPortDataReceived is in its read loop; reset only when a transfer finishes.
        /// </summary>
        static bool isStartTransmission = false;
        /// <summary>
        /// Set by a successful TryHandshake or by RewriteFlash. While it is non-empty,
        /// DetectAndHandshake skips the handshake and reuses it as it is.
        /// </summary>
        public static string sComPortName;
        /// <summary>
        /// Scratch string used by Convert2HTMLAndSave, first for each converted record and then for
        /// each finished page.
        /// </summary>
        static string sHtml;
        /// <summary>
        /// One HTML fragment per test type number, rebuilt by each call to Convert2HTMLAndSave.
        /// </summary>
        public Dictionary<int, string> dictTempHTML;
        /// <summary>
        /// UNKNOW until detection. BOOTLOAD_ONLY when only the bootloader USB ids are present,
        /// READWRITE after a matching handshake.
        /// </summary>
        public static DEVICE_TYPE emDeviceType = DEVICE_TYPE.UNKNOW;
        static int iLineNumber = 0;
        /// <summary>
        /// Seconds without new data that cbPortDataReceived tolerates before giving up the
        /// transfer.
        /// </summary>
        int timeoutTime = 10;
        /// <summary>
        /// Port of the current command. getDeviceTestData leaves it open for cbPortDataReceived,
        /// which closes it and sets it to null.
        /// </summary>
        SerialPort objPort = null;
        /// <summary>
        /// Shared reply buffer: download replies are gathered here by cbPortDataReceived, and
        /// bootloader replies by DataReceivedHandler for ReadData to consume.
        /// </summary>
        string sReceiveString = null;
        /// <summary>
        /// Set before each request is written, so cbPortDataReceived knows what to do with a
        /// finished reply.
        /// </summary>
        COMMAND_TYPE iCMD = COMMAND_TYPE.COMMAND_TYPE_UNKNOW;

        /// <summary>
        /// Lets only one cbPortDataReceived call run the read loop at a time.
        /// </summary>
        readonly object receiveLock = new object();

        /// <summary>
        /// Raised with true once the reports of a non-empty download are saved.
        /// </summary>
        public event didEndReceivedDataByHTMLString didEndReceivedData;

        /// <summary>
        /// Raised when opening the port, the transfer or the conversion fails. It is invoked
        /// directly, so subscribe before calling getDeviceTestData.
        /// </summary>
        public event didErrorReceived didErrorReceivedData;

        /// <summary>
        /// Receives a percentage, first during the transfer and then again during conversion.
        /// </summary>
        public event didReceivedProgress didReceivedProgressData;
        /// <summary>
        /// Raised just before TryHandshake probes the candidate ports.
        /// </summary>
        public event willConnectedDevice willConnectedLANDARENDevice;
        /// <summary>
        /// Raised instead of saving reports when the download header reports zero records.
        /// </summary>
        public event didEndReceivedDataEmpty didEmptyReceivedData;
        public Command()
        {
            //定義建構子
        }

        ~Command() //解構子
        {

        }

        public bool detected
        {
            get
            {
                return isDetected;
            }
        }
        public bool isStartTransmiss
        {
            get
            {
                return isStartTransmission;
            }
        }

        public DEVICE_TYPE devicetype
        {
            get
            {
                return emDeviceType;
            }
        }

        /// <summary>
        /// Clears the static detection flag, so this affects every instance, and suppresses
        /// finalization of this one.
        /// </summary>
        public void Dispose() //使用者無法呼叫Dispose來回收記憶體，也沒有Finalize方法可信賴，所以先清空需要明確清理的變數
        {
            isDetected = false;

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only starts the download and returns right after writing the request. The reply is
        /// handled on the port's event thread by cbPortDataReceived, which raises
        /// didEndReceivedData, didEmptyReceivedData or didErrorReceivedData. An IOException here,
        /// including a missing port name, is logged and reported through didErrorReceivedData.
        /// </summary>
        public void getDeviceTestData()
        {

            try
            {
                if (sComPortName == null || sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new System.IO.IOException("com port not avaliable");
                }

                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_BITS, DEFAULT_STOPBITS);
                objPort.Encoding = System.Text.Encoding.UTF8;
                // Handlers are attached before the request is written, so cbPortDataReceived sees
                // the whole reply.
                objPort.DataReceived += cbPortDataReceived;
                objPort.ErrorReceived += cbPortErrorReceived;

                objPort.Open();

                // The buffer is emptied first so that the count parsing in cbPortDataReceived
                // starts at the new reply's header.
                sReceiveString = "";

                if (objPort.IsOpen == true)
                {
                    // Set before Write, because the handler may run as soon as the first bytes
                    // arrive.
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_DATA;
                    objPort.Write(RECEIVE_DATA_COMMAND);
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new System.IO.IOException("device port is not open");
                }
            }
            catch (System.IO.IOException exError)
            {
                Logger.e(exError.ToString());
                didErrorReceivedData();
            }
        }

        /// <summary>
        /// Writes the bootloader command and closes the port without waiting for an answer. An
        /// IOException is only logged, so the caller gets no sign of failure.
        /// </summary>
        public void doBootLoader()
        {
            try
            {
                if (sComPortName == null || sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new System.IO.IOException("com port not avaliable");
                }
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_BITS, DEFAULT_STOPBITS);
                objPort.Encoding = System.Text.Encoding.UTF8;
                objPort.Open();
                sReceiveString = null;
                if (objPort.IsOpen)
                {
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_DATA;

                    objPort.Write(CHANGE_TO_BOOTLOADER_MODE_COMMAND);
                    objPort.Close();
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new System.IO.IOException("device port is not open");
                }
            }
            catch (System.IO.IOException e)
            {
                Logger.e(e.Message);
            }
        }

        /// <summary>
        /// The bootloader USB ids are checked first and give BOOTLOAD_ONLY without opening any
        /// port. Otherwise the tester's COM ports are scanned and handshaken. On failure the port
        /// name, flag and type are cleared, so the next call probes from scratch.
        /// </summary>
        public bool isDeviceAvailable()
        {
            if (isUpdating)
            {
                return false;
            }
            PnPEntityInfo[] usbDevices = EZUSB.WhoUsbDevice(Constance.LANDAREN_BOOTLOADER_VID, Constance.LANDAREN_BOOTLOADER_PID);
            if (usbDevices != null)
            {
                emDeviceType = DEVICE_TYPE.BOOTLOAD_ONLY;
                return true;
            }
            else
            {
                if (DetectAndHandshake(Constance.sLANDAREN_BT1100_PID, Constance.sLANDAREN_BT1100_VID) == true)
                {
                    Constance.CONNECT_DEVICE = Constance.DEVICE_NAME_1100;
                    return true;
                }

                else
                {
                    emDeviceType = DEVICE_TYPE.UNKNOW;
                    sComPortName = null;
                    isDetected = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Tries the ports in list order. The first reply whose first comma field contains
        /// DEVICE_NAME_1100 sets READWRITE, the firmware version and sComPortName, and returns
        /// true. A port giving any other reply is skipped. An UnauthorizedAccessException or
        /// IOException on any port ends the whole search with false, so later ports in the list are
        /// not tried.
        /// </summary>
        public bool TryHandshake(List<string> comNameList)
        {
            SerialPort sp = null;
            foreach (var item in comNameList)
            {
                Logger.i("get com port list {0}", item);
                try
                {
                    // 嘗試與EVB硬mode handshake(傳送zf“\r”,回應從port讀buffer出直到出現'\r'本次讀取動作結束
                    int iRetryTimes = 0;
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_STATUS;
                    sp = new SerialPort(item, BAUD_RATE, DEFAULT_PARITY, DATA_BITS, DEFAULT_STOPBITS);
                    sp.Encoding = System.Text.Encoding.UTF8;
                    sp.ReadTimeout = 2000; //設定總操作時間，超過時間無論讀了多少東西，ReadExisting只回傳現有數據就結束。
                    Console.WriteLine(sp.IsOpen.ToString());
                    sp.Open();
                    sp.Write(CHECK_DEVICE_IS_LANDAREN_COMMAND);
                    Logger.i(item + " write:" + CHECK_DEVICE_IS_LANDAREN_COMMAND);
                    // ReadExisting returns at once with whatever is buffered, so the first read is
                    // often empty or partial; the loop below keeps appending.
                    string sResult = sp.ReadExisting();
                    Logger.i("first handshake result:" + sResult);
                    // Stops once the reply contains '\r' or the retries run out. A reply without
                    // '\r' is still checked below.
                    while (sResult.Length == 0 || (sResult.Contains('\r') == false))
                    {
                        Thread.Sleep(200);
                        iRetryTimes++;
                        if (iRetryTimes > GET_DEVICE_STATUS_RETRY_TIMES)
                        {
                            break;
                        }
                        sResult += sp.ReadExisting();
                        Logger.i("retry get result:" + sResult + ", " + iRetryTimes);
                    }
                    Logger.i("final handshake result:" + sResult);
                    var arrData = sResult.Split(',');
                    // The port is closed before the reply is checked, so each candidate port is
                    // released whether it matches or not.
                    sp.Close();

                    if (arrData[0].Contains(Constance.DEVICE_NAME_1100))
                    {
                        Logger.i("arrResult[0]:" + arrData[0] + "contains BT1100_TY");
                        emDeviceType = DEVICE_TYPE.READWRITE;
                        // Takes the five characters after the last '_'; for example, a first field
                        // "NAME_1.2.3" gives "1.2.3". Fewer than five characters there makes
                        // Substring throw ArgumentOutOfRangeException, which neither catch
                        // handles, so it reaches the caller with the port already closed.
                        Constance.currentFirmwareVersion = arrData[0].Substring(arrData[0].LastIndexOf('_') + 1, 5);
                    }
                    else
                    {
                        Logger.i("arrResult[0]:" + arrData[0] + "does not contains BT1100_TY");
                        continue;
                    }
                    // The port is remembered only after a matching reply.
                    sComPortName = item;
                    Logger.i("get com port succeed");
                    return true;
                }
                catch (UnauthorizedAccessException ee)
                {
                    if (sp != null && sp.IsOpen)
                    { 
                        sp.Close(); 
                    }
                    Logger.e(ee.Message);
                    return false;
                }
                catch (IOException e)
                {
                    if (sp != null && sp.IsOpen)
                    { sp.Close(); }
                    Logger.e(e.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when no matching COM entry exists. When one exists and a port name is
        /// already stored, it returns true without talking to the device. Otherwise it raises
        /// willConnectedLANDARENDevice and returns the handshake result.
        /// </summary>
        public bool DetectAndHandshake(string PID, string VID)
        {
            var comNameList = ScanComNamesByPIDVID(PID, VID);
            if (comNameList != null && comNameList.Count > 0)
            {
                if (sComPortName != null && sComPortName.Length > 0)
                {
                    return true;
                }
                else
                {
                    if (willConnectedLANDARENDevice != null)
                    {
                        willConnectedLANDARENDevice();
                    }
                    if (TryHandshake(comNameList) == true)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lists every WMI Win32_PnPEntity and keeps those whose Caption contains "(COM" and whose
        /// DeviceID contains both the VID and PID strings as substrings. It returns the port names
        /// in enumeration order, and an empty list when nothing matches.
        /// </summary>
        private List<string> ScanComNamesByPIDVID(string PID, string VID)
        {
            List<string> comNameList = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity"))
            using (ManagementObjectCollection queryObjs = searcher.Get())
            foreach (ManagementObject queryObj in queryObjs)
            {
                if (queryObj["Caption"] != null)
                {
                    if (queryObj["Caption"].ToString().Contains("(COM"))
                    {
                        var isFound = queryObj["DeviceID"].ToString().Contains(VID) && queryObj["DeviceID"].ToString().Contains(PID);
                        if (isFound == false)
                        {
                            continue;
                        }

                        //找COM?
                        int comStartIndex = queryObj["Caption"].ToString().IndexOf('(') + 1;
                        int comEndIndex = queryObj["Caption"].ToString().IndexOf(')');
                        string comName = queryObj["Caption"].ToString().Substring(comStartIndex, comEndIndex - comStartIndex);
                        comNameList.Add(comName);
                        isDetected = true;
                    }
                }
            }
            return comNameList;
        }

        /// <summary>
        /// Runs synchronously: it writes the erase command and polls until a reply ends in '\r'.
        /// Each poll replaces the previous text, so only the latest chunk is checked for the
        /// trailing '\r'. It returns true once that holds, and false after an IOException or after
        /// the TimeoutException thrown when the retries run out.
        /// </summary>
        public bool doEraseDeviceData()
        {
            try
            {
                if (sComPortName == null || sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new System.IO.IOException("com port not avaliable");
                }
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_BITS, DEFAULT_STOPBITS);
                objPort.Encoding = System.Text.Encoding.UTF8;
                objPort.Open();

                if (objPort.IsOpen)
                {
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_ERASE_DATA;
                    objPort.Write(ERASE_DEVICE_DATA_COMMAND);
                    objPort.ReadTimeout = 2000;
                    string sResponseString = objPort.ReadExisting();
                    // Waits until the tester's reply ends in '\r'; ReadTimeout does not hold for
                    // ReadExisting, so the polls stop after GET_DEVICE_STATUS_RETRY_TIMES.
                    int iRetryTimes = 0;
                    while ((sResponseString.Length == 0) || (!sResponseString.Last().Equals('\r')))
                    {
                        Thread.Sleep(500);
                        if (++iRetryTimes > GET_DEVICE_STATUS_RETRY_TIMES)
                        {
                            throw new TimeoutException("device does not answer the erase command");
                        }
                        sResponseString = objPort.ReadExisting();
                    }
                    objPort.Close();
                    return true;
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new System.IO.IOException("device port is not open");
                }
            }
            catch (System.IO.IOException e)
            {
                Logger.e(e.Message);
                // The port is closed only when open, because the IOException may come from the
                // name check or from Open itself.
                if (objPort != null && objPort.IsOpen)
                {
                    objPort.Close();
                }
                return false;
            }
            catch (Exception ee)
            {
                // Reached by the TimeoutException above, raised while the port is open.
                Logger.e(ee.Message);
                objPort.Close();
                return false;
            }
        }
        /// <summary>
        /// 將原有Data依照資料分類成三種Dictionary，方便利用迴圈產生HTML
        /// 為什麼要用迴圈產生HTML呢？方便後續做多語系
        /// </summary>
        /// <param name="sCSVString"></param>
        protected void Convert2HTMLAndSave(string sCSVString)
        {
            try
            {
                // All five types start with an empty fragment, so the save loop below visits each
                // one and skips those that got no records.
                dictTempHTML = new Dictionary<int, string>
            {
                { DeviceDataConverter.TestTypeFactory.batteryTest_BT1100.representNumber, ""},
                { DeviceDataConverter.TestTypeFactory.systemTest_BT1100.representNumber, "" },
                { DeviceDataConverter.TestTypeFactory.inVehicleTest_BT1100.representNumber, "" },
                { DeviceDataConverter.TestTypeFactory.packTest_BT1100.representNumber, "" },
                { DeviceDataConverter.TestTypeFactory.truckTest_BT1100.representNumber, "" }
            };


                // Drops the header line with the count. For "hdr\rA\rB\rC\r", sData is "A\rB\rC\r"
                // and Split gives four parts, the last one empty, so len is 3. The reply is
                // therefore expected to end in '\r'.
                string sData = sCSVString.Substring(sCSVString.IndexOf('\r') + 1);
                var arrData = sData.Split('\r');
                ushort len = Convert.ToUInt16(arrData.Length - 1);
                for (int i = 0; i < len; i++)
                {
                    // For example, i = 1 and len = 4 give 25. The loop never reports 100 itself;
                    // cbPortDataReceived already did that.
                    int percent = Convert.ToInt16((Convert.ToDouble(i) / Convert.ToDouble(len)) * 100);

                    if (didReceivedProgressData != null)
                    {
                        didReceivedProgressData(percent);
                    }
                    // sData is consumed from the front after each record, so the first character
                    // is always the type digit of the current record; a non-digit here throws and
                    // the whole conversion ends in didErrorReceivedData.
                    char typeChar = sData.First();
                    int type = Convert.ToInt32(typeChar.ToString());
                    // Index of this record's '\r', which is also the record's length.
                    int entryLength = sData.IndexOf("\r");
                    // Truck records have 8 header fields and a group count in entry[1], followed
                    // by groups of 10 fields each. Each group is joined with the header and
                    // converted on its own: group 0 uses entry[8..17] and group 1 uses
                    // entry[18..27]. The loop is left early on the stop state.
                    if (type == DeviceDataConverter.TestTypeFactory.truckTest_BT1100.representNumber)
                    {
                        var entryData = sData.Substring(0, entryLength);
                        var entry = entryData.Split(',');
                        var headerPart = "";

                        for (int j = 0; j <= 7; j++)
                        {
                            headerPart += entry[j] + ",";
                        }

                        var dataLength = Convert.ToInt32(entry[1]);

                        for (int i2 = 0; i2 <= dataLength; i2++)
                        {
                            var dataPart = "";
                            for (int j = 8 + i2 * 10; j <= 17 + i2 * 10; j++)
                            {
                                dataPart += entry[j] + ",";
                            }
                            var newEntryData = headerPart + dataPart;

                            // Removes the comma added after the last field.
                            newEntryData = newEntryData.Substring(0, newEntryData.Length - 1);
                            sHtml = DeviceDataConverter.TestTypeFactory.GetTestType(type).ConvertRawData(newEntryData);
                            // Each new fragment is put in front, so a type's report lists its
                            // entries in reverse order of arrival.
                            dictTempHTML[type] = sHtml + dictTempHTML[type];

                            // entry[12] is the first group's state; "7" means the test was stopped.
                            if (entry[12] == "7")//偵測到停止封包就代表沒資料了
                            {
                                break;
                            }
                        }

                        // Skips the record and its '\r', so the next iteration starts at the next
                        // record's type digit.
                        sData = sData.Substring(entryLength + 1);
                    }
                    else if (type == DeviceDataConverter.TestTypeFactory.packTest_BT1100.representNumber)
                    {
                        var entryData = sData.Substring(0, entryLength);
                        var entry = entryData.Split(',');
                        var headerPart = "";
                        for (int j = 0; j <= 7; j++)
                        {
                            headerPart += entry[j] + ",";
                        }
                        var dataLength = Convert.ToInt32(entry[1]);
                        for (int i2 = 0; i2 < dataLength; i2++)
                        {
                            var dataPart = "";
                            for (int j = 8 + i2 * 14; j <= 21 + i2 * 14; j++)
                            {
                                dataPart += entry[j] + ",";
                            }
                            var newEntryData = headerPart + dataPart;

                            newEntryData = newEntryData.Substring(0, newEntryData.Length - 1);
                            sHtml = DeviceDataConverter.TestTypeFactory.GetTestType(type).ConvertRawData(newEntryData);
                            dictTempHTML[type] = sHtml + dictTempHTML[type];
                        }
                        sData = sData.Substring(entryLength + 1);
                    }
                    else
                    {
                        // Every other type is converted as one whole record.
                        sHtml = DeviceDataConverter.TestTypeFactory.GetTestType(type).ConvertRawData(sData.Substring(0, entryLength));
                        dictTempHTML[type] = sHtml + dictTempHTML[type];
                        sData = sData.Substring(entryLength + 1);
                    }
                }

                // The images are copied before the pages are built, so the saved reports can load
                // them through <{$IMAGE_URL}>.
                copyHtmlImageIfNeed();
                foreach (var item in dictTempHTML)
                {
                    // Each type's theme page gets its fragment at <{$CONTENT}> and the save and
                    // image folders, escaped for a CSS url(), at <{$IMAGE_URL}>.
                    sHtml = DeviceDataConverter.TestTypeFactory.GetTestType(item.Key).getThemeHTML().Replace("<{$CONTENT}>", item.Value);
                    sHtml = sHtml.Replace("<{$IMAGE_URL}>", Functions.EscapeToCssUrl(Constance.BATTERYTESTER_SAVE_FOLDER) + Functions.EscapeToCssUrl(Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER));

                    // Types that received no records produce no report file.
                    if (item.Value != "")
                    {
                        DeviceDataConverter.TestTypeFactory.GetTestType(item.Key).saveReportToFile(sHtml);
                    }
                }
            }
            catch (Exception exError)
            {
                // The caller reports the error, and no success after it.
                Logger.e(exError.ToString());
                throw;
            }
        }


        /// <summary>
        /// Copies each file from the Images folder beside the executable into the image subfolder
        /// of the application folder. Files already present are kept. Each file is reloaded and
        /// saved through Bitmap, so it must be an image GDI+ can open. It returns true whenever it
        /// completes.
        /// </summary>
        public static bool copyHtmlImageIfNeed()
        {
            string sPath = string.Format("{0}{1}", new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, @"\DeviceDataConverter\Resource\Images\");
            DirectoryInfo imageFolder = new DirectoryInfo(sPath);
            FileInfo[] imageFiles = imageFolder.GetFiles();

            var sSaveFolder = Functions.createApplicationFolder();
            foreach (var file in imageFiles)
            {
                // The target folder is created only when there is at least one image to copy.
                if (!Directory.Exists(sSaveFolder + Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER))
                {
                    Directory.CreateDirectory(sSaveFolder + Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER);
                }

                string sFilePath = string.Format("{0}{1}{2}", sSaveFolder, Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER, file.Name);
                if (!File.Exists(sFilePath))
                {
                    // The using block disposes the Bitmap, which releases the source file after
                    // saving.
                    using (Bitmap b = new Bitmap(file.FullName))
                    {
                        b.Save(sFilePath);
                    }
                }
            }

            return true;
        }

        #region [ 執行序 ]

        /// <summary>
        /// Only logs the error; the transfer still ends through the count check or the idle
        /// timeout.
        /// </summary>
        private void cbPortErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Logger.e("data received error");

        }

        /// <summary>
        /// Polls the port every 100 ms until the reply is complete or timeoutTime seconds pass
        /// without data. For "ab2\rR1\rR2\r", the count is 2 and Split gives four parts, minus 2
        /// for the header and the trailing empty part, so the transfer is finished. The partial
        /// "ab2\rR1\rR" counts 1, which is 50%. A finished download is converted and reported on
        /// this same thread while receiveLock is held.
        /// </summary>
        private void cbPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // One handler reads the whole transfer; events raised while it runs leave it to that one.
            if (!Monitor.TryEnter(receiveLock))
            {
                return;
            }
            try
            {
                int count = 0;
                bool isFinished = false;
                startTiming = DateTime.Now;
                // The transfer is given up once the tester sends nothing for timeoutTime seconds.
                while (!isFinished && (DateTime.Now - startTiming).TotalSeconds < timeoutTime)
                {
                    isStartTransmission = true;
                    string sReceiveData = objPort.ReadExisting();
                    if (sReceiveData.Length > 0)
                    {
                        // Only non-empty reads reset the timer, so the timeout measures silence
                        // rather than the total transfer time.
                        startTiming = DateTime.Now;
                    }
                    sReceiveString += sReceiveData;
                    Console.WriteLine("目前資料為:" + sReceiveString);

                    if (sReceiveString.Contains('\r'))
                    {
                        int indexEnd = sReceiveString.IndexOf('\r') - 2;
                        // The count is the text between index 2 and the first '\r'. A non-numeric
                        // header throws FormatException, which the outer catch turns into closing
                        // the port and raising didErrorReceivedData.
                        count = Convert.ToInt32(sReceiveString.Substring(2, indexEnd));
                        int sendReceiveLength = sReceiveString.Split('\r').Length - 2;

                        if (count == sendReceiveLength)
                        {
                            didReceivedProgressData(100);
                            isFinished = true;
                        }
                        else
                        {
                            int percent = Convert.ToInt16((Convert.ToDouble(sendReceiveLength) / Convert.ToDouble(count)) * 100);

                            if (didReceivedProgressData != null)
                            {
                                didReceivedProgressData(percent);
                            }
                        }
                    }
                    Console.WriteLine("等待完整的資料到齊");
                    Thread.Sleep(100);
                }

                // Without isFinished the loop above ended by its timeout, and the else branch
                // closes the port.
                if (sReceiveString.Contains('\r') & isFinished == true)
                {
                    Logger.e("資料已到齊");
                    iLineNumber = 0;
                    isStartTransmission = false;
                    switch (iCMD)
                    {
                        case COMMAND_TYPE.COMMAND_TYPE_GET_STATUS:
                            Console.WriteLine(sReceiveString);
                            break;

                        case COMMAND_TYPE.COMMAND_TYPE_GET_DATA:
                            // The port is closed, unhooked and set to null before conversion. A
                            // failure inside Convert2HTMLAndSave then leaves the outer catch
                            // nothing to close, and only didErrorReceivedData is raised.
                            objPort.Close();
                            objPort.DataReceived -= cbPortDataReceived;
                            objPort.ErrorReceived -= cbPortErrorReceived;
                            objPort = null;
                            // A count of zero means the tester holds no records, which is reported
                            // through didEmptyReceivedData instead of writing reports.
                            if (count > 0)
                            {
                               
                                // Convert2HTMLAndSave rethrows on failure, so didEndReceivedData
                                // is raised only after every report is saved.
                                Convert2HTMLAndSave(sReceiveString);
                                if (didEndReceivedData != null)
                                    didEndReceivedData(true);
                            }
                            else
                            {
                                if (didEmptyReceivedData != null)
                                {
                                    didEmptyReceivedData();
                                }

                            }

                            break;
                    }
                }
                else
                {

                    Logger.e("持續" + timeoutTime + "秒都等不到回傳訊息");
                    //因為沒有收到結合符號會被強制關閉，Port會鎖死
                    //所以要else時強制關閉Port
                    try
                    {
                        objPort.DataReceived -= cbPortDataReceived;
                        objPort.ErrorReceived -= cbPortErrorReceived;
                        if (objPort != null && objPort.IsOpen == true)
                        {
                            Thread.Sleep(500);
                            objPort.Close();

                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.e(ex.ToString());
                        GC.Collect();
                    }

                    // Raised only after the handlers are removed and the port is closed.
                    didErrorReceivedData();
                }


            }
            catch (Exception exception)
            {
                // Any failure in parsing, conversion or an event handler lands here: the port is
                // unhooked, closed and released if still held, and then the error event is raised.
                Logger.e(exception.Message);
                iLineNumber = 0;
                if (objPort != null)
                {
                    objPort.DataReceived -= cbPortDataReceived;
                    objPort.ErrorReceived -= cbPortErrorReceived;
                    objPort.Close();
                    objPort = null;
                }
                didErrorReceivedData();
            }
            finally
            {
                // Released in finally, so a later DataReceived event can run the loop again even
                // after an exception.
                Monitor.Exit(receiveLock);
            }
        }
        #endregion

        #region bootloader update
        /// <summary>
        /// Waits for the device to appear with the standard USB ids, opens its port and handshakes.
        /// It then sends the image header and writes the padded image in 4096-byte pages, each of
        /// which must be acknowledged with "rs". Any failure throws an Exception with a translated
        /// message, after the finally block has closed the port. Progress goes to startPercent + 2
        /// after the header is accepted, then rises linearly to 100.
        /// </summary>
        public void RewriteFlash(BootloaderCommand.didChangeToBootloaderModeProgress controlProgressBar, int startPercent, string flashFilePath)
        {

            sReceiveString = "";
            PnPEntityInfo[] usbDevices;//获得BT1100_USB_VID

            //重覆尋找是否有USB裝置
            int tryCount = 0;
            // Polls every 100 ms. The loop ends as soon as WhoUsbDevice returns non-null, or
            // throws after 100 polls, about 10 s.
            do
            {
                Thread.Sleep(100);
                usbDevices = EZUSB.WhoUsbDevice(Constance.LANDAREN_STANDARD_VID, Constance.LANDAREN_STANDARD_PID);
                Console.WriteLine($"tryCount = " + tryCount);
                tryCount++;
                if (tryCount == 100)
                {
                    throw new Exception(Translator.getCurrentValue("resCanNotFindDevice"));
                }
            } while (usbDevices == null);




            if (usbDevices != null)
            {
                int comStartIndex = 0;
                int comEndIndex = 0;
                // Each device overwrites sComPortName, so the last device listed decides the port.
                foreach (var usbDevice in usbDevices)
                {
                    comStartIndex = usbDevice.Name.IndexOf('(') + 1;
                    comEndIndex = usbDevice.Name.IndexOf(')');
                    sComPortName = usbDevice.Name.Substring(comStartIndex, comEndIndex - comStartIndex);
                }
            }
            try
            {
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_BITS, DEFAULT_STOPBITS);
                objPort.Encoding = System.Text.Encoding.UTF8;
                // DataReceivedHandler appends to sReceiveString, which was emptied at the start of
                // this method; ReadData consumes it.
                objPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                objPort.Open();

                int tryTimes = 0;
                string handshakeResult = Constance.sTimeOut;
                //重覆握手，握不到會在ReadData內Timeout
                do
                {
                    // Each attempt waits up to 1 s in ReadData, so the handshake gives up after 10
                    // attempts, about 10 s.
                    objPort.Write(Constance.handshakeCmd);
                    handshakeResult = ReadData(1);
                    Console.WriteLine($"handshake失敗 = {tryTimes}次");
                    tryTimes++;

                } while (handshakeResult == Constance.sTimeOut && tryTimes < 10);
                if (handshakeResult == Constance.sTimeOut)
                {
                    Logger.e($"handshake失敗，handshake失敗{tryTimes}次");
                    throw new Exception(Translator.getCurrentValue("resFWUpdateFail_TryAgain"));
                }



                var startTime = DateTime.Now;



                long length;
                byte[] destination;
                using (var stream = new FileStream(flashFilePath, FileMode.Open))
                using (var reader = new BinaryReader(stream))
                {
                    length = stream.Length;
                    // The whole file is read into memory; the int cast limits it to files under 2
                    // GB.
                    destination = reader.ReadBytes((int)length);
                }
               
                // For example, a 5000-byte file becomes 8192 bytes, with the padding filled with
                // zeros.
                destination = FillArrayToMutipleOf4096(destination); //補齊bit至4096的倍數
                length = destination.Length;      //fill完的bin長度
                // The checksum is computed over the padded image, the same bytes that are sent
                // below.
                byte[] crc = FlashCRC(destination); //取得這個四位元乘以8192次做xor後的數字
                Array.Reverse(crc);                 //做byte[]的顛倒
                // For example, a checksum {01,02,03,04} is reversed to {04,03,02,01} and sent as
                // "04030201".
                string hexCRC = BitConverter.ToString(crc).Replace("-", "");   //byte[]轉string



                // The length is uppercase hex without leading zeros; 8192 gives "2000", so the
                // message becomes "rf,0,2000,04030201@".
                string strAddress = "0," + length.ToString("X");


                //發送燒錄前資訊
                //"rf" bin檔起始address + bin檔長度 + 四位元組CRC@
                objPort.Write($"rf,{strAddress},{hexCRC}@");
                // ReadData strips the '@', so the reply must be exactly "rf".
                string result = ReadData();
                if (result != "rf")
                {
                    Logger.e($"要求燒錄失敗，response = {result}");
                    throw new Exception(Translator.getCurrentValue("resFWUpdateFail_TryAgain"));
                }


                

                startPercent += 2; //2%是rewriteflash燒錄前做CRC check的時間
                controlProgressBar(startPercent);


                //開始燒錄4096包
                const int COUNT_PER_PACKAGE = 4096; //1page = 4KB = 4096
                // The length is a multiple of 4096, so each Array.Copy takes a full page without
                // running past the end; an empty file sends no pages.
                for (int i = 0; i < length; i += COUNT_PER_PACKAGE)
                {
                    byte[] packageBuffer = new byte[COUNT_PER_PACKAGE];
                    Array.Copy(destination, i, packageBuffer, 0, COUNT_PER_PACKAGE);

                    objPort.Write(packageBuffer, 0, COUNT_PER_PACKAGE);
                    result = ReadData();
                    if (result != "rs")
                    {
                        Logger.e($"燒錄第{i / COUNT_PER_PACKAGE}包失敗，response = {result}");
                        throw new Exception(Translator.getCurrentValue("resFWUpdateFail_TryAgain"));
                    }
                    else
                    {
                        //百分比 = 起始百分比 + (成功燒錄bin檔的長度) / (總長度) * (100 - 起始百分比)
                        int currentPercent = startPercent + (int)((float)(i + COUNT_PER_PACKAGE) / length * (100 - startPercent));
                        // For example, with startPercent 12 and length 8192, page 0 gives 12 + 0.5
                        // × 88 = 56 and page 1 gives 100.
                        controlProgressBar(currentPercent);
                    }
                }
                Logger.i("燒錄flash成功");

                var diffTime = DateTime.Now - startTime;
                var diffTimeString = diffTime.TotalMilliseconds.ToString();
                Console.WriteLine($"flash rewrite耗時{diffTimeString}ms");

            }
            finally
            {
                // Runs on success and on every thrown failure; the port is closed after a 500 ms
                // pause, and the handler is removed when the port was open.
                if (objPort != null && objPort.IsOpen == true)
                {
                    Thread.Sleep(500);
                    objPort.Close();
                    objPort.DataReceived -= DataReceivedHandler;
                }
            }
        }

        /// <summary>
        /// Runs on the port's event thread, appending whatever is buffered while ReadData polls
        /// sReceiveString on the caller's thread.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            sReceiveString += sp.ReadExisting();
        }


        /// <summary>
        /// Waits until the buffer contains '@' or timeOut seconds pass. Success returns the whole
        /// buffer with every '@' removed and empties it; for example, "rs@" gives "rs". If the
        /// elapsed time has reached timeOut, sTimeOut is returned even when an '@' arrived.
        /// </summary>
        private string ReadData(int timeOut = 10) //預設10秒鐘
        {
            var timeOutStart = DateTime.Now;
            while (!sReceiveString.Contains("@") && (DateTime.Now - timeOutStart).TotalSeconds < timeOut)
            {
                Thread.Sleep(100);
            }

            Thread.Sleep(10); 
            if ((DateTime.Now - timeOutStart).TotalSeconds >= timeOut)
            {
                return Constance.sTimeOut;
            }

            var sReceiveStringNoSymbol = sReceiveString.Replace("@", ""); //去掉結束符號
            Logger.i($"燒錄過程，收到=" + sReceiveString);
            sReceiveString = ""; //讀完清空receiveString
            return sReceiveStringNoSymbol; //如果字串有符號@就去掉回傳，如果都沒有@就回傳sTimeOut
        }

        /// <summary>
        /// XORs the image as 4-byte words, so result byte j is the XOR of every byte whose index
        /// modulo 4 is j. The bytes 01..08 give {01^05, 02^06, 03^07, 04^08} = {04,04,04,0C};
        /// padding zeros do not change the result.
        /// </summary>
        private byte[] FlashCRC(byte[] fullArray) //bootloader專用
        {
            // Padding makes the length a multiple of 4, so fullArray[i + 3] is always in range.
            fullArray = FillArrayToMutipleOf4096(fullArray);
            byte[] parity = new byte[4];
            for (int i = 0; i < fullArray.Length; i += 4) //每次跳四位
            {
                byte[] word = new byte[] { fullArray[i], fullArray[i + 1], fullArray[i + 2], fullArray[i + 3] };
                for (int j = 0; j < 4; j++)
                {
                    parity[j] = (byte)(word[j] ^ parity[j]);
                }
            }
            return parity;
        }

        /// <summary>
        /// Returns the same array when its length is already a multiple of 4096, including an empty
        /// array; otherwise it returns a new copy padded with zeros.
        /// </summary>
        private byte[] FillArrayToMutipleOf4096(byte[] readBin_ByteArray)
        {
            int fillCount = 0;
            // get the remain count.
            if (readBin_ByteArray.Length % 4096 != 0)
            {
                // For example, 5000 % 4096 = 904, so 3192 zeros are added to reach 8192.
                fillCount = 4096 - readBin_ByteArray.Length % 4096;
                var toListArray = new List<byte>();
                toListArray.AddRange(readBin_ByteArray);
                for (int i = 0; i < fillCount; i++)
                {
                    toListArray.Add(0);
                }
                return toListArray.ToArray();
            }
            else
                return readBin_ByteArray;
        }


        #endregion

        /// <summary>
        /// Event signatures. didReceivedProgress takes a percentage, and
        /// didEndReceivedDataByHTMLString is raised with true after a successful download.
        /// </summary>
        public delegate void didEndReceivedDataByHTMLString(bool bReceiveStatus);
        public delegate void didEndReceivedDataEmpty();
        public delegate void didErrorReceived();
        public delegate void didReceivedProgress(int iPercent);
        public delegate void willConnectedDevice();
    }
}
