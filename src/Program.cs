using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace SerialMon {
  internal static class Program {
    [STAThread]
    public static int Main(string[] args) {
      // PdfReport writes WinAnsi text through code page 1252, which needs this provider.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      // Headless modes are matched before any GUI setup, on exact argument counts, so a malformed
      // command line falls through and starts the desktop app instead.
      if (args.Length == 2 && args[0] == "--selftest") {
        return Run(() => SelfTest(args[1]));
      }
      if (args.Length == 3 && args[0] == "--detect") {
        return Run(() => DetectTest(args[1], args[2]));
      }
      if (args.Length >= 3 && args[0] == "--sniff") {
        return Run(() => Sniff(args));
      }
      if (args.Length == 2 && args[0] == "--modbus-selftest") {
        // Not wrapped in Run, because this mode returns its own exit code, 1 on any failed check.
        return ModbusSelfTest(args[1]);
      }
      if (args.Length >= 1 && args[0] == "--modbus-slave") {
        // Uses TCP port 1502 when none is given. A non-numeric port makes int.Parse throw.
        return ModbusSlave(args.Length > 1 ? int.Parse(args[1]) : 1502);
      }

      // These flags must be set before BuildAvaloniaApp creates App.
      App.Demo = Array.IndexOf(args, "--demo") >= 0;
      App.ModbusDemo = Array.IndexOf(args, "--modbus-demo") >= 0;
      AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog(e.ExceptionObject as Exception);
      try {
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
      }
      catch (DllNotFoundException e) when (Platform.IsLinux && (e.Message.Contains("libICE") || e.Message.Contains("libSM"))) {
        // Avalonia renders straight to X11; the session libraries libICE/libSM may be
        // missing from minimal images and containers even though the app needs nothing else.
        Console.Error.WriteLine("SerialWizard needs the X11 session libraries libICE and libSM.");
        Console.Error.WriteLine("Install them with:  sudo apt install libice6 libsm6      (Debian/Ubuntu)");
        Console.Error.WriteLine("                    sudo dnf install libICE libSM        (Fedora)");
        Console.Error.WriteLine("                    sudo pacman -S libice libsm          (Arch)");
        CrashLog(e);
        return 1;
      }
      catch (Exception e) {
        CrashLog(e);
        throw;
      }
    }

    /// <summary>Since this is a GUI-subsystem program there is no console to show a
    /// stack trace on, so unhandled exceptions go to a log file next to the settings.</summary>
    public static void CrashLog(Exception? ex) {
      // ExceptionObject may not be an Exception, which the cast turns into null.
      if (ex == null) return;
      try {
        var path = Path.Combine(Path.GetDirectoryName(Platform.SettingsPath())!, "SerialWizard-crash.log");
        // Any failure while logging is swallowed so the crash handler never throws itself.
        File.AppendAllText(path, DateTime.Now.ToString("u") + "  " + ex + Environment.NewLine + Environment.NewLine);
      } catch { }
    }

    public static AppBuilder BuildAvaloniaApp()
      => AppBuilder.Configure<App>().UsePlatformDetect()
        .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = false })
        .LogToTrace();

    /// <summary>
    /// Returns 0 whenever the action completes. Exceptions propagate to the caller.
    /// </summary>
    static int Run(Action a) { a(); return 0; }

    static int ModbusSlave(int tcpPort) {
      using var slave = new ModbusTestSlave(tcpPort);
      Console.WriteLine("Modbus TCP test slave on 127.0.0.1:" + slave.Port + " - Ctrl+C to stop");
      double t = 0;
      while (true) {
        t += 0.1;
        // Register 0 swings between 2200 and 2500, and register 1 between 420 and 540.
        slave.Holding[0] = (ushort)(2350 + 150 * Math.Sin(t / 3));
        slave.Holding[1] = (ushort)(480 + 60 * Math.Sin(t / 7));
        // float 1013.25 in ABCD (high word first)
        int f = BitConverter.SingleToInt32Bits((float)(1013.25 + Math.Sin(t / 11)));
        slave.Holding[2] = (ushort)(f >> 16);
        // The cast keeps only the low 16 bits, giving the second word of the ABCD pair.
        slave.Holding[3] = (ushort)f;
        slave.InputRegs[0] = (ushort)(t * 10);
        slave.Inputs[0] = Math.Sin(t) > 0;
        Thread.Sleep(100);
      }
    }

    /// <summary>End-to-end Modbus self test: a real TCP session against the test slave,
    /// the RTU framing as raw hex, write functions and 32-bit profile decoding. The log
    /// goes into <paramref name="logFile"/> because on macOS stdout is invisible.</summary>
    static int ModbusSelfTest(string logFile) {
      var log = new StringBuilder();
      int failures = 0;
      Action<bool, string> check = (ok, what) => { if (!ok) failures++; log.AppendLine((ok ? "PASS  " : "FAIL  ") + what); };
      try {
        // RTU framing as raw bytes: CRC must make these round trip
        var frame = RtuTransport.Frame(1, new byte[] { 3, 0, 0, 0, 10 });
        // This reads 10 holding registers from address 0 on unit 1, and C5 CD is its CRC sent low
        // byte first.
        check(ModbusDecode.Hex(frame) == "01 03 00 00 00 0A C5 CD", "RTU CRC16 of reference frame: " + ModbusDecode.Hex(frame));
        // 2 header bytes plus a byte count of 4 give 6. With the high bit set on the function
        // code, only the code and exception code follow, which is 2 bytes.
        check(ModbusTransport.ResponsePduLength(new byte[] { 0x03, 4 }, 2) == 6, "response length for 03 with 4 data bytes");
        check(ModbusTransport.ResponsePduLength(new byte[] { 0x83, 2 }, 2) == 2, "response length for an exception");
        // CDAB swaps the two words. BADC keeps word order but swaps the bytes inside each word.
        check(ModbusDecode.Combine(0x1234, 0x5678, WordOrder.CDAB) == 0x56781234u, "CDAB word swap");
        check(ModbusDecode.Combine(0x1234, 0x5678, WordOrder.BADC) == 0x34127856u, "BADC byte swap");

        // Port 0 leaves the choice to the OS, and slave.Port reports the port actually used.
        using var slave = new ModbusTestSlave(0);
        using var tp = new TcpTransport("127.0.0.1", slave.Port, 1000);
        var frames = new List<string>(); tp.Trace = f => frames.Add((f.Tx ? "TX " : "RX ") + ModbusDecode.Hex(f.Bytes));

        slave.Holding[10] = 1234; slave.Holding[11] = 65534;
        var hr = ModbusMaster.ReadRegisters(tp, 1, ModbusTable.HoldingRegisters, 10, 2);
        check(hr[0] == 1234 && hr[1] == 65534, "FC03 read holding registers");
        // 65534 is 0xFFFE, which is -2 as a signed 16-bit value.
        check(ModbusDecode.Value(hr, 1, ModbusType.S16, WordOrder.ABCD) == -2, "S16 decode of 0xFFFE");

        ModbusMaster.WriteRegister(tp, 1, 20, 4321);
        check(slave.Holding[20] == 4321, "FC06 write single register");

        // write a raw 32-bit bit pattern, read it back in every supported layout
        ModbusMaster.WriteRegisters(tp, 1, 30, new ushort[] { 0x449A, 0x5000 });
        var fr = ModbusMaster.ReadRegisters(tp, 1, ModbusTable.HoldingRegisters, 30, 2);
        check(Math.Abs(ModbusDecode.Value(fr, 0, ModbusType.F32, WordOrder.ABCD) - 1234.5) < 1e-3,
          "FC16 write + F32 decode = " + ModbusDecode.Value(fr, 0, ModbusType.F32, WordOrder.ABCD));

        ModbusMaster.WriteCoil(tp, 1, 5, true);
        ModbusMaster.WriteCoils(tp, 1, 8, new[] { true, false, true });
        var bits = ModbusMaster.ReadBits(tp, 1, ModbusTable.Coils, 5, 6);
        // Reads coils 5 to 10. Coil 5 and coils 8 to 10 were written. Coils 6 and 7 are expected
        // false because they were never set.
        check(bits[0] && !bits[1] && !bits[2] && bits[3] && !bits[4] && bits[5], "FC05 / FC15 write coils, FC01 read back");

        slave.InputRegs[3] = 77;
        check(ModbusMaster.ReadRegisters(tp, 1, ModbusTable.InputRegisters, 3, 1)[0] == 77, "FC04 read input register");

        // Reading 5 registers at 999 goes past the slave's table. Exception code 2 is the Modbus
        // illegal data address.
        try { ModbusMaster.ReadRegisters(tp, 1, ModbusTable.HoldingRegisters, 999, 5); check(false, "exception reply expected"); }
        catch (ModbusException e) { check(e.Code == 0x02, "out-of-range read gives " + e.Message); }

        // The nine transactions above give 18 frames, so at least 16 must appear. frames[0] would
        // throw on an empty trace, and the outer catch counts that as a failure.
        check(frames.Count >= 16, "traffic trace captured " + frames.Count + " frames, first: " + frames[0]);
      }
      catch (Exception exception) { failures++; log.AppendLine("FAIL  " + exception); }
      log.AppendLine(failures == 0 ? "ALL PASSED" : failures + " FAILED");
      File.WriteAllText(logFile, log.ToString());
      return failures == 0 ? 0 : 1;
    }

    /// <summary>Writes how the identifier sees the given image files, without needing a
    /// board: kind, chip and the offset each file would be written to.</summary>
    static void Sniff(string[] args) {
      var log = new StringBuilder();
      // args[1] is the log path. Image files start at index 2.
      for (int i = 2; i < args.Length; i++) {
        var data = File.ReadAllBytes(args[i]);
        var kind = EspLoader.Sniff(data, Path.GetFileName(args[i]));
        int chip = EspLoader.ImageChipOf(data, kind);
        var name = chip >= 0 ? EspLoader.ChipNameFor(chip) : "?";
        // The bootloader offset depends on the chip and falls back to ESP32-S3 when the chip is
        // unknown. Any unrecognised kind is placed at the application offset 0x10000.
        uint offset = kind == EspLoader.ImageKind.Bootloader ? (uint)EspLoader.BootloaderOffsetFor(chip >= 0 ? name : "ESP32-S3")
                    : kind == EspLoader.ImageKind.Merged ? 0u
                    : kind == EspLoader.ImageKind.PartitionTable ? 0x8000u
                    : kind == EspLoader.ImageKind.OtaData ? 0xE000u : 0x10000u;
        log.AppendLine(Path.GetFileName(args[i]) + "  size=" + data.Length + "  kind=" + kind + "  chip=" + name + "  offset=0x" + offset.ToString("X"));
      }
      File.WriteAllText(args[1], log.ToString());
    }

    /// <summary>Runs the flasher's detection and chip probing against a real board.
    /// The log goes to a file because GUI-subsystem apps have no usable stdout on macOS.</summary>
    static void DetectTest(string portName, string logFile) {
      var log = new StringBuilder();
      // The lock keeps lines intact if the callback runs on more than one thread.
      Action<string> line = s => { lock (log) log.AppendLine($"{DateTime.Now:HH:mm:ss.fff}  {s}"); };
      try {
        var info = Platform.ListPorts().Find(p => p.Name == portName);
        var usbJtag = info != null && info.UsbJtag;
        line($"Port {portName}{(info != null ? " (" + info.Label + ")" : "")}, USB-Serial-JTAG: {usbJtag}");

        using (var port = new System.IO.Ports.SerialPort(portName, 115200) { ReadBufferSize = 65536, WriteTimeout = 5000 }) {
          port.Open();
          var esp = new EspLoader(port, usbJtag, line, () => false);
          esp.Connect(autoReset: true);
          line($"Chip: {esp.Describe()}, MAC {esp.ReadMac() ?? "?"}");
          esp.HardReset();
          // Reading stops after 1.5 s or after 1.5 s of silence. Each byte becomes one char, so
          // multi-byte UTF-8 text is not decoded.
          port.ReadTimeout = 1500;
          var boot = new StringBuilder();
          var end = DateTime.Now.AddSeconds(1.5);
          while (DateTime.Now < end) {
            try { boot.Append((char)port.ReadByte()); } catch (TimeoutException) { break; }
          }
          line("Boot output: " + boot.ToString().Replace("\r", "").Replace("\n", " | "));
        }
        line("OK");
      } catch (Exception ex) {
        line("FAILED: " + ex.GetType().Name + ": " + ex.Message);
      }
      File.WriteAllText(logFile, log.ToString());
    }

    /// <summary>Runs the plot pipeline without a GUI: feeds sample text through the decoder
    /// and writes the resulting state to selftest.txt in <paramref name="dir"/>, together
    /// with a CSV export, the settings path and the ports found.</summary>
    static void SelfTest(string dir) {
      var log = new StringBuilder();
      var p = new PlotData();
      // A fixed start time keeps the timestamps in the output reproducible.
      var t0 = new DateTime(2026, 10, 23, 12, 0, 0);
      foreach (var line in new[] {
        "boot: ESP-ROM:esp32s3-20210327",
        "I (312) main: \x1b[32mstarting\x1b[0m",
        "time,volts,amps",
        "0,3.30,0.120",
        "100,3.29,0.140",
        "temp:23.5C, hum:41%",
        "temp=24.1C hum=40%",
        "1.5 2.5 3.5",
        "Free heap: 215000"
      }) {
        p.Feed(Encoding.UTF8.GetBytes(line + "\r\n"), t0);
        t0 = t0.AddMilliseconds(250);
      }
      for (int i = 0; i < 200; i++) {
        // Invariant formatting keeps '.' as the decimal separator in every culture. These lines
        // end in "\n" only, while the lines above use "\r\n".
        p.Feed(Encoding.UTF8.GetBytes(FormattableString.Invariant($"temp:{22 + Math.Sin(i / 10.0):F2}C,hum:{45 + 5 * Math.Cos(i / 15.0):F1}%\n")), t0);
        t0 = t0.AddMilliseconds(100);
      }
      foreach (var s in p.Series) log.AppendLine($"series '{s.Name}' unit={s.Unit ?? "-"} visible={s.Visible} points={s.T.Count} last={s.Last}");
      log.AppendLine($"rows={p.Rows.Count}");

      // ANSI clear-screen: the text after it must not carry the old content
      var r = new Renderer();
      var cleared = new StringBuilder();
      r.Render(new Chunk { Start = t0, End = t0, Data = Encoding.UTF8.GetBytes("old text\r\n\x1b[2J\x1b[Hnew \x1b[31mred\x1b[0m text\r\n") }, cleared);
      log.AppendLine($"clear: cleared={r.Cleared} text=[{cleared.ToString().Replace("\r\n", "\\n")}]");

      p.WriteCsv(Path.Combine(dir, "test.csv"));
      log.AppendLine("settings: " + Platform.SettingsPath());
      foreach (var port in Platform.ListPorts()) log.AppendLine("port: " + port.Label + (port.UsbJtag ? "  [usb-jtag]" : ""));
      File.WriteAllText(Path.Combine(dir, "selftest.txt"), log.ToString());
    }
  }
}
