using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace SerialMon.Tests;

// The jobs that need a board, on the stand-ins in stubs/.
public class SerialTests
{
    [AvaloniaFact]
    public void MonitorReadsTheBoardSendsTextAndHexAndDisconnects()
    {
        using var board = new Board("sensor");
        var w = Ui.Open();
        board.Select(w);
        // Both lines are set as the port opens, which needs the modem-line stand-in on a pty.
        w.DtrChk.IsChecked = w.RtsChk.IsChecked = true;
        w.BaudBox.Text = "9600";
        Ui.Click(w.ConnectBtn);
        Assert.Equal("Disconnect", w.ConnectText.Text);
        // The status names the port without its first five characters, followed by the rate and
        // the 8N1 framing.
        Assert.Equal(board.Port.Substring(5) + " · 9600 · 8N1", w.StatusText.Text);
        Assert.True(Ui.Until(() => w.OutBox.Text.Contains("temp:")));
        Assert.True(Ui.Until(() => Inner.Get<PlotData>(w, "plot").Series.Exists(s => s.Label == "hum (%)")));
        // the baud rate changes in place; text that is no rate goes back to the port's
        w.BaudBox.Focus();
        // "fast" is rejected, so the box returns to 19200 and the status keeps that rate.
        foreach (var baud in new[] { "19200", "fast" })
        {
            w.BaudBox.Text = baud;
            w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        }
        Assert.Equal(("19200", board.Port.Substring(5) + " · 19200 · 8N1"), (w.BaudBox.Text, w.StatusText.Text));

        w.EchoChk.IsChecked = true;
        w.SendBox.Text = "hello";
        w.EndingBox.SelectedIndex = 3;
        Ui.Click(w.SendBtn);
        w.SendHexRb.IsChecked = true;
        w.SendBox.Text = "41 42 0x43";
        w.EndingBox.SelectedIndex = 1;
        Ui.Click(w.SendBtn);
        // Eleven bytes count both payloads together with their line endings.
        Assert.Equal("11", w.TxText.Text);
        // With echo on, each send is shown as a TX line, and "41 42 0x43" shows as ABC, so hex
        // bytes are accepted with or without 0x.
        Assert.Contains("TX> hello", Ui.Lines(w));
        Assert.Contains("TX> ABC", Ui.Lines(w));
        // The board echoes what reached it.
        Assert.True(Ui.Until(() => Ui.Lines(w).Contains("hello") && Ui.Lines(w).Contains("ABC")));
        // Up and Down walk the send history from the newest entry.
        w.SendBox.Focus();
        var keys = new[] { PhysicalKey.ArrowUp, PhysicalKey.ArrowUp, PhysicalKey.ArrowDown, PhysicalKey.ArrowDown };
        // Down past the newest entry leaves an empty box.
        Assert.Equal(new[] { "41 42 0x43", "hello", "41 42 0x43", "" }, keys.Select(k => { w.KeyPressQwerty(k, RawInputModifiers.None); return w.SendBox.Text; }));

        Ui.Click(w.ConnectBtn);
        Assert.Equal("Connect", w.ConnectText.Text);
        // The button and the status return to their idle texts.
        Assert.Equal("Disconnected", w.StatusText.Text);
        w.Close();
    }

    [AvaloniaFact]
    public void AutoReconnectBringsTheLinkBackWhenThePortReturns()
    {
        var link = Path.Combine(Cli.TempDir(), "ttyBOARD");
        // The board is reached through a link path, so disposing the board makes the path vanish
        // and a new board can bring it back.
        var board = new Board("sensor", "--link", link);
        var w = Ui.Open();
        board.Select(w);
        Ui.Click(w.ConnectBtn);
        Assert.True(Ui.Until(() => w.OutBox.Text.Contains("temp:")));
        board.Dispose();
        Assert.True(Ui.Until(() => w.StateTagText.Text == "reconnecting"));
        Assert.Equal("Waiting for " + link + " to come back...", w.StatusText.Text);
        using var again = new Board("sensor", "--link", link);
        Assert.True(Ui.Until(() => w.StatusText.Text == "Reconnected to " + link));
        // Clearing the box first means that "temp:" can only come from data received after the
        // reconnect.
        w.OutBox.Text = "";
        Assert.True(Ui.Until(() => w.OutBox.Text.Contains("temp:")));
        w.Close();
    }

