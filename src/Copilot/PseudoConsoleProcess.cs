using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Copilot;

/// <summary>
/// A command line running in a Windows pseudo console (ConPTY): its screen output arrives as text,
/// keystrokes go in as text, and the console can be resized.
/// </summary>
internal sealed class PseudoConsoleProcess : IDisposable
{
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const int StartfUseStdHandles = 0x00000100;
    private const int PseudoConsoleAttribute = 0x00020016;
    private const uint Infinite = 0xFFFFFFFF;

    [StructLayout(LayoutKind.Sequential)]
    private struct Coord
    {
        public short X;
        public short Y;
        public Coord(int x, int y) { X = (short)x; Y = (short)y; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint flags, IntPtr environment, string? directory, ref StartupInfoEx startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    private IntPtr console;
    private readonly IntPtr process;
    private readonly IntPtr thread;
    private readonly FileStream input;
    private readonly FileStream output;
    private Action<string>? outputReceived;
    private Action<int>? exited;

    private PseudoConsoleProcess(IntPtr console, ProcessInformation info, SafeFileHandle input, SafeFileHandle output)
    {
        this.console = console;
        process = info.hProcess;
        thread = info.hThread;
        this.input = new FileStream(input, FileAccess.Write);
        this.output = new FileStream(output, FileAccess.Read);
    }

    /// <summary>Starts the command line in a new pseudo console of the given size, in the folder, with
    /// exactly the given environment.</summary>
    public static PseudoConsoleProcess StartConsoleProcess(string commandLine, string workingDirectory, IDictionary<string, string> environment, int columns, int rows)
    {
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0)) throw new Win32Exception();
        if (!CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0)) throw new Win32Exception();
        int result = CreatePseudoConsole(new Coord(columns, rows), inputRead, outputWrite, 0, out IntPtr console);
        // The console keeps its own copies of the ends it was given.
        inputRead.Dispose();
        outputWrite.Dispose();
        if (result != 0)
        {
            inputWrite.Dispose();
            outputRead.Dispose();
            throw Marshal.GetExceptionForHR(result)!;
        }
        IntPtr size = IntPtr.Zero;
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        IntPtr list = Marshal.AllocHGlobal(size);
        // The block is sorted name=value entries, each ended by a NUL, with one more NUL at the end.
        IntPtr block = Marshal.StringToHGlobalUni(string.Concat(environment.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
            .Select(e => e.Key + "=" + e.Value + "\0")) + "\0");
        bool initialized = false;
        try
        {
            if (!(initialized = InitializeProcThreadAttributeList(list, 1, 0, ref size))
                || !UpdateProcThreadAttribute(list, 0, PseudoConsoleAttribute, console, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception();
            var startup = new StartupInfoEx { lpAttributeList = list };
            startup.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
            // Empty standard handles keep the child from inheriting this process's own, so it
            // writes to the pseudo console.
            startup.StartupInfo.dwFlags = StartfUseStdHandles;
            if (!CreateProcess(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                    ExtendedStartupInfoPresent | CreateUnicodeEnvironment, block, workingDirectory, ref startup, out var info))
                throw new Win32Exception();
            return new PseudoConsoleProcess(console, info, inputWrite, outputRead);
        }
        catch
        {
            ClosePseudoConsole(console);
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
        finally
        {
            if (initialized) DeleteProcThreadAttributeList(list);
            Marshal.FreeHGlobal(list);
            Marshal.FreeHGlobal(block);
        }
    }

    /// <summary>Receives the console's output text.</summary>
    public void AddExitedHandler(Action<string> handler) => outputReceived += handler;

    /// <summary>Receives the exit code, after the last output.</summary>
    public void AddExitedHandler(Action<int> handler) => exited += handler;

    /// <summary>Starts reading the output, and waiting for the exit.</summary>
    public void StartOutputThread()
    {
        var reader = new Thread(ReadOutput) { IsBackground = true, Name = "ConPTY output" };
        reader.Start();
        new Thread(() =>
        {
            WaitForSingleObject(process, Infinite);
            GetExitCodeProcess(process, out uint code);
            // Closing the console flushes its last output and ends the output pipe, so the reader
            // is done before the exit is reported.
            CloseConsole();
            reader.Join();
            output.Dispose();
            CloseHandle(thread);
            CloseHandle(process);
            exited?.Invoke((int)code);
        }) { IsBackground = true, Name = "ConPTY exit" }.Start();
    }

    private void ReadOutput()
    {
        // The output is UTF-8; the decoder keeps a character split across two reads whole.
        var decoder = new UTF8Encoding(false).GetDecoder();
        var bytes = new byte[8192];
        var chars = new char[8192 + 4];
        try
        {
            int count;
            while ((count = output.Read(bytes, 0, bytes.Length)) > 0)
            {
                int n = decoder.GetChars(bytes, 0, count, chars, 0);
                if (n > 0) outputReceived?.Invoke(new string(chars, 0, n));
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Types the text into the console.</summary>
    public void WriteInput(string text)
    {
        try
        {
            input.Write(Encoding.UTF8.GetBytes(text));
            input.Flush();
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    public void ResizeConsole(int columns, int rows)
    {
        IntPtr current = console;
        if (current != IntPtr.Zero) ResizePseudoConsole(current, new Coord(columns, rows));
    }

    private void CloseConsole()
    {
        IntPtr current = Interlocked.Exchange(ref console, IntPtr.Zero);
        if (current != IntPtr.Zero) ClosePseudoConsole(current);
    }

    /// <summary>Closes the console, which ends the programs attached to it; the exit is still reported.</summary>
    public void Dispose()
    {
        CloseConsole();
        try { input.Dispose(); } catch { }
    }
}
