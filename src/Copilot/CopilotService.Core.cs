using System.Text;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>
/// The AI companion: watches the foreground app, asks the model for a few suggestions about it,
/// prepares the top one, keeps the notebook and nudges about due tasks.
/// </summary>
internal sealed partial class CopilotService
{
    /// <summary>The status while the notebook cannot be opened.</summary>
    public const string StoreFailed = "Notebook unavailable";
    /// <summary>The quiet time after a dismissal, and between two ambient analyses of the same screen.</summary>
    private const long MinGapMs = 20_000;
    private const int TickMs = 4_000;

    private readonly SettingsService settingsService;
    private readonly EngineHost host;
    private readonly EngineClient engine;
    private readonly CancellationTokenSource cancelSource = new();
    private readonly object gate = new();
    private Action? changed;
    private Action<CopilotTask>? taskCallback;
    private long fallbackMomentId;
    private long lastCopilotTick;
    private CancellationTokenSource? analysisCancel;
    private ScreenContext? lastContext;

    public TimelineStore? Store { get; }
    public string? StoreError { get; }
    public string Status { get; private set; } = "Off";
    public DateTime? PausedUntil { get; private set; }
    public Analysis? Current { get; private set; }
    private bool HistoryOn => Store != null && settingsService.Value.CopilotHistoryDays > 0;

    public CopilotService(SettingsService settings, EngineHost host, EngineClient engine)
    {
        settingsService = settings;
        this.host = host;
        this.engine = engine;
        try
        {
            Store = new TimelineStore(Path.Combine(AppPaths.DataDir, "notebook.db"));
            if (settings.Value.CopilotHistoryDays > 0) Store.Forget(settings.Value.CopilotHistoryDays);
        }
        catch (Exception ex)
        {
            Store = null;
            StoreError = ex.Message;
            AnywhereController.Log("notebook: " + ex.Message);
        }
        if (OperatingSystem.IsWindows()) AttachUi();
        UpdateStatus();
        _ = Task.Run(LoopAsync);
    }

    // ---- status, pause, events ----------------------------------------------

    private void UpdateStatus()
    {
        var s = Store == null ? StoreFailed
            : !settingsService.Value.CopilotEnabled ? "Off"
            : PausedUntil is { } until && until > DateTime.Now ? "Paused"
            : Current is { Status: Analysis.Running } ? "Thinking"
            : "Watching";
        if (s != Status) { Status = s; changed?.Invoke(); }
    }

    /// <summary>Pauses the companion for the given time (the running analysis stops); null resumes it now.</summary>
    public void PauseFor(TimeSpan? time)
    {
        PausedUntil = time is { } t ? DateTime.Now + t : null;
        if (PausedUntil != null) { try { analysisCancel?.Cancel(); } catch { } }
        UpdateStatus();
        if (PausedUntil == null) Refresh();
        changed?.Invoke();
    }

    private bool Paused => PausedUntil is { } until && until > DateTime.Now;

    /// <summary>Settings changed or the user asked again: the status is recomputed and the last screen analysed afresh.</summary>
    public void Refresh()
    {
        if (PausedUntil is { } until && until <= DateTime.Now) PausedUntil = null;
        UpdateStatus();
        lastCopilotTick = 0;
        if (lastContext is { } context && settingsService.Value.CopilotEnabled && !Paused)
            _ = AnalyzeAsync(context, false);
    }

    public void AddAnalysisReadyHandler(Action handler) => changed += handler;
    public void RemoveAnalysisReadyHandler(Action handler) => changed -= handler;
    /// <summary>The panel's names for <see cref="AddAnalysisReadyHandler"/> and <see cref="RemoveAnalysisReadyHandler"/>.</summary>
    public void A(Action handler) => AddAnalysisReadyHandler(handler);
    public void a(Action handler) => RemoveAnalysisReadyHandler(handler);

    private bool IsDueAndPending(CopilotTask task) => !task.Done && !task.Notified && task.Due is { } due && due <= DateTime.Now;

    // ---- the ambient loop -----------------------------------------------------

