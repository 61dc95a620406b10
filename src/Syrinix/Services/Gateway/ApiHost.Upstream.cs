/*
 * Answers JSON-RPC style callbacks posted to the host and relays upstream HTTP responses back to
 * the client. HandleCallbackAsync parses the body and rejects anything that is not a JSON object.
 * It answers calls without an id with 202 and no body. Otherwise it picks one of four fixed
 * replies by method name, one of which awaits ExchangeTokenAsync. Each reply echoes the call's id.
 * The two Read helpers copy an upstream body to the response after passing it through
 * InjectRequestFields, either line by line as a stream or as a single string.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Syrinix.Services.Gateway
{
    internal sealed partial class ApiHost : IAsyncDisposable
    {
        private async Task HandleCallbackAsync(HttpContext context)
        {
            // Stays null when the body is malformed or parses to a non-object, because the `as`
            // cast yields null; both cases end in 400.
            JsonObject? payload = null;
            try
            {
                // Only JsonException is swallowed, so a cancelled request still propagates its
                // cancellation exception.
                payload = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted) as JsonObject;
            }
            catch (JsonException)
            {
            }

            if (payload == null)
            {
                context.Response.StatusCode = 400;
                return;
            }

            JsonNodeHolder holder = default;
            // The id is cloned because a JsonNode can have only one parent, and inserting the node
            // still attached to payload into the reply would throw; an explicit JSON null id also
            // reads as null here.
            holder.Node = payload[Assets.UiText.Ed()]?.DeepClone();
            string? method = AsStringValue(payload[Assets.UiText.Bhc()]);
            // No id marks a notification, so the call is acknowledged with 202 and nothing is
            // dispatched, not even for an unknown method.
            if (holder.Node == null)
            {
                context.Response.StatusCode = 202;
                return;
            }

            JsonObject response;
            if (method == Assets.UiText.BhD())
            {
                // Echoes a field nested inside the params object, falling back to the BhG()
                // default when params or that field is missing.
                response = BuildStepResult(new JsonObject
                {
                    [Assets.UiText.BhF()] = AsStringValue(payload[Assets.UiText.Bhf()]?[Assets.UiText.BhF()]) ?? Assets.UiText.BhG(),
                    [Assets.UiText.Bhg()] = new JsonObject { [Assets.UiText.Kc()] = new JsonObject() },
                    [Assets.UiText.BhH()] = new JsonObject { [Assets.UiText.tg()] = Assets.UiText.aco(), [Assets.UiText.ano()] = Assets.UiText.Bhh() }
                }, ref holder);
            }
            else if (method == Assets.UiText.Bhd())
            {
                response = BuildStepResult(new JsonObject(), ref holder);
            }
            else if (method == Assets.UiText.BhE())
            {
                response = BuildStepResult(new JsonObject
                {
                    [Assets.UiText.Kc()] = new JsonArray(
                        new JsonObject
                        {
                            [Assets.UiText.tg()] = Assets.UiText.aDp(),
                            [Assets.UiText.tu()] = Assets.UiText.BhI(),
                            [Assets.UiText.Bhi()] = new JsonObject
                            {
                                [Assets.UiText.cv()] = Assets.UiText.ajD(),
                                [Assets.UiText.aMs()] = new JsonObject
                                {
                                    [Assets.UiText.aMx()] = new JsonObject { [Assets.UiText.cv()] = Assets.UiText.aMt(), [Assets.UiText.tu()] = Assets.UiText.BhJ() },
                                    [Assets.UiText.aDf()] = new JsonObject
                                    {
                                        [Assets.UiText.cv()] = Assets.UiText.aMt(),
                                        [Assets.UiText.aOU()] = new JsonArray(Assets.UiText.Il(), Assets.UiText.EL(), Assets.UiText.IM()),
                                        [Assets.UiText.tu()] = Assets.UiText.Bhj()
                                    }
                                },
                                [Assets.UiText.aMX()] = new JsonArray(Assets.UiText.aMx())
                            }
                        })
                }, ref holder);
            }
            else if (method == Assets.UiText.Bhe())
            {
                // Params are passed only when they are a JSON object; any other shape arrives as
                // null.
                var result = await this.ExchangeTokenAsync(payload[Assets.UiText.Bhf()] as JsonObject, context.RequestAborted);
                response = BuildStepResult(result, ref holder);
            }
            else
            {
                // -32601 is the JSON-RPC "method not found" code; a null method concatenates as an
                // empty string in the message.
                response = new JsonObject
                {
                    [Assets.UiText.aDX()] = Assets.UiText.aDx(),
                    [Assets.UiText.Ed()] = holder.Node,
                    [Assets.UiText.bo()] = new JsonObject { [Assets.UiText.CJ()] = -32601, [Assets.UiText.acn()] = Assets.UiText.BhK() + method }
                };
            }

            // The status is left at its default 200, including for the error reply.
            context.Response.ContentType = Assets.UiText.BHN();
            await context.Response.WriteAsync(response.ToJsonString(JsonOptions), context.RequestAborted);
        }

        /// <summary>The request id of a JSON-RPC call.</summary>
        private struct JsonNodeHolder
        {
            public JsonNode? Node;
        }

        /// <summary>A JSON-RPC reply carrying the call's id and its result.</summary>
        private static JsonObject BuildStepResult(JsonObject result, ref JsonNodeHolder id)
        {
            // All replies built here share the protocol version field and the echoed id from the
            // holder.
            return new JsonObject
            {
                [Assets.UiText.aDX()] = Assets.UiText.aDx(),
                [Assets.UiText.Ed()] = id.Node,
                ["result"] = result
            };
        }

        private static async Task<string?> ReadUpstreamStreamAsync(HttpResponseMessage response, HttpContext context, JsonObject? requestJson)
        {
            var token = context.RequestAborted;
            // The stream and reader are disposed when the loop ends, and every read observes
            // RequestAborted.
            await using (var stream = await response.Content.ReadAsStreamAsync(token))
            {
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // Replaced by the last prefixed line containing aDR(); if none appears, the
                    // initial Bp() value is returned.
                    string? result = Assets.UiText.Bp();
                    bool isFirstLine = true;
                    while (true)
                    {
                        string? line = await reader.ReadLineAsync(token);
                        if (line == null) break;
                        if (line.StartsWith(Assets.UiText.Bhk(), StringComparison.Ordinal))
                        {
                            // `&&` binds tighter than `||`: a line is rewritten when it is the
                            // first prefixed line and request JSON exists, or whenever it contains
                            // BhL().
                            if (isFirstLine && requestJson != null || line.Contains(Assets.UiText.BhL(), StringComparison.Ordinal))
                            {
                                // The first six characters are dropped, and the rest is
                                // re-prefixed with aDq(). Request fields go only into the first
                                // prefixed line; later rewrites inject null.
                                line = Assets.UiText.aDq() + InjectRequestFields(line.Substring(6), isFirstLine ? requestJson : null);
                            }
                            // Cleared after the first prefixed line, not the first line overall,
                            // so leading unprefixed lines do not consume it.
                            isFirstLine = false;
                            // Captures the line after any rewrite, so the returned value matches
                            // what the client received.
                            if (line.Contains(Assets.UiText.aDR(), StringComparison.Ordinal)) result = line;
                        }
                        // ReadLineAsync strips terminators, so one is appended again for each
                        // line.
                        await context.Response.WriteAsync(line + Assets.UiText.OB(), token);
                        // A blank line ends an event block, so flushing here delivers each block
                        // as soon as it is complete.
                        if (line.Length == 0) await context.Response.Body.FlushAsync(token);
                    }
                    // Flushes any trailing data that was not followed by a blank line.
                    await context.Response.Body.FlushAsync(token);
                    return result;
                }
            }
        }

        private static async Task<string> ReadUpstreamAsync(HttpResponseMessage response, HttpContext context, JsonObject? requestJson)
        {
            // The whole body is buffered before anything is written.
            var text = await response.Content.ReadAsStringAsync(context.RequestAborted);
            var output = InjectRequestFields(text, requestJson);
            await context.Response.WriteAsync(output, context.RequestAborted);
            return output;
        }
    }
}
