/*
 * Checks that Translator returns the English texts from the resource assembly, and that Logger.e
 * writes one line (class.method, caller line, formatted message and level) to the system log in
 * the test's save folder.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace BatteryTester_BT1100.Tests
{
    public class AppTests : ProgramTest
    {
        [Fact]
        public void Translator_reads_the_english_text_from_ResourceAssembly()
        {
            Assert.Equal("Test Reports", Translator.getCurrentValue("title_testList"));
            Assert.Equal("search..", Translator.getCurrentValue("resSearch"));
        }

        [Fact]
        public void Logger_line_names_the_calling_method_and_its_line()
        {
            // LineHere is called on this same line, so the number it returns is the one Logger.e
            // should record.
            Logger.e("port {0} failed", "COM9"); int iLine = LineHere();

            string sLog = File.ReadAllText(Constance.BATTERYTESTER_SAVE_FOLDER + Constance.BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME);
            Assert.Equal("AppTests.Logger_line_names_the_calling_method_and_its_line | " + iLine + " | port COM9 failed | ERROR", sLog.Trim());
        }

        private static int LineHere([CallerLineNumber] int iLine = 0)
        {
            return iLine;
        }
    }
}
