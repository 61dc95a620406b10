/*
 * Two request-pipeline steps. The first adds open CORS headers when enabled and answers every
 * OPTIONS request with 204. When a key is required, it rejects /v1 requests that lack the
 * configured key before calling the next step. The second step checks the code token in the same
 * two headers. On a match it flags the request in ctx.Items.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost
{
    // CORS + проверка API‑ключа для маршрутов /v1.
    private async Task RunWithBodyLimitAsync(HttpContext ctx, Func<Task> next)
    {
        if (_settings.Value.ApiCors)
        {
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
            ctx.Response.Headers["Access-Control-Allow-Headers"] = "*";
            ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,DELETE,OPTIONS";
            ctx.Response.Headers["Access-Control-Max-Age"] = "86400";
        }

        // OPTIONS gets 204 even when ApiCors is off, and this happens before the key check, so
        // preflights never need a key.
        if (HttpMethods.IsOptions(ctx.Request.Method))
        {
            ctx.Response.StatusCode = StatusCodes.Status204NoContent;
            return;
        }

        if (_settings.Value.ApiRequireKey
            && ctx.Request.Path.StartsWithSegments("/v1"))
        {
            // A request fails only if both headers differ; with key "k", either "Authorization:
            // Bearer k" or "X-Api-Key: k" passes.
            if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + _settings.Value.ApiKey
                && ctx.Request.Headers["X-Api-Key"].ToString() != _settings.Value.ApiKey)
            {
                await LogRequestAsync(ctx, StatusCodes.Status401Unauthorized,
                    "Unauthorized", "invalid_request_error", "invalid_api_key");
                AppendLog(BuildLogEntry(ctx, 401, 0, 0, 0, 0, false, "auth"));
                return;
            }
        }
        // The filter catches cancellation only when the client's abort token fired; any other
        // cancellation still propagates.
        try { await next(); }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            // Клиент отвалился (закрытая вкладка/тайм‑аут) посреди ответа — это нормально,
            // не валим Kestrel. Дальнейшая запись в ответ уже невозможна, просто фиксируем.
            AppendLog(BuildLogEntry(ctx, 499, 0, 0, 0, 0, false, "client_disconnected"));
        }
    }

    // Проверка токена сессии; при успехе запрос помечается как авторизованный.
    private async Task RunWithTimeoutAsync(HttpContext ctx, Func<Task> next)
    {
        // This check runs on every request that reaches this step, whatever its path or the
        // ApiRequireKey setting.
        if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + CodeToken
            && ctx.Request.Headers["X-Api-Key"].ToString() != CodeToken)
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(MessageConverter.BuildPayloadJson("invalid_api_key", "Invalid code token"));
            return;
        }

        // This flag is set only after the token matched, so later handlers can read it.
        ctx.Items["code_authorized"] = true;
        await next();
    }
}
