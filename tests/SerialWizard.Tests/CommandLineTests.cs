using System.Net;
using System.Net.Sockets;

namespace SerialMon.Tests;

public class CommandLineTests
{
    [Fact]
    public void SelfTestParsesTheSampleTextAndWritesItsCsv()
    {
        var dir = Cli.TempDir();
        Assert.Equal(0, Cli.Run("--selftest", dir));
        var log = File.ReadAllText(Path.Combine(dir, "selftest.txt"));
        Assert.Contains("series 'temp' unit=C visible=True points=202", log);
        Assert.Contains("series 'time' unit=- visible=False", log);
        Assert.Contains("rows=206", log);
        Assert.Contains("clear: cleared=True text=[new red text\\n]", log);
        Assert.StartsWith("\uFEFFtimestamp,elapsed_s,time,volts,amps,temp (C),hum (%),Free heap\r\n", File.ReadAllText(Path.Combine(dir, "test.csv")));
    }

    static byte[] Image(int size, byte chip, bool appMarker)
    {
        var d = new byte[size];
        d[0] = 0xE9; d[12] = chip;
        if (appMarker) { d[32] = 0x32; d[33] = 0x54; d[34] = 0xCD; d[35] = 0xAB; }
        return d;
    }

    [Fact]
    public void SniffNamesKindChipAndOffsetOfEachFile()
    {
        var dir = Cli.TempDir();
        var merged = new byte[0x9000];
        Image(0x100, 0, false).CopyTo(merged, 0x1000);
        merged[0x8000] = 0xAA; merged[0x8001] = 0x50;
        var files = new (string, byte[])[]
        {
            ("app.bin", Image(0x2000, 9, true)),
            ("bootloader.bin", Image(0x4000, 0, false)),
            ("partitions.bin", new byte[] { 0xAA, 0x50, 1, 2 }),
            ("boot_app0.bin", Enumerable.Repeat((byte)0xFF, 0x2000).ToArray()),
            ("factory.bin", merged),
        };
        var args = new List<string> { "--sniff", Path.Combine(dir, "sniff.log") };
        foreach (var (name, data) in files) { File.WriteAllBytes(Path.Combine(dir, name), data); args.Add(Path.Combine(dir, name)); }
        Assert.Equal(0, Cli.Run(args.ToArray()));
        var log = File.ReadAllLines(Path.Combine(dir, "sniff.log"));
        Assert.Equal(new[]
        {
            "app.bin  size=8192  kind=App  chip=ESP32-S3  offset=0x10000",
            "bootloader.bin  size=16384  kind=Bootloader  chip=ESP32  offset=0x1000",
            "partitions.bin  size=4  kind=PartitionTable  chip=?  offset=0x8000",
            "boot_app0.bin  size=8192  kind=OtaData  chip=?  offset=0xE000",
            "factory.bin  size=36864  kind=Merged  chip=ESP32  offset=0x0",
        }, log);
    }

    [Fact]
    public void ModbusSelfTestPassesAgainstItsOwnSlave()
    {
        var log = Path.Combine(Cli.TempDir(), "modbus.log");
        Assert.Equal(0, Cli.Run("--modbus-selftest", log));
        var text = File.ReadAllText(log);
        Assert.Contains("ALL PASSED", text);
        Assert.DoesNotContain("FAIL", text);
    }

    [Fact]
    public void ModbusSlaveServesChangingRegistersOnTheGivenPort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        using var slave = Cli.Start("--modbus-slave", port.ToString());
        try
        {
            Assert.Contains("127.0.0.1:" + port, slave.StandardOutput.ReadLine());
            using var tcp = new TcpTransport("127.0.0.1", port, 1000);
            var regs = ModbusMaster.ReadRegisters(tcp, 1, ModbusTable.HoldingRegisters, 0, 4);
            Assert.InRange(regs[0], 2200, 2500);
            Assert.InRange(regs[1], 420, 540);
            Assert.InRange(ModbusDecode.Value(regs, 2, ModbusType.F32, WordOrder.ABCD), 1012, 1015);
            ModbusMaster.WriteRegister(tcp, 1, 100, 7);
            Assert.Equal(7, ModbusMaster.ReadRegisters(tcp, 1, ModbusTable.HoldingRegisters, 100, 1)[0]);
        }
        finally { slave.Kill(true); }
    }
}
