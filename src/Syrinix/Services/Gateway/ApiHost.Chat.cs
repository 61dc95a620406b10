/*
 * Relays a client completion request to the engine. The body is parsed and routed, then checked:
 * the requested model, the optional web, scope and effort fields, and whether the endpoint allows
 * them. After TryServeAsync, gateway-only keys are stripped and an optional search or scoped chat
 * produces a note and meta. The request then goes either to RefineCompletionAsync or straight to
 * the engine, whose reply is copied back. Each rejection goes through LogCompletionAsync and
 * returns at once. The single Stopwatch is passed down so every logged elapsed time covers the
 * whole request, from before the body was read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Web;
using Microsoft.AspNetCore.Http;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost : IAsyncDisposable
{
    // Chat completions relayed here; the response streams back.
    private async Task ForwardChatAsync(HttpContext context, bool isChat, string path)
    {
        // Started before the body is read, so parsing, routing and validation time all count in
        // the logged duration.
        Stopwatch timer = Stopwatch.StartNew();
        // A null result means ReadBodyAsync has already logged and answered with 400, so this
        // method only has to stop.
        JsonObject? request = await ReadBodyAsync(context, timer);
        if (request == null)
        {
            return;
        }
        // A false result ends the request here and nothing more is written.
        if (!await TryRouteAsync(context, timer))
        {
            return;
        }
        ModelInfo model = _engine.Model;
        // A requested value that names a different catalog model is rejected rather than
        // redirected. A value that is unknown to the catalog, or that matches the loaded model's
        // Id, passes and is overwritten with model.Id further down.
        string? value = AsStringValue(request[Assets.UiText.acP()]);
        if (value != null && ModelCatalog.FindApi(value) is ModelInfo modelInfo && modelInfo.Id != model.Id)
        {
            string message = string.Concat(Assets.UiText.aDU(), value, Assets.UiText.BIi(), modelInfo.Name, Assets.UiText.BId(), model.PublicId, Assets.UiText.BIE());
            await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, message, Assets.UiText.BhO(), Assets.UiText.aDV(), value + Assets.UiText.BIe());
            return;
        }

        string? webDepth = null;
        string? scope = null;
        JsonObject? lastMessage = null;
        // Web and scope fields are accepted only on the chat path; on the other path either key
        // alone earns a 400.
        if (request.ContainsKey(Assets.UiText.aDp()) || request.ContainsKey(Assets.UiText.IJ()))
        {
            if (!isChat)
            {
                await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, Assets.UiText.BIJ(), Assets.UiText.BIj(), Assets.UiText.aDV(), null);
                return;
            }
            // Success can still leave webDepth null, which is why the later checks test webDepth
            // for null rather than relying on this call.
            if (!TryResolveWebDepth(request[Assets.UiText.aDp()], out webDepth))
            {
                await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, Assets.UiText.BIK(), Assets.UiText.BIk(), Assets.UiText.aDV(), null);
                return;
            }
            if (request.ContainsKey(Assets.UiText.IJ()))
            {
                (string? scopeName, string? scopeError, int scopeStatus) = ResolveScope(request[Assets.UiText.IJ()]);
                if (scopeError != null)
                {
                    // The scope status picks the log label. A 503 also gets a different category
                    // from every other scope error, which the next call passes alongside the
                    // label.
                    string label = scopeStatus switch
                    {
                        503 => Assets.UiText.Bhq(),
                        404 => Assets.UiText.Bhs(),
                        _ => Assets.UiText.BIL(),
                    };
                    await LogCompletionAsync(context, timer, scopeStatus, scopeError, label, scopeStatus == StatusCodes.Status503ServiceUnavailable ? Assets.UiText.Bho() : Assets.UiText.aDV(), null);
                    return;
                }
                scope = scopeName;
            }
            // Search and scoped chat both need a non-blank last message, so a whitespace-only text
            // is rejected with 400 before any engine call.
            if (webDepth != null || scope != null)
            {
                lastMessage = LastMessage(request);
                string? text = ReadText(lastMessage?[Assets.UiText.aCM()]);
                if (text == null || text.Trim().Length == 0)
                {
                    await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, Assets.UiText.BIl(), Assets.UiText.Bht(), Assets.UiText.aDV(), null);
                    return;
                }
            }
        }

        // Zero means no refinement. It stays zero when the key is absent, so the effort branches
        // below are skipped.
        int effort = 0;
        if (request.ContainsKey(Assets.UiText.Ik()))
        {
            if (!isChat)
            {
                await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, Assets.UiText.BIM(), Assets.UiText.BIj(), Assets.UiText.aDV(), null);
                return;
            }
            if (!TryParseEffort(request[Assets.UiText.Ik()], out effort))
            {
                await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, Assets.UiText.BIm(), Assets.UiText.BIN(), Assets.UiText.aDV(), null);
                return;
            }
            // A positive effort combined with a numeric value above 1 under this key is rejected.
            // For example, 1.5 gives 400, while exactly 1 or a non-numeric value passes.
            if (effort > 0 && request[Assets.UiText.hQ()] is JsonValue jsonValue && jsonValue.TryGetValue<double>(out double number) && number > 1d)
            {
                await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, Assets.UiText.BIn(), Assets.UiText.BIN(), Assets.UiText.aDV(), null);
                return;
            }
        }

        // Runs only after all validation, so malformed requests are answered without going through
        // it.
        if (!await TryServeAsync(context, timer))
        {
            return;
        }
        // Runs after webDepth, scope and effort are captured, so removing their keys loses nothing.
        // A client-supplied value for the flag set further down never passes through.
        foreach (string key in new string[] { Assets.UiText.aFI(), Assets.UiText.BIG(), Assets.UiText.BIg(), Assets.UiText.acB(), Assets.UiText.aDp(), Assets.UiText.IJ(), Assets.UiText.Ik() })
        {
            request.Remove(key);
        }
        // With ApiGreedy on, every sampling key the client sent is removed, so none of them reach
        // the engine.
        if (_settings.Value.ApiGreedy)
        {
            foreach (string key in SamplingOptions.RequestKeys)
            {
                request.Remove(key);
            }
        }
        JsonObject meta = new JsonObject();
        string? note = null;
        // Identity questions skip the search. The skip is recorded in meta, and webDepth is
        // cleared so no search branch below runs.
        if (webDepth != null && Syrinix.Services.Identity.IsIdentityQuestion(Syrinix.Services.Identity.TextOf(lastMessage![Assets.UiText.aCM()])))
        {
            meta[Assets.UiText.aDp()] = new JsonObject
            {
                [Assets.UiText.aDF()] = false,
                [Assets.UiText.aDf()] = webDepth,
                [Assets.UiText.TZ()] = Assets.UiText.BIO()
            };
            webDepth = null;
        }
        // A missing key means non-streaming.
        bool stream = request[Assets.UiText.aFh()]?.GetValue<bool>() ?? false;
        if (isChat)
        {
            Syrinix.Services.Identity.Apply(request);
        }
        // The model field is forced to the loaded model's Id after validation, whatever the client
        // sent.
        request[Assets.UiText.acP()] = model.Id;
        bool searchPlanned = false;
        // The tool-probe path runs only for searches without effort and when IsUnlinkedPage holds.
        // If the probe answers the client itself, it returns null and this method ends.
        if (webDepth != null && effort == 0 && IsUnlinkedPage(request, lastMessage!))
        {
            (List<string>, bool)? plan = await PrepareWebSearchAsync(context, timer, request, webDepth, stream);
            if (!plan.HasValue)
            {
                return;
            }
            // Item1 holds the model's queries and Item2 its priority flag; an engine that refused
            // the tool yields an empty list and false.
            note = await RunWebSearchAsync(context, lastMessage!, request, webDepth, scope, meta, plan.Value.Item1, plan.Value.Item2);
            searchPlanned = true;
        }
        else if (webDepth != null)
        {
            note = await RunWebSearchAsync(context, lastMessage!, request, webDepth, scope, meta, null, false);
        }
        else if (scope != null)
        {
            note = await HandleChatAsync(context, lastMessage!, scope, meta);
        }
        // After a planned search this flag stays absent, because the earlier key removal cleared
        // any client copy.
        if (!searchPlanned)
        {
            request[Assets.UiText.BIG()] = true;
        }
        // Re-reads the last message from request after Identity.Apply, so it can differ from
        // lastMessage.
        if (effort > 0 && !Syrinix.Services.Identity.IsIdentityQuestion(Syrinix.Services.Identity.TextOf(LastMessage(request)?[Assets.UiText.aCM()])))
        {
            await RefineCompletionAsync(context, request, path, timer, stream, note, meta, effort);
            return;
        }

        using HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, _engine.BaseUrl + path);
        httpRequestMessage.Content = new StringContent(request.ToJsonString(), Encoding.UTF8, Assets.UiText.BHN());
        HttpResponseMessage httpResponseMessage;
        try
        {
            // ResponseHeadersRead lets the body be copied to the client as it arrives instead of
            // being buffered first.
            httpResponseMessage = await _engine.Http.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            AppendLog(BuildLogEntry(context, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0.0, stream, Assets.UiText.BHm()));
            return;
        }
        catch (Exception ex)
        {
            await LogCompletionAsync(context, timer, StatusCodes.Status502BadGateway, Assets.UiText.BIH() + ex.Message, Assets.UiText.BIo(), Assets.UiText.Bho(), Assets.UiText.BIh());
            return;
        }
        using (httpResponseMessage)
        {
            // All three conditions must hold, so an engine error reply to a streaming request is
            // relayed as a plain body.
            bool eventStream = stream && httpResponseMessage.IsSuccessStatusCode && httpResponseMessage.Content.Headers.ContentType?.MediaType == Assets.UiText.BIP();
            // Status and headers can no longer be set once the response has begun, so they are
            // written only if nothing has been sent yet.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = (int)httpResponseMessage.StatusCode;
                context.Response.ContentType = httpResponseMessage.Content.Headers.ContentType?.ToString() ?? Assets.UiText.BHN();
                if (eventStream)
                {
                    context.Response.Headers.CacheControl = Assets.UiText.ast();
                }
            }
            string responseText;
            try
            {
                if (eventStream)
                {
                    // Meta is attached only when a search or scope step added something. On the
                    // non-stream path it also requires a successful upstream status.
                    responseText = await ReadUpstreamStreamAsync(httpResponseMessage, context, (meta.Count > 0) ? meta : null);
                }
                else
                {
                    responseText = await ReadUpstreamAsync(httpResponseMessage, context, (httpResponseMessage.IsSuccessStatusCode && meta.Count > 0) ? meta : null);
                }
            }
            catch (OperationCanceledException)
            {
                AppendLog(BuildLogEntry(context, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0.0, stream, Assets.UiText.BHm()));
                return;
            }
            (int inputTokens, int outputTokens, double cost) = ParseUsage(responseText);
            // A 402 reply is logged with a fixed note in place of any search note.
            AppendLog(BuildLogEntry(context, (int)httpResponseMessage.StatusCode, timer.Elapsed.TotalMilliseconds, inputTokens, outputTokens, cost, stream, httpResponseMessage.StatusCode == HttpStatusCode.PaymentRequired ? Assets.UiText.BIp() : note));
        }
    }

    /// <summary>
    /// A parse failure or a valid JSON value that is not an object, such as an array, both yield
    /// null and a 400 reply.
    /// </summary>
    private async Task<JsonObject?> ReadBodyAsync(HttpContext context, Stopwatch timer)
    {
        JsonObject? obj;
        try { obj = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted) as JsonObject; }
        catch { obj = null; }
        if (obj == null)
        {
            await LogCompletionAsync(context, timer, StatusCodes.Status400BadRequest, Assets.UiText.BIQ(), Assets.UiText.BIq(), Assets.UiText.aDV(), Assets.UiText.BIR());
        }
        return obj;
    }

    /// <summary>
    /// The step ChatRunner takes before a web search: the model is offered the search tool first.
    /// Its tool call gives the queries; a reply without one (or an engine error) goes to the client
    /// here and null is returned.
    /// </summary>
    private async Task<(List<string> Queries, bool Priority)?> PrepareWebSearchAsync(HttpContext context, Stopwatch timer, JsonObject request, string depth, bool stream)
    {
        // The probe is a deep copy, so setting its stream and tool fields leaves the request that
        // may be forwarded later unchanged.
        JsonObject probe = (JsonObject)request.DeepClone();
        // Streaming is switched off so the whole reply can be parsed for a tool call.
        probe[Assets.UiText.aFh()] = false;
        probe[Assets.UiText.Kc()] = WebSearchService.Tool(depth);
        HttpStatusCode status;
        string text;
        string? contentType;
        try
        {
            using HttpResponseMessage response = await _engine.Http.PostAsync(_engine.BaseUrl + Assets.UiText.aDW(),
                new StringContent(probe.ToJsonString(), Encoding.UTF8, Assets.UiText.BHN()), context.RequestAborted);
            status = response.StatusCode;
            contentType = response.Content.Headers.ContentType?.ToString();
            text = await response.Content.ReadAsStringAsync(context.RequestAborted);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            AppendLog(BuildLogEntry(context, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0.0, stream, Assets.UiText.BHm()));
            return null;
        }
        catch (Exception ex)
        {
            await LogCompletionAsync(context, timer, StatusCodes.Status502BadGateway, Assets.UiText.BIH() + ex.Message, Assets.UiText.BIo(), Assets.UiText.Bho(), Assets.UiText.BIh());
            return null;
        }

        // Only a 2xx status counts as success; other statuses can still reach the client as the
        // reply below.
        bool ok = (int)status >= 200 && (int)status < 300;
        // As in ChatRunner: an engine that refuses the tool gets the search without the model's queries.
        if (!ok && text.Contains(Assets.UiText.Bie(), StringComparison.OrdinalIgnoreCase))
        {
            return (new List<string>(), false);
        }
        JsonObject? root = null;
        try { root = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
        // Only the first choice is inspected for a tool call.
        JsonObject? choice = root?[Assets.UiText.acN()]?[0] as JsonObject;
        JsonObject? message = choice?[Assets.UiText.acn()] as JsonObject;
        if (ok && message != null && ParseToolCall(message[Assets.UiText.aCs()]) is { } call)
        {
            return call;
        }

        // The model chose not to search: its answer is the reply, with that recorded in the web log.
        JsonObject meta = new JsonObject
        {
            [Assets.UiText.aDp()] = new JsonObject
            {
                [Assets.UiText.aDF()] = false,
                [Assets.UiText.aDf()] = depth,
                [Assets.UiText.TZ()] = Assets.UiText.BIO()
            }
        };
        string output;
        // A streaming client with a parsed successful reply gets it through RunRefinementAsync.
        // Otherwise the raw text is sent with the engine's status, and meta is injected only on
        // success.
        if (ok && stream && root != null && choice != null && message != null)
        {
            // Usage is included only when the nested options object carries a literal true under
            // the flag key.
            bool includeUsage = request[Assets.UiText.BIS()] is JsonObject options
                && options[Assets.UiText.BIs()] is JsonValue flagValue && flagValue.TryGetValue<bool>(out bool includeFlag) && includeFlag;
            output = await RunRefinementAsync(context, root, meta, message, choice, includeUsage);
        }
        else
        {
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = contentType ?? Assets.UiText.BHN();
            output = InjectRequestFields(text, ok ? meta : null);
            await context.Response.WriteAsync(output, context.RequestAborted);
        }
        (int inputTokens, int outputTokens, double cost) = ParseUsage(output);
        AppendLog(BuildLogEntry(context, (int)status, timer.Elapsed.TotalMilliseconds, inputTokens, outputTokens, cost, stream, Assets.UiText.BIO()));
        return null;
    }
}
