using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syrinix.Services.Refine;

/// <summary>
/// The "revise" loop: after the model's own answer comes one follow-up pass
/// against that same saved request. The review stage replays the request plus
/// the answer and a reviewer's instruction and asks for a structured verdict.
/// When the verdict is "revise" and names issues, the revision stage replays the
/// request again plus the answer, the review and the revise turn, and the
/// corrected answer it writes becomes the version shown.
///
/// Tool and other request-shaping keys are stripped for both stages.
///
/// Failure is quiet on purpose: the pass is discarded and the answer the user
/// already saw is kept, with a note saying which.
/// </summary>
public sealed class Refiner
{
    /// <summary>The most follow-up passes <see cref="Clamp"/> allows.</summary>
    public const int MaxPasses = 1;

    /// <summary>The smallest output budget the review stage is sent: a request
    /// whose max_tokens is lower is raised to this.</summary>
    private const int DefaultRevisionBudget = 16384;

    // The instruction turns appended after the replayed request.
    internal const string ReviewPrompt = """
        Before your answer above is shown to the user, review it as a strict expert reviewer. Check it against the user's request and everything given in this conversation (instructions, files, documents, search results, images):
        - Correctness: factual errors, wrong numbers, calculations or logic, code that would not compile or run or does not do what was asked, claims the sources do not support.
        - Completeness: every part of the request answered; the requested format, length, language and constraints followed.
        - Clarity: confusing structure, missing steps, needless repetition or filler.
        Verify, do not trust: work out every number, total, date and calculation again yourself from the data in the request, digit by digit, without looking at the answer's arithmetic, then compare with what the answer states; trace any code on an example input and check its output against what the answer claims.
        Report only real problems that a change would fix: do not invent issues, and do not report matters of taste. For each issue say exactly what is wrong (quote the part) and how to fix it. Score the answer from 1 (wrong or useless) to 10 (correct and complete, nothing worth changing). Verdict "revise" when at least one issue is worth fixing, else "ready". Write the review in the language of the user's request. Reply with the JSON object only.
        """;

    internal const string RevisionPrompt = """
        Now write the corrected answer for the user. Fix every issue from your review, keep everything that was already right, and answer exactly as you would answer the original request (the same language, format, style and length unless an issue says otherwise). Write only the answer itself: do not mention the review, the issues, earlier versions or that anything was corrected.
        """;

    private readonly EngineClient _client;

    public Refiner(EngineClient client) => _client = client;

    /// <summary>
    /// Collapse any requested depth onto the zero-or-one the loop actually
    /// does, so the label on the button never promises a chain it no longer runs.
    /// </summary>
    /// <param name="passes">The requested pass count.</param>
    /// <returns>The count, clamped to the one follow-up the loop runs.</returns>
    public static int Clamp(int passes) => Math.Clamp(passes, 0, MaxPasses);

    /// <summary>One-word description of a pass count, for badges, toasts and rows.</summary>
    /// <param name="passes">The pass count to describe.</param>
    /// <returns>"off", "1 pass" or "N passes".</returns>
    public static string Describe(int passes) => passes > 0 ? $"{passes} pass{(passes == 1 ? "" : "es")}" : "off";

