/*
 * Records a workspace as relative path → size, write time and SHA-256 hash, with each distinct
 * file content stored once as a gzip blob. Take walks the tree and reuses a previous snapshot's
 * hashes for unchanged files. Compare diffs two snapshots, Restore writes an older one back, Save
 * and Read persist snapshots as JSON, and Collect removes blobs that no saved snapshot references.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syrinix.Services.Code;

/// <summary>
/// "可还原"快照引擎：逐文件清点 + 内容去重。
/// 文件字节按内容哈希存成压缩 blob，同样的内容只存一份；未变化的文件沿用上一次快照的哈希。
/// </summary>
public static class Snapshots
{
    public const long MaxKeep = 4L << 20;   // 单文件超过 4 MB 只记大小，不保存字节
    public const int MaxFiles = 25_000;
    /// <summary>
    /// Caps bytes read per Take at 400 MB; the check runs before each read, so a total of 399 MB
    /// can still take one 4 MB file and end at 403 MB.
    /// </summary>
    private const long Budget = 400L << 20;

    public static string BlobDir => Path.Combine(AppPaths.DataDir, "snapshots", "blobs");

    /// <summary>内置忽略名单加上工作区忽略文件里的简单规则（只认不含 / 的条目）。</summary>
    static IgnoreRules LoadIgnore(string root)
    {
        // Built-in names and .gitignore entries match a single path segment at any depth, for
        // directories and files alike.
        var names = new HashSet<string>(IgnoredDirs, StringComparer.OrdinalIgnoreCase);
        var patterns = new List<Regex>();
        try
        {
            var file = Path.Combine(root, ".gitignore");
            if (File.Exists(file))
            {
                foreach (var raw in File.ReadLines(file).Take(400))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('!')) continue;
                    // Surrounding slashes are trimmed so "bin/" becomes "bin"; entries with an
                    // inner slash are dropped because matching is by name only.
                    line = line.Trim('/');
                    if (line.Length == 0 || line.Contains('/')) continue;
                    // Globs become anchored regexes: "*.log" turns into ^.*\.log$, and ? matches
                    // one character.
                    if (line.Contains('*') || line.Contains('?'))
                        patterns.Add(new Regex("^" + Regex.Escape(line).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                    else
                        names.Add(line);
                }
            }
        }
        catch { }
        return new IgnoreRules(names, patterns);
    }

    static bool IsIgnored(IgnoreRules rules, string name) => rules.Names.Contains(name) || rules.Patterns.Any(p => p.IsMatch(name));

    /// <summary>清点工作区当前状态。大小和修改时间都没变的文件直接沿用上一次快照的哈希。</summary>
    public static Snapshot Take(string root, Snapshot? previous, CancellationToken ct = default)
    {
        var snap = new Snapshot { Root = root, At = DateTime.UtcNow };
        if (!Directory.Exists(root)) return snap;
        var rules = LoadIgnore(root);
        long budget = 0;
        var stack = new Stack<string>(); stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos(); } catch { continue; }
            foreach (var e in entries)
            {
                if (IsIgnored(rules, e.Name)) continue;
                if (e is DirectoryInfo d)
                {
                    // Symbolic links and junctions are not descended, so link cycles cannot loop
                    // the walk.
                    if ((d.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(d.FullName);
                }
                else if (e is FileInfo f)
                {
                    // At 25,000 files the partial snapshot returns at once, marked Truncated, and
                    // remaining directories are never visited.
                    if (snap.Files.Count >= MaxFiles) { snap.Truncated = true; return snap; }
                    var rel = Rel(root, f.FullName);
                    long size, ticks;
                    try { size = f.Length; ticks = f.LastWriteTimeUtc.Ticks; } catch { continue; }
                    var entry = new SnapFile { Size = size, Ticks = ticks };
                    // Same size and write time reuse the old hash without reading; a hash that was
                    // absent before stays absent.
                    if (previous?.Files.TryGetValue(rel, out var old) == true && old.Size == size && old.Ticks == ticks)
                    {
                        entry.Hash = old.Hash;
                    }
                    else if (size <= MaxKeep && budget < Budget)
                    {
                        // Files over MaxKeep, files reached after the budget is spent, and
                        // unreadable files get no blob, so Restore lists them as skipped.
                        try { var content = File.ReadAllBytes(f.FullName); entry.Hash = Store(content); budget += content.Length; } catch { entry.Hash = null; }
                    }
                    snap.Files[rel] = entry;
                }
            }
        }
        return snap;
    }

    /// <summary>
    /// Keys use forward slashes, so src\a.cs is stored as src/a.cs.
    /// </summary>
    public static string Rel(string root, string full) => Path.GetRelativePath(root, full).Replace('\\', '/');

    /// <summary>
    /// Blobs are sharded by the first two hex characters, e.g. hash 3fa9… lives at
    /// blobs/3f/3fa9….gz.
    /// </summary>
    static string BlobPath(string hash) => Path.Combine(BlobDir, hash.Substring(0, 2), hash + ".gz");

    /// <summary>按内容哈希存入 blob 目录，先压缩再写盘；同样的内容已经存在就直接返回哈希。</summary>
    public static string Store(byte[] bytes)
    {
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var path = BlobPath(hash);
        if (File.Exists(path)) return hash;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a temp file and moving it keeps a partly written blob from appearing under its
        // final name; if a concurrent Store created it first, the move fails and the temp copy is
        // discarded.
        var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        using (var fs = File.Create(tmp))
        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
            gz.Write(bytes);
        try { File.Move(tmp, path, false); }
        catch (IOException) { File.Delete(tmp); }
        return hash;
    }

    public static byte[]? Load(string? hash)
    {
        if (hash == null) return null;
        var path = BlobPath(hash);
        if (!File.Exists(path)) return null;
        using var i = File.OpenRead(path);
        using var gz = new GZipStream(i, CompressionMode.Decompress);
        using var o = new MemoryStream();
        gz.CopyTo(o);
        return o.ToArray();
    }

    public static bool IsBinary(byte[] b)
    {
        // A NUL byte in the first 8000 bytes marks content as binary; an empty array counts as
        // text.
        int n = Math.Min(b.Length, 8000);
        for (int i = 0; i < n; i++)
            if (b[i] == 0) return true;
        return false;
    }

    public static string Text(byte[] b) =>
        Encoding.UTF8.GetString(b.AsSpan(b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0));

    /// <summary>两个快照的差异：modified / added / removed，一约定均用相对路径。</summary>
    public static List<FileChange> Compare(Snapshot a, Snapshot b)
    {
        var list = new List<FileChange>();
        // a is the earlier snapshot and b the later, so paths only in b are new and paths only in
        // a are deleted.
        foreach (var (path, cur) in b.Files)
        {
            if (!a.Files.TryGetValue(path, out var old)) { list.Add(New(path, "新建", null, cur)); continue; }
            // && binds tighter than ||, so a change in write time alone counts only when the old
            // entry has no hash.
            if (old.Size != cur.Size || old.Hash != cur.Hash || old.Hash == null && old.Ticks != cur.Ticks) list.Add(New(path, "修改", old, cur));
        }
        foreach (var (path, old) in a.Files)
            if (!b.Files.ContainsKey(path)) list.Add(New(path, "删除", old, null));
        return [.. list.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)];
    }

    static FileChange New(string p, string s, SnapFile? old, SnapFile? cur)
    {
        // When either side lacks stored bytes, no lines are counted and the final flag is set
        // instead.
        if (old is { Hash: null } || cur is { Hash: null }) return new FileChange(p, s, 0, 0, false, true);
        // A blob missing from disk loads as empty, so every line on the other side counts as added
        // or removed.
        byte[] o = old is null ? [] : Load(old.Hash) ?? [];
        byte[] n = cur is null ? [] : Load(cur.Hash) ?? [];
        if (IsBinary(o) || IsBinary(n))
            return new FileChange(p, s, 0, 0, true, false);
        var (added, removed) = LineDiff.Count(Text(o), Text(n));
        return new FileChange(p, s, added, removed, false, false);
    }

    /// <summary>读出一个路径某时刻的文本，差异查看要用的就是这个。二进制只返回 null 和标记，不强行塞进文本框看乱码。</summary>
    public static (string? Text, bool Binary, bool TooLarge) Content(Snapshot s, string path)
    {
        // A path absent from the snapshot reads as empty text, so a diff view shows a new or
        // deleted file against nothing.
        if (!s.Files.TryGetValue(path, out var e)) return ("", false, false);
        // No hash, or a hash whose blob is gone, reports the third flag with no text.
        if (e.Hash is null) return (null, false, true);
        var bytes = Load(e.Hash);
        if (bytes is null) return (null, false, true);
        return IsBinary(bytes) ? (null, true, false) : (Text(bytes), false, false);
    }

    /// <summary>把某个快照的内容恢复到工作区，返回成功条数和跳过的路径。没保存字节的文件会被跳过。</summary>
    public static (int Done, List<string> Skipped) Restore(Snapshot target, Snapshot now, IReadOnlyCollection<string>? only = null)
    {
        var skipped = new List<string>();
        int done = 0;
        // Files that appeared after the target was taken show up as new, so restoring them means
        // deleting them.
        foreach (var ch in Compare(target, now))
        {
            if (only != null && !only.Contains(ch.Path, StringComparer.OrdinalIgnoreCase)) continue;
            var full = Path.GetFullPath(Path.Combine(target.Root, ch.Path));
            // Entries whose resolved path does not start with the root are left alone.
            if (!full.StartsWith(Path.GetFullPath(target.Root), StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (ch.Status == "新建") { File.Delete(full); done++; continue; }
                // Modified and deleted paths both exist in target, so this lookup finds them.
                var bytes = Load(target.Files[ch.Path].Hash);
                if (bytes is null) { skipped.Add(ch.Path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllBytes(full, bytes); done++;
            }
            catch { skipped.Add(ch.Path); }
        }
        return (done, skipped);
    }

    /// <summary>整份快照写到磁盘，使程序退出后差异查看和撤回仍然可用。</summary>
    public static void Save(Snapshot s, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AppPaths.WriteAtomic(path, JsonSerializer.Serialize(s, _jso));
    }

    public static Snapshot? Read(string path)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path));
            if (s is null) return null;
            // Rebuilding the dictionary makes lookups ignore case; paths that collide under that
            // comparer throw, and Read returns null.
            s.Files = new Dictionary<string, SnapFile>(s.Files, StringComparer.OrdinalIgnoreCase);
            return s;
        }
        catch { return null; }
    }

    /// <summary>删掉任务目录下所有快照都不再引用的 blob。</summary>
    public static void Collect(string tasksDir)
    {
        try
        {
            // A snapshot must be saved under tasksDir before Collect runs, or its blobs count as
            // unreferenced and are deleted.
            var live = new HashSet<string>();
            foreach (var file in Directory.EnumerateFiles(tasksDir, "*.json", SearchOption.AllDirectories))
            {
                var s = Read(file);
                if (s is null) continue;
                foreach (var f in s.Files.Values)
                    if (f.Hash != null) live.Add(f.Hash);
            }
            if (!Directory.Exists(BlobDir)) return;
            foreach (var blob in Directory.EnumerateFiles(BlobDir, "*.gz", SearchOption.AllDirectories))
            {
                // Strips .gz to get the hash; leftover .tmp files do not match *.gz and are not
                // removed here.
                var hash = Path.GetFileNameWithoutExtension(blob);
                if (live.Contains(hash)) continue;
                try { File.Delete(blob); } catch { }
            }
        }
        catch { }
    }

    public static readonly HashSet<string> IgnoredDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", ".vs", ".vscode", ".idea", "node_modules", "bin", "obj", "dist",
        "build", "out", "target", "packages", ".venv", "venv", "__pycache__", ".pytest_cache", ".mypy_cache", ".gradle",
        ".next", ".nuxt", ".cache", "coverage", ".terraform", "vendor", "Pods", "DerivedData", ".dart_tool", ".angular"
    };

    static readonly JsonSerializerOptions _jso = new() { WriteIndented = false };

    private sealed record IgnoreRules(HashSet<string> Names, List<Regex> Patterns);
}
