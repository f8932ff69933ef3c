/*
 * Builds the list of serial ports shown to the user, with a readable label and a flag for native
 * USB ports, and also finds where the settings file is kept. ListPorts picks the enumerator for
 * the running OS and falls back to the bare names from SerialPort when that finds nothing or
 * throws. It then sorts and de-duplicates the list. The Linux path reads sysfs through Resolve and
 * Read. SettingsPath uses the program folder when it can write there, and a per-user folder
 * otherwise.
 */
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;

namespace SerialMon
{
    internal class PortItem
    {
        public string Name; // COM3, /dev/ttyUSB0, /dev/cu.usbmodem1101
        public string Label;
        public bool UsbJtag; // port is the ESP32/S3/C3 built-in USB-Serial/JTAG
        /// <summary>
        /// List controls show Label, while Name is the string used to open the port.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Platform-specific helpers: serial port enumeration with USB details (Windows,
    /// Linux sysfs, macOS /dev/cu.*), and the per-user settings location.
    /// </summary>
    internal static partial class Platform
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
        public static bool IsMac => OperatingSystem.IsMacOS();
        public static bool IsLinux => OperatingSystem.IsLinux();

        public static List<PortItem> ListPorts()
        {
            var list = new List<PortItem>();
            // Any exception from the OS-specific walk is swallowed, so a partial list may be kept.
            try
            {
                if (IsWindows) ListWindows(list);
                else if (IsLinux) ListLinux(list);
                else if (IsMac) ListMac(list);
            }
            catch { }
            if (list.Count == 0)
            {
                foreach (var name in SerialPort.GetPortNames())
                    list.Add(new PortItem { Name = name, Label = name });
            }
            // Digit runs are zero-padded to six places before comparing, so "COM3" becomes
            // "COM000003" and sorts before "COM10", which becomes "COM000010".
            list.Sort((a, b) => Natural(a.Name).CompareTo(Natural(b.Name)));
            var seen = new HashSet<string>();
            // HashSet.Add returns false for a repeat, so only the first entry for each Name is
            // kept after sorting.
            list.RemoveAll(p => !seen.Add(p.Name));
            return list;
        }

        public static bool Exists(string name)
        {
            // Windows port names are not file paths, so they are checked against the enumeration.
            // On other systems the name is a device path.
            if (IsWindows) return Array.IndexOf(SerialPort.GetPortNames(), name) >= 0;
            return File.Exists(name);
        }

        private static string Natural(string s) => Regex.Replace(s, @"\d+", m => m.Value.PadLeft(6, '0'));

        // ---- Linux: walk /sys/class/tty and read USB attributes from the parent device ----
        private static void ListLinux(List<PortItem> list)
        {
            foreach (var dir in Directory.GetDirectories("/sys/class/tty"))
            {
                string name = Path.GetFileName(dir);
                string dev = Path.Combine(dir, "device");
                // Entries with no device link have no hardware behind them and are skipped.
                if (!Directory.Exists(dev)) continue;
                // ttyS* of type 0 is a phantom 8250 port
                if (name.StartsWith("ttyS"))
                {
                    string type = Read(Path.Combine(dir, "type"));
                    // A ttyS port whose type file is missing or reads "0" is dropped.
                    if (type == null || type == "0") continue;
                }
                string vid = null, pid = null, product = null, manufacturer = null;
                var d = Resolve(dev);
                // Climbs at most five directories up from the resolved device. It stops at the
                // first one that has idVendor, which is the USB device. On non-USB ports vid stays
                // null and the label gets no USB details.
                for (int i = 0; i < 5 && d != null; i++, d = Path.GetDirectoryName(d))
                {
                    if (File.Exists(Path.Combine(d, "idVendor")))
                    {
                        vid = Read(Path.Combine(d, "idVendor"));
                        pid = Read(Path.Combine(d, "idProduct"));
                        product = Read(Path.Combine(d, "product"));
                        manufacturer = Read(Path.Combine(d, "manufacturer"));
                        break;
                    }
                }
                string label = "/dev/" + name;
                if (product != null) label += "  ·  " + product;
                else if (manufacturer != null) label += "  ·  " + manufacturer;
                // For example "/dev/ttyUSB0  ·  product  (vid:pid)". The product name is used
                // first, then the manufacturer.
                if (vid != null) label += "  (" + vid + ":" + pid + ")";
                list.Add(new PortItem
                {
                    Name = "/dev/" + name,
                    Label = label,
                    UsbJtag = string.Equals(vid, "303a", StringComparison.OrdinalIgnoreCase) && pid == "1001"
                });
            }
        }
        private static string Resolve(string path)
        {
            try
            {
                var di = new DirectoryInfo(path);
                // Follows the symlink chain to its final target. On failure null is returned,
                // which makes the ancestor loop run zero times.
                var t = di.ResolveLinkTarget(true);
                return t != null ? t.FullName : di.FullName;
            }
            catch { return null; }
        }
        private static string Read(string file)
        {
            // Returns the trimmed contents, or null when the file is absent or unreadable.
            try { return File.Exists(file) ? File.ReadAllText(file).Trim() : null; }
            catch { return null; }
        }

        // ---- macOS: /dev/cu.* (ignore tty.* - those block waiting for carrier) ----
        private static void ListMac(List<PortItem> list)
        {
            foreach (var file in Directory.GetFiles("/dev", "cu.*"))
            {
                string name = Path.GetFileName(file);
                if (name.Contains("Bluetooth-Incoming-Port") || name.Contains("debug-console")) continue;
                string label = file;
                bool jtag = false;
                // Every cu.usbmodem device is flagged UsbJtag. Bridge names only change the label.
                if (name.StartsWith("cu.usbmodem"))
                {
                    label += "  ·  USB modem / native USB";
                    jtag = true;
                }
                else if (name.StartsWith("cu.usbserial") || name.StartsWith("cu.wchusbserial") || name.StartsWith("cu.SLAB"))
                    label += "  ·  USB-UART bridge";
                list.Add(new PortItem { Name = file, Label = label, UsbJtag = jtag });
            }
        }

        public static string PermissionHint(string port)
        {
            // Linux gets a group-membership hint. Every other OS is told the port is busy.
            if (IsLinux) return "No permission for " + port + ". Run:  sudo usermod -aG dialout $USER  then log out and back in.";
            return port + " is in use by another program (Arduino IDE, another monitor?).";
        }

        public static string SettingsPath()
        {
            string portable = AppContext.BaseDirectory;
            // On macOS the program folder is never used. Elsewhere it is used only if a test write
            // there succeeds.
            if (!IsMac && Writable(portable)) return Path.Combine(portable, "SerialWizard.ini");
            string dir;
            if (IsMac) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Library", "Application Support", "Orbit Works");
            else if (IsLinux)
            {
                string cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                // Uses XDG_CONFIG_HOME when it is set and non-empty, otherwise .config under the
                // MyDocuments folder.
                dir = Path.Combine(string.IsNullOrEmpty(cfg) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".config") : cfg, "jalnelio");
            }
            else dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Orbit Works");
            // A failure to create the folder is ignored. The path is still returned, so any error
            // shows up when the file is written.
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "SerialWizard.ini");
        }
        private static bool Writable(string dir)
        {
            // Probes by writing an empty file and deleting it. Any exception counts as not
            // writable.
            try { var t = Path.Combine(dir, ".lwsm-write-test"); File.WriteAllText(t, ""); File.Delete(t); return true; }
            catch { return false; }
        }
    }
}
