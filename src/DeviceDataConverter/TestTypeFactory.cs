/*
 * Holds the five report types as shared static instances, each built once, and finds one by the
 * type number that leads a record. The import of an exported page finds its type here from the
 * number in the page's report-type meta tag.
 */
using System;

namespace BatteryTester_BT1100.DeviceDataConverter
{
    /// <summary>
    ///     The five tests of the BT1100, by the type digit that leads each record
    /// </summary>
    public class TestTypeFactory
    {
        /// <summary>
        /// The fourth argument counts the shown fields, so types 1 and 2 get 15 cells a row (12 +
        /// 3).
        /// </summary>
        public static readonly TestType batteryTest_BT1100 = new TestType(1, "BatteryTest", Constance.BATTERYTESTER_BT_REPORT_FILE_NAME, 12, false);
        public static readonly TestType systemTest_BT1100 = new TestType(2, "SystemTest", Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME, 12, false);
        public static readonly TestType inVehicleTest_BT1100 = new TestType(3, "InVehicleTest", Constance.BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME, 15, false);
        // types 4 and 5: 6 head fields and one group, 14 and 10 fields
        public static readonly TestType packTest_BT1100 = new TestType(4, "PackTest", Constance.BATTERYTESTER_PACK_TEST_REPORT_FILE_NAME, 20, true);
        public static readonly TestType truckTest_BT1100 = new TestType(5, "TruckTest", Constance.BATTERYTESTER_TRUCK_TEST_REPORT_FILE_NAME, 16, true);

        private static readonly TestType[] arrTestTypes = { batteryTest_BT1100, systemTest_BT1100, inVehicleTest_BT1100, packTest_BT1100, truckTest_BT1100 };

        /// <summary>
        /// Returns null for a number with no type, such as 0 or 6.
        /// </summary>
        public static TestType GetTestType(int iType)
        {
            return Array.Find(arrTestTypes, type => type.representNumber == iType);
        }
    }
}