    [AvaloniaFact]
    public void WithoutAutoReconnectAVanishedPortEndsTheLink()
    {
        var link = Path.Combine(Cli.TempDir(), "ttyBOARD");
        var board = new Board("sensor", "--link", link);
        var w = Ui.Open();
        board.Select(w);
        // With reconnecting off, a vanished port ends the link instead of waiting for it.
        w.ReconnectChk.IsChecked = false;
        Ui.Click(w.ConnectBtn);
        board.Dispose();
        Assert.True(Ui.Until(() => w.StatusText.Text == link + " disappeared - device unplugged?"));
        Assert.Equal("Connect", w.ConnectText.Text);
        w.Close();
    }

    [Fact]
    public void DetectNamesTheChipItsRevisionAndMac()
    {
        using var board = new Board("esp", "ESP32-C6");
        var log = Path.Combine(Cli.TempDir(), "detect.log");
        // The command exits with 0 and writes its report to the log file.
        Assert.Equal(0, Cli.Run("--detect", board.Port, log));
        var text = File.ReadAllText(log);
        Assert.Contains("Chip: ESP32-C6 (rev v0.1), MAC 60:55:f9:00:0d:42", text);
        Assert.EndsWith("  OK", text.TrimEnd());
    }

    [Fact]
    public void DetectFailsWhereNoBootloaderAnswers()
    {
        using var board = new Board("sensor");
        var log = Path.Combine(Cli.TempDir(), "detect.log");
        // A failed detection also exits with 0 and is reported only in the log.
        Assert.Equal(0, Cli.Run("--detect", board.Port, log));
        Assert.Contains("FAILED: EspException: Could not reach the bootloader.", File.ReadAllText(log));
    }

    /// <summary>A bootloader, a partition table and an application built for one chip.</summary>
    internal static (string Path, int Offset)[] Firmware(string dir, byte chip, int appSize = 0x18000)
    {
        // A fixed seed gives the same image bytes on every run.
        var rnd = new Random(1);
        byte[] Image(int size, bool app)
        {
            var d = new byte[size];
            rnd.NextBytes(d);
            // Byte 12 carries the chip value: 13 matches the ESP32-C6 board, and 5 is reported as
            // ESP32-C3.
            d[0] = 0xE9; d[12] = chip; d[13] = 0;
            if (app) { d[32] = 0x32; d[33] = 0x54; d[34] = 0xCD; d[35] = 0xAB; }
            else d[32] = 0;
            return d;
        }
        var table = new byte[0xC00];
        table[0] = 0xAA; table[1] = 0x50;
        // Images go to offsets 0, 0x8000 and 0x10000, and the application is 0x18000 bytes unless
        // a size is given.
        var files = new (string, byte[], int)[] { ("bootloader.bin", Image(0x3000, false), 0), ("partitions.bin", table, 0x8000), ("app.bin", Image(appSize, true), 0x10000) };
        foreach (var (name, data, _) in files) File.WriteAllBytes(Path.Combine(dir, name), data);
        // Each path is paired with its offset, so a caller can find the image in the flash file.
        return files.Select(f => (Path.Combine(dir, f.Item1), f.Item3)).ToArray();
    }

