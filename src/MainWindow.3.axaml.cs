/*
 * Holds MainWindow's fixed option tables: display modes and their labels, chip choices, function
 * names, intervals in milliseconds and plot windows.
 */
using System.Management;
using Windows.Win32;
using Windows.Win32.Foundation;
using Avalonia.Controls;
using AvaloniaEdit;
using Avalonia.Input;

namespace SerialMon;

public partial class MainWindow : Window
{
    static readonly Mode[] Modes = { Mode.TextUtf8, Mode.Ascii, Mode.Hex, Mode.HexAscii, Mode.Decimal, Mode.Binary };
    /// <summary>
    /// Matches Modes by index, so a label must stay at the same position as its mode.
    /// </summary>
    static readonly string[] ModeLabels = { "text · utf-8", "ascii · codes shown", "hex", "hex + ascii", "decimal", "binary" };
    /// <summary>
    /// The first entry is null, not a chip name.
    /// </summary>
    static readonly string?[] ChipChoices = { null, "ESP32", "ESP32-S3", "ESP32-P4", "ESP32-C2", "ESP32-C3", "ESP32-C5", "ESP32-C6", "ESP32-H2" };
    static readonly string[] FnNames = { "01 Coils", "02 Discrete in", "03 Holding", "04 Input regs" };
    static readonly int[] IntervalsMs = { 100, 250, 500, 1000, 2000, 5000, 10_000 };
    static readonly double[] PlotWindows = { 10, 30, 60, 300, 0 };
}
