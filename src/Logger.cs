/*
 * Writes error and info lines to the log file in the hidden application folder and echoes them to
 * the console. The public methods e and i only choose the level; write does the formatting and the
 * file append.
 */
using System;
using System.IO;

namespace BatteryTester_BT1100
{
    /// <summary>
    ///     寫至Log File的工具類
    /// </summary>
    public class Logger : CallingMethod
    {
        private enum LOGGER_TYPE
        {
            ERROR = 0, // error
            INFO = 1   // normal output
        }

        #region Private Method

        private static void write(LOGGER_TYPE iType, string sOutput, params string[] sValues)
        {
            try
            {
                // release build不要write info到
                if (Constance.IS_PRODUCT && LOGGER_TYPE.INFO == iType)
                {
                    return;
                }

                CallingMethod   iCallingMethod = new CallingMethod();
                string          sSaveFolder = Functions.createApplicationFolder();

                // sOutput is used as a composite format string over sValues, so its placeholders
                // start at {0} and literal braces must be doubled. For example, i("data = {0}",
                // "3,5") writes "<method> | <line> | data = 3,5 | INFO" followed by a newline.
                string sLoggerContent = string.Format("{0} | {1} | ", 
                                                       iCallingMethod.MethodName, 
                                                       iCallingMethod.LineNumber);
                sLoggerContent = string.Format(sLoggerContent + sOutput, sValues);
                sLoggerContent += " | " + (LOGGER_TYPE.ERROR == iType ? "ERROR" : "INFO") + Environment.NewLine;
                string sLoggerFile = sSaveFolder + Constance.BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME;

                Console.WriteLine(sLoggerContent);
                // The folder path already ends with a separator, so the file name is joined
                // directly. Only IOException is caught around this append.
                System.IO.File.AppendAllText(sLoggerFile, sLoggerContent);
            }
            catch (IOException)
            {
                Console.WriteLine("Logger can't write");
            }
        }

        #endregion

        #region Public Methods

        public static void e(string sOutput, params string[] sValues)
        {
            write(LOGGER_TYPE.ERROR, sOutput, sValues);
        }

        public static void i(string sOutput, params string[] sValues)
        {
            write(LOGGER_TYPE.INFO, sOutput, sValues);
        }

        #endregion
    }
}
