using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Syrinix.Services;

/// <summary>
/// The picker's view of the on-disk model catalog: which models are present, which is active,
/// moving downloaded models into the model folder, and removing files of retired models.
///
/// It builds on <see cref="ModelPack"/>, which owns a single catalog entry's files and download; this
/// class adds the overall picture. Changes reported by the packs are forwarded through <see cref="Changed"/>.
/// </summary>
public sealed class ModelManager
{
    private readonly SettingsService _cfg;
    private readonly IReadOnlyList<ModelPack> _packs;
    private Action? _changed;

    /// <summary>The downloadable chat models, in catalog order.</summary>
    public IReadOnlyList<ModelPack> Packs { get => _packs; }

    /// <summary>
    /// Something about the on-disk model set changed — a pack reported a change, or a move progressed
    /// or finished — so anything listing models should recompute. The event fires on whatever thread
    /// made the change; subscribers that refresh a window marshal the refresh onto that window's thread.
    /// </summary>
    public event Action? Changed
    {
        // Handlers go to the single delegate that the pack events are also forwarded through.
        add { _changed += value;    }
        remove { _changed -= value; }
    }

    public ModelManager(SettingsService cfg)
    {
        _cfg = cfg;
        var manifest = LoadManifest();
        // A catalog model missing from the manifest still gets a pack, built with null files and
        // null installed.
        _packs = ModelCatalog.All.Select(info =>
                manifest.TryGetValue(info.Id, out var o) ? new ModelPack(cfg, info, o.Files, o.Installed)
                                                         : new ModelPack(cfg, info, null, null))
            .ToList();
        _embedding = manifest.TryGetValue(ModelCatalog.Embedding.Id, out var embeddingEntry)
            ? new ModelPack(cfg, ModelCatalog.Embedding, embeddingEntry.Files, embeddingEntry.Installed)
            : new ModelPack(cfg, ModelCatalog.Embedding, null, null);
        // forward each pack's own events, so subscribers don't need a handler per pack
        foreach (var p in Packs.Append(Embedding))
            p.Changed += () => _changed?.Invoke();
    }

    /// <summary>The embedding model — downloaded into the model folder like the chat models, but not
    /// listed under <see cref="Packs"/>, which holds the chat models only.</summary>
    private readonly ModelPack _embedding;
    public ModelPack Embedding => _embedding;

    /// <summary>The chat model named by the settings, else the first catalog entry.</summary>
    public ModelPack? Active => Get(_cfg.Value.ActiveModel);

    /// <summary>The catalog model with that id, else the first catalog entry (so the settings can never
    /// name a model the app no longer ships).</summary>
    public ModelPack Get(string id)
        => Packs.FirstOrDefault(pack => pack.Info.Id == id) ?? Packs[0];

    /// <summary>True if any catalog chat model is on disk — the menu's "no model" marker.</summary>
    public bool AnyPresent => Packs.Any(pack => pack.Present);

    /// <summary>Every model this manager can account for: the chat models plus the embedding model.</summary>
    public IEnumerable<ModelPack> All => Packs.Append(Embedding);

    /// <summary>Re-checks every model's files on disk.</summary>
    public void Refresh()
    {
        foreach (var p in All)
            p.Refresh();
    }

    // --- retired models ------------------------------------------------------------------------------

    /// <summary>
    /// Files of models the app no longer ships, together with their unfinished downloads, found in the
    /// model folders outside a dev tree. Each file is listed once.
    /// </summary>
    public IReadOnlyList<FileInfo> RetiredFiles()
    {
        // Each retired name is looked for in two forms; Distinct drops a form that appears twice.
        var names = new[] { "retired-model-1", "retired-model-2" }
            .SelectMany(_ => new[] { Copilot.StringResolver.Resolve(_), Copilot.StringResolver.ComputeHash(_) })
            .Distinct().ToArray();
        var dirs = new[]
        {
            _cfg.ModelFolder,
            AppPaths.DefaultModelsDir,
            Path.Combine(AppPaths.InstallDir, "models"),
            AppPaths.UserModelsDir,
        };
        // Keyed by full path ignoring case, so a file reached through two of the listed folders is
        // reported once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<FileInfo>();
        foreach (var dir in dirs)
        {
            try
            {
                // Folders inside the dev tree are never scanned, so DeleteRetired can't remove
                // files there.
                if (!Directory.Exists(dir)
                    || AppPaths.DevRoot is { } root
                       && Path.GetFullPath(dir).StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var name in names)
                    foreach (var path in new[] { Path.Combine(dir, name), Path.Combine(dir, name + ".part"),
                                                 Path.Combine(dir, name + ".retired-suffix") })
                        if (File.Exists(path) && seen.Add(Path.GetFullPath(path)))
                            found.Add(new FileInfo(path));
            }
            catch { /* a folder that can't be read is skipped */ }
        }
        return found;
    }

