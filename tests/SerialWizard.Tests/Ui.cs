using System.Reflection;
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
        Picker.Attach(w);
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

    /// <summary>Sets a box as a click does, and raises the click its handler listens to.</summary>
    public static void Check(CheckBox c, bool on)
    {
        c.IsChecked = on;
        c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Hands bytes to the receive path, as the port's handler and the demo do.</summary>
    public static void Feed(MainWindow w, string text, DateTime? at = null)
        => Inner.Get<System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<DateTime, byte[]>>>(w, "rxQueue")
            .Enqueue(new(at ?? DateTime.Now, System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>Lets the 40 ms receive timer drain what was fed.</summary>
    public static void Drain() => Wait(150);

    /// <summary>Adds firmware through the Add button's file picker.</summary>
    public static void AddImages(MainWindow w, IEnumerable<string> paths)
    {
        Picker.Answers.Enqueue(paths.ToArray());
        Click(w.AddImageBtn);
        Assert.True(Until(() => Picker.Answers.Count == 0));
    }

    public static string[] Lines(MainWindow w) => w.OutBox.Text.Replace("\r", "").Split('\n');
}

// The window's private state, read where nothing on screen shows it.
static class Inner
{
    public static T Get<T>(object o, string name)
        => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);
}
