using System.Text;
using System.Threading.Channels;
using Syrinix.Engine;
using Syrinix.Services;

namespace Syrinix.Services.Knowledge;

/// <summary>Your own documents as a source of truth. Import files → parse → chunk → embed → store →
/// search by meaning + keywords (hybrid, reciprocal-rank-fused) → hand the model numbered excerpts
/// with citations. Needs only the local embedding model.</summary>
public sealed partial class KnowledgeService : IDisposable
{
    public const string Off   = "";
    public const string All   = "all";
    public const long MaxFileBytes = 300L * 1024 * 1024;

    /// <summary>Vector similarity a hit needs: within <see cref="NearTopicSlack"/> of the best
    /// candidate, but never below <see cref="NearTopicFloor"/>.</summary>
    private const double NearTopicFloor = 0.3, NearTopicSlack = 0.25;
    private const int    FinalHits = 48, Candidates = 40;

    public KnowledgeStore? Store { get; }
    public string? StoreError    { get; }
    public bool    Available     => StoreError is null;
    public bool CanSearch => Available && modelManager.Embedding.Present && engineHost.IsReady && engineHost.EmbedStatus != "disabled";

    // ── indexing progress UI reads ──
    public long?   IndexingDoc    { get; private set; }
    public int     IndexingDone   { get; private set; }
    public int     IndexingTotal  { get; private set; }
    public string  IndexingPhase  { get; private set; } = "";
    public string? WaitingFor     { get; private set; }

    private readonly EngineHost engineHost;
    private readonly EngineClient engineClient;
    private readonly ModelManager modelManager;
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Starts at zero. Extra Releases only cause extra passes, because each pass re-queries the
    /// store.
    /// </summary>
    private readonly SemaphoreSlim work = new(0);
    private bool resumeStarted;
    public event Action? Changed;

    public KnowledgeService(EngineHost engine, EngineClient client, ModelManager models)
    {
        engineHost = engine; engineClient = client; modelManager = models;
        // If the store cannot open, no worker starts and no engine events are handled. Available
        // is false, and every Store! below assumes this path was not taken.
        try { Store = new KnowledgeStore(); } catch (Exception e) { Store = null; StoreError = e.Message; return; }

        engine.Changed += OnEngineChanged;
        _ = Task.Run(WorkerAsync);
    }

    private void OnEngineChanged()
    {
        // Wakes the worker when the engine comes up. Clearing the flag lets the warm-up run again
        // after the next start.
        if (engineHost.IsReady) work.Release(); else resumeStarted = false;
        // Warm-up happens only for GPU embedding and only when something is already indexed.
        if (engineHost.IsReady && !resumeStarted && engineHost.EmbedStatus == "gpu" && Store!.Stats().Chunks > 0)
        {
            resumeStarted = true; _ = Task.Run(WarmUpEmbeddingAsync);
        }
    }
    public bool EmbeddingInstalled => modelManager.Embedding.Present;

    /// <summary>Files are copied into the library and embedded in the background once the engine is
    /// ready; the call itself returns at once, the Documents panel shows progress.</summary>
    public ImportResult Import(IEnumerable<string> paths, long collectionId)
    {
        int added = 0, skipped = 0;
        var messages = new List<string>();
        foreach (var path in paths.SelectMany(ExpandPath))
        {
            var fi = new FileInfo(path);
            if (!DocumentParser.Supported(path)) { skipped++; continue; }
            // MaxFileBytes >> 20 is 300, so the message says "300 MB".
            if (fi.Length > MaxFileBytes) { skipped++; messages.Add(fi.Name + " — larger than " + (MaxFileBytes >> 20) + " MB"); continue; }

            // Duplicates are judged by name and byte length within one collection only.
            if (Store!.HasFile(collectionId, fi.Name, fi.Length)) { skipped++; messages.Add(fi.Name + " — already in this library"); continue; }
            // The 8-character GUID prefix keeps two imports with the same name from overwriting
            // each other.
            var stored = Path.Combine(Store!.FilesDir, Guid.NewGuid().ToString("N")[..8] + "-" + fi.Name);

            try { File.Copy(path, stored); } catch (Exception e) { skipped++; messages.Add(fi.Name + " — " + e.Message); continue; }

            Store.AddDocument(collectionId, fi.Name, DocumentParser.KindOf(path), fi.Length, stored, sourcePath: path);
            added++;
        }
        if (added > 0) work.Release();
        Changed?.Invoke();
        return new ImportResult(added, skipped, messages);
    }

