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

    /// <summary>
    /// The foreground app as a <see cref="ScreenContext"/>: its window, process, title, readable
    /// text (UI Automation), the focused field (never a password field) and, for a browser, the
    /// page address. Null for no window, a system window, this app or an app the user excluded.
    /// </summary>
    public static async Task<ScreenContext?> CaptureAsync(IReadOnlyCollection<string> excluded)
    {
        var watch = Stopwatch.StartNew();
        var hwnd = WindowNative.GetForegroundRootWindow();
        if (hwnd == 0 || WindowNative.IsSystemWindow(hwnd)) return null;
        var pid = WindowNative.GetWindowProcessId(hwnd);
        var process = GetProcessName(hwnd);
        if (pid == Environment.ProcessId || excluded.Any(x => string.Equals(Path.GetFileNameWithoutExtension(x), process, StringComparison.OrdinalIgnoreCase)))
            return null;
        var browser = BrowserPageReader.IsBrowserWindow(hwnd);
        var (text, _) = await ScreenReader.ReadAutomationTextAsync(hwnd, false, 2500);
        var focus = await RunWithTimeout(ReadFocus, 1500, (false, (string?)null, ""));
        var url = "";
        if (browser)
        {
            var reader = new BrowserPageReader();
            reader.ResolveWindow(hwnd);
            url = (await reader.CapturePageAsync()).Url;
        }
        return new ScreenContext
        {
            Hwnd = hwnd, Pid = pid, Process = process, App = WindowNative.GetProcessDescription(hwnd),
            Title = WindowNative.GetWindowTitle(hwnd), Browser = browser, Url = url, Text = text ?? "",
            Typing = focus.Item1, FieldName = focus.Item2, FieldText = focus.Item3, ReadMs = watch.Elapsed.TotalMilliseconds,
        };
    }

    /// <summary>Whether an editable field has the focus, its name and its text (not for password fields).</summary>
    private static (bool Typing, string? Name, string Text) ReadFocus()
    {
        var element = AutomationElement.FocusedElement;
        if (element == null || element.Current.IsPassword) return (false, null, "");
        var type = element.Current.ControlType;
        if (type != ControlType.Edit && type != ControlType.Document) return (false, null, "");
        var text = element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) ? ((ValuePattern)value).Current.Value
            : element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern) ? ((TextPattern)pattern).DocumentRange.GetText(20000) : "";
        return (true, element.Current.Name, NormalizeText(text, 20000));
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
