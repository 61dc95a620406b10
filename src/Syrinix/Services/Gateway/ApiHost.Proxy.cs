/*
 * Forwards one client POST to the engine's local HTTP endpoint and relays the result, tracking
 * elapsed time for the log. The marked flag from IsMarked drives the flow: it chooses the quota
 * pool, how sampling keys are handled, and whether upstream 400 replies cause the request to be
 * trimmed and sent again. Upstream errors are turned into client status codes. Streaming replies
 * go to ReportFailureAsync. Other replies are converted with MessageConverter, written back, and
 * logged with token counts and cost.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using UiText = Assets.UiText;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost : IAsyncDisposable
{
    private async Task ProxyAsync(HttpContext context)
    {
        var timer = Stopwatch.StartNew();
        bool marked = IsMarked(context);
        var parsed = await ParseRequestAsync(context, timer, false);
        // A null parse result ends the request here, and this method writes nothing further.
        if (parsed is not { } bodies)
            return;
        var (original, request) = bodies;
        if (!await TryStreamAsync(context, timer))
            return;

        ModelInfo model = _engine.Model;
        string requested = AsStringValue(original[UiText.acP()]);
        // An empty or missing requested id falls back to the loaded model's public id; this id,
        // not the engine id, appears in error text and in the converted response.
        string modelId = !string.IsNullOrEmpty(requested) ? requested : model.PublicId;

        if (!marked)
        {
            // A catalog hit for a different model than the one loaded gets a 400 naming both; a
            // null lookup lets the request go on to the loaded model.
            ModelInfo apiModel = ModelCatalog.FindApi(modelId);
            if (apiModel is not null && apiModel.Id != model.Id)
            {
                await WriteStatusAsync(context, timer, 400, UiText.aDV(),
                    $"{UiText.aDU()}{modelId}{UiText.BIc()}{UiText.BID()}{apiModel.Name}{UiText.BId()}{model.PublicId}{UiText.BIE()}",
                    modelId + UiText.BIe(), null, null);
                return;
            }
        }

        string quotaError;
        // Quota is taken before anything is sent upstream; the out message becomes the 402 detail.
        bool blocked = marked ? !chatEngine.TryConsumeCode(out quotaError) : !chatEngine.TryConsumeApi(out quotaError);
        if (blocked)
        {
            await WriteStatusAsync(context, timer, 402, UiText.BIF(), quotaError,
                marked ? UiText.BIf() : UiText.BhC(), null, false);
            return;
        }

        if (marked)
        {
            ApplySamplingDefaults(request);
        }
        else
        {
            // With ApiGreedy set, unmarked requests have every key in SamplingOptions.RequestKeys
            // removed.
            if (_settings.Value.ApiGreedy)
            {
                foreach (string key in SamplingOptions.RequestKeys)
                    request.Remove(key);
            }
            if (request[UiText.Kc()] == null)
                Identity.Apply(request);
        }

        // The model field is always overwritten with the engine's own id, whatever the client
        // asked for.
        request[UiText.acP()] = model.Id;
        request[marked ? UiText.BIg() : UiText.BIG()] = true;
        // Only a JSON boolean true enables streaming; a string or a number counts as false, and an
        // explicit boolean is always sent upstream.
        bool stream = original[UiText.aFh()] is JsonValue streamValue
            && streamValue.TryGetValue<bool>(out bool streamFlag) && streamFlag;
        request[UiText.aFh()] = stream;

        string trimNote = null;
        HttpResponseMessage response;
        // Attempts run from 0 to 6, so at most seven sends. The message is rebuilt on each pass
        // because the request object is serialized again after trimming.
        for (int attempt = 0; ; attempt++)
        {
            using var outgoing = new HttpRequestMessage(HttpMethod.Post, _engine.BaseUrl + UiText.aDW())
            {
                Content = new StringContent(request.ToJsonString(), Encoding.UTF8, UiText.BHN())
            };
            try
            {
                // ResponseHeadersRead returns once headers arrive, so a streamed body is not
                // buffered here.
                response = await _engine.Http.SendAsync(outgoing, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
            }
            catch (OperationCanceledException)
            {
                // A client disconnect is logged as 499 and no response is written.
                AppendLog(BuildLogEntry(context, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, stream, UiText.BHm()));
                return;
            }
            catch (Exception ex)
            {
                await WriteStatusAsync(context, timer, 502, UiText.BHE(), UiText.BIH() + ex.Message, UiText.BIh(), null, null);
                return;
            }

            // The loop ends for unmarked requests, for any status other than 400, or on the
            // seventh send. A 400 from that last send goes on to the error mapping below.
            if (!marked || response.StatusCode != HttpStatusCode.BadRequest || attempt == 6)
                break;

            string error = await response.Content.ReadAsStringAsync(context.RequestAborted);
            try
            {
                // The nested message is used when present; otherwise the raw body is kept, and
                // unparseable JSON is ignored.
                error = AsStringValue((JsonNode.Parse(error) as JsonObject)?[UiText.bo()]?[UiText.acn()]) ?? error;
            }
            catch (JsonException)
            {
            }

            string trimmed = MessageConverter.TrimOversizedContent(request, error);
            // A null result from TrimOversizedContent returns the 400 to the client. Any other
            // result is kept as the note for the usage tag, and the loop sends again.
            if (trimmed == null)
            {
                response.Dispose();
                await WriteStatusAsync(context, timer, 400, UiText.aDV(), error, null, null, false);
                return;
            }
            trimNote = trimmed;
            // Each failed response is disposed here, because only the response that leaves the
            // loop is disposed by the using block below.
            response.Dispose();
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(context.RequestAborted);
                string detail = body;
                try
                {
                    detail = AsStringValue((JsonNode.Parse(body) as JsonObject)?[UiText.bo()]?[UiText.acn()]) ?? body;
                }
                catch (JsonException)
                {
                }

                // Upstream 503 becomes 529, marked retryable with a 10 second retry-after. 400 and
                // 402 keep their status and are not retryable. Any other status, such as 429,
                // becomes 500 with retryability left null.
                var (status, label) = (int)response.StatusCode switch
                {
                    400 => (400, UiText.aDV()),
                    402 => (402, UiText.BIF()),
                    503 => (529, UiText.BHy()),
                    _ => (500, UiText.BHE())
                };
                bool? retryable = status switch
                {
                    529 => true,
                    400 or 402 => false,
                    _ => null
                };
                int? retryAfter = status == 529 ? 10 : null;
                await WriteStatusAsync(context, timer, status, label, detail, null, retryAfter, retryable);
                return;
            }

            // Code usage is recorded only after a successful upstream status.
            if (marked)
                chatEngine.RecordCodeUsage();
            string usageTag = marked
                ? UiText.CJ() + (trimNote == null ? UiText.Bp() : UiText.ZQ() + trimNote)
                : null;

            // For streamed replies, ReportFailureAsync gets the open response and the
            // client-facing model id, and this method does no logging of its own.
            if (stream)
            {
                await ReportFailureAsync(context, timer, response, modelId, usageTag);
                return;
            }

            JsonObject upstream = null;
            try
            {
                string text = await response.Content.ReadAsStringAsync(context.RequestAborted);
                // JSON that is not an object parses to null and leads to the 502 below.
                upstream = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
            }
            catch (OperationCanceledException)
            {
                AppendLog(BuildLogEntry(context, 499, timer.Elapsed.TotalMilliseconds, 0, 0, 0d, false, UiText.BHm()));
                return;
            }

            if (upstream == null)
            {
                await WriteStatusAsync(context, timer, 502, UiText.BHE(), UiText.BII(), null, null, null);
                return;
            }

            JsonObject converted = MessageConverter.ConvertResponse(upstream, modelId);
            context.Response.ContentType = UiText.BHN();
            await context.Response.WriteAsync(converted.ToJsonString(JsonOptions), context.RequestAborted);

            JsonNode usage = converted[UiText.acR()];
            // Cost falls back to 0 when the upstream object lacks it.
            double cost = upstream[UiText.aDQ()]?[UiText.aDr()]?.GetValue<double>() ?? 0d;
            // The first token count is the sum of two usage fields. All three fields are read
            // without null checks, so the converted usage must contain them.
            AppendLog(BuildLogEntry(context, 200, timer.Elapsed.TotalMilliseconds,
                usage[UiText.ack()].GetValue<int>() + usage[UiText.acl()].GetValue<int>(),
                usage[UiText.acM()].GetValue<int>(), cost, false, usageTag));
        }
    }
}
