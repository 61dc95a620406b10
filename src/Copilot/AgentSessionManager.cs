/*
 * Starts, tracks and closes terminal sessions, each a process inside a pseudo-console, and for one
 * kind launches the agent CLI pointed at the local model server. A session start picks a working
 * folder and shell, builds an environment block from the user's registry environment (or this
 * process's), writes the agent's settings and MCP config files, composes a command line and hands
 * it to PseudoConsoleProcess. Sessions live in a list guarded by its own lock, and ids come from
 * an atomic counter. Two lock-free multicast events tell listeners when the session list changes
 * and when any session gets output. Lookups of the CLI and Git's bash search fixed install
 * locations first and then the machine, user and process PATH entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Assets;

namespace Copilot;

/// <summary>
/// Runs the <c>claude</c> agent in a pseudo-terminal (<see cref="PseudoConsoleProcess"/>), pointed straight at the local
/// model server (<see cref="EngineHost"/>) via environment variables.
/// </summary>
internal sealed class AgentSessionManager : IDisposable
{
    public const string ClaudeInstallCommand = "irm https://claude.ai/install.ps1 | iex";
    public const string GitInstallCommand = "winget install --id Git.Git -e --source winget";

    /// <summary>
    /// Token access rights for OpenProcessToken; ORed together they give the query-and-duplicate
    /// access that CreateEnvironmentBlock needs.
    /// </summary>
    private const uint TokenQuery = 8u;
    private const uint TokenDuplicate = 2u;

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>The config dir the embedded <c>claude</c> runs against.</summary>
    public static string ConfigDir => Path.Combine(AppPaths.DataDir, UiText.aQY());

    private Action? _sessionsChanged;
    private Action? _outputReceived;

    //Notified each time Sessions changes: a session opened, closed, or exited.
    public void AddSessionsChangedHandler(Action handler)
    {
        // Lock-free add: if another thread swaps the field between the read and the
        // CompareExchange, the loop reads the new value and combines again, so no handler is lost.
        Action? current = _sessionsChanged, want;
        do { want = current; current = Interlocked.CompareExchange(ref _sessionsChanged, (Action?)Delegate.Combine(want, handler), want); } while (current != want);
    }

    public void RemoveSessionsChangedHandler(Action handler)
    {
        Action? current = _sessionsChanged, want;
        // Same retry loop as the add; Delegate.Remove yields null once the last handler is gone,
        // which the ?.Invoke calls treat as no listeners.
        do { want = current; current = Interlocked.CompareExchange(ref _sessionsChanged, (Action?)Delegate.Remove(want, handler), want); } while (current != want);
    }

    //Notified each time a session receives output.
    public void AddOutputHandler(Action handler)
    {
        Action? current = _outputReceived, want;
        do { want = current; current = Interlocked.CompareExchange(ref _outputReceived, (Action?)Delegate.Combine(want, handler), want); } while (current != want);
    }

    public void RemoveOutputHandler(Action handler)
    {
        Action? current = _outputReceived, want;
        do { want = current; current = Interlocked.CompareExchange(ref _outputReceived, (Action?)Delegate.Remove(want, handler), want); } while (current != want);
    }

    private readonly SettingsService _settings;
    private readonly EngineHost _host;
    private readonly ApiHost _apiHost;
    /// <summary>
    /// Guarded by locking on the list itself; every read and write below takes that lock.
    /// </summary>
    private readonly List<TerminalSession> _sessions = new();
    /// <summary>
    /// Only changed through Interlocked.Increment, so ids start at 1 and stay unique even when
    /// sessions start concurrently.
    /// </summary>
    private int _nextId;

    public AgentSessionManager(SettingsService settings, EngineHost host, ApiHost agent)
    {
        _settings = settings;
        _host = host;
        _apiHost = agent;
    }

    public IReadOnlyList<TerminalSession> Sessions
    {
        // Returns a copy so callers can enumerate it without holding the lock while sessions are
        // added or removed.
        get { lock (_sessions) return _sessions.ToList(); }
    }

    public TerminalSession? FindById(int id)
    {
        lock (_sessions) return _sessions.FirstOrDefault(e => e.Id == id);
    }

    /// <summary>
    /// Falls back to the user profile when the configured folder is unset or no longer exists,
    /// since Directory.Exists is false for null.
    /// </summary>
    public string Folder => Directory.Exists(_settings.Value.CodeFolder) ? _settings.Value.CodeFolder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    //The machine PATH, the user PATH and the process PATH, expanded and without duplicates.
    private static IEnumerable<string> GetPathDirectories()
    {
        List<string> dirs = new();
        // The two registry reads are skipped off Windows, leaving only the process variable.
        string?[] sources = { OperatingSystem.IsWindows() ? Microsoft.Win32.Registry.GetValue(UiText.aQy(), UiText.aQZ(), null) as string : null,
                              OperatingSystem.IsWindows() ? Microsoft.Win32.Registry.GetValue(UiText.aQz(), UiText.aQZ(), null) as string : null,
                              Environment.GetEnvironmentVariable(UiText.aqA()) };
        foreach (string? s in sources)
            if (s != null) dirs.AddRange(s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Distinct keeps the first spelling seen, so machine entries win over user entries, which
        // win over process entries; quotes around an entry are stripped after expansion.
        return dirs.Select(e => Environment.ExpandEnvironmentVariables(e).Trim('"')).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static string? FindOnPath(params string[] names)
    {
        foreach (string dir in GetPathDirectories())
            foreach (string name in names)
                try { string c = Path.Combine(dir, name); if (File.Exists(c)) return c; } catch (ArgumentException) { }
        return null;
    }

    //A claude CLI beside the app, else the installed one.
    public static string? ResolveBundledPath() => Bundled ?? FindInstalled();

    public static string? Bundled => _bundledPath;

    private static string? FindBundled()
    {
        string besideApp = Path.Combine(AppPaths.InstallDir, UiText.aQY(), UiText.aqa());
        if (File.Exists(besideApp)) return besideApp;
        string? versionsDir = AppPaths.DevRoot is { } devRoot ? Path.Combine(devRoot, UiText.QB(), UiText.aqB(), UiText.aQY()) : null;
        if (versionsDir == null || !Directory.Exists(versionsDir)) return null;
        // Among version-named subfolders that hold the CLI, picks the highest version: "1.2.10"
        // sorts above "1.2.9" because Version compares numerically, and a folder name that does
        // not parse ranks as 0.0.
        return Directory.GetDirectories(versionsDir).Select(e => Path.Combine(e, UiText.aqa())).Where(File.Exists).OrderByDescending(e => Version.TryParse(Path.GetFileName(Path.GetDirectoryName(e)), out Version? v) ? v : new Version()).FirstOrDefault();
    }

    private static string? FindInstalled()
    {
        string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), UiText.aqb(), UiText.aqC(), UiText.aqa());
        // Prefers the fixed per-user install location and only then scans PATH for either of two
        // file names.
        return File.Exists(installed) ? installed : FindOnPath(UiText.aqa(), UiText.aqc());
    }

    public static string? FindGitBashPath()
    {
        foreach (string baseDir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UiText.aqD()) })
        {
            string bashPath = Path.Combine(baseDir, UiText.aqd(), UiText.aqC(), UiText.aqE());
            // GetFolderPath returns an empty string for a folder that does not exist; the length
            // check stops that case from probing a path relative to the working directory.
            if (baseDir.Length > 0 && File.Exists(bashPath)) return bashPath;
        }
        string? exe = FindOnPath(UiText.aqe());
        if (exe == null) return null;
        // Derives bash from wherever the found executable sits, normalized with GetFullPath, and
        // still checks that the file exists.
        string bash = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exe)!, UiText.aFs(), UiText.aqC(), UiText.aqE()));
        return File.Exists(bash) ? bash : null;
    }

    public static bool HasPwsh => FindOnPath(UiText.aqF()) != null;

    //The executable of the shell the embedded terminal launches.
    private string ResolveShellPath(string shell)
    {
        if (shell == UiText.lc()) return Path.Combine(Environment.SystemDirectory, UiText.aQO());
        // The pwsh choice falls through to the last shell path when no such executable is on PATH.
        if (shell == UiText.lD() && FindOnPath(UiText.aqF()) is { } pwsh) return pwsh;
        return Path.Combine(Environment.SystemDirectory, UiText.aqf(), UiText.aqG(), UiText.aqg());
    }

    //Quotes an argument for the command line.
    private static string QuoteArgument(string argument) => UiText.TP() + argument.Replace(UiText.TP(), UiText.aqH()) + UiText.TP();

    //Environment variables for a session: the fresh registry environment, else this process's own.
    internal static Dictionary<string, string> BuildEnvironment()
    {
        Dictionary<string, string> d = new(StringComparer.OrdinalIgnoreCase);
        // The fallback copies this process's variables, replaces the search-path variable with the
        // merged, de-duplicated directory list and strips keys with either of two prefixes; both
        // paths then set the same two fixed values.
        if (!TryLoadUserEnvironment(d))
        {
            foreach (DictionaryEntry kv in Environment.GetEnvironmentVariables()) d[(string)kv.Key] = (string?)kv.Value ?? UiText.Bp();
            d[UiText.aqA()] = string.Join(';', GetPathDirectories());
            foreach (string key in d.Keys.Where(key => key.StartsWith(UiText.BNp(), StringComparison.OrdinalIgnoreCase) || key.StartsWith(UiText.BNQ(), StringComparison.OrdinalIgnoreCase)).ToList())
                d.Remove(key);
        }
        d[UiText.aqh()] = UiText.al();
        d[UiText.aqI()] = UiText.aqi();
        return d;
    }

    //The environment block of the current user, as built from the registry. True when it was read.
    private static bool TryLoadUserEnvironment(Dictionary<string, string> env)
    {
        IntPtr token = IntPtr.Zero, block = IntPtr.Zero;
        try
        {
            // Both the token and the block must be acquired; on either failure the caller falls
            // back, and finally releases whatever was obtained.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenQuery | TokenDuplicate, out token) || !CreateEnvironmentBlock(out block, token, false)) return false;
            // The block is UTF-16 strings laid end to end, so each step advances (length + 1) * 2
            // bytes: "A=1" moves the pointer 8 bytes; the empty string that ends the block stops
            // the loop.
            for (IntPtr p = block; ; p += (Marshal.PtrToStringUni(p)!.Length + 1) * 2)
            {
                string? entry = Marshal.PtrToStringUni(p);
                if (string.IsNullOrEmpty(entry)) break;
                // Searching from index 1 keeps entries whose name itself begins with '=' intact
                // instead of splitting them at position 0.
                int eq = entry.IndexOf('=', 1);
                if (eq > 0) env[entry[..eq]] = entry[(eq + 1)..];
            }
            // A block missing the search-path variable, or holding five or fewer entries, is
            // rejected so the process environment is used instead.
            return env.ContainsKey(UiText.aqA()) && env.Count > 5;
        }
        catch { return false; }
        finally { if (block != IntPtr.Zero) DestroyEnvironmentBlock(block); if (token != IntPtr.Zero) CloseHandle(token); }
    }

    internal Dictionary<string, string> BuildLaunchEnvironment(string baseUrl, ModelInfo model, int context)
    {
        Dictionary<string, string> env = BuildEnvironment();
        // Inherited variables whose names start with either of two prefixes are dropped before the
        // launch values are set.
        foreach (string key in env.Keys.Where(key => key.StartsWith(UiText.BNq(), StringComparison.OrdinalIgnoreCase) || key.StartsWith(UiText.BNR(), StringComparison.OrdinalIgnoreCase)).ToList())
            env.Remove(key);
        env[UiText.aqJ()] = baseUrl;
        env[UiText.aqj()] = _apiHost.CodeToken;
        env[UiText.aqK()] = model.PublicId;
        // Four tier names each form a key from a fixed prefix and suffix, and all map to the same
        // model id.
        foreach (string tier in new[] { UiText.aqk(), UiText.aqL(), UiText.aql(), UiText.aqM() }) env[UiText.aqm() + tier + UiText.aqN()] = model.PublicId;
        env[UiText.aqn()] = model.PublicId;
        env[UiText.aqO()] = context.ToString();
        // Caps at a quarter of the context window and never above 16384: a context of 32768 gives
        // 8192, 100000 gives 16384.
        env[UiText.aqo()] = Math.Min(16384, context / 4).ToString();
        env[UiText.aqP()] = UiText.Cc(); env[UiText.aqp()] = UiText.Kb(); env[UiText.aqQ()] = UiText.Kb(); env[UiText.aqq()] = UiText.Kb(); env[UiText.aqR()] = UiText.Kb();
        env[UiText.aqr()] = UiText.dj(); env[UiText.aqS()] = ConfigDir;
        // Set only when a Git bash executable is found.
        if (FindGitBashPath() is { } gitBash) env[UiText.aqs()] = gitBash;
        return env;
    }

    //Updates the agent's settings file and rewrites its MCP config.
    internal void WriteConfigFiles(string baseUrl, bool? autoApprove)
    {
        Directory.CreateDirectory(ConfigDir);
        string settingsPath = Path.Combine(ConfigDir, UiText.aiR());
        JsonObject settings;
        try
        {
            // A settings file that fails to parse or is not a JSON object is replaced by an empty
            // object, which drops its earlier content on the write below; I/O errors still
            // propagate.
            settings = File.Exists(settingsPath) ? JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject ?? new JsonObject() : new JsonObject();
        }
        catch (JsonException)
        {
            settings = new JsonObject();
        }
        // A null autoApprove leaves any existing value in the file untouched.
        if (autoApprove.HasValue) settings[UiText.ajw()] = autoApprove.Value ? UiText.am() : UiText.Qe();
        settings[UiText.aqT()] = true;
        JsonObject permissions = settings[UiText.aqt()] as JsonObject ?? new JsonObject();
        JsonArray allow = permissions[UiText.TL()] as JsonArray ?? new JsonArray();
        // Adds the allow entry only if absent, so repeated launches do not duplicate it.
        if (!allow.Any(node => (string?)node == UiText.aqU())) allow.Add(UiText.aqU());
        permissions[UiText.TL()] = allow;
        settings[UiText.aqt()] = permissions;
        File.WriteAllText(settingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        // The MCP config is rebuilt from scratch on each call, pointing at the current base URL
        // and carrying the API host's code token behind a fixed prefix.
        JsonObject mcp = new JsonObject
        {
            [UiText.aqu()] = new JsonObject
            {
                [UiText.aco()] = new JsonObject
                {
                    [UiText.cv()] = UiText.lg(),
                    [UiText.aCh()] = baseUrl + UiText.aqV(),
                    [UiText.aqv()] = new JsonObject { [UiText.aqW()] = UiText.aqw() + _apiHost.CodeToken }
                }
            }
        };
        File.WriteAllText(McpConfigPath, mcp.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static string McpConfigPath => Path.Combine(ConfigDir, UiText.aqX());

    public async Task<TerminalSession> StartSessionAsync(SessionKind kind, int columns, int rows, bool autoApprove, string? folderOverride = null, string? resumeId = null)
    {
        // An override folder is used only if it exists; otherwise the configured folder or the
        // user profile.
        string folder = folderOverride != null && Directory.Exists(folderOverride) ? folderOverride : Folder;
        string shell = _settings.Value.CodeShell;
        string? modelId = null;
        int context = 0;
        Dictionary<string, string> env;
        string command;
        string title;
        switch (kind)
        {
            case SessionKind.B:
                env = BuildEnvironment();
                command = QuoteArgument(ResolveShellPath(UiText.MF())) + UiText.Bna();
                title = UiText.BnB();
                break;
            case SessionKind.a:
            {
                // Both checks run before waiting on the API host or touching config files, so a
                // missing CLI or an unready model fails fast.
                string claudePath = ResolveBundledPath() ?? throw new InvalidOperationException(UiText.BNU());
                if (!_host.IsReady) throw new InvalidOperationException(_host.IsBusyLoading ? UiText.BNV() : UiText.BNu());
                string baseUrl = await _apiHost.WaitForCodeAsync();
                ModelInfo model = _host.Model;
                modelId = model.Id;
                context = _host.MaxContext;
                env = BuildLaunchEnvironment(baseUrl, model, context);
                // Puts the CLI's own directory at the front of the search path so its directory is
                // searched first.
                env[UiText.aqA()] = Path.GetDirectoryName(claudePath) + UiText.BAX() + env[UiText.aqA()];
                WriteConfigFiles(baseUrl, autoApprove);
                // A resume id is passed only when it parses as a GUID; anything else starts a
                // fresh session.
                string resume = !string.IsNullOrEmpty(resumeId) && Guid.TryParse(resumeId, out _) ? UiText.BNw() + resumeId : UiText.Bp();
                string args = UiText.BNv() + QuoteArgument(McpConfigPath) + (_settings.Value.CodeSkipPermissions ? UiText.BNW() : UiText.Bp()) + resume;
                // For shells other than the default one, the CLI path and argument string have
                // fixed substrings replaced before being embedded in that shell's command; the
                // default-shell form embeds the quoted CLI path and arguments twice.
                if (shell != UiText.lc())
                    command = $"{QuoteArgument(ResolveShellPath(shell))}{UiText.BNX()}{claudePath.Replace(UiText.abM(), UiText.BNx())}{UiText.BNY()}{args.Replace(UiText.TP(), UiText.abM())}{UiText.BNy()}";
                else
                    command = $"{QuoteArgument(ResolveShellPath(UiText.lc()))}{UiText.BNZ()}{QuoteArgument(claudePath)}{UiText.bJ()}{args}{UiText.BNz()}{QuoteArgument(claudePath)}{UiText.bJ()}{args}{UiText.TP()}";
                title = UiText.BnA();
                break;
            }
            default:
                env = BuildEnvironment();
                command = shell == UiText.lc() ? QuoteArgument(ResolveShellPath(UiText.lc())) : QuoteArgument(ResolveShellPath(shell)) + UiText.Bnb();
                title = shell == UiText.lc() ? UiText.ld() : shell == UiText.lD() ? UiText.lE() : UiText.le();
                break;
        }

        TerminalSession session = new TerminalSession { Id = Interlocked.Increment(ref _nextId), Kind = kind, Title = title, Folder = folder, ModelId = modelId, Context = context };
        PseudoConsoleProcess process = PseudoConsoleProcess.StartConsoleProcess(command, folder, env, columns, rows);
        session.Sink = process;
        // Output text is appended to the session and announced through the output event, on
        // whatever thread the process raises it.
        process.AddExitedHandler((string text) =>
        {
            session.Write(text);
            _outputReceived?.Invoke();
        });
        // On exit the session stays in the list, marked exited with its code and a closing
        // message, until CloseSession removes it.
        process.AddExitedHandler((int code) =>
        {
            session.Exited = true;
            session.ExitCode = code;
            session.Write($"{UiText.BNr()}{(kind == SessionKind.B ? UiText.BNs() : UiText.BNS())}{UiText.BNT()}{code}{UiText.BNt()}");
            _outputReceived?.Invoke();
            _sessionsChanged?.Invoke();
        });
        // The session is listed before the output thread starts and before listeners hear of the
        // change.
        lock (_sessions) _sessions.Add(session);
        process.StartOutputThread();
        _sessionsChanged?.Invoke();
        return session;
    }

    public void CloseSession(int id)
    {
        TerminalSession? session;
        lock (_sessions)
        {
            session = _sessions.FirstOrDefault(s => s.Id == id);
            if (session == null) return;
            _sessions.Remove(session);
        }
        PseudoConsoleProcess? process = session.Sink;
        session.Sink = null;
        // The session is removed and its Sink cleared first so no other caller disposes the
        // process again; disposal runs on the thread pool to keep this call from blocking.
        if (process != null) Task.Run(process.Dispose);
        _sessionsChanged?.Invoke();
    }

    /// <summary>
    /// Snapshots and clears under the lock, then disposes outside it, swallowing errors so one
    /// failing process does not stop the rest; no change event is raised.
    /// </summary>
    public void Dispose() { List<TerminalSession> snapshot; lock (this._sessions) { snapshot = _sessions.ToList(); _sessions.Clear(); } foreach (TerminalSession s in snapshot) { try { s.Sink?.Dispose(); } catch { } } }
    /// <summary>
    /// Evaluated once when the type is initialized, so Bundled never rescans for a CLI added later.
    /// </summary>
    private static readonly string? _bundledPath = FindBundled();
}