    private static IEnumerable<string> ExpandPath(string path)
    {
        if (File.Exists(path)) return new[] { path };
        if (!Directory.Exists(path)) return Array.Empty<string>();
        try
        {
            // The filters match substrings of the whole path, so any folder whose name contains
            // ".cache" or "node_modules" is skipped.
            return Directory.EnumerateFiles(path, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                            .Where(f => !Path.GetFileName(f).StartsWith('.') && !f.Contains(".cache") && !f.Contains("node_modules"));
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>A browser upload arrives as a stream, not a file on disk — it is copied into the vault
    /// the same way, so parsing and embedding are identical afterwards. <paramref name="size"/> is the
    /// size the client declared.</summary>
    public async Task<string?> ImportStreamAsync(string name, Stream data, long size, long collectionId)
    {
        // Keeps only the last path segment of the client's name, so the stored file stays inside
        // FilesDir.
        name = Path.GetFileName(name);
        name = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        if (!DocumentParser.Supported(name))                                            return name + " — not a supported file type";
        if (size > MaxFileBytes)                                                        return name + " — larger than " + (MaxFileBytes >> 20) + " MB";
        if (Store!.HasFile(collectionId, name, size))                                  return name + " — already in this library";

        var stored = Path.Combine(Store.FilesDir, Guid.NewGuid().ToString("N")[..8] + "-" + name);
        long written;
        await using (var output = File.Create(stored))
            written = await CopyUpToAsync(data, output, MaxFileBytes, cts.Token);
        // The declared size is only a first check. The bytes actually read decide, and an
        // oversized partial copy is removed.
        if (written > MaxFileBytes)
        {
            try { File.Delete(stored); } catch { }
            return name + " — larger than " + (MaxFileBytes >> 20) + " MB";
        }

        Store.AddDocument(collectionId, name, DocumentParser.KindOf(name), size, stored, sourcePath: null);
        work.Release();
        Changed?.Invoke();
        return null;
    }

    /// <summary>Copies at most <paramref name="limit"/> bytes; returns a count above the limit as soon as
    /// the source turns out to be longer.</summary>
    private static async Task<long> CopyUpToAsync(Stream source, Stream destination, long limit, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            // Returns before writing the read that crosses the limit, so the file never holds more
            // than limit bytes.
            if (total > limit) return total;
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        return total;
    }

    /// <summary>Indexes pending documents one at a time, oldest first. While the embedding model or the
    /// engine is not available it waits and reports what it is waiting for.</summary>
    private async Task WorkerAsync()
    {
        while (!cts.IsCancellationRequested)
        {
            // The same document is picked again on every pass until its status leaves "pending".
            if (Store!.Documents(status: "pending").OrderBy(d => d.Id).FirstOrDefault() is not { } doc)
            {
                WaitingFor = null;
                // The timeout makes the loop re-check for pending documents even without a
                // Release. ContinueWith absorbs the cancellation exception so the while condition
                // ends the loop.
                await work.WaitAsync(TimeSpan.FromSeconds(10), cts.Token).ContinueWith(_ => { });
                continue;
            }

            var blocked = !modelManager.Embedding.Present ? "download the embedding model on the Local AI page so documents can be searched"
                        : !engineHost.IsReady           ? "start the AI on the Local AI page so it can turn the text into searchable vectors"
                        : engineHost.EmbedStatus == "disabled" ? "vector search is turned off in settings"
                        : null;
            if (blocked is not null)
            {
                if (WaitingFor != blocked) { WaitingFor = blocked; Changed?.Invoke(); }
                await work.WaitAsync(TimeSpan.FromSeconds(3), cts.Token).ContinueWith(_ => { });
                continue;
            }
            WaitingFor = null;

            await IndexAsync(doc);
        }
    }

    public void Reindex(long docId)
    {
        Store!.ClearChunks(docId);
        Store.SetStatus(docId, "pending");
        work.Release();
        Changed?.Invoke();
    }

    public void Delete(long docId)
    {
        Store!.DeleteDocument(docId);
        Changed?.Invoke();
    }
    public void DeleteCollection(long id) { Store!.DeleteCollection(id); Changed?.Invoke(); }
    public void Notify() => Changed?.Invoke();

    /// <summary>Loads the embedding model once the engine is up, so the first search does not wait for it.</summary>
    private async Task WarmUpEmbeddingAsync()
    {
        try { await engineClient.EmbedAsync(["warm-up"], query: true, cts.Token); }
        catch { }
    }

    /// <summary>
    /// "c:42" gives 42. All, Off and anything malformed give null.
    /// </summary>
    public static long? CollectionOf(string scope) => scope.StartsWith("c:") && long.TryParse(scope[2..], out var id) ? id : null;
    /// <summary>The scope that searches one collection, as the Knowledge page and remote access write it.</summary>
    public static string CollectionScope(long id) => "c:" + id;

    public string ScopeName(string scope)
    {
        if (scope == All) return "all documents";
        if (CollectionOf(scope) is { } id) return Store!.Collections().FirstOrDefault(c => c.Id == id)?.Name ?? "a library";
        return "nothing";
    }

    /// <summary>Hybrid retrieval: vector similarity and keyword search, merged by reciprocal rank so
    /// neither dominates — a rare exact term still scores, a paraphrase still scores.</summary>
    public async Task<List<RagHit>> SearchAsync(string query, string scope, int limit, CancellationToken ct)
    {
        var collection = CollectionOf(scope);
        var q = (await engineClient.EmbedAsync([query], query: true, ct))[0];
        var vector  = Store!.VectorSearch(q, Candidates, collection);
        var keyword = Store.KeywordSearch(query, Candidates, collection);

        const int k = 60;
        var fused = new Dictionary<long, double>();
        // Reciprocal rank fusion: rank i in a list adds 1/(k+i+1). A chunk ranked first in both
        // lists gets 2/61 ≈ 0.0328, while a first place in one list alone gets 1/61 ≈ 0.0164. So
        // agreement between the two searches outranks a single top hit.
        for (var i = 0; i < vector.Count; i++) fused[vector[i].id]  = fused.GetValueOrDefault(vector[i].id)  + 1.0 / (k + i + 1);
        for (var i = 0; i < keyword.Count; i++) fused[keyword[i]]    = fused.GetValueOrDefault(keyword[i])    + 1.0 / (k + i + 1);

        // Vector hits carry a distance; keyword-only hits get their similarity from the stored vectors.
        var cos = vector.ToDictionary(v => v.id, v => 1 - v.Item2);
        var missing = fused.Keys.Where(id => !cos.ContainsKey(id)).ToList();
        // Only keyword-only ids are looked up here. An id whose vector is not returned stays out
        // of cos and later counts as 0.
        foreach (var (id, stored) in Store.Vectors(missing)) cos[id] = Dot(q, stored);

        // Example: a best similarity of 0.8 gives a floor of 0.55. A best of 0.4 gives 0.15, which
        // is raised to the 0.3 floor. With no similarities at all the floor is 0.3.
        var vFloor = Math.Max(NearTopicFloor, (cos.Count > 0 ? cos.Values.Max() : 0) - NearTopicSlack);

        // Ids without a similarity default to 0 and always fall below the floor, so they are
        // dropped before ranking.
        var chosen = fused.Where(kv => cos.GetValueOrDefault(kv.Key) >= vFloor)
                          .OrderByDescending(kv => kv.Value).Take(limit).ToList();
        var meta = Store.Chunks(chosen.Select(kv => kv.Key));
        // Chunks whose metadata is not found are skipped, so fewer than limit hits can come back.
        return chosen.Where(kv => meta.ContainsKey(kv.Key))
                     .Select(kv => { var (c, d) = meta[kv.Key]; return new RagHit(c.Id, d, c.Location, c.Heading, c.Text, cos[kv.Key], kv.Value); })
                     .ToList();
    }

    /// <summary>
    /// Only the shorter length is summed, so vectors of unequal size do not throw.
    /// </summary>
    private static double Dot(float[] a, float[] b) { var s = 0d; for (var i = 0; i < Math.Min(a.Length, b.Length); i++) s += a[i] * b[i]; return s; }

    public sealed record ImportResult(int Added, int Skipped, List<string> Messages);

    /// <summary>Builds the block the chat prompt receives and the numbered references that appear
    /// under the answer.</summary>
    public static (string block, List<SourceRef> sources) BuildPrompt(string question, IReadOnlyList<RagHit> hits, int budgetTokens)
    {
        var (block, sources) = BuildExcerpts(hits, budgetTokens, 1);
        // With no excerpts the question goes out unchanged, without the citation instructions.
        if (sources.Count == 0) return (question, sources);

        var prompt = "Answer the question below using ONLY the document excerpts that follow.\n" +
                     "Every sentence of the answer must end with one or more bracketed source numbers, e.g. \"… uses two leads [2]\" or \"… [3,5]\".\n" +
                     "If the excerpts do not contain the answer, say that plainly and name what is missing instead of guessing.\n" +
                     "Prefer the excerpts' wording when quoting a figure or a recommendation.\n\n" +
                     "--- DOCUMENT EXCERPTS ---\n" + block.Trim() + "\n--- END EXCERPTS ---\n\n" +
                     "Question: " + question;
        return (prompt, sources);
    }

    /// <summary>One pass through the excerpts that fit the budget: each is numbered and labelled with its
    /// document, location and heading so the answer can cite it; the first excerpt is always kept.</summary>
    public static (string block, List<SourceRef> sources) BuildExcerpts(IReadOnlyList<RagHit> hits, int budgetTokens, int firstIndex = 1)
    {
        var sources = new List<SourceRef>();
        var block = new StringBuilder();
        int used = 0;
        foreach (var h in hits)
        {
            var name    = h.Doc.Name + (h.Location.Length > 0 ? ", " + h.Location : "") + (h.Heading.Length > 0 ? " — " + h.Heading : "");
            // Numbering starts at firstIndex, so a later call can continue the [n] sequence.
            var excerpt = "[" + (firstIndex + sources.Count) + "] " + name + ":\n" + h.Text.Trim() + "\n\n";
            var cost    = Chunker.EstimateTokens(excerpt);
            // The budget can stop the loop only once one excerpt is in. Example: with a budget of
            // 500 and a first excerpt costing 700, that excerpt is kept and the loop stops at the
            // next one.
            if (used + cost > budgetTokens && sources.Count > 0) break;
            used += cost;
            block.Append(excerpt);
            sources.Add(new SourceRef
            {
                Index = firstIndex + sources.Count, DocId = h.Doc.Id, Name = h.Doc.Name,
                Location = h.Location, Path = h.Doc.StoredPath,
                Similarity = Math.Round(h.Similarity, 3),
                Snippet = h.Text.Length > 280 ? h.Text[..280].TrimEnd() + "…" : h.Text
            });
        }
        return (block.ToString().TrimEnd(), sources);
    }

    public void Dispose() { cts.Cancel(); Store?.Dispose(); }
}
