/*
 * Hosts a local HTTP API on a WebApplication and holds the shared state and helpers used to serve
 * its requests. Request bodies are handled as JSON nodes. Helpers read message text and rewrite a
 * message's content into a prompt that carries web results and knowledge-base excerpts. They also
 * copy the sources used into response headers and a metadata object. ResolveScope and
 * TryResolveWebDepth turn optional request fields into a knowledge scope and a web depth, or into
 * an error status. A request log capped at 300 entries and a Changed event, raised after each
 * append or clear, let a viewer follow activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Syrinix.Services.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using UiText = global::Assets.UiText;

#pragma warning disable ASPDEPR002

namespace Syrinix.Services.Gateway;

/// <summary>
/// Local OpenAI-compatible API that other tools point at; requests run through the launcher's engine.
/// </summary>
internal sealed partial class ApiHost : IAsyncDisposable
{
    private readonly SettingsService _settings;
    private readonly EngineHost _engine;
    private readonly Copilot.LicenseManager chatEngine;
    private readonly ModelManager _models;
    private readonly KnowledgeService knowledgeService;
    private readonly WebSearchService webSearchService;
    private readonly Refiner refiner;

    /// <summary>
    /// Running reports true exactly when this is non-null.
    /// </summary>
    private WebApplication? webApp;
    private Action? onChanged;
    private const int Revision = 5;
    private const string CodeHeader = "5090ai.code";
    private WebApplication? serverApp;
    private string? _codeUrl;

    public ApiHost(SettingsService settings, EngineHost engine, Copilot.LicenseManager licenses,
        ModelManager models, KnowledgeService knowledge, WebSearchService web, Refiner refiner)
    {
        webSearchService = web;
        this.refiner = refiner;
        _models = models;
        knowledgeService = knowledge;
        _settings = settings;
        _engine = engine;
        chatEngine = licenses;
        // All fields are assigned before this point, because construction itself calls StartAsync
        // when the API setting is on.
        if (settings.Value.ApiEnabled) StartAsync();
    }

    public bool Running => webApp != null;
    public string? Error { get; private set; }

    public event Action? Changed
    {
        // Subscriptions swap the delegate without a lock. Each attempt reads the current delegate,
        // builds the combined one and retries if another thread replaced onChanged in between, so
        // concurrent adds or removes are not lost.
        add    { Action? c; do { c = onChanged; } while (Interlocked.CompareExchange(ref onChanged, c + value, c) != c); }
        remove { Action? c; do { c = onChanged; } while (Interlocked.CompareExchange(ref onChanged, c - value, c) != c); }
    }

    public void AddChanged(Action handler) => Changed += handler;
    public void RemoveChanged(Action handler) => Changed -= handler;

    /// <summary>
    /// Holds the oldest entry first and the newest last, and is guarded by locking the list itself.
    /// </summary>
    private readonly LinkedList<ApiLogEntry> apiLog = new();
    private readonly SemaphoreSlim logGate = new(1, 1);

    /// <summary>
    /// A per-instance token made of a fixed prefix and 48 lowercase hex digits, since each of the
    /// 24 random bytes gives two digits.
    /// </summary>
    private readonly string _codeToken = "5090ai." + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    /// <summary>
    /// Returns a reversed snapshot copy, newest first, so callers can enumerate it while other
    /// requests keep appending.
    /// </summary>
    public IReadOnlyList<ApiLogEntry> Log { get { lock (apiLog) return apiLog.Reverse().ToList(); } }
    public int RequestCount { get; private set; }

    /// <summary>http://localhost, or this machine's LAN address when "Listen on LAN" is on.</summary>
    public string Url =>
        $"http://{(_settings.Value.ApiLan ? GetLocalAddress() ?? "localhost" : "localhost")}:{_settings.Value.ApiPort}";

    /// <summary>
    /// Only Clear runs under the lock; Changed is raised afterwards so a viewer can empty its list.
    /// </summary>
    public void ClearLog()
    { lock (apiLog) apiLog.Clear(); onChanged?.Invoke(); }

    private void AppendLog(ApiLogEntry entry)
    {
        lock (apiLog)
        {
            apiLog.AddLast(entry);
            // Trims from the front: once 300 entries are held, the 301st append drops the oldest
            // and the count stays at 300.
            while (apiLog.Count > 300)
                apiLog.RemoveFirst();
        }
        RequestCount++;
        // Raised after the lock is released, so subscriber code never runs while the log list is
        // held.
        onChanged?.Invoke();
    }

    /// <summary>This machine's LAN address.</summary>
    public static string? GetLocalAddress()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connect() on UDP sends nothing; it just makes the OS pick the route out.
            socket.Connect("192.0.2.1", 1);
            // Yields the address the OS chose for the outgoing route. Any socket failure, such as
            // no IPv4 route, is caught below and gives null, which Url turns into localhost.
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns text only when the node is a JSON string value; numbers, booleans, objects, arrays
    /// and null give null.
    /// </summary>
    private static string? AsStringValue(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// A string value is returned unchanged. For an array, the text of each object part passing
    /// IsUserMessage is joined with UiText.OB() as separator, and items that are not objects are
    /// skipped.
    /// </summary>
    private static string? ReadText(JsonNode? node)
    {
        switch (node)
        {
            case JsonValue value when value.TryGetValue<string>(out var text):
                return text;
            case JsonArray parts:
                var joined = string.Join(UiText.OB(), parts.OfType<JsonObject>()
                    .Where(CachedDelegates.Instance.IsUserMessage)
                    .Select(CachedDelegates.Instance.ReadStringValue));
                // An array with no matching text yields null rather than an empty string, as does
                // any other kind of node.
                return joined is { Length: > 0 } ? joined : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Replaces the message content with the new text. String content with no images stays a plain
    /// string. Otherwise an array is built from the existing parts that fail IsUserMessage, then
    /// the images, then the new text part, so earlier text parts are dropped rather than merged.
    /// </summary>
    private static void AppendUserMessage(JsonObject message, string text, IReadOnlyList<ImageAttachment>? addImages = null)
    {
        if (message[UiText.aCM()] is JsonArray || addImages is { Count: > 0 })
        {
            // Kept parts are deep-cloned because a JsonNode can belong to only one parent, and
            // they move into a new array.
            List<JsonNode> parts = message[UiText.aCM()] is JsonArray existing
                ? existing.OfType<JsonObject>()
                    .Where(CachedDelegates.Instance.IsNotUserMessage)
                    .Select(CachedDelegates.Instance.CloneNode)
                    .ToList()
                : new List<JsonNode>();
            foreach (var image in addImages ?? Array.Empty<ImageAttachment>())
            {
                // Images that ImageStore does not find are skipped without error.
                if (ImageStore.Exists(image))
                    parts.Add(new JsonObject
                    {
                        [UiText.cv()] = UiText.aCK(),
                        [UiText.aCK()] = new JsonObject { [UiText.aCh()] = ImageStore.DataUrl(image) },
                    });
            }
            parts.Add(new JsonObject { [UiText.cv()] = UiText.gz(), [UiText.gz()] = text });
            message[UiText.aCM()] = new JsonArray(parts.ToArray());
            return;
        }
        message[UiText.aCM()] = text;
    }

    /// <summary>
    /// Counts the content parts passing IsSpecialRole; string content or a missing field gives 0.
    /// The count is handed to WebSearchService.BuildPrompt.
    /// </summary>
    private static int CountMessages(JsonObject message) =>
        message[UiText.aCM()] is JsonArray parts
            ? parts.OfType<JsonObject>().Count(CachedDelegates.Instance.IsSpecialRole)
            : 0;

    /// <summary>
    /// Returns the last object under UiText.iR() that passes HasMatchingType, or null when the
    /// field is missing, is not an array, or has no match.
    /// </summary>
    private static JsonObject? LastMessage(JsonObject request) =>
        request[UiText.iR()] is JsonArray messages
            ? messages.OfType<JsonObject>().LastOrDefault(CachedDelegates.Instance.HasMatchingType)
            : null;

    /// <summary>
    /// Web sources come first in the array, then documents, each in its own shape from
    /// CachedDelegates.
    /// </summary>
    private static JsonNode SourcesToJson(IEnumerable<SourceRef> web, IEnumerable<SourceRef> documents) =>
        new JsonArray(web.Select(CachedDelegates.Instance.SourceRefToNode)
            .Concat(documents.Select(CachedDelegates.Instance.SourceRefToDocNode))
            .ToArray());

    private static void WriteSourceHeaders(HttpContext ctx, IReadOnlyList<SourceRef> web, IReadOnlyList<SourceRef> documents)
    {
        // Headers cannot change once the response has started, so nothing is written then.
        if (ctx.Response.HasStarted) return;
        // Each list is serialized to JSON and percent-escaped so that quotes and non-ASCII text
        // are legal in a header value. An empty list writes no header.
        if (web.Count > 0)
            ctx.Response.Headers[UiText.aDB()] = Uri.EscapeDataString(
                JsonSerializer.Serialize(web.Select(CachedDelegates.Instance.SourceRefToTuple)));
        if (documents.Count > 0)
            ctx.Response.Headers[UiText.aDb()] = Uri.EscapeDataString(
                JsonSerializer.Serialize(documents.Select(CachedDelegates.Instance.SourceRefToScoredTuple)));
    }

    /// <summary>
    /// An id from KnowledgeService.CollectionOf takes precedence, and the collection must then
    /// match that id without comparing names. Without an id, the first collection whose name
    /// matches ignoring case is returned. In both cases null means not found.
    /// </summary>
    private Collection? FindCollection(string name)
    {
        var filter = new CollectionFilter { CollectionName = name };
        long? id = KnowledgeService.CollectionOf(filter.CollectionName);
        if (id.HasValue)
            filter.CollectionId = id.GetValueOrDefault();
        else
            return knowledgeService.Store.Collections().FirstOrDefault(filter.MatchesName);
        return knowledgeService.Store.Collections().FirstOrDefault(filter.MatchesId);
    }

    /// <summary>
    /// A Status of 0 means success. Scope is null both for the explicit no-scope value and on
    /// error.
    /// </summary>
    private (string? Scope, string? Error, int Status) ResolveScope(JsonNode? value)
    {
        string requested;
        // true and false map to UiText.Go() and UiText.Bp(), and a string is trimmed. A missing
        // value, number, object or array is a 400.
        if (value is JsonValue flag && flag.TryGetValue<bool>(out var on))
            requested = on ? UiText.Go() : UiText.Bp();
        else if (value is JsonValue named && named.TryGetValue<string>(out var text))
            requested = text.Trim();
        else
            return (null, UiText.aDC(), 400);

        // Empty text, or text equal ignoring case to UiText.gP(), returns before the store is
        // checked, so it succeeds even when the store is down.
        if (requested.Length == 0 || requested.Equals(UiText.gP(), StringComparison.OrdinalIgnoreCase))
            return (null, null, 0);
        // An unavailable store gives 503, with the store's error text appended.
        if (!knowledgeService.Available)
            return (null, UiText.aDc() + knowledgeService.StoreError, 503);

        string scope;
        if (requested.Equals(UiText.Go(), StringComparison.OrdinalIgnoreCase))
            scope = UiText.Go();
        else
        {
            var collection = FindCollection(requested);
            // An unknown collection gives 404 with the requested name in the message, whether or
            // not search could run.
            if (collection is null)
                return (null, UiText.aDD() + requested + UiText.aDd(), 404);
            // For example, a collection with id 7 gives UiText.jG() followed by 7.
            scope = $"{UiText.jG()}{collection.Id}";
        }

        // Search readiness is checked last, so only an otherwise valid scope reaches this 503. The
        // message depends on whether an embedding model is installed.
        if (!knowledgeService.CanSearch)
            return (null, knowledgeService.EmbeddingInstalled ? UiText.aDe() : UiText.aDE(), 503);
        return (scope, null, 0);
    }

    /// <summary>
    /// Returns false only for input it cannot read. An absent field succeeds with no depth.
    /// </summary>
    private bool TryResolveWebDepth(JsonNode? value, out string? depth)
    {
        depth = null;
        if (value is null) return true;
        if (value is not JsonValue v) return false;
        if (v.TryGetValue<bool>(out var on))
        {
            // true takes the depth from settings, and false gives null.
            depth = on ? _settings.Value.WebDepth : null;
            return true;
        }
        // A string must equal one of three names exactly, case included. Any other string is
        // rejected.
        if (v.TryGetValue<string>(out var name) && (name == UiText.Il() || name == UiText.EL() || name == UiText.IM()))
        {
            depth = name;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Copies the web search log into a reply object tagged with the depth used; queries and linked
    /// pages become arrays.
    /// </summary>
    private static JsonObject BuildWebLog(WebOutcome outcome, string depth) => new()
    {
        [UiText.aDF()] = outcome.Log.Searched,
        [UiText.aDf()] = depth,
        [UiText.aDG()] = new JsonArray(outcome.Log.Queries.Select(CachedDelegates.Instance.StringToNode).ToArray()),
        [UiText.aDg()] = outcome.Log.Read,
        [UiText.aDH()] = outcome.Log.Seconds,
        [UiText.TZ()] = outcome.Log.Note,
        [UiText.aDh()] = new JsonArray(outcome.Log.Linked.Select(CachedDelegates.Instance.PageLogToNode).ToArray()),
    };

    /// <summary>
    /// Rewrites the message into the final prompt and returns a short status text. Three cases are
    /// tried in order: links were read with no web block, no web block at all, or a web block. In
    /// each, knowledge hits become excerpts within the loaded model's RagContextTokens budget.
    /// Sources reach the headers only when excerpts produced some.
    /// </summary>
    private string BuildPromptResult(HttpContext ctx, JsonObject message, string question, WebOutcome outcome,
        List<RagHit>? hits, JsonObject meta, List<ImageAttachment> images)
    {
        // Links were read but there is no web block. The prompt gets the question, the links and
        // any excerpts, and only document sources are reported.
        if (outcome.Block is null && outcome.LinksRead.Count > 0)
        {
            string? linkExcerpts = null;
            var linkSources = new List<SourceRef>();
            if (hits is { Count: > 0 })
            {
                // The third argument is 1 here. The web-block case passes outcome.Sources.Count +
                // 1 instead, for example 4 after 3 web sources.
                var (text, sources) = KnowledgeService.BuildExcerpts(hits, _engine.Model.RagContextTokens, 1);
                if (sources.Count > 0)
                {
                    linkSources = sources;
                    linkExcerpts = text;
                }
            }
            AppendUserMessage(message, WebSearchService.BuildPrompt(question, null, linkExcerpts, outcome.Links, CountMessages(message)), images);
            WriteSourceHeaders(ctx, Array.Empty<SourceRef>(), linkSources);
            if (linkSources.Count > 0)
                meta[UiText.YL()] = SourcesToJson(Array.Empty<SourceRef>(), linkSources);
            return $"{UiText.aDI()}{outcome.LinksRead.Count}{UiText.aDi()}";
        }

        // No web block: knowledge hits alone form the prompt. When they yield no sources, the
        // message content is not rewritten.
        if (outcome.Block is null)
        {
            if (hits is { Count: > 0 })
            {
                var (prompt, sources) = KnowledgeService.BuildPrompt(question, hits, _engine.Model.RagContextTokens);
                if (sources.Count > 0)
                {
                    AppendUserMessage(message, prompt, images);
                    WriteSourceHeaders(ctx, Array.Empty<SourceRef>(), sources);
                    meta[UiText.YL()] = SourcesToJson(Array.Empty<SourceRef>(), sources);
                }
            }
            // The returned text is chosen by whether a web search ran.
            return outcome.Log.Searched ? UiText.aDj() : UiText.aDJ();
        }

        // A web block is present. Web results and any excerpts are combined, and meta is written
        // even when both source lists are empty.
        string? excerpts = null;
        var kbSources = new List<SourceRef>();
        if (hits is { Count: > 0 })
        {
            var (text, sources) = KnowledgeService.BuildExcerpts(hits, _engine.Model.RagContextTokens, outcome.Sources.Count + 1);
            if (sources.Count > 0)
            {
                kbSources = sources;
                excerpts = text;
            }
        }
        AppendUserMessage(message, WebSearchService.BuildPrompt(question, outcome.Block, excerpts, outcome.Links, CountMessages(message)), images);
        WriteSourceHeaders(ctx, outcome.Sources, kbSources);
        meta[UiText.YL()] = SourcesToJson(outcome.Sources, kbSources);
        // The summary embeds the query count, the pages read and the web source count, for example
        // 2, 5 and 3.
        return $"{UiText.aDK()}{outcome.Log.Queries.Count}{UiText.aDk()}{outcome.Log.Read}{UiText.aDL()}{outcome.Sources.Count}{UiText.pp()}";
    }

    /// <summary>
    /// A model counts as loaded only when the engine is ready and its loaded model has the same Id.
    /// In that case the live MaxContext is reported; otherwise the context from settings is used.
    /// </summary>
    private object DescribeModel(ModelInfo model)
    {
        var context = _engine.IsReady && _engine.LoadedModel?.Id == model.Id
            ? _engine.MaxContext
            : _settings.ContextFor(model);
        return new ModelDescriptor<string, string, int, string, string, int, bool>(model.PublicId, "chat", 1760000000, "local",
            model.Name, context, _engine.IsReady && _engine.LoadedModel?.Id == model.Id);
    }

    /// <summary>The lambdas the gateway passes to LINQ, routing and Kestrel, kept as one instance.</summary>
    private sealed class CachedDelegates
    {
        /// <summary>
        /// A single shared instance. It holds no state, so any caller can use it concurrently.
        /// </summary>
        public static readonly CachedDelegates Instance = new();

        /// <summary>A text part of a message's content.</summary>
        public bool IsUserMessage(JsonObject part) => AsStringValue(part[UiText.cv()]) == UiText.gz();
        public string? ReadStringValue(JsonObject part) => AsStringValue(part[UiText.gz()]);
        public bool IsNotUserMessage(JsonObject part) => !IsUserMessage(part);
        public JsonNode CloneNode(JsonObject part) => part.DeepClone();
        /// <summary>An image part of a message's content.</summary>
        public bool IsSpecialRole(JsonObject part) => AsStringValue(part[UiText.cv()]) == UiText.aCK();
        /// <summary>A user message.</summary>
        public bool HasMatchingType(JsonObject message) => AsStringValue(message[UiText.lp()]) == UiText.Io();

        /// <summary>
        /// The Node methods build JSON for reply bodies. The Tuple methods build anonymous objects
        /// for headers and leave out the snippet.
        /// </summary>
        public JsonNode? SourceRefToNode(SourceRef s) =>
            new JsonObject { ["index"] = s.Index, ["title"] = s.Name, ["url"] = s.Url, ["snippet"] = s.Snippet };
        public JsonNode? SourceRefToDocNode(SourceRef s) =>
            new JsonObject { ["index"] = s.Index, ["name"] = s.Name, ["location"] = s.Location, ["similarity"] = s.Similarity, ["snippet"] = s.Snippet };
        public object SourceRefToTuple(SourceRef s) => new { index = s.Index, title = s.Name, url = s.Url };
        public object SourceRefToScoredTuple(SourceRef s) => new { index = s.Index, name = s.Name, location = s.Location, similarity = s.Similarity };
        public string FormatSourceRef(SourceRef s) => $"[{s.Index}] {s.Name} {s.Url}";
        public JsonNode? StringToNode(string text) => JsonValue.Create(text);
        public JsonNode? PageLogToNode(WebPageLog page) =>
            new JsonObject { ["url"] = page.Url, ["title"] = page.Title, ["status"] = page.Status, ["source"] = page.Source };
        public object DocumentToRecord(KDocument d) =>
            new { id = d.Id, collection = d.CollectionId, name = d.Name, kind = d.Kind, size = d.Size, status = d.Status, chunks = d.Chunks, pages = d.Pages, added = d.Added };
        public object RagHitToRecord(RagHit h) =>
            new { document = h.Doc.Name, doc_id = h.Doc.Id, location = h.Location, heading = h.Heading, text = h.Text, similarity = h.Similarity, score = h.Score };

        /// <summary>The code server: loopback only, on a port the system picks, with the main server's body limit.</summary>
        public void ConfigureServerLimits(KestrelServerOptions options)
        {
            // 64 × 1024 × 1024 = 67,108,864 bytes. Port 0 lets the OS choose a free port, so the
            // actual port is only known once the server has bound.
            options.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
            options.Listen(IPAddress.Loopback, 0);
        }

        public IResult OkResult() => Results.Ok();
        public IResult BuildCapabilitiesResult() => Results.Json(new { status = "ok" });
    }

    /// <summary>Matches a knowledge collection by id or by name.</summary>
    private sealed class CollectionFilter
    {
        /// <summary>
        /// The fields are set before a match method is passed to FirstOrDefault. Name matching is
        /// ordinal and ignores case.
        /// </summary>
        public string CollectionName = "";
        public long CollectionId;
        public bool MatchesName(Collection c) => c.Name.Equals(CollectionName, StringComparison.OrdinalIgnoreCase);
        public bool MatchesId(Collection c) => c.Id == CollectionId;
    }

    // Reply payloads: the property names are the JSON keys.
    private sealed record ModelDescriptor<T1, T2, T3, T4, T5, T6, T7>(T1 id, T2 type, T3 created, T4 owned_by, T5 name, T6 context_length, T7 loaded);
    /// <summary>
    /// The @ prefix escapes the C# keyword, so the JSON key is plain object.
    /// </summary>
    private sealed record ModelTuple<T1, T2, T3, T4, T5, T6, T7, T8>(T1 id, T2 @object, T3 created, T4 owned_by, T5 name, T6 type, T7 dimensions, T8 loaded);
    private sealed record DocumentsPayload<T1, T2>(T1 @object, T2 data);
    /// <summary>
    /// An error reply wraps its detail under the key error.
    /// </summary>
    private sealed record Envelope<T>(T error);
    private sealed record ErrorDetail<T1, T2, T3>(T1 message, T2 type, T3 code);
}
