/*
 * Renders one chat message and keeps its view in step with the message's review state. The
 * lifecycle hooks watch `M.Refine.Running` across renders: the panel scrolls once when a review
 * starts, and a closing stamp stays up for a short window after it ends, with a delayed re-render
 * to clear it. Editing is a round trip: `EditMessage` opens the box and hands JS a .NET reference,
 * JS calls `EditKey`, and that either resends or discards the edit. The static helpers build the
 * text for web logs, source tooltips, durations and review outcomes. Version diffs come from
 * `TextDiff` and are cached only after the review stops running.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Syrinix.Services.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Assets;

namespace Syrinix.Components;

/// <summary>One message in the conversation. Assistant replies show a collapsible thinking section,
/// the web and review steps behind them, and usage stats once they're done.</summary>
public partial class MessageView : ComponentBase, IDisposable
{
    private const int SourcesShown = 8;

    [Parameter, EditorRequired] public ChatMessage M { get; set; } = null!;
    [Parameter] public bool CanRegenerate { get; set; }
    [Parameter] public bool CanEdit { get; set; }
    [Parameter] public bool ShowStats { get; set; } = true;
    [Parameter] public EventCallback OnRegenerate { get; set; }
    [Parameter] public EventCallback<string> OnResend { get; set; }
    [Parameter] public EventCallback OnUnlock { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public EventCallback OnStop { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Passed to JS by `ShowRefine`, so it is only valid after the element has rendered.
    /// </summary>
    private ElementReference thinkingStep;
    /// <summary>
    /// Running state seen by the previous `OnParametersSet`. A change from true to false is what
    /// starts the done window.
    /// </summary>
    private bool wasRunning;
    private DateTime doneUntil;
    /// <summary>
    /// Running state seen by the previous `OnAfterRenderAsync`, so the panel scrolls once per
    /// review rather than on every render.
    /// </summary>
    private bool running;
    private bool editState;
    private string editText = "";
    private ElementReference editBox;
    /// <summary>
    /// Created on the first edit, reused for later edits, and released in `Dispose`.
    /// </summary>
    private DotNetObjectReference<MessageView>? editRef;
    private bool? thinkOpen;
    private bool copied;
    private bool webOpen;
    private bool sourcesExpanded;
    /// <summary>
    /// Key of the item currently peeked; `Peek` toggles it and `Key` builds the keys.
    /// </summary>
    private string? tapped;
    private bool? refineOpen;

    /// <summary>Rendered diffs per (version, reviewed version), kept once the review has finished.</summary>
    private readonly Dictionary<(int Version, int Reviewed), (string Html, int Plus, int Minus)> diffs = [];

    private static readonly Dictionary<string, object> EditorAttributes = new() { [UiText.dK()] = UiText.QQ() };
    private static readonly Dictionary<string, object> GoldAttributes = new() { [UiText.YK()] = UiText.QQ() };
    private static readonly Dictionary<string, object> DockAttributes = new()
    {
        [UiText.lp()] = UiText.UD(),
        [UiText.BGR()] = UiText.BGr(),
    };

    /// <summary>
    /// The invariant culture keeps the decimal separator the same whatever the user's locale is.
    /// </summary>
    private static Dictionary<string, object> ProgressAttributes(double progress) => new()
    {
        [UiText.Bga()] = progress.ToString(UiText.BgB(), CultureInfo.InvariantCulture),
    };

    private static MarkupString Raw(string html) => new(html);

    /// <summary>The review finished a moment ago: the closing stamp stays up until then.</summary>
    private bool RefineDone => M.Refine is { Running: false } && DateTime.UtcNow < doneUntil;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        bool busy = M.Refine is { Running: true };
        if (busy && !running)
        {
            running = true;
            // Failures from the JS call are swallowed so that scrolling can never break rendering.
            try { await JS.InvokeVoidAsync("scrollPanelBottom"); } catch { }
        }
        else if (!busy) running = false;
    }

    protected override void OnParametersSet()
    {
        bool busy = M.Refine is { Running: true };
        // Fires only on the render where a review has just stopped and produced at least one pass.
        if (wasRunning && !busy && M.Refine?.Passes is { Count: > 0 })
        {
            // The window is 2.8 s and `RefreshLater` waits 2.9 s, so its re-render lands after
            // `doneUntil` and `RefineDone` turns false.
            doneUntil = DateTime.UtcNow.AddSeconds(2.8);
            _ = RefreshLater();
        }
        wasRunning = busy;
    }

    private async Task RefreshLater()
    {
        await Task.Delay(2900);
        // Runs on the renderer's context; errors, such as the component having gone away, are
        // ignored.
        try { await InvokeAsync(StateHasChanged); } catch { }
    }

    private async Task ShowRefine()
    {
        refineOpen = true;
        StateHasChanged();
        // Yielding lets the render with `refineOpen` set happen first, so `thinkingStep` points at
        // a live element when JS receives it.
        await Task.Yield();
        try { await JS.InvokeVoidAsync(UiText.Bgi(), thinkingStep); } catch { }
    }

    /// <summary>
    /// Whole minutes, a separator, then the leftover seconds in the `GT` format; for example, 125.7
    /// s becomes 2 and 5.
    /// </summary>
    private static string Clock(double seconds) =>
        $"{(int)seconds / 60}{UiText.Oh()}{((int)seconds % 60).ToString(UiText.GT())}";

    private async Task EditMessage()
    {
        if (!CanEdit) return;
        editText = M.Content;
        editState = true;
        StateHasChanged();
        // Yields so the edit box exists before `editBox` is sent to JS.
        await Task.Yield();
        editRef ??= DotNetObjectReference.Create(this);
        try { await JS.InvokeVoidAsync("bubbleEdit", editBox, editRef); } catch { }
    }

    /// <summary>Keys from the edit box: one sends the edited text, another cancels the edit.</summary>
    [JSInvokable]
    public Task EditKey(string key) => InvokeAsync(async () =>
    {
        if (key == UiText.JT()) await Send();
        else if (key == UiText.BtJ()) Discard();
        StateHasChanged();
    });

    private void Discard()
    {
        editState = false;
        editText = "";
    }

    /// <summary>
    /// Blank text still counts as composed when the message carries images or attachments.
    /// </summary>
    private bool HasComposedText() =>
        editText.Trim().Length > 0 || M.Images.Count > 0 || M.Attachments.Count > 0;

    private async Task Send()
    {
        // `editState` is cleared before the callback runs, so the box closes whatever the parent
        // does with the text.
        if (!editState || !CanEdit || !HasComposedText()) return;
        editState = false;
        await OnResend.InvokeAsync(editText.Trim());
    }

    public void Dispose() => editRef?.Dispose();

    private async Task Copy()
    {
        // Messages whose role matches `Io` are copied as plain text; all others are copied as
        // their raw content.
        await JS.InvokeVoidAsync("bubbleCopy",
            M.Role == UiText.Io() ? M.PlainText() : M.Content);
        copied = true;
        StateHasChanged();
        // The copied flag stays set for 1.4 s.
        await Task.Delay(1400);
        copied = false;
    }

    // --- sources and the web stages behind a reply ---

    private static void OpenSource(SourceRef source)
    {
        // A URL takes precedence over a local path. A path is opened only if the file exists, and
        // launch failures are ignored.
        if (source.Url is not null)
        {
            OpenLink(source.Url);
            return;
        }
        if (File.Exists(source.Path))
        {
            try { Process.Start(new ProcessStartInfo(source.Path) { UseShellExecute = true }); } catch { }
        }
    }

    private static void OpenLink(string url)
    {
        // Only absolute URIs with one of two accepted schemes are passed on; anything else is
        // dropped silently.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == UiText.lg() || uri.Scheme == UiText.lH()))
            global::Copilot.LicenseManager.OpenUrl(uri.AbsoluteUri);
    }

    private static string PageLine(WebPageLog page)
    {
        // Site, plus the published value when present. Pages that weren't read append their
        // status; read pages get a marker for how they were fetched.
        string head = page.Site + (page.Published is { } published ? UiText.eG() + published : "");
        if (page.Status != UiText.wu())
            return head + UiText.eG() + page.Status + (page.Source.HasValue ? UiText.wV() : "");
        return head
            + (page.Via == UiText.wv() ? UiText.ww() : page.Via == UiText.ms() ? UiText.wW() : "")
            + (!page.Source.HasValue ? UiText.wX() : "");
    }

    private static string WebSummary(WebSearchLog log)
    {
        // Counts linked pages whose status equals the read status, then picks the singular or
        // plural word from that count; for example, read = 1 takes `ca`.
        int read = log.Linked.Count(p => p.Status == UiText.wu());
        string linked = log.Linked.Count == 0
            ? ""
            : read != 0
                ? $"{UiText.wx()}{read}{UiText.wY()}{(read == 1 ? UiText.ca() : UiText.wy())}"
                : UiText.wZ();
        string took = $"{UiText.eG()}{log.Seconds.ToString(UiText.eg())}{UiText.GN()}";
        // Without a search, the linked part leads the sentence, so its first letter is
        // capitalised.
        if (!log.Searched)
            return char.ToUpper(linked[0]) + linked.Substring(1) + took;
        string searched = $"{UiText.wz()}{log.Queries.Count}{UiText.bJ()}{(log.Queries.Count == 1 ? UiText.aZ() : UiText.XA())}"
            + $"{UiText.Xa()}{log.Read}{UiText.bJ()}{(log.Read == 1 ? UiText.ca() : UiText.wy())}";
        return searched + (linked.Length > 0 ? UiText.eG() + linked : "") + took;
    }

    private static string Detail(WebPageLog page) => page.Status == UiText.wu()
        ? page.Site + UiText.XB() + (page.Screenshot ? UiText.XC() : UiText.Xb())
        : page.Site + UiText.Xc() + page.Status;

    private static string Detail(WebSearchLog log)
    {
        // Keeps only engine entries containing the marker and cuts each at its first colon; for
        // example, "abc:xyz" becomes "abc".
        string engines = string.Join(UiText.lF(), log.Engines
            .Where(e => e.Contains(UiText.BGQ()))
            .Select(e => e.Substring(0, e.IndexOf(':'))));
        return $"{log.Results}{UiText.XD()}{engines}{UiText.eG()}{log.Passages}{UiText.Xd()}"
            + $"{(log.Embedded ? UiText.Xe() : UiText.XE())}{UiText.eG()}{WebSearchService.DepthName(log.Depth)}{UiText.XF()}";
    }

    /// <summary>
    /// Local hits show name, location and similarity; web hits show the name with the URL on a
    /// second line.
    /// </summary>
    private static string SourceTitle(SourceRef hit) => hit.Url is null
        ? $"{hit.Name}{(hit.Location.Length > 0 ? UiText.lF() + hit.Location : "")}{UiText.YM()}{hit.Similarity.ToString(UiText.nl())}{UiText.Ym()}{hit.Snippet}"
        : $"{hit.Name}\n{hit.Url}{UiText.Ym()}{hit.Snippet}";

    // --- file preview and other actions ---

    private static void OpenImage(ImageAttachment image)
    {
        string path = ImageStore.PathOf(image);
        if (File.Exists(path))
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }
    }

    private void Peek(string key) => tapped = tapped == key ? null : key;

    private static string Key(char kind, int number) =>
        string.Concat(kind.ToString(), UiText.Oh(), number.ToString());

    private void Expand() => sourcesExpanded = !sourcesExpanded;

    /// <summary>The diff between a version and the version it reviewed; the draft is version 0.</summary>
    private (string Html, int Plus, int Minus) DiffOf(RefineLog log, int version, int reviewed)
    {
        if (diffs.TryGetValue((version, reviewed), out var cached)) return cached;
        // Version 0 is the draft. A pass number that isn't found yields an empty string.
        string before = reviewed == 0 ? log.Draft : log.Passes.FirstOrDefault(p => p.Number == reviewed)?.Revision ?? "";
        string after = version == 0 ? log.Draft : log.Passes.FirstOrDefault(p => p.Number == version)?.Revision ?? "";
        var ops = TextDiff.Diff(before, after);
        var (plus, minus) = TextDiff.Count(ops);
        var result = (TextDiff.Html(ops, 2), plus, minus);
        // Results are cached only once the review has stopped, because passes can still change
        // during a run and must be recomputed.
        if (!log.Running) diffs[(version, reviewed)] = result;
        return result;
    }

    private (int Plus, int Minus) Changes(RefineLog log, RefinePass pass)
    {
        var (_, plus, minus) = DiffOf(log, pass.Number, pass.Reviewed);
        return (plus, minus);
    }

    private async Task Promote(RefineLog log, int version)
    {
        // Nothing changes when the version has no text.
        if (log.VersionText(version) is not { } text) return;
        log.FinalVersion = version;
        M.Content = text;
        // Keeps the current finish value when the version has none.
        M.Finish = log.VersionFinish(version) ?? M.Finish;
        await OnChanged.InvokeAsync();
    }

    private static string Stage(RefineLog log) =>
        log.Passes.LastOrDefault()?.Outcome == UiText.Xf() ? UiText.Xg() : UiText.XG();

    private static string Found(RefinePass pass) => pass.Issues.Count == 0
        ? UiText.XI()
        : pass.Issues.Count == 1
            ? UiText.Xh()
            : $"{pass.Issues.Count}{UiText.XH()}";

    /// <summary>
    /// Scores of 8 and up take the top band, 5 to 7 the middle and the rest the bottom; for
    /// example, 7 gives `Xi`.
    /// </summary>
    private static string Band(int score) =>
        score >= 8 ? UiText.cd() : score >= 5 ? UiText.Xi() : UiText.LW();

    private static int Words(string text) => Regex.Matches(text, UiText.XJ()).Count;

    private static string? Outcome(RefineLog log, RefinePass pass)
    {
        string outcome = pass.Outcome;
        // Versions are shown 1-based because the draft is 0; for example, `Reviewed` = 0 is shown
        // as 1.
        if (outcome == UiText.BL())
            return pass.Issues.Count != 0
                ? $"{UiText.Xk()}{pass.Reviewed + 1}{UiText.XL()}"
                : $"{UiText.Xl()}{pass.Reviewed + 1}{UiText.XL()}";
        if (outcome == UiText.Xj())
            return $"{UiText.XM()}{log.FinalVersion + 1}{UiText.Ep()}";
        if (outcome == UiText.XK())
            return $"{UiText.Xm()}{(pass.Revision?.Trim().Length > 0 ? UiText.Xn() : UiText.XN())}{UiText.XO()}{pass.Reviewed + 1}{UiText.Ep()}";
        if (outcome == UiText.PQ())
            return (pass.Error ?? UiText.Xo()) + $"{UiText.XP()}{log.FinalVersion + 1}{UiText.Ep()}";
        if (outcome == UiText.bq())
            return $"{UiText.Xp()}{log.FinalVersion + 1}{UiText.Ep()}";
        // Outcomes not recognised here produce no text.
        return null;
    }

    private static string Stamp(double? seconds)
    {
        // Null seconds give a placeholder.
        if (seconds is not { } s) return UiText.XQ();
        // Under a minute the seconds are shown alone; otherwise as minutes and seconds, so 125.4
        // gives 2 and 5.
        if (s < 60) return s.ToString(UiText.eg()) + UiText.GN();
        return $"{(int)(s / 60)}{UiText.RO()}{(int)(s % 60)}{UiText.GN()}";
    }

    /// <summary>
    /// Below 1000 ms the value is shown in milliseconds; otherwise in seconds, so 1500 gives 1.5.
    /// </summary>
    private static string Duration(double ms) => ms < 1000
        ? ms.ToString(UiText.Cc()) + UiText.Gm()
        : (ms / 1000).ToString(UiText.nl()) + UiText.GN();

    private static string Pretty(string json, bool streaming)
    {
        string text = json.Trim();
        // While streaming, the JSON can be incomplete, so it is not parsed and the closing suffix
        // is left off.
        if (!streaming)
        {
            try
            {
                // Relaxed escaping keeps non-ASCII characters readable. If parsing fails, the
                // trimmed text is kept as it is.
                text = JsonNode.Parse(text)?.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }) ?? text;
            }
            catch (JsonException) { }
        }
        return UiText.Xq() + text + (streaming ? "" : UiText.XR());
    }
}
