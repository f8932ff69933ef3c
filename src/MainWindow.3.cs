/*
 * Runs Modbus polling and writes for the main window, shows and logs the results, saves and
 * restores the Modbus settings, and wires up the plot panel. PollLoop runs on a worker thread and
 * owns the transport while it runs. It reads each PollSpec and posts every finished cycle to the
 * UI thread, where ShowResults renders it. QueueWrite builds a write action; while polling it goes
 * into mbWrites, which RunWrites drains on the poll thread between reads and during the wait, and
 * otherwise it runs once on its own thread with a fresh transport. The request, success and error
 * counters are shared across threads through Interlocked and displayed by UpdateMbStats.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SerialMon;

namespace SerialMon
{
    public partial class MainWindow : Window
    {
        // ---------- poll loop (worker thread) ----------
        void PollLoop(ModbusTransport t, List<PollSpec> specs, int intervalMs, bool once, bool toPlot)
        {
            // Holds the message of any exception other than a per-read ModbusException that ends
            // the loop; it stays null when the loop ends through mbStop or once.
            string? fatal = null;
            try
            {
                Stopwatch rtt = new Stopwatch();
                do
                {
                    // The cycle timer starts before the reads, so the interval counts from the
                    // start of the cycle: with intervalMs 1000 and reads taking 300 ms, the loop
                    // waits about 700 ms more.
                    var sw = Stopwatch.StartNew();
                    List<PollResult> results = new List<PollResult>();
                    foreach (var spec in specs)
                    {
                        // Breaking here only leaves the spec loop; the partial results gathered so
                        // far are still posted below.
                        if (mbStop) break;
                        // Pending writes are drained before every read, so a queued write waits
                        // for at most one read.
                        RunWrites(t);
                        PollResult res = new PollResult { Spec = spec };
                        // The request is counted before the read so failures are included; the
                        // counters are Interlocked because UpdateMbStats reads them on the UI
                        // thread.
                        Interlocked.Increment(ref mbReq);
                        rtt.Restart();
                        try
                        {
                            // Coil and discrete-input tables are read as bits and the others as
                            // registers; a successful result sets exactly one of Bits or Regs, and
                            // a failed one sets neither.
                            if (spec.Table == ModbusTable.Coils || spec.Table == ModbusTable.DiscreteInputs)
                                res.Bits = ModbusMaster.ReadBits(t, spec.Unit, spec.Table, spec.Start, spec.Count);
                            else
                                res.Regs = ModbusMaster.ReadRegisters(t, spec.Unit, spec.Table, spec.Start, spec.Count);
                            Interlocked.Increment(ref mbOk);
                            double ms = rtt.Elapsed.TotalMilliseconds;
                            // A moving average weighted 0.2 toward the newest sample; a negative
                            // mbRtt means no sample yet, so the first one is taken as is. For
                            // example, an average of 50 and a new 100 ms give 60. Only successful
                            // reads update it.
                            mbRtt = mbRtt < 0 ? ms : mbRtt * 0.8 + ms * 0.2;
                        }
                        catch (ModbusException e)
                        {
                            // Only ModbusException is caught per spec, so a failed read is
                            // recorded and polling goes on; any other exception reaches the outer
                            // catch and ends the loop.
                            res.Error = e.Message;
                            Interlocked.Increment(ref mbErr);
                        }
                        results.Add(res);
                    }
                    // A new list is built each cycle, so the posted lambda gets a list the worker
                    // no longer touches.
                    List<PollResult> snapshot = results;
                    // The timestamp is taken on the worker, so plotted samples carry the read time
                    // rather than the time the UI handles the post.
                    DateTime when = DateTime.Now;
                    Dispatcher.UIThread.Post(() => ShowResults(snapshot, when, toPlot));
                    if (once) break;
                    // The wait runs in 10 ms steps and drains writes at each step, so queued
                    // writes run promptly and a stop request is seen within about 10 ms.
                    while (!mbStop && sw.ElapsedMilliseconds < intervalMs)
                    {
                        RunWrites(t);
                        Thread.Sleep(10);
                    }
                } while (!mbStop);
                // A final drain lets writes queued just before the stop run before the transport
                // is disposed.
                RunWrites(t);
            }
            catch (Exception e)
            {
                fatal = e.Message;
            }
            finally { t.Dispose(); }
            string? f = fatal;
            // ModbusStopped runs on the UI thread once the transport is already disposed.
            Dispatcher.UIThread.Post(() => ModbusStopped(f));
        }

        void RunWrites(ModbusTransport t)
        {
            // Drains until the queue is empty, handing each action the poll thread's transport;
            // the actions built by QueueWrite catch their own exceptions, so a failed write does
            // not end polling.
            while (mbWrites.TryDequeue(out Action<ModbusTransport>? w))
                w(t);
        }

        void ModbusStopped(string? fatal)
        {
            // Clearing mbRunning makes later QueueWrite calls take the one-off path with their own
            // transport.
            mbRunning = false;
            SetMbUi("idle");
            UpdateUiState();
            if (fatal != null) Error("Modbus stopped: " + fatal);
        }

        void QueueWrite()
        {
            byte unit;
            ushort addr;
            // Each validation failure shows an error and returns before anything is queued or
            // sent.
            if (!byte.TryParse(MbWUnit.Text, out unit)) { Error("Modbus: unit id must be 0-247"); return; }
            if (!ParseAddr(MbWAddr.Text, out addr)) { Error("Modbus: bad address"); return; }
            // The checked write kind selects the branch below: 2 writes a single coil, 3 writes
            // several coils, 0 writes a single register value, and any other index writes a
            // register list.
            int what_i = CheckedIndex(MbWritePanel);
            string val = (MbWValue.Text ?? "").Trim();
            Action<ModbusTransport> op;
            string what;
            // Parse errors from ParseBool and Encode, including format and overflow errors, are
            // caught below and shown, and nothing is sent.
            try
            {
                if (what_i == 2)
                {
                    bool on = ParseBool(val);
                    op = t => ModbusMaster.WriteCoil(t, unit, addr, on);
                    what = "coil " + addr + " = " + (on ? "ON" : "OFF");
                }
                else if (what_i == 3)
                {
                    // Coil lists may be separated by commas, spaces or semicolons, and empty
                    // entries are dropped, so "1, 0;;1" gives three coils.
                    string[] parts = val.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    bool[] bits = new bool[parts.Length];
                    for (int i = 0; i < parts.Length; i++) bits[i] = ParseBool(parts[i]);
                    op = t => ModbusMaster.WriteCoils(t, unit, addr, bits);
                    what = bits.Length + " coils from " + addr;
                }
                else
                {
                    // register write: comma-separated values encoded per type/order
                    ModbusType type = (ModbusType)MbWType.SelectedIndex;
                    WordOrder order = (WordOrder)MbWOrder.SelectedIndex;
                    List<ushort> regs = new List<ushort>();
                    // Single mode treats the whole text as one value, while list mode splits on
                    // commas and semicolons only. Because Encode is lazy, its parse errors surface
                    // in AddRange inside this try.
                    string[] parts = what_i == 0 ? new string[] { val }
                        : val.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string p in parts)
                        regs.AddRange(Encode(p.Trim(), type, order));
                    if (regs.Count == 0) throw new ModbusException("enter a value");
                    ushort[] arr = regs.ToArray();
                    // WriteRegister is used only when single mode encodes to one word; a 32-bit or
                    // float value in single mode encodes to two words and goes through
                    // WriteRegisters.
                    op = (what_i == 0 && arr.Length == 1)
                        ? (Action<ModbusTransport>)(t => ModbusMaster.WriteRegister(t, unit, addr, arr[0]))
                        : t => ModbusMaster.WriteRegisters(t, unit, addr, arr);
                    what = arr.Length == 1 ? "register " + addr + " = " + arr[0]
                        : arr.Length + " registers from " + addr;
                }
            }
            catch (Exception e)
            {
                Error("Modbus: " + e.Message);
                return;
            }
            // Wraps the write with the counters and UI notifications, posting them because it runs
            // off the UI thread; it catches every exception, so it never throws into RunWrites.
            Action<ModbusTransport> run = t =>
            {
                try
                {
                    Interlocked.Increment(ref mbReq);
                    op(t);
                    Interlocked.Increment(ref mbOk);
                    Dispatcher.UIThread.Post(() => Toast("Wrote " + what));
                }
                catch (Exception e)
                {
                    Interlocked.Increment(ref mbErr);
                    string msg = e.Message;
                    Dispatcher.UIThread.Post(() => Error("Write failed: " + msg));
                }
            };
            // While polling, PollLoop owns the open transport, so the write goes through its queue
            // instead of opening a second connection.
            if (mbRunning)
            {
                mbWrites.Enqueue(run); // the poll loop services it between polls
                return;
            }
            // not polling: one-off write on its own thread (poll-once style)
            ModbusTransport? tr;
            // If opening fails, the error is shown and no write runs.
            try { tr = OpenTransport(out string banner); }
            catch (Exception e) { Error("Modbus: " + e.Message); return; }
            tr.TimeoutMs = Timeout(); tr.Trace = LogFrame;
            // The background thread does not keep the process alive, and the transport is disposed
            // after the write even if run throws.
            new Thread(() => { try { run(tr); } finally { tr.Dispose(); } }) { IsBackground = true }.Start();
        }

        static bool ParseBool(string s)
        {
            // Trimming and lower-casing make inputs such as " ON " and "True" valid.
            s = s.Trim().ToLowerInvariant();
            if (s == "1" || s == "on" || s == "true") return true;
            if (s == "0" || s == "off" || s == "false") return false;
            throw new ModbusException("coil value must be 1/0 or on/off, not '" + s + "'");
        }

        static IEnumerable<ushort> Encode(string s, ModbusType type, WordOrder order)
        {
            // An empty part yields no words; if every part is empty, QueueWrite throws "enter a
            // value".
            if (s.Length == 0) yield break;
            // A 0x prefix forces hex whatever the type, and hex always yields one 16-bit word:
            // "0x1A2B" gives 0x1A2B, while a value above FFFF overflows and throws.
            if (type == ModbusType.Hex || s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                yield return ushort.Parse(s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : s,
                                          NumberStyles.HexNumber);
                yield break;
            }
            uint bits;
            switch (type)
            {
                // The cast keeps the two's-complement bits, so "-1" is written as 0xFFFF.
                case ModbusType.S16: yield return (ushort)short.Parse(s, CultureInfo.InvariantCulture); yield break;
                case ModbusType.U16: yield return ushort.Parse(s, CultureInfo.InvariantCulture); yield break;
                case ModbusType.U32: bits = uint.Parse(s, CultureInfo.InvariantCulture); break;
                case ModbusType.S32: bits = (uint)int.Parse(s, CultureInfo.InvariantCulture); break;
                // Any other type is parsed as a float and its IEEE-754 single bits are stored, so
                // 1.0 becomes 0x3F800000.
                default: bits = (uint)BitConverter.SingleToInt32Bits(float.Parse(s, CultureInfo.InvariantCulture)); break;
            }
            // The bytes run from most to least significant, and the order picks how they become
            // two words. For 0x3F800000: ABCD gives 3F80,0000; CDAB gives 0000,3F80; BADC gives
            // 803F,0000; DCBA gives 0000,803F.
            byte hi = (byte)(bits >> 24), mh = (byte)(bits >> 16), ml = (byte)(bits >> 8), lo = (byte)bits;
            switch (order)
            {
                case WordOrder.CDAB: yield return (ushort)((ml << 8) | lo); yield return (ushort)((hi << 8) | mh); break;
                case WordOrder.BADC: yield return (ushort)((mh << 8) | hi); yield return (ushort)((lo << 8) | ml); break;
                case WordOrder.DCBA: yield return (ushort)((lo << 8) | ml); yield return (ushort)((mh << 8) | hi); break;
                default: yield return (ushort)((hi << 8) | mh); yield return (ushort)((ml << 8) | lo); break;
            }
        }

        // ---------- results ----------
        static string TableTag(ModbusTable t) { return t == ModbusTable.HoldingRegisters ? "HR" : t == ModbusTable.DiscreteInputs ? "DI" : t == ModbusTable.Coils ? "CO" : "IR"; }
        static string PlcAddress(ModbusTable t, int addr)
        {
            // Maps a zero-based address into the conventional 1-based ranges: input registers from
            // 30001, discrete inputs from 10001, coils from 1, and anything else from 40001, so
            // holding address 0 shows as 40001.
            int baseA = t == ModbusTable.InputRegisters ? 30001 : t == ModbusTable.DiscreteInputs ? 10001 : t == ModbusTable.Coils ? 1 : 40001;
            return (baseA + addr).ToString(); // Modbus-style address
        }

        void ShowResults(List<PollResult> results, DateTime when, bool toPlot)
        {
            List<string[]> rows = new List<string[]>();
            List<KeyValuePair<string, double>> sample = new List<KeyValuePair<string, double>>();
            foreach (var r in results)
            {
                PollSpec s = r.Spec;
                // The unit prefix appears only when there are several specs or the unit is not 1,
                // keeping a single default-unit row short.
                string unitTag = (results.Count > 1 || s.Unit != 1) ? "u" + s.Unit + " " : "";
                // A failed spec gives one row with the error in the value column; the leading ⚠
                // later turns that cell red.
                if (r.Error != null) { rows.Add(new string[] { unitTag + TableTag(s.Table) + " " + s.Start, s.Name, "", "⚠ " + r.Error }); continue; }
                if (r.Bits != null)
                {
                    for (int i = 0; i < r.Bits.Length; i++)
                    {
                        string name = SeriesName(s, i, r.Bits.Length);
                        rows.Add(new string[] { unitTag + TableTag(s.Table) + " " + (s.Start + i) + "  " + PlcAddress(s.Table, s.Start + i), name,
                            r.Bits[i] ? "1" : "0", r.Bits[i] ? "ON" : "off" });
                        sample.Add(new KeyValuePair<string, double>(name, r.Bits[i] ? 1.0 : 0.0));
                    }
                    continue;
                }
                int w = ModbusDecode.Width(s.Type);
                // Steps by the type's word width; trailing registers that do not fill a whole
                // value are not shown, so 5 registers of a two-word type give values at offsets 0
                // and 2.
                for (int i = 0; i + w <= r.Regs.Length; i += w)
                {
                    string name = SeriesName(s, i / w, r.Regs.Length / w);
                    string raw = "0x" + r.Regs[i].ToString("X4") + (w == 2 ? " " + r.Regs[i + 1].ToString("X4") : "");
                    rows.Add(new string[] { unitTag + TableTag(s.Table) + " " + (s.Start + i) + "  " + PlcAddress(s.Table, s.Start + i), name,
                        raw, ModbusDecode.Text(r.Regs, i, s.Type, s.Order, s.Scale) });
                    // Hex and Bin values are displayed but not sent to the plot.
                    if (s.Type != ModbusType.Hex && s.Type != ModbusType.Bin)
                        sample.Add(new KeyValuePair<string, double>(name, ModbusDecode.Value(r.Regs, i, s.Type, s.Order) * s.Scale));
                }
            }
            // cap displayed rows; reuse the fixed pool of row Grids but only rebuild
            // the layout when poll-list membership changes (row count + sources), so
            // the poll cycle isn't a full strip-and-recreate every time.
            if (rows.Count > 500) rows.RemoveRange(500, rows.Count - 500);
            // The layout key joins every row's address label, so rows are rebuilt only when the
            // set of labels changes; new values just update the existing TextBlocks.
            StringBuilder layout = new StringBuilder();
            foreach (var rw in rows) layout.Append(rw[0]).Append('|');
            if (layout.ToString() != resultsLayout)
            {
                resultsLayout = layout.ToString();
                // resultCells[i] must match rows[i], so both lists are cleared and rebuilt
                // together.
                MbResults.Children.Clear();
                resultCells.Clear();
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*,120,*") };
                    row.Margin = new Thickness(0, 2, 0, 2);
                    var cells = new TextBlock[4];
                    for (int c = 0; c < 4; c++)
                    {
                        cells[c] = new TextBlock
                        {
                            FontFamily = chart.Options.Mono, FontSize = 12.5,
                            Foreground = B(c == 3 ? "#DFF7EA" : (c == 0 ? "#7FD4A8" : "#B3C4BD")),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        };
                        Grid.SetColumn(cells[c], c);
                        row.Children.Add(cells[c]);
                    }
                    resultCells.Add(cells);
                    MbResults.Children.Add(row);
                }
            }
            // An unchanged key implies the same number of rows, so resultCells always has an entry
            // for each row.
            for (int i = 0; i < rows.Count; i++)
            {
                for (int c = 0; c < 4; c++) resultCells[i][c].Text = rows[i][c];
                // The colour is reset on every update because a reused row can switch between an
                // error and a value.
                resultCells[i][3].Foreground = B(rows[i][3].StartsWith("⚠") ? "#FF8A7A" : "#DFF7EA");
            }
            MbEmpty.IsVisible = rows.Count == 0;
            if (toPlot && sample.Count > 0) plot.AddValues(when, sample, null);
            UpdateMbStats();
        }

        static string SeriesName(PollSpec s, int index, int total)
        {
            // An unnamed spec is named from its table tag and the value's address, plus @unit when
            // the unit is not 1; for example, HR from 100 with a two-word type at index 1 gives
            // "HR102".
            if (s.Name.Length == 0)
                return TableTag(s.Table) + (s.Start + index * ModbusDecode.Width(s.Type)) + (s.Unit != 1 ? "@" + s.Unit : "");
            // A named spec with several values gets an index suffix, such as "Temp[0]".
            return total == 1 ? s.Name : s.Name + "[" + index + "]";
        }

        void UpdateMbStats()
        {
            MbReqText.Text = Interlocked.Read(ref mbReq).ToString("N0");
            MbOkText.Text = Interlocked.Read(ref mbOk).ToString("N0");
            long err = Interlocked.Read(ref mbErr);
            MbErrText.Text = err.ToString("N0");
            MbErrText.Foreground = B(err > 0 ? "#B42318" : "#0D1513");
            // A negative average shows "-" until the first successful read.
            MbRttText.Text = mbRtt < 0 ? "-" : mbRtt.ToString("0") + " ms";
        }

        void LogFrame(ModbusFrame f)
        {
            // The line is formatted on the calling thread, which can be the poll thread, and the
            // log document is touched only inside the posted action.
            string line = f.Time.ToString("HH:mm:ss.fff") + "  "
                + (f.Tx ? "TX" : "RX") + "  " + ModbusDecode.Hex(f.Bytes)
                + (f.Note != null ? "   (" + f.Note + ")" : "") + "\n";
            Dispatcher.UIThread.Post(() =>
            {
                // The checkbox is checked when the post runs, so frames arriving while it is
                // unchecked are dropped.
                if (MbLogChk.IsChecked != true) return;
                var doc = MbLog.Document;
                doc.Insert(doc.TextLength, line);
                if (++mbLogLines > 3000)
                {
                    var cut = doc.GetLineByNumber(1000);
                    doc.Remove(0, cut.Offset);
                    mbLogLines -= 999;
                }
                MbLog.ScrollToLine(doc.LineCount);
            });
        }

        // ---------- persistence ----------
        void LoadModbusSettings(Dictionary<string, string> s)
        {
            // Each setting is applied only if its key exists; a missing key leaves the control as
            // it is.
            CheckIndex(MbModePanel, Get(s, "MbMode"));
            string? v;
            if ((v = Get(s, "MbHost")) != null) MbHost.Text = v;
            if ((v = Get(s, "MbTcpPort")) != null) MbTcpPort.Text = v;
            if ((v = Get(s, "MbTimeout")) != null) MbTimeout.Text = v;
            SetIndex(MbInterval, s, "MbInterval");
            if (Get(s, "MbToPlot") == "0") MbToPlot.IsChecked = false;
            // Poll rows come from MbPoll0, MbPoll1 and so on, stopping at the first missing index;
            // rows with fewer than 9 fields or bad integer fields are skipped without stopping.
            for (int i = 0; ; i++)
            {
                string? row = Get(s, "MbPoll" + i);
                if (row == null) break;
                string[] f = row.Split('|');
                if (f.Length < 9) continue;
                int unit, fn, start, count, type, order;
                if (!int.TryParse(f[0], out unit) || !int.TryParse(f[1], out fn)
                    || !int.TryParse(f[2], out start) || !int.TryParse(f[3], out count)
                    || !int.TryParse(f[4], out type) || !int.TryParse(f[5], out order)) continue;
                double scale;
                // A failed scale parse leaves 0, and 0 is replaced by 1.0 below, so a saved scale
                // of 0 also loads as 1.
                double.TryParse(f[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale);
                // The stored function number is clamped to 1–4 before the cast; SaveModbusSettings
                // stores it as SelectedIndex + 1.
                AddPollRow(unit, (ModbusTable)Math.Max(1, Math.Min(4, fn)), start, count,
                           (ModbusType)type, (WordOrder)order, f[6], scale == 0 ? 1.0 : scale, f[8] == "1");
            }
            // Ensures at least one poll row: unit 1, holding registers 0–9 as U16.
            if (polls.Count == 0)
                AddPollRow(1, ModbusTable.HoldingRegisters, 0, 10, ModbusType.U16, WordOrder.ABCD, "", 1, true);
        }

        void SaveModbusSettings(Dictionary<string, string> s)
        {
            s["MbMode"] = CheckedIndex(MbModePanel).ToString();
            s["MbHost"] = MbHost.Text ?? "";
            s["MbTcpPort"] = MbTcpPort.Text ?? "502";
            s["MbTimeout"] = MbTimeout.Text ?? "1000";
            s["MbInterval"] = MbInterval.SelectedIndex.ToString();
            s["MbToPlot"] = MbToPlot.IsChecked == true ? "1" : "0";
            for (int i = 0; i < polls.Count; i++)
            {
                PollRow p = polls[i];
                // The field order must match LoadModbusSettings: unit, function, start, count,
                // type, order, name, scale, enabled. A '|' in the name becomes '/' so it cannot
                // split the row.
                s["MbPoll" + i] = string.Join("|", new string[] {
                    p.Unit.Text, (p.Fn.SelectedIndex + 1).ToString(), p.Start.Text, p.Count.Text,
                    p.Type.SelectedIndex.ToString(), p.Order.SelectedIndex.ToString(),
                    (p.Name.Text ?? "").Replace("|", "/"), p.Scale.Text, p.On.IsChecked == true ? "1" : "0" });
            }
        }

        // ---------- plot ----------
        void BindPlot()
        {
            chart = new PlotChart { Data = plot };
            chart.Options.Mono = (FontFamily)Application.Current!.FindResource("MonoFont")!;
            chart.Options.Sans = (FontFamily)Application.Current!.FindResource("UiFont")!;
            ChartHost.Child = chart;
            // Every child of both panels is cast to RadioButton, and any change of checked state
            // re-applies the chart options.
            foreach (StackPanel group in new[] { WindowPanel, LayoutPanel })
                foreach (var child in group.Children)
                    ((RadioButton)child).IsCheckedChanged += (_, _) => ApplyChartOptions();
            // Pause fixes the chart's right edge at the seconds elapsed since the plot start;
            // unpausing, or pausing with no data, sets it to null and the view scrolls again.
            PauseBtn.Click += (_, _) => { chart.Options.FixedEnd = PauseBtn.IsChecked == true && plot.HasData ? (DateTime.Now - plot.Start).TotalSeconds : (double?)null; chart.InvalidateVisual(); };
            RecordBtn.Click += (_, _) => ToggleRecording();
            CsvBtn.Click += async (_, _) => await ExportCsv();
            PdfBtn.Click += async (_, _) => await ExportPdf();
            // Setting legendCount to -1 forces a legend rebuild, since no series count can equal
            // it.
            PlotClearBtn.Click += (_, _) => { plot.Clear(); legendCount = -1; UpdateLegend(true); UpdateRecordUi(); chart.InvalidateVisual(); };
            ApplyChartOptions();
        }

        void ApplyChartOptions()
        {
            // Returns early until BindPlot has created the chart.
            if (chart == null) return;
            chart.Options.Window = PlotWindows[CheckedIndex(WindowPanel)];
            chart.Options.Layout = (PlotLayout)CheckedIndex(LayoutPanel);
            chart.InvalidateVisual();
        }

        void PlotTick()
        {
            // invisible = do not touch; resuming just repaints current data
            if (!PlotView.IsVisible) return;
            // Live mode redraws on every tick even without new data, so a time window keeps
            // scrolling; otherwise the chart is redrawn only when plot.Version changes.
            bool live = port != null && PauseBtn.IsChecked != true && chart.Options.Window > 0;
            chart.Live = port != null && PauseBtn.IsChecked != true;
            PlotEmpty.IsVisible = !plot.HasData;
            if (plot.Version != drawnVersion || live)
            {
                drawnVersion = plot.Version;
                chart.InvalidateVisual();
            }
            if (plot.Series.Count != legendCount) UpdateLegend(true);
        }

        void PlotStatsTick()
        {
            // Scales the lines parsed since the previous call by 4, which is lines per second when
            // this runs every 250 ms. It is computed before the visibility check so lastLines
            // stays current while hidden.
            linesPerSec = (plot.LinesParsed - lastLines) * 4.0;
            lastLines = plot.LinesParsed;
            if (!PlotView.IsVisible && !plot.Recording) return;
            UpdateLegend(false);
            UpdateRecordUi();
            UpdatePlotTitle();
        }

        void UpdatePlotTitle()
        {
            if (PlotTitle == null) return;
            // Shows the shortened, lower-case port name, or "offline" when no port is open; the
            // series count and line rate appear only once there is a series.
            string port = this.port != null ? ShortName(this.port.PortName).ToLowerInvariant() : "offline";
            int n = plot.Series.Count;
            PlotTitle.Text = "plot://" + port + (n > 0 ? "  ·  " + n + " series  ·  " + linesPerSec.ToString("0.#") + " lines/s" : "");
        }
    }
}
