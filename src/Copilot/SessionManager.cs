using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>
/// Desktop-app runs for the phone: starts a project's run command, keeps its output, shows the
/// app's window as pictures and sends it clicks, keys and text through WindowNative and NativeMethods.
/// </summary>
internal sealed class SessionManager : IDisposable
{
    /// <summary>One run of a project's app.</summary>
    internal sealed class Run
    {
        public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
        public string Project { get; init; } = "";
        public string Command { get; init; } = "";
        public string Kind { get; init; } = "";
        /// <summary>running, exited, stopped or error.</summary>
        public string State { get; set; } = "running";
        public int? ExitCode { get; set; }
        public string? Error { get; set; }
        public DateTime Started { get; } = DateTime.Now;
        internal Process? process;
        internal JobObject? job;
        internal readonly StringBuilder output = new();
        /// <summary>Characters cut from the front of the output, so offsets stay those of the whole output.</summary>
        internal long dropped;
        internal int frame;
        internal string? frameHash;
    }

    private readonly ConcurrentDictionary<string, Run> runs = new();

    /// <summary>A copy, oldest first.</summary>
    public IReadOnlyCollection<Run> All => runs.Values.OrderBy(r => r.Started).ToList();

    public Run? GetSession(string id) => runs.GetValueOrDefault(id);

    public static JsonObject ToJson(Run run) => new()
    {
        ["id"] = run.Id,
        ["path"] = run.Project,
        ["kind"] = run.Kind,
        ["command"] = run.Command,
        ["state"] = run.State,
        ["exitCode"] = run.ExitCode,
        ["error"] = run.Error,
        ["started"] = run.Started.ToUniversalTime().ToString("o"),
    };

    /// <summary>Runs the command line in the project folder through the system command interpreter, as
    /// previews do; an earlier run of the same project is stopped first.</summary>
    public Run Start(string project, string command, string kind)
    {
        foreach (var old in runs.Values.Where(r => string.Equals(r.Project, project, StringComparison.OrdinalIgnoreCase)).ToList())
            Stop(old.Id);
        var run = new Run { Project = project, Command = command.Trim(), Kind = kind };
        runs[run.Id] = run;
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, UiText.aQO()),
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = project,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        startInfo.ArgumentList.Add(UiText.aQo());
        startInfo.ArgumentList.Add(UiText.aQX());
        startInfo.ArgumentList.Add(UiText.aQP());
        startInfo.ArgumentList.Add(run.Command);
        try
        {
            var (process, job) = JobObject.StartInJob(startInfo);
            run.process = process;
            run.job = job;
            process.EnableRaisingEvents = true;
            process.OutputDataReceived += (_, e) => Append(run, e.Data);
            process.ErrorDataReceived += (_, e) => Append(run, e.Data);
            // A stop sets its state first, so the exit it causes is not reported as the app's own.
            process.Exited += (_, _) =>
            {
                if (run.State != "running") return;
                try { run.ExitCode = process.ExitCode; } catch { }
                run.State = "exited";
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.Close();
        }
        catch (Exception e)
        {
            run.State = "error";
            run.Error = e.Message;
        }
        return run;
    }

    private static void Append(Run run, string? line)
    {
        if (line == null) return;
        lock (run.output)
        {
            run.output.Append(line).Append('\n');
            // Past 1,000,000 characters the oldest 500,000 go.
            if (run.output.Length > 1_000_000)
            {
                run.dropped += 500_000;
                run.output.Remove(0, 500_000);
            }
        }
    }

    /// <summary>The output from <paramref name="offset"/> on, and the offset to read from next; text that was
    /// already cut is skipped.</summary>
    public JsonObject ReadOutput(Run run, long offset)
    {
        lock (run.output)
        {
            long end = run.dropped + run.output.Length;
            long from = Math.Clamp(offset, run.dropped, end);
            return new JsonObject
            {
                ["text"] = run.output.ToString((int)(from - run.dropped), (int)(end - from)),
                ["offset"] = end
            };
        }
    }

