/*
 * Looks up localized text through WPFLocalizeExtension: it builds a key in the library's
 * assembly:dictionary:key form and resolves it for the current culture.
 */
using System;
using WPFLocalizeExtension.Extensions;

namespace BatteryTester_BT1100
{
    class Translator
    {
        /// <summary>
        ///     Get current value by resource key
        /// </summary>
        /// <param name="iResKey"></param>
        /// <returns></returns>

        public static string getCurrentValue(UInt16 iResKey)
        {
            // The number is formatted in decimal, so an argument of 12 asks for the ResTexts key
            // "12".
            string sResouceKey = String.Format("ResourceAssembly:ResTexts:{0}", iResKey);
            LocTextExtension textExt = new LocTextExtension(sResouceKey);
            string sResult;

            textExt.ResolveLocalizedValue(out sResult);

            textExt = null;

            return sResult;
        }

        /// <summary>
        /// Same lookup as above, with the key text inserted unchanged.
        /// </summary>
        public static string getCurrentValue(string sResKey)
        {
            string sResouceKey = String.Format("ResourceAssembly:ResTexts:{0}", sResKey);
            LocTextExtension textExt = new LocTextExtension(sResouceKey);
            string sResult;

            textExt.ResolveLocalizedValue(out sResult);

            textExt = null;

            return sResult;
        }
    }
}
