/*
 * Runs the serial-monitor side of the main window: opening, watching and reopening a port,
 * receiving and showing data, searching the output, sending, saving and persisting settings.
 * Received bytes arrive on the port's event thread in OnDataReceived, are queued with a timestamp
 * in rxQueue, and are merged by Drain on the UI thread into one Chunk that AddChunk stores and
 * renders. MakePort builds a port from the current controls, Connect opens it and AdoptPort makes
 * it current, while ReconnectTick polls for a lost device and reopens it within a time window. The
 * loading flag suppresses toasts while settings or ports are reloaded programmatically.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace SerialMon;

public partial class MainWindow : Window
{
        void DrawSpark()
        {
            // Nothing is drawn until the control has been laid out with a real size.
            var w = Spark.Bounds.Width; var h = Spark.Bounds.Height;
            if (w <= 0 || h <= 0) return;
            // The floor of 64 keeps a few small values from stretching to full height; larger
            // samples raise the scale so the highest one reaches the top margin.
            double max = 64;
            foreach (var s in samples) max = Math.Max(max, s);
            var line = new List<Avalonia.Point>();
            var fill = new List<Avalonia.Point>();
            double scale = w / 71.0;
            // Samples are right-aligned: with fewer than SparkSamples values, start is positive
            // and the line begins further right, so the newest sample always sits at the same x.
            int start = SparkSamples - samples.Count;
            for (int i = 0; i < samples.Count; i++)
            {
                // The y value leaves a 2-pixel bottom margin and uses h - 10 of height; for h =
                // 40, max = 64 and a sample of 32, y = 40 - 2 - 0.5 * 30 = 23.
                var pt = new Avalonia.Point((start + i) * scale, h - 2 - samples[i] / max * (h - 10));
                line.Add(pt);
                fill.Add(pt);
            }
            // The fill polygon is closed along the bottom, from under the first sample to the
            // bottom-right corner; with no samples both lists stay empty and nothing is shown.
            if (samples.Count > 0)
            {
                fill.Add(new Avalonia.Point(w, h));
                fill.Insert(0, new Avalonia.Point(start * scale, h)); // close left edge
            }
            SparkLine.Points = line;
            SparkFill.Points = fill;
        }

        void RefreshPorts()
        {
            // The previous selection is read before the list is replaced so the same device stays
            // selected by name after a refresh.
            var previous = SelectedPortName(); ports = Platform.ListPorts();
            PortBox.Items.Clear();
            foreach (var p in ports) PortBox.Items.Add(p);
            SelectPort(previous);
            // Falls back to the first port when the old one is gone or nothing was selected.
            if (PortBox.SelectedIndex < 0 && PortBox.Items.Count > 0) PortBox.SelectedIndex = 0;
            // While loading is set, as during startup or a reconnect, the refresh stays silent.
            if (!loading) Toast(ports.Count == 0 ? "No serial ports found" : ports.Count + " port(s) found");
        }

        string SelectedPortName()
        {
            return (PortBox.SelectedItem as PortItem)?.Name;
        }

        /// <summary>
        /// Returns null when no listed port has that name.
        /// </summary>
        PortItem FindPort(string name) { return ports.Find(delegate (PortItem p) { return p.Name == name; }); }

        void SelectPort(string name)
        {
            // A null name leaves the current selection unchanged; an unknown name does the same
            // because the loop finds no match.
            if (name == null) return;
            for (int i = 0; i < PortBox.Items.Count; i++)
                if (((PortItem)PortBox.Items[i]).Name == name) { PortBox.SelectedIndex = i; return; }
        }

        int CurrentBaud()
        {
            int b;
            // Blank, non-numeric, zero or negative text all fall back to 115200, so MakePort
            // always gets a usable rate.
            return int.TryParse(BaudBox.Text, out b) && b > 0 ? b : 115200;
        }

        void ApplyBaud()
        {
            int b;
            // Bad input is not kept: the box reverts to the open port's rate, or to 115200 when
            // disconnected.
            if (!int.TryParse(BaudBox.Text, out b) || b <= 0)
            {
                BaudBox.Text = port != null ? port.BaudRate.ToString() : "115200"; return;
            }
            // With no open port the typed rate is only used by the next MakePort; an unchanged
            // rate skips the reconfiguration.
            if (port == null || port.BaudRate == b) return;
            try
            {
                port.BaudRate = b;                         // already open - change in place
            }
            catch (Exception ex) { Error("Baud " + b + " rejected: " + ex.Message); BaudBox.Text = port.BaudRate.ToString(); return; }
            UpdateUiState();
        }

        /// <summary>
        /// Returns true only when the port opened and became current; quiet suppresses error
        /// messages so ReconnectTick can retry silently.
        /// </summary>
        bool Connect(string name, bool quiet)
        {
            if (name == null) { Error("No serial port selected"); return false; }
            var p = MakePort(name);
            // SerialPort.Open throws UnauthorizedAccessException when the port is busy or access
            // is denied, which gets a platform-specific hint instead of the raw message.
            try { p.Open(); }
            catch (UnauthorizedAccessException)
            {
                p.Dispose();
                if (!quiet) Error(Platform.PermissionHint(name));
                return false;
            }
            catch (Exception ex)
            {
                p.Dispose();
                if (!quiet) Error(ShortName(name) + ": " + ex.Message.TrimEnd('.'));
                return false;
            }
            // The receive handler is attached only after a successful open, and Disconnect
            // detaches it again.
            p.DataReceived += OnDataReceived;
            AdoptPort(p);
            SendBox.Focus();
            return true;
        }

        /// <summary>
        /// Every setting is taken from the current controls at the moment of connecting, so changes
        /// to them affect only the next connection, apart from the baud rate, which ApplyBaud can
        /// change live.
        /// </summary>
        SerialPort MakePort(string name)
        {
            string stopText = Sel(StopBox);
            var p = new SerialPort
            {
                PortName = name,
                BaudRate = CurrentBaud(),
                DataBits = int.Parse(Sel(DataBox)),
                Parity = (Parity)Enum.Parse(typeof(Parity), Sel(ParityBox)),
                StopBits = stopText == "1" ? StopBits.One : stopText == "2" ? StopBits.Two : StopBits.OnePointFive,
                Handshake = FlowBox.SelectedIndex == 1 ? Handshake.RequestToSend :
                            FlowBox.SelectedIndex == 2 ? Handshake.XOnXOff :
                            FlowBox.SelectedIndex == 3 ? Handshake.RequestToSendXOnXOff : Handshake.None,
                ReadBufferSize = 1 << 20,
                WriteTimeout = 2000,
                DtrEnable = DtrChk.IsChecked == true
            };
            // RtsEnable is set only when the handshake does not drive RTS itself, because
            // SerialPort rejects setting RtsEnable while RTS handshaking is active.
            if (p.Handshake == Handshake.None || p.Handshake == Handshake.XOnXOff)
                p.RtsEnable = RtsChk.IsChecked == true;
            return p;
        }

        void AdoptPort(SerialPort p)
        {
            // ErrorReceived is raised off the UI thread, so the toast is posted to the dispatcher.
            p.ErrorReceived += (s, e) => Dispatcher.UIThread.Post(() => Toast("Line error: " + e.EventType));
            // Clearing reconnectName ends any pending reconnect attempt in ReconnectTick.
            port = p; reconnectName = null;
            SelectPort(p.PortName);
            // The box is rewritten only when it does not already yield the port's rate, for
            // example when its text was invalid and CurrentBaud used the fallback.
            if (CurrentBaud() != p.BaudRate) BaudBox.Text = p.BaudRate.ToString();
            UpdateUiState();
        }

        void Disconnect(string reason)
        {
            // The field is cleared before closing so ReconnectTick and Send see no port even if
            // closing throws.
            var p = port; port = null;
            if (p != null)
            {
                p.DataReceived -= OnDataReceived;
                // Close and Dispose errors are discarded, since the device may already be gone
                // when this runs.
                try { p.Close(); } catch { }
                try { p.Dispose(); } catch { }
            }
            UpdateUiState();
            // A null reason closes silently, as PortLost does before deciding what to report.
            if (reason != null) Error(reason);
        }

        void PortLost()
        {
            // The name must be read before Disconnect clears port.
            string name = port.PortName;
            Disconnect(null);                              // close quietly
            // Reconnecting is armed when the user enabled it or while forceReconnectUntil is still
            // in the future, and the name is retried for 60 seconds.
            if (ReconnectChk.IsChecked == true || forceReconnectUntil > DateTime.Now)
            {
                reconnectName = name;
                reconnectUntil = DateTime.Now.AddSeconds(60);
                UpdateUiState(); return;
            }
            Error(ShortName(name) + " disappeared - device unplugged?");
        }

        void ReconnectTick()
        {
            // While flashing, the port is not checked or reopened here.
            if (flashing) return;                          // the port is in use for flashing
            if (port != null)
            {
                // Two separate ways to notice a lost device. port.IsOpen is cheap but does not
                // always notice an unplugged device; listing the system's ports is costly, so
                // that check runs at most every 750 ms.
                if (!port.IsOpen) { PortLost(); return; }
                // Example: ticks 300 ms apart run the port listing only on about every third tick.
                if ((DateTime.Now - lastPresenceCheck).TotalMilliseconds > 750)
                {
                    lastPresenceCheck = DateTime.Now;
                    if (!Platform.Exists(port.PortName)) PortLost();
                }
                return;
            }
            // With no port and no name waiting to return, there is nothing to do.
            if (reconnectName == null) return;
            if (DateTime.Now > reconnectUntil)
            {
                // The name is cleared before reporting so the give-up message is shown once.
                string gave = reconnectName; reconnectName = null; UpdateUiState();
                Error(ShortName(gave) + " did not come back"); return;
            }
            if (Platform.Exists(reconnectName))
            {
                string wanted = reconnectName;
                // The port list is refreshed first so the reappeared device is listed and can be
                // selected by Connect; loading keeps that refresh from toasting.
                try { loading = true; RefreshPorts(); } finally { loading = false; }
                // A failed open leaves reconnectName set, so the next tick tries again until
                // reconnectUntil passes.
                if (Connect(wanted, true)) Toast("Reconnected to " + ShortName(wanted));
            }
        }

        /// <summary>
        /// Runs on the port's event thread, so it only copies bytes into the thread-safe rxQueue
        /// and touches no controls.
        /// </summary>
        void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var p = (SerialPort)sender;
            try
            {
                int n = p.BytesToRead;
                if (n <= 0) return;
                var buf = new byte[n];
                // Read may return fewer bytes than BytesToRead reported, so the buffer is shrunk
                // to the count actually read.
                int done = p.Read(buf, 0, n);
                if (done < n) Array.Resize(ref buf, done);
                rxQueue.Enqueue(new KeyValuePair<DateTime, byte[]>(DateTime.Now, buf));
            }
            catch { }
        }

        // ---------- display ----------
        void Drain()
        {
            // A rerender requested elsewhere is done here first, so newly drained data is appended
            // after the rebuilt output rather than lost in it.
            if (rerenderPending) { rerenderPending = false; Rerender(); UpdateUiState(); }
            if (rxQueue.IsEmpty) return;

            KeyValuePair<DateTime, byte[]> item;
            var merged = new System.IO.MemoryStream();
            DateTime t0 = DateTime.MinValue, t1 = DateTime.MinValue;
            // Everything queued since the last call becomes one chunk: Start is the first read's
            // time and End the last's, e.g. reads at t, t+3 ms and t+7 ms give Start = t and End =
            // t+7 ms.
            while (rxQueue.TryDequeue(out item))
            {
                if (t0 == DateTime.MinValue) t0 = item.Key;
                t1 = item.Key;
                merged.Write(item.Value, 0, item.Value.Length);
            }
            // The queue may have been emptied between the IsEmpty check and the loop, leaving
            // nothing to add.
            if (merged.Length == 0) return;

            rxCount += merged.Length;
            RxText.Text = rxCount.ToString("N0");
            Flash(RxLed);
            byte[] b = merged.ToArray();
            AddChunk(new Chunk { Start = t0, End = t1, Data = b, Tx = false });
            // The plot receives the same merged bytes, stamped with the time of the last read.
            plot.Feed(b, t1);
        }

        /// <summary>
        /// Stores the chunk and shows only its rendered text; history is rebuilt in full only by
        /// Rerender.
        /// </summary>
        void AddChunk(Chunk c)
        {
            chunks.Add(c);
            storedBytes += c.Data.Length;
            // Oldest chunks are dropped until the byte total fits, but the newest is always kept,
            // even if it alone exceeds MaxStoredBytes.
            while (storedBytes > MaxStoredBytes && chunks.Count > 1)
            {
                storedBytes -= chunks[0].Data.Length;
                chunks.RemoveAt(0);                        // oldest rolls off
            }
            // Format only this chunk, never the whole stored history.
            var sb = new System.Text.StringBuilder();
            // Cleared is reset before each render so it reports only a clear code found in this
            // chunk.
            renderer.Cleared = false;
            renderer.Render(c, sb);
            if (renderer.Cleared)
            {
                // A clear code in this chunk wiped the screen, so the output is replaced by what
                // the chunk rendered after it.
                frozenText.Length = 0;
                // While frozen, text collects in frozenText and the visible output is left
                // untouched until FlushFrozen.
                if (FreezeChk.IsChecked == true) frozenText.Append(sb);
                else { SetOut(sb.ToString()); ScrollOutToEnd(); }
                return;
            }
            if (FreezeChk.IsChecked == true) frozenText.Append(sb);
            else AppendOut(sb.ToString());
        }

        bool AtBottom()
        {
            // A 4-pixel tolerance still counts the view as at the bottom when rounding leaves it a
            // little short.
            return OutBox.VerticalOffset + OutBox.ViewportHeight >= OutBox.ExtentHeight - 4.0;
        }

        // Append to the transcript. Only the segment added for this chunk is formatted; the old
        // screen is never rebuilt.
        void AppendOut(string s)
        {
            if (s.Length == 0) return;
            // Auto-scroll happens only when the user is already at the end and is not holding a
            // search selection, so reading older output or a find result is not disturbed.
            bool follow = AtBottom() && (!FindBar.IsVisible || OutBox.SelectionLength <= 0);
            var d = OutBox.Document;
            d.Insert(d.TextLength, s);
            // When the text grows past the limit, the removal is extended to the end of the line
            // containing the cut point so the output starts on a whole line; if that line end
            // would lie past the text, only the excess is removed.
            if (d.TextLength > MaxDisplayChars)
            {
                int over = d.TextLength - 1000000;
                var cut = d.GetLineByOffset(over);
                d.Remove(0, cut.EndOffset + cut.DelimiterLength > d.TextLength ? over : cut.EndOffset + cut.DelimiterLength);
                // Removing text from the front shifts every offset, so the view is moved to the
                // end instead of kept in place.
                follow = true;
            }
            EmptyState.IsVisible = false;
            if (follow) ScrollOutToEnd();
        }

        void ScrollOutToEnd()
        {
            // AvaloniaEdit virtualizes lines - no need to populate to data end.
            // Scroll to last line, then adjust to precise pixel bottom.
            OutBox.ScrollToLine(OutBox.Document.LineCount);
            // The final offset is set at background priority, after layout has updated
            // ExtentHeight for the new text.
            Dispatcher.UIThread.Post(() =>
            {
                OutBox.ScrollToVerticalOffset(Math.Max(0, OutBox.ExtentHeight - OutBox.ViewportHeight));
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Replaces the whole output and shows the empty-state placeholder only when the text is
        /// empty.
        /// </summary>
        void SetOut(string s)
        {
            OutBox.Document.Text = s;
            EmptyState.IsVisible = s.Length == 0;
        }

        void FlushFrozen()
        {
            // Releases text buffered while frozen and scrolls to it even when the view was not at
            // the bottom.
            AppendOut(frozenText.ToString());
            frozenText.Length = 0;
            ScrollOutToEnd();
        }

        // ---------- display settings ----------
        void ApplyRendererSettings()
        {
            renderer.Mode = Modes[ModeIndex()];
            renderer.Timestamps = TimeChk.IsChecked == true;
            renderer.ObeyClear = AnsiChk.IsChecked == true;
            renderer.BytesPerLine = (int)PerLineSlider.Value;
            renderer.GapMs = (int)GapSlider.Value;
            // Bytes-per-line only matters in tabular modes; for Ascii and TextUtf8 the slider is
            // disabled and dimmed to 40% opacity.
            bool tabular = renderer.Mode != Mode.Ascii && renderer.Mode != Mode.TextUtf8;
            PerLineSlider.IsEnabled = tabular;
            PerLineSlider.Opacity = tabular ? 1.0 : 0.4;
            PerLineVal.Text = ((int)PerLineSlider.Value).ToString(CultureInfo.InvariantCulture);
            GapVal.Text = ((int)GapSlider.Value) + " ms";
            FontVal.Text = ((int)FontSlider.Value).ToString(CultureInfo.InvariantCulture);
            TermMode.Text = ModeLabels[ModeIndex()];
        }

        /// <summary>
        /// Rebuilds the output from every stored chunk with the current renderer settings, keeping
        /// only the last MaxDisplayChars characters, and discards any frozen text.
        /// </summary>
        void Rerender()
        {
            // The renderer is reset so state left from earlier chunks does not carry into the
            // rebuild.
            renderer.Reset();
            frozenText.Length = 0;
            var sb = new System.Text.StringBuilder();
            foreach (var c in chunks) renderer.Render(c, sb);
            SetOut(sb.Length > MaxDisplayChars ? sb.ToString(sb.Length - MaxDisplayChars, MaxDisplayChars) : sb.ToString());
            ScrollOutToEnd();
        }

        void ClearAll()
        {
            // Stored data, counters, the sparkline and the output are all cleared together so the
            // counters match the history.
            chunks.Clear(); storedBytes = 0; rxCount = txCount = lastSampleCount = 0;
            samples.Clear(); DrawSpark();
            frozenText.Length = 0; renderer.Reset();
            SetOut(""); FindCount.Text = "";
            UpdateUiState();
        }

        // ---------- search in scrollback ----------
        void OpenFind()
        {
            FindBar.IsVisible = true;
            FindBox.Focus(); FindBox.SelectAll();
            // Reopening with text already in the box searches from the current selection, so an
            // existing match stays selected.
            if (!string.IsNullOrEmpty(FindBox.Text)) Find(false, true);
        }

        void CloseFind()
        {
            FindBar.IsVisible = false;
            FindCount.Text = "";
            // Collapses the selection to its start, removing the match highlight but keeping the
            // caret there.
            OutBox.Select((int)OutBox.SelectionStart, 0);
        }

        /// <summary>
        /// Searches the displayed text from the current selection, wrapping to the other end when
        /// nothing lies ahead, then selects the match and shows its position among all matches.
        /// </summary>
        void Find(bool backwards, bool incremental)
        {
            string needle = FindBox.Text ?? "";
            if (needle.Length == 0) { FindCount.Text = ""; return; }
            FindBar.IsVisible = true;
            string hay = OutBox.Text;
            var cmp = FindCaseChk.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int at;
            if (backwards)
            {
                // Backwards starts one character before the selection so the current match is not
                // found again; at offset 0 the search goes straight to the wrap-around.
                int from = (int)OutBox.SelectionStart - 1;
                at = from >= 0 ? hay.LastIndexOf(needle, from, cmp) : -1;
            }
            else
            {
                // Incremental searches, made while typing, start at the selection itself so a
                // match that still fits stays selected; otherwise the search starts after it to
                // move on.
                int from = incremental
                    ? (int)OutBox.SelectionStart
                    : (int)(OutBox.SelectionStart + OutBox.SelectionLength);
                at = from <= hay.Length ? hay.IndexOf(needle, Math.Min(from, hay.Length), cmp) : -1;
            }
            if (at < 0)                                    // wrap around
                at = backwards ? hay.LastIndexOf(needle, cmp) : hay.IndexOf(needle, cmp);
            if (at < 0)
            {
                FindCount.Text = "no matches"; FindCount.Foreground = B("#B42318");
                return;
            }
            // Count and position of the match that is actually selected
            int count = 0, here = 0;
            // Counts non-overlapping matches, stopping at 9999; if the selected match lies beyond
            // the cap its position shows as 0. Example: "abab" with needle "ab" and a selection of
            // 0..2 selects offset 2, counts 2 matches and shows "2 / 2".
            for (int p = hay.IndexOf(needle, cmp); p >= 0 && count < 9999; p = hay.IndexOf(needle, p + needle.Length, cmp))
            {
                count++;
                if (p == at) here = count;
            }
            FindCount.Text = here + " / " + count + (count >= 9999 ? "+" : "");
            FindCount.Foreground = B("#687570");
            OutBox.Select(at, needle.Length);
            OutBox.ScrollToLine(OutBox.Document.GetLineByOffset(at).LineNumber);
        }

        // ---------- send ----------
        void SendKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Send();
            }
            else if (e.Key == Key.Up && history.Count > 0)
            {
                // historyPos runs from 0 to history.Count, where Count means the blank line past
                // the newest entry; Up from there shows the newest entry and stops at the oldest.
                historyPos = Math.Max(0, historyPos - 1);
                SendBox.Text = history[historyPos];
                SendBox.CaretIndex = SendBox.Text.Length;
                e.Handled = true;
            }
            else if (e.Key == Key.Down && history.Count > 0)
            {
                // Down past the newest entry returns to an empty box.
                historyPos = Math.Min(history.Count, historyPos + 1);
                SendBox.Text = historyPos < history.Count ? history[historyPos] : "";
                SendBox.CaretIndex = SendBox.Text.Length;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each token is taken separately, with a leading 0x removed and odd-length tokens
        /// left-padded, so "0x1,A0" gives "01A0" and the bytes 01 A0, while "ABC" gives 0A BC.
        /// </summary>
        static byte[] ParseHex(string s)
        {
            // Tolerates 0x prefixes, commas, and grouping; throws on a bad byte
            var clean = new System.Text.StringBuilder();
            foreach (var tok in s.Split(new[] { ' ', ',', ';', '\t', '-', ':' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = tok.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? tok.Substring(2) : tok;
                if (t.Length % 2 == 1) t = "0" + t;
                clean.Append(t);
            }
            var bytes = new byte[clean.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(clean.ToString(i * 2, 2), NumberStyles.HexNumber);
            return bytes;
        }

        void Send()
        {
            if (port == null) { Toast("Connect to a port first"); return; }
            string text = SendBox.Text ?? "";
            byte[] data;
            try
            {
                if (SendHexRb.IsChecked == true) data = ParseHex(text);
                else data = System.Text.Encoding.UTF8.GetBytes(text);
            }
            catch { Error("Invalid hex - try 01 A0 FF or 0x01,0xA0"); return; }

            // The order follows EndingBox: none, LF, CR, CRLF; a missing selection (-1) is treated
            // as none.
            string[] ends = { "", "\n", "\r", "\r\n" };
            string end = ends[Math.Max(0, EndingBox.SelectedIndex)];
            if (end.Length > 0)
            {
                var full = new byte[data.Length + end.Length];
                Buffer.BlockCopy(data, 0, full, 0, data.Length);
                // Example: "AT" with CRLF becomes 41 54 0D 0A.
                for (int i = 0; i < end.Length; i++) full[data.Length + i] = (byte)end[i];  // latin-1: 0x0A / 0x0D single byte
                data = full;
            }
            // An empty box with no line ending sends nothing and keeps the box and history
            // unchanged.
            if (data.Length == 0) return;
            try { port.Write(data, 0, data.Length); }
            catch (Exception ex) { Error("Send failed: " + ex.Message); return; }
            txCount += data.Length;
            TxText.Text = txCount.ToString("N0");
            Flash(TxLed);
            if (EchoChk.IsChecked == true)
            {
                // Received data still queued is drained first so the echo appears after what
                // arrived before it was sent.
                Drain(); DateTime now = DateTime.Now;
                AddChunk(new Chunk { Start = now, End = now, Data = data, Tx = true });
            }
            // Only non-empty text that differs from the last entry is added, so repeating a
            // command does not fill the history.
            if (text.Length > 0 && (history.Count == 0 || history[history.Count - 1] != text)) history.Add(text);
            historyPos = history.Count;
            SendBox.Text = "";
        }

        // ---------- save ----------
        static string StampedName(string prefix)
        {
            return prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }

        /// <summary>
        /// Returns the chosen local path, or null when the dialog is cancelled or the file has no
        /// local path.
        /// </summary>
        async Task<string> AskSavePath(string name, params FilePickerFileType[] types)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = name,
                FileTypeChoices = types,
                DefaultExtension = types.Length > 0 && types[0].Patterns != null ? types[0].Patterns[0].TrimStart('*', '.') : null,
                ShowOverwritePrompt = true
            });
            return file == null ? null : file.TryGetLocalPath();
        }

        async Task SaveLog()
        {
            string path = await AskSavePath(StampedName("serial-transcript"),
                new FilePickerFileType("Transcript - what is shown in the window") { Patterns = new[] { "*.txt" } },
                new FilePickerFileType("Raw received bytes") { Patterns = new[] { "*.bin" } });
            if (path == null) return;
            try
            {
                // The choice of format follows the extension of the chosen path.
                if (path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                {
                    // The raw file holds only received bytes still in stored history; sent echo
                    // chunks are skipped and rolled-off data is not included.
                    using (var f = System.IO.File.Create(path))
                        foreach (var c in chunks) if (!c.Tx) f.Write(c.Data, 0, c.Data.Length);
                }
                else
                    System.IO.File.WriteAllText(path, OutBox.Text + (frozenText != null ? frozenText.ToString() : ""),
                        new System.Text.UTF8Encoding(false));
                Toast("Saved " + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex) { Error("Save failed: " + ex.Message); }
        }

        // ---------- settings ----------
        void LoadSettings()
        {
            // loading stays set while controls are restored so change handlers that check it do
            // not react to each restored value.
            loading = true;
            var dict = new Dictionary<string, string>();
            try
            {
                if (System.IO.File.Exists(iniPath))
                    foreach (var line in System.IO.File.ReadAllLines(iniPath))
                    {
                        int eq = line.IndexOf('=');
                        // Each line splits at its first '='; lines without a key are skipped, and
                        // a later duplicate key replaces the earlier value.
                        if (eq > 0) dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch { }

            string v;
            if (dict.TryGetValue("Port", out v)) SelectPort(v);
            if (dict.TryGetValue("Baud", out v) && v.Length > 0) BaudBox.Text = v;
            SetCombo(DataBox, dict, "DataBits");
            SetCombo(ParityBox, dict, "Parity");
            SetCombo(StopBox, dict, "StopBits");
            SetIndex(FlowBox, dict, "Flow");
            SetIndex(EndingBox, dict, "LineEnding");
            int m;
            // Out-of-range or non-numeric display indices are ignored.
            if (int.TryParse(Get(dict, "Display"), out m) && m >= 0 && m < modeBtns.Length) ((ToggleButton)modeBtns[m]).IsChecked = true;
            if (Get(dict, "SendMode") == "1") SendHexRb.IsChecked = true;
            SetNum(PerLineSlider, dict, "BytesPerLine");
            SetNum(GapSlider, dict, "PacketGapMs");
            SetNum(FontSlider, dict, "FontSize");
            DtrChk.IsChecked = Get(dict, "DTR") == "1";
            RtsChk.IsChecked = Get(dict, "RTS") == "1";
            TimeChk.IsChecked = Get(dict, "Timestamps") == "1";
            EchoChk.IsChecked = Get(dict, "ShowSent") == "1";
            // These two options are turned off only by an explicit "0", so an absent key leaves
            // them on.
            if (Get(dict, "ClearCodes") == "0") AnsiChk.IsChecked = false;
            if (Get(dict, "AutoReconnect") == "0") ReconnectChk.IsChecked = false;
            string tab = Get(dict, "Tab");
            if (tab == "plot") TabPlot.IsChecked = true;
            else if (tab == "flash") TabFlash.IsChecked = true;
            else if (tab == "modbus") TabModbus.IsChecked = true;
            LoadPlotSettings(dict);
            LoadFlashSettings(dict);
            LoadModbusSettings(dict);
            var wd = Get(dict, "Width"); var ht = Get(dict, "Height");
            double wv, hv;
            // Sizes are parsed invariantly to match SaveSettings and are applied only when at
            // least the window's minimum size.
            if (double.TryParse(wd, NumberStyles.Float, CultureInfo.InvariantCulture, out wv) && wv >= MinWidth) Width = wv;
            if (double.TryParse(ht, NumberStyles.Float, CultureInfo.InvariantCulture, out hv) && hv >= MinHeight) Height = hv;
            if (Get(dict, "Maximized") == "1") WindowState = WindowState.Maximized;
            UpdateSendHint();
            loading = false;
        }

        void SaveSettings()
        {
            var dict = new Dictionary<string, string>
            {
                { "Port", SelectedPortName() ?? "" },
                { "Baud", BaudBox.Text ?? "" },
                { "DataBits", Sel(DataBox) },
                { "Parity", Sel(ParityBox) },
                { "StopBits", Sel(StopBox) },
                { "Flow", FlowBox.SelectedIndex.ToString() },
                { "DTR", DtrChk.IsChecked == true ? "1" : "0" },
                { "RTS", RtsChk.IsChecked == true ? "1" : "0" },
                { "AutoReconnect", ReconnectChk.IsChecked == true ? "1" : "0" },
                { "Display", ModeIndex().ToString() },
                { "BytesPerLine", ((int)PerLineSlider.Value).ToString() },
                { "PacketGapMs", ((int)GapSlider.Value).ToString() },
                { "FontSize", ((int)FontSlider.Value).ToString() },
                { "Timestamps", TimeChk.IsChecked == true ? "1" : "0" },
                { "ShowSent", EchoChk.IsChecked == true ? "1" : "0" },
                { "ClearCodes", AnsiChk.IsChecked == true ? "1" : "0" },
                { "SendMode", SendHexRb.IsChecked == true ? "1" : "0" },
                { "LineEnding", EndingBox.SelectedIndex.ToString() },
                { "Tab", TabPlot.IsChecked == true ? "plot" : TabFlash.IsChecked == true ? "flash" : TabModbus.IsChecked == true ? "modbus" : "monitor" },
                { "Maximized", WindowState == WindowState.Maximized ? "1" : "0" }
            };
            // Width and Height are stored only for a normal window, so a maximized size never
            // replaces the restored size.
            if (WindowState == WindowState.Normal)
            {
                dict["Width"] = ((int)Width).ToString(CultureInfo.InvariantCulture);
                dict["Height"] = ((int)Height).ToString(CultureInfo.InvariantCulture);
            }
            SavePlotSettings(dict);
            SaveFlashSettings(dict);
            SaveModbusSettings(dict);
            var lines = new List<string>();
            foreach (var kv in dict) lines.Add(kv.Key + "=" + kv.Value);
            // A write failure is ignored and the settings are simply not saved.
            try { System.IO.File.WriteAllLines(iniPath, lines.ToArray()); } catch { }
        }

        /// <summary>
        /// Returns null for a missing key, which the callers treat as not set.
        /// </summary>
        static string Get(Dictionary<string, string> s, string k)
        {
            string v; return s.TryGetValue(k, out v) ? v : null;
        }

        static void SetCombo(ComboBox c, Dictionary<string, string> s, string k)
        {
            string v = Get(s, k);
            // Only an exact match with one of the box's items is selected; anything else leaves
            // the default.
            if (v != null && c.Items.Contains(v)) c.SelectedItem = v;
        }
}