    /// <summary>
    /// A picture of the app's window once it differs from frame <paramref name="since"/>, scaled to at most
    /// <paramref name="width"/> pixels wide. Until the token ends it keeps looking; then, or when the run
    /// has ended, it answers with the frame number and no picture.
    /// </summary>
    public async Task<JsonObject> WaitForSnapshot(Run run, int since, int width, CancellationToken ct)
    {
        while (true)
        {
            var shot = Capture(run, width);
            if (shot != null)
            {
                var hash = Convert.ToHexString(SHA256.HashData(shot.Value.Image));
                lock (run)
                    if (hash != run.frameHash) { run.frameHash = hash; run.frame++; }
                if (run.frame != since)
                    return new JsonObject
                    {
                        ["frame"] = run.frame,
                        ["state"] = run.State,
                        ["image"] = Convert.ToBase64String(shot.Value.Image),
                        ["width"] = shot.Value.Width,
                        ["height"] = shot.Value.Height
                    };
            }
            if (run.State != "running") break;
            try { await Task.Delay(250, ct); }
            catch (OperationCanceledException) { break; }
        }
        return new JsonObject { ["frame"] = run.frame, ["state"] = run.State };
    }

    /// <summary>
    /// Input for the app's window, which is brought to the front first: kind "text" types the text, "key"
    /// presses the key combination in the text (as "ctrl+s"), "scroll" turns the wheel <paramref name="amount"/>
    /// notches at the point, "right" and "double" click so, anything else clicks. x and y are fractions of the
    /// window's width and height, as the picture shows it. Returns an error text, or null.
    /// </summary>
    public async Task<string?> SendInput(Run run, string kind, double x, double y, int amount, string? text)
    {
        IntPtr window = FindWindow(run);
        if (window == IntPtr.Zero) return "The app has no window.";
        WindowNative.SetForegroundWindow(window);
        await Task.Delay(60);
        if (!WindowNative.GetWindowRect(window, out var rect)) return "The app's window is gone.";
        if (kind == "text") return text is { Length: > 0 } && !WindowNative.SendUnicodeText(text) ? "The input was blocked." : null;
        if (kind == "key") return NativeMethods.ParseKeyCombo(text ?? "");
        int px = rect.Left + (int)(Math.Clamp(x, 0, 1) * rect.Width), py = rect.Top + (int)(Math.Clamp(y, 0, 1) * rect.Height);
        if (kind == "scroll")
            NativeMethods.ScrollWheel(px, py, amount);
        else
            for (int i = 0; i < (kind == "double" ? 2 : 1); i++) NativeMethods.ClickAt(px, py, kind == "right");
        return null;
    }

    /// <summary>Ends the run and the processes it started.</summary>
    public void Stop(string id)
    {
        if (!runs.TryRemove(id, out var run)) return;
        run.State = "stopped";
        run.job?.Dispose();
        try { run.process?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        foreach (var id in runs.Keys.ToList()) Stop(id);
    }

    /// <summary>The front-most visible, unowned top-level window of a process of the run.</summary>
    private static IntPtr FindWindow(Run run)
    {
        if (run.job == null) return IntPtr.Zero;
        var ids = run.job.ProcessIds();
        IntPtr found = IntPtr.Zero;
        // Top-level windows come in z-order, so the first match is the front-most.
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window) || GetWindow(window, WindowOwner) != IntPtr.Zero || !ids.Contains(WindowNative.GetWindowProcessId(window))) return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>The app's window as PNG, scaled down to at most <paramref name="width"/> pixels wide.</summary>
    private static (byte[] Image, int Width, int Height)? Capture(Run run, int width)
    {
        IntPtr window = FindWindow(run);
        var png = window == IntPtr.Zero ? null : WindowNative.CaptureWindowPng(window);
        if (png == null) return null;
        using var image = new Bitmap(new MemoryStream(png));
        if (image.Width <= width) return (png, image.Width, image.Height);
        int height = Math.Max(1, (int)((long)image.Height * width / image.Width));
        using var scaled = new Bitmap(image, width, height);
        using var stream = new MemoryStream();
        scaled.Save(stream, ImageFormat.Png);
        return (stream.ToArray(), width, height);
    }

    private const uint WindowOwner = 4;

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);
}
