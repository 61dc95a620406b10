/*
 * Runs a helper program under an external runtime and exchanges data with it through JSON files in
 * a scratch folder. The constructor copies the embedded helper to disk, prunes old scratch folders
 * and creates one scratch folder for this process. RunLabAsync writes a request file, launches the
 * helper through SandboxLauncher, then reads a result file with the same token into a LabResult of
 * output, profile, charts and tables. LoadProfileAsync calls RunLabAsync and caches profiles per
 * file version, and GetCachedProfile reads that cache without running anything.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Syrinix.Services;
using Syrinix.Services.Anywhere;

namespace Copilot;

internal sealed class LabRunner
{
    private readonly string helperPath;
    private readonly string scratchDir;
    public static LabRunner Shared { get; } = new();
    public string Isolation { get; private set; } = Assets.UiText.Bas();
    /// <summary>
    /// False when ResolveRuntime found no runtime; RunLabAsync then fails at once and
    /// LoadProfileAsync returns null.
    /// </summary>
    public bool Available => runtimePath is not null;
    public string Scratch => scratchDir;
    private readonly string? runtimePath = ResolveRuntime();
    /// <summary>
    /// Lookups ignore case under ordinal comparison.
    /// </summary>
    public static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase) { Assets.UiText.aPj(), Assets.UiText.aPK(), Assets.UiText.aol(), Assets.UiText.aUl(), Assets.UiText.aEj(), Assets.UiText.aPk(), Assets.UiText.BaW() };
    /// <summary>
    /// Keyed by full path, length and last write ticks, so any rewrite of a file misses the old
    /// entry.
    /// </summary>
    private readonly Dictionary<string, (DateTime at, DataProfile value)> profileCache = new();
    /// <summary>
    /// Lets at most three helper runs proceed at once; further callers wait in RunLabAsync.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(3, 3);

    private LabRunner()
    {
        var dataBinDir = Directory.CreateDirectory(Path.Combine(AppPaths.DataDir, Assets.UiText.auX(), Assets.UiText.BaT())).FullName;
        helperPath = Path.Combine(dataBinDir, Assets.UiText.Bat());
        try
        {
            // The stream is null when the resource is absent, and then nothing is written.
            using var s = typeof(LabRunner).Assembly.GetManifestResourceStream(Assets.UiText.Bat());
            if (s != null)
            {
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                var bytes = ms.ToArray();
                // The file is rewritten only when it is missing or its bytes differ from the
                // embedded copy.
                if (!File.Exists(helperPath) || !File.ReadAllBytes(helperPath).AsSpan().SequenceEqual(bytes)) File.WriteAllBytes(helperPath, bytes);
            }
        }
        catch (Exception ex) { AnywhereController.Log(Assets.UiText.BaU() + ex.Message); }
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var root = Path.Combine(userProfile, Assets.UiText.awP(), Assets.UiText.Bau(), Assets.UiText.abF(), Assets.UiText.BaT());
        try
        {
            Directory.CreateDirectory(root);
            // Folders last written more than a day ago are deleted; each failure is ignored so one
            // locked folder doesn't stop the rest.
            foreach (var d in Directory.GetDirectories(root)) { try { if (Directory.GetLastWriteTime(d) < DateTime.Now.AddDays(-1)) Directory.Delete(d, true); } catch { } }
        }
        catch { root = Path.Combine(dataBinDir, Assets.UiText.BaV()); }
        // The process id in the name keeps two instances started in the same moment apart.
        scratchDir = Directory.CreateDirectory(Path.Combine(root, DateTime.Now.ToString(Assets.UiText.amn()) + Assets.UiText.ajA() + Environment.ProcessId)).FullName;
    }

    /// <summary>
    /// Tries the install folder first, then two development paths in order; the first existing file
    /// wins.
    /// </summary>
    private static string? ResolveRuntime()
    {
        var bundled = Path.Combine(AppPaths.InstallDir, Assets.UiText.abX(), Assets.UiText.Ro(), Assets.UiText.aFq());
        if (File.Exists(bundled)) return bundled;
        var dev = AppPaths.DevRoot;
        if (dev != null)
        {
            foreach (var p in new[] { Path.Combine(dev, Assets.UiText.aFT(), Assets.UiText.abX(), Assets.UiText.Ro(), Assets.UiText.aFq()), Path.Combine(dev, Assets.UiText.abX(), Assets.UiText.aFr(), Assets.UiText.aFS(), Assets.UiText.aFq()) })
                if (File.Exists(p)) return p;
        }
        return null;
    }

    public async Task<DataProfile?> LoadProfileAsync(string path, CancellationToken cancel)
    {
        if (!Available || !File.Exists(path)) return null;
        var fi = new FileInfo(path);
        var key = $"{fi.FullName}{Assets.UiText.abP()}{fi.Length}{Assets.UiText.abP()}{fi.LastWriteTimeUtc.Ticks}";
        // A failed load is stored as null too, so an unchanged file that failed returns null here
        // without another run.
        lock (profileCache) if (profileCache.TryGetValue(key, out var hit)) return hit.value;
        var result = await RunLabAsync(Assets.UiText.Bp(), path, null, new[] { path }, cancel, 90000, Assets.UiText.BRm());
        DataProfile? profile = result.Ok ? DataProfile.From(path, result.Profile) : null;
        if (!result.Ok) AnywhereController.Log(Assets.UiText.BRN() + NativeMethods.CollapseAndTruncate(result.Error, 300));
        lock (profileCache)
        {
            // Clearing happens before insertion, so the cache holds at most 41 entries: at 40 the
            // new key makes 41, and the next new key clears it down to 1.
            if (profileCache.Count > 40) profileCache.Clear();
            profileCache[key] = (DateTime.Now, profile!);
        }
        return profile;
    }

    /// <summary>
    /// Never runs the helper; a missing file makes FileInfo.Length throw, and the catch turns that
    /// into null.
    /// </summary>
    public DataProfile? GetCachedProfile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            lock (profileCache)
            {
                var key = $"{fi.FullName}{Assets.UiText.abP()}{fi.Length}{Assets.UiText.abP()}{fi.LastWriteTimeUtc.Ticks}";
                return profileCache.TryGetValue(key, out var hit) ? hit.value : null;
            }
        }
        catch
        {
            return null;
        }
    }

    public string WriteJsonFile(JsonArray items, string name)
    {
        // Every non-letter, non-digit becomes a dash and outer dashes are trimmed, e.g. "Q1
        // sales!" becomes "Q1-sales".
        var safe = new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        var stage = Path.Combine(scratchDir, Assets.UiText.Bav() + (safe.Length > 0 ? safe.Substring(0, Math.Min(40, safe.Length)) : Assets.UiText.ca()) + Assets.UiText.ajA()
            + DateTime.Now.ToString(Assets.UiText.awC()) + Assets.UiText.aEj());
        // Written compact and as UTF-8 without a byte order mark.
        File.WriteAllText(stage, items.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false }), new UTF8Encoding(false));
        return stage;
    }

    public async Task<LabResult> RunLabAsync(string dataPath, string? data, string? items, IEnumerable<string> files, CancellationToken cancel, int timeoutMs = 60000, string command = "run")
    {
        var result = new LabResult();
        // Returns before waiting on runGate, so no slot is taken.
        if (runtimePath is null) { result.Error = Assets.UiText.BRn(); return result; }
        // Cancellation here throws before the try, so finally never releases a slot that was not
        // acquired.
        await runGate.WaitAsync(cancel);
        var stopwatch = Stopwatch.StartNew();
        // The request and result files share this token, which ties a result to its request.
        var token = Guid.NewGuid().ToString(Assets.UiText.hQ()).Substring(0, 10);
        var stage = Path.Combine(scratchDir, Assets.UiText.BRO() + token + Assets.UiText.aEj());
        var req = Path.Combine(scratchDir, Assets.UiText.BRO() + token + Assets.UiText.BRo());
        try
        {
            // Only existing files are listed, as absolute paths; the items path is added even if
            // it doesn't exist.
            var known = files.Where(File.Exists).Select(Path.GetFullPath).ToList();
            if (items != null) known.Add(Path.GetFullPath(items));
            var request = new JsonObject
            {
                [Assets.UiText.aRd()] = command,
                [Assets.UiText.BaV()] = scratchDir,
                [Assets.UiText.CJ()] = dataPath,
                [Assets.UiText.Gg()] = data ?? items,
                [Assets.UiText.BQ()] = items,
                [Assets.UiText.BRP()] = new JsonArray(known.Select(p => (JsonNode)p).ToArray())
            };
            await File.WriteAllTextAsync(stage, request.ToJsonString(), new UTF8Encoding(false), cancel);
            // The last argument is true only while Isolation still equals its initial value.
            var (attempt, attemptErr) = await SandboxLauncher.LaunchAsync(runtimePath, helperPath, stage, scratchDir, timeoutMs, cancel, Isolation == Assets.UiText.Bas());
            if (attemptErr == Assets.UiText.BRp()) // 격리 실행이 막히면 비격리로 재시도하고 이후에도 그 모드를 유지
            {
                Isolation = Assets.UiText.BRQ();
                AnywhereController.Log(Assets.UiText.BRq());
                (attempt, attemptErr) = await SandboxLauncher.LaunchAsync(runtimePath, helperPath, stage, scratchDir, timeoutMs, cancel, false);
            }
            // No result file means the run failed; a launcher message wins, otherwise -100 reports
            // the timeout in whole seconds (90000 ms gives 90) and -101 has its own message.
            if (!File.Exists(req))
            {
                result.Error = attemptErr ?? (attempt == -100 ? Assets.UiText.BRS() + timeoutMs / 1000 + Assets.UiText.BRs()
                    : attempt == -101 ? Assets.UiText.BRr()
                    : Assets.UiText.BRR() + attempt + Assets.UiText.pw());
                return result;
            }
            // Anything other than a JSON object becomes an empty object, which leaves Ok false.
            var o = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(req, cancel)) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            result.Ok = (bool?)o[Assets.UiText.td()] == true;
            result.Output = (string?)o[Assets.UiText.BRT()] ?? Assets.UiText.Bp();
            result.Error = (string?)o[Assets.UiText.bo()];
            result.Profile = o[Assets.UiText.BRm()] as JsonObject;
            // Non-numeric values become null rather than being dropped, so values stay aligned
            // with labels.
            foreach (var chartNode in o[Assets.UiText.BRt()]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
                if (chartNode is JsonObject chart)
                    result.Charts.Add(new LabChart((string?)chart[Assets.UiText.bv()] ?? Assets.UiText.Bp(), (string?)chart[Assets.UiText.ani()] ?? Assets.UiText.Fz(), chart[Assets.UiText.BRU()]?.AsArray().Select(n => n?.ToString() ?? Assets.UiText.Bp()).ToList() ?? new(), chart[Assets.UiText.BRu()]?.AsArray().Select(n => n is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<double>(out var d) ? (double?)d : null).ToList() ?? new()));
            foreach (var tableNode in o[Assets.UiText.BoJ()]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
                if (tableNode is JsonObject table)
                    result.Tables.Add(new LabTable((string?)table[Assets.UiText.bv()] ?? Assets.UiText.Bp(), table[Assets.UiText.akf()]?.AsArray().Select(n => n?.ToString() ?? Assets.UiText.Bp()).ToList() ?? new(), table[Assets.UiText.dJ()]?.AsArray().Select(row => row?.AsArray().Select(n => n?.ToString() ?? Assets.UiText.Bp()).ToList() ?? new()).ToList() ?? new()));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { result.Error = ex.Message; }
        finally
        {
            // Timing starts after the gate is acquired, so queue wait is excluded.
            result.Seconds = stopwatch.Elapsed.TotalSeconds;
            runGate.Release();
            // Both files are removed on every path, including errors and the early return.
            try { File.Delete(stage); } catch { }
            try { File.Delete(req); } catch { }
        }
        return result;
    }
}
