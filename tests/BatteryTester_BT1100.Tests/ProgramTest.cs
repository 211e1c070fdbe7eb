using System;
using System.IO;
using System.Reflection;
using BatteryTester_BT1100;
using BatteryTester_BT1100.DeviceCommand;
using Xunit;

// Command keeps its port in static fields and Constance its folders: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatteryTester_BT1100.Tests
{
    /// <summary>
    /// Each test gets its own save folder and PnP entity folder.
    /// </summary>
    public abstract class ProgramTest : IDisposable
    {
        protected readonly string sFolder = Path.Combine(Path.GetTempPath(), "bt1100-" + Guid.NewGuid().ToString("N"));

        protected ProgramTest()
        {
            Constance.BATTERYTESTER_SAVE_FOLDER = sFolder + "/save/";
            Environment.SetEnvironmentVariable("PNP_ENTITY_FOLDER", sFolder + "/pnp");
            Directory.CreateDirectory(sFolder + "/pnp");
            // Command.copyHtmlImageIfNeed reads this Windows path, one folder name here; left empty.
            Directory.CreateDirectory(Path.GetDirectoryName(typeof(Command).Assembly.Location) + @"\DeviceDataConverter\Resource\Images\");
            Command.sComPortName = null;
        }

        protected string ReportOf(DeviceDataConverter.TestType type)
        {
            return File.ReadAllText(Constance.BATTERYTESTER_SAVE_FOLDER + type.saveFileName);
        }

        public void Dispose()
        {
            Directory.Delete(sFolder, true);
        }
    }
}
