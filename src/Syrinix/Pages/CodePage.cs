/*
 * Hosts interactive terminal sessions from the session manager inside a Blazor page and drives a
 * JavaScript terminal host through interop, alongside task tabs, a launch toolbar and a settings
 * panel. OnInitialized takes a snapshot of the sessions and subscribes to service events, and each
 * handler marshals back onto the renderer with InvokeAsync. BuildRenderTree emits one host element
 * per session and captures its ElementReference into refs. OnAfterRenderAsync then initializes the
 * JS side once and binds each captured host exactly once, tracking it in bound. A 16 ms timer loop
 * flushes pending session output into the bound terminals, and JS calls back into the JSInvokable
 * methods through selfRef. DisposeAsync unsubscribes every handler and tears down the bound
 * terminals.
 */
using System.Globalization;
using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Code;
using Syrinix.Services.Gateway;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using UiText = Assets.UiText;

namespace Syrinix.Pages;

/// <summary>Terminal page: session and task tabs, launch toolbar, settings panel and one terminal host per session.</summary>
public class CodePage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Host element per session id, written by the capture callback in BuildRenderTree and read by
    /// OnAfterRenderAsync when binding; an entry is removed together with its bound id once the
    /// session disappears.
    /// </summary>
    readonly Dictionary<int, ElementReference> refs = [];
    /// <summary>
    /// ReplayOutput writes only to ids in this set, and DisposeAsync tears down exactly these ids
    /// on the JS side.
    /// </summary>
    readonly HashSet<int> bound = [];   // JS-side terminal already created
    /// <summary>
    /// A private copy of Code.Sessions that is replaced wholesale, never mutated, so rendering and
    /// the replay loop iterate a stable list.
    /// </summary>
    List<TerminalSession> sessions = [];
    /// <summary>
    /// Zero means no session is active; it is chosen from the session list and not from the
    /// manager.
    /// </summary>
    int activeId;
    /// <summary>
    /// Ids of dismissed tasks. TaskTabs hides them unless they are busy or selected, and SelectTask
    /// removes an id again.
    /// </summary>
    readonly HashSet<string> seenTasks = [];
    /// <summary>
    /// cursor becomes true only after the JS host initialized and gates every later interop call;
    /// begun blocks overlapping launches; disposed stops the render loop.
    /// </summary>
    bool cursor, begun, disposed;
    /// <summary>
    /// dark and fontSize hold the values last pushed to JS, so SyncTheme can detect a change by
    /// comparing them with the current settings.
    /// </summary>
    bool dark;
    int fontSize;
    string? toast;                       // error bar above the terminals
    bool showTerms;                      // settings panel open
    /// <summary>
    /// The page seen at the previous SyncPage, used to detect the moment the user navigates back to
    /// the Code page.
    /// </summary>
    AppPage seenPage;
    /// <summary>
    /// Selected task id; while it is set and resolves to a task, the task view replaces the empty
    /// state and no session tab or host is marked active.
    /// </summary>
    string? task;
    /// <summary>
    /// Filled by ResolveTools; a null bundledPath disables agent launches and shows the install
    /// option, and a null gitBash shows the warning with a bare shell button.
    /// </summary>
    string? bundledPath, gitBash;
    /// <summary>
    /// Created on first render and handed to JS with every bind so the terminal can call the
    /// JSInvokable methods; it is disposed last in DisposeAsync.
    /// </summary>
    DotNetObjectReference<CodePage>? selfRef;

    // Frame timer that flushes pending terminal output.
    PeriodicTimer? renderTick;

    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] UiState Ui { get; set; } = default!;
    [Inject] SettingsService Cfg { get; set; } = default!;
    [Inject] LicenseManager License { get; set; } = default!;
    [Inject] EngineHost Engine { get; set; } = default!;
    [Inject] CodeTaskManager CodeTasks { get; set; } = default!;
    /// <summary>
    /// Code is the session manager; every session list, lookup and close in this component goes
    /// through it.
    /// </summary>
    [Inject] AgentSessionManager Code { get; set; } = default!;

    /// <summary>
    /// Size reported by JS after creating a terminal; a zero or negative dimension means no usable
    /// measurement, and the session then keeps its launch size.
    /// </summary>
    public sealed record TermSize(int Cols, int Rows);

    // Tasks preview with the selected one(s) pinned: Take(6) alone would quietly
    // drop a task that is tracked as running but is not among the six most recent.
    IEnumerable<CodeTask> TaskTabs => CodeTasks.Tasks
        .Where(t => t.Busy || t.Id == task || (!seenTasks.Contains(t.Id) && DateTime.Now - t.Updated < TimeSpan.FromHours(24)))
        .OrderByDescending(t => t.Busy || t.Id == task).ThenByDescending(t => t.Updated).Take(6);

    /// <summary>Reloads the session list; falls back to the last session when the active one is gone.</summary>
    void RowsChanged()
    {
        // Copies the manager's sessions into a new list so this component works on its own
        // snapshot.
        sessions = [.. Code.Sessions];
        // Also covers an activeId of 0. Example: with ids 3 and 5 and activeId 4, the last one
        // wins and activeId becomes 5; an empty list gives 0.
        if (sessions.All(b => b.Id != activeId))
            activeId = sessions.LastOrDefault()?.Id ?? 0;
        // An install session that has exited may have placed the bundled tool, so the paths are
        // looked up again and the launch buttons can enable.
        if (sessions.Any(b => b.Kind == SessionKind.Install && b.Exited))
            ResolveTools();
        StateHasChanged();
    }

    /// <summary>
    /// Maps the configured shell to its display label; any value other than the two matched ones,
    /// including an unset one, falls back to le().
    /// </summary>
    string ShellName => Cfg.Value.CodeShell switch
    {
        var s when s == UiText.lc() => UiText.ld(),
        var s when s == UiText.lD() => UiText.lE(),
        _ => UiText.le(),
    };

    /// <summary>
    /// Integer division truncates. Example: 32768 gives 32 plus the Ip() suffix, 1500 gives 1 plus
    /// the suffix, and 1023 is printed as is.
    /// </summary>
    static string FormatContext(int tokens) =>
        tokens < 1024 ? tokens.ToString() : $"{tokens / 1024}{UiText.Ip()}";

    /// <summary>
    /// Always starts with title and folder; the model and context part appears only when the
    /// session has a ModelId, and the exit code only after the process exited, with Bp() used in
    /// place of each missing part.
    /// </summary>
    string SessionTooltip(TerminalSession s) => string.Concat(
        s.Title,
        UiText.eG(),
        s.Folder,
        s.ModelId != null ? UiText.eG() + s.ModelId + UiText.lF() + FormatContext(s.Context) + UiText.lf() : UiText.Bp(),
        s.Exited ? UiText.lG() + s.ExitCode + UiText.CH() : UiText.Bp());

    /// <summary>
    /// Takes dark and fontSize from the current settings so that SyncTheme pushes only later
    /// changes. Every subscription made here has a matching removal in DisposeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        sessions = [.. Code.Sessions];
        activeId = sessions.LastOrDefault()?.Id ?? 0;
        ResolveTools();
        dark = Ui.DarkActive;
        fontSize = Cfg.Value.CodeFontSize;
        seenPage = Ui.Page;
        Code.AddSessionsChangedHandler(OnSessionsChanged);
        CodeTasks.AddActivityHandler(Redraw);
        Engine.Changed += Redraw;
        License.AddStateChangedHandler(Redraw);
        Ui.Changed += OnUiChanged;
        Cfg.Changed += OnSettingsChanged;
    }

    /// <summary>
    /// Both lookups are static. They run at start-up, before each agent launch, after an install
    /// session exits, and from the retry button in the empty state.
    /// </summary>
    void ResolveTools()
    {
        bundledPath = AgentSessionManager.ResolveBundledPath();
        gitBash = AgentSessionManager.FindGitBashPath();
    }

    /// <summary>
    /// Service events may fire off the renderer's thread, so each handler defers to InvokeAsync and
    /// discards the returned task.
    /// </summary>
    void Redraw() => _ = InvokeAsync(StateHasChanged);

    void OnSessionsChanged() => _ = InvokeAsync(RowsChanged);

    void OnUiChanged() => _ = InvokeAsync(SyncPage);

    void OnSettingsChanged() => _ = InvokeAsync(SyncSettings);

    // Push dark/fontsize to every bound terminal only when they actually changed.
    async Task SyncTheme()
    {
        // Before JS is ready nothing is pushed and the stored values stay unchanged, so a pending
        // change is still detected on a later call once cursor is set.
        if (!cursor || (dark == Ui.DarkActive && fontSize == Cfg.Value.CodeFontSize)) return;
        dark = Ui.DarkActive;
        fontSize = Cfg.Value.CodeFontSize;
        await JS.InvokeVoidAsync(UiText.Bdz(), dark, fontSize);
    }

    // Refocus the active terminal when the page comes back into view.
    async Task SyncPage()
    {
        // Focuses only on the transition into the Code page, not on every UI change while the page
        // is already shown.
        if (Ui.Page == AppPage.Code && seenPage != AppPage.Code && activeId != 0 && cursor)
            await JS.InvokeVoidAsync(UiText.Bdy(), activeId, true);
        // Recorded after the check so that the next call compares against this page.
        seenPage = Ui.Page;
        // The theme may have changed while another page was visible, so it is synced on every UI
        // change.
        await SyncTheme();
        StateHasChanged();
    }

    /// <summary>
    /// Settings edits can change the font size, and the settings panel must rerender to show the
    /// newly selected values.
    /// </summary>
    async Task SyncSettings() { await SyncTheme(); StateHasChanged(); }

    /// <summary>Initializes the JS terminal host once, then binds terminals for new sessions
    /// and tears down those whose sessions are gone.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created before initialization so the reference already exists for the bind calls
            // further down in this same pass.
            selfRef = DotNetObjectReference.Create(this);
            try
            {
                // On failure the error goes to the toast and cursor stays false. Since firstRender
                // happens only once, no terminal is ever bound for the lifetime of this component.
                await JS.InvokeVoidAsync(UiText.BED());
            }
            catch (JSException ex)
            {
                toast = UiText.BEd() + ex.Message;
                StateHasChanged();
                return;
            }
            // The render loop starts only after a successful initialization and runs unawaited
            // until dispose.
            cursor = true;
            _ = RenderLoop();
        }

        if (!cursor) return;

        foreach (var s in sessions)
        {
            // A session binds only once its host element has been captured. A session added by a
            // launch therefore binds on the render that follows its first appearance in the tree.
            if (bound.Contains(s.Id) || !refs.TryGetValue(s.Id, out var host)) continue;
            bound.Add(s.Id);
            // JS creates the terminal inside the host with the current theme, font size and OS
            // build number, and keeps selfRef for its callbacks.
            var size = await JS.InvokeAsync<TermSize>(UiText.BEE(), host, s.Id, Ui.DarkActive, Cfg.Value.CodeFontSize, Environment.OSVersion.Version.Build, selfRef);
            // The snapshot replays output the session produced before its terminal existed, for
            // example while the page was not yet open.
            string backlog = s.Snapshot();
            if (backlog.Length > 0)
                await JS.InvokeVoidAsync(UiText.BdZ(), s.Id, backlog);
            // The session starts at 120 by 30 columns and rows; the measured size replaces that
            // only when both dimensions are positive.
            if (size.Cols > 0 && size.Rows > 0)
                s.Resize(size.Cols, size.Rows);
            if (s.Id == activeId)
                await JS.InvokeVoidAsync(UiText.Bdy(), s.Id, true);
        }

        // The ToList copy is needed because removing from a HashSet while enumerating it would
        // throw.
        foreach (int id in bound.Where(IsGone).ToList())
        {
            bound.Remove(id);
            refs.Remove(id);
            await JS.InvokeVoidAsync(UiText.BEb(), id);
        }
    }

    /// <summary>
    /// True when no session in the current snapshot has this id.
    /// </summary>
    bool IsGone(int id) => sessions.All(s => s.Id != id);

    async Task RenderLoop()
    {
        // A tick of 16 ms gives about 60 flushes per second, which batches output instead of
        // sending every chunk to JS on its own.
        renderTick = new PeriodicTimer(TimeSpan.FromMilliseconds(16));
        try
        {
            // WaitForNextTickAsync returns false once DisposeAsync disposes the timer, which ends
            // the loop.
            while (await renderTick.WaitForNextTickAsync())
            {
                if (disposed) return;
                // Running the flush through InvokeAsync keeps it on the renderer, so reading
                // sessions and bound never overlaps a render.
                await InvokeAsync(ReplayOutput);
            }
        }
        catch (ObjectDisposedException) { }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
    }

    // Flush output that arrived since the last frame into the bound terminals.
    async Task ReplayOutput()
    {
        foreach (var s in sessions)
        {
            if (!bound.Contains(s.Id)) continue;
            // TakePending returns null when nothing new arrived. Sessions that are not yet bound
            // are skipped, and binding replays their Snapshot instead.
            string? pending = s.TakePending();
            if (pending == null) continue;
            await JS.InvokeVoidAsync(UiText.BdZ(), s.Id, pending);
        }
    }

    async Task LaunchAsync(SessionKind kind)
    {
        // A second click while a start is still awaited returns at once; the finally block clears
        // the flag even when the start throws.
        if (begun) return;
        begun = true;
        // Clears the previous error so that a successful launch leaves no stale toast behind.
        toast = null;
        try
        {
            // The tool paths are looked up again so that a binary installed since the last check
            // is found.
            if (kind == SessionKind.Agent)
                ResolveTools();
            // Passes null where a task launch passes the task's project and session id.
            var s = await Code.StartSessionAsync(kind, 120, 30, Ui.DarkActive, null, null);
            // Refreshed immediately so the new session renders and becomes active without waiting
            // for the manager's change event.
            sessions = [.. Code.Sessions];
            activeId = s.Id;
            // Clears the task selection so the new terminal is shown instead of a task view.
            task = null;
        }
        catch (Exception ex) { toast = ex.Message; }
        finally { begun = false; }
    }

    async Task RelaunchAsync(TerminalSession s, SessionKind kind)
    {
        // The old session is closed before the launch, so if the launch fails or another start is
        // in progress, the old session is still gone.
        Code.CloseSession(s.Id);
        await LaunchAsync(kind);
    }

    async Task StartBareSessionAsync()
    {
        if (begun) return;
        begun = true;
        try
        {
            // Starts a plain shell with the same defaults as LaunchAsync, then gives it a fixed
            // title and sends the BEc() text into the session through ForwardOutput.
            var s = await Code.StartSessionAsync(SessionKind.Shell, 120, 30, Ui.DarkActive, null, null);
            s.Title = UiText.BEC();
            sessions = [.. Code.Sessions];
            activeId = s.Id;
            s.ForwardOutput(UiText.BEc());
        }
        catch (Exception ex) { toast = ex.Message; }
        finally { begun = false; }
    }

    void SelectTask(string id)
    {
        // Removing the id undoes any earlier dismissal, so the tab shows again.
        task = id;
        seenTasks.Remove(id);
    }

    void DismissTask(string id)
    {
        // A dismissed task drops out of TaskTabs unless it is busy; it is also deselected if it
        // was the open one.
        seenTasks.Add(id);
        if (task == id)
            task = null;
    }

    async Task StartTaskSessionAsync(CodeTask t)
    {
        if (begun) return;
        begun = true;
        toast = null;
        try
        {
            // The agent is released before a session is started on the task's project.
            CodeTasks.ReleaseAgent(t);
            // Passes the task's session id only when the task has one.
            var s = await Code.StartSessionAsync(SessionKind.Agent, 120, 30, Ui.DarkActive, t.Project, t.HasSession ? t.SessionId : null);
            s.Title = UiText.BEB() + t.ProjectName;
            sessions = [.. Code.Sessions];
            activeId = s.Id;
            task = null;
        }
        catch (Exception ex) { toast = ex.Message; }
        finally { begun = false; }
    }

    async Task SelectSessionAsync(int id)
    {
        activeId = id;
        task = null;
        // Without a ready JS host, only the selection changes and no focus call is made.
        if (cursor)
            await JS.InvokeVoidAsync(UiText.Bdy(), id, true);
    }

    async Task CloseAsync(TerminalSession s)
    {
        // Only running sessions ask for confirmation; for an exited session the check
        // short-circuits and ConfirmAsync is never called.
        if (!s.Exited && !await MainWindow.ConfirmAsync(UiText.BEA() + s.Title + UiText.BEa()))
            return;
        Code.CloseSession(s.Id);
    }

    async Task PickFolderAsync()
    {
        string? folder = await MainWindow.PickFolderAsync(UiText.BEe(), Code.Folder);
        // A cancelled picker returns null and the stored folder is left unchanged.
        if (folder != null)
            Save(() => Cfg.Value.CodeFolder = folder);
    }

    /// <summary>
    /// Applies the mutation first and then persists the settings, so the saved state always
    /// contains the change.
    /// </summary>
    void Save(Action change)
    {
        change();
        Cfg.Save();
    }

    void SetFontSize(int size) => Save(() => Cfg.Value.CodeFontSize = size);

    /// <summary>
    /// Called from JS with data for a session id and passed to ForwardOutput; it is dropped
    /// silently when the id no longer resolves to a session.
    /// </summary>
    [JSInvokable]
    public void Input(int id, string data) => Code.FindById(id)?.ForwardOutput(data);

    /// <summary>
    /// JS reports a new terminal size here; sessions that are already closed are ignored.
    /// </summary>
    [JSInvokable]
    public void Resize(int id, int cols, int rows) => Code.FindById(id)?.Resize(cols, rows);

    [JSInvokable]
    public void Title(int id, string title) { }

    [JSInvokable]
    public void OpenLink(string uri)
    {
        // Only absolute URIs whose scheme matches one of the two allowed values are opened;
        // relative or malformed input does nothing.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && (parsed.Scheme == UiText.lg() || parsed.Scheme == UiText.lH()))
            LicenseManager.OpenUrl(parsed.AbsoluteUri);
    }

    /// <summary>
    /// The WPF clipboard has to be used on its STA UI thread, so the read is dispatched there and
    /// JS awaits the resulting task.
    /// </summary>
    [JSInvokable]
    public Task<string> ClipboardText() =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync<string>(ReadClipboard).Task;

    static string ReadClipboard()
    {
        try
        {
            // Returns Bp() when the clipboard holds no text, and also when reading it throws.
            return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : UiText.Bp();
        }
        catch
        {
            return UiText.Bp();
        }
    }

    [JSInvokable]
    public void CopyText(string text) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The write runs on the WPF dispatcher without being awaited; any exception from the
            // clipboard is swallowed and JS is not told.
            try { System.Windows.Clipboard.SetText(text); } catch { }
        });

    public async ValueTask DisposeAsync()
    {
        // Set first so the render loop returns at its next wake-up even if the steps below fail
        // partway.
        disposed = true;
        // Disposing the timer makes the pending WaitForNextTickAsync end, which stops the loop.
        renderTick?.Dispose();
        Code.RemoveSessionsChangedHandler(OnSessionsChanged);
        CodeTasks.RemoveActivityHandler(Redraw);
        Engine.Changed -= Redraw;
        License.RemoveStateChangedHandler(Redraw);
        Ui.Changed -= OnUiChanged;
        Cfg.Changed -= OnSettingsChanged;
        // The JS teardown may throw once the JS side is gone; the catch keeps dispose going so
        // selfRef is still released.
        try
        {
            foreach (int id in bound)
                await JS.InvokeVoidAsync(UiText.BEb(), id);
        }
        catch { }
        selfRef?.Dispose();
    }

    /// <summary>
    /// Both overloads bind the callback to this component as receiver, so Blazor rerenders it after
    /// the handler runs, whether it is synchronous or async.
    /// </summary>
    EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Uses three sequence numbers, from seq to seq plus 2, so callers continue three higher. For
    /// example, AddIcon at 19 is followed by content at 22.
    /// </summary>
    static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, UiText.bY(), name);
        b.AddComponentParameter(seq + 2, UiText.bZ(), size);
        b.CloseComponent();
    }

    /// <summary>
    /// A hand-built render tree: each sequence number is fixed per source position, so loop bodies
    /// repeat the same numbers per item, and AddIcon calls leave gaps of three.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, UiText.bR());
        b.AddAttribute(1, UiText.br(), UiText.lh());

        // Header: engine status and usage.
        b.OpenElement(2, UiText.bR());
        b.AddAttribute(3, UiText.br(), UiText.lI());
        b.AddMarkupContent(4, UiText.li());
        b.OpenElement(5, UiText.bR());
        b.AddAttribute(6, UiText.br(), UiText.lJ());
        if (Engine.IsReady)
        {
            b.OpenElement(7, UiText.bw());
            b.AddAttribute(8, UiText.br(), UiText.fd());
            b.AddAttribute(9, UiText.bv(), UiText.lj());
            b.AddMarkupContent(10, UiText.fE());
            b.AddContent(11, Engine.Model.Name);
            b.AddMarkupContent(12, UiText.eG());
            b.AddContent(13, FormatContext(Engine.MaxContext));
            b.AddContent(14, UiText.lf());
            b.CloseElement();
        }
        else if (Engine.IsBusyLoading)
        {
            b.AddMarkupContent(15, UiText.lK());
        }
        else
        {
            b.OpenElement(16, UiText.bt());
            b.AddAttribute(17, UiText.br(), UiText.DO());
            b.AddAttribute(18, UiText.bV(), Click(() => Ui.Go(AppPage.Model)));
            AddIcon(b, 19, UiText.by(), 13);
            b.AddContent(22, UiText.lk());
            b.CloseElement();
        }

        UsageInfo usage = License.CodeUsage;
        b.OpenElement(23, UiText.bt());
        // The class gains one modifier for an unlimited plan and another for an exhausted quota.
        b.AddAttribute(24, UiText.br(), UiText.lL() + (License.CodeUnlimited ? UiText.Fv() : usage.Exhausted ? UiText.FV() : UiText.Bp()));
        b.AddAttribute(25, UiText.bV(), Click(() => Ui.OpenLicense(null)));
        b.AddAttribute(26, UiText.bv(), License.CodeUnlimited ? License.PlanName + UiText.lM() : UiText.ll());
        b.OpenElement(27, UiText.bw());
        b.AddAttribute(28, UiText.br(), UiText.FX());
        AddIcon(b, 29, UiText.CJ(), 13);
        b.AddContent(32, UiText.lm());
        b.CloseElement();
        if (License.CodeUnlimited)
        {
            b.AddMarkupContent(33, UiText.lN());
        }
        else
        {
            b.OpenElement(34, UiText.bw());
            b.AddAttribute(35, UiText.br(), UiText.Fy());
            b.AddContent(36, usage.Used.ToString(UiText.bE()));
            b.OpenElement(37, UiText.dA());
            b.AddContent(38, UiText.FZ());
            b.AddContent(39, usage.Limit.ToString(UiText.bE()));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(40, UiText.ln());
            b.OpenElement(41, UiText.bR());
            b.AddAttribute(42, UiText.br(), UiText.Fz());
            b.OpenElement(43, UiText.bR());
            // Example: Used 150 with Limit 100 is clamped to 100 percent; a Limit of 0 divides by
            // 1 and clamps Used to 0, giving 0 percent.
            double percent = 100d * Math.Min(usage.Used, usage.Limit) / Math.Max(1, usage.Limit);
            // Formatted with the invariant culture so the number in the style value never picks up
            // a locale's decimal comma.
            b.AddAttribute(44, UiText.bX(), UiText.fA() + percent.ToString(UiText.Cc(), CultureInfo.InvariantCulture) + UiText.CD());
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Tabs and toolbar.
        b.AddMarkupContent(45, UiText.lO());
        b.OpenElement(46, UiText.bR());
        b.AddAttribute(47, UiText.br(), UiText.lo());
        b.OpenElement(48, UiText.bR());
        b.AddAttribute(49, UiText.br(), UiText.lP());
        b.AddAttribute(50, UiText.lp(), UiText.lQ());
        foreach (var s in sessions)
        {
            b.OpenElement(51, UiText.bR());
            // A session tab is marked active only when no task is selected, matching the host
            // highlighting further down.
            b.AddAttribute(52, UiText.br(), UiText.lq() + (s.Id == activeId && task == null ? UiText.bu() : UiText.Bp()) + UiText.bJ() + (s.Exited ? UiText.lR() : UiText.Bp()));
            b.AddAttribute(53, UiText.lp(), UiText.lr());
            b.AddAttribute(54, UiText.bv(), SessionTooltip(s));
            b.AddAttribute(55, UiText.bV(), Click(() => SelectSessionAsync(s.Id)));
            AddIcon(b, 56, s.Kind == SessionKind.Agent ? UiText.cS() : UiText.CP(), 14);
            b.AddMarkupContent(59, UiText.ln());
            b.OpenElement(60, UiText.bw());
            b.AddAttribute(61, UiText.br(), UiText.lS());
            b.AddContent(62, s.Title);
            b.CloseElement();
            if (s.Exited)
                b.AddMarkupContent(63, UiText.ls());
            b.OpenElement(64, UiText.bt());
            b.AddAttribute(65, UiText.br(), UiText.lT());
            b.AddAttribute(66, UiText.bv(), UiText.kW());
            b.AddAttribute(67, UiText.bV(), Click(() => CloseAsync(s)));
            // Stops the click from reaching the tab, so closing a session does not also select it.
            b.AddEventStopPropagationAttribute(68, UiText.bV(), true);
            AddIcon(b, 69, UiText.em(), 13);
            b.CloseElement();
            b.CloseElement();
        }
        foreach (var t in TaskTabs)
        {
            b.OpenElement(72, UiText.bR());
            // A task with pending items gets the pending class even when it is also busy.
            b.AddAttribute(73, UiText.br(), UiText.lt() + (t.Id == task ? UiText.bu() : UiText.Bp()) + UiText.bJ() + (t.Pending > 0 ? UiText.lu() : t.Busy ? UiText.lU() : UiText.Bp()));
            b.AddAttribute(74, UiText.lp(), UiText.lr());
            string? device = t.Device;
            b.AddAttribute(75, UiText.bv(), t.Title + UiText.eG() + t.Project + (device != null ? UiText.lV() + device : UiText.Bp()));
            b.AddAttribute(76, UiText.bV(), Click(() => SelectTask(t.Id)));
            AddIcon(b, 77, UiText.Cq(), 14);
            b.AddMarkupContent(80, UiText.ln());
            b.OpenElement(81, UiText.bw());
            b.AddAttribute(82, UiText.br(), UiText.lS());
            b.AddContent(83, t.Title);
            b.CloseElement();
            if (t.Pending > 0)
            {
                b.OpenElement(84, UiText.bw());
                b.AddAttribute(85, UiText.br(), UiText.lv());
                b.AddContent(86, t.Pending);
                b.CloseElement();
            }
            b.OpenElement(87, UiText.bt());
            b.AddAttribute(88, UiText.br(), UiText.lT());
            b.AddAttribute(89, UiText.bv(), UiText.lW());
            b.AddAttribute(90, UiText.bV(), Click(() => DismissTask(t.Id)));
            // As with the session tabs, dismissing must not also select the task.
            b.AddEventStopPropagationAttribute(91, UiText.bV(), true);
            AddIcon(b, 92, UiText.em(), 13);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(95, UiText.lw());
        b.OpenElement(96, UiText.bR());
        b.AddAttribute(97, UiText.br(), UiText.lX());
        b.OpenElement(98, UiText.bt());
        b.AddAttribute(99, UiText.br(), UiText.gj());
        // Disabled while the tool is missing, the engine is not ready, or a launch is running; the
        // tooltip reports the first two reasons in that same order.
        b.AddAttribute(100, UiText.eP(), bundledPath == null || !Engine.IsReady || begun);
        b.AddAttribute(101, UiText.bV(), Click(() => LaunchAsync(SessionKind.Agent)));
        b.AddAttribute(102, UiText.bv(), bundledPath == null ? UiText.ly() : !Engine.IsReady ? UiText.lY() : UiText.lx());
        AddIcon(b, 103, UiText.cS(), 15);
        b.AddMarkupContent(106, UiText.lZ());
        b.CloseElement();
        b.AddMarkupContent(107, UiText.lz());
        b.OpenElement(108, UiText.bt());
        b.AddAttribute(109, UiText.br(), UiText.DB());
        b.AddAttribute(110, UiText.eP(), begun);
        b.AddAttribute(111, UiText.bV(), Click(() => LaunchAsync(SessionKind.Shell)));
        b.AddAttribute(112, UiText.bv(), UiText.MA());
        AddIcon(b, 113, UiText.EB(), 15);
        b.AddContent(116, ShellName);
        b.CloseElement();
        b.AddMarkupContent(117, UiText.lz());
        b.OpenElement(118, UiText.bt());
        b.AddAttribute(119, UiText.br(), UiText.ip() + (showTerms ? UiText.dy() : UiText.Bp()));
        b.AddAttribute(120, UiText.bv(), UiText.Ma());
        // Toggles the settings panel locally; nothing is saved.
        b.AddAttribute(121, UiText.bV(), Click(() => showTerms = !showTerms));
        AddIcon(b, 122, UiText.CS(), 17);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Settings panel.
        if (showTerms)
        {
            b.OpenElement(125, UiText.bR());
            b.AddAttribute(126, UiText.br(), UiText.MB());

            b.OpenElement(127, UiText.bR());
            b.AddAttribute(128, UiText.br(), UiText.Mb());
            b.AddMarkupContent(129, UiText.MC());
            b.OpenElement(130, UiText.bR());
            b.AddAttribute(131, UiText.br(), UiText.Mc());
            b.OpenElement(132, UiText.bw());
            b.AddAttribute(133, UiText.br(), UiText.MD());
            b.AddAttribute(134, UiText.bv(), Code.Folder);
            b.OpenElement(135, UiText.Md());
            b.AddContent(136, Code.Folder);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(137, UiText.bt());
            b.AddAttribute(138, UiText.br(), UiText.DB());
            b.AddAttribute(139, UiText.bV(), Click(PickFolderAsync));
            AddIcon(b, 140, UiText.ge(), 14);
            b.AddContent(143, UiText.ME());
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(144, UiText.lz());

            b.OpenElement(145, UiText.bR());
            b.AddAttribute(146, UiText.br(), UiText.Mb());
            b.AddMarkupContent(147, UiText.Me());
            b.OpenElement(148, UiText.bR());
            b.AddAttribute(149, UiText.br(), UiText.dx());
            b.OpenElement(150, UiText.bt());
            b.AddAttribute(151, UiText.br(), Cfg.Value.CodeShell == UiText.MF() ? UiText.dy() : UiText.Bp());
            b.AddAttribute(152, UiText.bV(), Click(() => Save(() => Cfg.Value.CodeShell = UiText.MF())));
            b.AddContent(153, UiText.le());
            b.CloseElement();
            // The pwsh option is listed only when available, but a saved pwsh value still gets its
            // label through ShellName.
            if (AgentSessionManager.HasPwsh)
            {
                b.OpenElement(154, UiText.bt());
                b.AddAttribute(155, UiText.br(), Cfg.Value.CodeShell == UiText.lD() ? UiText.dy() : UiText.Bp());
                b.AddAttribute(156, UiText.bV(), Click(() => Save(() => Cfg.Value.CodeShell = UiText.lD())));
                b.AddContent(157, UiText.lE());
                b.CloseElement();
            }
            b.OpenElement(158, UiText.bt());
            b.AddAttribute(159, UiText.br(), Cfg.Value.CodeShell == UiText.lc() ? UiText.dy() : UiText.Bp());
            b.AddAttribute(160, UiText.bV(), Click(() => Save(() => Cfg.Value.CodeShell = UiText.lc())));
            b.AddContent(161, UiText.ld());
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(162, UiText.lz());

            b.OpenElement(163, UiText.bR());
            b.AddAttribute(164, UiText.br(), UiText.Mb());
            b.AddMarkupContent(165, UiText.Mf());
            b.OpenElement(166, UiText.cU());
            b.AddAttribute(167, UiText.br(), UiText.cu());
            b.OpenElement(168, UiText.cV());
            b.AddAttribute(169, UiText.cv(), UiText.cW());
            b.AddAttribute(170, UiText.cw(), Cfg.Value.CodeThinking);
            // The checkbox change value is unboxed to bool and saved immediately.
            b.AddAttribute(171, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, e => Save(() => Cfg.Value.CodeThinking = (bool)e.Value!)));
            b.CloseElement();
            b.AddMarkupContent(172, UiText.cx());
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(173, UiText.lz());

            b.OpenElement(174, UiText.bR());
            b.AddAttribute(175, UiText.br(), UiText.Mb());
            b.AddMarkupContent(176, UiText.MG());
            b.OpenElement(177, UiText.bR());
            b.AddAttribute(178, UiText.br(), UiText.dx());
            b.OpenElement(179, UiText.bt());
            b.AddAttribute(180, UiText.br(), Cfg.Value.CodeSampling != UiText.Mg() ? UiText.dy() : UiText.Bp());
            b.AddAttribute(181, UiText.bV(), Click(() => Save(() => Cfg.Value.CodeSampling = UiText.mO())));
            b.AddContent(182, UiText.MH());
            b.CloseElement();
            b.AddMarkupContent(183, UiText.ln());
            b.OpenElement(184, UiText.bt());
            b.AddAttribute(185, UiText.br(), Cfg.Value.CodeSampling == UiText.Mg() ? UiText.dy() : UiText.Bp());
            b.AddAttribute(186, UiText.bV(), Click(() => Save(() => Cfg.Value.CodeSampling = UiText.Mg())));
            b.AddContent(187, UiText.Mh());
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(188, UiText.lz());

            b.OpenElement(189, UiText.bR());
            b.AddAttribute(190, UiText.br(), UiText.Mb());
            b.AddMarkupContent(191, UiText.MI());
            b.OpenElement(192, UiText.bR());
            b.AddAttribute(193, UiText.br(), UiText.dx());
            // Each foreach iteration has its own size variable, so every button's lambda saves its
            // own value.
            foreach (int size in new[] { 12, 13, 14, 15, 16, 18 })
            {
                b.OpenElement(194, UiText.bt());
                b.AddAttribute(195, UiText.br(), Cfg.Value.CodeFontSize == size ? UiText.dy() : UiText.Bp());
                b.AddAttribute(196, UiText.bV(), Click(() => SetFontSize(size)));
                b.AddContent(197, size);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(198, UiText.lz());

            b.OpenElement(199, UiText.bR());
            b.AddAttribute(200, UiText.br(), UiText.Mb());
            b.AddMarkupContent(201, UiText.Mi());
            b.OpenElement(202, UiText.cU());
            b.AddAttribute(203, UiText.br(), UiText.cu());
            b.OpenElement(204, UiText.cV());
            b.AddAttribute(205, UiText.cv(), UiText.cW());
            b.AddAttribute(206, UiText.cw(), Cfg.Value.CodeSkipPermissions);
            b.AddAttribute(207, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, e => Save(() => Cfg.Value.CodeSkipPermissions = (bool)e.Value!)));
            b.CloseElement();
            b.AddMarkupContent(208, UiText.cx());
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(209, UiText.lz());
            b.AddMarkupContent(210, UiText.MJ());
            b.CloseElement();
        }

        // Main area.
        b.OpenElement(211, UiText.bR());
        b.AddAttribute(212, UiText.br(), UiText.Mj());
        // The toast is read once into a local so the check and the displayed text use the same
        // value.
        string? error = toast;
        if (error != null)
        {
            b.OpenElement(213, UiText.bR());
            b.AddAttribute(214, UiText.br(), UiText.MK());
            AddIcon(b, 215, UiText.cF(), 16);
            b.OpenElement(218, UiText.bw());
            b.AddContent(219, error);
            b.CloseElement();
            b.OpenElement(220, UiText.bt());
            b.AddAttribute(221, UiText.br(), UiText.dD());
            b.AddAttribute(222, UiText.bV(), Click(() => toast = null));
            AddIcon(b, 223, UiText.em(), 14);
            b.CloseElement();
            b.CloseElement();
        }

        // If the selected id no longer resolves to a task, the page falls back to the empty state
        // or the terminals.
        CodeTask? openTask = task != null ? CodeTasks.FindTaskById(task) : null;
        if (openTask != null)
        {
            b.OpenElement(226, UiText.bR());
            b.AddAttribute(227, UiText.br(), UiText.Mk());
            b.OpenComponent<CodeTaskView>(228);
            b.AddComponentParameter(229, UiText.ML(), openTask);
            // The view can start a session for the task or report a message, which then shows in
            // the toast.
            b.AddComponentParameter(230, UiText.Ml(), EventCallback.Factory.Create<CodeTask>(this, StartTaskSessionAsync));
            b.AddComponentParameter(231, UiText.MM(), EventCallback.Factory.Create<string>(this, message => toast = message));
            b.CloseComponent();
            b.CloseElement();
        }
        else if (sessions.Count == 0)
        {
            // Empty state, shown only when there are no sessions and no task is open.
            b.OpenElement(232, UiText.bR());
            b.AddAttribute(233, UiText.br(), UiText.cL());
            b.OpenElement(234, UiText.bR());
            b.AddAttribute(235, UiText.br(), UiText.Mm());

            b.OpenElement(236, UiText.cQ());
            b.AddAttribute(237, UiText.br(), UiText.cq());
            b.OpenElement(238, UiText.bR());
            b.AddAttribute(239, UiText.br(), UiText.MN());
            b.OpenElement(240, UiText.bw());
            b.AddAttribute(241, UiText.br(), UiText.Mn());
            AddIcon(b, 242, UiText.cS(), 22);
            b.CloseElement();
            b.AddMarkupContent(245, UiText.MO());
            b.OpenElement(246, UiText.bR());
            b.AddMarkupContent(247, UiText.Mo());
            b.OpenElement(248, UiText.dF());
            b.AddAttribute(249, UiText.br(), UiText.df());
            b.AddContent(250, UiText.MP());
            b.AddContent(251, Engine.IsReady ? Engine.Model.Name : UiText.Mp());
            b.AddContent(252, UiText.MQ());
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            // Without the bundled tool, the page offers an install session and a button that runs
            // ResolveTools again.
            if (bundledPath == null)
            {
                b.AddMarkupContent(253, UiText.Mq());
                b.OpenElement(254, UiText.bR());
                b.AddAttribute(255, UiText.br(), UiText.MR());
                b.OpenElement(256, UiText.bt());
                b.AddAttribute(257, UiText.br(), UiText.et());
                b.AddAttribute(258, UiText.eP(), begun);
                b.AddAttribute(259, UiText.bV(), Click(() => LaunchAsync(SessionKind.Install)));
                AddIcon(b, 260, UiText.HK(), 16);
                b.AddContent(263, UiText.Mr());
                b.CloseElement();
                b.AddMarkupContent(264, UiText.MS());
                b.OpenElement(265, UiText.bt());
                b.AddAttribute(266, UiText.br(), UiText.gg());
                b.AddAttribute(267, UiText.bV(), Click(ResolveTools));
                AddIcon(b, 268, UiText.eR(), 15);
                b.AddContent(271, UiText.Ms());
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(272, UiText.MO());
                b.OpenElement(273, UiText.bR());
                b.AddAttribute(274, UiText.br(), UiText.MT());
                b.AddAttribute(275, UiText.bX(), UiText.Dr());
                b.OpenElement(276, UiText.bw());
                b.AddContent(277, UiText.Mt());
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                // With the tool present, the page shows the folder and context summary, and agent
                // launch stays disabled until the engine is ready.
                b.OpenElement(278, UiText.jM());
                b.AddAttribute(279, UiText.br(), UiText.MU());
                b.OpenElement(280, UiText.jm());
                b.AddContent(281, UiText.Mu());
                b.OpenElement(282, UiText.cy());
                b.AddAttribute(283, UiText.br(), UiText.MD());
                b.AddContent(284, Code.Folder);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(285, UiText.MS());
                b.OpenElement(286, UiText.jm());
                b.AddContent(287, UiText.MV());
                b.AddContent(288, Engine.IsReady ? FormatContext(Engine.MaxContext) + UiText.IH() : UiText.Mv());
                b.AddContent(289, UiText.MW());
                b.CloseElement();
                b.AddMarkupContent(290, UiText.MS());
                b.AddMarkupContent(291, UiText.Mw());
                b.CloseElement();
                b.AddMarkupContent(292, UiText.MO());
                b.AddMarkupContent(293, UiText.MX());
                b.OpenElement(294, UiText.bR());
                b.AddAttribute(295, UiText.br(), UiText.MR());
                b.OpenElement(296, UiText.bt());
                b.AddAttribute(297, UiText.br(), UiText.et());
                b.AddAttribute(298, UiText.eP(), !Engine.IsReady || begun);
                b.AddAttribute(299, UiText.bV(), Click(() => LaunchAsync(SessionKind.Agent)));
                AddIcon(b, 300, UiText.cS(), 16);
                b.AddContent(303, UiText.Mx());
                b.CloseElement();
                b.AddMarkupContent(304, UiText.MS());
                b.OpenElement(305, UiText.bt());
                b.AddAttribute(306, UiText.br(), UiText.ft());
                b.AddAttribute(307, UiText.bV(), Click(PickFolderAsync));
                AddIcon(b, 308, UiText.ge(), 15);
                b.AddContent(311, UiText.MY());
                b.CloseElement();
                b.CloseElement();
                if (!Engine.IsReady)
                {
                    b.OpenElement(312, UiText.dF());
                    b.AddAttribute(313, UiText.br(), UiText.Dp());
                    b.AddAttribute(314, UiText.bX(), UiText.dM());
                    b.AddContent(315, Engine.IsBusyLoading ? UiText.HO() : UiText.My());
                    b.CloseElement();
                }
            }
            // Shown in both branches when no Git Bash path was found, with a plain shell session
            // as the offered way forward.
            if (gitBash == null)
            {
                b.OpenElement(316, UiText.bR());
                b.AddAttribute(317, UiText.br(), UiText.MZ());
                AddIcon(b, 318, UiText.cE(), 15);
                b.AddMarkupContent(321, UiText.MS());
                b.AddMarkupContent(322, UiText.Mz());
                b.OpenElement(323, UiText.bt());
                b.AddAttribute(324, UiText.br(), UiText.DB());
                b.AddAttribute(325, UiText.eP(), begun);
                b.AddAttribute(326, UiText.bV(), Click(StartBareSessionAsync));
                b.AddContent(327, UiText.mA());
                b.CloseElement();
                b.CloseElement();
            }
            b.OpenElement(328, UiText.dF());
            b.AddAttribute(329, UiText.br(), UiText.ma());
            b.AddContent(330, UiText.mB());
            // Shows the unlimited text, or otherwise the limit; the price text is added only for
            // unlicensed users.
            b.AddContent(331, License.CodeUnlimited
                ? UiText.md()
                : License.CodeLimit?.ToString(UiText.bE()) + UiText.mb() + (License.IsLicensed
                    ? UiText.Bp()
                    : UiText.mC() + LicenseManager.PriceApi1000 + UiText.mc() + LicenseManager.PriceUnlimited + UiText.mD()));
            b.AddMarkupContent(332, UiText.mE());
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(333, UiText.ln());
            b.OpenElement(334, UiText.cQ());
            b.AddAttribute(335, UiText.br(), UiText.me());
            b.OpenElement(336, UiText.bR());
            b.AddMarkupContent(337, UiText.mF());
            b.OpenElement(338, UiText.dF());
            b.AddAttribute(339, UiText.br(), UiText.df());
            b.AddContent(340, ShellName);
            b.AddContent(341, UiText.mf());
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(342, UiText.mG());
            b.OpenElement(343, UiText.bt());
            b.AddAttribute(344, UiText.br(), UiText.ft());
            b.AddAttribute(345, UiText.eP(), begun);
            b.AddAttribute(346, UiText.bV(), Click(() => LaunchAsync(SessionKind.Shell)));
            AddIcon(b, 347, UiText.CP(), 15);
            b.AddContent(350, UiText.mg());
            b.AddContent(351, ShellName);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // One terminal host per session.
        foreach (var s in sessions)
        {
            // Every host is rendered on every pass and only the active one gets the extra class,
            // so inactive terminals keep their element and their binding.
            b.OpenElement(352, UiText.bR());
            b.AddAttribute(353, UiText.br(), UiText.mH() + (s.Id == activeId && task == null ? UiText.bu() : UiText.Bp()));
            b.AddAttribute(354, UiText.mh(), s.Id);
            // Keying by session id lets Blazor keep each host element matched to its own session
            // when sessions are added or removed, so no bound terminal moves to another element.
            b.SetKey(s.Id);
            b.OpenComponent<Logo>(355);
            b.AddComponentParameter(356, UiText.@is(), UiText.mI());
            b.AddComponentParameter(357, UiText.bZ(), 190);
            b.AddComponentParameter(358, UiText.ev(), UiText.mi());
            b.CloseComponent();
            // Warns when a running agent session was started with a different model or context
            // size than the engine now has.
            if (s.Kind == SessionKind.Agent && Engine.IsReady
                && (s.ModelId != Engine.Model.Id || s.Context != Engine.MaxContext) && !s.Exited)
            {
                b.OpenElement(359, UiText.bR());
                b.AddAttribute(360, UiText.br(), UiText.mJ());
                AddIcon(b, 361, UiText.cE(), 14);
                b.AddContent(364, UiText.mj());
                // Shows the catalog name when the id is known and otherwise the raw id; a null id
                // is looked up as Bp().
                b.AddContent(365, ModelCatalog.Exists(s.ModelId ?? UiText.Bp()) ? ModelCatalog.Get(s.ModelId).Name : s.ModelId);
                b.AddContent(366, UiText.mK());
                b.AddContent(367, FormatContext(s.Context));
                b.AddContent(368, UiText.mk());
                b.AddContent(369, Engine.Model.Name);
                b.AddContent(370, UiText.mK());
                b.AddContent(371, FormatContext(Engine.MaxContext));
                b.AddContent(372, UiText.mL());
                b.CloseElement();
            }
            if (s.Exited)
            {
                b.OpenElement(373, UiText.bR());
                b.AddAttribute(374, UiText.br(), UiText.mJ());
                AddIcon(b, 375, UiText.cE(), 14);
                b.AddMarkupContent(378, UiText.mG());
                // For install sessions, exit code 0 selects the success text and any other code
                // the failure text; every other kind shares one message.
                b.AddContent(379, s.Kind == SessionKind.Install ? (s.ExitCode == 0 ? UiText.mm() : UiText.mM()) : UiText.ml());
                // After an install with the tool now found, the button replaces the install
                // session with an agent session; an install without a found tool gets no button.
                if (s.Kind == SessionKind.Install && bundledPath != null)
                {
                    b.OpenElement(380, UiText.bt());
                    b.AddAttribute(381, UiText.br(), UiText.gj());
                    b.AddAttribute(382, UiText.eP(), !Engine.IsReady);
                    b.AddAttribute(383, UiText.bV(), Click(() => RelaunchAsync(s, SessionKind.Agent)));
                    b.AddContent(384, UiText.Mx());
                    b.CloseElement();
                }
                else if (s.Kind != SessionKind.Install)
                {
                    b.OpenElement(385, UiText.bt());
                    b.AddAttribute(386, UiText.br(), UiText.DB());
                    b.AddAttribute(387, UiText.bV(), Click(() => RelaunchAsync(s, s.Kind)));
                    b.AddContent(388, UiText.mN());
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.OpenElement(389, UiText.bR());
            b.AddAttribute(390, UiText.br(), UiText.mn());
            // The captured reference lets OnAfterRenderAsync bind this session's terminal on the
            // next pass.
            b.AddElementReferenceCapture(391, element => refs[s.Id] = element);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }
}
