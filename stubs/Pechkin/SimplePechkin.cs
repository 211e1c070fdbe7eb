// Stand-in for Pechkin (HTML to PDF, not served by any registry here): only the members
// BatteryTester_BT1100 calls. It hands the HTML to the wkhtmltopdf program and returns the PDF.
using System;
using System.Diagnostics;
using System.IO;

namespace Pechkin
{
    public class GlobalConfig
    {
    }

    public class SimplePechkin
    {
        public SimplePechkin(GlobalConfig config)
        {
        }

        public byte[] Convert(string html)
        {
            string sHtmlFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
            string sPdfFile = Path.ChangeExtension(sHtmlFile, ".pdf");
            File.WriteAllText(sHtmlFile, html);
            try
            {
                using (Process objProcess = Process.Start(new ProcessStartInfo("wkhtmltopdf", "-q \"" + sHtmlFile + "\" \"" + sPdfFile + "\"") { UseShellExecute = false }))
                {
                    objProcess.WaitForExit();
                }
                return File.ReadAllBytes(sPdfFile);
            }
            finally
            {
                File.Delete(sHtmlFile);
                File.Delete(sPdfFile);
            }
        }
    }
}
