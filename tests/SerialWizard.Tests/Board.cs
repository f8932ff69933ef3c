using System.Diagnostics;

namespace SerialMon.Tests;

// A stand-in board from stubs/Board on its own pseudo-terminal.
sealed class Board : IDisposable
{
    readonly Process process;
    public readonly string Port;

    public Board(params string[] args)
    {
        process = Cli.Start(Path.Combine(AppContext.BaseDirectory, "Board.dll"), args);
        Port = process.StandardOutput.ReadLine();
        if (string.IsNullOrEmpty(Port)) throw new InvalidOperationException(process.StandardError.ReadToEnd());
    }

    /// <summary>Stops the board as a user does, which also removes its link.</summary>
    public void Dispose()
    {
        if (process.HasExited) return;
        process.StandardInput.Close();
        if (!process.WaitForExit(5000)) process.Kill(true);
    }

    /// <summary>Puts the board's port into the window's port list and selects it.</summary>
    public void Select(MainWindow w)
    {
        w.PortBox.Items.Add(new PortItem { Name = Port, Label = Port });
        w.PortBox.SelectedIndex = w.PortBox.Items.Count - 1;
    }
}
