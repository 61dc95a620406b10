using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Syrinix.Services;

public sealed partial class ModelPack
{
    /// <summary>
    /// Chunk indices map to fixed byte ranges, so a saved chunk map is only valid for this exact
    /// size; LoadFrom discards maps written with another.
    /// </summary>
    public const long ChunkSize = 32L << 20; // 32 MiB chunks
    readonly SettingsService Cfg;
    public ModelInfo Info { get; }
    public IReadOnlyList<ModelFile> Files { get; }
    // The files that are fetched from the server; bundled ones ship inside the app.
    public IReadOnlyList<ModelFile> DownloadFiles { get; }
    /// <summary>The directory that holds the pack's files, or null when none does.</summary>
    public string? ModelsDir { get; private set; }
    public bool Present => ModelsDir != null;
    public long TotalBytes => Files.Sum(f => f.Size);
    public long DownloadBytes => DownloadFiles.Sum(f => f.Size);

    public bool Downloading { get; private set; }
    // Written by the download threads and read by the UI on another, hence the Interlocked form.
    long DownloadDoneField;
    public long DownloadedBytes => Interlocked.Read(ref DownloadDoneField);
    public double BytesPerSecond { get; private set; }
    public ModelFile? CurrentFile { get; private set; }
    long CurrentFileDoneField;
    public long CurrentFileDone => Interlocked.Read(ref CurrentFileDoneField);
    public bool Verifying { get; private set; }
    public long VerifyDone { get; private set; }
    string DownloadStatusField = "";
    public string DownloadStatus { get => DownloadStatusField; private set => DownloadStatusField = value; }
    public string? DownloadError { get; private set; }
    public event Action? Changed;

    public ModelPack(SettingsService cfg, ModelInfo info, IReadOnlyList<ModelFile> files, string? baseUrl)
    {
        Cfg = cfg;
        Info = info;
        Files = files ?? info.Files;
        DownloadFiles = Files.Where(f => !f.Bundled).ToList();
        // A trailing slash is ensured so that appending a file name yields a path under the base.
        BaseUrl = baseUrl is { Length: > 0 } b ? (b.EndsWith('/') ? b : b + '/') : info.BaseUrl;
        Refresh();
    }

    readonly string BaseUrl;

    /// <summary>The URL one file downloads from. MODEL_DS_URL overrides the server; otherwise the file's own URL, falling back to joining the base.</summary>
    public string UrlOf(ModelFile f)
    {
        var v = Environment.GetEnvironmentVariable("MODEL_DS_URL");
        // Escaping keeps each file name a single path segment; a '/' in it becomes %2F.
        return v is { Length: > 0 }
            ? (v.EndsWith('/') ? v : v + '/') + Uri.EscapeDataString(f.Name)
            : f.Url is { Length: > 0 } own ? own : BaseUrl + Uri.EscapeDataString(f.Name);
    }

    // The dir qualifies only when every file DownloadFiles names is already there.
    bool Complete(string d) => DownloadFiles.All(f => f.Locate(d) != null);

    /// <summary>Re-survey the search directories for the model.</summary>
    public void Refresh()
    {
        // The first search directory holding every downloaded file wins, in the order SearchDirs
        // gives.
        ModelsDir = ModelManager.SearchDirs(Cfg).FirstOrDefault(d => Directory.Exists(d) && Complete(d));
        if (ModelsDir is { } d) WriteBundled(d); // failures are silent on purpose: Refresh() runs from the constructor
        Changed?.Invoke();
    }

    /// <summary>Copy the files the app carries as resources into <paramref name="dir"/>. The temp is written first and moved over the name.</summary>
    public void WriteBundled(string dir)
    {
        foreach (var f in Files.Where(f => f.Bundled))
        {
            var target = Path.Combine(dir, f.Name);
            try
            {
                // Only the length is checked, so a same-length file is kept without comparing its
                // content.
                if (File.Exists(target) && new FileInfo(target).Length == f.Size) continue;
                using var s = typeof(ModelPack).Assembly.GetManifestResourceStream("Syrinix.Bundled." + f.Name);
                if (s == null) continue;                                // no embedded copy
                using var o = new FileStream(target + ".part.complete", FileMode.Create, FileAccess.Write);
                s.CopyTo(o);
                // Closed before the move because an open write handle blocks the rename.
                o.Close();
                File.Move(target + ".part.complete", target, overwrite: true);
            }
            catch { }
        }
    }

