using System.Reflection;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SerialMon.Tests;

// Stands in for the system's file dialogs, which the headless platform lacks: each picker the
// window opens answers with the next paths a test queued.
class Picker : DispatchProxy
{
    public static readonly Queue<string[]> Answers = new();

    public static IStorageFile File(string path)
    {
        var f = Create<IStorageFile, Item>();
        ((Item)(object)f).Path = path;
        return f;
    }

    protected override object Invoke(MethodInfo m, object[] args) => m.Name switch
    {
        "SaveFilePickerAsync" => Task.FromResult(Answers.Count > 0 ? File(Answers.Dequeue()[0]) : null),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>((Answers.Count > 0 ? Answers.Dequeue() : []).Select(File).ToList()),
        _ => throw new NotSupportedException(m.Name),
    };

    public class Item : DispatchProxy
    {
        public string Path;

        protected override object Invoke(MethodInfo m, object[] args) => m.Name switch
        {
            "get_Path" => new Uri(Path),
            "get_Name" => System.IO.Path.GetFileName(Path),
            _ => throw new NotSupportedException(m.Name),
        };
    }

    /// <summary>Gives the window this stand-in as its storage provider.</summary>
    public static void Attach(TopLevel top)
        => typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(top, Create<IStorageProvider, Picker>());
}