    private async Task LoopAsync()
    {
        while (!cancelSource.IsCancellationRequested)
        {
            try { await Task.Delay(TickMs, cancelSource.Token); }
            catch (OperationCanceledException) { return; }
            try
            {
                UpdateStatus();
                NotifyFinishedTasks();
                if (!settingsService.Value.CopilotEnabled || Paused || !host.IsReady) continue;
                if (Environment.TickCount64 < lastCopilotTick) continue;
                var context = await ScreenContextReader.CaptureAsync(settingsService.Value.CopilotExcluded ?? new List<string>());
                if (context == null || !context.HasContent) continue;
                // The same screen is analysed again only after the quiet time.
                if (lastContext is { } last && last.Key == context.Key && ScreenContext.Similarity(last.Text, context.Text) > 0.8
                    && Environment.TickCount64 - lastCopilotTick < MinGapMs)
                    continue;
                var analysis = await AnalyzeAsync(context, false);
                if (analysis is { Suggestions.Count: > 0 } && OperatingSystem.IsWindows()) ShowPopup(analysis);
            }
            catch (Exception ex) { AnywhereController.Log("companion: " + ex.Message); }
        }
    }

    // ---- one analysis ---------------------------------------------------------

    /// <summary>
    /// Analyses one screen: reads its content, adds the quick lenses, asks the model for
    /// suggestions, rescores them by what was accepted before, prepares the top one, files the
    /// moment and raises the ready event. Null while paused (or when a newer analysis replaced it).
    /// </summary>
    public async Task<Analysis?> AnalyzeAsync(ScreenContext context, bool onDemand)
    {
        if (Paused && !onDemand) return null;
        CancellationTokenSource cancel;
        lock (gate)
        {
            try { analysisCancel?.Cancel(); } catch { }
            cancel = analysisCancel = CancellationTokenSource.CreateLinkedTokenSource(cancelSource.Token);
        }
        lastContext = context;
        lastCopilotTick = Environment.TickCount64;
        var analysis = new Analysis { Context = context, OnDemand = onDemand };
        Current = analysis;
        UpdateStatus();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (context.Deep == null && settingsService.Value.CopilotDeep)
            {
                try { context.Deep = await ScreenReader.LoadDeepContentAsync(context, LabRunner.Shared, cancel.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException) { AnywhereController.Log("deep read: " + ex.Message); }
            }
            AppendScreenFindings(analysis, context);

            float[]? vector = null;
            try { vector = (await engine.EmbedAsync(new[] { NativeMethods.Truncate(context.Label + "\n" + context.Text, 4000) }, false, cancel.Token))[0]; }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            var prompt = BuildPrompt(context, vector, analysis);
            var system = "You are a quiet assistant watching what the user has on screen. Reply with one JSON object per line and nothing else: "
                + "first {\"" + UiText.aYG() + "\": \"<one sentence on what the user is doing>\"}, then up to five suggestions, each "
                + "{\"" + UiText.ani() + "\": \"<kind>\", \"" + UiText.bv() + "\": \"<short title>\", \"" + UiText.alt() + "\": \"<why now>\", \""
                + UiText.aYH() + "\": <0..1>} plus any arguments the kind needs. Kinds: "
                + string.Join(", ", CopilotKinds.Select(k => k.Id + " (" + k.Label + ")")) + ". " + LanguageDirective(false);
            var seen = 0;
            var reply = await engine.CompleteAsync(new List<ChatTurn> { new("system", system, null), new("user", prompt, null) },
                false, "", 1200, cancel.Token, null, text =>
                {
                    // Complete lines are parsed as they arrive, so suggestions show up one by one.
                    var end = text.LastIndexOf('\n');
                    if (end <= seen) return;
                    foreach (var line in text[seen..end].Split('\n')) ParseModelReply(analysis, line);
                    seen = end + 1;
                    changed?.Invoke();
                }, null, null);
            if (!reply.Ok) throw new InvalidOperationException(reply.Error);
            foreach (var line in reply.Text[Math.Min(seen, reply.Text.Length)..].Split('\n')) ParseModelReply(analysis, line);
            RescoreSuggestions(analysis, context.Process, onDemand);
            if (cancel.IsCancellationRequested) return null;
            if (HistoryOn)
            {
                try
                {
                    analysis.MomentId = Store!.AddMoment(context.Time, DateTime.Now, context.Process, context.App, context.Title, context.Url,
                        analysis.Situation, NativeMethods.Truncate(context.Text, 4000), vector);
                    fallbackMomentId = analysis.MomentId;
                }
                catch (Exception ex) { AnywhereController.Log("notebook: " + ex.Message); }
            }
            if (settingsService.Value.CopilotPrefetch) PrepareTopSuggestion(analysis);
            analysis.Status = Analysis.Done;
        }
        catch (OperationCanceledException)
        {
            analysis.Status = Analysis.Failed;
            analysis.Error = "Stopped.";
            return null;
        }
        catch (Exception ex)
        {
            analysis.Status = Analysis.Failed;
            analysis.Error = ex.Message;
        }
        finally
        {
            analysis.Seconds = watch.Elapsed.TotalSeconds;
            UpdateStatus();
        }
        RaiseReady();
        return analysis;
    }

