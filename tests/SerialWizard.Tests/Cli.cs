using System.Diagnostics;

namespace SerialMon.Tests;

// Starts the built program as its users do, with a command line.
static class Cli
{
    public static readonly string Dll = typeof(App).Assembly.Location;

    // The test host's environment, with the modem-line stand-in preloaded, is handed on.
    public static Process Start(params string[] args) => Start(Dll, args);

    public static Process Start(string dll, string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    public static int Run(params string[] args)
    {
        using var p = Start(args);
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("SerialWizard " + string.Join(" ", args)); }
        return p.ExitCode;
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "sw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
