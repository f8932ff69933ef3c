using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;

namespace SerialMon
{
    public partial class MainWindow : Window
    {
        const int MaxStoredBytes = 4 * 1024 * 1024;   // raw cap
        const int MaxDisplayChars = 1500000;          // editor cap
        const int SparkSamples = 72;
        SerialPort port;
        int storedBytes = 0;
        long rxCount = 0, txCount = 0;
        long lastSampleCount = 0;
        int historyPos;
        bool rerenderPending;
        bool loading = true;
        RadioButton[] modeBtns;
        string reconnectName;
        DateTime reconnectUntil, forceReconnectUntil, lastPresenceCheck;
        bool flashing;
        volatile bool cancelFlash;
        DateTime lastProgressPost;

        volatile bool mbStop;
        bool mbRunning, mbRtu;
        string mbStatus = "Stopped";
        long mbReq, mbOk, mbErr;
        int mbLogLines;
        string resultsLayout;

        ModbusTestSlave demoSlave; System.Threading.Timer demoTimer;
        PlotChart chart;
        int lastLines;
        double linesPerSec;

        static Action<object> dispatchAction;
    }
}
