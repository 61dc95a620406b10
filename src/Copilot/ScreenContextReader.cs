using System.Diagnostics;
using System.Text;
using System.Windows.Automation;
using Syrinix.Services.Anywhere;

namespace Copilot;

/// <summary>Reads the foreground app into a <see cref="ScreenContext"/>, and the thread helpers the readers share.</summary>
internal static class ScreenContextReader
{
    /// <summary>
    /// Runs <paramref name="work"/> on its own STA thread (UI Automation wants one) and gives its
    /// result, or <paramref name="fallback"/> when it throws or outlasts <paramref name="ms"/>.
    /// </summary>
    public static Task<T> RunWithTimeout<T>(Func<T> work, int ms, T fallback)
        => WindowNative.RunWithTimeoutAsync(work, ms, fallback);

    /// <summary>UI Automation calls of the browser tools: the same bounded STA run.</summary>
    public static Task<T> RunOnUi<T>(Func<T> work, int ms, T fallback)
        => RunWithTimeout(work, ms, fallback);

    /// <summary>
    /// Readable text: line ends unified, runs of spaces and tabs made one space, blank lines
    /// collapsed to one, the ends trimmed; cut to <paramref name="max"/>. Null gives "".
    /// </summary>
    public static string NormalizeText(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var b = new StringBuilder(Math.Min(text.Length, max));
        bool blank = false;
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = NativeMethods.CollapseAndTruncate(raw, int.MaxValue);
            if (line.Length == 0) { blank = b.Length > 0; continue; }
            if (blank) { b.Append('\n'); blank = false; }
            b.Append(line).Append('\n');
            if (b.Length > max) break;
        }
        return NativeMethods.Truncate(b.ToString().Trim(), max);
    }

    /// <summary>The process name of the window's owner, "" when it cannot be read.</summary>
    public static string GetProcessName(nint hwnd)
    {
        try
        {
            using var process = Process.GetProcessById(WindowNative.GetWindowProcessId(hwnd));
            return process.ProcessName;
        }
        catch { return ""; }
    }
}
