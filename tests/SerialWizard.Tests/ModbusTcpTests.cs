using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace SerialMon.Tests;

// The Modbus tab over TCP, against the program's own --modbus-slave.
public class ModbusTcpTests
{
    sealed class Slave : IDisposable
    {
        readonly Process process;
        public readonly int Port;
        public Slave()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            process = Cli.Start("--modbus-slave", Port.ToString());
            process.StandardOutput.ReadLine();
        }
        public ushort[] Registers(int start, int count)
        {
            using var t = new TcpTransport("127.0.0.1", Port, 1000);
            return ModbusMaster.ReadRegisters(t, 1, ModbusTable.HoldingRegisters, (ushort)start, (ushort)count);
        }
        public bool[] Coils(int start, int count)
        {
            using var t = new TcpTransport("127.0.0.1", Port, 1000);
            return ModbusMaster.ReadBits(t, 1, ModbusTable.Coils, (ushort)start, (ushort)count);
        }
        public void Dispose() => process.Kill(true);
    }

    static MainWindow Open(Slave slave)
    {
        var w = Ui.Open();
        w.TabModbus.IsChecked = true;
        ((RadioButton)w.MbModePanel.Children[1]).IsChecked = true;
        w.MbHost.Text = "127.0.0.1";
        w.MbTcpPort.Text = slave.Port.ToString();
        return w;
    }

    /// <summary>Fills poll row i (adding rows as needed) as a user types it.</summary>
    static void Poll(MainWindow w, int i, int fn, int start, int count, ModbusType type = ModbusType.U16, WordOrder order = WordOrder.ABCD, string name = "", string scale = "1", string unit = "1")
    {
        while (w.MbPolls.Children.Count <= i) Ui.Click(w.MbAddPoll);
        var lines = ((StackPanel)((Border)w.MbPolls.Children[i]).Child!).Children.Cast<Grid>().ToArray();
        ((TextBox)lines[0].Children[1]).Text = unit;
        ((ComboBox)lines[0].Children[2]).SelectedIndex = fn - 1;
        ((TextBox)lines[0].Children[3]).Text = start.ToString();
        ((TextBox)lines[0].Children[4]).Text = count.ToString();
        ((ComboBox)lines[1].Children[0]).SelectedIndex = (int)type;
        ((ComboBox)lines[1].Children[1]).SelectedIndex = (int)order;
        ((TextBox)lines[1].Children[2]).Text = name;
        ((TextBox)lines[1].Children[3]).Text = scale;
    }

    static string[] Row(MainWindow w, int row) => Inner.Get<List<TextBlock[]>>(w, "resultCells")[row].Select(c => c.Text).ToArray();

    static void ReadOnce(MainWindow w)
    {
        Ui.Click(w.MbOnceBtn);
        Assert.True(Ui.Until(() => w.MbOnceBtn.IsEnabled, 10000));
    }

    static void Write(MainWindow w, int kind, int addr, string value, ModbusType type = ModbusType.U16, WordOrder order = WordOrder.ABCD)
    {
        ((RadioButton)w.MbWritePanel.Children[kind]).IsChecked = true;
        w.MbWAddr.Text = addr.ToString();
        w.MbWValue.Text = value;
        w.MbWType.SelectedIndex = (int)type;
        w.MbWOrder.SelectedIndex = (int)order;
        Ui.Click(w.MbWriteBtn);
        Assert.True(Ui.Until(() => w.StatusText.Text.StartsWith("Wrote ")), w.StatusText.Text);
    }

    [AvaloniaFact]
    public void PollOnceAndContinuouslyFeedsResultsPlotAndTrafficLog()
    {
        using var slave = new Slave();
        var w = Open(slave);
        Poll(w, 0, 3, 0, 2, name: "t", scale: "0.01");
        Poll(w, 1, 3, 2, 2, ModbusType.F32, name: "p");
        Poll(w, 2, 2, 0, 1, name: "door");
        Poll(w, 3, 3, 999, 5);
        // the idle look (green, play icon) from the start, as after a poll has ended
        Assert.Equal(("#ff0b7d4e", new Rect(7, 5, 12, 14)), (w.MbPollBtn.Background.ToString(), w.MbPollIcon.Data?.Bounds));
        ReadOnce(w);
        Assert.Equal(5, w.MbResults.Children.Count);
        Assert.Equal(("u1 HR 0  40001", "t[0]"), (Row(w, 0)[0], Row(w, 0)[1]));
        Assert.InRange(double.Parse(Row(w, 0)[3]), 22, 25);
        Assert.InRange(double.Parse(Row(w, 2)[3]), 1012, 1015);
        Assert.Equal("u1 DI 0  10001", Row(w, 3)[0]);
        Assert.Contains(Row(w, 3)[3], new[] { "ON", "off" });
        Assert.Equal("⚠ exception 02: illegal data address", Row(w, 4)[3]);
        var plot = Inner.Get<PlotData>(w, "plot");
        Assert.Equal(new[] { "t[0]", "t[1]", "p", "door" }, plot.Series.Select(s => s.Name));
        Assert.Equal(double.Parse(Row(w, 0)[3]), plot.Series[0].Last, 6);
        Assert.Contains("  TX  00 01 00 00 00 06 01 03 00 00 00 02", w.MbLog.Text);

        Ui.Click(w.MbPollBtn);
        Assert.Equal(("Stop", "● polling", "Modbus TCP · 127.0.0.1:" + slave.Port), (w.MbPollText.Text, w.MbTagText.Text, w.StatusText.Text));
        Assert.True(Ui.Until(() => plot.Rows.Count >= 4));
        // while polling, a write is handed to the poll thread
        Write(w, 0, 40, "4321");
        Assert.Equal(4321, slave.Registers(40, 1)[0]);
        Ui.Click(w.MbPollBtn);
        Assert.True(Ui.Until(() => w.MbPollText.Text == "Start polling"));

        // a device that goes away stops the polling with the cause
        Ui.Click(w.MbPollBtn);
        slave.Dispose();
        Assert.True(Ui.Until(() => w.MbPollText.Text == "Start polling"));
        Assert.StartsWith("Modbus stopped: ", w.StatusText.Text);
        w.Close();
    }

    [AvaloniaFact]
    public void WritesChangeTheSlaveAndEveryTypeAndOrderDecodes()
    {
        using var slave = new Slave();
        var w = Open(slave);
        Write(w, 0, 10, "1234");
        Assert.Equal(1234, slave.Registers(10, 1)[0]);
        Write(w, 1, 20, "-2, 70000", ModbusType.S32, WordOrder.CDAB);
        var regs = slave.Registers(20, 4);
        Assert.Equal((-2.0, 70000.0), (ModbusDecode.Value(regs, 0, ModbusType.S32, WordOrder.CDAB), ModbusDecode.Value(regs, 2, ModbusType.S32, WordOrder.CDAB)));
        Write(w, 2, 5, "on");
        Write(w, 3, 8, "1,0,1");
        Assert.Equal(new[] { true, false, false, true, false, true }, slave.Coils(5, 6));

        var types = Enum.GetValues<ModbusType>();
        for (int i = 0; i < types.Length; i++) Poll(w, i, 3, 20, 2, types[i], (WordOrder)(i % 4));
        ReadOnce(w);
        int row = 0;
        for (int i = 0; i < types.Length; i++)
            for (int at = 0; at + ModbusDecode.Width(types[i]) <= 2; at += ModbusDecode.Width(types[i]))
                Assert.Equal(ModbusDecode.Text(regs, at, types[i], (WordOrder)(i % 4), 1), Row(w, row++)[3]);
        Assert.Equal("-2", Row(w, 2)[3]);
        w.Close();
    }

    [AvaloniaFact]
    public void BadFieldsGiveTheirMessages()
    {
        using var slave = new Slave();
        var w = Open(slave);
        void Start(string message)
        {
            Ui.Click(w.MbOnceBtn);
            Assert.Equal("Modbus: " + message, w.StatusText.Text);
        }
        Poll(w, 0, 3, 0, 1, unit: "300");
        Start("unit id must be 0-247");
        Poll(w, 0, 3, 0, 0);
        Start("bad count '0'");
        Poll(w, 0, 3, 0, 3, ModbusType.F32);
        Start("32-bit types need an even register count");
        ((TextBox)((Grid)((StackPanel)((Border)w.MbPolls.Children[0]).Child!).Children[0]).Children[3]).Text = "x";
        Start("bad start address 'x'");
        ((CheckBox)((Grid)((StackPanel)((Border)w.MbPolls.Children[0]).Child!).Children[0]).Children[0]).IsChecked = false;
        Start("add at least one read and switch it on");
        Poll(w, 0, 3, 0, 1);
        ((CheckBox)((Grid)((StackPanel)((Border)w.MbPolls.Children[0]).Child!).Children[0]).Children[0]).IsChecked = true;
        w.MbTcpPort.Text = "70000";
        Start("bad TCP port");
        w.MbTcpPort.Text = "1";
        Start("could not connect to 127.0.0.1:1: Connection refused");
        w.MbTcpPort.Text = slave.Port.ToString();
        w.MbHost.Text = " ";
        Start("enter the device's IP address or host name");
        w.MbHost.Text = "127.0.0.1";

        void WriteFails(int kind, string unit, string addr, string value, string message)
        {
            ((RadioButton)w.MbWritePanel.Children[kind]).IsChecked = true;
            (w.MbWUnit.Text, w.MbWAddr.Text, w.MbWValue.Text) = (unit, addr, value);
            Ui.Click(w.MbWriteBtn);
            Assert.Equal("Modbus: " + message, w.StatusText.Text);
        }
        WriteFails(0, "x", "0", "1", "unit id must be 0-247");
        WriteFails(0, "1", "-1", "1", "bad address");
        WriteFails(0, "1", "0", "", "enter a value");
        WriteFails(2, "1", "0", "maybe", "coil value must be 1/0 or on/off, not 'maybe'");
        w.Close();
    }
}
