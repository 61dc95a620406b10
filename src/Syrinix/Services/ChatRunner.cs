/*
 * Runs a chat turn end to end. GenerateAsync marks the conversation busy, appends a streaming
 * reply message and hands it to Run. Run grounds the latest prompt with knowledge-base hits and
 * web results (PrepareContext, SearchKnowledge, SearchWeb, Attach, Ungrounded), streams the
 * model's answer and can refine it. _running and _followUpJobs share one lock, so a new turn
 * cancels a pending follow-up request and StartFollowUps skips a conversation that is generating.
 * Painting is throttled to PaintIntervalMs, with a final unthrottled paint when the reply ends,
 * and a successful non-JSON reply then gets its follow-up chips from a background request.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Syrinix.Services.Web;
using UiText = Assets.UiText;

namespace Syrinix.Services;

/// <summary>
/// Runs one assistant turn: streams the reply into a new assistant ChatMessage (painting it live),
/// appends it to the conversation and saves. Each conversation answers one turn at a time with its own token.
/// </summary>
public sealed class ChatRunner
{
    /// <summary>Minimum gap between live paints, in ms — keeps long replies from flooding the WebView.</summary>
    public const int PaintIntervalMs = 80;

    /// <summary>The request appended to the history to ask for follow-up chips.</summary>
    private const string FollowUpPrompt = "Suggest follow-ups I could send you next. Write 3 to 5 of them, each a short message of at most 12 words in my voice, in the language I wrote in. Base them on your last answer and on what I asked: dig into its key points, ask for an example, the next practical step, a comparison or a related angle. Never ask for something the answer already covers, and make each one different.";

    /// <summary>
    /// Fixed strict structured-output format for the follow-up request, built once when the type
    /// initializes and passed to every ChatBody call in StartFollowUps; ParseFollowUps reads the
    /// reply it constrains.
    /// </summary>
    private static readonly JsonObject FollowUpFormat = new JsonObject
    {
        [UiText.cv()] = UiText.adt(),
        [UiText.adt()] = new JsonObject
        {
            [UiText.tg()] = UiText.adv(),
            [UiText.adu()] = true,
            [UiText.adV()] = JsonNode.Parse(UiText.adW())
        }
    };

    private readonly EngineHost _engine;
    private readonly EngineClient _client;
    private readonly SettingsService _settings;
    private readonly KnowledgeService _knowledge;
    private readonly WebSearchService _web;
    private readonly Refiner _refiner;
    private readonly ChatStore _store;
    /// <summary>
    /// Conversation id mapped to the linked token source of the turn now generating; an entry
    /// exists only between registration and the finally block of GenerateAsync. Locking this
    /// dictionary also guards _followUpJobs.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _running = new Dictionary<string, CancellationTokenSource>();
    /// <summary>
    /// Conversation id mapped to the token source of its pending follow-up request; at most one per
    /// conversation, replaced or cancelled under the _running lock.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _followUpJobs = new Dictionary<string, CancellationTokenSource>();

    public ChatRunner(EngineHost engine, EngineClient client, SettingsService cfg, KnowledgeService knowledge, WebSearchService web, Refiner refiner, ChatStore store)
    {
        _engine = engine;
        _client = client;
        _settings = cfg;
        _knowledge = knowledge;
        _web = web;
        _refiner = refiner;
        _store = store;
    }

    /// <summary>
    /// (conversation, message, finished) — fired after each paint and once when the answer ends or
    /// fails. Worker thread; subscribers marshal to the UI.
    /// </summary>
    public event Action<Conversation, ChatMessage, bool>? Progress;

    /// <summary>An answer's follow-up chips started or finished generating.</summary>
    public event Action<Conversation, ChatMessage>? FollowUpsChanged;

    public bool IsBusy(string id)
    {
        lock (_running)
            return _running.ContainsKey(id);
    }

    public bool IsBusy(Conversation c) => IsBusy(c.Id);

    /// <summary>
    /// Signals the running turn's token; GenerateAsync then records the reply as ended by
    /// cancellation rather than as an error. An unknown id does nothing, and a source that is
    /// already disposed is ignored.
    /// </summary>
    public void Cancel(string id)
    {
        lock (_running)
            if (_running.TryGetValue(id, out CancellationTokenSource? v))
                try { v.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>The system prompt, then the finished exchange (including the last user message), as engine turns.</summary>
    public List<ChatTurn> History(Conversation? c)
    {
        List<ChatTurn> list = new List<ChatTurn>();
        // A null conversation prompt falls back to the global setting; a whitespace-only result
        // adds no system turn.
        string? value = c?.SystemPrompt ?? _settings.Value.SystemPrompt;
        if (!string.IsNullOrWhiteSpace(value))
        {
            list.Add(new ChatTurn(UiText.aN(), value.Trim(), null));
        }
        if (c != null)
        {
            foreach (ChatMessage message in c.Messages)
            {
                // Streaming messages are skipped, which keeps the reply being generated out of its
                // own request. Messages with role UiText.JJ() are included only when they have no
                // Error and non-empty Content, so failed or empty replies never reach the model.
                if (!message.Streaming && (!(message.Role == UiText.JJ()) || (message.Error == null && message.Content.Length != 0)))
                {
                    // Messages with role UiText.Io() send ModelText() rather than Content, and
                    // send ModelImages() only when they have plain or reference images; every
                    // other role sends Content and no images.
                    list.Add(new ChatTurn(message.Role, (message.Role == UiText.Io()) ? message.ModelText() : message.Content, (message.Role == UiText.Io() && message.Images.Count + message.RefImages.Count > 0) ? message.ModelImages() : null));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// The structured output schema for the request body — null when the conversation is free text.
    /// </summary>
    public static JsonObject? ResponseFormat(bool json, string schema)
    {
        // Free-text conversations send no response format at all.
        if (!json)
            return null;
        // JSON without a schema returns a one-key object, leaving the reply's shape unconstrained.
        if (schema == null)
            return new JsonObject
            {
                [UiText.cv()] = UiText.adT()
            };
        // With a schema, the format object sets the strict flag to true and embeds the parsed
        // schema; an invalid schema string makes JsonNode.Parse throw here.
        return new JsonObject
        {
            [UiText.cv()] = UiText.adt(), [UiText.adt()] = new JsonObject
            {
                [UiText.tg()] = UiText.adU(), [UiText.adu()] = true, [UiText.adV()] = JsonNode.Parse(schema)
            }
        };
    }

    /// <summary>
    /// Generate the assistant reply for the conversation's latest user message(s).
    /// Throws if one is already generating; cancellation ends the reply gracefully.
    /// </summary>
    public async Task<ChatMessage> GenerateAsync(Conversation conv, ChatRunOptions o, Action<bool> paint, CancellationToken outer)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        // Check and registration happen under one lock, so two overlapping calls for the same
        // conversation cannot both pass the busy test.
        lock (_running)
        {
            if (_running.ContainsKey(conv.Id))
                throw new InvalidOperationException(UiText.Bid());
            _running[conv.Id] = cts;
            // A pending follow-up job is cancelled so it cannot run beside the new turn;
            // StartFollowUps sees the cancellation and attaches no chips. It also disposes its own
            // source.
            if (_followUpJobs.Remove(conv.Id, out CancellationTokenSource? value))
                value.Cancel();
        }
        ChatMessage message = new ChatMessage
        {
            Role = UiText.JJ(),
            Streaming = true,
            UsedThinking = o.Thinking,
            Model = _engine.Model.Id,
            Json = o.Json
        };
        // This stopwatch times the whole turn. Report throttles with it, and Run derives
        // ThinkSeconds from it.
        Stopwatch sw = Stopwatch.StartNew();
        // Starting at -80 lets the first throttled call paint at once: at 0 ms, 0 - (-80) = 80,
        // which meets PaintIntervalMs.
        long lastPaint = -80L;
        // Paints at most once per PaintIntervalMs unless immediate is true. With a paint at 100
        // ms, a call at 150 ms is skipped (50 < 80) and one at 180 ms paints. Every paint that
        // goes through also raises Progress with finished = false.
        void Report(bool immediate)
        {
            if (!immediate && sw.ElapsedMilliseconds - lastPaint < PaintIntervalMs)
                return;
            lastPaint = sw.ElapsedMilliseconds;
            paint(immediate);
            Progress?.Invoke(conv, message, false);
        }
        conv.Messages.Add(message);
        conv.Updated = DateTime.Now;
        // The empty reply is shown before any grounding or network work begins.
        Report(true);
        try
        {
            await Run(conv, message, o, Report, sw, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error: partial content is kept and Finish marks the reply,
            // which later blocks follow-ups and refine.
            message.Finish = UiText.YW();
        }
        catch (Exception ex)
        {
            // When the engine is not ready, the exception text gets a prefix so the failure is not
            // read as a model error.
            message.Error = (_engine.IsReady ? ex.Message : string.Concat(UiText.BiE(), ex.Message));
        }
        finally
        {
            lock (_running)
            {
                // The entry is removed before the follow-up check below; otherwise StartFollowUps
                // would find the conversation busy and return.
                _running.Remove(conv.Id);
            }
            message.Streaming = false;
            conv.Updated = DateTime.Now;
            // Saved in every outcome, so partial, cancelled and failed replies are all persisted.
            _store.Save(conv);
            paint(true);
            // The one Progress call with finished = true, after the final unthrottled paint.
            Progress?.Invoke(conv, message, true);
        }
        // Follow-ups run only when enabled, outside JSON mode, without error or cancellation, and
        // with non-blank content.
        if (o.FollowUps && !o.Json && message.Error == null && !(message.Finish == UiText.YW()) && message.Content.Trim().Length > 0)
        {
            // Fire-and-forget: the returned task is discarded, and StartFollowUps catches its own
            // failures.
            _ = StartFollowUps(conv, message, o.Effort);
        }
        return message;
    }

    /// <summary>The refine pass: critiques and revises the answer, then swaps in the final version.</summary>
    private async Task RunRefine(Conversation conv, ChatMessage message, ChatRunOptions o, Action<bool> paint, CancellationToken ct)
    {
        // The reply message is still Streaming, so History leaves it out; the body is the same
        // request that produced the draft. The Refiner uses it as the basis for its critique and
        // revision calls.
        JsonObject body = _client.ChatBody(History(conv), o.Thinking, o.Effort, _settings.Value.MaxTokens, false, ResponseFormat(o.Json, o.JsonSchema), o.Sampling, null, false);
        // The log is attached to the message before the run, so paints during refinement can show
        // its progress.
        RefineLog log = (message.Refine = new RefineLog
        {
            Requested = o.Refine,
            Running = true
        });
        // Changed repaints at once; Streamed repaints throttled; Revision swaps the visible
        // content for the newest revision text; Live updates the token counters.
        RefineCallbacks callbacks = new RefineCallbacks
        {
            Changed = delegate
            {
                paint(true);
            },
            Streamed = delegate
            {
                paint(false);
            },
            Revision = delegate(string t)
            {
                message.Content = t;
                paint(false);
            },
            Live = delegate(int n, double tps)
            {
                message.LiveTokens = n;
                if (tps > 60.0)
                    message.LiveTps = n / tps * 1000.0;
            }
        };
        paint(true);
        await _refiner.RunAsync(body, message.Content, message.Finish, message.Reasoning, o.Refine, callbacks, ct, log);
        // After the run, the text of log.FinalVersion replaces the content, falling back to the
        // stored draft when that version has no text. Finish is kept unless the final version
        // carries its own.
        message.Content = log.VersionText(log.FinalVersion) ?? log.Draft;
        message.Finish = log.VersionFinish(log.FinalVersion) ?? message.Finish;
    }

    /// <returns>
    /// (searchAsTool, fetched) — whether the model should ask for the web search itself as a tool call;
    /// in that case the knowledge-base hits found, which are grounded again once the search has run.
    /// </returns>
    private async Task<(bool searchAsTool, List<RagHit>? fetched)> PrepareContext(Conversation conv, ChatMessage message, ChatRunOptions o, Action<bool> onPaint, CancellationToken ct)
    {
        // The prompt being grounded is the latest message with role UiText.Io(); with none, the
        // turn runs without context.
        ChatMessage? chatMessage = conv.Messages.LastOrDefault((ChatMessage m) => m.Role == UiText.Io());
        if (chatMessage == null)
        {
            return (searchAsTool: false, fetched: null);
        }
        // Identity questions never trigger a web search.
        bool searchWeb = o.Web && !Identity.IsIdentityQuestion(chatMessage.PlainText());
        // The search is offered as a tool only outside JSON mode and only when the prompt contains
        // no linked pages. Otherwise the search runs up front, before the model is called.
        bool asTool = searchWeb && !o.Json && LinkedPages.Find(chatMessage.PlainText()).Count == 0;
        // Grounding already on the prompt message is reused rather than searched again. This holds
        // when knowledge text exists or a web log is neither searched nor failed, or, in tool
        // mode, when knowledge text exists and the web search already ran. The reply copies its
        // sources and web log.
        if ((!asTool && (chatMessage.KnowledgeText != null || (chatMessage.Web != null && !chatMessage.Web.Searched && !chatMessage.Web.Failed))) || (asTool && chatMessage.KnowledgeText != null && chatMessage.Web?.Searched == true))
        {
            message.Sources = chatMessage.Sources;
            message.Web = chatMessage.Web;
            return (searchAsTool: false, fetched: null);
        }
        // Knowledge hits are fetched first in every path, so both web grounding and tool mode can
        // combine them with web results.
        List<RagHit>? hits = await SearchKnowledge(conv, chatMessage, message, o, onPaint, ct);
        if (asTool)
        {
            // Tool mode clears earlier grounding from the prompt message, so the first pass sees
            // only knowledge-base context.
            chatMessage.KnowledgeText = null;
            chatMessage.Sources = null;
            chatMessage.RefImages = new List<ImageAttachment>();
            chatMessage.Web = null;
            Ungrounded(chatMessage, message, hits);
            // The hits are returned so Run can pass them to Attach again once the tool search has
            // produced web results.
            return (searchAsTool: true, fetched: hits);
        }
        WebOutcome? outcome = searchWeb ? await SearchWeb(conv, chatMessage, message, o, onPaint, ct) : null;
        // Attach runs even without a search (outcome null) and then falls back to knowledge-only
        // grounding.
        Attach(chatMessage, message, outcome, hits);
        return (searchAsTool: false, fetched: null);
    }

    /// <summary>Attach the web outcome and any knowledge-base excerpts the model may cite.</summary>
    private void Attach(ChatMessage userMessage, ChatMessage message, WebOutcome? outcome, List<RagHit>? hits)
    {
        // Web results win when present; the knowledge-base hits are then added as excerpts beside
        // them rather than as a standalone prompt.
        if (outcome != null && outcome.Any)
        {
            string? kndoc = null;
            List<SourceRef> kbSources = new List<SourceRef>();
            if (hits != null && hits.Count > 0)
            {
                (kndoc, kbSources) = KnowledgeService.BuildExcerpts(hits, _engine.Model.RagContextTokens, outcome.Sources.Count + 1);
                if (kbSources.Count == 0)
                {
                    // If no hit fits the context budget, no knowledge text goes into the web
                    // prompt.
                    kndoc = null;
                }
            }
            userMessage.RefImages = outcome.Shots;
            // The prompt receives only the count of images still present in ImageStore.
            userMessage.KnowledgeText = WebSearchService.BuildPrompt(userMessage.PlainText(), outcome.Block, kndoc, outcome.Links, userMessage.Images.Count((ImageAttachment x) => ImageStore.Exists(x)));
            userMessage.Sources = message.Sources = outcome.Sources.Concat(kbSources).ToList();
            if (kbSources.Count > 0)
            {
                // The knowledge note is cleared only when excerpts were actually used; otherwise
                // any miss or failure note stays visible.
                message.KnowledgeNote = null;
            }
        }
        else
        {
            Ungrounded(userMessage, message, hits);
        }
    }

    /// <summary>No web results — ground the turn in the knowledge-base hits, if any fit the context budget.</summary>
    private void Ungrounded(ChatMessage userMessage, ChatMessage message, List<RagHit>? hits)
    {
        // Without hits the prompt message is left as it is, so the model answers without
        // grounding.
        if (hits == null || hits.Count <= 0)
        {
            return;
        }
        var (prompt, sources) = KnowledgeService.BuildPrompt(userMessage.PlainText(), hits, _engine.Model.RagContextTokens);
        // Grounding is applied only when at least one hit fits the RagContextTokens budget;
        // otherwise nothing changes.
        if (sources.Count != 0)
        {
            userMessage.KnowledgeText = prompt;
            userMessage.Sources = message.Sources = sources;
            message.KnowledgeNote = null;
        }
    }

    /// <summary>Retrieve the knowledge-base chunks for this turn; note any miss or failure on both messages.</summary>
    private async Task<List<RagHit>?> SearchKnowledge(Conversation conv, ChatMessage userMessage, ChatMessage message, ChatRunOptions options, Action<bool> onPaint, CancellationToken ct)
    {
        // No selected scope, or an unavailable service, means no search and no note.
        if (options.Knowledge.Length == 0 || !_knowledge.Available)
        {
            return null;
        }
        if (!_knowledge.CanSearch)
        {
            // The note depends on whether the embedding model is installed; it is written to both
            // messages.
            message.KnowledgeNote = (userMessage.KnowledgeNote = (_knowledge.EmbeddingInstalled ? UiText.BiG() : UiText.Bif()));
            return null;
        }
        // A progress note is painted before the search, which may take a while.
        message.KnowledgeNote = UiText.Big() + _knowledge.ScopeName(options.Knowledge).ToLowerInvariant() + UiText.Gu();
        onPaint(true);
        try
        {
            // Trimmed Content is preferred as the query; PlainText() is the fallback when Content
            // is blank.
            string text = ((userMessage.Content.Trim().Length > 0) ? userMessage.Content.Trim() : userMessage.PlainText());
            ChatMessage? chatMessage = conv.Messages.Where((ChatMessage m) => m.Role == UiText.Io() && !ReferenceEquals(m, userMessage)).LastOrDefault();
            // Short prompts under 8 words get the previous message of the same role prepended, so
            // a follow-on such as "and in Python?" (3 words) still searches with the earlier
            // question's context.
            if (chatMessage != null && text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 8)
            {
                text = chatMessage.Content.Trim() + UiText.OB() + text;
            }
            // The query is capped at 4000 characters.
            if (text.Length > 4000)
            {
                text = text[..4000];
            }
            // A blank query clears the progress note and skips the search.
            if (text.Trim().Length == 0)
            {
                message.KnowledgeNote = null;
                return null;
            }
            // Up to 40 hits are requested; how many fit is decided later by the token budget in
            // BuildPrompt or BuildExcerpts.
            List<RagHit> list = await _knowledge.SearchAsync(text, options.Knowledge, 40, ct);
            if (list.Count == 0)
            {
                message.KnowledgeNote = (userMessage.KnowledgeNote = UiText.BiH() + _knowledge.ScopeName(options.Knowledge).ToLowerInvariant() + UiText.Bih());
            }
            else
            {
                message.KnowledgeNote = null;
            }
            return list;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the whole turn stops; other failures only leave a note
            // and return null, and the turn continues ungrounded.
            throw;
        }
        catch (Exception ex)
        {
            message.KnowledgeNote = (userMessage.KnowledgeNote = UiText.BiI() + ex.Message + UiText.Bii());
            return null;
        }
    }

    /// <summary>
    /// Streams the reply, runs the web search when the model asks for it (one extra pass at most),
    /// then the optional refine pass.
    /// </summary>
    private async Task Run(Conversation conv, ChatMessage message, ChatRunOptions options, Action<bool> onPaint, Stopwatch sw, CancellationToken ct)
    {
        // Seconds spent in the tool web search are subtracted from ThinkSeconds, so search time is
        // not counted as thinking.
        double thinkAdjust = 0.0;
        // Separate from Report's throttle, starting at -80 so the first stream event paints at
        // once.
        long lastPaint = -80L;
        try
        {
            (bool searchAsTool, List<RagHit>? hits) = await PrepareContext(conv, message, options, onPaint, ct);
            // Last throws when no such message exists; GenerateAsync then records the exception as
            // the reply's Error.
            ChatMessage pending = conv.Messages.Last((ChatMessage m) => m.Role == UiText.Io());
            JsonArray? tools = (searchAsTool ? WebSearchService.Tool(options.WebDepth) : null);
            JsonObject? responseFormat = ResponseFormat(options.Json, options.JsonSchema);
            // At most two passes: the second happens only after a tool search, or after the error
            // fallback below, with no tool offered.
            for (int pass = 0; pass < 2; pass++)
            {
                ToolCall? search = null;
                // History is rebuilt each pass, after Attach has updated the pending message.
                List<ChatTurn> history = History(conv);
                await foreach (StreamEvent current in _client.StreamChatAsync(history, options.Thinking, options.Effort, _settings.Value.MaxTokens, ct, false, responseFormat, options.Sampling, tools, false))
                {
                    if (current.PrefillTotal.HasValue)
                    {
                        message.PrefillTotal = current.PrefillTotal.GetValueOrDefault();
                        message.PrefillDone = current.PrefillDone.GetValueOrDefault();
                    }
                    if ((current.Reasoning?.Length ?? 0) > 0)
                    {
                        message.Reasoning += current.Reasoning;
                    }
                    // Only the first matching tool call is kept; later calls in the same pass are
                    // ignored.
                    ToolCall? value = current.ToolCalls?.FirstOrDefault((ToolCall x) => x.Name == UiText.aDp());
                    if (value != null && search == null)
                    {
                        search = value;
                    }
                    string? content = current.Content;
                    if (content != null && content.Length > 0)
                    {
                        // The first visible content ends the thinking phase; elapsed time minus
                        // search time becomes ThinkSeconds.
                        if (message.UsedThinking && !message.ThinkSeconds.HasValue)
                        {
                            message.ThinkSeconds = sw.Elapsed.TotalSeconds - thinkAdjust;
                        }
                        message.Content += content;
                    }
                    if (current.Tokens.HasValue)
                    {
                        int tokens = current.Tokens.GetValueOrDefault();
                        double? decodeMs = current.DecodeMs;
                        if (decodeMs.HasValue)
                        {
                            double ms;
                            // Token counts show only when decode time is positive. The rate needs
                            // more than 60 ms of decode, so tiny samples give no wild values: 120
                            // tokens over 1500 ms gives 80 tokens per second.
                            if ((ms = decodeMs.GetValueOrDefault()) > 0.0)
                            {
                                message.LiveTokens = tokens;
                                if (ms > 60.0)
                                {
                                    message.LiveTps = tokens / ms * 1000.0;
                                }
                            }
                        }
                    }
                    if (current.Stats != null)
                    {
                        message.Stats = current.Stats;
                    }
                    if (current.Finish != null)
                    {
                        message.Finish = current.Finish;
                    }
                    if (current.Error != null)
                    {
                        // Stream errors are stored on the message, not thrown; the tool branch
                        // below inspects them.
                        message.Error = current.Error;
                        message.ErrorCode = current.ErrorCode;
                    }
                    long elapsedMilliseconds = sw.ElapsedMilliseconds;
                    if (elapsedMilliseconds - lastPaint >= PaintIntervalMs)
                    {
                        lastPaint = elapsedMilliseconds;
                        onPaint(true);
                        // Yielding after a paint gives other work a turn between paints while
                        // tokens arrive quickly.
                        await Task.Yield();
                    }
                }
                // With no tool offered, this pass is the only one.
                if (tools == null)
                {
                    break;
                }
                // The tool is withdrawn, so the second pass cannot ask for another search.
                tools = null;
                if (search == null)
                {
                    // If the stream failed with an error containing UiText.Bie() (any case), the
                    // error is cleared and the search runs with default queries. The loop then
                    // makes its second pass without the tool.
                    if (message.Error?.Contains(UiText.Bie(), StringComparison.OrdinalIgnoreCase) == true)
                    {
                        message.Error = (message.ErrorCode = null);
                        message.Finish = null;
                        WebOutcome? webOutcome = await SearchWeb(conv, pending, message, options, onPaint, ct, null, false);
                        Attach(pending, message, webOutcome, hits);
                        continue;
                    }
                    // A normal answer that never asked to search gets a note-only web log on both
                    // messages.
                    if (message.Error == null && message.Finish != UiText.YW())
                    {
                        pending.Web = (message.Web = new WebSearchLog
                        {
                            Depth = options.WebDepth,
                            Note = UiText.BIO()
                        });
                    }
                    break;
                }
                (List<string>, bool)? call = WebSearchService.ParseToolCall(search.Arguments);
                // Content, Finish and ThinkSeconds are reset so the second pass writes them
                // afresh.
                message.Content = UiText.Bp();
                message.Finish = null;
                message.ThinkSeconds = null;
                double searchStarted = sw.Elapsed.TotalSeconds;
                // Unparseable arguments fall back to the prompt's plain text as the single query,
                // with priority false.
                List<string> queries = call?.Item1 ?? new List<string> { pending.PlainText() };
                WebOutcome? toolOutcome = await SearchWeb(conv, pending, message, options, onPaint, ct, queries, call?.Item2 ?? false);
                // The search time is added to thinkAdjust. A search from 4.0 s to 10.5 s adds 6.5,
                // so content first arriving at 12.0 s gives ThinkSeconds 5.5.
                thinkAdjust += sw.Elapsed.TotalSeconds - searchStarted;
                List<string>? asked = toolOutcome?.Log.Queries;
                // The queries the search actually ran are appended to the reasoning, but only when
                // some reasoning already exists.
                if (asked != null && asked.Count > 0 && message.Reasoning.Length > 0)
                {
                    message.Reasoning = message.Reasoning.TrimEnd() + UiText.BiF() + string.Join(UiText.eG(), asked) + UiText.Ym();
                }
                Attach(pending, message, toolOutcome, hits);
                onPaint(true);
            }
            // Refine needs a clean, non-cancelled, non-blank answer, a live token, and a prompt
            // that is not an identity question.
            if (options.Refine > 0 && message.Error == null && message.Finish != UiText.YW() && message.Content.Trim().Length > 0 && !ct.IsCancellationRequested && !Identity.IsIdentityQuestion(pending.PlainText()))
            {
                await RunRefine(conv, message, options, onPaint, ct);
            }
        }
        finally
        {
            // A reply that thought but produced no content still gets a thinking time, measured to
            // the moment Run ended.
            if (message.UsedThinking && !message.ThinkSeconds.HasValue && message.Reasoning.Length > 0)
            {
                message.ThinkSeconds = sw.Elapsed.TotalSeconds - thinkAdjust;
            }
        }
    }

    private async Task<WebOutcome?> SearchWeb(Conversation conv, ChatMessage userMessage, ChatMessage message, ChatRunOptions options, Action<bool> onPaint, CancellationToken ct, IReadOnlyList<string>? queries = null, bool priority = false)
    {
        List<ChatTurn> list = History(conv);
        // The trailing prompt turn is dropped from the history, because the prompt goes to
        // RunAsync separately as plain text.
        if (list.Count > 0 && list[^1].Role == UiText.Io())
        {
            list.RemoveAt(list.Count - 1);
        }
        long lastPaint = 0L;
        Stopwatch sw = Stopwatch.StartNew();
        // Progress reports update the status counters on every call but paint at most every 120
        // ms, except the report where done reaches total, which always paints.
        System.Progress<WebProgress> progress = new System.Progress<WebProgress>(delegate(WebProgress p)
        {
            message.WebStatus = p.Text;
            message.WebDone = p.Done;
            message.WebTotal = p.Total;
            if (sw.ElapsedMilliseconds - lastPaint >= 120 || p.Done >= p.Total)
            {
                lastPaint = sw.ElapsedMilliseconds;
                onPaint(true);
            }
        });
        // The first status differs when explicit queries come from the model's tool call.
        message.WebStatus = ((queries != null && queries.Count > 0) ? UiText.Bij() : UiText.BiJ());
        onPaint(true);
        try
        {
            // Only images still present in ImageStore are sent to the search.
            List<ImageAttachment> images = userMessage.Images.Where((ImageAttachment x) => ImageStore.Exists(x)).ToList();
            WebOutcome outcome = await _web.RunAsync(list, userMessage.PlainText(), images, options.Thinking, options.Effort, options.WebDepth, progress, ct, false, queries, priority);
            // The search log is shared by both messages, so the prompt keeps it for later turns.
            userMessage.Web = (message.Web = outcome.Log);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failure becomes a failed log with the exception text, and null is returned, so
            // Attach falls back to knowledge-only grounding.
            userMessage.Web = (message.Web = new WebSearchLog
            {
                Failed = true,
                Note = string.Concat(UiText.BiK(), ex.Message, UiText.Bik())
            });
            return null;
        }
        finally
        {
            // The live status is always cleared, after success, failure or cancellation.
            message.WebStatus = null;
        }
    }

    /// <summary>
    /// Background request for follow-up chips after an answer: one per conversation at a time, never
    /// while that conversation is generating. Best effort: a reply that fails or doesn't parse leaves no chips.
    /// </summary>
    private async Task StartFollowUps(Conversation conv, ChatMessage message, string effort)
    {
        // A 60-second timeout bounds the job; the same source is also cancelled when a newer job
        // or a new turn replaces it.
        CancellationTokenSource ourCts = new CancellationTokenSource(TimeSpan.FromSeconds(60.0));
        lock (_running)
        {
            // A conversation that is generating gets no follow-ups; the unused source is disposed
            // right away.
            if (_running.ContainsKey(conv.Id))
            {
                ourCts.Dispose();
                return;
            }
            // An older job for this conversation is cancelled and replaced by this one.
            if (_followUpJobs.Remove(conv.Id, out CancellationTokenSource? value))
            {
                value.Cancel();
            }
            _followUpJobs[conv.Id] = ourCts;
        }
        // Old chips are cleared and the pending flag is raised before the request, so the UI can
        // show the wait.
        message.FollowUps = null;
        message.FollowUpsPending = true;
        FollowUpsChanged?.Invoke(conv, message);
        try
        {
            List<ChatTurn> list = History(conv);
            list.Add(new ChatTurn(UiText.Io(), FollowUpPrompt, null));
            // Thinking off, a 400-token cap and the fixed FollowUpFormat schema; the extra body
            // flag set below is added to this request only.
            JsonObject body = _client.ChatBody(list, false, effort, 400, false, FollowUpFormat, null, null, false);
            body[UiText.aFI()] = true;
            StringBuilder text = new StringBuilder();
            await foreach (StreamEvent current in _client.StreamBodyAsync(body, ourCts.Token))
            {
                if (current.Error != null)
                {
                    // A stream error becomes an exception, caught below, so the message gets no
                    // chips.
                    throw new InvalidOperationException(current.Error);
                }
                string? content = current.Content;
                if (content != null && content.Length > 0)
                {
                    text.Append(content);
                }
            }
            List<string> parsed = ParseFollowUps(text.ToString());
            // Chips are kept only if something parsed, the message is still in the conversation,
            // and the job was neither timed out nor superseded.
            if (parsed.Count > 0 && conv.Messages.Contains(message) && !ourCts.IsCancellationRequested)
            {
                message.FollowUps = parsed;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            lock (_running)
            {
                // The registration is removed only if it is still this job's source; a newer job's
                // entry stays in place.
                if (_followUpJobs.TryGetValue(conv.Id, out CancellationTokenSource? registeredCts) && ReferenceEquals(registeredCts, ourCts))
                {
                    _followUpJobs.Remove(conv.Id);
                }
            }
            ourCts.Dispose();
            message.FollowUpsPending = false;
            // Saved only when chips were attached to a message that still exists.
            if (message.FollowUps != null && conv.Messages.Contains(message))
            {
                _store.Save(conv);
            }
            // Raised again in every outcome, so the UI always clears its pending state.
            FollowUpsChanged?.Invoke(conv, message);
        }
    }

    /// <summary>Follow-up chips from the model's JSON reply — trimmed, deduped, up to 5.</summary>
    public static List<string> ParseFollowUps(string json)
    {
        List<string> list = new List<string>();
        try
        {
            // Input that is not JSON, or that lacks an array under the UiText.JB() key, returns an
            // empty list.
            if (!(JsonNode.Parse(json)?[UiText.JB()] is JsonArray jsonArray))
            {
                return list;
            }
            foreach (JsonNode? item in jsonArray)
            {
                // GetValue throws on a non-string item; the catch below ends parsing but keeps the
                // chips gathered so far.
                string value = item?.GetValue<string>() ?? UiText.Bp();
                // Whitespace runs collapse to single spaces, then surrounding quotes, dashes,
                // asterisks and spaces are trimmed: "- Show me  an example" becomes Show me an
                // example.
                value = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim('"', '-', '*', ' ');
                // Items shorter than 3 characters and case-insensitive duplicates are skipped.
                if (value.Length >= 3 && !list.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(value);
                }
            }
        }
        catch (Exception x) when (x is JsonException || x is InvalidOperationException || x is FormatException)
        {
        }
        // Every item is cleaned first; only the first five unique ones are returned.
        return list.Take(5).ToList();
    }

    public static string FallbackTitle(string text)
    {
        // The first non-empty line is used; text with no such line gets UiText.iK(). A
        // whitespace-only first line trims to empty.
        string title = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? UiText.iK();
        // Leading heading, quote and list marks are removed, so "## Plan" becomes Plan.
        title = title.TrimStart('#', ' ', '>', '-', '*');
        // Lines over 52 characters are cut to 49, trimmed at the end, and given the UiText.Gu()
        // suffix; a 60-character line keeps its first 49.
        if (title.Length > 52)
        {
            return title.Substring(0, 49).TrimEnd() + UiText.Gu();
        }
        return title;
    }
}
