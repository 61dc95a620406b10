/*
 * Backs a Blazor page that lists knowledge-base collections and their documents, imports files
 * through native pickers or drag-and-drop, and runs search over the indexed text. Change events
 * from three services are merged through a one-shot timer, which reloads the cached collections,
 * documents and stats from Knowledge.Store on the render thread. Drops come in from JavaScript:
 * after a render the page hands its drop element and a .NET reference to aiDrop.attach. Script
 * then calls DropFile once per file and DropDone at the end, and these two calls share a pair of
 * counters. Dispose undoes the subscriptions and frees the timer and the reference.
 */
using System.Diagnostics;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syrinix.Components;

namespace Syrinix.Pages;

/// <summary>The Knowledge base: import local files / folders into a chosen collection, index them,
/// and search by meaning.</summary>
public partial class KnowledgePage : ComponentBase, IDisposable
{
    [Inject]
    private IJSRuntime JS { get; set; }

    [Inject]
    private UiState Ui { get; set; }

    [Inject]
    private EngineHost Engine { get; set; }

    [Inject]
    private ModelManager Models { get; set; }

    [Inject]
    private KnowledgeService Knowledge { get; set; }
    /// <summary>
    /// Uses the dialog filter format of label and pattern pairs separated by "|", with ";" between
    /// patterns; the last pair matches any file.
    /// </summary>
    private const string ImportFilter =
        "Documents and images|*.pdf;*.docx;*.pptx;*.xlsx;*.epub;*.html;*.htm;*.txt;*.md;*.markdown;*.csv;*.json;*.xml;"
        + "*.rtf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;"
        + "*.py;*.cs;*.js;*.ts;*.java;*.cpp;*.c;*.h;*.go;*.rs;*.sql;*.yaml;*.yml;*.log|All files|*.*";
    /// <summary>
    /// The same handler goes on all three services, and Dispose must remove all three. Refresh
    /// fills the lists before the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        Knowledge.Changed += OnChanged;
        Engine.Changed += OnChanged;
        Models.Changed += OnChanged;
        Refresh();
    }

    /// <summary>
    /// This runs after every render, not only the first, so attach is called again each time the
    /// drop element exists; selfRef is created once and reused.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Knowledge.Available && dropRef.Context is not null)
        {
            selfRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("aiDrop.attach", dropRef, selfRef);
        }
    }
    private List<Collection> collections = [];
    private List<KDocument> docs = [];
    private (int Docs, int Chunks, long DiskBytes) stats;
    /// <summary>The collection the doc list is filtered to; null = all collections.</summary>
    private long? activeCollection;
    /// <summary>
    /// search starts as an empty string so the Trim in RunSearch never sees null.
    /// </summary>
    private string search = "", searchError;
    /// <summary>
    /// hits stays null before the first search and after a failed one.
    /// </summary>
    private List<RagHit> hits;
    private long searchMs;
    private bool searching;
    /// <summary>
    /// Counts for the current drop, added up across DropFile calls and reset by DropDone.
    /// </summary>
    private int dropShown, dropFailed;
    private ElementReference dropRef, newCollectionInput;
    private DotNetObjectReference<KnowledgePage> selfRef;

    // Change notifications are coalesced; re-rendering on every one would be wasteful.
    private System.Threading.Timer pulse;

    /// <summary>
    /// The first event starts a timer that fires once after 250 ms (period Infinite); later events
    /// in that window find pulse set and do nothing, so a burst of ten events gives one refresh.
    /// </summary>
    private void OnChanged()
    {
        pulse ??= new System.Threading.Timer(OnPulse, null, 250, Timeout.Infinite);
    }

    /// <summary>
    /// Runs on a thread-pool thread; clearing pulse lets the next event open a new window, and
    /// InvokeAsync moves the refresh and re-render onto the component's context.
    /// </summary>
    private void OnPulse(object _)
    {
        pulse?.Dispose();
        pulse = null;
        InvokeAsync(() => { Refresh(); StateHasChanged(); });
    }

    private void Refresh()
    {
        if (!Knowledge.Available)
            return;
        collections = Knowledge.Store.Collections();
        // A filter pointing at a deleted collection is dropped before documents are queried, so
        // the list falls back to all collections.
        if (activeCollection is long id && collections.All(c => c.Id != id))
            activeCollection = null; // the one filtered to no longer exists
        docs = Knowledge.Store.Documents(activeCollection, null);
        stats = Knowledge.Store.Stats();
    }
    /// <summary>Where a freshly imported file lands: the collection currently being viewed, else the first one.</summary>
    private long TargetCollection
        => activeCollection ?? collections.FirstOrDefault()?.Id ?? 1;
    /// <summary>
    /// An id missing from the cached list gives an empty name.
    /// </summary>
    private string CollectionName(long id) => collections.FirstOrDefault(c => c.Id == id)?.Name ?? "";
    private void SelectCollection(long? id)
    {
        activeCollection = id;
        Refresh();
    }

    /// <summary>Delete a collection and every document filed into it. An empty collection is deleted without
    /// asking for confirmation.</summary>
    private async Task DeleteCollectionAsync(long id)
    {
        // The lookup uses the list from the last refresh, so an id not in it is ignored.
        var c = collections.FirstOrDefault(c => c.Id == id);
        if (c is null)
            return;
        if (c.Documents > 0 && !await MainWindow.ConfirmAsync($"Delete “{c.Name}” and its {c.Documents} imported "
                                                              + "documents? This can’t be undone."))
            return;
        Knowledge.DeleteCollection(id);
        // The filter is cleared because the deleted collection may have been the one being viewed.
        activeCollection = null;
        Refresh();
    }
    /// <summary>Native multi-select file picker. Returns Windows paths; we import those directly.</summary>
    private async Task ChooseFilesAsync()
    {
        // A null result counts as nothing chosen; TargetCollection falls back to id 1 when no
        // collections are loaded.
        var paths = await MainWindow.PickFilesAsync(ImportFilter);
        if (paths is not null)
            Import(Knowledge.Import(paths, TargetCollection));
    }

    private async Task ChooseFolderAsync()
    {
        var f = await MainWindow.PickFolderAsync("Import from folder", null);
        // The folder takes the same Import path as single files, as a one-element array.
        if (f is not null)
            Import(Knowledge.Import([f], TargetCollection));
    }

    /// <summary>
    /// With 2 added and 5 messages, this shows "Imported 2 documents." and then the first three
    /// messages plus " (+2 more)"; the already-imported notice appears only when nothing was added,
    /// nothing was reported and something was skipped.
    /// </summary>
    private void Import(KnowledgeService.ImportResult r)
    {
        Refresh();
        if (r.Added > 0)
            Ui.Notify($"Imported {r.Added} document{(r.Added == 1 ? "" : "s")}.");
        if (r.Messages.Count > 0)
            Ui.Notify(string.Join(Text.ListSeparator, r.Messages.Take(3)) + (r.Messages.Count > 3 ? $" (+{r.Messages.Count - 3} more)" : ""));
        else if (r.Added == 0 && r.Skipped > 0)
            Ui.Notify(Text.AlreadyImportedEverything);
    }

    // A native drop hands us real Streams, one call per file, each capped to 300 MB.
    [JSInvokable]
    public async Task DropFile(string name, long size, IJSStreamReference data)
    {
        // 300 MiB is 314,572,800 bytes; a larger stream throws here and is counted as a failure by
        // the catch.
        const long max = 300L * 1024 * 1024;
        try
        {
            await using var read = await data.OpenReadStreamAsync(max);
            var note = await Knowledge.ImportStreamAsync(name, read, size, TargetCollection);
            // A null note means the file was imported; any other note is shown and counted as a
            // failure.
            if (note is null) dropShown++; else { dropFailed++; Ui.Notify(note); }
        }
        catch (Exception e)
        {
            dropFailed++;
            Ui.Notify($"{name}: {e.Message}");
        }
        finally
        {
            // The script stream reference is released whether the import worked or not.
            await data.DisposeAsync();
        }
    }

    /// <summary>
    /// Failures were already reported one by one, so this sums up only the successes before
    /// resetting both counters.
    /// </summary>
    [JSInvokable]
    public Task DropDone() => InvokeAsync(() =>
    {
        if (dropShown > 0)
            Ui.Notify($"Imported {dropShown} document{(dropShown == 1 ? "" : "s")}.");
        dropShown = dropFailed = 0;
        Refresh();
        StateHasChanged();
    });

    private void OpenFiles() => Ui.Go(AppPage.Model);

    private void OpenDocs() => Ui.Go(AppPage.Model);

    /// <summary>The name being typed for a new collection; null while no collection is being added.</summary>
    private string newCollectionName;

    private void StartEmbedModel() => Ui.StartDownload(Models.Embedding);

    /// <summary>
    /// Setting an empty name shows the input; rendering and yielding first lets the element exist
    /// before aiFocus runs on it.
    /// </summary>
    private async Task StartNewCollectionAsync()
    {
        newCollectionName = "";
        StateHasChanged();
        await Task.Yield();
        await JS.InvokeVoidAsync("aiFocus", newCollectionInput);
    }

    /// <summary>
    /// Escape closes the input and then returns at the Enter check. Enter closes it too, ignores a
    /// blank name and rejects a name that differs only by case, such as "notes" against "Notes".
    /// </summary>
    private void NewCollectionKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
            newCollectionName = null;
        if (e.Key != "Enter")
            return;
        var name = newCollectionName?.Trim() ?? "";
        newCollectionName = null;
        if (name.Length == 0)
            return;
        if (collections.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            Ui.Notify(Text.CollectionAlreadyExists);
            return;
        }
        // The new collection becomes the viewed one, and Refresh reloads at once instead of
        // waiting for the timer.
        activeCollection = Knowledge.Store.AddCollection(name);
        Knowledge.Notify();
        Refresh();
    }

    private async Task SearchKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            await RunSearch();
    }

    /// <summary>
    /// The searching flag blocks a second run while one is pending; on failure the message is kept
    /// and hits are cleared, and searchMs covers failed runs too.
    /// </summary>
    private async Task RunSearch()
    {
        if (searching || search.Trim().Length == 0)
            return;
        searching = true;
        searchError = null;
        var sw = Stopwatch.StartNew();
        // Scope is the viewed collection's or "all", with at most 12 hits.
        try { hits = await Knowledge.SearchAsync(search.Trim(), activeCollection is long id ? KnowledgeService.CollectionScope(id) : "all", 12, CancellationToken.None); }
        catch (Exception e) { searchError = e.Message; hits = null; }
        searchMs = sw.ElapsedMilliseconds;
        searching = false;
    }

    private static void Open(string path)
    {
        // Only existing paths are opened, using the file's associated application.
        if (File.Exists(path))
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { /* not worth a dialog if the OS refuses */ }
        }
    }

    /// <summary>
    /// Any kind not listed here gets the generic file glyph.
    /// </summary>
    private static string Icon(string kind) => kind switch
    {
        Kinds.Pdf or Kinds.Word or Kinds.Text or Kinds.Epub => Glyph.Book,
        Kinds.Web => Glyph.Globe,
        Kinds.Sheet => Glyph.Table,
        Kinds.Picture => Glyph.Image,
        Kinds.Slides => Glyph.Layers,
        _ => Glyph.File
    };

    /// <summary>
    /// A single page or zero chunks adds nothing to the detail; a 512-byte file shows as 1 KB
    /// through Math.Max, and 2,621,440 bytes shows as 2.5 MB.
    /// </summary>
    private static string Detail(KDocument d)
    {
        var bits = new List<string>();
        if (d.Pages > 1)
            bits.Add(d.Kind switch
            {
                Kinds.Slides => $"{d.Pages} slides",
                Kinds.Sheet => $"{d.Pages} sheets",
                Kinds.Epub => $"{d.Pages} chapters",
                _ => $"{d.Pages} pages"
            });
        if (d.Chunks > 0)
            bits.Add(d.Chunks == 1 ? "1 passage" : $"{d.Chunks:n0} passages");
        bits.Add(d.Size < 1024 * 1024 ? $"{Math.Max(1, d.Size / 1024)} KB"
                                      : $"{d.Size / 1048576.0:0.0} MB");
        bits.Add(d.Added.ToString("yyyy-MM-dd"));
        return string.Join(" · ", bits);
    }

    /// <summary>
    /// Removes the handlers added in OnInitialized and releases the timer and the script reference.
    /// </summary>
    public void Dispose()
    {
        Knowledge.Changed -= OnChanged;
        Engine.Changed -= OnChanged;
        Models.Changed -= OnChanged;
        pulse?.Dispose();
        selfRef?.Dispose();
    }
}