    /// <summary>Was a full copy found somewhere other than the Models folder? It works, but pinning it there saves every future launch that scan.</summary>
    public bool Elsewhere => ModelsDir is { } d && !AppPaths.SameDir(d, Cfg.ModelFolder);

    public long MissingBytes()
    {
        var dir = ModelManager.DownloadDir(Cfg);
        // A file already in place contributes 0, and a partial contributes only its remainder.
        return DownloadFiles.Sum(f => f.Size - BytesOf(dir, f));
    }

    CancellationTokenSource? _cts;
    public void CancelDownload() => _cts?.Cancel();

    /// <summary>Clear a finished download's error line when the next one starts.</summary>
    public void ClearError() { DownloadError = null; DownloadStatus = ""; Changed?.Invoke(); }

    /// <summary>Bytes of files with a checksum that still have to be verified after they arrive.</summary>
    public long VerifyPendingBytes()
    {
        var dir = ModelManager.DownloadDir(Cfg);
        // Counts only checksummed files not yet in place, since those are the ones VerifyAsync
        // will still read.
        return DownloadFiles.Where(f => f.Sha256 is { Length: > 0 })
            .Where(f => f.Locate(dir) == null)
            .Sum(f => f.Size);
    }

    public async Task DownloadAsync()
    {
        var dir = ModelManager.DownloadDir(Cfg);
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Downloading = true;
        DownloadError = null;
        DownloadStatus = "";
        // Progress starts from what is already on disk, so a resumed download does not count from
        // zero.
        Interlocked.Exchange(ref DownloadDoneField, DownloadFiles.Sum(f => BytesOf(dir, f)));
        Verifying = false;
        Changed?.Invoke();

        // The timeout bounds each request up to its headers. The body reads of a chunk have their
        // own stall limit.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            foreach (var f in DownloadFiles)
            {
                ct.ThrowIfCancellationRequested();
                if (f.Locate(dir) != null) continue;
                var target = Path.Combine(dir, f.Name);
                await DownloadToFileAsync(http, f, target, ct);
            }
        }
        catch (OperationCanceledException) { DownloadStatus = "Cancelled"; }
        catch (Exception ex) when (ex is not OperationCanceledException) { DownloadError = ex.Message; }
        // Refresh re-surveys the folders, so a finished download turns the pack Present, and
        // raises Changed.
        finally { _cts.Dispose(); _cts = null; BytesPerSecond = 0; CurrentFile = null; Downloading = false; Refresh(); }
    }

    // Bytes of one file already on disk: the finished file, the chunk map of a partial, or the partial's length.
    static long BytesOf(string dir, ModelFile f)
    {
        var target = Path.Combine(dir, f.Name);
        if (f.Locate(dir) != null) return f.Size;
        // The map comes before the plain length because chunks are written at their offsets, so a
        // partial's length need not match what has actually arrived.
        var progress = ChunkProgress.LoadFrom(target + ".part.chunks", f);
        if (progress != null) return progress.DoneBytes;
        if (!File.Exists(target + ".part")) return 0;
        return Math.Min(new FileInfo(target + ".part").Length, f.Size);
    }

    async Task DownloadToFileAsync(HttpClient client, ModelFile f, string destPath, CancellationToken cancel)
    {
        var part = destPath + ".part";
        CurrentFile = f;
        if (!await ChunkedDownloadAsync(client, f, part, cancel))
            await StreamFileAsync(client, f, part, cancel);
        if (new FileInfo(part).Length != f.Size)
            throw new IOException($"{f.Display} — the transfer finished short of its size");
        // Verification runs before the move, so a file that fails its checksum never appears under
        // its final name.
        await VerifyAsync(f, part, cancel);
        File.Move(part, destPath, true);
        File.Delete(part + ".chunks");
    }

    // Single-connection fallback when the server does not serve ranges: resumes by appending to the partial.
    async Task StreamFileAsync(HttpClient client, ModelFile f, string path, CancellationToken cancel)
    {
        long have = File.Exists(path) ? new FileInfo(path).Length : 0;
        // BytesOf caps an oversized partial at f.Size, so that amount is taken back when the
        // partial is discarded.
        if (have > f.Size)
        {
            File.Delete(path);
            Interlocked.Add(ref DownloadDoneField, -f.Size);
            have = 0;
        }
        Interlocked.Exchange(ref CurrentFileDoneField, have);
        if (have >= f.Size) return;

        using var req = new HttpRequestMessage(HttpMethod.Get, UrlOf(f));
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
        // The server ignored the Range and is sending the whole file. The counted bytes are taken
        // back and the partial is recreated rather than appended to.
        if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
        {
            Interlocked.Add(ref DownloadDoneField, -have);
            Interlocked.Exchange(ref CurrentFileDoneField, 0);
            have = 0;
        }
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(cancel);
        await using var dst = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        var buffer = new byte[1 << 20];
        var sw = Stopwatch.StartNew();
        long sinceSample = 0;
        DownloadStatus = "Downloading " + f.Display;
        int n;
        while ((n = await src.ReadAsync(buffer, cancel)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), cancel);
            Interlocked.Add(ref DownloadDoneField, n);
            Interlocked.Add(ref CurrentFileDoneField, n);
            sinceSample += n;
            if (sw.ElapsedMilliseconds >= 500)
            {
                var rate = sinceSample * 1000d / sw.ElapsedMilliseconds;
                // Smooths the speed, with the first sample taken as is. From 10 MB/s, a 20 MB/s
                // sample gives 13 MB/s.
                BytesPerSecond = BytesPerSecond == 0d ? rate : BytesPerSecond * 0.7 + 0.3 * rate;
                sinceSample = 0;
                sw.Restart();
                Changed?.Invoke();
            }
        }
    }

    async Task VerifyAsync(ModelFile f, string path, CancellationToken cancel)
    {
        // A file with no listed checksum is accepted on its size alone.
        if (f.Sha256 is not { Length: > 0 }) return;
        DownloadStatus = "Verifying " + f.Display;
        Verifying = true;
        VerifyDone = 0;
        Changed?.Invoke();
        string hash;
        await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[4 << 20];
            var sw = Stopwatch.StartNew();
            int n;
            while ((n = await fs.ReadAsync(buffer, cancel)) > 0)
            {
                sha.AppendData(buffer, 0, n);
                VerifyDone += n;
                if (sw.ElapsedMilliseconds >= 500)
                {
                    sw.Restart();
                    Changed?.Invoke();
                }
            }
            hash = Convert.ToHexString(sha.GetHashAndReset());
        }
        Verifying = false;
        // ToHexString yields uppercase, so the listed hash may use either case.
        if (!hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            File.Delete(path + ".chunks");
            // The whole file comes off the progress total, so the next attempt starts this file
            // from zero.
            Interlocked.Add(ref DownloadDoneField, -f.Size);
            throw new IOException(f.Display + " failed its checksum and was deleted");
        }
    }

    int ActiveConnectionCount;
    public int ActiveConnections => Volatile.Read(ref ActiveConnectionCount); // sampled cross-thread for display.

    // Ranged download over DownloadConnections parallel connections into the partial, resumable
    // through the chunk map beside it; false when the server does not serve ranges.
    async Task<bool> ChunkedDownloadAsync(HttpClient client, ModelFile f, string part, CancellationToken cancel)
    {
        var mapPath = part + ".chunks";
        var progress = ChunkProgress.LoadFrom(mapPath, f);
        if (!await ProbeRangeAsync(client, f, cancel))
        {
            // A partial written in chunks is no prefix the stream could append to, so it goes.
            if (progress != null)
            {
                File.Delete(part);
                File.Delete(mapPath);
                Interlocked.Add(ref DownloadDoneField, -progress.DoneBytes);
            }
            return false;
        }
        // BytesOf counted the map, else the partial's capped length; only whole chunks of a
        // partial without a map (the stream fallback's, written from byte 0) are kept, and an
        // oversized one is discarded as StreamFileAsync does.
        long length = File.Exists(part) ? new FileInfo(part).Length : 0;
        long counted = progress?.DoneBytes ?? Math.Min(length, f.Size);
        progress ??= ChunkProgress.CreateForBytes(f, length <= f.Size ? length : 0);
        Interlocked.Add(ref DownloadDoneField, progress.DoneBytes - counted);
        Interlocked.Exchange(ref CurrentFileDoneField, progress.DoneBytes);
        // The map is saved before the partial is sized, so a full-length partial never stands
        // without one and BytesOf never reads its length as bytes received.
        progress.Save(mapPath);
        DownloadStatus = "Downloading " + f.Display;
        Changed?.Invoke();

        using var handle = File.OpenHandle(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, FileOptions.Asynchronous);
        RandomAccess.SetLength(handle, f.Size);
        var pending = new Queue<int>(Enumerable.Range(0, progress.Count).Where(i => !progress.Done[i]));
        var sw = Stopwatch.StartNew();
        long sinceSample = 0;
        void OnBytes(int n)
        {
            Interlocked.Add(ref DownloadDoneField, n);
            Interlocked.Add(ref CurrentFileDoneField, n);
            lock (sw)
            {
                sinceSample += n;
                if (sw.ElapsedMilliseconds < 500) return;
                var rate = sinceSample * 1000d / sw.ElapsedMilliseconds;
                BytesPerSecond = BytesPerSecond == 0d ? rate : BytesPerSecond * 0.7 + 0.3 * rate;
                sinceSample = 0;
                sw.Restart();
            }
            Changed?.Invoke();
        }

        // The first chunk that fails for good stops the other connections and is rethrown.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        Exception? failed = null;
        async Task Connection()
        {
            var buffer = new byte[1 << 20];
            Interlocked.Increment(ref ActiveConnectionCount);
            try
            {
                while (true)
                {
                    int i;
                    lock (pending) { if (!pending.TryDequeue(out i)) return; }
                    // A transfer fault (IOException, HTTP error) fails only this attempt of the
                    // chunk; a refusal (InvalidDataException) fails the download at once.
                    for (int attempt = 1; ; attempt++)
                    {
                        long got = 0;
                        try
                        {
                            await DownloadChunkAsync(client, f, handle, i, buffer, n => { got += n; OnBytes(n); }, stop.Token);
                            break;
                        }
                        catch (Exception ex) when (attempt < 3 && (ex is IOException or HttpRequestException) && !stop.IsCancellationRequested)
                        {
                            // The bytes of the failed attempt are fetched again, so they come off.
                            Interlocked.Add(ref DownloadDoneField, -got);
                            Interlocked.Add(ref CurrentFileDoneField, -got);
                            await Task.Delay(TimeSpan.FromSeconds(attempt), stop.Token);
                        }
                    }
                    lock (progress) { progress.Done[i] = true; progress.Save(mapPath); }
                }
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested)
            {
                Interlocked.CompareExchange(ref failed, ex, null);
                stop.Cancel();
            }
            finally { Interlocked.Decrement(ref ActiveConnectionCount); }
        }
        int connections = Math.Min(Math.Max(Cfg.Value.DownloadConnections, 1), pending.Count);
        await Task.WhenAll(Enumerable.Range(0, connections).Select(_ => Task.Run(Connection)));
        if (failed != null) ExceptionDispatchInfo.Throw(failed);
        return true;
    }

    // Fetches one chunk into its place in the partial file; a read that stalls for 30 s fails the chunk.
    async Task DownloadChunkAsync(HttpClient client, ModelFile f, SafeFileHandle handle, int chunkIndex, byte[] buffer, Action<int> onBytes, CancellationToken cancel)
    {
        // The int index is widened to long before multiplying, so offsets past 2 GiB cannot
        // overflow. Chunk 3 covers bytes 100,663,296 to 134,217,727, and the last chunk ends at
        // f.Size - 1.
        long start = chunkIndex * ChunkSize;
        long end = Math.Min(f.Size, start + ChunkSize) - 1;
        using var req = new HttpRequestMessage(HttpMethod.Get, UrlOf(f));
        req.Headers.Range = new RangeHeaderValue(start, end);
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
        var code = (int)resp.StatusCode;
        // Client errors are raised as InvalidDataException rather than the IOException used for
        // transfer faults, so the two can be told apart.
        if (code >= 400 && code < 500)
            throw new InvalidDataException($"{f.Display} was refused: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        resp.EnsureSuccessStatusCode();
        // A 200 here would carry the whole file from byte 0, which would land at this chunk's
        // offset.
        if (resp.StatusCode != HttpStatusCode.PartialContent)
            throw new IOException(f.Display + " — the server ignored the range request");
        await using var src = await resp.Content.ReadAsStreamAsync(cancel);
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        long pos = start;
        while (pos <= end)
        {
            // Re-armed before every read, so the 30 s counts from the last read rather than from
            // the start of the chunk.
            stall.CancelAfter(TimeSpan.FromSeconds(30));
            int n;
            try
            {
                // Never asks for more than the chunk's remaining bytes, so extra data from the
                // server cannot spill into the next chunk's range.
                n = await src.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, end - pos + 1)), stall.Token);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                throw new IOException(f.Display + " — the connection stalled");
            }
            if (n == 0)
                throw new IOException(f.Display + " — the connection closed before the chunk was complete");
            // Positional writes keep no shared file position, so several chunks can write through
            // one handle concurrently.
            await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, n), pos, cancel);
            pos += n;
            onBytes(n);
        }
    }

    // Asks for the first byte: true when the server serves ranges, false when it sends the whole file.
    async Task<bool> ProbeRangeAsync(HttpClient client, ModelFile f, CancellationToken cancel)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, UrlOf(f));
        req.Headers.Range = new RangeHeaderValue(0, 0);
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
        var code = (int)resp.StatusCode;
        if (code >= 400 && code < 500)
            throw new InvalidDataException($"{f.Display} was refused: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        resp.EnsureSuccessStatusCode();
        if (resp.StatusCode != HttpStatusCode.PartialContent) return false;
        // Compares the file size the server reports against the listing before any chunk is
        // fetched.
        if (resp.Content.Headers.ContentRange?.Length is long total && total != f.Size)
            throw new InvalidDataException($"{f.Display} is {total:N0} bytes on the server, but the listing says {f.Size:N0} bytes");
        return true;
    }

    // Which chunks of a partial file are finished, kept beside it as a small JSON file.
    sealed class ChunkProgress
    {
        public required long Size { get; init; }
        public required bool[] Done { get; init; }
        public int Count => Done.Length;

        public long DoneBytes
        {
            get
            {
                long sum = 0;
                for (int i = 0; i < Done.Length; i++)
                    if (Done[i]) sum += Math.Min(ChunkSize, Size - i * ChunkSize);
                return sum;
            }
        }

        /// <summary>
        /// Rounds up: a 100 MiB file gives 4 chunks, the last one 4 MiB. A zero-size file gives 0
        /// chunks.
        /// </summary>
        static int ChunkCountOf(long size) => (int)((size + ChunkSize - 1) / ChunkSize);

        public static ChunkProgress CreateForBytes(ModelFile f, long have)
        {
            var done = new bool[ChunkCountOf(f.Size)];
            for (int i = 0; i < done.Length; i++)
                done[i] = Math.Min(f.Size, (i + 1) * ChunkSize) <= have;
            return new ChunkProgress { Size = f.Size, Done = done };
        }

        public static ChunkProgress? LoadFrom(string path, ModelFile f)
        {
            try
            {
                // A map whose partial file is gone describes nothing and is ignored.
                if (!File.Exists(path) || !File.Exists(path.Substring(0, path.Length - ".chunks".Length))) return null;
                var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
                if (root.GetProperty("size").GetInt64() != f.Size || root.GetProperty("chunkSize").GetInt64() != ChunkSize) return null;
                var bits = Convert.FromBase64String(root.GetProperty("done").GetString() ?? "");
                var done = new bool[ChunkCountOf(f.Size)];
                for (int i = 0; i < done.Length; i++)
                    done[i] = i / 8 < bits.Length && (bits[i / 8] & 1 << i % 8) != 0;
                return new ChunkProgress { Size = f.Size, Done = done };
            }
            catch { return null; }
        }

        public void Save(string path)
        {
            // Rounded up to whole bytes: 5 chunks take 1 byte, 9 take 2.
            var bits = new byte[(Done.Length + 7) / 8];
            for (int i = 0; i < Done.Length; i++)
                if (Done[i]) bits[i / 8] |= (byte)(1 << i % 8);
            try
            {
                var json = new JsonObject { ["size"] = Size, ["chunkSize"] = ChunkSize, ["done"] = Convert.ToBase64String(bits) };
                AppPaths.WriteAtomic(path, json.ToJsonString());
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(Path.Combine(AppPaths.LogsDir, "download.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} progress {path}: {ex}\r\n");
                }
                catch { }
            }
        }
    }
}