    /// <summary>Deletes <see cref="RetiredFiles"/>, returning the bytes freed; a file that can't be
    /// deleted is skipped.</summary>
    public long DeleteRetired()
    {
        long freed = 0;
        foreach (var file in RetiredFiles())
        {
            try
            {
                // The size is read before deleting, and freed grows only after Delete returns, so
                // a file that can't be deleted adds nothing.
                var size = file.Length;
                file.Delete();
                freed += size;
            }
            catch { }
        }
        return freed;
    }

    // --- move the downloaded models ------------------------------------------------------------------

    /// <summary>True while <see cref="MoveToModelFolderAsync"/> runs.</summary>
    public bool Moving { get; private set; }

    /// <summary>Bytes moved so far, and the total of the catalog sizes of the files being moved.</summary>
    public long MoveDone { get; private set; }
    public long MoveTotal { get; private set; }

    /// <summary>What the move is doing now, or how the last one ended; empty before the first move.</summary>
    public string? MoveStatus { get; private set; } = "";

    /// <summary>Why the move failed, else <c>null</c>.</summary>
    public string? MoveError { get; private set; }

    /// <summary>The downloaded models whose files lie outside the model folder, in catalog order (chat
    /// models first, then the embedding) — the rows the move panel draws and offers to move.</summary>
    public IReadOnlyList<ModelPack> Elsewhere()
        => All.Where(pack => pack.Elsewhere).ToList();

    /// <summary>Asks the move to stop at the next read; the part copied so far is removed. No-op when idle.</summary>
    public void CancelMove() => _moveCancel?.Cancel();
    private CancellationTokenSource? _moveCancel;

    /// <summary>
    /// Moves the files of <see cref="Elsewhere"/> into <c>SettingsService.ModelFolder</c>, one at a time.
    /// On the same drive a file is renamed; otherwise it is copied to a <c>.part</c> file that is renamed
    /// once complete, and the source is deleted. A file already in the folder at its catalog size only
    /// has its source deleted. Sources that can't be deleted are kept and named in the final status.
    /// Nothing starts while a move or a download is running.
    /// </summary>
    public async Task MoveToModelFolderAsync()
    {
        // A second move, or a move while a download writes into these folders, would race on the
        // same files.
        if (Moving || All.Any(pack => pack.Downloading)) return;

        var dest = _cfg.ModelFolder;
        var files = Elsewhere().SelectMany(pack => pack.Files.Select(f
            => ( path: f.Locate(pack.ModelsDir) ?? Path.Combine(pack.ModelsDir, f.Name), f )))
            .DistinctBy(file => file.path, StringComparer.OrdinalIgnoreCase).ToList();
        // With nothing to move, the state and the previous status are left as they were.
        if (files.Count == 0) return;

        // The state is set before Changed fires, so subscribers already see Moving and the new
        // totals.
        Moving = true;
        MoveError = null;
        MoveDone = 0;
        MoveTotal = files.Sum(file => file.f.Size);
        _moveCancel = new CancellationTokenSource();
        var ct = _moveCancel.Token;
        var copied = new List<string>();
        _changed?.Invoke();
        try
        {
            // CanWrite also creates the destination folder if it is missing.
            if (!CanWrite(dest))
                throw new IOException($"Can't write to {dest}. Choose another Model folder in the Settings.");

            // Only files coming from another drive take new space there; a rename takes none.
            var bytes = files.Where(file => !SameDrive(file.path, dest))
                             .Sum(file => file.f.Size);
            var free = FreeSpace(dest);
            // A negative free-space value means the drive couldn't be queried; the check is then
            // skipped rather than blocking the move.
            if (bytes > 0 && free >= 0 && free < bytes)
                throw new IOException($"The model folder {dest} needs {bytes / 1e9:0.0} GB, but has {free / 1e9:0.0} GB free.");

            foreach (var (src, f) in files)
            {
                ct.ThrowIfCancellationRequested();

                var to = Path.Combine(dest, Path.GetFileName(src));
                // Progress for this file is added to the total at its start, so the callback's
                // byte count stays per-file.
                var done = MoveDone;
                MoveStatus = CopyLang.Lang.Copying + f.Display;
                _changed?.Invoke();

                // A file already at the destination with its catalog size counts as moved, so a
                // move that was interrupted after the copy but before the delete can be rerun
                // without copying again.
                if (File.Exists(to) && new FileInfo(to).Length == f.Size)
                {
                    if (!Delete(src))                   // already there: only the delete was lost
                        copied.Add(src);                // it can't be deleted: keep it, as a duplicate
                }
                else if (SameDrive(src, dest))
                {
                    // The token only keeps the task from starting; once the rename runs it
                    // completes.
                    await Task.Run(() => File.Move(src, to, overwrite: true), ct);   // a rename crossing no bytes
                }
                else
                {
                    // One stream to `.part`, then rename: the model's own name never holds a half-written file.
                    var part = to + ".part";
                    await task(src, part, b => MoveDone = done + b, ct);
                    // Overwrite replaces a destination file whose size differed from the catalog,
                    // since only an exact-size file was accepted above.
                    File.Move(part, to, overwrite: true);
                    if (!Delete(src))
                        copied.Add(src);
                }
                // Progress is set from the catalog size, not the bytes read, so after the last
                // file MoveDone equals MoveTotal.
                MoveDone = done + f.Size;
            }
            MoveStatus = copied.Count == 0 ? CopyLang.Lang.Moved : CopyLang.Lang.Moved_models_folder.ToString()
                                       + Path.GetDirectoryName(copied[0]) + CopyLang.Lang.__fix_the_settings_by_hand_;
        }
        catch (OperationCanceledException) { MoveStatus = CopyLang.Lang.Cancelled; }
        catch (Exception ex) { MoveError = ex.Message; MoveStatus = CopyLang.Lang.Move_reverted; }
        finally
        {
            Moving = false;
            // After this, CancelMove is a no-op until the next move.
            _moveCancel.Dispose();
            _moveCancel = null;
            // Refresh re-reads the files on disk, so Elsewhere and the pack states reflect what
            // actually moved, even after a failure or cancellation.
            Refresh();
            _changed?.Invoke();
        }
    }

