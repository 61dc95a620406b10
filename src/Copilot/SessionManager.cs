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
/// app's window as pictures and sends it clicks, keys and text. The window parts are Windows calls.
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
    /// presses the virtual key <paramref name="key"/>, "scroll" turns the wheel by <paramref name="key"/>
    /// at the point, "right" and "double" click so, anything else clicks. x and y are fractions of the
    /// window's width and height, as the picture shows it. Returns an error text, or null.
    /// </summary>
    public async Task<string?> SendInput(Run run, string kind, double x, double y, int key, string? text)
    {
        IntPtr window = FindWindow(run);
        if (window == IntPtr.Zero) return "The app has no window.";
        SetForegroundWindow(window);
        await Task.Delay(60);
        if (!GetWindowRect(window, out var rect)) return "The app's window is gone.";
        var inputs = new List<Input>();
        if (kind == "text")
        {
            foreach (char c in text ?? "")
            {
                inputs.Add(Keyboard(0, c, KeyEventUnicode));
                inputs.Add(Keyboard(0, c, KeyEventUnicode | KeyEventKeyUp));
            }
        }
        else if (kind == "key")
        {
            inputs.Add(Keyboard((ushort)key, (char)0, 0));
            inputs.Add(Keyboard((ushort)key, (char)0, KeyEventKeyUp));
        }
        else
        {
            SetCursorPos(rect.Left + (int)(Math.Clamp(x, 0, 1) * (rect.Right - rect.Left)), rect.Top + (int)(Math.Clamp(y, 0, 1) * (rect.Bottom - rect.Top)));
            if (kind == "scroll")
                inputs.Add(Mouse(MouseEventWheel, key));
            else
            {
                bool right = kind == "right";
                for (int i = 0; i < (kind == "double" ? 2 : 1); i++)
                {
                    inputs.Add(Mouse(right ? MouseEventRightDown : MouseEventLeftDown, 0));
                    inputs.Add(Mouse(right ? MouseEventRightUp : MouseEventLeftUp, 0));
                }
            }
        }
        if (inputs.Count == 0) return null;
        return SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>()) == inputs.Count ? null : "The input was blocked.";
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
            GetWindowThreadProcessId(window, out uint pid);
            if (!IsWindowVisible(window) || GetWindow(window, WindowOwner) != IntPtr.Zero || !ids.Contains((int)pid)) return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>The app's window drawn by itself (so covered parts show too), as JPEG.</summary>
    private static (byte[] Image, int Width, int Height)? Capture(Run run, int width)
    {
        IntPtr window = FindWindow(run);
        if (window == IntPtr.Zero || !GetWindowRect(window, out var rect)) return null;
        int w = rect.Right - rect.Left, h = rect.Bottom - rect.Top;
        if (w <= 0 || h <= 0) return null;
        using var bitmap = new Bitmap(w, h);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            IntPtr dc = graphics.GetHdc();
            try { PrintWindow(window, dc, PrintWindowRenderFullContent); }
            finally { graphics.ReleaseHdc(dc); }
        }
        // Scaled down to the width asked for, never up.
        int outWidth = Math.Min(width, w), outHeight = Math.Max(1, (int)((long)h * outWidth / w));
        using var scaled = new Bitmap(bitmap, outWidth, outHeight);
        using var stream = new MemoryStream();
        scaled.Save(stream, ImageFormat.Jpeg);
        return (stream.ToArray(), outWidth, outHeight);
    }

    private const uint WindowOwner = 4;
    private const uint PrintWindowRenderFullContent = 2;
    private const uint KeyEventKeyUp = 2;
    private const uint KeyEventUnicode = 4;
    private const uint MouseEventLeftDown = 2, MouseEventLeftUp = 4, MouseEventRightDown = 8, MouseEventRightUp = 16, MouseEventWheel = 0x800;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort VirtualKey, ScanCode; public uint Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public KeyboardInput Keyboard;
        [FieldOffset(0)] public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public int Type; public InputUnion Union; }

    private static Input Keyboard(ushort virtualKey, char scan, uint flags)
        => new() { Type = 1, Union = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scan, Flags = flags } } };

    private static Input Mouse(uint flags, int data)
        => new() { Type = 0, Union = new InputUnion { Mouse = new MouseInput { Flags = flags, MouseData = (uint)data } } };

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr window, IntPtr dc, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
