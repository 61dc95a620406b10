/*
 * Serves the search endpoint and holds helpers that write responses. HandleAsync validates the
 * posted text and the optional web depth, passes the routing and serving checks, and runs one web
 * search with no chat history. It writes the sources and the result block as one JSON object, and
 * its failure exits record a log entry with a status code. RunRefinementAsync replays an already
 * finished completion as chunk events through StreamEventWriter, which shares the request's
 * context and abort token across all of its writes.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Web;
using Microsoft.AspNetCore.Http;
using UiText = global::Assets.UiText;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost : IAsyncDisposable
{
    public async Task HandleAsync(HttpContext ctx)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        JsonObject body = await ReadBodyAsync(ctx, stopwatch);
        // A null body ends the call here, and this method writes and logs nothing further.
        if (body == null)
            return;

        // A missing or non-string text field falls back to UiText.Bp(). Text that is empty after
        // trimming is rejected with 400.
        string userText = body[UiText.aMx()] is JsonValue textValue && textValue.TryGetValue<string>(out string text)
            ? text.Trim()
            : UiText.Bp();
        if (userText.Length == 0)
        {
            await LogCompletionAsync(ctx, stopwatch, 400, UiText.BhT(), UiText.Bht(), UiText.aDV(), null);
            return;
        }

        string webDepth = _settings.Value.WebDepth;
        JsonNode depthNode = body[UiText.aDf()];
        // If the field is absent, the configured depth stays in use. If it is present but does not
        // resolve, or resolves to null, the request gets a 400 rather than the default.
        if (depthNode != null && !(TryResolveWebDepth(depthNode, out webDepth) && webDepth != null))
        {
            await LogCompletionAsync(ctx, stopwatch, 400, UiText.Bia(), UiText.Bht(), UiText.aDV(), null);
            return;
        }

        // When either check returns false, this method returns without writing or logging anything
        // itself.
        if (!await TryRouteAsync(ctx, stopwatch))
            return;
        if (!await TryServeAsync(ctx, stopwatch))
            return;

        WebOutcome outcome;
        try
        {
            // The request's abort token is passed in, so a client disconnect can cancel the
            // search.
            outcome = await webSearchService.RunAsync(Array.Empty<ChatTurn>(), userText, null, false, UiText.Lq(), webDepth, null, ctx.RequestAborted, true, null, false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled search is logged as 499 with zero counts, and no body is written.
            AppendLog(BuildLogEntry(ctx, 499, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false, UiText.BHm()));
            return;
        }
        catch (Exception ex)
        {
            await LogCompletionAsync(ctx, stopwatch, 502, UiText.BIC() + ex.Message, UiText.BiB(), UiText.Bho(), null);
            return;
        }

        // The depth log is extended with a status marker, the echoed text, the sources merged with
        // an empty list, and the result block.
        JsonObject result = BuildWebLog(outcome, webDepth);
        result[UiText.ajD()] = UiText.Bib();
        result[UiText.aMx()] = userText;
        result[UiText.YL()] = SourcesToJson(outcome.Sources, Array.Empty<SourceRef>());
        result[UiText.aNE()] = outcome.Block;
        await WriteJsonAsync(ctx, result);

        // The log text embeds the query count and the source count. For example, 3 queries and 5
        // sources put 3 and 5 between the fixed pieces.
        AppendLog(BuildLogEntry(ctx, 200, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false,
            $"{UiText.aDK()}{outcome.Log.Queries.Count}{UiText.aDk()}{outcome.Sources.Count}{UiText.pp()}"));
    }

    private static async Task LogRequestAsync(HttpContext ctx, int statusCode, string errorCode, string errorMessage, string detail)
    {
        // Status and content type are set before the first write. The error is sent as an Envelope
        // around a code, a message and a detail, using default serializer options.
        ctx.Response.StatusCode = statusCode;
        ctx.Response.ContentType = UiText.BHN();
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(
            new Envelope<ErrorDetail<string, string, string>>(new ErrorDetail<string, string, string>(errorCode, errorMessage, detail)),
            (JsonSerializerOptions)null));
    }

    private static async Task WriteJsonAsync(HttpContext ctx, object payload)
    {
        ctx.Response.ContentType = UiText.BHN();
        string json = payload is JsonNode node ? node.ToJsonString(JsonOptions) : JsonSerializer.Serialize(payload, JsonOptions);
        await ctx.Response.WriteAsync(json);
    }

    private static async Task<string> RunRefinementAsync(HttpContext ctx, JsonObject body, JsonObject extras, JsonObject request, JsonObject config, bool streaming)
    {
        // The request body becomes BaseEvent, so every chunk copies its id, created time and
        // model.
        StreamEventWriter writer = new StreamEventWriter();
        writer.BaseEvent = body;
        writer.Context = ctx;
        writer.Cancellation = writer.Context.RequestAborted;
        // Status and headers can only be set before the response starts. If it has already
        // started, the events simply continue the stream.
        if (!writer.Context.Response.HasStarted)
        {
            writer.Context.Response.StatusCode = 200;
            writer.Context.Response.ContentType = UiText.BIP();
            writer.Context.Response.Headers.CacheControl = UiText.ast();
        }

        // The first chunk has a two-field delta and also takes any extras fields at its top level.
        JsonObject opening = writer.BuildEvent(new JsonObject
        {
            [UiText.lp()] = UiText.JJ(),
            [UiText.aCM()] = UiText.Bp(),
        }, null);
        await writer.WriteEventAsync(opening, extras.Count > 0 ? extras : null);

        string preface = AsStringValue(request[UiText.aCS()]);
        if (preface != null && preface.Length > 0)
            await writer.WriteEventAsync(writer.BuildEvent(new JsonObject { [UiText.aCS()] = preface }, null), null);

        string text = AsStringValue(request[UiText.aCM()]);
        if (text != null && text.Length > 0)
            await writer.WriteEventAsync(writer.BuildEvent(new JsonObject { [UiText.aCM()] = text }, null), null);

        // The closing chunk has an empty delta and uses the config's finish reason, defaulting to
        // UiText.HR(). It also copies the base event's aDQ field when that field is present.
        JsonObject closing = writer.BuildEvent(new JsonObject(), AsStringValue(config[UiText.acQ()]) ?? UiText.HR());
        JsonNode extra = writer.BaseEvent[UiText.aDQ()];
        if (extra != null)
            closing[UiText.aDQ()] = extra.DeepClone();

        string result;
        // When streaming, the acR field goes on a separate final chunk with no choices. Otherwise
        // it rides on the closing chunk. In both cases the returned string is the prefix plus the
        // last chunk written.
        if (streaming)
        {
            await writer.WriteEventAsync(closing, null);
            JsonObject tail = writer.BuildEvent(null, null);
            tail[UiText.acR()] = writer.BaseEvent[UiText.acR()]?.DeepClone();
            result = UiText.aDq() + tail.ToJsonString(JsonOptions);
            await writer.WriteEventAsync(tail, null);
        }
        else
        {
            closing[UiText.acR()] = writer.BaseEvent[UiText.acR()]?.DeepClone();
            result = UiText.aDq() + closing.ToJsonString(JsonOptions);
            await writer.WriteEventAsync(closing, null);
        }

        // Fixed closing text follows the last chunk, and the flush sends it to the client at once.
        await writer.Context.Response.WriteAsync(UiText.BiD(), writer.Cancellation);
        await writer.Context.Response.Body.FlushAsync(writer.Cancellation);
        return result;
    }

    /// <summary>Writes a finished chat completion (BaseEvent) back as chat-completion chunk events.</summary>
    private sealed class StreamEventWriter
    {
        public JsonObject BaseEvent;
        public HttpContext Context;
        public CancellationToken Cancellation;

        /// <summary>One chunk with BaseEvent's id, creation time and model; no delta gives a chunk without choices.</summary>
        public JsonObject BuildEvent(JsonObject? delta, string? finish)
        {
            // Values are deep-cloned because a JsonNode can have only one parent, and BaseEvent
            // keeps its own nodes.
            var chunk = new JsonObject
            {
                ["id"] = BaseEvent["id"]?.DeepClone(),
                ["object"] = "chat.completion.chunk",
                ["created"] = BaseEvent["created"]?.DeepClone(),
                ["model"] = BaseEvent["model"]?.DeepClone(),
                ["choices"] = new JsonArray(),
            };
            if (delta != null)
                chunk["choices"]!.AsArray().Add(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish });
            return chunk;
        }

        public async Task WriteEventAsync(JsonObject evt, JsonObject? extras)
        {
            // Extras overwrite any fields of the same name, and each value is cloned so one extras
            // object can be reused.
            if (extras != null)
                foreach (var (key, value) in extras)
                    evt[key] = value?.DeepClone();
            // Each event is the prefix text, the compact JSON and a blank line. It is flushed
            // right away instead of waiting in a buffer.
            await Context.Response.WriteAsync(UiText.aDq() + evt.ToJsonString(JsonOptions) + "\n\n", Cancellation);
            await Context.Response.Body.FlushAsync(Cancellation);
        }
    }
}
