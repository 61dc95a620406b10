/*
 * Serves three knowledge-base operations for the API host. It lists stored documents, optionally
 * narrowed to one collection, and runs a retrieval test for a query with a bounded hit count. It
 * also answers a web-search tool call with a request body built from the search results. Both HTTP
 * handlers start a stopwatch first, end early through LogCompletionAsync with a status and error
 * codes, and on success write JSON and then AppendLog. The tool-call method returns a body from
 * BuildRequestBody instead, marking failures through its boolean argument rather than throwing.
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
using UiText = global::Assets.UiText;

namespace Syrinix.Services.Gateway;

/// <summary>
/// 知识库文档列表、检索测试与 Web 检索工具端点。
/// </summary>
internal sealed partial class ApiHost : IAsyncDisposable
{
    // ---- 文档列表(可按集合过滤) ----

    private async Task ServeDocumentsAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        // Checked before the query is read, so an unavailable store answers 503 with the store's
        // error text appended.
        if (!knowledgeService.Available)
        {
            await LogCompletionAsync(context, stopwatch, 503, UiText.aDc() + knowledgeService.StoreError,
                UiText.Bhq(), UiText.Bho(), null);
            return;
        }

        var name = context.Request.Query[UiText.Bhr()].ToString().Trim();
        long? collectionId = null;
        // An empty name or the sentinel name (compared case-insensitively) leaves collectionId
        // null, which lists documents across all collections; any other name must resolve, or the
        // request ends with 404.
        if (name.Length > 0 && !name.Equals(UiText.Go(), StringComparison.OrdinalIgnoreCase))
        {
            var collection = FindCollection(name);
            if (collection == null)
            {
                await LogCompletionAsync(context, stopwatch, 404, UiText.aDD() + name + UiText.BhS(),
                    UiText.Bhs(), UiText.aDV(), null);
                return;
            }
            collectionId = collection.Id;
        }

        var documents = knowledgeService.Store.Documents(collectionId, null);
        await WriteJsonAsync(context, new
        {
            @object = UiText.Ee(),
            data = documents.Select(CachedDelegates.Instance.DocumentToRecord)
        });
        // The log summary carries only the document count, and the token and cost fields are zero.
        AppendLog(BuildLogEntry(context, 200, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false,
            $"{documents.Count}{UiText.jg()}"));
    }

    // ---- 检索测试 ----

    private async Task ServeSearchAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        var body = await ReadBodyAsync(context, stopwatch);
        // A null body means ReadBodyAsync has already responded, so the handler only stops.
        if (body == null) return;

        // A missing or non-string query falls back to UiText.Bp(), and an empty trimmed result is
        // rejected with 400.
        var query = body[UiText.aMx()] is JsonValue queryValue && queryValue.TryGetValue<string>(out var queryText)
            ? queryText.Trim()
            : UiText.Bp();
        if (query.Length == 0)
        {
            await LogCompletionAsync(context, stopwatch, 400, UiText.BhT(), UiText.Bht(), UiText.aDV(), null);
            return;
        }

        // topK 缺省 8,只接受 1..40
        var topK = 8;
        var topKNode = body[UiText.anb()];
        // An absent topK keeps 8, while a present value must be an integer from 1 to 40; for
        // example 40 passes, but 0 or 41 returns 400.
        if (topKNode != null
            && !(topKNode is JsonValue topKValue && topKValue.TryGetValue<int>(out topK) && topK >= 1 && topK <= 40))
        {
            await LogCompletionAsync(context, stopwatch, 400, UiText.BhU(), UiText.Bht(), UiText.aDV(), null);
            return;
        }

        // A missing collection field is treated as the sentinel name, and a null collectionName
        // from ResolveScope signals failure, with its status choosing the error code.
        var (collectionName, error, status) = ResolveScope(body[UiText.Bhr()] ?? JsonValue.Create(UiText.Go()));
        if (collectionName == null)
        {
            var errorCode = status switch
            {
                503 => UiText.Bhq(),
                404 => UiText.Bhs(),
                _ => UiText.Bht()
            };
            // When ResolveScope gives no message, the status is forced to 400 with a default
            // message, whatever status it returned.
            await LogCompletionAsync(context, stopwatch, error == null ? 400 : status, error ?? UiText.Bhu(),
                errorCode, status == 503 ? UiText.Bho() : UiText.aDV(), null);
            return;
        }

        List<RagHit> hits;
        try
        {
            hits = await knowledgeService.SearchAsync(query, collectionName, topK, context.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            // A client abort is only logged as 499, and no response body is written.
            AppendLog(BuildLogEntry(context, 499, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false, UiText.BHm()));
            return;
        }
        catch (Exception ex)
        {
            // Any other search failure becomes 502 carrying the exception message.
            await LogCompletionAsync(context, stopwatch, 502, UiText.BhV() + ex.Message, UiText.Bhv(), UiText.Bho(), null);
            return;
        }

        await WriteJsonAsync(context, new
        {
            @object = UiText.Ee(),
            query,
            collection = collectionName,
            data = hits.Select(CachedDelegates.Instance.RagHitToRecord)
        });
        AppendLog(BuildLogEntry(context, 200, stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false,
            $"{UiText.BhW()}{hits.Count}{UiText.mW()}"));
    }

    // ---- Web 检索工具调用 ----

    private async Task<JsonObject> ExchangeTokenAsync(JsonObject request, CancellationToken cancellationToken)
    {
        // Only requests whose type field equals one value are handled; any other request gets an
        // error body naming the value received.
        if (AsStringValue(request?[UiText.tg()]) != UiText.aDp())
            return BuildRequestBody(UiText.Bhw() + AsStringValue(request?[UiText.tg()]), true);

        var question = AsStringValue(request?[UiText.aCr()]?[UiText.aMx()])?.Trim() ?? UiText.Bp();
        if (question.Length == 0)
            return BuildRequestBody(UiText.BhT(), true);

        var depth = AsStringValue(request?[UiText.aCr()]?[UiText.aDf()]);
        // Depth is limited to three accepted values, and anything else, including a missing depth,
        // falls back to UiText.EL().
        var webDepth = depth == UiText.Il() || depth == UiText.EL() || depth == UiText.IM() ? depth : UiText.EL();

        // The engine is checked after input validation, so a malformed request is reported even
        // when the engine is not ready.
        if (!_engine.IsReady)
            return BuildRequestBody(UiText.BhX(), true);

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var outcome = await webSearchService.RunAsync(Array.Empty<ChatTurn>(), question, null, false, UiText.Lq(),
                webDepth, null, cancellationToken, true, null, false);
            // A missing block or zero sources produces a non-error body (false flag) saying
            // nothing was found.
            if (outcome.Block == null || outcome.Sources.Count == 0)
                return BuildRequestBody(UiText.Bhx() + question + UiText.BhY(), false);

            var sourcesLine = string.Join(UiText.OB(), outcome.Sources.Select(CachedDelegates.Instance.FormatSourceRef));
            AppendLog(new ApiLogEntry(DateTime.Now, UiText.Bhy(), UiText.BhZ(), UiText.Bhz(), 200,
                stopwatch.Elapsed.TotalMilliseconds, 0, 0, 0d, false,
                $"{UiText.BIA()}{outcome.Log.Queries.Count}{UiText.aDk()}{outcome.Sources.Count}{UiText.pp()}"));
            return BuildRequestBody(
                $"{UiText.BIa()}{question}{UiText.BIB()}{outcome.Block}{UiText.BIb()}{sourcesLine}", false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown to the caller, and every other failure becomes an error
            // body with the exception message.
            return BuildRequestBody(UiText.BIC() + ex.Message, true);
        }
    }
}
