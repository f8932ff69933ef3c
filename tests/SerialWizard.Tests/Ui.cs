using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace SerialMon.Tests;

// Builds the main window as the program does, on a fresh settings file, and lets its timers run.
static class Ui
{
    public static MainWindow Open()
    {
        File.Delete(Platform.SettingsPath());
        var w = new MainWindow();
        w.Show();
        return w;
    }

    /// <summary>Runs the dispatcher until the condition holds or the time is up.</summary>
    public static bool Until(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        var frame = new DispatcherFrame();
        var poll = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background,
            (_, _) => { if (done() || DateTime.Now > end) frame.Continue = false; });
        Dispatcher.UIThread.PushFrame(frame);
        poll.Stop();
        return done();
    }

    public static void Wait(int ms) => Until(() => false, ms);

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static string[] Lines(MainWindow w) => w.OutBox.Text.Replace("\r", "").Split('\n');
}
