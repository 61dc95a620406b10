using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Syrinix.Services.Gateway;

/// <summary>某一天的使用量快照。文件和注册表里的每条记录都存这个结构；
/// 合并逻辑在 <see cref="UsageMath"/>。</summary>
internal readonly record struct UsageRecord(string Day, int Used, long Seen);

/// <summary>几份存储之间该怎么"整合"。</summary>
internal static class UsageMath
{
    /// <summary>
    /// Tolerance in seconds for how far the clock may appear to go backwards. Advance flags a
    /// possible rollback only when now is more than this far before the stored Seen. With Seen =
    /// 10000, now = 2799 is flagged and now = 2800 is not.
    /// </summary>
    public const long WindowSeconds = 7200;

    /// <summary>各存储里最权威的那份：日期按 ordinal 字典序取最新（yyyy-MM-dd 的字典序就是时间序）；
    /// 同一天里 used 取 max。Seen 取全局 max——"见过的最晚时间"是水位线，不属于某一条具体记录，
    /// 不能跟着被选中的那条走。</summary>
    public static UsageRecord? PickLatest(IEnumerable<UsageRecord> records)
    {
        UsageRecord? best = null;
        // Seen starts at zero, so a set of records whose Seen values are all negative comes back
        // with Seen = 0.
        long maxSeen = 0;
        foreach (var r in records)
        {
            // Seen is taken from every record before the best one is chosen, so a stale store with
            // a later Seen still raises the watermark.
            maxSeen = Math.Max(maxSeen, r.Seen);
            if (best == null)
            {
                best = r;
                continue;
            }

            // Ties go to the larger Used. For example, records (day D, 3) and (day D, 5) give 5,
            // while (day D, 9) and (later day, 1) give the later day with Used 1.
            int cmp = string.CompareOrdinal(r.Day, best.Value.Day);
            if (cmp > 0 || (cmp == 0 && r.Used > best.Value.Used))
                best = r;
        }
        if (best == null) return null;
        // Only Seen is replaced. The chosen Day and Used stay as they were.
        var b = best.Value with { Seen = maxSeen };
        return b;
    }

    /// <summary>把从存储读回来的最权威记录，与当前时间合并：
    /// 跨天 → 以今天重起，Used 归零；
    /// 同一天 → Seen 取较大者。
    /// 当前时间比记录里的 Seen 早了超过 <see cref="WindowSeconds"/> 秒时，标记为疑似时钟回拨，
    /// 但这不令 Used 归零。</summary>
    /// <returns>合并后的记录，以及是否疑似时钟回拨。</returns>
    public static (UsageRecord Record, bool RolledOver) Advance(UsageRecord? fromStore, string today, long now)
    {
        // No readable record yields a fresh record with zero usage. It is never flagged as a
        // rollback.
        if (fromStore is not { } s)
            return (new UsageRecord(today, 0, now), false);

        // Example: Seen = 10000 and now = 2000. Since 2000 < 10000 - 7200 = 2800, the rollback
        // flag is set. The flag is computed from the stored Seen, before Seen is raised below.
        bool rolledOver = now < s.Seen - WindowSeconds;
        // Only a strictly later today starts a new day with Used = 0. If today sorts before the
        // stored Day, the stored Day and Used are kept.
        var candidate = string.CompareOrdinal(today, s.Day) > 0
            ? new UsageRecord(today, 0, Math.Max(s.Seen, now))
            : s with { Seen = Math.Max(s.Seen, now) };
        return (candidate, rolledOver);
    }
}

