/*
 * Helper members for the API host: they build log entries, read and rewrite chat-request JSON, and
 * answer the model listing and lookup endpoints. Incoming request bodies are inspected with
 * JsonNode, reduced by stripping sampling keys and selected nested fields, then re-serialized with
 * extra fields merged in. Usage figures are read back from the end of a response body. Kestrel
 * listening is chosen from the shared settings, which also gate the sampling defaults.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using Syrinix.Services;
using Syrinix.Services.Refine;
using System.Text.Json.Serialization;
using Syrinix.Services.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Syrinix.Services.Gateway
{
    internal sealed partial class ApiHost
    {
        /// <summary>
        /// Keys removed from the nested section object in InjectRequestFields before the request is
        /// re-serialized.
        /// </summary>
        private static readonly string[] FieldsToStrip = new string[] { Assets.UiText.aDs(), Assets.UiText.aDl(), Assets.UiText.aDT() };

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public string CodeToken
        {
            get { return _codeToken; }
        }

        public string CodeUrl
        {
            get { return _codeUrl; }
            private set { _codeUrl = value; }
        }

        /// <summary>
        /// Stamps the entry with local time, not UTC; a connection with no remote address is logged
        /// with the fallback string instead of null.
        /// </summary>
        private ApiLogEntry BuildLogEntry(HttpContext context, int statusCode, double seconds, int promptTokens = 0, int completionTokens = 0, double tokensPerSecond = 0d, bool streamed = false, string note = null)
        {
            return new ApiLogEntry(
                DateTime.Now,
                context.Connection.RemoteIpAddress?.ToString() ?? Assets.UiText.Bp(),
                context.Request.Method,
                (string)context.Request.Path,
                statusCode,
                seconds,
                promptTokens,
                completionTokens,
                tokensPerSecond,
                streamed,
                note);
        }

        /// <summary>
        /// Accepts a bare value or an object wrapping it under one key. A missing value succeeds
        /// with effort 0, true maps to 1 and false to 0, and a whole number from 0 to 5 is passed
        /// through Refiner.Clamp. For example, 3.0 is accepted, while 2.5, -1 or a string fails.
        /// </summary>
        private static bool TryParseEffort(JsonNode node, out int effort)
        {
            effort = 0;
            if (node is JsonObject obj)
            {
                node = obj[Assets.UiText.aDl()];
            }
            if (node == null)
            {
                return true;
            }
            if (node is not JsonValue value)
            {
                return false;
            }
            if (value.TryGetValue<bool>(out bool flag))
            {
                effort = flag ? 1 : 0;
                return true;
            }
            if (value.TryGetValue<double>(out double number) && number == Math.Floor(number) && number >= 0d && number <= 5d)
            {
                effort = Refiner.Clamp((int)number);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no passes a fixed string is returned. Otherwise the last pass's outcome is returned
        /// only when it is one of two accepted values, and any other outcome is replaced by a
        /// second fixed string.
        /// </summary>
        private static string ResolveOutcome(RefineLog log)
        {
            if (log.Passes.Count == 0)
            {
                return Assets.UiText.bP();
            }
            List<RefinePass> passes = log.Passes;
            RefinePass last = passes[passes.Count - 1];
            string outcome = last.Outcome;
            if (outcome != Assets.UiText.xv() && outcome != Assets.UiText.Xf())
            {
                return Assets.UiText.BP();
            }
            return last.Outcome;
        }

        private static JsonObject BuildRefineReport(RefineLog log)
        {
            // Seconds are rounded to two decimals, so 4.567 is reported as 4.57. Each pass is
            // converted through RefinePassToNode in order.
            return new JsonObject
            {
                [Assets.UiText.aDM()] = log.Requested,
                [Assets.UiText.aDm()] = log.Passes.Count,
                [Assets.UiText.aDN()] = log.Revisions,
                [Assets.UiText.aDn()] = log.FinalVersion,
                [Assets.UiText.aDH()] = Math.Round(log.Seconds, 2),
                [Assets.UiText.acJ()] = log.Tokens,
                [Assets.UiText.TZ()] = log.Note,
                [Assets.UiText.aDO()] = log.Draft,
                [Assets.UiText.aDl()] = new JsonArray(log.Passes.Select<RefinePass, JsonNode>(RefinePassToNode).ToArray())
            };
        }

        /// <summary>
        /// True only when none of the three request keys is set, no message in the array matches
        /// IsFailureMarked, and LinkedPages finds nothing in the given message's text. A message
        /// without text is searched as the fallback string.
        /// </summary>
        private static bool IsUnlinkedPage(JsonObject request, JsonObject message)
        {
            if (request[Assets.UiText.Kc()] == null && request[Assets.UiText.aDo()] == null && request[Assets.UiText.aDP()] == null)
            {
                if (!((JsonArray)request[Assets.UiText.iR()]).OfType<JsonObject>().Any(IsFailureMarked))
                {
                    return LinkedPages.Find(ReadText(message[Assets.UiText.aCM()]) ?? Assets.UiText.Bp()).Count == 0;
                }
            }
            return false;
        }

        /// <summary>A tool call or a tool result: the client is running its own tool loop.</summary>
        private static bool IsFailureMarked(JsonObject message)
        {
            // Matches either on the role-like string value or on the mere presence of the second
            // key, whatever its value.
            return AsStringValue(message[Assets.UiText.lp()]) == Assets.UiText.Kd() || message[Assets.UiText.aCs()] != null;
        }

        private static ChatTurn ParseChatTurn(JsonObject message)
        {
            // Missing fields become the fallback string, so a ChatTurn never carries null.
            return new ChatTurn(AsStringValue(message[Assets.UiText.lp()]) ?? Assets.UiText.Bp(), ReadText(message[Assets.UiText.aCM()]) ?? Assets.UiText.Bp());
        }

        private static bool IsModelPackPresent(ModelPack pack)
        {
            return pack.Present;
        }

        /// <summary>
        /// Only the first call whose function name matches is examined, and later calls are
        /// ignored. Returns null when the node is not an array or no call matches.
        /// </summary>
        private static (List<string>, bool)? ParseToolCall(JsonNode node)
        {
            if (node is not JsonArray calls)
            {
                return null;
            }
            foreach (JsonObject call in calls.OfType<JsonObject>())
            {
                JsonNode function = call[Assets.UiText.aCR()];
                if (AsStringValue(function?[Assets.UiText.tg()]) != Assets.UiText.aDp())
                {
                    continue;
                }
                // A string argument value is used as is, and any other JSON shape is serialized
                // back to text for the parser.
                string arguments = function?[Assets.UiText.aCr()] is JsonValue value && value.TryGetValue<string>(out string text)
                    ? text
                    : function?[Assets.UiText.aCr()]?.ToJsonString();
                // A call that matches but cannot be parsed still yields an empty list and false
                // rather than null, so callers can tell it apart from "no call".
                return WebSearchService.ParseToolCall(arguments) ?? (new List<string>(), false);
            }
            return null;
        }

        /// <summary>
        /// On malformed JSON or a non-object root the input is returned unchanged.
        /// </summary>
        private static string InjectRequestFields(string json, JsonObject extra)
        {
            JsonObject root;
            try
            {
                root = JsonNode.Parse(json) as JsonObject;
            }
            catch (JsonException)
            {
                return json;
            }
            if (root == null)
            {
                return json;
            }
            if (root[Assets.UiText.aDQ()] is JsonObject section)
            {
                foreach (string field in FieldsToStrip)
                {
                    section.Remove(field);
                }
            }
            if (extra != null)
            {
                foreach (var (key, value) in extra)
                {
                    // Each value is cloned because a JsonNode can belong to only one parent, so
                    // attaching the node held by extra would throw.
                    root[key] = value?.DeepClone();
                }
            }
            return root.ToJsonString(JsonOptions);
        }

        private static (int, int, double) ParseUsage(string text)
        {
            // Lines are scanned from the end so the last usage-bearing line wins. A line that
            // fails to parse or lacks the expected properties is skipped and the search goes on.
            // Returns zeros when nothing matches.
            foreach (string rawLine in text.Split('\n').Reverse())
            {
                string line = rawLine.Trim();
                if (line.StartsWith(Assets.UiText.aDq()))
                {
                    // Drops the six-character prefix so the remainder parses as plain JSON.
                    line = line.Substring(6);
                }
                if (line.Contains(Assets.UiText.aDR()))
                {
                    try
                    {
                        JsonElement root = JsonDocument.Parse(line).RootElement;
                        JsonElement usage = root.GetProperty(Assets.UiText.acR());
                        // The rate is optional and defaults to 0 when the section or its property
                        // is absent.
                        double rate = root.TryGetProperty(Assets.UiText.aDQ(), out JsonElement section) && section.TryGetProperty(Assets.UiText.aDr(), out JsonElement value)
                            ? value.GetDouble()
                            : 0d;
                        return (usage.GetProperty(Assets.UiText.aci()).GetInt32(), usage.GetProperty(Assets.UiText.acJ()).GetInt32(), rate);
                    }
                    catch
                    {
                    }
                }
            }
            return (0, 0, 0d);
        }

        private static bool IsMarked(HttpContext context)
        {
            // Only the key's presence counts; the stored value is ignored.
            return context.Items.ContainsKey(Assets.UiText.aDS());
        }

        private void ApplySamplingDefaults(JsonObject request)
        {
            // Client-supplied sampling keys are always removed, even when no defaults are applied
            // afterwards.
            foreach (string key in SamplingOptions.RequestKeys)
            {
                request.Remove(key);
            }
            if (_settings.Value.CodeSampling != Assets.UiText.Mg())
            {
                return;
            }
            // With the flag true the request receives 0.6 and 0.95; otherwise it receives 0.7 and
            // 0.8. The third key is set to 20 in both cases.
            bool enabled = request[Assets.UiText.aCW()] is JsonValue value && value.TryGetValue<bool>(out bool flag) && flag;
            request[Assets.UiText.aCZ()] = enabled ? 0.6 : 0.7;
            request[Assets.UiText.aCz()] = enabled ? 0.95 : 0.8;
            request[Assets.UiText.acA()] = 20;
        }

        private void ConfigureKestrel(KestrelServerOptions options)
        {
            // 64 × 1024 × 1024 = 67,108,864 bytes.
            options.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
            // LAN mode binds every interface on the configured port, and otherwise only loopback
            // is bound.
            if (_settings.Value.ApiLan)
            {
                options.ListenAnyIP(_settings.Value.ApiPort);
                return;
            }
            options.ListenLocalhost(_settings.Value.ApiPort);
        }

        private IResult ListModels(HttpContext ctx)
        {
            // The request is logged as a 200 with zero duration before the list is built.
            AppendLog(BuildLogEntry(ctx, 200, 0d));
            List<object> models = _models.Packs
                .Where(IsModelPackPresent)
                .Select<ModelPack, object>(DescribeModel)
                .ToList();
            // The embedding model is listed only when present, and its readiness flag reflects the
            // engine's state at the moment of the call.
            if (_models.Embedding.Present)
            {
                models.Add(new ModelTuple<string, string, int, string, string, string, int, bool>(
                    ModelCatalog.Embedding.Id,
                    Assets.UiText.acP(),
                    1760000000,
                    Assets.UiText.al(),
                    ModelCatalog.Embedding.Name,
                    Assets.UiText.aDt(),
                    2560,
                    _engine.IsReady));
            }
            return Results.Json(new DocumentsPayload<string, List<object>>(Assets.UiText.Ee(), models));
        }

        private object DescribeModel(ModelPack pack)
        {
            return DescribeModel(pack.Info);
        }

        private IResult GetModel(string id)
        {
            // An unknown id yields a 404 whose message places the id between two fixed strings.
            ModelInfo info = ModelCatalog.FindApi(id);
            if (info is null)
            {
                return Results.Json(
                    new Envelope<ErrorDetail<string, string, string>>(
                        new ErrorDetail<string, string, string>(Assets.UiText.aDU() + id + Assets.UiText.aDu(), Assets.UiText.aDV(), Assets.UiText.aDv())),
                    statusCode: 404);
            }
            return Results.Json(DescribeModel(info));
        }

        private Task HandleEnableAsync(HttpContext context)
        {
            // Enable and disable share ForwardChatAsync and differ only in the flag and the label
            // passed.
            return ForwardChatAsync(context, true, Assets.UiText.aDW());
        }

        private Task HandleDisableAsync(HttpContext context)
        {
            return ForwardChatAsync(context, false, Assets.UiText.aDw());
        }

        internal static JsonObject BuildRequestBody(string text, bool flag = false)
        {
            // Builds a single-message request: the message's text goes under one key, the other
            // key holds a fixed value, and the flag is stored at the top level.
            JsonNode message = new JsonObject
            {
                [Assets.UiText.cv()] = Assets.UiText.gz(),
                [Assets.UiText.gz()] = text
            };
            return new JsonObject
            {
                [Assets.UiText.aCM()] = new JsonArray(message),
                [Assets.UiText.aDy()] = flag
            };
        }
    }
}
