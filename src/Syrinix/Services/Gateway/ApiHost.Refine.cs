/*
 * Handles the refinement route of the gateway: it reads and checks the client's JSON body,
 * forwards a non-streamed copy of the request upstream, and hands the reply to the refiner before
 * answering. RefineCompletionAsync tries the upstream call first. Upstream errors are relayed as
 * they are, and replies it cannot read are passed through unchanged. A tool-call or blank reply
 * skips refinement, and any other reply is rewritten from the refiner's final version. For
 * streamed requests, a RefineLogStreamer shares the refiner's progress text with a background
 * task. That task writes the text to the client as stream comments until the refiner finishes, and
 * only then is the final output written.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services.Refine;
using Microsoft.AspNetCore.Http;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost : IAsyncDisposable
{
    /// <summary>读取并校验请求体，返回(原始请求, 转换后的上游请求)；校验失败时已写出 400 并返回 null。</summary>
    private async Task<(JsonObject, JsonObject)?> ParseRequestAsync(HttpContext ctx, Stopwatch timer, bool skipValidation)
    {
        JsonObject? body = null;
        try
        {
            // Valid JSON that is not an object, such as an array, becomes null through the cast,
            // and malformed JSON is caught below, so both cases reach the same 400 response.
            body = await JsonNode.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted) as JsonObject;
        }
        catch (JsonException)
        {
        }

        if (body == null)
        {
            await WriteStatusAsync(ctx, timer, 400, Assets.UiText.aDV(), Assets.UiText.BIQ(), Assets.UiText.BIR(), null, null);
            return null;
        }

        // With skipValidation set, only the object check applies and the required key may be
        // absent.
        if (!skipValidation && body[Assets.UiText.aCu()] == null)
        {
            await WriteStatusAsync(ctx, timer, 400, Assets.UiText.aDV(), Assets.UiText.BIr(), null, null, null);
            return null;
        }

        try
        {
            // The flag passed to BuildRequest is true unless the request is marked and the
            // CodeThinking setting is off; a format error from the converter becomes the 400
            // message text.
            return (body, MessageConverter.BuildRequest(body, !IsMarked(ctx) || _settings.Value.CodeThinking));
        }
        catch (MessageConverter.RequestFormatException ex)
        {
            await WriteStatusAsync(ctx, timer, 400, Assets.UiText.aDV(), ex.Message, null, null, null);
            return null;
        }
    }

    /// <summary>
    /// 非流式向上游取回完整答复，再交给润色流程返工；流式请求期间把润色进度推给客户端。
    /// </summary>
    private async Task RefineCompletionAsync(HttpContext ctx, JsonObject payload, string routePath, Stopwatch timer, bool stream, string? label, JsonObject meta, int attempt)
    {
        // The same scope object is read by this method, by the refiner's change callback and by
        // the background streaming task.
        var scope = new RefineLogStreamer { Context = ctx };
        var ct = ctx.RequestAborted;
        // useCache is true only when the options value is an object holding a JSON boolean true; a
        // string "true" or a missing key gives false.
        var useCache = payload[Assets.UiText.BIS()] is JsonObject options
            && options[Assets.UiText.BIs()] is JsonValue flagValue
            && flagValue.TryGetValue<bool>(out var flag)
            && flag;

        // The upstream request is a deep copy, so the payload handed to the refiner later keeps
        // its own fields; the copy forces one flag to false and drops the options object.
        var upstreamBody = (JsonObject)payload.DeepClone();
        upstreamBody[Assets.UiText.aFh()] = false;
        upstreamBody.Remove(Assets.UiText.BIS());

        string responseText;
        try
        {
            using var response = await _engine.Http.PostAsync(_engine.BaseUrl + routePath, new StringContent(upstreamBody.ToJsonString(), Encoding.UTF8, Assets.UiText.BHN()), ct);
            // The body is read before the status check so that an error body can be relayed to the
            // client unchanged.
            responseText = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                ctx.Response.StatusCode = (int)response.StatusCode;
                ctx.Response.ContentType = response.Content.Headers.ContentType?.ToString() ?? Assets.UiText.BHN();
                await ctx.Response.WriteAsync(responseText, ct);
                AppendLog(BuildLogEntry(ctx, (int)response.StatusCode, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, stream,
                    response.StatusCode == HttpStatusCode.PaymentRequired ? Assets.UiText.BIp() : label));
                return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            AppendLog(BuildLogEntry(ctx, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, stream, Assets.UiText.BHm()));
            return;
        }
        catch (Exception ex)
        {
            await LogCompletionAsync(ctx, timer, 502, Assets.UiText.BIH() + ex.Message, Assets.UiText.BIo(), Assets.UiText.Bho(), Assets.UiText.BIh());
            return;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(responseText) as JsonObject;
        }
        catch (JsonException)
        {
            root = null;
        }

        var choice = root?[Assets.UiText.acN()]?[0] as JsonObject;
        var message = choice?[Assets.UiText.acn()] as JsonObject;
        // A reply that is not JSON, has no first choice or has no message object is sent back with
        // status 200 and its original text.
        if (root == null || choice == null || message == null)
        {
            // 无法识别的答复原样转给客户端
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = Assets.UiText.BHN();
            await ctx.Response.WriteAsync(responseText, ct);
            AppendLog(BuildLogEntry(ctx, 200, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, stream, label));
            return;
        }

        // A missing content value falls back to a fixed default, while finish may stay null.
        var content = AsStringValue(message[Assets.UiText.aCM()]) ?? Assets.UiText.Bp();
        var finish = AsStringValue(choice[Assets.UiText.acQ()]);
        // A null Log means no refinement ran, and the summary below relies on that.
        scope.Log = null;
        Task? logTask = null;
        // A new token source is made for each call and is always disposed in the finally block.
        scope.Cancellation = new CancellationTokenSource();
        try
        {
            try
            {
                // Refinement is skipped when the tool-call key holds any value or the content is
                // only whitespace; the report records the attempt, a zero and which of the two
                // reasons applied.
                if (message[Assets.UiText.aCs()] != null || content.Trim().Length == 0)
                {
                    // 工具调用或空答复不做润色
                    meta[Assets.UiText.BIT()] = new JsonObject
                    {
                        [Assets.UiText.aDM()] = attempt,
                        [Assets.UiText.aDm()] = 0,
                        [Assets.UiText.TZ()] = message[Assets.UiText.aCs()] != null ? Assets.UiText.BIU() : Assets.UiText.BIt()
                    };
                }
                else
                {
                    // Headers and a first chunk are flushed before refinement begins, so the
                    // status code is fixed at 200 from here on for streamed requests.
                    if (stream)
                    {
                        ctx.Response.StatusCode = 200;
                        ctx.Response.ContentType = Assets.UiText.BIP();
                        ctx.Response.Headers.CacheControl = Assets.UiText.ast();
                        await ctx.Response.WriteAsync(Assets.UiText.BIu(), ct);
                        await ctx.Response.Body.FlushAsync(ct);
                    }

                    // Log must exist before the callbacks run, because CaptureLog reads it
                    // whenever the refiner reports a change.
                    scope.Log = new RefineLog();
                    scope.RenderedLog = Assets.UiText.bP();
                    var callbacks = new RefineCallbacks { Changed = scope.CaptureLog };
                    if (stream)
                        logTask = Task.Run(() => scope.StreamLogAsync());

                    // The refiner gets a second deep copy of the payload with two more keys
                    // removed.
                    var request = (JsonObject)payload.DeepClone();
                    foreach (var key in new[] { Assets.UiText.BIG(), Assets.UiText.BIS() })
                        request.Remove(key);

                    await refiner.RunAsync(request, content, finish, AsStringValue(message[Assets.UiText.aCS()]) ?? Assets.UiText.Bp(), attempt, callbacks, ct, scope.Log);
                    // The streamer is stopped and awaited before the final output is written, so
                    // its comment writes cannot interleave with the answer.
                    scope.Cancellation.Cancel();
                    if (logTask != null)
                        await logTask;

                    // A cancelled refiner can return without throwing, which is why the token is
                    // checked here.
                    if (ct.IsCancellationRequested)
                    {
                        AppendLog(BuildLogEntry(ctx, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, stream, Assets.UiText.BIV()));
                        return;
                    }

                    var log = scope.Log;
                    // The final version's text replaces the content or falls back to the original,
                    // and the reasoning field is rewritten only if the message already had one.
                    message[Assets.UiText.aCM()] = log.VersionText(log.FinalVersion) ?? content;
                    if (message.ContainsKey(Assets.UiText.aCS()))
                        message[Assets.UiText.aCS()] = log.VersionReasoning(log.FinalVersion);
                    choice[Assets.UiText.acQ()] = log.VersionFinish(log.FinalVersion) ?? finish;
                    // Both usage counters grow by the refiner's tokens, and a missing counter
                    // starts at 0; for example, 200 plus 50 refine tokens gives 250.
                    if (root[Assets.UiText.acR()] is JsonObject usage)
                    {
                        usage[Assets.UiText.acJ()] = (usage[Assets.UiText.acJ()]?.GetValue<int>() ?? 0) + log.Tokens;
                        usage[Assets.UiText.BIv()] = (usage[Assets.UiText.BIv()]?.GetValue<int>() ?? 0) + log.Tokens;
                    }
                    meta[Assets.UiText.BIT()] = BuildRefineReport(log);
                }

                string output;
                if (!stream)
                {
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = Assets.UiText.BHN();
                    output = InjectRequestFields(root.ToJsonString(), meta);
                    await ctx.Response.WriteAsync(output, ct);
                }
                else
                {
                    output = await RunRefinementAsync(ctx, root, meta, message, choice, useCache);
                }

                // Token figures are parsed back out of the text actually sent, for both the
                // streamed and the non-streamed path.
                var (promptTokens, completionTokens, tokensPerSecond) = ParseUsage(output);
                // Singular or plural wording is chosen per count; for example, 1 pass and 3
                // revisions gives the singular pass word and the plural revision word.
                var summary = scope.Log != null
                    ? $"{Assets.UiText.BIW()}{scope.Log.Passes.Count}{Assets.UiText.bJ()}{(scope.Log.Passes.Count == 1 ? Assets.UiText.aOp() : Assets.UiText.aDl())}{Assets.UiText.lF()}{scope.Log.Revisions}{Assets.UiText.bJ()}{(scope.Log.Revisions == 1 ? Assets.UiText.aOQ() : Assets.UiText.aDN())}"
                    : Assets.UiText.BIw();
                AppendLog(BuildLogEntry(ctx, 200, timer.Elapsed.TotalMilliseconds, promptTokens, completionTokens, tokensPerSecond, stream,
                    label == null ? summary : label + Assets.UiText.eG() + summary));
            }
            catch (OperationCanceledException)
            {
                AppendLog(BuildLogEntry(ctx, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, stream, Assets.UiText.BHm()));
            }
        }
        finally
        {
            // Cancelling a second time is harmless, and the streaming task is awaited with its
            // errors swallowed before disposal, so Task.Delay never sees a disposed token.
            scope.Cancellation.Cancel();
            if (logTask != null)
            {
                try
                {
                    await logTask;
                }
                catch
                {
                }
            }
            scope.Cancellation.Dispose();
        }
    }

    /// <summary>Refinement progress for a streamed request: the refiner's changes are captured as a
    /// line of text, and while the refiner runs each new line goes to the client as a stream comment.</summary>
    private sealed class RefineLogStreamer
    {
        public HttpContext Context;
        /// <summary>
        /// Log stays null until refinement starts, and the summary line depends on that.
        /// </summary>
        public RefineLog? Log;
        public CancellationTokenSource Cancellation;
        /// <summary>
        /// RenderedLog is written by CaptureLog on the refiner's side and polled by StreamLogAsync.
        /// </summary>
        public string RenderedLog;

        /// <summary>
        /// Before Log is set, the previous text is kept instead of being cleared.
        /// </summary>
        public void CaptureLog() => RenderedLog = Log?.Headline() ?? RenderedLog;

        public async Task StreamLogAsync()
        {
            // sent starts as the initial text, so that text is never sent as an update.
            string sent = RenderedLog;
            while (!Cancellation.IsCancellationRequested)
            {
                // The task polls every 500 ms, and a cancellation during the wait ends the loop
                // quietly.
                try { await Task.Delay(500, Cancellation.Token); }
                catch (OperationCanceledException) { return; }
                string text = RenderedLog;
                if (text == sent) continue;
                sent = text;
                // A line that starts with a colon is a comment in server-sent events, so clients
                // receive the progress without treating it as data.
                await Context.Response.WriteAsync(": " + text + "\n\n", Context.RequestAborted);
                await Context.Response.Body.FlushAsync(Context.RequestAborted);
            }
        }
    }

    /// <summary>
    /// Each pass becomes an object with fixed lowercase keys, and null pass values stay as JSON
    /// nulls.
    /// </summary>
    private static JsonNode RefinePassToNode(RefinePass pass) => new JsonObject
    {
        ["number"] = pass.Number,
        ["score"] = pass.Score,
        ["verdict"] = pass.Verdict,
        ["summary"] = pass.Summary,
        ["outcome"] = pass.Outcome,
        ["error"] = pass.Error,
    };
}