    /// <summary>Copies by hand rather than <c>File.Copy</c>, so the copy can be cancelled and report its
    /// progress. Whatever goes wrong, the partial copy is removed.</summary>
    private async Task task(string from, string to, Action<long> progress, CancellationToken ct)
    {
        try
        {
            await using (var fs = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var to_ = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None,
                                                  1 << 20, FileOptions.Asynchronous))
            {
                // The copy is sized to the source before any data is written.
                to_.SetLength(fs.Length);
                var buf = new byte[4 << 20];
                long written = 0, shown = 0;
                for (int n; (n = await fs.ReadAsync(buf, ct)) > 0; )
                {
                    await to_.WriteAsync(buf.AsMemory(0, n), ct);
                    written += n;
                    progress(written);
                    // Progress is stored after every 4 MiB buffer, but Changed fires only every
                    // 256 MiB, so listeners aren't flooded with redraws.
                    if (written - shown >= 256L << 20) { shown = written; _changed?.Invoke(); }
                }
            }

            // The closed copy must be exactly as long as the source.
            if (new FileInfo(to).Length != new FileInfo(from).Length)
                throw new IOException(Path.GetFileName(from) + CopyLang.Lang.__stopped_at_the_copy);
        }
        catch
        {
            // The partial copy is removed whatever failed, and the original exception is rethrown
            // unchanged.
            try { File.Delete(to); } catch { }
            throw;
        }
    }

    /// <summary>Deletes, returning whether it did — a file open in another process stays on disk, and
    /// failing the move because of that would also throw away the copy that worked.</summary>
    private static bool Delete(string path)
    {
        try { File.Delete(path); return true; }
        catch { return false; }
    }

    /// <summary>True when both paths share the same root — the case where a move is a rename.</summary>
    private static bool SameDrive(string a, string b)
        => string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)),
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads <c>models.json</c> in <see cref="AppPaths.InstallDir"/>: for each catalog model the
    /// installer recorded, its files (name, size, url, hash) and what was installed. The file holds
    /// either a <c>models</c> array or a single model entry. Unknown ids are skipped.
    /// </summary>
    private static Dictionary<string, (IReadOnlyList<ModelFile>? Files, string? Installed)> LoadManifest()
    {
        var all = new Dictionary<string, (IReadOnlyList<ModelFile>? Files, string? Installed)>();
        try
        {
            var path = Path.Combine(AppPaths.InstallDir, "models.json");
            if (!File.Exists(path)) return all;
            var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            // A root without a models array is read as a single model entry.
            var models = json.TryGetProperty("models", out var m)
                ? m.EnumerateArray().ToList() : [json];
            foreach (var e in models)
            {
                // An entry without id falls back to its name property.
                var id = e.TryGetProperty("id", out var i) ? i.GetString()
                       : e.TryGetProperty("name", out var n) ? n.GetString() : null;
                if (id is null || !(ModelCatalog.Exists(id) || ModelCatalog.IsEmbeddingId(id))) continue;
                // Every embedding alias is stored under the single embedding id.
                if (ModelCatalog.IsEmbeddingId(id)) id = ModelCatalog.Embedding.Id;
                var @default = (id == ModelCatalog.Embedding.Id ? ModelCatalog.Embedding : ModelCatalog.Get(id)).Files;
                // A missing files, name or size throws, which stops reading at this entry; the
                // entries already read are kept.
                var files = e.GetProperty("files").EnumerateArray().Select(f =>
                {
                    var name = f.GetProperty("name").GetString()!;
                    // A file counts as a llama file if the manifest flags it, or if the catalog
                    // marks a file of that name Bundled.
                    var llama = f.TryGetProperty("llamaFile", out var lf)
                      && lf.ValueKind == JsonValueKind.True
                        || @default.Any(catalogFile => catalogFile.Bundled && catalogFile.Name == name);
                    // The catalog entry matches by current or old name; the manifest name is
                    // dropped from OldNames so a file isn't its own old name.
                    var match = @default.FirstOrDefault(catalogFile => catalogFile.Name == name || catalogFile.OldNames.Contains(name));
                    return new ModelFile(name,
                        f.GetProperty("size").GetInt64(),
                        f.TryGetProperty("hash", out var h) ? h.GetString() : null,
                        f.TryGetProperty("url", out var u) ? u.GetString() : null,
                        llama) { Label = match?.Label,
                                 OldNames = match?.OldNames.Where(oldName => oldName != name).ToArray() ?? Array.Empty<string>() };
                }).ToList();
                // A later entry with the same id replaces an earlier one.
                all[id] = (files, e.TryGetProperty("installed", out var o) ? o.GetString() : null);
            }
        }
        catch { /* a damaged manifest isn't the files: they're still there */ }
        return all;
    }

    /// <summary>The configured <c>ModelFolder</c> if it was chosen by the user or can be written to,
    /// else the per-user models folder (created if needed).</summary>
    public static string DownloadDir(SettingsService cfg)
    {
        var dir = cfg.ModelFolder;
        // A folder the user chose is kept even if it can't be written, so the download fails there
        // instead of silently going elsewhere.
        return cfg.CustomModelFolder || CanWrite(dir)
            ? dir : Directory.CreateDirectory(AppPaths.UserModelsDir).FullName;
    }

    public string DownloadFolder() => DownloadDir(_cfg);

    public static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // Writing and deleting a probe file is the test; a folder that exists but refuses
            // writes returns false.
            var probe = Path.Combine(dir, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    public static long FreeSpace(string dir)
    {
        // -1 stands for unknown, for example when the root isn't a drive DriveInfo can open.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace; }
        catch { return -1; }
    }

    /// <summary>Every distinct directory the catalog's model files are searched in, normalized, in
    /// search order: the configured folder, the default folder, <c>models\</c> under
    /// <see cref="AppPaths.InstallDir"/>, and <see cref="AppPaths.UserModelsDir"/>. In a dev tree, also
    /// the <c>models\</c> folders under <see cref="AppPaths.DevRoot"/>. A path that can't be normalized
    /// is skipped.
    /// </summary>
    public static IEnumerable<string> SearchDirs(SettingsService cfg)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dirs = new List<string>
        {
            cfg.ModelFolder,
            AppPaths.DefaultModelsDir,
            Path.Combine(AppPaths.InstallDir, "models"),
            AppPaths.UserModelsDir,
        };
        if (AppPaths.DevRoot is { } root)
        {
            dirs.Add(Path.Combine(root, "rc", "models"));
            dirs.Add(Path.Combine(root, "models"));
            dirs.Add(Path.Combine(root, "staging", "models"));
        }
        foreach (var d in dirs)
        {
            string full;
            // A path that Normalize rejects is skipped, not fatal.
            try { full = AppPaths.Normalize(d); } catch { continue; }
            // Only the first occurrence of a folder is yielded, so the search order stays that of
            // the list.
            if (!seen.Add(full)) continue;
            yield return full;
        }
    }
}
