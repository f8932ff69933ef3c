/*
 * Nested data types for the main window. Two row types each pair a set of input controls with a Ui
 * control, and the job and spec types hold plain settings. A poll result carries a spec with bits,
 * registers or an error text, and a four-value tone enum sits alongside.
 */
#nullable disable warnings
using System.Collections.Generic;
using Avalonia.Controls;

namespace SerialMon;

public partial class MainWindow : Window
{
    class ImageRow
    {
        public string Path;
        public byte[] Data;
        public EspLoader.ImageKind Kind;
        public CheckBox Enabled;
        public TextBox Offset;
        public TextBlock Info;
        public Control Ui;
    }

    class FlashJob
    {
        /// <summary>
        /// Images starts as an empty list, so a new job can take images without being given a list
        /// first.
        /// </summary>
        public List<FlashImage> Images = new();
        public string Port, Chip;
        public bool UsbJtag, AutoReset, Verify, ThenMonitor, DetectOnly;
        public int FlashBaud, MonitorBaud;
    }

    class PollRow
    {
        public CheckBox On;
        public TextBox Unit;
        public TextBox Start;
        public TextBox Count;
        public TextBox Name;
        public TextBox Scale;
        public ComboBox Fn;
        public ComboBox Type;
        public ComboBox Order;
        public Control Ui;
    }

    class PollSpec
    {
        public byte Unit;
        public ModbusTable Table;
        public ushort Start;
        public ushort Count;
        public ModbusType Type;
        public WordOrder Order;
        public string Name;
        /// <summary>
        /// Scale is the only field in these types with an initializer, so a new spec starts at 1
        /// rather than 0.
        /// </summary>
        public double Scale = 1;
    }

    class PollResult
    {
        public PollSpec Spec;
        public bool[] Bits;
        public ushort[] Regs;
        public string Error;
    }

    enum Tone
    {
        Neutral,
        Good,
        Busy,
        Bad,
    }
}