    /// <summary>
    /// The response_format the review stage sends: a strict json_schema
    /// carrying the ReviewVerdict shape.
    /// </summary>
    /// <returns>A fresh response_format object.</returns>
    internal static JsonObject BuildResponseFormat() => new()
    {
        ["type"] = "json_schema",
        ["json_schema"] = new JsonObject
        {
            ["name"] = "ReviewVerdict",
            ["strict"] = true,
            ["schema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["issues"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["maxItems"] = 8,
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["severity"] = new JsonObject
                                {
                                    ["type"] = "string",
                                    ["enum"] = new JsonArray("high", "medium", "low"),
                                },
                                ["problem"] = new JsonObject { ["type"] = "string" },
                                ["fix"] = new JsonObject { ["type"] = "string" },
                            },
                            ["required"] = new JsonArray("severity", "problem", "fix"),
                            ["additionalProperties"] = false,
                        },
                    },
                    ["score"] = new JsonObject { ["type"] = "integer" },
                    ["verdict"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray("revise", "ready"),
                    },
                    ["summary"] = new JsonObject { ["type"] = "string" },
                },
                ["required"] = new JsonArray("issues", "score", "verdict", "summary"),
                ["additionalProperties"] = false,
            },
        },
    };

    /// <summary>
    /// Run the loop: up to <see cref="MaxPasses"/> follow-up passes, each a review
    /// and, when the review asks for it, a revision. Stops early when a review finds
    /// nothing worth changing, delivery is cancelled, or a stage fails to produce a
    /// usable result. Passes are appended to <paramref name="log"/> when one is given.
    /// </summary>
    /// <param name="request">The saved, exact exchange body for the original generation.</param>
    /// <param name="draft">The answer the user already saw.</param>
    /// <param name="draftFinish">How that answer's stream ended.</param>
    /// <param name="draftReasoning">The draft's reasoning text, recorded in the log.
    /// Null when the answer has no thinking.</param>
    /// <param name="passes">The most follow-up passes (requested, not clamped). 0 asks nothing.</param>
    /// <param name="cb">Live events.</param>
    /// <param name="ct">Cancels delivery: whatever text had arrived is kept, undelivered.</param>
    /// <param name="log">An existing log to add to, or null for a new one.</param>
    public async Task<RefineLog> RunAsync(
        JsonObject request,
        string draft,
        string draftFinish,
        string? draftReasoning,
        int passes,
        RefineCallbacks cb,
        CancellationToken ct,
        RefineLog? log = null)
    {
        if (log == null)
        {
            log = new RefineLog();
        }

        // Any requested count collapses to 0 or 1, and a negative count runs nothing. On a reused
        // log these fields are overwritten while earlier passes stay in Passes.
        log.Requested = Clamp(passes);
        log.Draft = draft;
        log.DraftFinish = draftFinish;
        log.DraftReasoning = draftReasoning;
        log.Running = true;
        log.Started = DateTime.UtcNow;
        var sw = Stopwatch.StartNew();

        // Without a messages array, the stages send only the appended turns.
        JsonArray messages = request["messages"] as JsonArray ?? [];
        // Read once from the untouched request, before any stage edits a clone.
        bool thinking = ThinkingMlx(request);
        try
        {
            for (var pass = 1; pass <= log.Requested; pass++)
            {
                int currentVersion = log.FinalVersion;
                // A version the log cannot return text for falls back to the draft.
                string current = log.VersionText(currentVersion) ?? draft;
                // The pass is added before streaming so listeners see it as working while the
                // review runs.
                var step = new RefinePass { Number = pass, Reviewed = currentVersion, Outcome = Pending };
                log.Passes.Add(step);
                cb?.Changed?.Invoke();

                // The original request, then the version under review as an
                // assistant turn, then the reviewer's instruction as a user turn.
                var review = (JsonObject)request.DeepClone();
                // response_format is removed here and replaced below with the verdict schema.
                // Sampling keys are removed so none of the request's sampling settings carry into
                // the review.
                foreach (var own in ReviewExcludedKeys) review.Remove(own);
                foreach (var own in SamplingOptions.RequestKeys) review.Remove(own);
                review["messages"] = Clone(messages,
                    ("assistant", current),
                    ("user", ReviewPrompt));
                review["response_format"] = BuildResponseFormat();
                review["stream"] = true;
                // The review is pinned to "mlx" only when the request thinks and names mlx itself.
                // Any other combination, including no pinned model, sends "auto".
                review["pinned_model"] = thinking && ReviewerModel(request) == "mlx" ? "mlx" : "auto";
                if (review["model_params"] is JsonObject modelParams)
                {
                    // This leaves the top-level stream and pinned_model set above as the only
                    // copies in the body. The lookups in this class fall back to model_params only
                    // when the top level lacks a key.
                    modelParams.Remove("stream");
                    modelParams.Remove("pinned_model");
                }
                // Only a max_tokens that is present and reads as an int is raised: 4096 becomes
                // 16384, while 32000 stays. A body without max_tokens is left without one.
                if (review["max_tokens"] is JsonValue ceiling && ceiling.TryGetValue(out int existing) && existing < DefaultRevisionBudget)
                {
                    review["max_tokens"] = DefaultRevisionBudget;
                }

                double reviewStarted = sw.Elapsed.TotalSeconds;
                (string text, string? finish, int tokens, string? error, bool cancelled) =
                    await StreamAsync(review, cb, onText: null, onReasoning: t => step.ReviewReasoning = t, ct);
                step.ReviewSeconds = sw.Elapsed.TotalSeconds - reviewStarted;
                step.ReviewTokens = tokens;
                // Tokens are counted even when the stage later fails or is cancelled.
                log.Tokens += tokens;

                // Cancellation is checked before errors, so a cancelled review is never recorded
                // as discarded.
                if (cancelled)
                {
                    step.Outcome = Cancelled;
                    log.Note = Stopped(log);
                    break;
                }
                // When the stream reported an error, the reply is not parsed at all. A reply that
                // stopped at the length limit is reported with LengthNote; any other unreadable
                // verdict is reported with InvalidNote.
                if (error != null || !TryParseReview(text, step))
                {
                    step.Outcome = Discarded;
                    step.Error = error
                        ?? (finish == EngineClient.StopLength ? LengthNote : InvalidNote);
                    // TrimEnd('.') keeps the sentence from ending in two periods when the error
                    // text ends with one.
                    log.Note =
                        $"Revision {pass} was discarded — {step.Error.TrimEnd('.')}. " +
                        $"Kept {VersionName(currentVersion)}.";
                    break;
                }
                // A version that the reviewer scores below the one it replaced is
                // dropped in favour of that earlier version.
                RefinePass? baseline = currentVersion == 0 ? null : log.Passes.FirstOrDefault(p => p.Number == currentVersion);
                // Version N is the text written by pass N, so the pass numbered currentVersion is
                // the one that reviewed that version's predecessor. Version 0 has no such pass.
                int? baselineScore = baseline?.Score;
                // step.Score rates the current version and baseline.Score rates the one before it.
                // For example, if a pass scored your answer 6/10 and wrote revision 1, and the
                // next pass scores revision 1 at 5/10, FinalVersion goes back to 0. A null score
                // on either side skips the comparison.
                if (baselineScore != null && step.Score is int found && found < baselineScore)
                {
                    step.Outcome = Discarded;
                    log.FinalVersion = baseline!.Reviewed;
                    log.Note =
                        $"Revision {pass} was discarded — {VersionName(currentVersion)} scored below " +
                        $"{VersionName(baseline.Reviewed)} ({found}/10 against {baselineScore}/10). " +
                        $"Kept {VersionName(baseline.Reviewed)}.";
                    cb?.Changed?.Invoke();
                    break;
                }
                // Nothing to fix: the pass still ran (and is on record), but there
                // is no point asking the model to restate an answer nobody flagged.
                if (step.Verdict != VerdictRevise || step.Issues.Count == 0)
                {
                    step.Outcome = Ready;
                    cb?.Changed?.Invoke();
                    break;
                }

                step.Outcome = Revising;
                cb?.Changed?.Invoke();

                // The second body: the original request, the version under review,
                // the review instruction, the review itself and the revise turn.
                var revise = (JsonObject)request.DeepClone();
                // Unlike the review, this body keeps response_format, logprobs, sampling options,
                // stream, pinned_model and max_tokens as the request had them.
                foreach (var own in new[] { "tools", "tool_choice", "parallel_tool_calls", "functions", "function_call", "stop", "grammar", "logit_bias" })
                {
                    revise.Remove(own);
                }
                // The review is replayed as RenderPass's normalised JSON rather than the raw
                // reply, so dropped or defaulted fields never reach the revision.
                revise["messages"] = Clone(messages,
                    ("assistant", current),
                    ("user", ReviewPrompt),
                    ("assistant", RenderPass(step)),
                    ("user", RevisionPrompt));

                double reviseStarted = sw.Elapsed.TotalSeconds;
                (string rtext, string? rfinish, int rtokens, string? rerror, bool rcancelled) =
                    await StreamAsync(revise, cb, onText: cb?.Revision, onReasoning: t => step.RevisionReasoning = t, ct);
                step.ReviseSeconds = sw.Elapsed.TotalSeconds - reviseStarted;
                step.ReviseTokens = rtokens;
                log.Tokens += rtokens;

                // Stored before the checks below; the cancel and error branches clear it again.
                step.Revision = rtext;
                step.RevisionFinish = rfinish;
                if (rcancelled)
                {
                    step.Outcome = Cancelled;
                    step.Revision = null; // partial revision is not usable
                    log.Note = Stopped(log);
                    break;
                }
                if (rerror != null)
                {
                    step.Outcome = Discarded;
                    step.Error = rerror;
                    step.Revision = null;
                    log.Note =
                        $"Revision {pass} was discarded after its review. " +
                        $"Kept {VersionName(currentVersion)}.";
                    break;
                }
                // An empty revision, or one cut off where the version it replaces
                // was not, is discarded before it becomes a version.
                if (rtext.Trim().Length == 0 || rfinish == EngineClient.StopLength &&
                    log.VersionFinish(currentVersion) != EngineClient.StopLength)
                {
                    step.Outcome = Discarded;
                    log.Note = $"Revision {pass} was discarded — ended ({(rtext.Trim().Length == 0 ? "nothing" : "cut off")}). Kept {VersionName(currentVersion)}.";
                    cb?.Changed?.Invoke();
                    break;
                }

                step.Outcome = Revised;
                // Version numbers equal the pass that wrote them, which the baseline lookup above
                // relies on.
                log.FinalVersion = pass;
                cb?.Changed?.Invoke();
            }
        }
        finally
        {
            // Runs even when a stage throws, so the log is never left marked as running.
            log.Seconds = sw.Elapsed.TotalSeconds;
            log.Running = false;
            cb?.Changed?.Invoke();
        }

        return log;
    }

    private const string Pending = "working";
    private const string Ready = "ready";
    private const string Revising = "revising";
    private const string Revised = "revised";
    private const string Discarded = "discarded";
    private const string Cancelled = "stopped";
    private const string VerdictRevise = "revise";

    /// <summary>Explicit text shown when the reviewer's structured object is
    /// unusable. Plain prose from the draft must never become a new visible answer.</summary>
    private const string InvalidNote = "its verdict could not be read";
    private const string LengthNote = "it covered the whole answer again and could not finish reading it";

    /// <summary>Keys the review stage drops from the replayed request.</summary>
    private static readonly string[] ReviewExcludedKeys =
    [
        "tools", "tool_choice", "parallel_tool_calls", "functions", "function_call",
        "response_format", "stop", "grammar", "logit_bias", "logprobs",
    ];

    /// <summary>Display name of a version: the user's answer or a numbered revision.</summary>
    /// <returns>"your answer" for version 0, otherwise "revision N".</returns>
    public static string VersionName(int v) =>
        v == 0 ? "your answer" : $"revision {v + 1}";

    private static string Stopped(RefineLog log)
    {
        // Passes.Count includes passes from a reused log, so this number can exceed the pass
        // counter of the current run.
        return $"Refining was cancelled in pass {log.Passes.Count}. Showing {VersionName(log.FinalVersion)}.";
    }

    /// <summary>
    /// The request's pinned model, lower-cased, read from the top level or else
    /// from model_params. Null when the request names none.
    /// </summary>
    private static string? ReviewerModel(JsonObject request)
    {
        var fields = request["model_params"] as JsonObject;
        var node = request["pinned_model"] ?? fields?["pinned_model"];
        // A non-string pinned_model reads as none.
        return node is JsonValue value && value.TryGetValue(out string? text) ? text.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Whether the request's own settings turn thinking on: never for the "none"
    /// model, an explicit flag when the request carries one, otherwise true for
    /// the known thinking models. Both keys are read from the top level or else
    /// from model_params.
    /// </summary>
    /// <param name="request">The exchange body the review turns are derived from.</param>
    /// <returns>True when the request thinks.</returns>
    private static bool ThinkingMlx(JsonObject request)
    {
        var fields = request["model_params"] as JsonObject;
        var flag = request["enable_thinking"] ?? fields?["enable_thinking"];
        var model = request["pinned_model"] ?? fields?["pinned_model"];
        string? kind = model is JsonValue value && value.TryGetValue(out string? text) ? text.ToLowerInvariant() : null;
        // "none" wins over an explicit flag.
        if (kind == "none")
        {
            return false;
        }
        // A non-boolean value is ignored and the model list decides. An unknown or missing model
        // then means no thinking.
        if (flag is JsonValue explicitFlag && explicitFlag.TryGetValue(out bool on))
        {
            return on;
        }
        return kind == "deepseek" || kind == "qwen" || kind == "auto" || kind == "mlx";
    }

    /// <summary>
    /// Deep-copy a message array, appending the given turns as role/content objects.
    /// </summary>
    private static JsonArray Clone(JsonArray source, params (string Role, string Content)[] extra)
    {
        // Nodes already attached to the saved request cannot be added to another array, so the
        // messages are deep-copied. This also leaves the saved request unchanged.
        var clone = (JsonArray)source.DeepClone();
        foreach (var (role, content) in extra)
        {
            clone.Add(new JsonObject { ["role"] = role, ["content"] = content });
        }
        return clone;
    }

    private static string RenderPass(RefinePass pass) => new JsonObject
    {
        ["issues"] = new JsonArray(pass.Issues.Select(static i => (JsonNode)new JsonObject
        {
            ["severity"] = i.Severity,
            ["problem"] = i.Problem,
            ["fix"] = i.Fix,
        }).ToArray()),
        ["score"] = pass.Score,
        ["verdict"] = pass.Verdict,
        ["summary"] = pass.Summary,
    }.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Read the reviewer's object out of its raw reply. A reply that is not a
    /// JSON object makes the review unusable, which is exactly what the caller
    /// discards it for.
    /// </summary>
    /// <returns>True when an object of the review shape came out.</returns>
    internal static bool TryParseReview(string raw, RefinePass into)
    {
        try
        {
            // Surrounding whitespace is trimmed first. A top-level array, primitive or null is
            // rejected.
            if (JsonNode.Parse(raw.Trim()) is not JsonObject fields)
            {
                return false;
            }
            // A non-string severity, problem or fix makes the cast throw
            // InvalidOperationException, which fails the whole review rather than one issue. A
            // missing issues array reads as none, non-object items are skipped, an unknown
            // severity becomes "low", and an issue whose problem is blank after trimming is
            // dropped.
            into.Issues = (fields["issues"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Select(static issue => new RefineIssue
                {
                    Severity = (string?)issue["severity"] is "high" or "medium" or "low" ? (string)issue["severity"]! : "low",
                    Problem = ((string?)issue["problem"] ?? "").Trim(),
                    Fix = ((string?)issue["fix"] ?? "").Trim(),
                })
                .Where(static issue => issue.Problem.Length > 0)
                .ToList();
            // Any JSON number is accepted: 7.6 becomes 8, 14 becomes 10, 0 becomes 1. Math.Round
            // rounds halves to even, so 6.5 gives 6 and 7.5 gives 8. A missing or non-numeric
            // score is null, which later skips the score comparison.
            into.Score = fields["score"] is JsonValue score && score.TryGetValue(out double number)
                ? Math.Clamp((int)Math.Round(number), 1, 10)
                : null;
            // Any verdict other than exactly "revise", including a missing one, reads as ready.
            into.Verdict = (string?)fields["verdict"] == VerdictRevise ? VerdictRevise : Ready;
            into.Summary = ((string?)fields["summary"] ?? "").Trim();
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stream the body and accumulate the stage: content, reasoning (through
    /// <paramref name="onReasoning"/>), the finish reason, the token count, and the
    /// failure that made the stage unusable, if any. When <paramref name="onText"/>
    /// is given, content is passed on as it arrives; otherwise it is only
    /// accumulated to be parsed.
    ///
    /// Problems come back in the tuple rather than throwing.
    /// </summary>
    private async Task<(string Text, string? Finish, int Tokens, string? Error, bool Cancelled)>
        StreamAsync(JsonObject body, RefineCallbacks cb, Action<string>? onText, Action<string> onReasoning, CancellationToken ct)
    {
        var text = new StringBuilder();
        var reasoning = new StringBuilder();
        string? finish = null, error = null;
        int tokens = 0;

        try
        {
            await foreach (StreamEvent item in _client.StreamBodyAsync(body, ct))
            {
                // The first error ends the stream. The content and finish reason gathered so far
                // are still returned with it.
                if (item.Error is { } problem) { error = problem; break; }
                if (item.Reasoning is { Length: > 0 } thought)
                {
                    reasoning.Append(thought);
                    // Callbacks receive the whole text so far, not the latest piece.
                    onReasoning(reasoning.ToString());
                    cb?.Streamed?.Invoke();
                }
                if (item.Content is { Length: > 0 } content)
                {
                    text.Append(content);
                    // When onText is given, it replaces the Streamed notification for content.
                    if (onText != null) onText(text.ToString());
                    else cb?.Streamed?.Invoke();
                }
                // Tokens is a running total, so it overwrites rather than adds, and it is read
                // only when DecodeMs arrives with it. Stats can only raise the count.
                if (item.Tokens is { } produced && item.DecodeMs is { } decodeMs)
                {
                    tokens = produced;
                    cb?.Live?.Invoke(produced, decodeMs);
                }
                if (item.Finish != null) finish = item.Finish;
                if (item.Stats != null) tokens = Math.Max(tokens, item.Stats.Tokens);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled stage returns no finish reason.
            return (text.ToString(), null, tokens, null, Cancelled: true);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
            or System.IO.IOException or System.Text.Json.JsonException)
        {
            // Transport and parse failures become the stage error instead of throwing.
            error = $"The pass could not be completed: {ex.Message}";
        }
        // A stream that ends without throwing after ct is cancelled is still reported as
        // cancelled, and any error recorded along the way is dropped.
        if (ct.IsCancellationRequested)
        {
            return (text.ToString(), null, tokens, null, Cancelled: true);
        }
        return (text.ToString(), finish, tokens, error, Cancelled: false);
    }
}
