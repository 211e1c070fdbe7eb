/*
 * Drives Command and BootloaderCommand against a Tester object on COM9, then checks the events
 * raised, the static device state and the HTML reports written to the per-test save folder.
 * Receive runs detection and a record request, and returns the names of every event that arrived,
 * so each transfer test asserts exactly which single outcome was raised. Fields and TruckGroup
 * build the comma-separated records, and RowCount counts report rows by their four-digit ids. Each
 * Tester lives only inside its using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BatteryTester_BT1100.DeviceCommand;
using BatteryTester_BT1100.DeviceDataConverter;
using BT1100Tester;
using Xunit;

namespace BatteryTester_BT1100.Tests
{
    /// <summary>
    /// Command and BootloaderCommand against the tester stand-in, as the screens call them.
    /// </summary>
    public class DeviceTests : ProgramTest
    {
        /// <summary>
        /// The tester object is created on this port, and detection is expected to report the same
        /// name in Command.sComPortName.
        /// </summary>
        const string COM_NAME = "COM9";

        /// <summary>
        /// Numbered placeholder values: Fields("b", 3) gives "b1,b2,b3", so a report cell shows
        /// which field of the record it came from.
        /// </summary>
        private static string Fields(string sPrefix, int iCount)
        {
            return string.Join(",", Enumerable.Range(1, iCount).Select(i => sPrefix + i));
        }

        /// <summary>A group of a truck test; field 4 is its state.</summary>
        private static string TruckGroup(string sPrefix, string sState)
        {
            // Ten values where the fifth (i == 5, index 4 counted from zero) is the state:
            // TruckGroup("tt", "1") gives "tt1,tt2,tt3,tt4,1,tt6,...,tt10".
            return string.Join(",", Enumerable.Range(1, 10).Select(i => i == 5 ? sState : sPrefix + i));
        }

        private static int RowCount(string sReport)
        {
            // Only data rows carry a four-digit id; the theme's header row has a class instead, so
            // it is not counted.
            return Regex.Matches(sReport, @"<tr id=""\d{4}"">").Count;
        }

        /// <summary>Detects the tester as PageControl's thread does, then asks for its records.</summary>
        private static Command Receive(out string sEnd, List<int> listPercent = null)
        {
            Command objCommand = new Command();
            Assert.True(objCommand.isDeviceAvailable());
            List<string> listEvents = new List<string>();
            ManualResetEventSlim objDone = new ManualResetEventSlim();
            // Each outcome event records its name and releases the wait, so whichever comes first
            // ends the wait and any later one still lands in listEvents during the sleep.
            objCommand.didEndReceivedData += bStatus => { listEvents.Add("end"); objDone.Set(); };
            objCommand.didEmptyReceivedData += () => { listEvents.Add("empty"); objDone.Set(); };
            objCommand.didErrorReceivedData += () => { listEvents.Add("error"); objDone.Set(); };
            // Progress is collected only when the caller passes a list; with null, the
            // null-conditional call drops it.
            objCommand.didReceivedProgressData += iPercent => listPercent?.Add(iPercent);

            objCommand.getDeviceTestData();
            // a silent tester is given up after Command's 10 s; a second event would follow within 1 s
            Assert.True(objDone.Wait(TimeSpan.FromSeconds(20)));
            Thread.Sleep(1000);
            // Joining all names means that a result of "end" also proves no "error" or "empty"
            // followed it.
            sEnd = string.Join(" ", listEvents);
            return objCommand;
        }

        [Fact]
        public void Detect_the_tester_by_its_ids_and_handshake()
        {
            using (new Tester(COM_NAME, new string[0]))
            {
                Command objCommand = new Command();
                int iWillConnect = 0;
                objCommand.willConnectedLANDARENDevice += () => iWillConnect++;

                Assert.True(objCommand.isDeviceAvailable());
                Assert.Equal(DEVICE_TYPE.READWRITE, objCommand.devicetype);
                Assert.Equal(COM_NAME, Command.sComPortName);
                // The version read from the tester during detection ends up in the program-wide
                // Constance.currentFirmwareVersion.
                Assert.Equal(Tester.Version, Constance.currentFirmwareVersion);
                // One detection raises the connect event exactly once.
                Assert.Equal(1, iWillConnect);
            }
        }

        [Fact]
        public void Detect_a_bootloader_only_tester_and_no_tester()
        {
            // With dfu: true the tester is detected as BOOTLOAD_ONLY rather than READWRITE.
            using (new Tester(COM_NAME, new string[0], dfu: true))
            {
                Command objCommand = new Command();
                Assert.True(objCommand.isDeviceAvailable());
                Assert.Equal(DEVICE_TYPE.BOOTLOAD_ONLY, objCommand.devicetype);
            }

            // Outside the using block nothing answers, and the failed detection leaves the static
            // type at UNKNOW and no port name.
            Assert.False(new Command().isDeviceAvailable());
            Assert.Equal(DEVICE_TYPE.UNKNOW, Command.emDeviceType);
            Assert.Null(Command.sComPortName);
        }

        [Fact]
        public void Receive_records_of_the_five_types_into_their_reports()
        {
            // Types 1 and 2 carry 12 values after the type digit and type 3 carries 15; types 4
            // and 5 carry a 2, six head values and groups: two pack groups of 14, then truck
            // groups of ten, three in the first test and one in the second.
            string[] arrRecords =
            {
                "1," + Fields("b", 12),
                "2," + Fields("s", 12),
                "3," + Fields("v", 15),
                "4,2," + Fields("ph", 6) + "," + Fields("pa", 14) + "," + Fields("pb", 14),
                "5,2," + Fields("th", 6) + "," + TruckGroup("tt", "1") + "," + TruckGroup("ta", "1") + "," + TruckGroup("tb", "2"),
                "5,2," + Fields("xh", 6) + "," + TruckGroup("xt", "7")
            };
            List<int> listPercent = new List<int>();
            using (new Tester(COM_NAME, arrRecords))
            {
                Receive(out string sEnd, listPercent);
                Assert.Equal("end", sEnd);
            }

            // Progress has to reach 100 at some point during the transfer.
            Assert.Contains(100, listPercent);
            Assert.Equal(1, RowCount(ReportOf(TestTypeFactory.batteryTest_BT1100)));
            Assert.Contains("<td>b1</td>", ReportOf(TestTypeFactory.batteryTest_BT1100));
            // b12 followed directly by the note input shows that all 12 values became cells and
            // nothing came after them.
            Assert.Contains("<td>b12</td><td><input", ReportOf(TestTypeFactory.batteryTest_BT1100));
            Assert.Equal(1, RowCount(ReportOf(TestTypeFactory.systemTest_BT1100)));
            Assert.Contains("<td>v15</td><td><input", ReportOf(TestTypeFactory.inVehicleTest_BT1100));
            string sPack = ReportOf(TestTypeFactory.packTest_BT1100);
            Assert.Equal(2, RowCount(sPack));
            Assert.Contains("<td>ph1</td>", sPack);
            // The 2 after the type digit is not rendered as a cell, and the two groups of 14 give
            // the two rows.
            Assert.DoesNotContain("<td>2</td>", sPack);
            Assert.Contains("<td>pb14</td><td><input", sPack);
            string sTruck = ReportOf(TestTypeFactory.truckTest_BT1100);
            // three groups of the first test, the first group alone of the stopped one
            Assert.Equal(4, RowCount(sTruck));
            Assert.Contains("<td>tb10</td><td><input", sTruck);
            // The state 7 of the stopped test's single group is the cell right after xt4.
            Assert.Contains("<td>xt4</td><td>7</td>", sTruck);
        }

        [Fact]
        public void Receive_from_an_empty_tester_a_record_of_no_type_and_a_broken_transfer()
        {
            using (new Tester(COM_NAME, new string[0]))
            {
                Receive(out string sEnd);
                // A tester with no records ends with the empty event alone.
                Assert.Equal("empty", sEnd);
            }
            using (new Tester(COM_NAME, new[] { "x,1,2,3" }))
            {
                Receive(out string sEnd);
                // A record whose type field is x matches no report type and ends the transfer with
                // error.
                Assert.Equal("error", sEnd);
            }
            // Neither the empty nor the failed transfer wrote any .html report; the save folder
            // may not even exist yet.
            Assert.False(Directory.Exists(Constance.BATTERYTESTER_SAVE_FOLDER) && Directory.GetFiles(Constance.BATTERYTESTER_SAVE_FOLDER, "*.html").Any());

            // a count it can't read: the port is closed, so the record that follows raises nothing more
            using (new Tester(COM_NAME, new[] { "1," + Fields("b", 12) }) { Count = "x" })
            {
                Receive(out string sEnd);
                Assert.Equal("error", sEnd);
            }
            // fewer records than its count: given up when nothing more comes, and the port serves again
            using (Tester objTester = new Tester(COM_NAME, new[] { "1," + Fields("b", 12) }) { Count = "2" })
            {
                Receive(out string sEnd);
                Assert.Equal("error", sEnd);

                objTester.Count = null;
                Receive(out sEnd);
                Assert.Equal("end", sEnd);
                // One row, not two: the broken transfer before it stored none of its records.
                Assert.Equal(1, RowCount(ReportOf(TestTypeFactory.batteryTest_BT1100)));
            }
        }

        [Fact]
        public async Task Erase_the_testers_records()
        {
            using (new Tester(COM_NAME, new[] { "1," + Fields("b", 12) }))
            {
                // Receive hands back the Command that received the record, and that same object
                // issues the erase.
                Assert.True(Receive(out string sEnd).doEraseDeviceData());

                // After the erase, a new transfer finds no records.
                Receive(out sEnd);
                Assert.Equal("empty", sEnd);

                // a tester that no longer answers: in bootloader mode it waits for its own requests
                new Command().doBootLoader();
                // The erase runs on another task, so a hang shows up as the 10 s delay winning the
                // race instead of blocking the test.
                Task<bool> objErase = Task.Run(() => new Command().doEraseDeviceData());
                Assert.Same(objErase, await Task.WhenAny(objErase, Task.Delay(TimeSpan.FromSeconds(10))));
                // The erase has to finish and report failure.
                Assert.False(await objErase);
            }
        }

        [Fact]
        public void Update_the_firmware_with_a_bin_file()
        {
            // 5000 bytes of i * 7 truncated to a byte, so the image is not all zeros and a
            // misplaced byte would show.
            byte[] arrBin = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(sFolder + "/fw.bin", arrBin);
            List<int> listPercent = new List<int>();
            using (Tester objTester = new Tester(COM_NAME, new string[0]))
            {
                Assert.True(new Command().isDeviceAvailable());

                new BootloaderCommand().doUpdateFirmware(sFolder + "/fw.bin", listPercent.Add);

                // The tester's flash must hold the 5000 file bytes followed by 3192 zero bytes,
                // 8192 bytes in all.
                Assert.Equal(arrBin.Concat(new byte[8192 - 5000]), objTester.FlashedImage);
                Assert.False(objTester.InBootloader);
                Assert.Equal(100, listPercent.Last());
                // Progress never goes down: the list equals its own sorted copy.
                Assert.Equal(listPercent.OrderBy(i => i), listPercent);
                Assert.False(Command.isUpdating);
                // After the update the tester has left the bootloader and is detected again as a
                // read-write device.
                Assert.True(new Command().isDeviceAvailable());
                Assert.Equal(DEVICE_TYPE.READWRITE, Command.emDeviceType);
            }
        }

        [Fact]
        public void Update_fails_when_the_tester_cannot_write_its_flash()
        {
            // 4096 zero bytes; the content does not matter because the tester cannot write its
            // flash.
            File.WriteAllBytes(sFolder + "/fw.bin", new byte[4096]);
            using (Tester objTester = new Tester(COM_NAME, new string[0]) { FailFlash = true })
            {
                Assert.True(new Command().isDeviceAvailable());

                Exception objError = Assert.ThrowsAny<Exception>(() => new BootloaderCommand().doUpdateFirmware(sFolder + "/fw.bin", iPercent => { }));

                // The failure reaches the caller as an exception carrying the translated try-again
                // text.
                Assert.Equal(Translator.getCurrentValue("resFWUpdateFail_TryAgain"), objError.Message);
                Assert.Null(objTester.FlashedImage);
                // The updating flag is cleared even though the update threw.
                Assert.False(Command.isUpdating);
            }
        }
    }
}