    // ---- suggestion work ------------------------------------------------------

    /// <summary>
    /// A picked suggestion (from the popup or the panel) is logged as taken and its work started,
    /// or its prepared work awaited; a question asks the analyst again on the same card.
    /// </summary>
    public async Task StartAsync(Analysis? analysis, ScreenContext context, Suggestion suggestion, string? question)
    {
        if (analysis != null && question == null) LogSuggestionEvent(analysis, suggestion, UiText.anB());
        if (suggestion.Kind == UiText.az() && question == null)
        {
            // A reminder goes into the notebook's tasks; the nudge comes when it is due.
            var text = suggestion.Arg(UiText.anI()) is { Length: > 0 } note ? note : suggestion.Title;
            var due = ParseDate(suggestion.Arg(UiText.aZY()));
            if (Store == null) { suggestion.Status = Suggestion.Failed; suggestion.Error = StoreError; }
            else { Store.AddTask(due, text, context.Label); suggestion.Status = Suggestion.Done; suggestion.Result = "Noted: " + text + (due is { } d ? " (" + FormatDay(d) + ")" : ""); }
            suggestion.Changed();
            changed?.Invoke();
            return;
        }
        if (suggestion.Work == null || question != null)
        {
            suggestion.Cts = CancellationTokenSource.CreateLinkedTokenSource(cancelSource.Token);
            suggestion.Work = suggestion.Kind == UiText.Bq() || question != null ? AskWithQuestionAsync(context, suggestion, question, suggestion.Cts.Token)
                : suggestion.Kind == UiText.BQ() ? AskAsync(context, suggestion, suggestion.Cts.Token)
                : RunSuggestionAsync(context, suggestion, suggestion.Cts.Token);
        }
        await suggestion.Work;
    }

    /// <summary>Runs a text suggestion: its turns (<see cref="BuildTurns"/>) streamed from the model into its result.</summary>
    private async Task RunSuggestionAsync(ScreenContext context, Suggestion suggestion, CancellationToken cancel)
    {
        var (turns, _, thorough) = BuildTurns(context, suggestion);
        suggestion.Status = Suggestion.Running;
        suggestion.Error = null;
        suggestion.Changed();
        var reply = await engine.CompleteAsync(turns, thorough, "", thorough ? 4000 : 1500, cancel, null, text =>
        {
            suggestion.Result = StripCodeFence(text);
            suggestion.Changed();
        }, null, null);
        suggestion.Result = StripCodeFence(reply.Text);
        suggestion.Seconds = (reply.Stats?.DecodeMs ?? 0) / 1000.0;
        suggestion.TokensPerSecond = reply.Stats is { DecodeMs: > 0 } stats ? stats.Tokens * 1000.0 / stats.DecodeMs : 0;
        suggestion.Error = reply.Error;
        suggestion.Status = reply.Ok ? Suggestion.Ready : Suggestion.Failed;
        suggestion.Changed();
    }

    /// <summary>An items suggestion: the listing on screen extracted, merged and compared (<see cref="ItemExtractor"/>).</summary>
    private async Task AskAsync(ScreenContext context, Suggestion suggestion, CancellationToken cancel)
    {
        var run = new ItemsRun { What = suggestion.Title, Goal = suggestion.Arg(UiText.aYg()), Source = context.Label, Url = context.Url };
        suggestion.Items = run;
        suggestion.Status = Suggestion.Running;
        suggestion.Changed();
        var page = context.Deep?.FullText is { Length: > 0 } full && full.Length > context.Text.Length ? full : context.Text;
        await ItemExtractor.ExtractAsync(engine, LabRunner.Shared, run, page, context.Deep?.Links ?? new List<PageLink>(), suggestion.Arg(UiText.alq()), suggestion.Changed, cancel);
        suggestion.Error = run.Error;
        suggestion.Status = run.Status == "stopped" ? Suggestion.Failed : Suggestion.Ready;
        suggestion.Result = FormatSuggestion(suggestion);
        suggestion.Changed();
    }

