/*
 * Restores saved control selections, generates demo serial traffic and runs the firmware flashing
 * panel. Added .bin files become ImageRow cards in both the images list and ImagesPanel. Each
 * card's offset is guessed from the sniffed image kind, and RefreshImageInfo re-checks every card
 * on each edit, toggle or chip change. StartFlash turns the ticked cards into a validated,
 * offset-sorted FlashJob, closes the monitor port, sets the flashing flag and runs FlashWorker on
 * a background thread. FlashLogLine, Stage and Progress can be called from that thread because
 * each posts its UI changes to the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace SerialMon
{
    public partial class MainWindow : Window
    {
        // ---------------- selection sync (saved with workspaces) ----------------

        static void SetIndex(ComboBox c, Dictionary<string, string> s, string k)
        {
            int i;
            // A value that does not parse or falls outside the item range leaves the current
            // selection alone; for example, "5" with three items is ignored.
            if (int.TryParse(Get(s, k), out i) && i >= 0 && i < c.Items.Count) c.SelectedIndex = i;
        }
        static void SetNum(RangeBase r, Dictionary<string, string> s, string k)
        {
            double v;
            // Invariant culture lets a saved "0.5" parse the same under any locale, and values
            // outside Minimum..Maximum are dropped rather than clamped.
            if (double.TryParse(Get(s, k), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= r.Minimum && v <= r.Maximum) r.Value = v;
        }
        static int CheckedIndex(Panel p)
        {
            for (int i = 0; i < p.Children.Count; i++)
                if (p.Children[i] is RadioButton rb && rb.IsChecked == true) return i;
            // When no button is checked this returns 0, the same as when the first button is
            // checked, so callers cannot tell the two apart.
            return 0;
        }
        static void CheckIndex(Panel p, string v)
        {
            int i;
            // Children that are not RadioButtons are skipped silently even when the index is in
            // range.
            if (int.TryParse(v, out i) && i >= 0 && i < p.Children.Count)
                if (p.Children[i] is RadioButton rb) rb.IsChecked = true;
        }

        // ---------------- demo data ----------------

        public void StartDemo()
        {
            // The fixed seed makes the noise repeat from run to run, and t grows by 0.05 per 50 ms
            // tick, so it roughly tracks seconds.
            var rnd = new Random(7); double t = 0; int n = 0;
            var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            tm.Tick += (_, __) =>
            {
                t += 0.05;
                var sb = new StringBuilder();
                sb.AppendFormat(CultureInfo.InvariantCulture, "temp:{0:F2}C,hum:{1:F1}%,pressure:{2:F2}hPa,light:{3}\r\n",
                    22 + 2.5 * Math.Sin(t / 3) + rnd.NextDouble() * 0.2,
                    48 + 9 * Math.Sin(t / 7 + 1),
                    1013 + 0.9 * Math.Sin(t / 11),
                    (int)(600 + 300 * Math.Sin(t / 2) + rnd.Next(40)));
                // Every 40th tick (about 2 s) adds a log-style line with an ANSI colour escape; at
                // n = 40 the heap figure is 215000 - 40 = 214960.
                if (++n % 40 == 0) sb.Append("I (" + (int)(t * 1000) + ") main: \x1b[32mloop ok\x1b[0m, free heap " + (215000 - n % 900) + " bytes\r\n");
                // Each tick's text is queued as UTF-8 bytes in rxQueue, stamped with the current
                // time.
                rxQueue.Enqueue(new KeyValuePair<DateTime, byte[]>(DateTime.Now, Encoding.UTF8.GetBytes(sb.ToString())));
            };
            tm.Start();
        }
        // ----------------------------------------------------------- flashing

        void BindFlash()
        {
            foreach (var b in new[] { "115200", "230400", "460800", "921600", "1500000", "2000000" })
                FlashBaudBox.Items.Add(b);
            // The items are strings, so selecting the string "921600" matches the added entry.
            FlashBaudBox.SelectedItem = "921600";

            AddImageBtn.Click += async (_, __) => await BrowseImages();
            // clicking the drop zone opens the picker too
            DropZone.PointerReleased += async (_, __) => await BrowseImages();

            FlashBtn.Click += (_, __) => StartFlash(false);
            DetectBtn.Click += (_, __) => StartFlash(true);
            // This only raises the cancelFlash flag and disables the button so it cannot be
            // pressed twice; the flash stops only when the worker notices the flag.
            CancelFlashBtn.Click += (_, __) => { cancelFlash = true; CancelFlashBtn.IsEnabled = false; FlashLogLine("Cancelling..."); };

            // a new chip choice makes already-added firmware suspicious again
            foreach (var c in ChipPanel.Children)
                ((RadioButton)c).IsCheckedChanged += (_, __) => RefreshImageInfo();
        }

        /// <summary>
        /// PlanChip treats a null entry here as no chip chosen; with no radio checked, entry 0 is
        /// used.
        /// </summary>
        string ChosenChip() { return ChipChoices[CheckedIndex(ChipPanel)]; }

        async Task BrowseImages()
        {
            // Several files can be picked at once, and the "All" filter allows images that do not
            // end in .bin.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Add firmware",
                AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType("Firmware images") { Patterns = new[] { "*.bin" } },
                                          FilePickerFileTypes.All },
            });
            var paths = new List<string>();
            foreach (var f in files)
            {
                // Picker items without a local file path are dropped.
                var p = f.TryGetLocalPath();
                if (p != null) paths.Add(p);
            }
            if (paths.Count > 0) AddImages(paths.ToArray());
        }

        void AddImages(string[] paths)
        {
            var files = new List<string>();
            foreach (var p in paths)
            {
                // A directory contributes only the .bin files at its top level.
                if (Directory.Exists(p)) files.AddRange(Directory.GetFiles(p, "*.bin"));
                else if (File.Exists(p)) files.Add(p);
            }
            bool merged = false;
            foreach (var f in files)
            {
                try
                {
                    var fi = new FileInfo(f);
                    // 64 << 20 is 67,108,864 bytes, so anything over 64 MB is rejected and the
                    // remaining files still load.
                    if (fi.Length > 64 << 20) { Error(fi.Name + " is too large to be a firmware image"); continue; }
                    // re-adding the same file replaces it rather than duplicating
                    foreach (var x in images.ToArray()) if (x.Path == f) RemoveImage(x);
                    // Read failures here are caught below, so one bad file does not stop the
                    // others from loading.
                    var row = AddImageRow(f, File.ReadAllBytes(f));
                    if (row.Kind == EspLoader.ImageKind.Merged) merged = true;
                }
                catch (Exception ex) { Error("Could not read " + Path.GetFileName(f) + ": " + ex.Message); }
            }
            // a factory .bin already contains bootloader, table and app - flashing
            // the separate pieces on top of it as well would only fight over the same offsets
            if (merged)
            {
                // Only ticked separate parts are counted and unticked, so the toast reports what
                // actually changed.
                int n = 0;
                foreach (var x in images)
                    if (x.Kind != EspLoader.ImageKind.Merged && x.Enabled.IsChecked == true) { x.Enabled.IsChecked = false; n++; }
                if (n > 0) Toast("Using the merged image at 0x0 - unticked " + n + " separate part(s)");
            }
            RefreshImageInfo();
        }

        // chip to judge an image against - the chosen one, else the one the image was built for
        string PlanChip(ImageRow r)
        {
            string choice = ChosenChip();
            // A chosen chip overrides whatever the image header says.
            if (choice != null) return choice;
            // A negative id means the image does not name a chip, and null is returned.
            int id = EspLoader.ImageChipOf(r.Data, r.Kind);
            return id >= 0 ? EspLoader.ChipNameFor(id) : null;
        }

        uint GuessOffset(ImageRow r)
        {
            switch (r.Kind)
            {
                case EspLoader.ImageKind.Merged: return 0;
                // When no chip is known, the bootloader offset for ESP32-S3 is used.
                case EspLoader.ImageKind.Bootloader: return EspLoader.BootloaderOffsetFor(PlanChip(r) ?? "ESP32-S3");
                case EspLoader.ImageKind.PartitionTable: return 0x8000;
                // OTA data defaults to 0xD000, and a file whose name contains "boot_app0" goes to
                // 0xE000.
                case EspLoader.ImageKind.OtaData: return Path.GetFileName(r.Path).ToLowerInvariant().Contains("boot_app0") ? 0xE000u : 0xD000u;
                default: return 0x10000; // app
            }
        }

        // what is wrong with sending this kind of image to this sector, or null
        static string OffsetProblem(EspLoader.ImageKind kind, uint off, string chip)
        {
            // A null result means this kind has no fixed offset for this chip, so only the app
            // check below applies.
            uint? req = EspLoader.RequiredOffset(kind, chip);
            // For example, an App placed at 0x8000 passes this check if it has no fixed offset,
            // then fails the 0x10000 check below.
            if (req != null && req != off)
                return "a " + EspLoader.KindName(kind) + (kind == EspLoader.ImageKind.Bootloader && chip != null ? " for " + chip : "")
                     + " must go at 0x" + req.Value.ToString("X") + ", not 0x" + off.ToString("X");
            // an image that overlaps the bootloader / partition table bricks it quietly
            if (kind == EspLoader.ImageKind.App && off < 0x10000)
                return "an application below 0x10000 would overwrite the bootloader or partition table";
            return null;
        }

        ImageRow AddImageRow(string path, byte[] data)
        {
            // The kind is sniffed from the file contents together with its name, and it drives the
            // guessed offset and all later checks.
            var row = new ImageRow { Path = path, Data = data, Kind = EspLoader.Sniff(data, Path.GetFileName(path)) };

            // Columns: the switch, a 118-pixel offset box, the name and info stretching to fill,
            // then the remove button.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,118,*,Auto") };

            row.Enabled = new CheckBox { IsChecked = true, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            row.Enabled.Classes.Add("switch");
            ToolTip.SetTip(row.Enabled, "Include in this flash");

            // The offset is filled in before the TextChanged handler is attached, so building the
            // card does not trigger a refresh.
            row.Offset = new TextBox { Text = "0x" + GuessOffset(row).ToString("X") };
            row.Offset.Classes.Add("input");
            ToolTip.SetTip(row.Offset, "Flash offset (hex)");
            Grid.SetColumn(row.Offset, 1);

            var name = new TextBlock { Text = Path.GetFileName(path), FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            ToolTip.SetTip(name, path);
            row.Info = new TextBlock { FontFamily = chart.Options.Mono, FontSize = 11.5, Foreground = B("#687570"), Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            var mid = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            mid.Children.Add(name);
            mid.Children.Add(row.Info);
            Grid.SetColumn(mid, 2);

            var rm = new Button { Width = 32, Height = 32, Content = new Avalonia.Controls.Shapes.Path { Data = Avalonia.Media.Geometry.Parse("M6 6l12 12M18 6L6 18"), Classes = { "ic" } } };
            rm.Classes.Add("icon");
            ToolTip.SetTip(rm, "Remove");
            Grid.SetColumn(rm, 3);
            // Removing a card needs a refresh so the totals and the merged-image checks on other
            // cards update.
            rm.Click += (_, __) => { RemoveImage(row); RefreshImageInfo(); };

            grid.Children.Add(row.Enabled);
            grid.Children.Add(row.Offset);
            grid.Children.Add(mid);
            grid.Children.Add(rm);

            var border = new Border
            {
                Child = grid,
                Background = B("#FBFCFC"),
                BorderBrush = B("#E3E9E6"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 8),
            };
            row.Ui = border;

            // re-check as the offset is typed, not once per file
            row.Enabled.Click += (_, __) => RefreshImageInfo();
            row.Offset.TextChanged += (_, __) => RefreshImageInfo();

            // The images list and ImagesPanel are kept in step; RemoveImage takes a row out of
            // both.
            images.Add(row);
            ImagesPanel.Children.Add(border);
            return row;
        }

        void RemoveImage(ImageRow r)
        {
            images.Remove(r);
            ImagesPanel.Children.Remove(r.Ui);
        }

        static bool TryParseOffset(string s, out uint v)
        {
            // Both "0x10000" and "10000" are read as hexadecimal, so a bare number is never
            // decimal; empty or null text fails to parse.
            s = (s ?? "").Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
            return uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
        }

        static string Size(long n)
        {
            // Below 1 MiB the size is shown in KB (1500 bytes gives "1.5 KB"); from 1,048,576
            // bytes up it is in MB (2,097,152 gives "2.00 MB").
            return n < 1 << 20 ? (n / 1024.0).ToString("0.0") + " KB" : (n / 1048576.0).ToString("0.00") + " MB";
        }

        // says what the file is for and, once the chip is known, what it was built for
        string Describe(ImageRow r)
        {
            int id = EspLoader.ImageChipOf(r.Data, r.Kind);
            // The chip part appears only when the image header names one.
            return EspLoader.KindName(r.Kind) + (id >= 0 ? " · " + EspLoader.ChipNameFor(id) : "") + " · " + Size(r.Data.Length);
        }

        void RefreshImageInfo()
        {
            foreach (var r in images)
            {
                uint off;
                string info;
                // Checks run in order: parse, then 4 KB alignment, then kind-specific rules. For
                // example, "0x10800" parses, but 0x10800 % 0x1000 = 0x800, so the alignment
                // message wins.
                string problem1 = !TryParseOffset(r.Offset.Text, out off) ? "not a hex offset"
                               : off % 4096 != 0 ? "offset must be a multiple of 0x1000" : null;
                string problem = problem1 ?? OffsetProblem(r.Kind, off, PlanChip(r));
                info = problem == null ? Describe(r) : Describe(r) + "  —  " + problem;
                r.Info.Text = info;
                r.Info.Foreground = B(problem == null ? "#687570" : "#B42318");
                r.Offset.Foreground = B(problem == null ? "#0D1513" : "#B42318");
                // a switched-off card should be visibly out of the plan, not just forgotten
                r.Ui.Opacity = r.Enabled.IsChecked == true ? 1 : 0.55;
            }
            int active = 0; long total = 0;
            foreach (var r in images)
                if (r.Enabled.IsChecked == true) { active++; total += r.Data.Length; }
            // While flashing, FlashDetail belongs to the progress and stage text, so the plan
            // summary is not written.
            if (!flashing)
                FlashDetail.Text = active == 0 ? "Add firmware, then press Flash." : active + " image" + (active == 1 ? "" : "s") + ", " + Size(total) + " to write";
        }

        // firmware built for a different chip flashes without complaint and then boot-loops
        static string CheckImagesForChip(List<FlashImage> list, string chip, int chipId)
        {
            // The bootloader offset depends on the chip, so a merged image is also checked at that
            // position.
            var bootOff = EspLoader.BootloaderOffsetFor(chip);
            foreach (var img in list)
            {
                // The header at byte 0 is checked first. If BootloaderOffsetFor returned 0x1000, a
                // 1 MB image at offset 0 covers it, and byte 0x1000 within the image is checked
                // too.
                var found = new List<int> { EspLoader.ImageChip(img.Data, 0) };
                if (img.Offset <= bootOff && bootOff < img.Offset + img.Data.Length)
                    found.Add(EspLoader.ImageChip(img.Data, (int)(bootOff - img.Offset)));
                foreach (var id in found)
                    if (id >= 0 && id != chipId)
                        return img.Name + " was built for " + EspLoader.ChipNameFor(id) + ", but the board is an " + chip + ".";
            }
            return null;
        }

        void StartFlash(bool detectOnly)
        {
            // Guards against starting a second flash while one is running.
            if (flashing) return;
            string name = SelectedPortName();
            if (name == null) { Error("Pick a serial port first"); return; }
            PortItem item = FindPort(name);

            var job = new FlashJob
            {
                Port = name,
                UsbJtag = item != null && item.UsbJtag,
                AutoReset = CheckedIndex(ResetPanel) == 0,
                Verify = VerifyChk.IsChecked == true,
                Chip = ChosenChip(),
                MonitorBaud = CurrentBaud(),
                DetectOnly = detectOnly,
            };
            int fb;
            // An unparsable or non-positive baud falls back to 921600.
            job.FlashBaud = int.TryParse(FlashBaudBox.SelectedItem as string, out fb) && fb > 0 ? fb : 921600;
            // Detect-only goes back to monitoring only if a port was open before; a real flash
            // follows the checkbox instead.
            job.ThenMonitor = detectOnly ? port != null : ThenMonitorChk.IsChecked == true;

            if (!detectOnly)
            {
                var list = new List<FlashImage>();
                foreach (var r in images)
                {
                    // These are the same checks RefreshImageInfo shows, but here the first failure
                    // aborts the whole job before the port is touched.
                    if (r.Enabled.IsChecked != true) continue;
                    uint off;
                    if (!TryParseOffset(r.Offset.Text, out off)) { Error("Bad offset for " + Path.GetFileName(r.Path)); return; }
                    if (off % 4096 != 0) { Error("Offset 0x" + off.ToString("X") + " is not on a 4 KB sector boundary"); return; }
                    string why = OffsetProblem(r.Kind, off, PlanChip(r));
                    if (why != null) { Error(Path.GetFileName(r.Path) + ": " + why); return; }
                    list.Add(new FlashImage { Offset = off, Data = r.Data, Name = Path.GetFileName(r.Path), Kind = r.Kind });
                }
                if (list.Count == 0) { Error("Add at least one .bin to flash"); return; }
                // Sorting by offset means overlap only needs checking between neighbours.
                list.Sort((a, b) => a.Offset.CompareTo(b.Offset));
                // For example, an image at 0x0 of 0x9000 bytes followed by one at 0x8000 gives
                // 0x9000 > 0x8000, an overlap. The uint + int sum is computed as long, so it
                // cannot wrap.
                for (int i = 1; i < list.Count; i++)
                    if (list[i - 1].Offset + list[i - 1].Data.Length > list[i].Offset)
                    { Error(list[i - 1].Name + " overlaps " + list[i].Name); return; }
                job.Images = list;
            }

            // the port is only free once we stop reading it
            reconnectName = null;
            if (port != null) Disconnect(null);

            // flashing and cancelFlash are set on the UI thread before the worker starts, so the
            // worker never sees a stale cancel flag.
            flashing = true;
            cancelFlash = false;
            FlashBtn.IsEnabled = DetectBtn.IsEnabled = false;
            CancelFlashBtn.IsEnabled = true;
            FlashBtnText.Text = detectOnly ? "Detecting..." : "Flashing...";
            FlashProgress.Value = 0; FlashPct.Text = "0%";
            FlashLog.Text = "";
            SetStatus((detectOnly ? "Detecting chip on " : "Flashing ") + ShortName(name), Tone.Busy);
            UpdateUiState();
            Stage("Connecting", "Resetting the board into its bootloader...");

            // A background thread does not keep the process alive if the window closes mid-flash.
            var w = new Thread(() => FlashWorker(job)) { IsBackground = true, Name = "flash" };
            w.Start();
        }

        void FlashLogLine(string s)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\n";
            // Posted to the UI thread because this is called from the flash worker; each line is
            // appended at the end and the log scrolled down.
            Dispatcher.UIThread.Post(() => { FlashLog.Document.Insert(FlashLog.Document.TextLength, line); FlashLog.ScrollToEnd(); });
        }
        void Stage(string stage, string detail)
        {
            // A null detail keeps the current FlashDetail text and only the stage label changes.
            Dispatcher.UIThread.Post(() => { FlashStage.Text = stage; if (detail != null) FlashDetail.Text = detail; });
        }
        void Progress(long done, long total, System.Diagnostics.Stopwatch sw, bool force)
        {
            // Posts are limited to one every 80 ms through the shared lastProgressPost field,
            // unless force is set, for example for a final update.
            if (!force && (DateTime.Now - lastProgressPost).TotalMilliseconds < 80) return;
            lastProgressPost = DateTime.Now;
            // A zero total counts as complete, which avoids dividing by zero.
            double frac = total > 0 ? (double)done / total : 1;
            double secs = sw.Elapsed.TotalSeconds;
            // No rate is computed in the first 0.2 s, when a small elapsed time would give a
            // wildly high speed.
            double bps = secs > 0.2 ? done / secs : 0;
            // Example: 1 MB of 4 MB done in 10 s gives about 104,858 B/s, so 3 MB remaining shows
            // "0:30 left".
            string eta = bps > 0 && done < total ? "  ·  " + TimeSpan.FromSeconds((total - done) / bps).ToString(@"m\:ss") + " left" : "";
            string detail = Size(done) + " of " + Size(total) + (bps > 0 ? "  ·  " + (bps / 1024).ToString("0") + " KB/s" : "") + eta;
            Dispatcher.UIThread.Post(() =>
            {
                // The fraction is scaled by 1000 for the progress bar, while the label shows whole
                // percent, truncated.
                FlashProgress.Value = frac * 1000;
                FlashPct.Text = ((int)(frac * 100)).ToString() + "%";
                FlashDetail.Text = detail;
            });
        }
    }
}