    [AvaloniaFact]
    public void FlashDetectsWritesVerifiesAndHandsThePortToTheMonitor()
    {
        var dir = Cli.TempDir();
        var flashFile = Path.Combine(dir, "flash.img");
        using var board = new Board("esp", "ESP32-C6", "--flash", flashFile);
        var w = Ui.Open();
        board.Select(w);
        w.TabFlash.IsChecked = true;
        ((RadioButton)w.ResetPanel.Children[1]).IsChecked = true;
        Ui.Click(w.DetectBtn);
        // Timeouts run to 20 s here and 30 s for the flash, and the flash log is printed if one is
        // exceeded.
        Assert.True(Ui.Until(() => w.FlashStage.Text == "Chip detected", 20000), w.FlashLog.Text);
        Assert.Contains("Hold BOOT and tap RESET now", w.FlashLog.Text);
        ((RadioButton)w.ResetPanel.Children[0]).IsChecked = true;
        Assert.Equal("ESP32-C6 (rev v0.1)  ·  MAC 60:55:f9:00:0d:42", w.ChipInfo.Text);

        var files = Firmware(dir, 13);
        Ui.AddImages(w, files.Select(f => f.Path).ToArray());
        Ui.Click(w.FlashBtn);
        Assert.True(Ui.Until(() => w.FlashStage.Text == "Done", 30000), w.FlashLog.Text);
        Assert.Contains("Hash of data verified", w.FlashLog.Text);
        var flash = File.ReadAllBytes(flashFile);
        foreach (var (path, offset) in files)
        {
            var image = File.ReadAllBytes(path);
            // Each image must lie byte for byte at its offset in the board's flash file.
            Assert.Equal(image, flash[offset..(offset + image.Length)]);
        }
        // After a flash the window switches to the monitor and connects on the same port.
        Assert.True(Ui.Until(() => w.TabMonitor.IsChecked == true));
        Assert.Equal("Disconnect", w.ConnectText.Text);
        w.Close();
    }

    [AvaloniaFact]
    public void FlashStopsBeforeWritingForAWrongChipOrAForeignImage()
    {
        var dir = Cli.TempDir();
        var flashFile = Path.Combine(dir, "flash.img");
        using var board = new Board("esp", "ESP32-C6", "--flash", flashFile);
        var w = Ui.Open();
        board.Select(w);
        Ui.AddImages(w, Firmware(dir, 13).Select(f => f.Path).ToArray());
        ((RadioButton)w.ChipPanel.Children[2]).IsChecked = true;   // ESP32-S3
        Ui.Click(w.FlashBtn);
        Assert.True(Ui.Until(() => w.FlashStage.Text == "Failed", 20000), w.FlashLog.Text);
        // The selected chip is checked against the board before anything is written.
        Assert.Equal("ESP32-S3 is selected, but the board is an ESP32-C6.", w.FlashDetail.Text);

        ((RadioButton)w.ChipPanel.Children[0]).IsChecked = true;   // Auto, and firmware for an ESP32-C3
        Ui.AddImages(w, Firmware(dir, 5).Select(f => f.Path).ToArray());
        Ui.Click(w.FlashBtn);
        Assert.True(Ui.Until(() => w.FlashStage.Text == "Failed", 20000), w.FlashLog.Text);
        // With Auto selected, each image's chip byte is checked against the board.
        Assert.Equal("bootloader.bin was built for ESP32-C3, but the board is an ESP32-C6.", w.FlashDetail.Text);
        // The flash file never comes into being, so neither failure wrote to it.
        Assert.False(File.Exists(flashFile));
        w.Close();
    }

    [AvaloniaFact]
    public void CancelStopsAFlash()
    {
        var dir = Cli.TempDir();
        using var board = new Board("esp", "ESP32-C6");
        var w = Ui.Open();
        board.Select(w);
        // A 0x200000-byte application keeps the write running long enough for the cancel to land
        // during it.
        Ui.AddImages(w, Firmware(dir, 13, 0x200000).Select(f => f.Path).ToArray());
        Ui.Click(w.FlashBtn);
        Assert.True(Ui.Until(() => w.FlashStage.Text == "Writing app.bin", 20000), w.FlashLog.Text);
        Ui.Click(w.CancelFlashBtn);
        Assert.True(Ui.Until(() => w.FlashStage.Text == "Cancelled", 20000), w.FlashLog.Text);
        Assert.Contains("Cancelled. The board may still be in its bootloader", w.FlashDetail.Text);
        // After a cancel the flash button is usable again.
        Assert.True(w.FlashBtn.IsEnabled);
        w.Close();
    }