    /// <summary>A data suggestion (or a follow-up question on one): the analyst over the data behind the screen.</summary>
    private async Task AskWithQuestionAsync(ScreenContext context, Suggestion suggestion, string? question, CancellationToken cancel)
    {
        var dataset = CreateDataset(context, suggestion);
        if (dataset == null)
        {
            suggestion.Status = Suggestion.Failed;
            suggestion.Error = "There is no data here the analyst can read.";
            suggestion.Changed();
            return;
        }
        var ask = question is { Length: > 0 } ? question : suggestion.Arg(UiText.Tz()) is { Length: > 0 } arg ? arg : suggestion.Title;
        var run = new AnalystRun { Question = ask };
        suggestion.Runs.Add(run);
        suggestion.Status = Suggestion.Running;
        suggestion.Changed();
        // Earlier answers on the same card go along, so a follow-up continues the conversation.
        var earlier = string.Join("\n", suggestion.Runs.Where(r => r != run && r.Answer.Length > 0).Select(r => "Earlier: " + r.Question + " -> " + NativeMethods.Truncate(r.Answer, 1500)));
        await ChatLoop.RunAnalystAsync(LabRunner.Shared, engine, dataset, run, ask, suggestion.Changed, cancel, earlier);
        suggestion.Error = run.Error;
        suggestion.Status = run.Status == "Error" ? Suggestion.Failed : Suggestion.Ready;
        suggestion.Result = FormatSuggestion(suggestion);
        suggestion.Changed();
    }

    private sealed class AnalysisHolder
    {
        public Analysis analysis = null!;
    }

    /// <summary>A one-click lens from what the screen shows; the same kind and title is offered once.</summary>
    private static void AddQuickSuggestion(string kind, string title, string why, (string Key, string Value)[] args, ref AnalysisHolder holder)
    {
        var analysis = holder.analysis;
        if (analysis.Quick.Any(q => q.Kind == kind && q.Title == title)) return;
        var suggestion = new Suggestion { Kind = kind, Title = NativeMethods.CollapseAndTruncate(title, 80), Why = NativeMethods.CollapseAndTruncate(why, 140), Confidence = 0.5, Quick = true };
        foreach (var (key, value) in args) suggestion.Args[key] = value;
        analysis.Quick.Add(suggestion);
    }

    // ---- the notebook's questions --------------------------------------------

    /// <summary>Answers a question about what the notebook kept, streaming the reply; gives the moments it was shown.</summary>
    public async Task<(string Reply, List<Moment> Moments)> StreamReplyAsync(string question, Action<string> onText, CancellationToken cancel)
    {
        var moments = new List<Moment>();
        var notes = new StringBuilder();
        if (Store != null)
        {
            float[]? vector = null;
            try { vector = (await engine.EmbedAsync(new[] { question }, true, cancel))[0]; }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            moments = vector != null ? Store.Similar(vector, 8, DateTime.Now.AddMinutes(1)).Select(m => m.Item1).ToList() : new List<Moment>();
            foreach (var m in Store.Recent(12)) if (!moments.Any(x => x.Id == m.Id)) moments.Add(m);
            foreach (var m in moments.OrderBy(m => m.Start))
                notes.Append("- ").Append(FormatDay(m.Start)).Append(": ").Append(NativeMethods.CollapseAndTruncate(m.Label, 100))
                    .Append(m.Situation.Length > 0 ? " (" + NativeMethods.CollapseAndTruncate(m.Situation, 160) + ")" : "").Append('\n');
            foreach (var e in Store.RecentEvents(DateTime.Now.AddDays(-7), 20).OrderBy(e => e.Time))
                notes.Append("- ").Append(FormatDay(e.Time)).Append(": ").Append(DescribeEvent(e)).Append('\n');
            foreach (var t in Store.Tasks(false))
                notes.Append("- task: ").Append(t.Text).Append(t.Due is { } due ? " (due " + FormatDay(due) + ")" : "").Append('\n');
        }
        var system = "You answer the user's questions about what they did on this PC, from the notebook below only. Say so when it holds nothing on the question. "
            + LanguageDirective(false) + "\n\nNotebook:\n" + (notes.Length > 0 ? notes.ToString() : "(empty)\n");
        var reply = await engine.CompleteAsync(new List<ChatTurn> { new("system", system, null), new("user", question, null) },
            false, "", 1500, cancel, null, onText, null, null);
        if (!reply.Ok) throw new InvalidOperationException(reply.Error);
        return (reply.Text, moments);
    }

    // ---- text helpers ---------------------------------------------------------

    /// <summary>A table cell: white space collapsed to single spaces and the column bar escaped.</summary>
    private static string NormalizeText(string text) => NativeMethods.CollapseAndTruncate(text, int.MaxValue).Replace("|", "\\|");

    /// <summary>Runs of white space made one space, the ends trimmed.</summary>
    private static string NormalizeWhitespace(string text) => NativeMethods.CollapseAndTruncate(text, int.MaxValue);
}
