/*
 * A COM-visible object whose methods page script calls; each call is turned into an event that the
 * host subscribes to. It keeps two kinds of state between calls: the last recorded scroll
 * position, and the text seen at the last focus or edit, which decides when decodeWarrantyCode is
 * raised. Getter calls are answered by the host's handlers through events that return values.
 * Every event except didDeleteData is raised without a null check, so the host must subscribe to
 * them before the page calls in.
 */
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;

namespace BatteryTester_BT1100
{
    [ComVisibleAttribute(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class ObjectForScriptingHelper
    {
        #region Delegate function

        public delegate void saveIDEvent(string id);
        public delegate void decodeEvent(string sIndex, string sValue);
        public delegate void didEditDataWithString(string sIndex, string sValue); 
        public delegate void didDeleteDataByArray(string[] arrIndex); 
        /// <summary>
        /// Events of this type return a value; when several handlers are attached, the caller gets
        /// the last handler's result.
        /// </summary>
        public delegate string getIDEvent(); 
        public delegate void saveCursorPosEvent(int cursorPos); 
        public delegate int getCursorPosEvent();

        #endregion

        #region Public variable

        public event didDeleteDataByArray didDeleteData; 
        public event didEditDataWithString didEditData; 
        public event decodeEvent decodeWarrantyCode;
        public event saveIDEvent saveTextID;
        public event getIDEvent getTextID;
        public event saveCursorPosEvent saveCursorPos;
        public event getCursorPosEvent getCursorPos;

        #endregion

        #region Private variable

        private double scrollX;
        private double scrollY;

        #endregion

        #region Constructor

        public ObjectForScriptingHelper()
        {
        }

        #endregion

        #region Public function

        /// <summary>
        /// 記錄TextBox與cursor位置
        /// </summary>
        /// <param name="id">Control id where the cursor stays </param>
        /// <param name="cursorPos">cursor position in the Text box</param>
        public void doOnClickFromJavascript(string id, int cursorPos)
        {
            // Both events are raised without a check, so a missing handler throws
            // NullReferenceException back into the script call.
            saveTextID(id);
            saveCursorPos(cursorPos);
        }

        /// <summary>
        /// Recording the TextBox value when get focus
        /// </summary>
        /// <param name="sValue">The value where the cursor stays now</param>
        public void doOnFocusFromJavascript(string sValue)
        {
            // Sets the baseline that the focus-out and key-up handlers compare against; null
            // counts as empty text.
            if (null == sValue)
            {
                preTextLength = 0;
                preTextString = "";
            }
            else
            {
                preTextLength = sValue.Length;
                preTextString = sValue;
            }
        }

        private int preTextLength = 0;
        private string preTextString = "";

        /// <summary>
        /// 儲存資料
        /// </summary>
        /// <param name="sIndex">editable column index</param>
        /// <param name="sValue">value where the cursor stays now</param>
        public void doOnFocusOutFromJavascript(string sIndex, string sValue)
        {
            // 清掉ID記錄
            saveTextID(null);
            // didEditData receives sValue before null is turned into an empty string, so its
            // handler may receive null.
            didEditData(sIndex, sValue);

            if (null == sValue)
            {
                sValue = "";
            }

            // Decoding happens only when the text changed, and either the new text has 12
            // characters or the previous text had 12. For example, a baseline of "ABC" followed by
            // a 12-character value decodes it. A 12-character baseline shortened to 11 decodes the
            // 11-character text. Going from 5 to 6 characters raises nothing.
            if (12 == sValue.Length && 
                preTextString != sValue)
            {
                decodeWarrantyCode(sIndex, sValue);
            }
            else if (12 == preTextLength &&
                     preTextString != sValue)
            {
                decodeWarrantyCode(sIndex, sValue);
            }

            // Updating the baseline here stops the same 12-character value from being decoded
            // twice in a row.
            preTextLength = sValue.Length;
            preTextString = sValue;
        }

        /// <summary>
        /// get focus control at the movement
        /// </summary>
        /// <returns></returns>
        public string getFocusFromJavascript()
        {
            return getTextID();
        }

        /// <summary>
        /// get cursor position in the text control
        /// </summary>
        /// <returns></returns>
        public int getCursorPosFromJavascript()
        {
            return getCursorPos();
        }

        /// <summary>
        /// 按下上下左右會取得記錄當時的cursor位置
        /// </summary>
        /// <param name="sValue">更新TextBox數值</param>
        /// <param name="cursorPos">cursor的位置</param>
        public void doKeyUpFromJavascript(int keyCode, string sIndex, string sValue, int cursorPos)
        {
            // Same decode rule as focus-out, except that the cursor position is saved instead of
            // the focused id being cleared.
            saveCursorPos(cursorPos);
            didEditData(sIndex, sValue);

            if (null == sValue)
            {
                sValue = "";
            }

            if (12 == sValue.Length && 
                preTextString != sValue)
            {
                decodeWarrantyCode(sIndex, sValue);
            }
            else if (12 == preTextLength && 
                     preTextString != sValue)
            {
                decodeWarrantyCode(sIndex, sValue);
            }

            preTextLength = sValue.Length;
            preTextString = sValue;
        }

        /// <summary>
        /// 紀錄Scroll後的位置
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void recordScrollPosFromJavascript(double x, double y)
        {
            // Stored only so script can read it back through the two getters below; both return 0
            // until the first call.
            scrollX = x;
            scrollY = y;
        }

        /// <summary>
        /// Get scroll X value
        /// </summary>
        /// <returns></returns>
        public double getScrollXFromJavascript()
        {
            return scrollX;
        }

        /// <summary>
        /// Get scroll Y value
        /// </summary>
        /// <returns></returns>
        public double getScrollYFromJavascript()
        {
            return scrollY;
        }

        /// <summary>
        /// 刪除選取資料
        /// </summary>
        /// <param name="sData"></param>
        /// <returns></returns>
        public void doDeleteDataFromJavascript(string sData)
        {
            string sDialogTitle = Translator.getCurrentValue("resNoticeDialogTitle");
            string sMessage = Translator.getCurrentValue("resDeleteDataMessage");

            MessageBoxResult msgBoxRes = MessageBox.Show(sMessage, sDialogTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Nothing is deleted unless the user answers Yes and a handler is attached. An empty
            // string is logged and then ignored. "3,5,9" is passed on as three entries, and "3,,5"
            // keeps an empty middle entry.
            if (MessageBoxResult.Yes == msgBoxRes)
            {
                if (null != didDeleteData)
                {
                    Logger.i("data = {0}", sData);
                    if (0 == sData.Length)
                    {
                        return;
                    }

                    didDeleteData(sData.Split(new char[] { ',' }));
                }
            }
        }

        #endregion
    }

}
