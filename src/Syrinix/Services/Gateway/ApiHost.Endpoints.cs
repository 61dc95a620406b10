/*
 * Serves gateway endpoints by relaying requests to the engine over its HTTP client or answering
 * from the knowledge store. Each handler starts a stopwatch, checks readiness of the engine or
 * store, and on failure writes a 503 through LogRequestAsync plus a log entry. On success it
 * writes the response and appends a log entry carrying the elapsed milliseconds. DisposeAsync
 * stops the service first, then shuts the hosted server down with a bounded wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using KnowledgeCollection = Syrinix.Services.Knowledge.Collection;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost : IAsyncDisposable
{
    /// <summary>
    /// Builds a JSON payload from the parsed request, posts it to the engine's count path and
    /// returns the engine's count as a small JSON object.
    /// </summary>
    private async Task HandleHealthAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        var parsed = await ParseRequestAsync(context, stopwatch, true);
        // A null parse result ends the handler here; the second item of the pair is the request
        // JSON.
        if (parsed is not { } pair)
            return;
        var request = pair.Item2;
        if (!await TryStreamAsync(context, stopwatch))
            return;

        // DeepClone is required because a JsonNode can belong to only one parent. The required key
        // is assumed present, and the secondary key is written even when null.
        var payload = new JsonObject
        {
            [Assets.UiText.RequiredKey()] = request[Assets.UiText.RequiredKey()]!.DeepClone(),
            [Assets.UiText.SecondaryKey()] = request[Assets.UiText.SecondaryKey()]?.DeepClone()
        };
        // Unlike the secondary key, the extra key is added only when the request has it.
        var extra = request[Assets.UiText.ExtraKey()];
        if (extra != null)
            payload[Assets.UiText.ExtraKey()] = extra.DeepClone();

        try
        {
            using var response = await _engine.Http.PostAsync(
                _engine.BaseUrl + Assets.UiText.CountPath(),
                new StringContent(payload.ToJsonString(), Encoding.UTF8, Assets.UiText.JsonMediaType()),
                context.RequestAborted);
            var text = await response.Content.ReadAsStringAsync(context.RequestAborted);
            // A failed status and a missing or non-value count both take the error path. An
            // upstream 400 maps to 400, while a 200 without the count field maps to 500.
            if (!response.IsSuccessStatusCode || JsonNode.Parse(text)?[Assets.UiText.CountResponseKey()] is not JsonValue count)
            {
                bool badRequest = response.StatusCode == HttpStatusCode.BadRequest;
                await WriteStatusAsync(context, stopwatch,
                    badRequest ? 400 : 500,
                    badRequest ? Assets.UiText.BadRequestTitle() : Assets.UiText.UpstreamErrorTitle(),
                    AsStringValue(JsonNode.Parse(text)?[Assets.UiText.ErrorKey()]?[Assets.UiText.MessageKey()]) ?? Assets.UiText.UpstreamErrorFallback(),
                    null, null, null);
                return;
            }

            await WriteJsonAsync(context, new JsonObject { [Assets.UiText.CountKey()] = count.GetValue<int>() });
            // The marked or plain prefix depends on IsMarked for this request.
            AppendLog(BuildLogEntry(context, 200, stopwatch.Elapsed.TotalMilliseconds, count.GetValue<int>(), 0, 0d, false,
                (IsMarked(context) ? Assets.UiText.MarkedPrefix() : Assets.UiText.PlainPrefix()) + Assets.UiText.CountLogSuffix()));
        }
        catch (OperationCanceledException)
        {
            // A client abort is logged as 499, and nothing is written to the response.
            AppendLog(BuildLogEntry(context, 499, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false, Assets.UiText.CancelledNote()));
        }
    }

    /// <summary>
    /// serverApp is cleared before stopping, so a second call returns early. Stop errors and the
    /// 2000 ms timeout are swallowed, so the host is still disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        var host = serverApp;
        if (host == null)
            return;
        serverApp = null;
        try
        {
            using var timeout = new CancellationTokenSource(2000);
            await host.StopAsync(timeout.Token);
        }
        catch
        {
        }
        await host.DisposeAsync();
    }

    /// <summary>
    /// Relays the raw request body to the engine's forward path and copies the upstream status and
    /// body bytes back, always labelled as JSON.
    /// </summary>
    private async Task ForwardBodyAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        if (!_engine.IsReady)
        {
            await LogRequestAsync(context, 503, Assets.UiText.NotReadyMessage(), Assets.UiText.UnavailableType(), Assets.UiText.UnavailableCode());
            AppendLog(BuildLogEntry(context, 503, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false, Assets.UiText.NotReadyNote()));
            return;
        }

        string body;
        // Disposing the reader also disposes the request body stream, which is read only once
        // here.
        using (var reader = new StreamReader(context.Request.Body))
            body = await reader.ReadToEndAsync(context.RequestAborted);

        using var response = await _engine.Http.PostAsync(
            _engine.BaseUrl + Assets.UiText.ForwardPath(),
            new StringContent(body, Encoding.UTF8, Assets.UiText.JsonMediaType()),
            context.RequestAborted);
        context.Response.StatusCode = (int)response.StatusCode;
        context.Response.ContentType = Assets.UiText.JsonMediaType();
        var bytes = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
        await context.Response.Body.WriteAsync(bytes.AsMemory(), context.RequestAborted);
        AppendLog(BuildLogEntry(context, (int)response.StatusCode, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false, Assets.UiText.ForwardNote()));
    }

    /// <summary>
    /// Returns true when the engine is ready. Otherwise it writes a 503 that says whether loading
    /// is still in progress and returns false, so the caller must stop.
    /// </summary>
    private async Task<bool> TryServeAsync(HttpContext context, Stopwatch stopwatch)
    {
        if (_engine.IsReady)
            return true;
        await LogCompletionAsync(context, stopwatch, 503,
            _engine.IsBusyLoading ? Assets.UiText.LoadingMessage() : Assets.UiText.EngineNotReadyMessage(),
            Assets.UiText.UnavailableType(), Assets.UiText.UnavailableCode(), Assets.UiText.NotReadyNote());
        return false;
    }

    /// <summary>
    /// Writes the error response before logging. A null logNote falls back to the message text.
    /// </summary>
    private async Task LogCompletionAsync(HttpContext context, Stopwatch stopwatch, int statusCode, string message, string errorType, string errorCode, string? logNote)
    {
        await LogRequestAsync(context, statusCode, message, errorType, errorCode);
        AppendLog(BuildLogEntry(context, statusCode, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false, logNote ?? message));
    }

    private async Task ListCollectionsAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        if (!knowledgeService.Available)
        {
            await LogCompletionAsync(context, stopwatch, 503,
                Assets.UiText.StoreErrorPrefix() + knowledgeService.StoreError,
                Assets.UiText.StoreUnavailableType(), Assets.UiText.UnavailableCode(), null);
            return;
        }

        List<KnowledgeCollection> collections = knowledgeService.Store.Collections();
        // @object serializes as "object", and the search flag tells clients whether search is
        // possible.
        await WriteJsonAsync(context, new
        {
            @object = Assets.UiText.CollectionListKind(),
            search = knowledgeService.CanSearch,
            data = collections.Select(c => new { id = c.Id, name = c.Name, documents = c.Documents })
        });
        // For example, three collections produce a note of "3" followed by the suffix.
        AppendLog(BuildLogEntry(context, 200, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false,
            $"{collections.Count}{Assets.UiText.CollectionsLogSuffix()}"));
    }
}
