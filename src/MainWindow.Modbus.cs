/*
 * Sets up the Modbus panel and runs reads from a background thread. BindModbus fills the combos
 * and wires the handlers. AddPollRow builds one editable read row into polls and MbPolls.
 * ReadSpecs turns the enabled rows into validated PollSpec values, and OpenTransport opens either
 * TCP or RTU. StartModbus sets the shared mb* fields and starts a thread on PollLoop. StopModbus
 * only sets mbStop, which that thread shares. A local demo slave on port 1502, refreshed by a 100
 * ms timer, gives the panel something to read.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace SerialMon;

public partial class MainWindow
{
    void BindModbus()
    {
        // Intervals of 1000 ms and up are shown in whole seconds by integer division, so 2500
        // appears as "2 s".
        foreach (int ms in IntervalsMs) MbInterval.Items.Add(ms >= 1000 ? (ms / 1000) + " s" : ms + " ms");
        MbInterval.SelectedIndex = 3;
        foreach (string n in new[] { "U16", "S16", "U32", "S32", "F32", "Hex" }) MbWType.Items.Add(n);
        MbWType.SelectedIndex = 0;
        foreach (string n in Enum.GetNames(typeof(WordOrder))) MbWOrder.Items.Add(n);
        MbWOrder.SelectedIndex = 0;

        // Index 1 of the mode panel is TCP; the host box and demo button show only in that mode,
        // the RTU note only otherwise.
        foreach (var c in MbModePanel.Children)
            ((RadioButton)c).IsCheckedChanged += (_, _) =>
            {
                bool tcp = CheckedIndex(MbModePanel) == 1;
                MbTcpBox.IsVisible = tcp;
                MbDemoBtn.IsVisible = tcp;
                MbRtuNote.IsVisible = !tcp;
            };
        MbDemoBtn.Click += (_, _) => ToggleDemoDevice();

        foreach (var c in MbWritePanel.Children)
            ((RadioButton)c).IsCheckedChanged += (_, _) =>
            {
                // The value label follows the selected write function's index; index 0 and any
                // other index fall back to "Value".
                MbWValueLbl.Text = CheckedIndex(MbWritePanel) switch
                {
                    1 => "Values (comma separated)",
                    2 => "On / off (1 or 0)",
                    3 => "Coils (e.g. 1,0,1,1)",
                    _ => "Value",
                };
            };

        // A new row defaults to unit 1, holding registers, start 0, count 10, U16, enabled.
        MbAddPoll.Click += (_, _) => AddPollRow(1, ModbusTable.HoldingRegisters, 0, 10, ModbusType.U16, WordOrder.ABCD, "", 1, true);
        // The same button starts and stops polling depending on mbRunning.
        MbPollBtn.Click += (_, _) => { if (mbRunning) StopModbus(); else StartModbus(false); };
        MbOnceBtn.Click += (_, _) => { if (!mbRunning) StartModbus(true); };
        MbWriteBtn.Click += (_, _) => QueueWrite();
        MbLogClear.Click += (_, _) => { MbLog.Text = ""; mbLogLines = 0; };
        foreach (var ed in new[] { MbLog })
        {
            ed.Foreground = B("#DFF7EA");
            ed.TextArea.Foreground = B("#DFF7EA");
            ed.TextArea.SelectionBrush = new SolidColorBrush(Color.FromArgb(90, 94, 242, 168));
        }
        SetMbUi("idle");
    }

    public void StartModbusDemo()
    {
        TabModbus.IsChecked = true;
        CheckIndex(MbModePanel, "1");
        if (demoSlave == null) ToggleDemoDevice();
        MbInterval.SelectedIndex = 1;
        StartModbus(false);
    }

    /// <summary>
    /// Stops the demo device if it is running, otherwise starts it. If the slave cannot be created,
    /// no timer is made and demoSlave stays null.
    /// </summary>
    void ToggleDemoDevice()
    {
        if (demoSlave != null)
        {
            demoTimer!.Dispose();
            demoSlave.Dispose();
            demoSlave = null;
            MbDemoText.Text = "Start a demo device on this PC";
            return;
        }
        try
        {
            demoSlave = new ModbusTestSlave(1502);
        }
        catch (Exception ex)
        {
            Error("Demo device: " + ex.Message);
            return;
        }
        // t and slave are captured by the timer callback; t grows by 0.1 each 100 ms tick.
        double t = 0;
        var slave = demoSlave;
        demoTimer = new System.Threading.Timer(_ =>
        {
            t += 0.1;
            // At t = 0 this gives Holding[0] = 2350 and Holding[1] = 480.
            slave.Holding[0] = (ushort)(2350 + 150 * Math.Sin(t / 3));
            slave.Holding[1] = (ushort)(480 + 60 * Math.Sin(t / 7));
            // The float's bits are split into two registers, high word in Holding[2] and low word
            // in Holding[3], matching the ABCD-order F32 "pressure" row below.
            int b = BitConverter.SingleToInt32Bits((float)(1013.25 + Math.Sin(t / 11)));
            slave.Holding[2] = (ushort)(b >> 16);
            slave.Holding[3] = (ushort)b;
            // Counts ticks, since t advances by 0.1 per tick.
            slave.InputRegs[0] = (ushort)(t * 10);
            slave.Inputs[0] = Math.Sin(t) > 0;
        }, null, 0, 100);
        MbHost.Text = "127.0.0.1";
        MbTcpPort.Text = "1502";
        MbDemoText.Text = "Stop demo device (127.0.0.1:1502)";
        // The default row is replaced only while it is still the single untouched one (start 0,
        // count 10, no name).
        if (polls.Count == 1 && polls[0].Start.Text == "0" && polls[0].Count.Text == "10" && string.IsNullOrEmpty(polls[0].Name.Text))
        {
            // swap the empty default row for a useful demo set
            polls.Clear();
            MbPolls.Children.Clear();
            AddPollRow(1, ModbusTable.HoldingRegisters, 0, 1, ModbusType.U16, WordOrder.ABCD, "temp", 0.01, true);
            AddPollRow(1, ModbusTable.HoldingRegisters, 1, 1, ModbusType.U16, WordOrder.ABCD, "humidity", 0.1, true);
            AddPollRow(1, ModbusTable.HoldingRegisters, 2, 2, ModbusType.F32, WordOrder.ABCD, "pressure", 1, true);
            AddPollRow(1, ModbusTable.DiscreteInputs, 0, 1, ModbusType.U16, WordOrder.ABCD, "door", 1, true);
        }
        Toast("Demo device running on 127.0.0.1:1502");
    }

    /// <summary>
    /// A width of zero or less leaves Width unset, so the combo stretches.
    /// </summary>
    static ComboBox Combo(IEnumerable<string> items, int sel, double w)
    {
        var c = new ComboBox { Height = 34, Margin = new Thickness(2, 0), HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 0, 4, 0) };
        if (w > 0) c.Width = w;
        foreach (var i in items) c.Items.Add(i);
        c.SelectedIndex = sel;
        return c;
    }

    static TextBox Box(string text, double w)
    {
        var t = new TextBox { Text = text, Margin = new Thickness(2, 0), MinHeight = 34, Height = 34 };
        if (w > 0) t.Width = w;
        t.Classes.Add("input");
        t.Padding = new Thickness(8, 0);
        return t;
    }

    /// <summary>
    /// The function combo index is (int)table - 1; ReadSpecs adds the 1 back.
    /// </summary>
    void AddPollRow(int unit, ModbusTable table, int start, int count, ModbusType type, WordOrder order, string name, double scale, bool on)
    {
        var r = new PollRow
        {
            On = new CheckBox { IsChecked = on, VerticalAlignment = VerticalAlignment.Center },
            Unit = Box(unit.ToString(), 0),
            Fn = Combo(FnNames, (int)table - 1, 0),
            Start = Box(start.ToString(), 0),
            Count = Box(count.ToString(), 0),
            Type = Combo(Enum.GetNames(typeof(ModbusType)), (int)type, 0),
            Order = Combo(Enum.GetNames(typeof(WordOrder)), (int)order, 0),
            Name = Box(name, 0),
            Scale = Box(scale.ToString(CultureInfo.InvariantCulture), 0),
        };
        r.On.Classes.Add("switch");
        r.Name.Watermark = "name";
        ToolTip.SetTip(r.Scale, "Scale factor, e.g. 0.1 for tenths");
        ToolTip.SetTip(r.Order, "Word / byte order for 32-bit types");

        var icon = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M6 6l12 12M18 6L6 18") };
        icon.Classes.Add("ic");
        var del = new Button { Width = 30, Height = 30, Content = icon };
        del.Classes.Add("icon");
        ToolTip.SetTip(del, "Remove this read");

        // Top line: switch, unit, function, start, count and the delete button in the last column.
        var row1 = new Grid { ColumnDefinitions = new ColumnDefinitions("44,58,*,70,58,36") };
        Control[] row1c = { r.On, r.Unit, r.Fn, r.Start, r.Count, del };
        for (int i = 0; i < row1c.Length; i++) { Grid.SetColumn(row1c[i], i); row1.Children.Add(row1c[i]); }
        var row2 = new Grid { ColumnDefinitions = new ColumnDefinitions("44,80,100,*,70,36"), Margin = new Thickness(0, 6, 0, 0) };
        r.Scale.Watermark = "scale";
        Control[] row2c = { r.Type, r.Order, r.Name, r.Scale };
        // Second-line controls start at column 1, leaving the first column empty under the switch.
        for (int i = 0; i < row2c.Length; i++) { Grid.SetColumn(row2c[i], i + 1); row2.Children.Add(row2c[i]); }

        var ui = new Border
        {
            Background = B("#FBFCFC"), BorderBrush = B("#E3E9E6"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(6, 6, 4, 6),
            Child = new StackPanel { Children = { row1, row2 } },
        };
        r.Ui = ui;
        // Delete removes the row from both polls and the panel, so ReadSpecs no longer sees it.
        del.Click += (_, _) => { polls.Remove(r); MbPolls.Children.Remove(r.Ui); };
        polls.Add(r);
        MbPolls.Children.Add(ui);
    }

    /// <summary>
    /// Only switched-on rows count. The first bad field throws a ModbusException, and an empty
    /// result throws too.
    /// </summary>
    List<PollSpec> ReadSpecs()
    {
        var list = new List<PollSpec>();
        foreach (var r in polls)
        {
            if (r.On.IsChecked != true) continue;
            if (!byte.TryParse(r.Unit.Text, out byte unit)) throw new ModbusException("unit id must be 0-247");
            if (!ParseAddr(r.Start.Text, out ushort start)) throw new ModbusException("bad start address '" + r.Start.Text + "'");
            if (!ushort.TryParse(r.Count.Text, out ushort count) || count == 0) throw new ModbusException("bad count '" + r.Count.Text + "'");
            // An unparsable scale quietly becomes 1 instead of raising an error.
            if (!double.TryParse(r.Scale.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double scale)) scale = 1;
            var spec = new PollSpec
            {
                Unit = unit, Table = (ModbusTable)(r.Fn.SelectedIndex + 1), Start = start, Count = count,
                Type = (ModbusType)r.Type.SelectedIndex, Order = (WordOrder)r.Order.SelectedIndex,
                Name = (r.Name.Text ?? "").Trim(), Scale = scale,
            };
            // For register tables, a type of width 2 needs an even count, so count 3 with F32 is
            // rejected.
            if (spec.Table is ModbusTable.HoldingRegisters or ModbusTable.InputRegisters && ModbusDecode.Width(spec.Type) == 2 && count % 2 == 1)
                throw new ModbusException("32-bit types need an even register count");
            list.Add(spec);
        }
        if (list.Count == 0) throw new ModbusException("add at least one read and switch it on");
        return list;
    }

    /// <summary>
    /// A "0x" prefix reads hex, so "0x10" gives 16; anything else is read as decimal.
    /// </summary>
    static bool ParseAddr(string? s, out ushort v)
    {
        s = (s ?? "").Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ushort.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
        return ushort.TryParse(s, out v);
    }

    /// <summary>
    /// An unparsable timeout, or one under 20 ms, becomes 1000 ms.
    /// </summary>
    int Timeout() => int.TryParse(MbTimeout.Text, out int v) && v >= 20 ? v : 1000;

    /// <summary>Open the selected transport. Must be called on the UI thread.</summary>
    ModbusTransport OpenTransport(out string desc)
    {
        // TCP needs a port in 1–65535 and a non-empty host.
        if (CheckedIndex(MbModePanel) == 1)
        {
            if (!int.TryParse(MbTcpPort.Text, out int p) || p <= 0 || p > 65535) throw new ModbusException("bad TCP port");
            string host = (MbHost.Text ?? "").Trim();
            if (host.Length == 0) throw new ModbusException("enter the device's IP address or host name");
            desc = "Modbus TCP · " + host + ":" + p;
            return new TcpTransport(host, p, Timeout());
        }
        string? name = SelectedPortName();
        if (name == null) throw new ModbusException("pick a serial port in the sidebar");
        // RTU takes over the serial port, so any sidebar connection is closed and reconnectName is
        // cleared first.
        if (port != null) Disconnect(null);
        reconnectName = null;
        var sp = MakePort(name);
        try { sp.Open(); }
        catch (UnauthorizedAccessException) { sp.Dispose(); throw new ModbusException(Platform.PermissionHint(name)); }
        desc = "Modbus RTU · " + ShortName(name) + " · " + sp.BaudRate + " " + LineSettings();
        // ownsPort: true hands the opened port to the transport.
        return new RtuTransport(sp, ownsPort: true) { TimeoutMs = Timeout() };
    }

    /// <summary>
    /// If the specs or the transport fail, an error is shown and no running state is changed.
    /// </summary>
    void StartModbus(bool once)
    {
        List<PollSpec> specs;
        ModbusTransport transport;
        string desc;
        try
        {
            specs = ReadSpecs();
            transport = OpenTransport(out desc);   // also closes the sidebar link for RTU
        }
        catch (Exception ex) { Error("Modbus: " + ex.Message); return; }
        transport.TimeoutMs = Timeout();
        transport.Trace = LogFrame;
        mbRtu = CheckedIndex(MbModePanel) == 0;
        mbRunning = true;
        mbStop = false;
        mbStatus = desc;
        // Math.Max guards against SelectedIndex being -1.
        int interval = IntervalsMs[Math.Max(0, MbInterval.SelectedIndex)];
        MbTitle.Text = "modbus://" + (mbRtu ? ShortName(SelectedPortName())!.ToLowerInvariant() : (MbHost.Text ?? "").Trim() + ":" + MbTcpPort.Text);
        SetMbUi(once ? "reading" : "polling");
        UpdateUiState();
        bool toPlot = MbToPlot.IsChecked == true;
        // A background thread does not keep the process alive on exit.
        new Thread(() => PollLoop(transport, specs, interval, once, toPlot)) { IsBackground = true, Name = "modbus" }.Start();
    }

    /// <summary>
    /// Only requests a stop; the button stays disabled until SetMbUi enables it again.
    /// </summary>
    void StopModbus()
    {
        mbStop = true;
        MbPollBtn.IsEnabled = false;
    }

    /// <summary>
    /// Any state other than "idle" counts as running, and the poll button is always re-enabled
    /// here.
    /// </summary>
    void SetMbUi(string state)
    {
        bool running = state != "idle";
        MbPollText.Text = running ? "Stop" : "Start polling";
        MbPollIcon.Data = Geometry.Parse(running ? "M7 7h10v10H7z" : "M7 5l12 7-12 7z");
        MbPollBtn.Background = B(running ? "#0D1513" : "#0B7D4E");
        MbPollBtn.Classes.Set("ink", running);
        MbPollBtn.IsEnabled = true;
        MbOnceBtn.IsEnabled = !running;
        MbTagText.Text = state == "polling" ? "● polling" : state;
        MbTag.Background = B(running ? "#EAF6F0" : "#F0F4F2");
        MbTag.BorderBrush = B(running ? "#CFE5DA" : "#E3E9E6");
        MbTagText.Foreground = B(running ? "#0B6A44" : "#5C6B66");
    }
}
