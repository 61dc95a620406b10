/*
 * Builds OpenAI-style chat request bodies from chat turns, posts them to the engine and turns its
 * streamed "data: " lines into StreamEvent values. ChatBody assembles the JSON and StreamBodyAsync
 * sends it, yielding one parsed event per data line until "[DONE]" or the end of the stream.
 * Connection and HTTP-status failures come back as a single error event rather than an exception.
 * CompleteAsync and CompleteAuxAsync drain that stream into a finished reply, and separate
 * requests count prompt tokens and fetch embeddings. Every request goes through the engine host's
 * shared HTTP client and base URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syrinix.Services;

/// <summary>
/// OpenAI-compatible streaming chat against the local engine.
/// </summary>
public sealed class EngineClient
{
    /// <summary>The finish reason of a reply cut off at its token limit (see <see cref="Completion.CutOff"/>).</summary>
    public const string StopLength = "length";

    /// <summary>
    /// The host supplies the model, base URL, HTTP client, readiness flag and vision token limit
    /// used by every request here.
    /// </summary>
    private readonly EngineHost host;

    public EngineClient(EngineHost engine) { host = engine; }

    /// <summary>
    /// ChatBody runs at call time, but nothing is sent until the returned sequence is enumerated,
    /// because StreamBodyAsync is an async iterator.
    /// </summary>
    public IAsyncEnumerable<StreamEvent> StreamChatAsync(IEnumerable<ChatTurn> messages,
        bool thinking, string effort, int maxTokens, CancellationToken ct, bool aux = false,
        JsonObject responseFormat = null, SamplingOptions sampling = null, JsonArray tools = null,
        bool plain = false)
        => StreamBodyAsync(ChatBody(messages, thinking, effort, maxTokens, aux,
            responseFormat, sampling, tools, plain), ct);

    /// <summary>The request body StreamChatAsync would send.</summary>
    public JsonObject ChatBody(IEnumerable<ChatTurn> messages, bool thinking, string effort,
        int maxTokens, bool aux = false, JsonObject responseFormat = null,
        SamplingOptions sampling = null, JsonArray tools = null, bool plain = false)
    {
        // Turns are serialized with ToJson(true), while CountTokensAsync uses ToJson(false), so
        // the two bodies need not carry the same message content.
        var body = new JsonObject
        {
            ["model"] = host.Model.Id,
            ["messages"] = new JsonArray(messages.Select(d => (JsonNode)d.ToJson(true)).ToArray()),
            ["stream"] = true,
            ["max_tokens"] = maxTokens,
            ["enable_thinking"] = thinking,
            ["thinking_effort"] = ModelCatalog.EngineEffort(host.Model, effort),
        };
        // response_format and tools are deep-cloned because a JsonNode can have only one parent,
        // and attaching the caller's node directly would throw if it already belongs to another
        // object.
        if (responseFormat != null)
            body["response_format"] = responseFormat.DeepClone();
        if (tools != null)
            body["tools"] = tools.DeepClone();
        // Aux passes set only random_seed and skip both sampling and Identity, even when sampling
        // is given. A plain pass gets sampling but no Identity.
        if (aux)
            body["random_seed"] = true;
        else
        {
            // A null sampling adds no sampling fields at all.
            sampling?.Apply(body, thinking);
            if (!plain)
                Identity.Apply(body);
        }

        return body;
    }

    // ── Streaming ───────────────────────────────────────────────────────────

    public async IAsyncEnumerable<StreamEvent> StreamBodyAsync(JsonObject body,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Streaming is forced on in the caller's own object, because the reader below only
        // understands "data: " lines.
        body["stream"] = true;
        using var http = new HttpRequestMessage(HttpMethod.Post, host.BaseUrl + "/v1/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };

        HttpResponseMessage resp;
        // The failure text is stored and yielded after the try, since C# does not allow yield
        // return inside a catch block.
        string preError = null;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so lines can be read as the engine
            // produces them instead of after the whole body is buffered. Only HttpRequestException
            // is caught, so cancellation propagates to the consumer.
            resp = await host.Http.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException e) { resp = null; preError = "Cannot reach engine: " + e.Message; }

        if (preError != null)
        {
            yield return new StreamEvent { Error = preError };
            yield break;
        }
        using (resp)
        {
            // On a non-success status the body is read in full and reduced by ErrorText to a
            // message and code, then one error event carrying the HTTP status ends the stream.
            if (!resp.IsSuccessStatusCode)
            {
                var errorBody = await resp.Content.ReadAsStringAsync(ct);
                var (msg, code) = ErrorText(errorBody, resp);
                yield return new StreamEvent { Error = msg, ErrorCode = code, Status = (int)resp.StatusCode };
                yield break;
            }
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // ReadLineAsync returns null at end of stream, so the loop also ends when no "[DONE]"
            // marker arrives.
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // Blank separators and non-data fields are skipped. Substring(6) strips the
                // six-character "data: " prefix, so "data: {...}" becomes "{...}".
                if (!line.StartsWith("data: ")) continue;
                var data = line.Substring(6);
                if (data == "[DONE]") yield break;
                // A malformed payload makes JsonDocument.Parse throw JsonException to whoever is
                // enumerating. CompleteAsync catches that, but CompleteAuxAsync does not.
                yield return ParseEvent(JsonDocument.Parse(data).RootElement);
            }
        }
    }

    /// <summary>Second model pass. No reasoning kept.</summary>
    public async Task<string> CompleteAuxAsync(IEnumerable<ChatTurn> messages,
        bool thinking, string effort, int maxTokens, CancellationToken ct)
    {
        // Only content deltas are kept, and reasoning, tokens and timings are dropped. An error
        // event becomes an InvalidOperationException.
        var text = new StringBuilder();
        await foreach (var ev in StreamChatAsync(messages, thinking, effort, maxTokens, ct, aux: true))
        {
            if (ev.Error != null) throw new InvalidOperationException(ev.Error);
            if (ev.Content is { Length: > 0 } c) text.Append(c);
        }
        return text.ToString();
    }

    /// <summary>
    /// Run one completion to the end, gathering its full text.
    /// </summary>
    public async Task<Completion> CompleteAsync(IEnumerable<ChatTurn> messages,
        bool thinking, string effort, int maxTokens, CancellationToken ct,
        JsonObject responseFormat = null,
        Action<string> onText = null, Action<int> onTokens = null, Action onEvent = null)
    {
        var content = new StringBuilder();
        var reasoning = new StringBuilder();
        string finish = null, error = null, errorCode = null;
        Timings stats = null;
        var engineTokens = 0;

        try
        {
            // With plain set and sampling null, this request carries neither sampling fields nor
            // Identity.
            await foreach (var ev in StreamChatAsync(messages, thinking, effort, maxTokens,
                ct, aux: false, responseFormat: responseFormat, sampling: null, tools: null,
                plain: true))
            {
                // onEvent fires for every event, including an error event, before the event is
                // inspected.
                onEvent?.Invoke();
                // The first error stops reading, and any content gathered before it is still
                // returned.
                if (ev.Error != null) { error = ev.Error; errorCode = ev.ErrorCode; break; }
                if (ev.Reasoning is { Length: > 0 } r) reasoning.Append(r);
                if (ev.Content is { Length: > 0 } c)
                {
                    content.Append(c);
                    // onText receives the whole text so far, not the delta. For example, deltas
                    // "Hel" then "lo" produce "Hel" and then "Hello".
                    onText?.Invoke(content.ToString());
                }
                // engineTokens tracks the latest running count. For finish and stats, the last
                // non-null value wins.
                if (ev.Tokens is int t) { engineTokens = t; onTokens?.Invoke(t); }
                if (ev.Finish != null) finish = ev.Finish;
                if (ev.Stats != null) stats = ev.Stats;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        {
            // Connection, read and malformed-JSON failures become the completion's error text
            // instead of an exception, while cancellation is rethrown by the catch above.
            error = "Cannot reach engine: " + ex.Message;
        }

        // The final timings may count more predicted tokens than the last usage report. For
        // example, usage 120 and predicted_n 128 give 128.
        if (stats != null) engineTokens = Math.Max(engineTokens, stats.Tokens);

        return new Completion(content.ToString(), reasoning.ToString(), finish,
            stats, error, errorCode, engineTokens);
    }

    /// <summary>
    /// Turns one parsed data payload into an event. An error payload ends parsing early, and all
    /// other fields stay null when absent.
    /// </summary>
    private static StreamEvent ParseEvent(JsonElement root)
    {
        if (root.TryGetProperty("error", out var err))
        {
            // An error object yields its message and code, while any other error value is used
            // whole via ToString. Calling ToString on the code keeps numeric codes as text.
            var isObj = err.ValueKind == JsonValueKind.Object;
            var msg = isObj && err.TryGetProperty("message", out var m) ? m.GetString() : err.ToString();
            var code = isObj && err.TryGetProperty("code", out var c) ? c.ToString() : null;
            return new StreamEvent { Error = msg, ErrorCode = code };
        }

        string content = null, reasoning = null, finish = null;
        List<ToolCall> toolCalls = null;
        int? tokens = null, promptTokens = null, cached = null, prefill = null;
        double? tps = null;
        Timings stats = null;

        // Only the first choice is read, and any further choices are ignored.
        if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
        {
            var choice = choices[0];
            if (choice.TryGetProperty("delta", out var delta))
            {
                if (delta.TryGetProperty("content", out var ct) && ct.ValueKind == JsonValueKind.String)
                    content = ct.GetString();
                if (delta.TryGetProperty("reasoning_content", out var rt) && rt.ValueKind == JsonValueKind.String)
                    reasoning = rt.GetString();
                // Tool-call entries without function.name are skipped. String arguments are used
                // as given, other JSON as raw text, and missing or null arguments become "{}".
                if (delta.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
                    foreach (var tc in tcs.EnumerateArray())
                        if (tc.TryGetProperty("function", out var fn)
                            && fn.TryGetProperty("name", out var nm))
                            (toolCalls ??= []).Add(new ToolCall(nm.GetString() ?? "",
                                fn.TryGetProperty("arguments", out var ar)
                                    ? (ar.ValueKind == JsonValueKind.String ? ar.GetString() ?? "{}" : ar.GetRawText())
                                    : "{}"));
            }
            if (choice.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
                finish = fr.GetString();
        }

        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            // On context_length_exceeded, PromptTokens takes prompt_tokens and the CachedTokens
            // slot carries context_length.
            if (usage.TryGetProperty("error_code", out var ec)
                && ec.GetString() == "context_length_exceeded")
            {
                promptTokens = IntProp(usage, "prompt_tokens");
                cached = IntProp(usage, "context_length");
            }
            if (usage.TryGetProperty("completion_tokens", out var ct) && ct.ValueKind == JsonValueKind.Number)
                tokens = ct.GetInt32();
            if (usage.TryGetProperty("tokens_per_second", out var tp) && tp.ValueKind == JsonValueKind.Number)
                tps = tp.GetDouble();
            // The engine has read the whole prompt once it reports tokens for it.
            prefill = IntProp(usage, "prompt_tokens");
        }


        // Missing timing fields default to 0. The cached-token count prefers cache_n over
        // cached_tokens.
        if (root.TryGetProperty("timings", out var t) && t.ValueKind == JsonValueKind.Object)
            stats = new Timings
            {
                PromptTokens = IntProp(t, "prompt_tokens") ?? 0,
                PromptMs = Dbl(t, "prompt_ms") ?? 0,
                Tokens = IntProp(t, "predicted_n") ?? 0,
                DecodeMs = Dbl(t, "predicted_ms") ?? 0,
                TokensPerSecond = Dbl(t, "predicted_per_second") ?? 0,
                TokensPerPass = Dbl(t, "predicted_per_pass") ?? 0,
                Passes = IntProp(t, "predicted_passes") ?? 0,
                DroppedMessages = IntProp(t, "n_messages_dropped") ?? 0,
                CachedTokens = IntProp(t, "cache_n") ?? IntProp(t, "cached_tokens") ?? 0,
            };

        // DecodeMs is null unless both count and rate are positive. For example, 50 tokens at 25
        // tokens per second give 2000 ms. PrefillDone and PrefillTotal both take prompt_tokens.
        return new StreamEvent
        {
            Content = content,
            Reasoning = reasoning,
            Tokens = tokens,
            // The decode time so far, from the running token count and rate.
            DecodeMs = tokens > 0 && tps > 0 ? tokens * 1000.0 / tps : null,
            PrefillDone = prefill,
            PrefillTotal = prefill,
            PromptTokens = promptTokens,
            CachedTokens = cached,
            Finish = finish,
            Stats = stats,
            ToolCalls = toolCalls,
        };
    }

    /// <summary>
    /// The number is read as a double and cast, so 12.9 becomes 12, and a missing or non-number
    /// property gives null.
    /// </summary>
    private static int? IntProp(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : null;

    private static double? Dbl(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    // ── Embeddings ──────────────────────────────────────────────────────────

    /// <summary>
    /// Embed a batch.
    /// </summary>
    public async Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, bool query, CancellationToken ct)
    {
        // The task field distinguishes query from document embeddings. float32le asks for each
        // vector as a base64 string of packed 32-bit floats.
        var body = new JsonObject
        {
            ["input"] = new JsonArray(texts.Select(d => (JsonNode)d).ToArray()),
            ["task"] = query ? "query" : "document",
            ["format"] = "float32le",
        };

        using var resp = await host.Http.PostAsync(host.BaseUrl + "/v1/embeddings",
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        // An error status throws with the message extracted by ErrorText.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorText(json, resp).Item1);

        var data = JsonDocument.Parse(json).RootElement.GetProperty("data");
        // The result is sized by the input count and filled by each item's index, so out-of-order
        // items land in place and any index not returned stays null.
        var result = new float[texts.Count][];
        foreach (var item in data.EnumerateArray())
        {
            var bytes = Convert.FromBase64String(item.GetProperty("embedding").GetString()!);
            // Four bytes go to each float, so 3072 decoded bytes give 768 floats, copied straight
            // into the float array.
            var vec = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, vec, 0, bytes.Length);
            result[item.GetProperty("index").GetInt32()] = vec;
        }
        return result;
    }

    /// <summary>Prompt token count for the current messages. Null when unknown.</summary>
    public async Task<int?> CountTokensAsync(IEnumerable<ChatTurn> messages, bool thinking, CancellationToken ct)
    {
        // If the engine isn't ready, null is returned without sending a request.
        if (!host.IsReady) return null;
        var msgs = messages.ToList();
        // Image tokens are estimated locally and added to whatever count the endpoint returns.
        var images = msgs.Sum(EstimateImageTokens);
        var body = new JsonObject
        {
            ["messages"] = new JsonArray(msgs.Select(d => (JsonNode)d.ToJson(false)).ToArray()),
            ["enable_thinking"] = thinking,
        };
        // Identity is applied as in default chat bodies, so the count matches non-plain, non-aux
        // requests.
        Identity.Apply(body);
        try
        {
            using var resp = await host.Http.PostAsync(host.BaseUrl + "/v1/apply-template",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
            if (!resp.IsSuccessStatusCode) return null;
            var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // totalTokens is preferred. Otherwise tokens counts as an array length or a number,
            // and the bare catch turns any failure, cancellation included, into null.
            if (doc.RootElement.TryGetProperty("totalTokens", out var tt))
                return tt.GetInt32() + images;
            if (doc.RootElement.TryGetProperty("tokens", out var t))
                return t.ValueKind == JsonValueKind.Array ? t.GetArrayLength() + images : t.GetInt32() + images;
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A turn with null Images contributes 0, and otherwise its images' estimates are summed.
    /// </summary>
    private int EstimateImageTokens(ChatTurn m) => m.Images?.Sum(EstimateImageTokens) ?? 0;

    /// <summary>
    /// Each image is estimated by ImageStore, with the host's VisionMaxTokens passed along.
    /// </summary>
    private int EstimateImageTokens(ImageAttachment img) => ImageStore.Tokens(img, host.VisionMaxTokens);

    // ── Errors ──────────────────────────────────────────────────────────────

    public static (string Message, string Code) ErrorText(string body, HttpResponseMessage resp)
    {
        // The body must be JSON with an "error" member. A missing or null message falls back to
        // the whole body, and any parse or lookup failure yields "Engine returned <status>:
        // <body>" with a null code.
        try
        {
            var err = JsonDocument.Parse(body).RootElement.GetProperty("error");
            var msg = err.TryGetProperty("message", out var m) ? m.GetString() : body;
            return (msg ?? body, err.TryGetProperty("code", out var c) ? c.ToString() : null);
        }
        catch
        {
            return ($"Engine returned {(int)resp.StatusCode}: {body}", null);
        }
    }
}
