using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Syrinix.Tests;

/// <summary>
/// Starts the licence-server stand-in (stubs/licence-server/server.py, which refuses every call) on
/// 127.0.0.1 with a free port, and points LicenseManager at it through the environment variable the
/// program reads, before anything touches LicenseManager (its static constructor reads it).
/// </summary>
static class LicenceServer
{
    static readonly List<string> Requests = new();
    // Held for the whole run: if the process object were collected, its standard input would close
    // and the stand-in would stop.
    static Process? server;

    public static string Url { get; private set; } = "";

    [ModuleInitializer]
    internal static void Start()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "licence-server", "server.py");
        var process = server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, "--port", "0", "--exit-with-stdin" },
            RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // The stand-in stops when its standard input closes, that is, when this test process ends.

        // Read on this thread: another thread would wait for this module initializer to end.
        var first = process.StandardOutput.ReadLine();
        if (first is null || !first.StartsWith("listening on "))
            throw new InvalidOperationException("the licence-server stand-in did not start: " + first);
        Url = "http://127.0.0.1:" + first["listening on ".Length..];
        new Thread(() =>
        {
            while (process.StandardOutput.ReadLine() is { } line)
                lock (Requests) Requests.Add(line);
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable(Assets.UiText.agK(), Url);
    }

    /// <summary>How many requests the stand-in has received for a path, e.g. "POST /x".</summary>
    public static int Count(string request)
    {
        lock (Requests) return Requests.Count(r => r == request || r.StartsWith(request + "?"));
    }

    /// <summary>Waits until the stand-in has logged a request (it logs before it answers, on another stream).</summary>
    public static bool WaitFor(string request, int atLeast)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (Count(request) < atLeast)
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
