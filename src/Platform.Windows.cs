using System.Management;
using System.Text.RegularExpressions;

namespace SerialMon
{
    internal static partial class Platform
    {
        // ---- Windows: WMI Win32_PnPEntity entries whose name carries "(COMn)" ----
        private static void ListWindows(List<PortItem> list)
        {
            using var search = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (ManagementBaseObject o in search.Get())
            {
                string name = o["Name"] as string ?? "";
                var com = Regex.Match(name, @"\((COM\d+)\)");
                if (!com.Success) continue;
                // The device ID holds the USB ids, e.g. USB\VID_303A&PID_1001\...
                string id = o["PNPDeviceID"] as string ?? "";
                string vid = Regex.Match(id, @"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
                string pid = Regex.Match(id, @"PID_([0-9A-F]{4})", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
                string product = name.Substring(0, com.Index).Trim();
                string label = com.Groups[1].Value;
                if (product.Length > 0) label += "  ·  " + product;
                if (vid.Length > 0) label += "  (" + vid + ":" + pid + ")";
                list.Add(new PortItem { Name = com.Groups[1].Value, Label = label, UsbJtag = vid == "303a" && pid == "1001" });
            }
        }
    }
}
