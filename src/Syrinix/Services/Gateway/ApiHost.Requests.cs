/*
 * Handles the chat-request steps: it answers from a knowledge search, runs a web search (plus an
 * optional knowledge search) into a prompt, refuses early when the engine is not ready or API use
 * is refused, and writes plain status responses. RequestScope carries the per-request context,
 * token, write gate, idle timer and cancellation source, which WriteChunk and RunHeartbeat share.
 * Both write through the same gate, so heartbeat events never interleave with streamed text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Web;
using Microsoft.AspNetCore.Http;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost
{
    private sealed partial class RequestScope
    {
        /// <summary>
        /// All five fields must be set before WriteChunk or RunHeartbeat runs.
        /// </summary>
        internal HttpContext Context;
        internal CancellationToken Token;
        internal SemaphoreSlim Gate;
        internal Stopwatch Timer;
        internal CancellationTokenSource CancellationSource;

        /// <summary>
        /// Empty text returns before taking the gate, so it neither writes nor resets the idle
        /// timer.
        /// </summary>
        internal async Task WriteChunk(string text)
        {
            if (text.Length == 0) return;
            await this.Gate.WaitAsync(this.Token);
            // The timer restarts only after a completed write and flush, so the heartbeat measures
            // time since the last successful write.
            try { await this.Context.Response.WriteAsync(text, this.Token); await this.Context.Response.Body.FlushAsync(this.Token); this.Timer.Restart(); }
            finally { this.Gate.Release(); }
        }
        /// <summary>
        /// Checks once a second and writes the keep-alive event after 10 or more idle seconds.
        /// Cancellation ends the loop by throwing out of Task.Delay.
        /// </summary>
        internal async Task RunHeartbeat() { while (!this.CancellationSource.IsCancellationRequested) { await Task.Delay(1000, this.CancellationSource.Token); if (this.Timer.Elapsed.TotalSeconds >= 10d) await this.WriteChunk(MessageConverter.StreamEventWriter.GetKeepAliveEvent()); } }
    }

    private async Task<string> HandleChatAsync(HttpContext context, JsonObject message, string collection, JsonObject log)
    {
        var query = ReadText(message[Assets.UiText.aCM()]);
        // Asks for at most 40 hits, tied to the client's abort token.
        var hits = await this.knowledgeService.SearchAsync(query, collection, 40, context.RequestAborted);
        var (prompt, sources) = KnowledgeService.BuildPrompt(query, hits, this._engine.Model.RagContextTokens);
        // With no selected sources, a fixed text is returned and the message is left unchanged.
        if (sources.Count == 0) return Assets.UiText.BHx();
        AppendUserMessage(message, prompt, null);
        WriteSourceHeaders(context, Array.Empty<SourceRef>(), sources);
        log[Assets.UiText.YL()] = SourcesToJson(Array.Empty<SourceRef>(), sources);
        // The result embeds the source count, e.g. three sources put "3" between two fixed texts.
        return Assets.UiText.BHY() + sources.Count + Assets.UiText.mW();
    }

    private async Task<string> RunWebSearchAsync(HttpContext context, JsonObject message, JsonObject body, string modelName, string collection, JsonObject log, IReadOnlyList<string> imageIds, bool allowTools)
    {
        var query = ReadText(message[Assets.UiText.aCM()]);
        // Earlier turns are those before the current message object by reference; if the message
        // is not in the array, every entry is taken.
        var history = ((JsonArray)body[Assets.UiText.iR()]!).OfType<JsonObject>().TakeWhile(node => node != message).Select(ParseChatTurn).ToList();
        // Only a JSON boolean true enables deep mode; other value types count as false, and a
        // missing or non-string depth falls back to a default text.
        var deep = body[Assets.UiText.aCW()] is JsonValue deepValue && deepValue.TryGetValue<bool>(out var deepFlag) && deepFlag;
        var depth = body[Assets.UiText.aCy()] is JsonValue depthValue && depthValue.TryGetValue<string>(out var depthText) ? depthText : Assets.UiText.Lq();
        WebOutcome web;
        try
        {
            web = await this.webSearchService.RunAsync(history, query, null, deep, depth, modelName, null, context.RequestAborted, false, imageIds, allowTools);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are logged and replaced by an empty outcome, so the
            // request continues without web results.
            log[Assets.UiText.aDp()] = new JsonObject { [Assets.UiText.aDF()] = false, [Assets.UiText.aDf()] = modelName, [Assets.UiText.bo()] = ex.Message };
            web = new WebOutcome(null, new List<SourceRef>(), new WebSearchLog(), null);
        }
        // Skipped when the catch already wrote the entry.
        if (log[Assets.UiText.aDp()] == null) log[Assets.UiText.aDp()] = BuildWebLog(web, modelName);
        // Without a collection, hits stay null and only web results feed the prompt.
        var hits = collection == null ? null : await this.knowledgeService.SearchAsync(query, collection, 40, context.RequestAborted);
        var shots = web.Shots;
        try
        {
            return BuildPromptResult(context, message, query, web, hits, log, shots);
        }
        finally
        {
            // Runs whether BuildPromptResult returns or throws; an empty referenced set is passed
            // with the shot ids.
            if (shots.Count > 0) ImageStore.DeleteUnreferenced(shots.Select(shot => shot.Id), new HashSet<string>());
        }
    }

    private async Task<bool> TryStreamAsync(HttpContext context, Stopwatch timer)
    {
        // Returns true only when ready; a loading engine gets 529 with a retry-after of 10,
        // otherwise 503 with cached set to false.
        if (this._engine.IsReady) return true;
        if (this._engine.IsBusyLoading)
            await this.WriteStatusAsync(context, timer, 529, Assets.UiText.BHy(), Assets.UiText.BHZ(), Assets.UiText.DP(), 10, null);
        else
            await this.WriteStatusAsync(context, timer, 503, Assets.UiText.BHE(), Assets.UiText.BHz(), Assets.UiText.Do(), null, false);
        return false;
    }

    private async Task WriteStatusAsync(HttpContext context, Stopwatch timer, int statusCode, string errorType, string message, string logNote, int? retryAfter, bool? cached)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = Assets.UiText.BHN();
        // Headers are set before the body write, which starts the response.
        if (retryAfter.HasValue) context.Response.Headers[Assets.UiText.BhA()] = retryAfter.Value.ToString();
        if (cached.HasValue) context.Response.Headers[Assets.UiText.Bha()] = cached.Value ? Assets.UiText.QQ() : Assets.UiText.dk();
        await context.Response.WriteAsync(MessageConverter.BuildPayloadJson(errorType, message));
        // The log note falls back to the message and gets one of two prefixes depending on
        // IsMarked.
        this.AppendLog(this.BuildLogEntry(context, statusCode, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, false, (IsMarked(context) ? Assets.UiText.BhB() : Assets.UiText.Bp()) + (logNote ?? message)));
    }

    private async Task<bool> TryRouteAsync(HttpContext context, Stopwatch timer)
    {
        // A refusal is logged as 402 with the returned reason.
        if (this.chatEngine.TryConsumeApi(out var reason)) return true;
        await this.LogCompletionAsync(context, timer, 402, reason, Assets.UiText.YP(), Assets.UiText.Bhb(), Assets.UiText.BhC());
        return false;
    }
}