/// <summary>每日调用配额。状态在磁盘上（进程间共享），不只是内存里。
/// 几份独立存储同时写，读取取最新/最大的那个：
/// 文件(%LOCALAPPDATA%\LaunchApi\，部分 scope 另有 %APPDATA%\LaunchApi\) + 注册表(HKCU)。
/// 任意一份被重置都不足以绕过计数。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class UsageStore
{
    /// <summary>
    /// Scope, file paths, registry value name, HMAC key and DPAPI entropy are all fixed by the
    /// constructor. The named mutex is created once per instance, so stores of the same scope share
    /// it across processes.
    /// </summary>
    private readonly string _scope;
    private readonly string[] _filePaths;
    private readonly string _valueName;
    private readonly byte[] _hmacKey;
    private readonly byte[] _dpapiEntropy;
    private readonly object _lock = new();
    private readonly System.Threading.Mutex _mutex;

    public UsageStore(string scope = "api")
    {
        _scope = scope;
        string tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaunchApi");
        string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LaunchApi");
        // Each scope maps to one or two file paths plus a registry value name under one shared
        // subkey. Unrecognised scopes use a single file and the scope text itself as the value
        // name.
        switch (scope)
        {
            case var s when s == Assets.UiText.abW(): (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, Assets.UiText.abx()), Path.Combine(appDataDir, Assets.UiText.abx()) }, Assets.UiText.abY()); break;
            case var s when s == Assets.UiText.abw(): (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, Assets.UiText.aby()), Path.Combine(appDataDir, Assets.UiText.aby()) }, Assets.UiText.abZ()); break;
            case "chat":  (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, "api_quota.txt"), Path.Combine(appDataDir, "api_quota.txt") }, "token_quota.txt"); break;
            case var s when s == Assets.UiText.abB(): (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, Assets.UiText.aCA()), Path.Combine(appDataDir, Assets.UiText.aCA()) }, Assets.UiText.aCa()); break;
            case var s when s == Assets.UiText.abb(): (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, Assets.UiText.aCB()), Path.Combine(appDataDir, Assets.UiText.aCB()) }, Assets.UiText.aCb()); break;
            case "step3": (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, "step3_quota.txt"), Path.Combine(appDataDir, "step3_quota.txt") }, "step3_quota.txt"); break;
            case "prompt": (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, "prompt", "prompt_quota.txt") }, "prompt_quota.txt"); break;
            default: (_filePaths, _valueName) = (new[] { Path.Combine(tempDir, scope + "_quota.txt") }, scope); break;
        }
        // The HMAC key depends on Fingerprint.Get() and the scope. A blob written under another
        // fingerprint or scope fails verification in TryDecode and is treated as absent.
        _hmacKey = SHA256.HashData(Encoding.UTF8.GetBytes($"{Fingerprint.Get()}{'\u0001'}{Obfuscate(scope)}"));
        _dpapiEntropy = Encoding.UTF8.GetBytes($"5090AI.DailyQuotaService.v2|{scope}");
        // The mutex name includes the scope, so different scopes do not block each other.
        _mutex = new System.Threading.Mutex(false, @"Local\DailyQuotaMutex_" + scope);
    }

    /// <summary>两段固定字符交错成 8 对，再接上 `|` 和 scope。
    /// 这不是密码——目的只是让二进制扫描找不到明文。</summary>
    private static string Obfuscate(string scope)
    {
        ReadOnlySpan<char> head = "SALTHEAD";
        ReadOnlySpan<char> tail = "SALTTAIL";
        var sb = new StringBuilder();
        for (int i = 0; i < head.Length; i++)
            sb.Append(head[i]).Append(tail[tail.Length - 1 - i]);
        return sb.Append('|').Append(scope).ToString();
    }

    /// <summary>
    /// This is a read path, but it may still write. LoadState can report that the stores disagree
    /// or lag behind, and then every store is rewritten.
    /// </summary>
    public UsageInfo Current(int maxDaily)
    {
        lock (_lock)
        {
            using var _ = AcquireMutex();
            var (rec, rolledOver, needsSave) = LoadState();
            if (needsSave)
                Save(rec);
            return new UsageInfo(rec.Day, rec.Used, maxDaily, rolledOver);
        }
    }

    /// <summary>
    /// The in-process lock is taken first and then the cross-process mutex, so load, check,
    /// increment and save act as one step.
    /// </summary>
    public bool TryConsume(int maxDaily, out UsageInfo info)
    {
        lock (_lock)
        {
            using var _ = AcquireMutex();
            var (rec, rolledOver, needsSave) = LoadState();
            // A suspected rollback refuses the call even when quota remains. The returned info
            // still carries the flag.
            if (rolledOver || rec.Used >= maxDaily)
            {
                if (needsSave) Save(rec);
                info = new UsageInfo(rec.Day, rec.Used, maxDaily, rolledOver);
                return false;
            }
            // The increment is saved to every store before true is returned.
            rec = rec with { Used = rec.Used + 1 };
            Save(rec);
            info = new UsageInfo(rec.Day, rec.Used, maxDaily, false);
            return true;
        }
    }

    /// <summary>把外部报告的当日已用次数并入记录：只升不降，上限 100000。</summary>
    public void ReportUsage(string day, int used)
    {
        lock (_lock)
        {
            using var _ = AcquireMutex();
            var (rec, _, needsSave) = LoadState();
            // Counts for any day other than the current record's day are ignored, and a lower
            // count never lowers Used.
            if (rec.Day == day && used > rec.Used)
            {
                rec = rec with { Used = Math.Min(used, 100_000) };
                needsSave = true;
            }
            if (needsSave)
                Save(rec);
        }
    }

    private System.IDisposable AcquireMutex()
    {
        // The result of the five-second wait is not checked. The releaser is returned either way.
        try { _mutex.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { /* 之前持有者没正常退出也没关系, 我们自己重新拿到了锁 */ }
        return new MutexReleaser(_mutex);
    }

    private sealed class MutexReleaser : System.IDisposable
    {
        private readonly System.Threading.Mutex _mutex;
        public MutexReleaser(System.Threading.Mutex mutex) => _mutex = mutex;
        public void Dispose()
        {
            // An ApplicationException from ReleaseMutex is swallowed, which covers a release by a
            // thread that does not own the mutex.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
    }

    /// <returns>当前读回来的**最权威**记录 + 是否疑似时钟回拨 + 是否需要写回所有存储。</returns>
    private (UsageRecord Rec, bool RolledOver, bool NeedsSave) LoadState()
    {
        // 几份独立记录一起读，取最权威的那份决定状态。
        var recs = new List<UsageRecord>();
        // The registry counts as one more store, so a missing or undecodable registry value also
        // lowers readable below total.
        int readable = 0, total = _filePaths.Length + (OperatingSystem.IsWindows() ? 1 : 0);

        foreach (var path in _filePaths)
        {
            byte[]? blob = null;
            // A missing file, or one that cannot be read or decoded, is skipped. It only reduces
            // readable.
            try { if (File.Exists(path)) blob = File.ReadAllBytes(path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (blob == null) continue;
            var r = TryDecode(blob);
            if (r == null) continue;
            recs.Add(r.Value); readable++;
        }

        // 注册表是另一份存储，和文件一样必须先读回来再算。
        if (OperatingSystem.IsWindows())
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Assets.UiText.aCF());
            if (key?.GetValue(_valueName) is byte[] blob)
            {
                var r = TryDecode(blob);
                if (r != null) { recs.Add(r.Value); readable++; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }

        var latest = UsageMath.PickLatest(recs);
        // Local time supplies the day string. Seen uses Unix seconds, which local offset changes
        // do not affect.
        var now = DateTimeOffset.Now;
        var (rec, rolledOver) = UsageMath.Advance(
            latest,
            now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            now.ToUnixTimeSeconds());
        // 任一存储不可读、各份记录不一致、跨了天或水位前进超过 300 秒 → 需要写回所有存储。
        bool needsSave = readable < total
                         || latest == null
                         || latest.Value.Day != rec.Day
                         || recs.Any(r => r.Day != rec.Day || r.Used != rec.Used)
                         || rec.Seen - latest.Value.Seen > 300;
        return (rec, rolledOver, needsSave);
    }

    /// <summary>
    /// Every store gets the same encoded blob. Failures are swallowed one store at a time, so one
    /// bad location does not stop the others.
    /// </summary>
    private void Save(UsageRecord rec)
    {
        var blob = EncodeRecord(rec);
        foreach (var p in _filePaths)
        {
            try
            {
                // Parent folders are created first because the prompt scope nests its file in a
                // subfolder.
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                AtomicFileIo.WriteAllBytesAtomic(p, blob);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // 注册表这份和计数文件一起保留。
        if (OperatingSystem.IsWindows())
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Assets.UiText.aCF());
            key.SetValue(_valueName, blob, RegistryValueKind.Binary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }

    /// <summary>先以当前 Windows 用户身份做 DPAPI 解密，再验 HMAC；任何一步不通过都当作没有记录。</summary>
    private UsageRecord? TryDecode(byte[] blob)
    {
        try
        {
            // Off Windows the blob is used as raw bytes. On Windows a blob from another user or
            // with different entropy throws CryptographicException and yields null.
            var raw = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(blob, _dpapiEntropy, DataProtectionScope.CurrentUser) : blob;
            // The first 32 bytes are the HMAC-SHA256 tag. Anything not longer than that has no
            // body.
            if (raw.Length <= 32) return null;
            var tag = raw.AsSpan(0, 32);
            var body = raw.AsSpan(32);
            var expected = HMACSHA256.HashData(_hmacKey, body);
            // A fixed-time comparison means timing does not reveal how many tag bytes matched.
            if (!CryptographicOperations.FixedTimeEquals(expected, tag)) return null;

            var d = JsonSerializer.Deserialize<StoredUsage>(body);
            // The day must be exactly ten characters, the yyyy-MM-dd length, and used must not be
            // negative. Seen is not checked.
            if (d?.day == null || d.day.Length != 10 || d.used < 0) return null;
            return new UsageRecord(d.day, d.used, d.seen);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException) { return null; }
    }

    /// <summary>
    /// Layout is a 32-byte tag followed by JSON, wrapped in DPAPI on Windows. TryDecode reverses
    /// these steps in the opposite order.
    /// </summary>
    private byte[] EncodeRecord(UsageRecord r)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new StoredUsage { day = r.Day, used = r.Used, seen = r.Seen });
        var tag = HMACSHA256.HashData(_hmacKey, payload);
        var raw = new byte[tag.Length + payload.Length];
        tag.CopyTo(raw, 0);
        payload.CopyTo(raw, tag.Length);
        return OperatingSystem.IsWindows() ? ProtectedData.Protect(raw, _dpapiEntropy, DataProtectionScope.CurrentUser) : raw;
    }

    public override string ToString() => $"{nameof(UsageStore)}({_scope})";

    /// <summary>
    /// Lowercase property names define the JSON field names in the stored blobs. Renaming them
    /// would make existing records fail to decode.
    /// </summary>
    private sealed class StoredUsage
    {
        public string day { get; set; }
        public int used { get; set; }
        public long seen { get; set; }
    }
}
