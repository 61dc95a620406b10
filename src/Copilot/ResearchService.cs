/*
 * Runs a research job in the background from one user task: the model plans titled sections with
 * search queries, each section is searched on the web (and, when asked, in the local knowledge
 * store) and then written by the model, deep runs add up to three follow-up sections, and a last
 * call writes the summary and the conclusion. Sections pass a search gate of three and a write
 * gate sized to the engine's context, so searches and writes of different sections overlap. Each
 * section's own citation numbers are mapped onto one shared, de-duplicated source list on the
 * report. Listeners hear of progress through the changed handlers, often on background threads,
 * and reports are kept as JSON files and listed newest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Research;
using Syrinix.Services.Web;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>
/// The Deep Research pipeline: plan a structured report from the user's task, search the web (and,
/// when asked, the local knowledge store) for every section, have the model write each section with
/// numbered citations, then write the summary and the conclusion. Reports are kept as JSON files.
/// </summary>
internal sealed class ResearchService
{
    public const string DepthStandard = "standard";
    public const string DepthDeep = "deep";
    /// <summary>
    /// At most three sections fetch from the web at the same time; see ResearchSectionsAsync.
    /// </summary>
    private const int SearchesAtOnce = 3;
    /// <summary>
    /// Upper bound for WritesAtOnce, however large the engine's context is. At 65536 tokens, 65536
    /// / 24000 gives 2 writes; at 16000 the division gives 0 and the clamp raises it to 1.
    /// </summary>
    private const int MaxWritesAtOnce = 8;
    private const int StallSeconds = 180;              // a model request that reports no progress this long is cancelled
    private const int HardCapStandardSeconds = 240;    // the cap on one section's web hunt
    private const int HardCapDeepSeconds = 420;

    private readonly EngineHost _engine;
    private readonly EngineClient _client;
    private readonly WebSearchService _web;
    private readonly KnowledgeService _rag;
    private readonly LicenseManager _license;
    /// <summary>
    /// Filled lazily by History on first read and guarded by _gate; null until then.
    /// </summary>
    private List<ResearchReport>? _history;
    /// <summary>
    /// Cancellation source of the run in progress; created by StartResearch, then disposed and
    /// cleared when RunAsync ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Multicast listeners, swapped as a whole by the compare-and-swap loops below so adding and
    /// removing need no lock; invoked from UI calls, the pulse timer and pipeline threads alike.
    /// </summary>
    private Action? _changed;

    /// <summary>
    /// How many report sections are written at once, scaled to the context the engine holds.
    /// </summary>
    private int WritesAtOnce => Math.Clamp(_engine.MaxContext / 24000, 1, MaxWritesAtOnce);

    public ResearchReport? Current { get; private set; }
    public bool Running { get; private set; }

    public void AddChangedHandler(Action handler)
    {
        // Lock-free add: the combined delegate is built from the value read, and the swap only
        // lands if no other thread changed _changed in between; otherwise the loop retries with
        // the newer value.
        Action? seen = _changed, before;
        do
        {
            before = seen;
            seen = Interlocked.CompareExchange(ref _changed, (Action?)Delegate.Combine(before, handler), before);
        } while (seen != before);
    }

    public void RemoveChangedHandler(Action handler)
    {
        // Same retry loop as AddChangedHandler, removing instead; removing a handler that was
        // never added leaves the list as it was.
        Action? seen = _changed, before;
        do
        {
            before = seen;
            seen = Interlocked.CompareExchange(ref _changed, (Action?)Delegate.Remove(before, handler), before);
        } while (seen != before);
    }

    private readonly SemaphoreSlim _writeGate = new(1, 1);  // one cut-off section is re-asked at a time
    /// <summary>
    /// The reports folder is created when the service is built, so History, Save and DeleteReport
    /// can assume it exists.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(AppPaths.DataDir, UiText.Research)).FullName;
    /// <summary>
    /// Guards _history, which History, Save and DeleteReport touch from different threads.
    /// </summary>
    private readonly object _gate = new();

    public ResearchService(
        EngineHost engine, EngineClient client, WebSearchService web, KnowledgeService rag,
        LicenseManager license)
    {
        _engine = engine; _client = client; _web = web; _rag = rag; _license = license;
    }

    /// <summary>
    /// Knowledge search is offered only when the store can search and holds at least one document.
    /// </summary>
    public bool KnowledgeAvailable => _rag.CanSearch && _rag.Store.Stats().Docs > 0;
    public IReadOnlyList<ResearchReport> History
    {
        get
        {
            lock (_gate)
            {
                // The first read loads every saved report; a file that fails to read or parse is
                // skipped silently, so one bad file does not hide the rest.
                if (_history is null)
                {
                    _history = [];
                    foreach (var file in Directory.EnumerateFiles(_dir, UiText.JsonGlob))
                    {
                        try { if (JsonSerializer.Deserialize<ResearchReport>(File.ReadAllText(file)) is { } r) _history.Add(r); }
                        catch { }
                    }
                }
                // Returns a sorted copy, newest first, so callers never hold the list that Save
                // and DeleteReport change.
                return _history.OrderByDescending(r => r.Created).ToList();
            }
        }
    }

    private void Save(ResearchReport report)
    {
        // The file is named after the report Id, so saving the same report again overwrites its
        // file; write errors are ignored and the report still joins the in-memory list.
        try { AppPaths.WriteAtomic(Path.Combine(_dir, report.Id + UiText.Json), JsonSerializer.Serialize(report)); } catch { }
        lock (_gate)
        {
            _history ??= [];
            // The Contains check keeps a report saved twice from appearing twice.
            if (!_history.Contains(report)) _history.Add(report);
        }
    }

    public void DeleteReport(ResearchReport report)
    {
        // The report a run is still writing can't be deleted; the call returns with nothing
        // changed.
        if (ReferenceEquals(report, Current) && Running) return;
        try { File.Delete(Path.Combine(_dir, report.Id + UiText.Json)); } catch { }
        lock (_gate) _history?.Remove(report);
        // Deleting the report on view also clears the view.
        if (ReferenceEquals(Current, report)) Current = null;
        _changed?.Invoke();
    }

    /// <summary>View a past report (or the one in progress).</summary>
    public void SelectReport(ResearchReport report)
    {
        // While a run is going, the view stays on the running report.
        if (Running) return;
        Current = report;
        _changed?.Invoke();
    }

    /// <summary>
    /// Only signals the run's token; RunAsync records the cancelled status once the pipeline stops.
    /// </summary>
    public void CancelRun() => _cts?.Cancel();

    private void Changed() => _changed?.Invoke();

    /// <summary>Start a research job. Returns null when started, otherwise why it couldn't.</summary>
    public string? StartResearch(string question, string depth, bool useKnowledge)
    {
        // Checks run in this order and the first that fails returns its message: a run already
        // going, a task under four characters after trimming, an engine not ready, then the
        // license feature check.
        question = question.Trim();
        if (Running) return UiText.ResearchBusy;
        if (question.Length < 4) return UiText.ResearchNeedQuestion;
        if (!_engine.IsReady) return UiText.ResearchIdle;
        if (!_license.TryConsumeFeature(AppFeature.Research, out var denial)) return denial;
        // Depth is normalised, so any value other than the deep one becomes standard; knowledge
        // use is dropped when the store has nothing to search.
        var report = new ResearchReport
        {
            Question = question,
            Depth = depth == UiText.Deep ? UiText.Deep : UiText.Standard,
            UseKnowledge = useKnowledge && KnowledgeAvailable,
        };
        Current = report;
        // Current and Running are set before the task starts, so a second StartResearch or a
        // SelectReport made straight away is turned away.
        Running = true;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        Changed();
        Log($"start depth={report.Depth} window={_engine.MaxContext / 1024}tok writes={WritesAtOnce} knowledge={report.UseKnowledge} q=" + Trunc(question, 200).Replace('\n', ' '));
        // The pipeline runs on the thread pool and is not awaited; RunAsync catches its failures
        // and clears Running itself.
        _ = Task.Run(() => RunAsync(report, token));
        return null;
    }

    // One log a run can be followed in: every stage line and every model call. Rotated once a file passes 2 MB.
    private static readonly object _logGate = new();
    /// <summary>
    /// Any logging error is swallowed so logging can never stop a run. Past 2,000,000 bytes the
    /// file is moved aside, replacing the copy moved before, and a fresh file is begun.
    /// </summary>
    private static void Log(string line)
    {
        try
        {
            lock (_logGate)
            {
                var file = Path.Combine(AppPaths.LogsDir, UiText.ResearchLogFile);
                if (File.Exists(file) && new FileInfo(file).Length > 2_000_000)
                    File.Move(file, file + UiText.Log1, true);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// One model call, watched for silence: a request that reports no progress for
    /// <see cref="StallSeconds"/> is cancelled and asked once more; a second stall comes back as a
    /// failed completion instead of an exception.
    /// </summary>
    private async Task<Completion> CompleteAsync(string stage, IReadOnlyList<ChatTurn> history, bool stream, string system, int max, CancellationToken token, JsonObject? format = null)
    {
        // The loop runs at most twice: a first stall retries, a second returns the stall result.
        for (int attempt = 1; ; attempt++)
        {
            using var own = CancellationTokenSource.CreateLinkedTokenSource(token);   // cancel the request without cancelling the run
            var progress = new ProgressClock();
            var t = Stopwatch.StartNew();
            using var alive = new System.Threading.Timer(_ =>
            {
                // The timer checks every 5 seconds, so a stall is caught between 180 and about 185
                // seconds after the last progress report.
                if (Environment.TickCount64 - Interlocked.Read(ref progress.StartedTicks) > StallSeconds * 1000L)
                {
                    // The timer can fire after the using block has disposed the source; that race
                    // is ignored.
                    try { own.Cancel(); } catch (ObjectDisposedException) { }
                }
            }, null, 5000, 5000);
            try
            {
                // The progress callback moves the clock forward on each report from the engine, so
                // a slow but live request is not treated as stalled.
                var c = await _client.CompleteAsync(
                    [new ChatTurn("system", system, null), .. history],
                    false, "", max, own.Token, format, null, null,
                    () => Interlocked.Exchange(ref progress.StartedTicks, Environment.TickCount64));
                Log($"{UiText.LogCall}{stage}{UiText.LogTokens}{c.Tokens}{UiText.LogTook}{t.Elapsed.TotalSeconds.ToString(UiText.SecondsFormat)}{UiText.LogSecondsUnit}{(c.CutOff ? UiText.LogCutOff : UiText.Empty)}{(c.Ok ? UiText.Empty : UiText.LogCallError + c.Error)}");
                return c;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Only the stall cancel lands here; the filter lets cancellation of the run itself
                // pass on to RunAsync, and other exceptions propagate unchanged.
                Log($"{UiText.LogCall}{stage}{UiText.LogStalled}{StallSeconds}{UiText.LogStalledAttempt}{attempt}{UiText.LogEngineState}{_engine.State}{UiText.LogActive}{_engine.ActiveRequests}{UiText.LogStalledTail}"
                    + (attempt < 2 ? UiText.LogRetrying : UiText.LogGivingUp));
                // A second stall returns a Completion with empty text and the stall error, which
                // callers handle like any failed call instead of catching an exception.
                if (attempt >= 2)
                    return new Completion(UiText.Empty, UiText.Empty, null, null, $"{UiText.StallErrorPrefix}{StallSeconds / 60}{UiText.StallErrorSuffix}", UiText.StalledReason, 0);
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps the date text in prompts the same whatever the machine's locale.
    /// </summary>
    private static string Today => DateTime.Now.ToString(UiText.ReportDateFormat, CultureInfo.InvariantCulture);
    private static string Country
    {
        get
        {
            // RegionInfo.CurrentRegion can throw on some systems; an empty name makes PlanAsync
            // leave the country out of its prompt.
            try { return RegionInfo.CurrentRegion.EnglishName; }
            catch { return UiText.Empty; }
        }
    }

    private async Task RunAsync(ResearchReport r, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        // Ticks once a second so the elapsed time shown keeps moving even while no stage reports
        // anything.
        var pulse = new System.Threading.Timer(_ => { r.Seconds = Math.Round(clock.Elapsed.TotalSeconds, 1); Changed(); }, null, 1000, 1000);
        try
        {
            await RunPipelineAsync(r, token);
            r.Status = UiText.StatusDone;
        }
        catch (OperationCanceledException) { r.Status = UiText.StatusCancelled; r.Error = UiText.ResearchStopped; }
        catch (Exception ex)
        {
            r.Status = UiText.StatusFailed;
            // ResearchException messages are already written for the user; other exceptions get
            // the generic failure prefix.
            r.Error = ex is ResearchException ? ex.Message : UiText.ResearchFailed + ex.Message;
        }
        finally
        {
            pulse.Dispose();
            r.Seconds = Math.Round(clock.Elapsed.TotalSeconds, 1);
            r.Activity = UiText.Empty;
            // Sections left mid-way are marked failed unless the run ended as done.
            foreach (var s in r.Sections.Where(s => s.Status == UiText.StatusSearching || s.Status == UiText.StatusWriting || s.Status == UiText.StatusQueued))
                s.Status = r.Status == UiText.StatusDone ? s.Status : UiText.StatusFailed;
            // Saved finished or not, as long as anything was written
            if (r.Sections.Any(s => s.Content.Length > 0)) Save(r);
            Log($"end status={r.Status} s={r.Seconds:0.0} written={r.Sections.Count(s => s.Status == UiText.StatusDone)}/{r.Sections.Count} pages={r.PagesRead} sources={r.Sources.Count} error={(r.Error != null ? UiText.LogError + r.Error : UiText.Empty)}");
            Running = false;
            _cts?.Dispose();
            _cts = null;
            Changed();
        }
    }

    private async Task RunPipelineAsync(ResearchReport r, CancellationToken token)
    {
        // Deep runs plan up to ten sections instead of seven, get the longer search cap per
        // section and a gap pass.
        var hard = r.Depth == UiText.Deep;
        r.Status = UiText.StatusPlanning;
        r.Activity = UiText.ResearchPlanning;
        Changed();

        var planned = await PlanAsync(r.Question, hard ? 10 : 7, null, token);
        // An empty plan ends the run as failed with a message meant for the user.
        if (planned.sections.Count == 0) throw new ResearchException(UiText.ResearchPlanEmpty);
        r.Title = planned.title;
        r.Sections = planned.sections;
        _license.ConsumeFeature(AppFeature.Research);

        r.Status = UiText.ResearchResearching;
        r.Activity = UiText.Empty;
        Changed();

        // One rewriter serves the whole run, so follow-up sections extend the same source
        // numbering as the first pass.
        var material = new CitationRewriter(r);
        await ResearchSectionsAsync(r, r.Sections, material, hard, token);

        // Deep mode only: one pass at finding what the first pass missed, one follow-up pass.
        if (hard && r.Sections.Count(s => s.Status == UiText.StatusDone) >= 2)
        {
            // At least two written sections are needed before the model is asked what is missing.
            r.Activity = UiText.ResearchIdentifying;
            Changed();
            var extra = await GapSectionsAsync(r, token);
            if (extra.Count > 0)
            {
                // Follow-ups are flagged and appended, then only they are researched; first-pass
                // sections are not searched again.
                extra.ForEach(s => s.FollowUp = true);
                r.Sections.AddRange(extra);
                Changed();
                await ResearchSectionsAsync(r, extra, material, hard, token);
            }
            r.Activity = UiText.Empty;
        }

        // A run in which every section came out empty stops here instead of asking for a summary
        // of nothing.
        if (r.Sections.All(s => s.Content.Length == 0)) throw new ResearchException(UiText.ResearchNothingRead);

        r.Status = UiText.StatusWriting;
        r.Activity = UiText.ResearchSynthesising;
        Changed();
        await SynthesiseAsync(r, token);
    }

    private async Task SynthesiseAsync(ResearchReport r, CancellationToken token)
    {
        var written = new StringBuilder();
        // Only sections with text feed the summary; failed sections are left out entirely.
        foreach (var s in r.Sections.Where(s => s.Content.Length > 0))
            written.Append(UiText.SectionMarker).Append(s.Heading).Append(UiText.ParagraphBreak).Append(s.Content).Append(UiText.ParagraphBreak);
        var prompt = $"{UiText.PromptToday}{Today}{UiText.SummaryTask}{Trunc(r.Question, 4000)}{UiText.PromptTaskEnd}"
            + UiText.SummarySectionsLead + written.ToString() + UiText.SummaryRules;
        // The 9000-token limit covers both summary and conclusion, since both come from this one
        // reply.
        var stage = await CompleteAsync(UiText.SummaryStage, [new ChatTurn(UiText.RoleUser, prompt, null)], true,
            UiText.ReportSystem, 9000, token);
        if (!stage.Ok) throw new ResearchException(UiText.SummaryFailed + stage.Error);
        lock (r) r.Tokens += stage.Tokens;
        var response = stage.Text.Trim();
        // The reply is split at the first match of the conclusion marker: text before it is the
        // summary, text after it the conclusion. With no match the whole reply is the summary and
        // the conclusion stays empty.
        var m = Regex.Match(response, UiText.ConclusionSplit, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var summary = m.Success ? response[..m.Index] : response;
        var conclusion = m.Success ? response[(m.Index + m.Length)..] : UiText.Empty;
        summary = Regex.Replace(summary.Trim(), UiText.SummaryLabel, UiText.Empty, RegexOptions.IgnoreCase).Trim();
        // Summary and conclusion cite the shared list directly, so numbers above its count or
        // below 1 are removed. With five sources, markers for 0 and 6 disappear and 1 to 5 stay.
        r.Summary = Sanitize(summary, r.Sources.Count);
        r.Conclusion = Sanitize(conclusion.Trim(), r.Sources.Count);
    }

    private async Task ResearchSectionsAsync(ResearchReport r, List<ResearchSection> pending, CitationRewriter material, bool hard, CancellationToken token)
    {
        // Up to three sections search at once and up to WritesAtOnce write at once. A section
        // releases its search slot before waiting for a write slot, so searching and writing
        // overlap across sections.
        using var gate = new SemaphoreSlim(SearchesAtOnce);   // web fetching parallelism
        using var writeGate = new SemaphoreSlim(WritesAtOnce);
        await Task.WhenAll(pending.Select(async section =>
        {
            // Stays null when the web search timed out or failed; the section is then written from
            // store excerpts alone, or with no material.
            WebOutcome? found = null;
            (string Text, List<SourceRef> Sources)? docs = null;   // the one store query this section makes
            // WaitAsync sits outside the try, so a wait cancelled by the run never releases a slot
            // it never took.
            await gate.WaitAsync(token);
            try
            {
                section.Status = UiText.StatusSearching;
                section.Activity = UiText.ResearchGatheringMaterial;
                Changed();

                var progress = new Progress<WebProgress>(step =>
                {
                    section.Activity = step.Text; section.Done = step.Done; section.Total = step.Total;
                    Changed();
                });
                var clock = Stopwatch.StartNew();
                using (var searchCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The cap covers only the web hunt; the linked source lets it expire without
                    // cancelling the run.
                    searchCts.CancelAfter(TimeSpan.FromSeconds(hard ? HardCapDeepSeconds : HardCapStandardSeconds));
                    try
                    {
                        found = await _web.RunAsync([], section.Question, null, false, UiText.SectionSystem,
                            hard ? UiText.Deep : UiText.StandardEffort, progress, searchCts.Token, true, section.Queries, false);
                        Log($"{UiText.LogSearch}{section.Heading}{UiText.LogQueries}{found.Log.Queries.Count}{UiText.LogRead}{found.Log.Read}{UiText.LogSources}{found.Sources.Count}{UiText.LogSearchTook}{clock.Elapsed.TotalSeconds.ToString(UiText.SecondsFormat)}{UiText.LogSecondsUnit}");
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        // Out of time: the section is still written, from whatever it has.
                        section.Activity = UiText.SectionOutOfTime;
                        Log($"{UiText.LogSearch}{section.Heading}{UiText.LogOutOfTime}{clock.Elapsed.TotalSeconds.ToString(UiText.ElapsedFormat)}{UiText.LogOutOfTimeTail}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // And the section still gets written, below.
                        section.Activity = UiText.SectionSearchFailed + ex.Message;
                        Log(UiText.LogSearch + section.Heading + UiText.LogSearchFailed + ex.Message);
                    }
                    // The store search uses the run token rather than the searchCts token, so it still
                    // runs after the web hunt ran out of time.
                    if (r.UseKnowledge)
                        try
                        {
                            // Up to eight store hits per section.
                            var hits = await _rag.SearchAsync(section.Question, UiText.KnowledgeScope, 8, token);
                            if (hits.Count > 0)
                            {
                                // The offset given is one past the web source count, 7 after six
                                // web sources, in the order WriteSectionAsync appends store
                                // sources after the web ones.
                                docs = KnowledgeService.BuildExcerpts(hits, 2500, (found?.Sources.Count ?? 0) + 1);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { }   // a private search must never abort a section that read the web fine
                    if (found is not null)
                    {
                        // Report totals are shared by all concurrent sections, so they change
                        // under the report's lock.
                        lock (r)
                        {
                            r.Queries += found.Log.Queries.Count;
                            r.PagesRead += found.Log.Read;
                        }
                        section.PagesRead = found.Log.Read;
                    }
                }
            }
            finally { gate.Release(); }

            // As with the search gate, a cancelled wait throws before the try and never releases a
            // write slot.
            await writeGate.WaitAsync(token);
            try
            {
                try
                {
                    section.Status = UiText.StatusWriting;
                    section.Activity = UiText.ResearchFromMaterialBriefly;
                    Changed();
                    await WriteSectionAsync(r, section, found, docs, material, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failed write marks only this section and the others carry on; cancellation
                    // is rethrown so WhenAll ends the whole run.
                    section.Status = UiText.StatusFailed;
                    section.Error = ex.Message;
                    Log(UiText.LogSection + section.Heading + UiText.LogSectionFailed + ex.Message);
                }
            }
            finally { writeGate.Release(); Changed(); }
        }).ToList());
    }

    /// <summary>
    /// One section's write. A generation that stops at the token cap is asked once more with more room,
    /// one section at a time, and the longer answer is kept.
    /// </summary>
    private async Task WriteSectionAsync(ResearchReport r, ResearchSection section, WebOutcome? found, (string Text, List<SourceRef> Sources)? docs, CitationRewriter material, CancellationToken token)
    {
        // Web sources are added only when the search produced a material block; without it the
        // prompt carries no web text to cite.
        var block = found?.Block;
        var sources = new List<SourceRef>();
        if (block != null) sources.AddRange(found!.Sources);
        var prompt = new StringBuilder();
        prompt.Append($"{UiText.PromptWriteToday}{Today}{UiText.PromptWriteTodayEnd}");
        prompt.Append(UiText.PromptReportTask).Append(Trunc(r.Question, 4000)).Append(UiText.PromptTaskEnd);
        prompt.Append(UiText.PromptSectionHeading).Append(section.Heading).Append('\n');
        prompt.Append(UiText.PromptSectionQuestion).Append(section.Question).Append(UiText.ParagraphBreak);
        if (block != null)
            prompt.Append(UiText.PromptWebMaterial).Append(block).Append(UiText.PromptWebMaterialEnd);
        // Store sources go after the web ones; RewriteCitations later finds each cited number by
        // its Index in this combined list.
        if (docs is { } d && d.Sources.Count > 0)
        {
            prompt.Append(UiText.PromptKnowledge).Append(d.Text).Append(UiText.PromptKnowledgeEnd);
            sources.AddRange(d.Sources);
        }
        // Which closing instruction is added depends on whether the section has any source at all.
        if (sources.Count > 0)
            prompt.Append(UiText.PromptCiteSources);
        else
            prompt.Append(UiText.PromptNoSources);
        var turns = new[] { new ChatTurn(UiText.RoleUser, prompt.ToString(), null) };

        // The first call may use 9000 tokens; the retry below allows 12000.
        var c = await CompleteAsync(UiText.ResearchIdentifying + section.Heading + UiText.StageSuffix, turns, true, UiText.SectionSystem, 9000, token);
        // A failed call throws, and ResearchSectionsAsync records the message as this section's
        // error.
        if (!c.Ok) throw new Exception(c.Error);
        lock (r) r.Tokens += c.Tokens;
        if (c.CutOff)
        {
            // The gate belongs to the service, so only one cut-off section is retried at a time
            // across all running sections.
            await _writeGate.WaitAsync(token);
            try
            {
                section.Activity = UiText.SectionContinuing;
                Changed();
                var more = await CompleteAsync(UiText.RetryStagePrefix + section.Heading + UiText.StageSuffix, turns, true, UiText.SectionSystem, 12000, token);
                // The retry's text is kept if it has any, or if the first reply was empty too; a
                // failed or empty retry leaves the cut-off first reply. Tokens of both calls count
                // toward the report.
                if (more.Ok && (more.Text.Trim().Length > 0 || c.Text.Trim().Length == 0))
                    c = more;
                lock (r) r.Tokens += more.Tokens;
            }
            finally { _writeGate.Release(); }
        }

        var text = c.Text.Trim();
        // Empty text fails the section, with a message that tells a cut-off reply from a plain
        // empty one.
        if (text.Length == 0) throw new Exception(c.CutOff ? UiText.SectionCutOffEmpty : UiText.SectionEmpty);
        text = StripHeading(text, section.Heading);
        int used = 0;
        // Citations are renumbered onto the report's shared list; used receives how many distinct
        // sources this section cited.
        section.Content = material.RewriteCitations(text, sources, ref used);
        section.SourcesUsed = used;
        section.Status = UiText.StatusDone;
        section.Activity = UiText.Empty;
    }

    /// <summary>Plan the report: a title and up to <paramref name="max"/> sections, each with its own search queries.</summary>
    private async Task<(string title, List<ResearchSection> sections)> PlanAsync(string question, int max, string? existing, CancellationToken token)
    {
        // The prompt asks for between max - 2 and max sections: 8 to 10 for deep, 5 to 7 for
        // standard.
        var prompt = string.Concat(
            UiText.PromptToday, Today,
            Country.Length > 0 ? UiText.PromptCountry + Country : UiText.Empty,
            UiText.PlanTask, Trunc(question, 8000), UiText.PromptTaskEnd,
            $"{UiText.PlanSectionsLead}{max - 2}{UiText.PlanSectionsTo}{max}{UiText.PlanSectionsTail}",
            UiText.PlanRules);
        // Strict schema: a title and 1 to max sections, each with a heading, a question and 1 to 4
        // query strings, with no other properties allowed.
        var format = new JsonObject
        {
            [UiText.Type] = UiText.JsonSchema,
            [UiText.JsonSchema] = new JsonObject
            {
                [UiText.Name] = UiText.PlanStage,
                [UiText.Strict] = true,
                [UiText.Schema] = new JsonObject
                {
                    [UiText.Type] = UiText.Object,
                    [UiText.Properties] = new JsonObject
                    {
                        [UiText.TitleKey] = new JsonObject { [UiText.Type] = UiText.String },
                        [UiText.SectionsKey] = new JsonObject
                        {
                            [UiText.Type] = UiText.Array,
                            [UiText.MinItems] = 1,
                            [UiText.MaxItems] = max,
                            [UiText.Items] = new JsonObject
                            {
                                [UiText.Type] = UiText.Object,
                                [UiText.Properties] = new JsonObject
                                {
                                    [UiText.HeadingKey] = new JsonObject { [UiText.Type] = UiText.String },
                                    [UiText.QuestionKey] = new JsonObject { [UiText.Type] = UiText.String },
                                    [UiText.QueriesKey] = new JsonObject
                                    {
                                        [UiText.Type] = UiText.Array,
                                        [UiText.MinItems] = 1,
                                        [UiText.MaxItems] = 4,
                                        [UiText.Items] = new JsonObject { [UiText.Type] = UiText.String },
                                    },
                                },
                                [UiText.Required] = new JsonArray(UiText.HeadingKey, UiText.QuestionKey, UiText.QueriesKey),
                                [UiText.AdditionalProperties] = false,
                            },
                        },
                    },
                    [UiText.Required] = new JsonArray(UiText.TitleKey, UiText.SectionsKey),
                    [UiText.AdditionalProperties] = false,
                },
            },
        };
        var stage = await CompleteAsync(UiText.PlanStage, [new ChatTurn(UiText.RoleUser, prompt, null)], true,
            UiText.ReportSystem, 12000, token, format);
        if (!stage.Ok) throw new ResearchException(UiText.PlanningFailed + stage.Error);
        // ParsePlan still checks every field itself rather than relying on the schema.
        return ParsePlan(stage.Text, max);
    }

    /// <summary>
    /// Pull the title and the sections out of a model reply: the outermost braces are parsed as JSON.
    /// Anything unrecoverable yields no sections, which the caller treats as a failed plan.
    /// </summary>
    private static (string title, List<ResearchSection> sections) ParsePlan(string response, int max)
    {
        // Takes the text from the first brace to the last, so prose or code fences around the JSON
        // are ignored; a reply without such a pair gives an empty plan.
        var start = response.IndexOf('{'); var end = response.LastIndexOf('}');
        if (start < 0 || end <= start) return (UiText.Empty, new());
        try
        {
            // Trailing commas are accepted; other malformed JSON ends in the JsonException handler
            // as an empty plan.
            var doc = JsonDocument.Parse(response[start..(end + 1)], new JsonDocumentOptions { AllowTrailingCommas = true });
            using (doc)
            {
                var root = doc.RootElement;
                var title = root.TryGetProperty(UiText.TitleKey, out var titleJson)
                    && titleJson.ValueKind == JsonValueKind.String ? titleJson.GetString()!.Trim() : UiText.Empty;
                var found = new List<ResearchSection>();
                if (root.TryGetProperty(UiText.SectionsKey, out var sectionsJson) && sectionsJson.ValueKind == JsonValueKind.Array)
                {
                    foreach (var sectionJson in sectionsJson.EnumerateArray())
                    {
                        if (sectionJson.ValueKind != JsonValueKind.Object) continue;
                        var heading = sectionJson.TryGetProperty(UiText.HeadingKey, out var h)
                            && h.ValueKind == JsonValueKind.String ? h.GetString()!.Trim() : UiText.Empty;
                        var question = sectionJson.TryGetProperty(UiText.QuestionKey, out var questionJson)
                            && questionJson.ValueKind == JsonValueKind.String ? questionJson.GetString()!.Trim() : UiText.Empty;
                        var queries = new List<string>();
                        if (sectionJson.TryGetProperty(UiText.QueriesKey, out var list)
                            && list.ValueKind == JsonValueKind.Array)
                            foreach (var item in list.EnumerateArray())
                                if (item.ValueKind == JsonValueKind.String)
                                {
                                    var query = item.GetString()!.Trim();
                                    // Queries of one character and case-insensitive repeats are
                                    // skipped; kept ones are cut to 200 characters.
                                    if (query.Length > 1 && !queries.Contains(query, StringComparer.OrdinalIgnoreCase))
                                        queries.Add(Trunc(query, 200));
                                }
                        // A section needs a heading or a question; the missing one is filled from
                        // the other, a heading made from a question being cut to 80 characters.
                        if (heading.Length == 0 && question.Length == 0) continue;
                        if (question.Length == 0) question = heading;
                        if (heading.Length == 0) heading = Trunc(question, 80);
                        if (queries.Count == 0) queries.Add(Trunc(question, 200));      // the model named no queries: the question alone is the hunt
                        heading = heading.TrimStart('#', ' ').Trim();
                        // At most four queries and at most max sections are kept, however many the
                        // model returned.
                        found.Add(new ResearchSection { Heading = heading, Question = question, Queries = queries.Take(4).ToList() });
                        if (found.Count >= max) break;
                    }
                }
                return (title.TrimStart('#', ' ').Trim(), found);
            }
        }
        catch (JsonException) { return (UiText.Empty, new()); }
    }

    /// <summary>
    /// Drop a first line that only repeats the section heading, written as a markdown heading or in bold.
    /// </summary>
    private static string StripHeading(string text, string heading)
    {
        // Only a reply of more than one line is changed, so a reply that is just a heading is
        // never stripped to nothing.
        var lines = text.Split('\n').ToList();
        // Markdown form: the first line starts with a hash, and once the hashes, spaces and
        // surrounding asterisks are removed it matches the heading.
        if (lines.Count > 1 && lines[0].TrimStart().StartsWith('#') && SameHeading(lines[0].TrimStart('#', ' ').Trim().Trim('*').Trim(), heading))
        {
            lines.RemoveAt(0);
            return string.Join('\n', lines).Trim();
        }
        if (lines.Count > 1)
        {
            var first = lines[0].Trim();
            // Bold form: the whole trimmed first line starts and ends with the bold marker and its
            // inner text matches the heading.
            if (first.StartsWith(UiText.Bold) && first.EndsWith(UiText.Bold) && SameHeading(first.Trim('*'), heading))
            {
                lines.RemoveAt(0);
                return string.Join('\n', lines).Trim();
            }
        }
        return text;
    }

    /// <summary>Two headings are the same one when, letters and digits only, one contains the other.</summary>
    private static bool SameHeading(string a, string b)
    {
        // Example: "## 2. Market Size" normalises to "2marketsize", which contains "marketsize"
        // from "Market size", so they match. A first heading with no letters or digits never
        // matches.
        var x = NormalizeKey(a);
        var y = NormalizeKey(b);
        return x.Length > 0 && (x == y || x.Contains(y) || y.Contains(x));
    }

    /// <summary>Ask the model which sections the report still lacks; headings already present are dropped.</summary>
    private async Task<List<ResearchSection>> GapSectionsAsync(ResearchReport r, CancellationToken token)
    {
        var read = new StringBuilder();
        foreach (var s in r.Sections.Where(s => s.Content.Length > 0))
        {
            // Citation markers are removed and each section cut to 700 characters, so the prompt
            // carries only the gist of what was written.
            var content = Regex.Replace(s.Content, UiText.CitationStrip, UiText.Empty);
            read.Append(UiText.SectionMarker).Append(s.Heading).Append('\n').Append(content.Length > 700 ? content[..700] + UiText.Ellipsis : content).Append(UiText.ParagraphBreak);
        }
        var prompt = $"{UiText.PromptToday}{Today}{UiText.GapTask}{Trunc(r.Question, 4000)}{UiText.PromptTaskEnd}"
            + UiText.GapSectionsLead + read.ToString() + UiText.GapRules;
        var stage = await CompleteAsync(UiText.GapStage, [new ChatTurn(UiText.RoleUser, prompt, null)], false,
            UiText.SectionSystem, 1500, token);
        // A failed gap call adds nothing instead of failing the run.
        if (!stage.Ok) return [];
        // At most three follow-ups are parsed, and any whose heading matches an existing one by
        // SameHeading is dropped.
        return ParsePlan(stage.Text, 3).sections
            .Where(candidate => !r.Sections.Any(s => SameHeading(s.Heading, candidate.Heading)))
            .ToList();
    }

    /// <summary>Remove citation markers that point past the report's source list.</summary>
    private static string Sanitize(string text, int max)
    {
        return CitationRegex.Replace(text, (m) =>
        {
            var n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return n < 1 || n > max ? UiText.Empty : m.Value;
        });
    }

    /// <summary>
    /// Cuts to n characters, then trims; shorter strings are only trimmed.
    /// </summary>
    private static string Trunc(string s, int n) => s.Length > n ? s[..n].Trim() : s.Trim();

    public static string RenderHtml(ResearchReport r, MarkdownRenderer renderer)
    {
        var body = renderer.Render(r.Markdown(true));
        // The title falls back to the question and is HTML-encoded before going into the page.
        var title = WebUtility.HtmlEncode(r.Title.Length > 0 ? r.Title : r.Question);
        return UiText.HtmlHead + title + UiText.HtmlBody + body + UiText.HtmlEnd;
    }

    /// <summary>The finished report as an ordinary conversation.</summary>
    public static Conversation ToConversation(ResearchReport r) =>
        new()
        {
            Title = Trunc(r.Title.Length > 0 ? r.Title : r.Question, 80),
            Messages =
            {
                new ChatMessage { Role = UiText.RoleUser, Content = UiText.ResearchPromptPrefix + r.Question },
                new ChatMessage { Role = UiText.RoleAssistant, Content = r.Markdown(true), Model = UiText.ResearchModelName },
            },
        };

    /// <summary>
    /// Group 1 holds the cited number, which Sanitize and RewriteCitations parse as an integer.
    /// </summary>
    public static readonly Regex CitationRegex = new(UiText.CitationPattern, RegexOptions.Compiled);
    private static readonly Regex RangeRegex = new(UiText.CitationRangePattern, RegexOptions.Compiled);

    /// <summary>
    /// Keeps letters and digits only, lower-cased: "Q&amp;A, Part 3" becomes "qapart3".
    /// </summary>
    internal static string NormalizeKey(string text) =>
        new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Marks failures whose message is already meant for the user; RunAsync shows it without the
    /// generic prefix.
    /// </summary>
    private sealed class ResearchException : Exception
    {
        public ResearchException(string message) : base(message) { }
    }

    /// <summary>When a model request last showed progress.</summary>
    private sealed class ProgressClock
    {
        /// <summary>
        /// Read by the stall timer and written by the progress callback on other threads, hence the
        /// Interlocked calls.
        /// </summary>
        public long StartedTicks = Environment.TickCount64;
    }

    /// <summary>
    /// Renumbers a section's citations from its own source list onto the report's shared source list,
    /// adding sources the report doesn't have yet.
    /// </summary>
    private sealed class CitationRewriter
    {
        private readonly ResearchReport _report;

        public CitationRewriter(ResearchReport report)
        {
            _report = report;
        }

        public string RewriteCitations(string text, List<SourceRef> sources, ref int used)
        {
            // Ranges are expanded first, so each marker names one number before renumbering.
            text = RangeRegex.Replace(text, ExpandRange);
            // Maps the section's own numbers to report numbers, so a source cited many times is
            // looked up and counted once.
            var indexMap = new Dictionary<int, int>();
            var newCitations = 0;
            var rewritten = CitationRegex.Replace(text, m =>
            {
                var index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                var source = sources.FirstOrDefault(s => s.Index == index);
                // A number with no matching source in this section's list is removed from the
                // text.
                if (source == null) return UiText.Empty;
                if (!indexMap.TryGetValue(index, out var number))
                {
                    number = AddSource(source);
                    indexMap[index] = number;
                    newCitations++;
                }
                return $"{UiText.CitationOpen}{number}{UiText.CitationClose}";
            });
            // Example: a section cites 2, 5, then 2 again while the report holds three sources. If
            // source 2 is new it becomes 4; if source 5's URL is already source 1 it becomes 1.
            // The markers read 4, 1, 4 and used is 2.
            used = newCitations;
            return Regex.Replace(rewritten, UiText.CitationAdjacent, UiText.CitationAdjacentReplacement);
        }

        private static string ExpandRange(Match m)
        {
            var numbers = new List<int>();
            foreach (var part in Regex.Split(m.Groups[1].Value, UiText.RangeSeparator()))
            {
                // Example: a group with a range from 2 to 4 and a single 7 becomes markers 2, 3, 4
                // and 7. A backwards range, or one spanning ten or more steps such as 1 to 12,
                // adds nothing; parts that aren't numbers are dropped.
                var range = Regex.Match(part, UiText.RangePattern);
                if (range.Success)
                {
                    var from = int.Parse(range.Groups[1].Value);
                    var to = int.Parse(range.Groups[2].Value);
                    if (to >= from && to - from < 10)
                        for (var n = from; n <= to; n++)
                            numbers.Add(n);
                }
                else if (int.TryParse(part.Trim(), out var single))
                {
                    numbers.Add(single);
                }
            }
            return string.Concat(numbers.Select(n => $"{UiText.CitationOpen}{n}{UiText.CitationClose}"));
        }

        private int AddSource(SourceRef source)
        {
            // Locked on the report because sections write in parallel and all add to the same
            // list.
            lock (_report)
            {
                // Web sources are compared by normalised URL, so the same page found by two
                // sections gets one number.
                var key = source.Url != null
                    ? WebRank.NormalizeUrl(source.Url)
                    : UiText.DocumentKeyPrefix + source.DocId.ToString() + UiText.KeySeparator + source.Location;
                for (int i = 0; i < _report.Sources.Count; i++)
                {
                    var existing = _report.Sources[i];
                    var existingKey = existing.Url != null
                        ? WebRank.NormalizeUrl(existing.Url)
                        : UiText.DocumentKeyPrefix + existing.Title + UiText.KeySeparator + existing.Site;
                    // A document source also matches an existing document entry whose title and
                    // site equal its name and location.
                    if (existingKey == key || existing.Document && source.Url == null && existing.Title == source.Name && existing.Site == source.Location)
                        return existing.Index;
                }
                // New sources take the next number, so report indexes run 1, 2, 3 with no gaps; a
                // source without a name is titled by its URL, or untitled when it has none.
                var added = new ResearchSource
                {
                    Index = _report.Sources.Count + 1,
                    Title = source.Name.Length > 0 ? source.Name : source.Url ?? UiText.UntitledSource,
                    Url = source.Url,
                    Site = source.Location,
                    Document = source.Url == null,
                };
                _report.Sources.Add(added);
                return added.Index;
            }
        }
    }
}
