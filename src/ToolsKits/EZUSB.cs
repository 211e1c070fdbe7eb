/*
 * Finds the Plug and Play devices that carry a given USB vendor and product ID by reading every
 * Win32_PnPEntity through WMI and matching the ID inside each DeviceID.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace ToolsKits
{
    public class PnPEntityInfo
    {
        public string Name;
    }

    public class EZUSB
    {
        /// <summary>
        ///     Every Win32_PnPEntity whose DeviceID holds VID_xxxx&amp;PID_xxxx, or null when none
        /// </summary>
        public static PnPEntityInfo[] WhoUsbDevice(ushort vid, ushort pid)
        {
            // X4 pads to four upper-case hex digits: vid 0x483 and pid 0x5740 give
            // VID_0483&PID_5740.
            string sUsbID = string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
            List<PnPEntityInfo> listDevices = new List<PnPEntityInfo>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity"))
            using (ManagementObjectCollection queryObjs = searcher.Get())
            foreach (ManagementObject queryObj in queryObjs)
            {
                if (Convert.ToString(queryObj["DeviceID"]).Contains(sUsbID))
                {
                    listDevices.Add(new PnPEntityInfo { Name = Convert.ToString(queryObj["Name"]) });
                }
            }

            // Callers test for null, not an empty array, when nothing matches.
            return listDevices.Count == 0 ? null : listDevices.ToArray();
        }
    }
}