    /// <summary>
    /// Column 1 of the first poll row is the unit, as the timeout message for unit 2 below shows.
    /// </summary>
    static TextBox PollField(MainWindow w, int column)
        => (TextBox)((Grid)((StackPanel)((Border)w.MbPolls.Children[0]).Child!).Children[0]).Children[column];

    /// <summary>
    /// Columns hold the register's label, its name, its hex value and its value, or the fault text
    /// in place of the value.
    /// </summary>
    static string Cell(MainWindow w, int row, int column) => Inner.Get<List<TextBlock[]>>(w, "resultCells")[row][column].Text;

    static void ReadOnce(MainWindow w)
    {
        Ui.Click(w.MbOnceBtn);
        // The button is re-enabled once the read ends, so waiting on it waits out the read.
        Assert.True(Ui.Until(() => w.MbOnceBtn.IsEnabled, 10000));
    }

    [AvaloniaFact]
    public void ModbusRtuPollsWritesAndShowsFaults()
    {
        using var board = new Board("modbus");
        var w = Ui.Open();
        board.Select(w);
        w.TabModbus.IsChecked = true;
        // A short 300 ms timeout keeps the read of the silent unit 2 brief.
        w.MbTimeout.Text = "300";
        ReadOnce(w);
        Assert.Equal(10, w.MbResults.Children.Count);
        // Ten registers are read, and register 0 holds 100, shown as 0x0064 at address 40001.
        Assert.Equal(("HR 0  40001", "HR0", "0x0064", "100"), (Cell(w, 0, 0), Cell(w, 0, 1), Cell(w, 0, 2), Cell(w, 0, 3)));
        // Values also reach the plot, where HR9 last read 109.
        Assert.Equal(109, Inner.Get<PlotData>(w, "plot").Series.Find(s => s.Name == "HR9")!.Last);
        // The log records each frame sent as hex, with a TX prefix.
        Assert.Contains(" TX  01 03 00 00 00 0A C5 CD", w.MbLog.Text);

        w.MbWAddr.Text = "5";
        w.MbWValue.Text = "777";
        Ui.Click(w.MbWriteBtn);
        Assert.True(Ui.Until(() => w.StatusText.Text == "Wrote register 5 = 777"));
        ReadOnce(w);
        Assert.Equal("777", Cell(w, 5, 3));

        PollField(w, 1).Text = "2";
        ReadOnce(w);
        // Unit 2 never answers, and unit 3 answers with a bad CRC.
        Assert.Equal("⚠ timeout - no reply from unit 2", Cell(w, 0, 3));
        PollField(w, 1).Text = "3";
        ReadOnce(w);
        Assert.StartsWith("⚠ CRC error in reply", Cell(w, 0, 3));
        // The error count covers both failed reads.
        Assert.Equal("2", w.MbErrText.Text);

        // continuous polling holds the sidebar's port until it stops
        PollField(w, 1).Text = "1";
        Ui.Click(w.MbPollBtn);
        Assert.False(w.PortBox.IsEnabled || w.ConnectBtn.IsEnabled);
        // Polling repeats until at least six reads have succeeded.
        Assert.True(Ui.Until(() => int.Parse(w.MbOkText.Text) >= 6));
        Ui.Click(w.MbPollBtn);
        Assert.True(Ui.Until(() => w.PortBox.IsEnabled && w.ConnectBtn.IsEnabled));
        w.Close();
    }
}
