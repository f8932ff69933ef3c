/*
 * Builds the serial monitor's main window: custom window chrome, wiring of every control's events,
 * filling the option lists, and the status, tag and byte-rate displays. The constructor runs setup
 * in a fixed order, then starts two UI-thread timers. The 40 ms timer drains received data and
 * advances the plot, and the 250 ms timer samples the byte rate, handles reconnecting and updates
 * plot statistics. UpdateUiState is the one place that turns the shared connection state (port,
 * reconnectName, flashing, mbRunning, mbRtu) into enabled controls, status text, titles and the
 * state tag.
 */
using AvaloniaEdit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;

namespace SerialMon
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds received blocks as timestamp/bytes pairs; the concurrent queue lets other threads
        /// enqueue while the UI timer works through it without a lock.
        /// </summary>
        private readonly ConcurrentQueue<KeyValuePair<DateTime, byte[]>> rxQueue = new ConcurrentQueue<KeyValuePair<DateTime, byte[]>>();
        private readonly List<Chunk> chunks = new List<Chunk>();
        private readonly Renderer renderer = new Renderer();
        private readonly StringBuilder frozenText = new StringBuilder();
        /// <summary>
        /// Byte-rate history for the sparkline, oldest first; SampleRate appends one value per 250
        /// ms tick and keeps at most SparkSamples entries.
        /// </summary>
        private readonly List<double> samples = new List<double>();
        private readonly List<string> history = new List<string>();
        private readonly string iniPath = Platform.SettingsPath();

        private List<PortItem> ports = new List<PortItem>();
        private readonly List<ImageRow> images = new List<ImageRow>();
        private readonly List<PollRow> polls = new List<PollRow>();
        /// <summary>
        /// Pending actions that each need a ModbusTransport; a thread-safe queue, so actions can be
        /// added on one thread and taken off on another.
        /// </summary>
        private readonly ConcurrentQueue<Action<ModbusTransport>> mbWrites = new ConcurrentQueue<Action<ModbusTransport>>();
        private double mbRtt = -1;
        private readonly List<TextBlock[]> resultCells = new List<TextBlock[]>();
        private readonly PlotData plot = new PlotData();
        private int drawnVersion = -1;
        private int legendCount = -1;

        /// <summary>
        /// Bind must run before Populate, because Populate checks modeBtns[0], and that array is
        /// only created in Bind. Handlers attached in Bind also fire on the values Populate sets.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SetUpChrome();
            Bind();
            Populate();
            BindPlot();
            BindFlash();
            BindModbus();

            // The loading flag is raised only while the first RefreshPorts call runs, and cleared
            // again straight after it.
            loading = true;
            RefreshPorts();
            loading = false;

            // Settings are loaded once the combo boxes and port list are filled; renderer
            // settings, UI state and the visible tab are then derived from the loaded values.
            LoadSettings();
            ApplyRendererSettings();
            UpdateUiState();
            ShowTab();

            // Background priority lets input and layout run before draining, at about 25 ticks per
            // second.
            DispatcherTimer receive = new DispatcherTimer(DispatcherPriority.Background);
            receive.Interval = TimeSpan.FromMilliseconds(40);
            receive.Tick += delegate { Drain(); PlotTick(); };
            receive.Start();

            // SampleRate turns each 250 ms count into bytes per second by multiplying by 4, so
            // this interval and that factor must change together.
            DispatcherTimer stats = new DispatcherTimer();
            stats.Interval = TimeSpan.FromMilliseconds(250);
            stats.Tick += delegate { SampleRate(); ReconnectTick(); PlotStatsTick(); };
            stats.Start();
        }

        // ----- window -----

        private void SetUpChrome()
        {
            // Windows draws its own title buttons with no system chrome. macOS keeps the system
            // buttons, hides the custom ones and moves Brand 86 px right. Any other platform keeps
            // native decorations and hides the custom buttons.
            if (Platform.IsWindows)
            {
                ExtendClientAreaToDecorationsHint = true;
                ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
                ExtendClientAreaTitleBarHeightHint = -1;
            }
            else if (Platform.IsMac)
            {
                ExtendClientAreaToDecorationsHint = true;
                ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome
                    | Avalonia.Platform.ExtendClientAreaChromeHints.OSXThickTitleBar;
                WinButtons.IsVisible = false;
                Brand.Margin = new Thickness(86, 0, 0, 0);
            }
            else
            {
                WinButtons.IsVisible = false;
            }

            // Dragging the custom title bar is skipped on Linux and for any button other than the
            // left one; a double click toggles maximize, and any other click starts a window move.
            TitleBar.PointerPressed += (s, e) =>
            {
                if (Platform.IsLinux || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                if (e.ClickCount == 2) { ToggleMaximize(); }
                else { BeginMoveDrag(e); }
            };
            MinBtn.Click += delegate { WindowState = WindowState.Minimized; };
            MaxBtn.Click += delegate { ToggleMaximize(); };
            CloseBtn.Click += delegate { Close(); };

            PropertyChanged += delegate(object s, AvaloniaPropertyChangedEventArgs e)
            {
                // Only on Windows, a maximized window gives Root the OffScreenMargin; restoring it
                // sets the margin back to zero.
                if (e.Property == Window.WindowStateProperty && Platform.IsWindows)
                {
                    Root.Margin = WindowState == WindowState.Maximized ? OffScreenMargin : new Thickness(0);
                }
            };
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Bind()
        {
            // Mode buttons are taken from ModePanel in child order, so an index here is the value
            // ModeIndex returns; every child must be a RadioButton or the cast throws.
            modeBtns = new RadioButton[ModePanel.Children.Count];
            for (int i = 0; i < modeBtns.Length; i++)
            {
                modeBtns[i] = (RadioButton)ModePanel.Children[i];
                // A mode change re-applies renderer settings and only flags rerenderPending, so
                // the output is not rebuilt inside the event.
                modeBtns[i].IsCheckedChanged += delegate { ApplyRendererSettings(); rerenderPending = true; };
            }
            foreach (RadioButton tab in new RadioButton[] {TabMonitor, TabPlot, TabFlash, TabModbus})
            {
                tab.IsCheckedChanged += delegate { ShowTab(); };
            }
            SiteLink.PointerReleased += async delegate
            {
                // Opening the site is best effort; any failure to launch is swallowed.
                try { await Launcher.LaunchUriAsync(new Uri("https://vendor.example")); } catch { }
            };

            RefreshBtn.Click += delegate { RefreshPorts(); };
            ConnectBtn.Click += delegate
            {
                // Clearing reconnectName before Disconnect matters: UpdateUiState treats a null
                // port with a non-null reconnectName as "waiting", so leaving it set would show
                // Disconnect again.
                if (port != null || reconnectName != null) { reconnectName = null; Disconnect(null); }
                else { Connect(SelectedPortName(), false); }
            };
            // DTR changes apply to the open port at once; errors from the driver are ignored.
            DtrChk.Click += delegate { if (port != null) { try { port.DtrEnable = DtrChk.IsChecked == true; } catch { } } };
            RtsChk.Click += delegate
            {
                // With a RequestToSend-based handshake, .NET's SerialPort controls RTS itself and
                // throws if RtsEnable is set, so the checkbox only acts in the other handshake
                // modes.
                if (port != null && port.Handshake != Handshake.RequestToSend && port.Handshake != Handshake.RequestToSendXOnXOff)
                {
                    try { port.RtsEnable = RtsChk.IsChecked == true; } catch { }
                }
            };
            // ApplyBaud is posted rather than called, so it runs after the selection change has
            // finished being processed.
            BaudBox.SelectionChanged += delegate { Dispatcher.UIThread.Post(ApplyBaud, DispatcherPriority.Background); };
            BaudBox.LostFocus += delegate { ApplyBaud(); };
            // Tunnel routing lets this handler see Enter before the editable ComboBox does, and
            // marking it handled keeps the ComboBox from acting on it.
            BaudBox.AddHandler(InputElement.KeyDownEvent, delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Enter) { e.Handled = true; ApplyBaud(); }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            TimeChk.Click += delegate { ApplyRendererSettings(); rerenderPending = true; };
            AnsiChk.Click += delegate { ApplyRendererSettings(); rerenderPending = true; };
            FreezeChk.Click += delegate
            {
                // Unchecking Freeze calls FlushFrozen before the UI state is refreshed; checking
                // it only refreshes the state.
                if (FreezeChk.IsChecked != true) { FlushFrozen(); }
                UpdateUiState();
            };
            OnValue(PerLineSlider, delegate { ApplyRendererSettings(); rerenderPending = true; });
            OnValue(GapSlider, delegate { ApplyRendererSettings(); rerenderPending = true; });
            // A font size change updates renderer settings but, unlike the other sliders, does not
            // flag a rerender.
            OnValue(FontSlider, delegate
            {
                OutBox.FontSize = FontSlider.Value;
                ApplyRendererSettings();
            });

            ClearBtn.Click += delegate { ClearAll(); };
            CopyBtn.Click += async delegate
            {
                // Copies the selection if there is one, else the whole output; nothing happens
                // when the text is empty or no clipboard is available. The toast count uses "N0",
                // e.g. 12345 → "12,345" in an English culture.
                string t = OutBox.SelectionLength > 0 ? OutBox.SelectedText : OutBox.Text;
                if (t.Length > 0 && Clipboard != null)
                {
                    await Clipboard.SetTextAsync(t);
                    Toast("Copied " + t.Length.ToString("N0") + " characters");
                }
            };
            SaveBtn.Click += async delegate { await SaveLog(); };
            FindBtn.Click += delegate { OpenFind(); };
            FindNextBtn.Click += delegate { Find(false, false); };
            FindPrevBtn.Click += delegate { Find(true, false); };
            FindCloseBtn.Click += delegate { CloseFind(); };
            FindBox.TextChanged += delegate { Find(false, true); };
            FindCaseChk.Click += delegate { Find(false, true); };
            FindBox.AddHandler(InputElement.KeyDownEvent, delegate(object s, KeyEventArgs e)
            {
                // In the find box, Enter searches and Shift+Enter passes true as the first
                // argument to Find; Escape closes the find bar.
                if (e.Key == Key.Enter) { e.Handled = true; Find(e.KeyModifiers.HasFlag(KeyModifiers.Shift), false); }
                else if (e.Key == Key.Escape) { e.Handled = true; CloseFind(); }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // A window-wide tunnel handler, so these shortcuts work whichever control has focus.
            // Ctrl and Meta (Cmd) are both accepted, Ctrl/Cmd+F switches to the Monitor tab before
            // opening find, and F3 follows the same Shift mapping as the find box.
            AddHandler(InputElement.KeyDownEvent, delegate(object s, KeyEventArgs e)
            {
                bool mod = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
                if (mod && e.Key == Key.F) { e.Handled = true; TabMonitor.IsChecked = true; OpenFind(); }
                else if (mod && e.Key == Key.L) { e.Handled = true; ClearAll(); }
                else if (e.Key == Key.F3) { e.Handled = true; Find(e.KeyModifiers.HasFlag(KeyModifiers.Shift), false); }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            SendBtn.Click += delegate { Send(); };
            SendBox.AddHandler(InputElement.KeyDownEvent, SendKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            SendHexRb.IsCheckedChanged += delegate { UpdateSendHint(); };

            // Both editors get the same light text on a transparent background, so the panel
            // colour behind them shows through.
            foreach (AvaloniaEdit.TextEditor ed in new AvaloniaEdit.TextEditor[] {OutBox, FlashLog})
            {
                ed.Foreground = B("#DFF7EA");
                ed.TextArea.Foreground = B("#DFF7EA");
                ed.Background = Brushes.Transparent;
            }
            OutBox.TextArea.SelectionBrush = new SolidColorBrush(Color.FromArgb(90, 94, 242, 168));
            // With SelectionForeground null, selected text keeps its own colours under the
            // translucent selection brush.
            OutBox.TextArea.SelectionForeground = null;
            OutBox.TextArea.Caret.CaretBrush = new SolidColorBrush(Color.Parse("#5EF2A8"));
            // The editor's default lets it scroll nearly a viewport past the last line; the monitor's
            // bottom (AtBottom, ScrollOutToEnd) is the last line.
            OutBox.Options.AllowScrollBelowDocument = false;
            FlashLog.TextArea.SelectionBrush = new SolidColorBrush(Color.FromArgb(90, 94, 242, 168));

            // On closing, settings are saved, mbStop is set and the port is closed, in that order.
            Closing += delegate { SaveSettings(); mbStop = true; Disconnect(null); };

            // The sparkline is redrawn whenever its bounds change, so it always fills its current
            // size.
            Spark.PropertyChanged += delegate(object s, AvaloniaPropertyChangedEventArgs e)
            {
                if (e.Property == Visual.BoundsProperty) { DrawSpark(); }
            };

            FlashView.AddHandler(DragDrop.DragOverEvent, delegate(object s, DragEventArgs e)
            {
                // Drags are accepted, as a copy, only when they carry files.
                e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            FlashView.AddHandler(DragDrop.DropEvent, delegate(object s, DragEventArgs e)
            {
                IEnumerable<IStorageItem> dropped = e.Data.GetFiles();
                // Items with no local path are skipped, so AddImages can receive an empty array.
                if (dropped == null) { return; }
                List<string> files = new List<string>();
                foreach (IStorageItem item in dropped)
                {
                    string p = item.TryGetLocalPath();
                    if (p != null) { files.Add(p); }
                }
                AddImages(files.ToArray());
            }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        }

        /// <summary>
        /// Fires on every Value change, including values set from code, not only on user drags.
        /// </summary>
        private static void OnValue(Slider s, Action change)
        {
            s.PropertyChanged += delegate(object o, AvaloniaPropertyChangedEventArgs e)
            {
                if (e.Property == RangeBase.ValueProperty) { change(); }
            };
        }

        private void Populate()
        {
            // Preset baud rates; BaudBox is editable, so other values can still be typed in.
            foreach (string b in new string[] {"300", "1200", "2400", "4800", "9600", "14400", "19200", "28800", "38400",
                "57600", "74880", "115200", "230400", "250000", "460800", "500000", "921600", "1000000", "1500000",
                "2000000", "3000000"})
            {
                BaudBox.Items.Add(b);
            }
            BaudBox.Text = "115200";
            Fill(DataBox, "8", "7", "6", "5");
            Fill(ParityBox, "None", "Even", "Odd", "Mark", "Space");
            Fill(StopBox, "1", "1.5", "2");
            Fill(FlowBox, "None", "RTS/CTS", "XON/XOFF", "Both");
            Fill(EndingBox, "No ending", "LF  \\n", "CR  \\r", "CR+LF");
            // Index 1 is the LF ending.
            EndingBox.SelectedIndex = 1;
            modeBtns[0].IsChecked = true;
            OutBox.FontSize = FontSlider.Value;
        }

        /// <summary>
        /// Adds the items in order and selects the first one.
        /// </summary>
        private static void Fill(ComboBox c, params string[] items)
        {
            foreach (string i in items) { c.Items.Add(i); }
            c.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns "" when nothing is selected or the item is not a string.
        /// </summary>
        private static string Sel(ComboBox c) { return c.SelectedItem as string ?? ""; }

        private void UpdateSendHint()
        {
            SendBox.Watermark = SendHexRb.IsChecked == true
                ? "Hex bytes, e.g. DE AD BE EF  -  Enter to send"
                : "Type a message and press Enter  -  up/down for history";
        }

        /// <summary>
        /// Each tab view follows its radio button; ViewCard is shown only with the Monitor view,
        /// and showing the plot refreshes its legend and chart.
        /// </summary>
        private void ShowTab()
        {
            MonitorView.IsVisible = TabMonitor.IsChecked == true;
            PlotView.IsVisible = TabPlot.IsChecked == true;
            FlashView.IsVisible = TabFlash.IsChecked == true;
            ModbusView.IsVisible = TabModbus.IsChecked == true;
            ViewCard.IsVisible = MonitorView.IsVisible;
            if (PlotView.IsVisible) { UpdateLegend(true); chart.InvalidateVisual(); }
        }

        // ----- colours -----

        private static SolidColorBrush B(string hex) { return new SolidColorBrush(Color.Parse(hex)); }

        /// <summary>
        /// Each tone has its own dot, pill, border and text colours; any unlisted tone gets the
        /// neutral grey set. The dot pulses only for Good and Busy.
        /// </summary>
        private void SetStatus(string text, Tone tone)
        {
            StatusText.Text = text;
            string dot;
            string pill;
            string edge;
            string fg;
            switch (tone)
            {
                case Tone.Good: dot = "#0B7D4E"; pill = "#EAF6F0"; edge = "#CFE5DA"; fg = "#0B6A44"; break;
                case Tone.Busy: dot = "#8A6412"; pill = "#FDF0D8"; edge = "#F1DDB4"; fg = "#8A6412"; break;
                case Tone.Bad:  dot = "#B42318"; pill = "#FDEAE8"; edge = "#F4C7C1"; fg = "#B42318"; break;
                default:        dot = "#878F8B"; pill = "#FBFCFC"; edge = "#E3E9E6"; fg = "#5C6B66"; break;
            }
            StatusDot.Fill = B(dot);
            StatusPill.Background = B(pill);
            StatusPill.BorderBrush = B(edge);
            StatusText.Foreground = B(fg);
            StatusDot.Classes.Set("pulse", tone == Tone.Good || tone == Tone.Busy);
        }

        /// <summary>
        /// The toast stays for 1.8 s. UpdateUiState restores the normal status only if the text is
        /// still this toast's, so a message set in the meantime is not overwritten.
        /// </summary>
        private void Toast(string text)
        {
            SetStatus(text, port == null ? Tone.Neutral : Tone.Good);
            DispatcherTimer.RunOnce(delegate { if (StatusText.Text == text) { UpdateUiState(); } }, TimeSpan.FromSeconds(1.8));
        }

        private void Error(string text) { SetStatus(text, Tone.Bad); }

        /// <summary>
        /// Each call lights the LED fully and schedules its own dim back to 0.2 after 90 ms.
        /// </summary>
        private static void Flash(Control led)
        {
            led.Opacity = 1;
            DispatcherTimer.RunOnce(delegate { led.Opacity = 0.2; }, TimeSpan.FromMilliseconds(90));
        }

        /// <summary>
        /// Data bits, parity initial and stop bits, e.g. "8", "None", "1" → "8N1", and "7", "Even",
        /// "2" → "7E2". Empty parity falls back to "N".
        /// </summary>
        private string LineSettings()
        {
            string p = Sel(ParityBox);
            return Sel(DataBox) + (p.Length > 0 ? p.Substring(0, 1) : "N") + Sel(StopBox);
        }

        /// <summary>
        /// "/dev/ttyUSB0" → "ttyUSB0"; names without that prefix, such as "COM3", are returned as
        /// they are.
        /// </summary>
        private static string ShortName(string port)
        {
            return port.StartsWith("/dev/") ? port.Substring(5) : port;
        }

        private void SetTag(string label, string bg, string border, string fg)
        {
            StateTagText.Text = label;
            StateTag.Background = B(bg);
            StateTag.BorderBrush = B(border);
            StateTagText.Foreground = B(fg);
        }

        /// <summary>
        /// There are three connection states: connected (port set), waiting (no port but
        /// reconnectName set) and disconnected. Flashing, or Modbus running in RTU mode, locks the
        /// port settings and the Connect button.
        /// </summary>
        private void UpdateUiState()
        {
            bool on = port != null;
            bool waiting = !on && reconnectName != null;

            ConnectText.Text = on || waiting ? "Disconnect" : "Connect";
            // An X icon while connected or waiting, a play triangle otherwise.
            ConnectIcon.Data = Geometry.Parse(on || waiting ? "M6 6l12 12M18 6L6 18" : "M7 5l12 7-12 7z");
            ConnectBtn.Background = B(on || waiting ? "#0D1513" : "#0B7D4E");
            ConnectBtn.Classes.Set("ink", on || waiting);
            bool boardBusy = flashing || (mbRunning && mbRtu);

            PortBox.IsEnabled = !on && !boardBusy;
            DataBox.IsEnabled = !on && !boardBusy;
            ParityBox.IsEnabled = !on && !boardBusy;
            // A chained assignment that sets both StopBox and FlowBox.
            StopBox.IsEnabled = FlowBox.IsEnabled = !on && !boardBusy;
            ConnectBtn.IsEnabled = !boardBusy;
            // Send is enabled only with an open port; the waiting state does not count.
            SendBtn.IsEnabled = on;
            TermMode.Text = ModeLabels[ModeIndex()];

            // Status text is left alone while flashing, and a running Modbus session's status
            // takes priority over the connection status.
            if (!flashing)
            {
                if (mbRunning)
                {
                    SetStatus(mbStatus, Tone.Good);
                }
                else if (on)
                {
                    SetStatus(ShortName(port.PortName) + " · " + port.BaudRate + " · " + LineSettings(), Tone.Good);
                    TermTitle.Text = "serial://" + ShortName(port.PortName).ToLowerInvariant() + "  " + port.BaudRate + " " + LineSettings();
                    EmptyTitle.Text = "// Listening on " + ShortName(port.PortName) + " at " + port.BaudRate + " baud";
                    EmptyHint.Text = "// Nothing received yet. Check the baud rate and the wiring.";
                }
                else if (waiting)
                {
                    SetStatus("Waiting for " + ShortName(reconnectName) + " to come back...", Tone.Busy);
                    TermTitle.Text = "serial://" + ShortName(reconnectName).ToLowerInvariant();
                }
                else
                {
                    SetStatus("Disconnected", Tone.Neutral);
                    TermTitle.Text = "serial://offline";
                    EmptyTitle.Text = "// Waiting for data";
                    EmptyHint.Text = "// Pick a port and a baud rate, then hit Connect.";
                }
            }

            // Frozen takes priority over the connection state in the tag.
            if (FreezeChk.IsChecked == true)
            {
                SetTag("frozen", "#FDF0D8", "#F1DDB4", "#8A6412");
            }
            else if (on)
            {
                SetTag("● live", "#EAF6F0", "#CFE5DA", "#0B6A44");
            }
            else if (waiting)
            {
                SetTag("reconnecting", "#FDF0D8", "#F1DDB4", "#8A6412");
            }
            else
            {
                SetTag("offline", "#F0F4F2", "#E3E9E6", "#5C6B66");
            }

            RxText.Text = rxCount.ToString("N0");
            TxText.Text = txCount.ToString("N0");
            UpdatePlotTitle();
        }

        /// <summary>
        /// Returns the index of the first checked mode button, or 0 when none is checked.
        /// </summary>
        private int ModeIndex()
        {
            for (int i = 0; i < modeBtns.Length; i++)
            {
                if (modeBtns[i].IsChecked == true) { return i; }
            }
            return 0;
        }

        private void SampleRate()
        {
            long seen = rxCount + txCount;
            // Combined RX+TX bytes since the last tick, times 4 for the 250 ms interval: 300 new
            // bytes → 1200 B/s. If the counters drop, e.g. after a reset, the rate reads 0 rather
            // than negative.
            double bytesPerSecond = Math.Max(0L, seen - lastSampleCount) * 4;
            lastSampleCount = seen;
            samples.Add(bytesPerSecond);
            if (samples.Count > SparkSamples) { samples.RemoveAt(0); }
            RateText.Text = FormatRate(bytesPerSecond);
            DrawSpark();
        }

        /// <summary>
        /// Uses 1024-based steps: 800 → "800 B/s", 1536 → "1.5 KB/s", 1048576 → "1.0 MB/s".
        /// </summary>
        private static string FormatRate(double r)
        {
            if (r >= 1024 * 1024) { return (r / (1024 * 1024)).ToString("0.0") + " MB/s"; }
            if (r >= 1024) { return (r / 1024).ToString("0.0") + " KB/s"; }
            return r.ToString("0") + " B/s";
        }
    }
}
