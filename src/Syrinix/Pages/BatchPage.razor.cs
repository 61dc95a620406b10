/*
 * Drives a batch page that loads a table of rows from picked files, a picked folder, pasted text
 * or dropped files, lets the user shape the per-row prompt spec, and renders the run's progress
 * and results. Every load goes through Parse, which builds a BatchTable on a worker thread and
 * hands it to Use, which resets paging, expansion and filter before giving the table to the
 * injected BatchJob. The spec lives on BatchJob.Spec; edits change it in place and then call Save,
 * so the job persists it and raises its change event. OnInitialized subscribes Busy to change
 * events from the job, the engine host and the license manager, and Dispose removes all three.
 * Busy turns each burst of events into one delayed repaint. BuildRenderTree is written by hand and
 * splits into a source card, a task card and a run card, each with its own range of sequence
 * numbers.
 */
using System.Globalization;
using System.IO;
using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Batch;
using Syrinix.Services.Refine;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using UiText = Assets.UiText;

namespace Syrinix.Pages;

public class BatchPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Results filter. Visible and the three filter buttons use only "All", "Done" and "Failed";
    /// any other value falls through to showing every row.
    /// </summary>
    private string filter = "All";
    /// <summary>
    /// Zero-based page of the results table. RenderResults clamps it back into range on each
    /// render, so narrowing the filter never leaves it past the last page.
    /// </summary>
    private int csvPage;
    /// <summary>
    /// With 250 visible rows this gives 3 pages, the last holding rows 201 to 250.
    /// </summary>
    private const int csvRowsPerPage = 100;
    /// <summary>
    /// Index of the row whose detail panel is open, compared with BatchRow.Index. Use resets it to
    /// -1 so no row of a newly loaded table opens by accident.
    /// </summary>
    private int expanded = -1;
    private bool _showPaste;
    private string _pasteText = "";
    /// <summary>
    /// True while Parse awaits its worker; the source card shows a loading line from it.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Passed negated as the second argument of BatchTable.ReadFile on every table-file read, so
    /// toggling it through TickInputs re-reads the current file.
    /// </summary>
    private bool includeInputs;
    /// <summary>
    /// Shown only in the no-table branch of the source card, so it disappears as soon as a table is
    /// loaded.
    /// </summary>
    private string? error;
    /// <summary>
    /// Drop zone element, captured only while no table is loaded; its Context stays null until that
    /// capture has run.
    /// </summary>
    private ElementReference tableInput;
    /// <summary>
    /// Created once and reused so script can call DropFile and DropDone on this instance; Dispose
    /// releases it.
    /// </summary>
    private DotNetObjectReference<BatchPage>? dropRef;
    /// <summary>
    /// Paths copied by DropFile during the current drop; DropDone drains the list.
    /// </summary>
    private readonly List<string> attachments = new();
    /// <summary>
    /// Folder shared by the files of one drop. DropDone sets it back to null so the next drop gets
    /// a fresh folder.
    /// </summary>
    private string? attachScratch;
    /// <summary>
    /// Filter strings alternate a label and a semicolon-separated list of wildcard patterns,
    /// separated by '|'.
    /// </summary>
    private const string pasteExt = "Spreadsheets and lists|*.csv;*.tsv;*.tab;*.txt;*.xlsx;*.xlsm|All files|*.*";
    private const string attachExt = "Documents and images|*.pdf;*.docx;*.pptx;*.xlsx;*.epub;*.html;*.htm;*.txt;*.md;*.markdown;*.csv;*.json;*.xml;*.rtf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.py;*.cs;*.js;*.ts;*.java;*.cpp;*.c;*.h;*.go;*.rs;*.sql;*.yaml;*.yml;*.log|All files|*.*";
    /// <summary>
    /// Pending repaint timer. Non-null means a repaint is already scheduled, so Busy does nothing
    /// further.
    /// </summary>
    private System.Threading.Timer? tick;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private LicenseManager License { get; set; } = null!;
    [Inject] private EngineHost Engine { get; set; } = null!;
    /// <summary>
    /// Holds the loaded table, the spec and the run counters; this page reads them on each render
    /// and changes them only through its members.
    /// </summary>
    [Inject] private BatchJob Runner { get; set; } = null!;

    /// <summary>
    /// Dispose removes exactly these three subscriptions. The same method group is used on both
    /// sides, so removal matches the handler that was added.
    /// </summary>
    protected override void OnInitialized()
    {
        Runner.AddChanged(Busy);
        Engine.Changed += Busy;
        License.AddStateChangedHandler(Busy);
    }

    /// <summary>
    /// Can be called from any thread. The first call in a quiet spell creates a timer due in 120
    /// ms, and later calls see tick set and return. For example, ten progress events within 120 ms
    /// give a single repaint.
    /// </summary>
    private void Busy()
    {
        // change notifications come in bursts; the timer coalesces a burst into one repaint
        tick ??= new System.Threading.Timer(_ =>
        {
            // The callback disposes and clears tick before repainting, so the next notification
            // after this point starts a new timer. The Timeout.Infinite period makes the timer
            // fire only once.
            tick?.Dispose();
            tick = null;
            // The timer callback runs on a thread-pool thread, so StateHasChanged is marshalled
            // through InvokeAsync onto the renderer's context.
            _ = InvokeAsync(StateHasChanged);
        }, null, 120, Timeout.Infinite);
    }

    /// <summary>
    /// Runs after every render. While no table is loaded and the drop zone exists, it calls a
    /// script function, named by UiText.Bdn(), with the element and this component's reference. It
    /// does so on every such render, so the drop zone is wired again after Clear brings it back.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Runner.Table is null && tableInput.Context is not null)
        {
            // One reference serves the whole component lifetime, however many times the drop zone
            // is rewired.
            dropRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync(UiText.Bdn(), tableInput, dropRef);
        }
    }

    /// <summary>
    /// A single pick whose lowercased extension is in BatchTable.TableExt is parsed as a table. Any
    /// other pick, including several table files, is loaded as a set of files labelled with the
    /// count, for example "3 files".
    /// </summary>
    private async Task OpenFiles()
    {
        string[]? paths = await MainWindow.PickFilesAsync(UiText.Bdo());
        if (paths == null || paths.Length <= 0) return;
        if (paths.Length == 1 && BatchTable.TableExt.Contains(Path.GetExtension(paths[0]).ToLowerInvariant()))
            await Parse(() => BatchTable.ReadFile(paths[0], !includeInputs));
        else
            await Parse(() => BatchTable.FromFiles(paths, paths.Length + " files"));
    }

    private async Task OpenFolder()
    {
        // A null folder means nothing was chosen and nothing changes.
        string? folder = await MainWindow.PickFolderAsync(UiText.gF(), null);
        if (folder == null) return;
        await Parse(() =>
        {
            // Trailing backslashes are trimmed, so "D:\Data\" gives "Data". When the picked folder
            // is a drive root, GetFileName yields an empty name and the full path becomes the
            // label instead.
            string name = Path.GetFileName(folder.TrimEnd('\\'));
            return BatchTable.FromFiles(new[] { folder }, !string.IsNullOrEmpty(name) ? name : folder);
        });
    }

    /// <summary>
    /// Unlike OpenFiles, even a single spreadsheet goes through FromFiles here, so it is taken as
    /// one file rather than parsed into rows. The label is the file name for one pick, or "N files"
    /// for several.
    /// </summary>
    private async Task AttachFiles()
    {
        string[]? paths = await MainWindow.PickFilesAsync(UiText.BdO());
        if (paths == null || paths.Length <= 0) return;
        await Parse(() => BatchTable.FromFiles(paths, paths.Length == 1 ? Path.GetFileName(paths[0]) : paths.Length + " files"));
    }

    /// <summary>
    /// Runs synchronously on the UI thread, unlike Parse. An empty result sets error and leaves the
    /// paste box open so the text can be edited; only a table with rows closes the box and loads.
    /// </summary>
    private void LoadPaste()
    {
        BatchTable table = BatchTable.FromPaste(_pasteText);
        if (table.Rows.Count == 0)
        {
            error = UiText.GO();
            return;
        }
        _showPaste = false;
        Use(table);
    }

    /// <summary>Reads a table off the UI thread; an empty result or a failure is shown as the error line.</summary>
    private async Task Parse(Func<BatchTable> load)
    {
        // The repaint comes before the await so the loading line shows while the worker parses.
        loading = true;
        error = null;
        StateHasChanged();
        try
        {
            // The load delegate runs on the thread pool, so a large spreadsheet or folder scan
            // does not block rendering.
            BatchTable table = await Task.Run(load);
            // A table with no rows is reported, not loaded. The message depends on whether Kind
            // equals UiText.GP().
            if (table.Rows.Count == 0)
                error = table.Kind == UiText.GP() ? UiText.Bdl() : UiText.BdL();
            else
                Use(table);
        }
        catch (Exception x)
        {
            // An IOException has its message wrapped between two fixed texts; any other exception
            // only gets a prefix.
            error = x is IOException ? UiText.Bdm() + x.Message + UiText.BdN() : UiText.BdM() + x.Message;
        }
        finally
        {
            // Reset in finally so a failed parse also clears the loading line. No repaint is made
            // here: callbacks repaint after their task completes, and DropDone repaints
            // explicitly.
            loading = false;
        }
    }

    /// <summary>
    /// Paging, expansion and filter describe the previous table. Without this reset, an expanded
    /// index of 7 would open row 7 of the new table, and an old page number would start past its
    /// end.
    /// </summary>
    private void Use(BatchTable table)
    {
        csvPage = 0;
        expanded = -1;
        filter = "All";
        Runner.SetTable(table);
    }

    private void Clear()
    {
        // With no table, the next render shows the drop zone again, and OnAfterRenderAsync rewires
        // it.
        Runner.ClearTable();
        error = null;
    }

    /// <summary>
    /// Stores the checkbox state and re-reads the current table from its SourcePath with the new
    /// setting. The checkbox is rendered only when SourcePath is set. The discard lets the handler
    /// return while the re-read runs.
    /// </summary>
    private void TickInputs(ChangeEventArgs e)
    {
        // Anything other than a boxed true, including null, counts as unticked.
        includeInputs = e.Value is bool on && on;
        string? path = Runner.Table?.SourcePath;
        if (path != null)
            _ = Parse(() => BatchTable.ReadFile(path, !includeInputs));
    }

    // Dropped files are copied into a scratch folder under %TEMP%\ZENBELIA\; DropDone then loads
    // them as one table, or as a set of files.
    [JSInvokable]
    public async Task DropFile(string name, long size, IJSStreamReference data)
    {
        // Each file is handled alone, so one failed copy does not stop the others of the same
        // drop.
        try
        {
            // files dropped together share one folder until DropDone takes them
            attachScratch ??= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ZENBELIA", Guid.NewGuid().ToString("N")[..8])).FullName;
            // Only the last segment of the supplied name is kept, so the copy lands directly in
            // the drop's scratch folder.
            string path = Path.Combine(attachScratch, Path.GetFileName(name));
            // 314572800 is 300 × 1024 × 1024. A larger stream fails here and lands in the catch
            // below.
            await using var src = await data.OpenReadStreamAsync(314572800);   // over 300 MB refused
            // The inner using closes the destination before the path is recorded, so the file is
            // complete when DropDone reads it.
            await using (var dst = File.Create(path))
            {
                await src.CopyToAsync(dst);
            }
            // Only files that were copied in full are recorded.
            attachments.Add(path);
        }
        catch (Exception x)
        {
            // Parse clears error when DropDone goes on to load the files that did arrive, so this
            // message stays visible only when every file of the drop failed.
            error = name + " could not be brought in: " + x.Message;
        }
    }

    [JSInvokable]
    public async Task DropDone()
    {
        // The list and folder are taken and reset before any await, so a drop that arrives while
        // parsing collects its own files in a new folder.
        List<string> found = attachments.ToList();
        attachments.Clear();
        attachScratch = null;
        if (found.Count == 0) { StateHasChanged(); return; }   // every drop failed
        // A single table file is parsed as a table, except ".txt", which is loaded through
        // FromFiles. This differs from OpenFiles, where a lone .txt picked from the dialog is read
        // as a table.
        if (found.Count == 1 && BatchTable.TableExt.Contains(Path.GetExtension(found[0]).ToLowerInvariant())
            && Path.GetExtension(found[0]).ToLowerInvariant() != ".txt")
            await Parse(() => BatchTable.ReadFile(found[0], !includeInputs));
        else
            await Parse(() => BatchTable.FromFiles(found, found.Count == 1 ? Path.GetFileName(found[0]) : found.Count + " files"));
        // Script-invoked methods do not repaint on their own the way EventCallbacks do, so the
        // result is rendered here.
        StateHasChanged();
    }

    private void Skip(string column)
    {
        // Toggles membership: Remove returns false when the column is absent, and then it is
        // added. Clicking the "Email" chip twice skips the column and then includes it again.
        if (!Runner.Spec.Skip.Remove(column)) Runner.Spec.Skip.Add(column);
        Save();
    }

    private void Template(BatchTemplate pick)
    {
        // Starts from the template's spec and carries over three settings from the current one.
        // Refine goes through Refiner.Clamp before it is kept.
        var spec = BatchJob.FromTemplate(pick);
        spec.Skip = Runner.Spec.Skip;   // keep the columns you're already skipping
        spec.Thinking = Runner.Spec.Thinking;
        spec.Refine = Refiner.Clamp(Runner.Spec.Refine);
        // The whole spec is replaced through SetSpec instead of being changed in place and passed
        // to Save.
        Runner.SetSpec(spec);
    }

    /// <summary>
    /// Persists first, then raises the job's change event, which reaches Busy on this page among
    /// any other subscribers.
    /// </summary>
    private void Save()
    {
        Runner.SaveSpec();
        Runner.NotifyChanged();
    }

    private void AddOutput()
    {
        // The button that calls this is disabled once 12 outputs exist or a run is active.
        Runner.Spec.Outputs.Add(new BatchOutput { Name = "" });
        Save();
    }

    private void RemoveOutput(BatchOutput o)
    {
        // The last remaining output is never removed; Save still runs, so the change event fires
        // either way.
        if (Runner.Spec.Outputs.Count > 1) Runner.Spec.Outputs.Remove(o);
        Save();
    }

    /// <summary>
    /// Maps the checkbox to a Refine of 1 or 0. The box shows as ticked for any Refine above 0, so
    /// a spec with Refine 3 shows ticked, unticking sets 0, and ticking again sets 1, not 3.
    /// </summary>
    private void Bump(ChangeEventArgs e) { Runner.Spec.Refine = e.Value is bool on && on ? 1 : 0; Save(); }
    private void TickThinking(ChangeEventArgs e) { Runner.Spec.Thinking = e.Value is bool on && on; Save(); }

    /// <summary>
    /// Bound through CreateBinder on the instruction box, so every change event writes the spec and
    /// saves it.
    /// </summary>
    private void SetInstruction(string value)
    {
        Runner.Spec.Instruction = value;
        Save();
    }

    /// <summary>The prompt as the first row will send it.</summary>
    private string Preview(BatchTable t)
    {
        // Callers render the preview only when the table has at least one row, so indexing row 0
        // has a row to read.
        var sample = t.Rows[0];
        // When Kind equals UiText.GP(), an extra fixed text follows the formatted row.
        string data = t.Kind == UiText.GP()
            ? BatchJob.FormatRowText(Runner.Spec, sample, t.Columns) + UiText.Gp()
            : BatchJob.FormatRowText(Runner.Spec, sample, t.Columns);
        // Assembled from fixed texts around the trimmed instruction, the row text and the output
        // spec from BuildOutputSpec, matching what BatchJob formats for each row.
        return UiText.GQ() + Runner.Spec.Instruction.Trim() + UiText.Gq() + data + UiText.GR() + BatchJob.BuildOutputSpec(Runner.Spec);
    }

    /// <summary>What's left, estimated from the average rate since the run started.</summary>
    private string Eta()
    {
        double rate = Runner.RowsPerSecond;
        // Rows neither done nor failed. With a total of 500, 180 done and 20 failed, 300 are left.
        int left = Runner.RunTotal - Runner.RunDone - Runner.RunFailed;
        // No rate yet, or nothing left, returns a fixed placeholder instead of dividing.
        if (rate <= 0 || left <= 0) return UiText.Gr();
        // 300 rows at 2.5 rows per second gives 120 seconds.
        double secs = left / rate;
        // Three ranges: 3600 seconds or more as fractional hours, 60 or more as whole minutes plus
        // seconds, and below that as seconds. The 120 seconds above give 2 minutes and 0 seconds,
        // since 120 / 60 is 2 and 120 % 60 is 0.
        return secs >= 3600 ? (secs / 3600).ToString(UiText.eg()) + UiText.GS()
            : secs >= 60 ? ((int)secs / 60) + UiText.Gs() + ((int)secs % 60).ToString(UiText.GT()) + UiText.Gt()
            : secs.ToString(UiText.Cc()) + UiText.Gt();
    }

    private void ResetResults() { Runner.ResetRows(); }

    // === results: filter, page, review, export ===================================

    private void SetFilter(string f) { filter = f; csvPage = 0; }

    /// <summary>
    /// Done and Failed compare each row's Status with a fixed UiText value; any other filter value
    /// shows every row.
    /// </summary>
    private IEnumerable<BatchRow> Visible(BatchTable t) => filter switch
    {
        "Done" => t.Rows.Where(r => r.Status == UiText.BP()),
        "Failed" => t.Rows.Where(r => r.Status == UiText.bo()),
        _ => t.Rows,
    };

    /// <summary>
    /// Picks at most three input column indexes to show beside the outputs in the results table,
    /// scanning from the left. When Kind equals UiText.GP(), the skip list is ignored and only the
    /// column equal to UiText.GU() is left out. Otherwise skipped columns are left out. With
    /// columns A to E and B skipped, this gives 0, 2 and 3.
    /// </summary>
    private List<int> Reviewed(BatchTable t)
    {
        var idx = new List<int>();
        for (int i = 0; i < t.Columns.Count && idx.Count < 3; i++)
            if (t.Kind != UiText.GP() || t.Columns[i] != UiText.GU())
                if (t.Kind == UiText.GP() || !Runner.Spec.Skip.Contains(t.Columns[i]))
                    idx.Add(i);
        return idx;
    }

    /// <summary>Cells are often multi-line model output; a row is one line, cut short and flattened onto one
    /// line - the full text is one click away in the expanded panel.</summary>
    private static string Snip(string s, int n = 90)
    {
        // Both characters are replaced separately, so "a\r\nb" becomes "a  b" with two spaces.
        s = s.Replace('\n', ' ').Replace('\r', ' ');
        // A 100-character cell with n at 90 returns its first 90 characters plus the ellipsis, 91
        // in all.
        return s.Length <= n ? s : s[..n] + "…";
    }

    /// <summary>
    /// Tooltip for the status dot. A done row gets "·" when it came from a preview run and "✓"
    /// otherwise. A failed row gets a prefix plus its error. Two more texts cover the remaining
    /// statuses.
    /// </summary>
    private static string Mark(BatchRow r)
    {
        if (r.Status == UiText.BP()) return r.Preview ? "·" : "✓";
        if (r.Status == UiText.bo()) return UiText.Gv() + r.Error;
        if (r.Status == UiText.BM()) return UiText.GW();
        return UiText.Gw();
    }

    /// <summary>
    /// "sales.csv" gives "sales-results"; with no table the name is "results-results".
    /// </summary>
    private string ExportName => Path.GetFileNameWithoutExtension(Runner.Table?.Name ?? "results") + "-results";

    private async Task ExportXlsx()
    {
        // The dialog may still save under either extension. The callback picks the bytes by the
        // chosen extension: anything other than ".csv" becomes a workbook.
        var (names, rows, numeric) = Runner.BuildExportTable(false);
        string? path = await MainWindow.SaveBytesAsync(ExportName + ".xlsx", UiText.Bdk(),
            ext => ext != ".csv" ? BatchTable.ToXlsx(names, rows, numeric, UiText.Bdh()) : BatchTable.ToCsv(names, rows));
        // A null path gives no notice; otherwise the saved file name is shown for 4200 ms.
        if (path != null)
            Ui.Notify(UiText.BdK() + Path.GetFileName(path), UiText.cd(), 4200);
    }

    private async Task ExportCsv()
    {
        var (names, rows, numeric) = Runner.BuildExportTable(false);
        // Mirrors ExportXlsx with CSV as the default: anything other than ".xlsx" is written as
        // CSV.
        string? path = await MainWindow.SaveBytesAsync(ExportName + ".csv", UiText.Bdj(),
            ext => ext != ".xlsx" ? BatchTable.ToCsv(names, rows) : BatchTable.ToXlsx(names, rows, numeric, UiText.Bdh()));
        if (path != null)
            Ui.Notify(UiText.BdK() + Path.GetFileName(path), UiText.cd(), 4200);
    }

    public void Dispose()
    {
        // Removes the three subscriptions made in OnInitialized. Disposing tick drops a repaint
        // that has not fired yet.
        Runner.RemoveChanged(Busy);
        Engine.Changed -= Busy;
        License.RemoveStateChangedHandler(Busy);
        tick?.Dispose();
        dropRef?.Dispose();
    }

    // === layout =====================================================================

    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        // Uses three sequence numbers, from sequence to sequence + 2. Callers skip ahead by three,
        // for example an icon at 24 followed by content at 27.
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, UiText.bY(), name);
        builder.AddComponentParameter(sequence + 2, UiText.bZ(), size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed for each code location and unique across this method and all the
    /// Render helpers. The source card uses 14 to 146, the task card 148 to 289, and the run card
    /// with its helpers 291 to 613. New frames need unused numbers in the matching range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.cL());
        builder.OpenElement(2, UiText.bR());
        builder.AddAttribute(3, UiText.br(), UiText.GY());
        builder.OpenElement(4, UiText.bR());
        builder.AddAttribute(5, UiText.br(), UiText.cM());
        builder.AddMarkupContent(6, UiText.Gy());
        builder.OpenComponent<Allowance>(7);
        // The allowance badge is tied to AppFeature.Batch, the same feature RenderStart checks for
        // limits.
        builder.AddComponentParameter(8, UiText.cN(), AppFeature.Batch);
        builder.AddComponentParameter(9, UiText.cn(), UiText.GZ());
        builder.AddComponentParameter(10, UiText.co(), UiText.bA());
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, UiText.cP());
        builder.OpenElement(12, UiText.bR());
        builder.AddAttribute(13, UiText.br(), UiText.cp());
        RenderSourceCard(builder);
        builder.AddMarkupContent(147, UiText.DK());
        RenderTaskCard(builder);
        builder.AddMarkupContent(290, UiText.DK());
        RenderRunCard(builder);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a header, then one of two bodies. With no table it shows the drop zone, the four
    /// source buttons, the optional paste box, the error and the loading line. With a table it
    /// shows its summary and the column chips.
    /// </summary>
    private void RenderSourceCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(14, UiText.cQ());
        builder.AddAttribute(15, UiText.br(), UiText.cq());
        builder.OpenElement(16, UiText.bR());
        builder.AddAttribute(17, UiText.br(), UiText.Gz());
        builder.AddMarkupContent(18, UiText.gA());
        builder.AddMarkupContent(19, UiText.ga());
        // The clear button appears only when a table is loaded and no run is active, so the table
        // under a run cannot be swapped out from here.
        if (Runner.Table != null && !Runner.Running)
        {
            builder.AddMarkupContent(20, UiText.gB());
            builder.OpenElement(21, UiText.bt());
            builder.AddAttribute(22, UiText.br(), UiText.DU());
            builder.AddAttribute(23, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            AddIcon(builder, 24, UiText.eR(), 14);
            builder.AddContent(27, UiText.gb());
            builder.CloseElement();
        }
        builder.CloseElement();

        BatchTable? table = Runner.Table;
        if (table == null)
        {
            builder.OpenElement(28, UiText.bR());
            builder.AddAttribute(29, UiText.br(), UiText.gC());
            // This capture sets the reference that OnAfterRenderAsync waits for before wiring the
            // drop zone.
            builder.AddElementReferenceCapture(30, el => tableInput = el);
            AddIcon(builder, 31, UiText.gc(), 22);
            builder.AddMarkupContent(34, UiText.Dd());
            builder.AddMarkupContent(35, UiText.gD());
            builder.CloseElement();
            builder.AddMarkupContent(36, UiText.cf());
            builder.OpenElement(37, UiText.bR());
            builder.AddAttribute(38, UiText.br(), UiText.cT());
            builder.AddAttribute(39, UiText.bX(), UiText.gd());
            builder.OpenElement(40, UiText.bt());
            builder.AddAttribute(41, UiText.br(), UiText.et());
            builder.AddAttribute(42, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenFiles));
            AddIcon(builder, 43, UiText.bA(), 16);
            builder.AddContent(46, UiText.gE());
            builder.CloseElement();
            builder.AddMarkupContent(47, UiText.Dd());
            builder.OpenElement(48, UiText.bt());
            builder.AddAttribute(49, UiText.br(), UiText.ft());
            builder.AddAttribute(50, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenFolder));
            AddIcon(builder, 51, UiText.ge(), 16);
            builder.AddContent(54, UiText.gF());
            builder.CloseElement();
            builder.AddMarkupContent(55, UiText.Dd());
            builder.OpenElement(56, UiText.bt());
            builder.AddAttribute(57, UiText.br(), UiText.ft());
            builder.AddAttribute(58, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, AttachFiles));
            AddIcon(builder, 59, UiText.gf(), 16);
            builder.AddContent(62, UiText.gG());
            builder.CloseElement();
            builder.AddMarkupContent(63, UiText.Dd());
            builder.OpenElement(64, UiText.bt());
            builder.AddAttribute(65, UiText.br(), UiText.gg());
            // Toggles the paste box inline; no other state changes.
            builder.AddAttribute(66, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => _showPaste = !_showPaste));
            AddIcon(builder, 67, UiText.gH(), 16);
            builder.AddContent(70, UiText.gh());
            builder.CloseElement();
            builder.CloseElement();
            if (_showPaste)
            {
                builder.OpenElement(71, UiText.dI());
                builder.AddAttribute(72, UiText.br(), UiText.cV());
                builder.AddAttribute(73, UiText.dJ(), UiText.gI());
                builder.AddAttribute(74, UiText.bX(), UiText.gi());
                builder.AddAttribute(75, UiText.du(), UiText.gJ());
                // Two-way binding is spelled out: the formatted value, a binder that writes
                // _pasteText, and SetUpdatesAttributeName naming the attribute the binder updates.
                builder.AddAttribute(76, UiText.dL(), BindConverter.FormatValue(_pasteText));
                builder.AddAttribute(77, UiText.dl(), EventCallback.Factory.CreateBinder(this, value => _pasteText = value, _pasteText));
                builder.SetUpdatesAttributeName(UiText.dL());
                builder.CloseElement();
                builder.AddMarkupContent(78, UiText.Dd());
                builder.OpenElement(79, UiText.bR());
                builder.AddAttribute(80, UiText.br(), UiText.Dv());
                builder.AddAttribute(81, UiText.bX(), UiText.ER());
                builder.OpenElement(82, UiText.bt());
                builder.AddAttribute(83, UiText.br(), UiText.gj());
                // Load stays disabled while the pasted text is only whitespace.
                builder.AddAttribute(84, UiText.eP(), _pasteText.Trim().Length == 0);
                builder.AddAttribute(85, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, LoadPaste));
                builder.AddContent(86, UiText.gK());
                builder.CloseElement();
                builder.AddMarkupContent(87, UiText.cY());
                builder.OpenElement(88, UiText.bw());
                builder.AddAttribute(89, UiText.br(), UiText.Dp());
                // Counts non-empty pieces split on '\n', so "a\n\nb\n" counts 2. A piece holding
                // only spaces or "\r" still counts.
                builder.AddContent(90, _pasteText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
                builder.AddContent(91, UiText.gk());
                builder.CloseElement();
                builder.CloseElement();
            }
            if (error != null)
            {
                builder.OpenElement(92, UiText.bR());
                builder.AddAttribute(93, UiText.br(), UiText.DV());
                builder.AddAttribute(94, UiText.bX(), UiText.Dr());
                AddIcon(builder, 95, UiText.cF(), 16);
                builder.OpenElement(98, UiText.bw());
                builder.AddContent(99, error);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (loading)
                builder.AddMarkupContent(100, UiText.gL());
        }
        else
        {
            builder.OpenElement(101, UiText.bR());
            builder.AddAttribute(102, UiText.br(), UiText.gl());
            builder.OpenElement(103, UiText.bR());
            builder.AddAttribute(104, UiText.br(), UiText.gM());
            // The icon depends on Kind: UiText.GP() gives one icon, UiText.Ee() gives the icon of
            // the same name, and any other Kind gives the default.
            AddIcon(builder, 105, table.Kind == UiText.GP() ? UiText.ge() : table.Kind == UiText.Ee() ? UiText.Ee() : UiText.bA(), 20);
            builder.CloseElement();
            builder.AddMarkupContent(108, UiText.Dd());
            builder.OpenElement(109, UiText.bR());
            builder.AddAttribute(110, UiText.bX(), UiText.gm());
            builder.OpenElement(111, UiText.cy());
            builder.AddContent(112, table.Name);
            builder.CloseElement();
            builder.AddMarkupContent(113, UiText.cY());
            builder.OpenElement(114, UiText.bR());
            builder.AddAttribute(115, UiText.br(), UiText.Dp());
            builder.AddContent(116, table.Rows.Count.ToString(UiText.bE()));
            builder.AddContent(117, UiText.bJ());
            builder.AddContent(118, table.Kind == UiText.GP() ? UiText.GP() : UiText.dJ());
            builder.AddContent(119, table.Kind == UiText.GP()
                ? ""
                : UiText.eG() + table.Columns.Count + UiText.gN() + (table.Columns.Count == 1 ? "" : UiText.Gt()));
            // An optional Note from the table follows the counts.
            builder.AddContent(120, table.Note != null ? UiText.eG() + table.Note : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // Column chips appear only when Kind is not UiText.GP(). Those tables instead get an
            // image count line when any row is an image.
            if (table.Kind != UiText.GP())
            {
                builder.AddMarkupContent(121, UiText.gn());
                builder.OpenElement(122, UiText.bR());
                builder.AddAttribute(123, UiText.br(), UiText.gO());
                // Each chip toggles that column through Skip and is disabled during a run. The
                // foreach variable is fresh on each pass, so each lambda captures its own column.
                foreach (string column in table.Columns)
                {
                    bool skipped = Runner.Spec.Skip.Contains(column);
                    builder.OpenElement(124, UiText.bt());
                    builder.AddAttribute(125, UiText.br(), UiText.go() + (skipped ? UiText.gP() : UiText.dy()));
                    builder.AddAttribute(126, UiText.eP(), Runner.Running);
                    builder.AddAttribute(127, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Skip(column)));
                    AddIcon(builder, 128, skipped ? UiText.em() : UiText.ce(), 12);
                    builder.AddContent(131, column);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The include-inputs checkbox needs Kind equal to UiText.gp() and a SourcePath,
                // because TickInputs re-reads from that path.
                if (table.Kind == UiText.gp() && table.SourcePath != null)
                {
                    builder.OpenElement(132, UiText.cU());
                    builder.AddAttribute(133, UiText.br(), UiText.gQ());
                    builder.AddAttribute(134, UiText.bX(), UiText.gq());
                    builder.OpenElement(135, UiText.cV());
                    builder.AddAttribute(136, UiText.cv(), UiText.cW());
                    builder.AddAttribute(137, UiText.cw(), includeInputs);
                    builder.AddAttribute(138, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, TickInputs));
                    builder.AddAttribute(139, UiText.eP(), Runner.Running);
                    builder.CloseElement();
                    builder.AddMarkupContent(140, UiText.gR());
                    builder.CloseElement();
                }
            }
            else if (table.Rows.Any(r => r.IsImage))
            {
                builder.OpenElement(141, UiText.bR());
                builder.AddAttribute(142, UiText.br(), UiText.Dp());
                builder.AddAttribute(143, UiText.bX(), UiText.dM());
                // The image count is followed by a text that depends on Engine.VisionAvailable.
                builder.AddContent(144, table.Rows.Count(r => r.IsImage));
                builder.AddContent(145, UiText.gr());
                builder.AddContent(146, Engine.VisionAvailable ? UiText.gs() : UiText.gS());
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the template picker, the instruction box, the outputs editor, the refine and
    /// thinking toggles, and a preview of the prompt for the first row.
    /// </summary>
    private void RenderTaskCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(148, UiText.cQ());
        builder.AddAttribute(149, UiText.br(), UiText.cq());
        builder.AddMarkupContent(150, UiText.gT());
        builder.OpenElement(151, UiText.bR());
        builder.AddAttribute(152, UiText.br(), UiText.gt());
        foreach (BatchTemplate template in BatchJob.Templates)
        {
            builder.OpenElement(153, UiText.bt());
            // The active template is found by comparing Spec.Template with each template's Id.
            builder.AddAttribute(154, UiText.br(), UiText.gU() + (Runner.Spec.Template == template.Id ? UiText.dy() : ""));
            builder.AddAttribute(155, UiText.eP(), Runner.Running);
            // Picking a template replaces the whole spec through Template, keeping the settings
            // that method carries over.
            builder.AddAttribute(156, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Template(template)));
            AddIcon(builder, 157, template.Icon, 17);
            builder.OpenElement(160, UiText.cy());
            builder.AddContent(161, template.Name);
            builder.CloseElement();
            builder.OpenElement(162, UiText.bw());
            builder.AddContent(163, template.Blurb);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(164, UiText.bz());
        builder.OpenElement(165, UiText.bR());
        builder.AddAttribute(166, UiText.br(), UiText.ED());
        builder.AddAttribute(167, UiText.bX(), UiText.fg());
        builder.OpenElement(168, UiText.dI());
        builder.AddAttribute(169, UiText.br(), UiText.cV());
        builder.AddAttribute(170, UiText.Ed(), UiText.gu());
        builder.AddAttribute(171, UiText.dJ(), UiText.gV());
        builder.AddAttribute(172, UiText.eP(), Runner.Running);
        builder.AddAttribute(173, UiText.du(), UiText.gv());
        builder.AddAttribute(174, UiText.dL(), BindConverter.FormatValue(Runner.Spec.Instruction));
        // Each change goes through SetInstruction and is saved at once.
        builder.AddAttribute(175, UiText.dl(), EventCallback.Factory.CreateBinder(this, SetInstruction, Runner.Spec.Instruction));
        builder.SetUpdatesAttributeName(UiText.dL());
        builder.CloseElement();
        builder.AddMarkupContent(176, UiText.cf());
        builder.OpenElement(177, UiText.cU());
        builder.AddAttribute(178, UiText.gW(), UiText.gu());
        builder.AddContent(179, UiText.gw());
        // The hint text changes with Kind, once for the label here and once more below.
        builder.AddContent(180, Runner.Table?.Kind == UiText.GP() ? UiText.gf() : UiText.Dv());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, UiText.dS());
        builder.OpenElement(182, UiText.bR());
        builder.AddAttribute(183, UiText.br(), UiText.Dp());
        builder.AddAttribute(184, UiText.bX(), UiText.gX());
        builder.AddMarkupContent(185, UiText.gx());
        builder.AddContent(186, Runner.Table?.Kind == UiText.GP() ? UiText.gf() : UiText.Dv());
        builder.CloseElement();
        builder.AddMarkupContent(187, UiText.bz());
        builder.OpenElement(188, UiText.bR());
        builder.AddAttribute(189, UiText.br(), UiText.gY());
        // Each output row edits Name, Type and then either Choices or Hint directly on that
        // BatchOutput, saving after each change. All of its fields are disabled during a run.
        foreach (BatchOutput output in Runner.Spec.Outputs)
        {
            builder.OpenElement(190, UiText.bR());
            builder.AddAttribute(191, UiText.br(), UiText.gy());
            builder.OpenElement(192, UiText.cV());
            builder.AddAttribute(193, UiText.br(), UiText.cV());
            builder.AddAttribute(194, UiText.du(), UiText.gZ());
            builder.AddAttribute(195, UiText.dv(), UiText.eo());
            builder.AddAttribute(196, UiText.eP(), Runner.Running);
            builder.AddAttribute(197, UiText.dL(), BindConverter.FormatValue(output.Name));
            // The lambda captures this iteration's output, so an edit lands on the matching spec
            // entry.
            builder.AddAttribute(198, UiText.dl(), EventCallback.Factory.CreateBinder(this, value => { output.Name = value; Save(); }, output.Name));
            builder.SetUpdatesAttributeName(UiText.dL());
            builder.CloseElement();
            builder.AddMarkupContent(199, UiText.cY());
            builder.OpenElement(200, UiText.EN());
            builder.AddAttribute(201, UiText.br(), UiText.cV());
            builder.AddAttribute(202, UiText.eP(), Runner.Running);
            builder.AddAttribute(203, UiText.dL(), BindConverter.FormatValue(output.Type));
            builder.AddAttribute(204, UiText.cX(), EventCallback.Factory.CreateBinder(this, value => { output.Type = value; Save(); }, output.Type));
            builder.SetUpdatesAttributeName(UiText.dL());
            builder.OpenElement(205, UiText.Eg());
            builder.AddAttribute(206, UiText.dL(), UiText.gz());
            builder.AddContent(207, UiText.eu());
            builder.CloseElement();
            builder.AddMarkupContent(208, UiText.dz());
            builder.OpenElement(209, UiText.Eg());
            builder.AddAttribute(210, UiText.dL(), UiText.HA());
            builder.AddMarkupContent(211, UiText.Ha());
            builder.CloseElement();
            builder.AddMarkupContent(212, UiText.dz());
            builder.OpenElement(213, UiText.Eg());
            builder.AddAttribute(214, UiText.dL(), UiText.fj());
            builder.AddContent(215, UiText.HB());
            builder.CloseElement();
            builder.AddMarkupContent(216, UiText.dz());
            builder.OpenElement(217, UiText.Eg());
            builder.AddAttribute(218, UiText.dL(), UiText.Hb());
            builder.AddContent(219, UiText.HC());
            builder.CloseElement();
            builder.CloseElement();
            // The choices box appears only when Type equals UiText.HA(), the value of the second
            // option; every other type shows the hint box.
            if (output.Type == UiText.HA())
            {
                builder.OpenElement(220, UiText.cV());
                builder.AddAttribute(221, UiText.br(), UiText.cV());
                builder.AddAttribute(222, UiText.du(), UiText.Hc());
                builder.AddAttribute(223, UiText.eP(), Runner.Running);
                builder.AddAttribute(224, UiText.dL(), BindConverter.FormatValue(output.Choices));
                builder.AddAttribute(225, UiText.dl(), EventCallback.Factory.CreateBinder(this, value => { output.Choices = value; Save(); }, output.Choices));
                builder.SetUpdatesAttributeName(UiText.dL());
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(226, UiText.cV());
                builder.AddAttribute(227, UiText.br(), UiText.cV());
                builder.AddAttribute(228, UiText.du(), UiText.HD());
                builder.AddAttribute(229, UiText.eP(), Runner.Running);
                builder.AddAttribute(230, UiText.dL(), BindConverter.FormatValue(output.Hint));
                builder.AddAttribute(231, UiText.dl(), EventCallback.Factory.CreateBinder(this, value => { output.Hint = value; Save(); }, output.Hint));
                builder.SetUpdatesAttributeName(UiText.dL());
                builder.CloseElement();
            }
            builder.OpenElement(232, UiText.bt());
            builder.AddAttribute(233, UiText.br(), UiText.dD());
            builder.AddAttribute(234, UiText.bv(), UiText.Ea());
            // Disabled at one output, matching the guard in RemoveOutput.
            builder.AddAttribute(235, UiText.eP(), Runner.Running || Runner.Spec.Outputs.Count == 1);
            builder.AddAttribute(236, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveOutput(output)));
            AddIcon(builder, 237, UiText.dE(), 15);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(240, UiText.bz());
        builder.OpenElement(241, UiText.bR());
        builder.AddAttribute(242, UiText.br(), UiText.cT());
        builder.AddAttribute(243, UiText.bX(), UiText.dM());
        builder.OpenElement(244, UiText.bt());
        builder.AddAttribute(245, UiText.br(), UiText.DB());
        // Disabled at 12 or more outputs, which is the only cap on AddOutput shown here.
        builder.AddAttribute(246, UiText.eP(), Runner.Running || Runner.Spec.Outputs.Count >= 12);
        builder.AddAttribute(247, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, AddOutput));
        AddIcon(builder, 248, UiText.EB(), 14);
        builder.AddContent(251, UiText.Hd());
        builder.CloseElement();
        builder.AddMarkupContent(252, UiText.HE());
        builder.OpenElement(253, UiText.cU());
        builder.AddAttribute(254, UiText.br(), UiText.Dv());
        builder.AddAttribute(255, UiText.bX(), UiText.He());
        builder.AddAttribute(256, UiText.bv(), UiText.HF());
        builder.OpenElement(257, UiText.bw());
        builder.AddAttribute(258, UiText.br(), UiText.cu());
        builder.OpenElement(259, UiText.cV());
        builder.AddAttribute(260, UiText.cv(), UiText.cW());
        // Ticked for any Refine above 0; see Bump for how a tick maps back.
        builder.AddAttribute(261, UiText.cw(), Runner.Spec.Refine > 0);
        builder.AddAttribute(262, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, Bump));
        builder.AddAttribute(263, UiText.eP(), Runner.Running);
        builder.CloseElement();
        builder.AddMarkupContent(264, UiText.cx());
        builder.CloseElement();
        builder.AddMarkupContent(265, UiText.Dd());
        builder.AddMarkupContent(266, UiText.Hf());
        builder.CloseElement();
        builder.AddMarkupContent(267, UiText.cf());
        builder.OpenElement(268, UiText.cU());
        builder.AddAttribute(269, UiText.br(), UiText.Dv());
        builder.AddAttribute(270, UiText.bX(), UiText.He());
        builder.AddAttribute(271, UiText.bv(), UiText.HG());
        builder.OpenElement(272, UiText.bw());
        builder.AddAttribute(273, UiText.br(), UiText.cu());
        builder.OpenElement(274, UiText.cV());
        builder.AddAttribute(275, UiText.cv(), UiText.cW());
        builder.AddAttribute(276, UiText.cw(), Runner.Spec.Thinking);
        builder.AddAttribute(277, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, TickThinking));
        builder.AddAttribute(278, UiText.eP(), Runner.Running);
        builder.CloseElement();
        builder.AddMarkupContent(279, UiText.cx());
        builder.CloseElement();
        builder.AddMarkupContent(280, UiText.Dd());
        builder.AddMarkupContent(281, UiText.Hg());
        builder.CloseElement();
        builder.CloseElement();
        BatchTable? table = Runner.Table;
        // The preview needs at least one row, since Preview reads row 0.
        if (table?.Rows is { Count: > 0 })
        {
            builder.OpenElement(282, UiText.HH());
            builder.AddAttribute(283, UiText.br(), UiText.Hh());
            builder.OpenElement(284, UiText.HI());
            builder.AddContent(285, UiText.Hi());
            builder.AddContent(286, table.Kind == UiText.GP() ? UiText.gf() : UiText.Dv());
            builder.CloseElement();
            builder.AddMarkupContent(287, UiText.Dd());
            builder.OpenElement(288, UiText.Ge());
            builder.AddContent(289, Preview(table));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a header with export and reset buttons, an engine banner, either progress or start
    /// controls, the job's last message and the results table.
    /// </summary>
    private void RenderRunCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(291, UiText.cQ());
        builder.AddAttribute(292, UiText.br(), UiText.cq());
        builder.OpenElement(293, UiText.bR());
        builder.AddAttribute(294, UiText.br(), UiText.Gz());
        builder.AddMarkupContent(295, UiText.HJ());
        builder.AddMarkupContent(296, UiText.Hj());
        // Export and reset need a table, at least one done row and no active run.
        if (Runner.Table != null && Runner.DoneCount > 0 && !Runner.Running)
        {
            builder.AddMarkupContent(297, UiText.gB());
            builder.OpenElement(298, UiText.bt());
            builder.AddAttribute(299, UiText.br(), UiText.DB());
            builder.AddAttribute(300, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ExportXlsx));
            AddIcon(builder, 301, UiText.HK(), 14);
            builder.AddContent(304, UiText.Hk());
            builder.CloseElement();
            builder.AddMarkupContent(305, UiText.Dd());
            builder.OpenElement(306, UiText.bt());
            builder.AddAttribute(307, UiText.br(), UiText.DB());
            builder.AddAttribute(308, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
            AddIcon(builder, 309, UiText.HK(), 14);
            builder.AddContent(312, UiText.HL());
            builder.CloseElement();
            builder.AddMarkupContent(313, UiText.Dd());
            builder.OpenElement(314, UiText.bt());
            builder.AddAttribute(315, UiText.br(), UiText.DU());
            builder.AddAttribute(316, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ResetResults));
            builder.AddAttribute(317, UiText.bv(), UiText.Hl());
            builder.AddContent(318, UiText.HM());
            builder.CloseElement();
        }
        builder.CloseElement();
        // Validate runs on each render. A non-null result disables both start buttons in
        // RenderStart and is shown under them.
        string? problem = Runner.Validate();
        // The banner links to the model page only when the engine is not already loading.
        if (!Engine.IsReady)
        {
            builder.OpenElement(319, UiText.bR());
            builder.AddAttribute(320, UiText.br(), UiText.Hm());
            builder.AddAttribute(321, UiText.bX(), UiText.HN());
            AddIcon(builder, 322, UiText.by(), 16);
            builder.AddMarkupContent(325, UiText.Dd());
            builder.OpenElement(326, UiText.bw());
            builder.AddAttribute(327, UiText.bX(), UiText.eS());
            builder.AddContent(328, Engine.IsBusyLoading ? UiText.HO() : UiText.Hn());
            builder.CloseElement();
            if (!Engine.IsBusyLoading)
            {
                builder.OpenElement(329, UiText.bt());
                builder.AddAttribute(330, UiText.br(), UiText.DB());
                builder.AddAttribute(331, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.Go(AppPage.Model)));
                builder.AddContent(332, UiText.Ho());
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Progress and start controls never show together; which one depends only on
        // Runner.Running.
        if (Runner.Running)
            RenderProgress(builder);
        else
            RenderStart(builder, problem);
        string? message = Runner.Message;
        // The message is hidden during a run. A MessageKind equal to UiText.hG() gets a paywall
        // instead of a plain notice.
        if (message != null && !Runner.Running)
        {
            if (Runner.MessageKind == UiText.hG())
            {
                builder.OpenElement(447, UiText.bR());
                builder.AddAttribute(448, UiText.bX(), UiText.gd());
                builder.OpenComponent<Paywall>(449);
                builder.AddComponentParameter(450, UiText.hE(), UiText.hg());
                builder.AddComponentParameter(451, UiText.eu(), message);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(452, UiText.bR());
                // The class suffix maps the UiText.cd() kind to UiText.hh(); any other kind is
                // appended as it is.
                builder.AddAttribute(453, UiText.br(), UiText.hH() + (Runner.MessageKind == UiText.cd() ? UiText.hh() : Runner.MessageKind));
                builder.AddAttribute(454, UiText.bX(), UiText.gd());
                AddIcon(builder, 455, Runner.MessageKind == UiText.cd() ? UiText.ce() : UiText.cE(), 16);
                builder.OpenElement(458, UiText.bw());
                builder.AddContent(459, message);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        BatchTable? table = Runner.Table;
        if (table?.Rows is { Count: > 0 })
            RenderResults(builder, table);
        builder.CloseElement();
    }

    private void RenderProgress(RenderTreeBuilder builder)
    {
        // The finished fraction counts failures. It is 0 when RunTotal is 0, so there is no
        // division by zero. With 180 done and 20 failed of 500, it is 0.4.
        double progress = Runner.RunTotal == 0 ? 0d : (double)(Runner.RunDone + Runner.RunFailed) / Runner.RunTotal;
        builder.OpenElement(333, UiText.bR());
        builder.AddAttribute(334, UiText.br(), UiText.HP());
        builder.OpenElement(335, UiText.bR());
        builder.AddAttribute(336, UiText.br(), UiText.Dv());
        builder.AddMarkupContent(337, UiText.Hp());
        builder.OpenElement(338, UiText.cy());
        builder.AddAttribute(339, UiText.bX(), UiText.eS());
        // A preview run gets a fixed headline. A full run states the total and a unit chosen by
        // the table's Kind.
        builder.AddContent(340, !Runner.PreviewRun
            ? UiText.HQ() + Runner.RunTotal.ToString(UiText.bE()) + UiText.bJ() + (Runner.Table!.Kind == UiText.GP() ? UiText.GP() : UiText.dJ()) + UiText.Gu()
            : UiText.Hq());
        builder.CloseElement();
        builder.AddMarkupContent(341, UiText.cY());
        builder.OpenElement(342, UiText.bt());
        builder.AddAttribute(343, UiText.br(), UiText.DB());
        // Cancel is bound straight to Runner.CancelRun with no confirmation.
        builder.AddAttribute(344, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Runner.CancelRun));
        AddIcon(builder, 345, UiText.HR(), 13);
        builder.AddContent(348, UiText.Hr());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(349, UiText.Dd());
        builder.OpenElement(350, UiText.bR());
        builder.AddAttribute(351, UiText.br(), UiText.Fz());
        builder.AddAttribute(352, UiText.bX(), UiText.Dr());
        builder.OpenElement(353, UiText.bR());
        // The bar width is formatted under the invariant culture so the style value always uses a
        // '.' decimal point; 0.4 gives 40.
        builder.AddAttribute(354, UiText.bX(), UiText.fA() + (progress * 100d).ToString(UiText.eg(), CultureInfo.InvariantCulture) + UiText.CD());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(355, UiText.Dd());
        builder.OpenElement(356, UiText.bR());
        builder.AddAttribute(357, UiText.br(), UiText.HS());
        builder.OpenElement(358, UiText.bR());
        builder.OpenElement(359, UiText.cy());
        builder.AddContent(360, (Runner.RunDone + Runner.RunFailed).ToString(UiText.bE()));
        builder.OpenElement(361, UiText.dA());
        builder.AddContent(362, UiText.Hs());
        builder.AddContent(363, Runner.RunTotal.ToString(UiText.bE()));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(364, UiText.HT());
        builder.CloseElement();
        builder.AddMarkupContent(365, UiText.cY());
        builder.OpenElement(366, UiText.bR());
        builder.OpenElement(367, UiText.cy());
        builder.AddContent(368, Runner.RowsPerSecond.ToString(UiText.eg()));
        builder.CloseElement();
        builder.AddMarkupContent(369, UiText.Ht());
        builder.CloseElement();
        builder.AddMarkupContent(370, UiText.cY());
        builder.OpenElement(371, UiText.bR());
        builder.AddAttribute(372, UiText.bv(), UiText.HU());
        builder.OpenElement(373, UiText.cy());
        builder.AddContent(374, Runner.TokensPerSecond.ToString(UiText.bE()));
        builder.CloseElement();
        builder.AddMarkupContent(375, UiText.Hu());
        builder.CloseElement();
        builder.AddMarkupContent(376, UiText.cY());
        builder.OpenElement(377, UiText.bR());
        builder.OpenElement(378, UiText.cy());
        builder.AddContent(379, Runner.RunActive);
        builder.CloseElement();
        builder.AddMarkupContent(380, UiText.HV());
        builder.CloseElement();
        builder.AddMarkupContent(381, UiText.cY());
        builder.OpenElement(382, UiText.bR());
        builder.OpenElement(383, UiText.cy());
        builder.AddContent(384, Eta());
        builder.CloseElement();
        builder.AddMarkupContent(385, UiText.Hv());
        builder.CloseElement();
        // The failed count appears only once a row has failed.
        if (Runner.RunFailed > 0)
        {
            builder.OpenElement(386, UiText.bR());
            builder.AddAttribute(387, UiText.br(), UiText.HW());
            builder.OpenElement(388, UiText.cy());
            builder.AddContent(389, Runner.RunFailed);
            builder.CloseElement();
            builder.AddMarkupContent(390, UiText.Hw());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderStart(RenderTreeBuilder builder, string? problem)
    {
        // Rows a full run would cover: pending plus failed. RenderRetry and the paywall compare
        // this number with the allowance.
        int left = Runner.Pending + Runner.Failed;
        int remaining = License.GetFeatureRemaining(AppFeature.Batch);
        builder.OpenElement(391, UiText.bR());
        builder.AddAttribute(392, UiText.br(), UiText.HX());
        builder.OpenElement(393, UiText.bt());
        builder.AddAttribute(394, UiText.br(), UiText.Hx());
        // The preview button is held back only by a validation problem or an engine that is not
        // ready. It shows at most 5 rows, so a 3-row table shows 3.
        builder.AddAttribute(395, UiText.eP(), problem != null || !Engine.IsReady);
        builder.AddAttribute(396, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Runner.RunAsync(true, false, null)));
        builder.AddAttribute(397, UiText.bv(), UiText.HY() + 5.ToString() + UiText.Hy());
        AddIcon(builder, 398, UiText.Dc(), 15);
        builder.AddContent(401, UiText.HZ());
        builder.AddContent(402, Math.Min(5, Runner.Table?.Rows.Count ?? 0));
        builder.AddContent(403, UiText.Hz());
        builder.AddMarkupContent(404, UiText.hA());
        builder.CloseElement();
        builder.AddMarkupContent(405, UiText.Dd());
        builder.OpenElement(406, UiText.bt());
        builder.AddAttribute(407, UiText.br(), UiText.ha());
        // The full run is also disabled when nothing is left.
        builder.AddAttribute(408, UiText.eP(), problem != null || !Engine.IsReady || left == 0);
        builder.AddAttribute(409, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Runner.RunAsync(false, false, null)));
        AddIcon(builder, 410, UiText.Ch(), 16);
        // Three labels. With nothing left but some rows done, a finished text. With nothing done
        // yet, a start text plus the count. Otherwise a continue text plus the count, so 200 done
        // and 50 pending reads with 50.
        builder.AddContent(413, left == 0 && Runner.DoneCount > 0 ? UiText.hC()
            : Runner.DoneCount <= 0 ? UiText.hB() + left.ToString(UiText.bE())
            : UiText.hb() + left.ToString(UiText.bE()));
        builder.CloseElement();
        // Retry reruns only failed rows, through the second argument of RunAsync.
        if (Runner.Failed > 0)
        {
            builder.OpenElement(414, UiText.bt());
            builder.AddAttribute(415, UiText.br(), UiText.ft());
            builder.AddAttribute(416, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Runner.RunAsync(false, true, null)));
            AddIcon(builder, 417, UiText.eR(), 15);
            builder.AddContent(420, UiText.hc());
            builder.AddContent(421, Runner.Failed);
            builder.AddContent(422, UiText.hD());
            builder.CloseElement();
        }
        // The shortfall note needs a limited licence, more rows left than the allowance covers,
        // and a valid spec.
        if (!License.IsFeatureUnlimited(AppFeature.Batch) && left > remaining && problem == null)
        {
            builder.OpenElement(423, UiText.bw());
            builder.AddAttribute(424, UiText.br(), UiText.Dp());
            builder.AddContent(425, remaining.ToString(UiText.bE()));
            builder.AddContent(426, UiText.hd());
            builder.CloseElement();
        }
        builder.CloseElement();
        // The problem line appears only when a table is loaded.
        if (problem != null && Runner.Table != null)
        {
            builder.OpenElement(427, UiText.bR());
            builder.AddAttribute(428, UiText.br(), UiText.Dp());
            builder.AddAttribute(429, UiText.bX(), UiText.dM());
            AddIcon(builder, 430, UiText.cE(), 13);
            builder.AddContent(433, UiText.bJ());
            builder.AddContent(434, problem);
            builder.CloseElement();
        }
        // Same conditions as the shortfall note, and also no job message, so this paywall is left
        // out while the message branch of RenderRunCard is showing. The title depends on whether
        // any allowance remains, and the child content offers a partial run.
        if (!License.IsFeatureUnlimited(AppFeature.Batch) && left > remaining && problem == null && Runner.Message == null)
        {
            builder.OpenElement(435, UiText.bR());
            builder.AddAttribute(436, UiText.bX(), UiText.gd());
            builder.OpenComponent<Paywall>(437);
            builder.AddComponentParameter(438, UiText.hE(), remaining == 0 ? UiText.hF() : UiText.he());
            builder.AddComponentParameter(439, UiText.eu(), License.BuildFeatureLimitMessage(AppFeature.Batch, left));
            builder.AddAttribute(440, UiText.hf(), (RenderFragment)(inner => RenderRetry(inner, remaining)));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>Inside the paywall: run just as many rows as the allowance still covers.</summary>
    private void RenderRetry(RenderTreeBuilder builder, int count)
    {
        // Renders nothing when no allowance remains. With 40 left in the allowance and 100 rows to
        // run, the button runs 40 rows through RunAsync(false, false, 40).
        if (count <= 0) return;
        builder.OpenElement(441, UiText.bt());
        builder.AddAttribute(442, UiText.br(), UiText.DB());
        builder.AddAttribute(443, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Runner.RunAsync(false, false, count)));
        builder.AddContent(444, UiText.BdI());
        builder.AddContent(445, count.ToString(UiText.bE()));
        builder.AddContent(446, UiText.Bdi());
        builder.CloseElement();
    }

    private void RenderResults(RenderTreeBuilder builder, BatchTable table)
    {
        List<BatchRow> shown = Visible(table).ToList();
        // Ceiling division with at least one page: 0 rows give 1 page, 100 give 1, and 250 give 3.
        int pages = Math.Max(1, (shown.Count + csvRowsPerPage - 1) / csvRowsPerPage);
        // Brings csvPage back inside the range; for example, page 2 becomes page 0 when a filter
        // leaves 40 rows.
        csvPage = Math.Min(csvPage, pages - 1);
        List<BatchOutput> outputs = Runner.Spec.Outputs;
        List<int> columns = Reviewed(table);
        builder.OpenElement(460, UiText.bR());
        builder.AddAttribute(461, UiText.br(), UiText.cT());
        builder.AddAttribute(462, UiText.bX(), UiText.fi());
        builder.OpenElement(463, UiText.bR());
        builder.AddAttribute(464, UiText.br(), UiText.dx());
        builder.OpenElement(465, UiText.bt());
        // The button counts come from the table and the job (all rows, DoneCount and Failed), not
        // from the current filter.
        builder.AddAttribute(466, UiText.br(), filter == "All" ? UiText.dy() : "");
        builder.AddAttribute(467, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter("All")));
        builder.AddContent(468, UiText.hI());
        builder.AddContent(469, table.Rows.Count.ToString(UiText.bE()));
        builder.CloseElement();
        builder.AddMarkupContent(470, UiText.cY());
        builder.OpenElement(471, UiText.bt());
        builder.AddAttribute(472, UiText.br(), filter == "Done" ? UiText.dy() : "");
        builder.AddAttribute(473, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter("Done")));
        builder.AddContent(474, UiText.hi());
        builder.AddContent(475, Runner.DoneCount.ToString(UiText.bE()));
        builder.CloseElement();
        builder.AddMarkupContent(476, UiText.cY());
        builder.OpenElement(477, UiText.bt());
        builder.AddAttribute(478, UiText.br(), filter == "Failed" ? UiText.dy() : "");
        builder.AddAttribute(479, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter("Failed")));
        builder.AddContent(480, UiText.hJ());
        builder.AddContent(481, Runner.Failed.ToString(UiText.bE()));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(482, UiText.hj());
        // The pager appears only when there is more than one page.
        if (pages > 1)
        {
            builder.OpenElement(483, UiText.bt());
            builder.AddAttribute(484, UiText.br(), UiText.dD());
            builder.AddAttribute(485, UiText.eP(), csvPage == 0);
            builder.AddAttribute(486, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => csvPage--));
            builder.AddAttribute(487, UiText.bv(), UiText.hK());
            builder.OpenComponent<Icon>(488);
            builder.AddComponentParameter(489, UiText.bY(), UiText.hk());
            builder.AddComponentParameter(490, UiText.bZ(), 15);
            builder.AddComponentParameter(491, UiText.ev(), UiText.hL());
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(492, UiText.cY());
            builder.OpenElement(493, UiText.bw());
            builder.AddAttribute(494, UiText.br(), UiText.Dp());
            // Shows a 1-based range: with 250 rows, the second page reads 101 to 200 and the last
            // reads 201 to 250.
            builder.AddContent(495, csvPage * csvRowsPerPage + 1);
            builder.AddMarkupContent(496, UiText.Gr());
            builder.AddContent(497, Math.Min(shown.Count, (csvPage + 1) * csvRowsPerPage));
            builder.AddContent(498, UiText.hl());
            builder.AddContent(499, shown.Count.ToString(UiText.bE()));
            builder.CloseElement();
            builder.AddMarkupContent(500, UiText.cY());
            builder.OpenElement(501, UiText.bt());
            builder.AddAttribute(502, UiText.br(), UiText.dD());
            builder.AddAttribute(503, UiText.eP(), csvPage >= pages - 1);
            builder.AddAttribute(504, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => csvPage++));
            builder.AddAttribute(505, UiText.bv(), UiText.hM());
            builder.OpenComponent<Icon>(506);
            builder.AddComponentParameter(507, UiText.bY(), UiText.hk());
            builder.AddComponentParameter(508, UiText.bZ(), 15);
            builder.AddComponentParameter(509, UiText.ev(), UiText.hm());
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(510, UiText.cf());
        builder.OpenElement(511, UiText.bR());
        builder.AddAttribute(512, UiText.br(), UiText.hN());
        builder.OpenElement(513, UiText.bA());
        builder.AddAttribute(514, UiText.br(), UiText.hn());
        builder.OpenElement(515, UiText.hO());
        builder.OpenElement(516, UiText.GI());
        builder.AddMarkupContent(517, UiText.ho());
        foreach (int column in columns)
        {
            builder.OpenElement(518, UiText.hP());
            builder.AddAttribute(519, UiText.br(), UiText.hp());
            builder.AddContent(520, table.Columns[column]);
            builder.CloseElement();
        }
        foreach (BatchOutput output in outputs)
        {
            builder.OpenElement(521, UiText.hP());
            builder.AddAttribute(522, UiText.br(), UiText.FV());
            builder.AddContent(523, output.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(524, UiText.cY());
        builder.OpenElement(525, UiText.Gh());
        // Only the current page's slice of the filtered rows is rendered.
        foreach (BatchRow row in shown.Skip(csvPage * csvRowsPerPage).Take(csvRowsPerPage))
        {
            builder.OpenElement(526, UiText.GI());
            // The row's class joins its Status with an extra class while its detail is open.
            builder.AddAttribute(527, UiText.br(), row.Status + UiText.bJ() + (expanded == row.Index ? UiText.BA() : ""));
            // Clicking the open row closes it; clicking any other row opens that one and closes
            // the previous one.
            builder.AddAttribute(528, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => expanded = expanded == row.Index ? -1 : row.Index));
            // Keyed by Index so the renderer matches rows by identity when the filter or page
            // changes.
            builder.SetKey(row.Index);
            builder.OpenElement(529, UiText.Gi());
            builder.AddAttribute(530, UiText.br(), UiText.hQ());
            builder.OpenElement(531, UiText.bw());
            builder.AddAttribute(532, UiText.br(), UiText.hq() + row.Status);
            builder.AddAttribute(533, UiText.bv(), Mark(row));
            builder.CloseElement();
            // Row numbers are shown 1-based.
            builder.AddContent(534, row.Index + 1);
            builder.CloseElement();
            foreach (int column in columns)
            {
                builder.OpenElement(535, UiText.Gi());
                builder.AddAttribute(536, UiText.br(), UiText.hp());
                // Ragged rows render empty cells where a row has fewer cells than the column
                // index.
                builder.AddContent(537, Snip(column < row.Cells.Length ? row.Cells[column] : "", 90));
                builder.CloseElement();
            }
            for (int i = 0; i < outputs.Count; i++)
            {
                // Output text is shown only for done rows that have an entry at that position.
                string text = row.Status == UiText.BP() && i < row.Outputs.Length ? row.Outputs[i] : "";
                builder.OpenElement(538, UiText.Gi());
                builder.AddAttribute(539, UiText.br(), UiText.FV());
                // A failed row puts its error in the first output cell, and a row with status
                // UiText.BM() puts fixed markup there; the other cells stay empty for both.
                if (row.Status == UiText.bo() && i == 0)
                {
                    builder.OpenElement(540, UiText.bw());
                    builder.AddAttribute(541, UiText.br(), UiText.hR());
                    builder.AddContent(542, row.Error);
                    builder.CloseElement();
                }
                else if (row.Status == UiText.BM() && i == 0)
                {
                    builder.AddMarkupContent(543, UiText.hr());
                }
                else
                {
                    builder.AddContent(544, Snip(text, 160));
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            if (expanded == row.Index)
                RenderDetail(builder, table, row, columns, outputs);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDetail(RenderTreeBuilder builder, BatchTable table, BatchRow row, List<int> columns, List<BatchOutput> outputs)
    {
        builder.OpenElement(545, UiText.GI());
        builder.AddAttribute(546, UiText.br(), UiText.hS());
        builder.OpenElement(547, UiText.Gi());
        // Spans every column: the number column plus inputs plus outputs, so 3 inputs and 2
        // outputs give 6.
        builder.AddAttribute(548, UiText.hs(), 1 + columns.Count + outputs.Count);
        builder.OpenElement(549, UiText.bR());
        builder.AddAttribute(550, UiText.br(), UiText.hT());
        builder.OpenElement(551, UiText.bR());
        builder.AddMarkupContent(552, UiText.ht());
        builder.OpenElement(553, UiText.Ge());
        // The full row text as BatchJob formats it, without the cuts applied in the table.
        builder.AddContent(554, BatchJob.FormatRowText(Runner.Spec, row, table.Columns));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(555, UiText.hU());
        builder.OpenElement(556, UiText.bR());
        builder.OpenElement(557, UiText.bR());
        builder.AddAttribute(558, UiText.br(), UiText.Dp());
        builder.AddContent(559, UiText.hu());
        // Seconds appear only when above 0; the truncated and preview flags each add a fixed text.
        builder.AddContent(560, row.Seconds > 0d ? UiText.hV() + row.Seconds.ToString(UiText.eg()) + UiText.GN() : "");
        builder.AddContent(561, row.Truncated ? UiText.hv() : "");
        builder.AddContent(562, row.Preview ? UiText.hW() : "");
        builder.CloseElement();
        if (row.Status == UiText.BP())
        {
            builder.OpenElement(563, UiText.hw());
            builder.AddAttribute(564, UiText.br(), UiText.hX());
            // Lists outputs up to the smaller of the spec's output count and the row's stored
            // outputs.
            for (int i = 0; i < outputs.Count && i < row.Outputs.Length; i++)
            {
                builder.OpenElement(565, UiText.hx());
                builder.AddContent(566, outputs[i].Name);
                builder.CloseElement();
                builder.OpenElement(567, UiText.hY());
                builder.AddAttribute(568, UiText.bX(), UiText.hy());
                builder.AddContent(569, row.Outputs[i]);
                builder.CloseElement();
            }
            builder.CloseElement();
            RefineLog? refine = row.Refine;
            // The refine section appears only when the log has at least one pass.
            if (refine?.Passes is { Count: > 0 })
            {
                builder.OpenElement(570, UiText.bR());
                builder.AddAttribute(571, UiText.br(), UiText.hZ());
                builder.OpenElement(572, UiText.bR());
                builder.AddAttribute(573, UiText.br(), UiText.Dp());
                AddIcon(builder, 574, UiText.hz(), 13);
                builder.AddContent(577, UiText.bJ());
                builder.AddContent(578, refine.Headline());
                builder.AddMarkupContent(579, UiText.IA());
                // FinalVersion is shown plus one, so version 0 reads as 1; pass.Reviewed is shown
                // the same way.
                builder.AddContent(580, refine.FinalVersion + 1);
                builder.CloseElement();
                foreach (RefinePass pass in refine.Passes)
                {
                    builder.OpenElement(581, UiText.bR());
                    builder.AddAttribute(582, UiText.br(), UiText.dA());
                    builder.OpenElement(583, UiText.cy());
                    builder.AddContent(584, UiText.Ia());
                    builder.AddContent(585, pass.Number);
                    builder.CloseElement();
                    builder.AddMarkupContent(586, UiText.IB());
                    builder.AddContent(587, pass.Reviewed + 1);
                    // The score appears only when the pass has one.
                    builder.AddContent(588, pass.Score is int score ? UiText.Ib() + score + UiText.IC() : "");
                    builder.AddMarkupContent(589, UiText.eG());
                    builder.AddContent(590, pass.Outcome);
                    builder.AddContent(591, pass.Summary.Length > 0 ? UiText.Ic() + pass.Summary : "");
                    foreach (RefineIssue issue in pass.Issues)
                    {
                        builder.OpenElement(592, UiText.bR());
                        builder.AddAttribute(593, UiText.br(), UiText.da());
                        builder.AddAttribute(594, UiText.bX(), UiText.ID());
                        builder.AddMarkupContent(595, UiText.Id());
                        builder.AddContent(596, issue.Severity);
                        builder.AddContent(597, UiText.IE());
                        builder.AddContent(598, issue.Problem);
                        builder.AddMarkupContent(599, UiText.Gl());
                        builder.AddContent(600, issue.Fix);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                string? note = refine.Note;
                if (note is { Length: > 0 })
                {
                    builder.OpenElement(601, UiText.bR());
                    builder.AddAttribute(602, UiText.br(), UiText.Dp());
                    builder.AddContent(603, note);
                    builder.CloseElement();
                }
                // The draft is shown, cut to 2000 characters, only when the final version is not
                // the first.
                if (refine.FinalVersion > 0)
                {
                    builder.OpenElement(604, UiText.HH());
                    builder.AddMarkupContent(605, UiText.Ie());
                    builder.OpenElement(606, UiText.Ge());
                    builder.AddContent(607, Snip(refine.Draft, 2000));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else
        {
            // Rows that are not done show their error and, when present, the raw reply cut to 2000
            // characters. Rows with no error show fixed markup.
            string? failure = row.Error;
            if (failure != null)
            {
                builder.OpenElement(608, UiText.bR());
                builder.AddAttribute(609, UiText.br(), UiText.hR());
                builder.AddContent(610, failure);
                builder.CloseElement();
                string? raw = row.Raw;
                if (raw is { Length: > 0 })
                {
                    builder.OpenElement(611, UiText.Ge());
                    builder.AddContent(612, Snip(raw, 2000));
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(613, UiText.IF());
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
