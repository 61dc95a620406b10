/*
 * Converts JSON chat payloads between two message shapes, reading every key and fixed string from
 * Assets.UiText accessors. BuildRequest walks an incoming request and builds a new request object.
 * ConvertResponse converts a whole reply back into the first shape, and StreamEventWriter does the
 * same for a reply that arrives as a series of streamed chunks. TrimOversizedContent parses a
 * limit error text and rewrites the request in place, either lowering aCu() or shortening Kd()
 * messages. StreamEventWriter holds per-stream state, so ConvertChunk is called for each chunk in
 * arrival order and Finish is called at the end.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syrinix.Services.Gateway;

internal static class MessageConverter
{
    public const string FixedToken = "5090ai";
    /// <summary>
    /// TrimOversizedContent runs int.Parse on groups 1 and 2 of this pattern, so those groups must
    /// capture plain digit strings or a FormatException or OverflowException escapes.
    /// </summary>
    private static readonly Regex InputLimitPattern = new(Assets.UiText.acr());
    /// <summary>
    /// TrimOversizedContent parses groups 1 and 3 of this pattern as integers, and group 2 is never
    /// read.
    /// </summary>
    private static readonly Regex ContextLimitPattern = new(Assets.UiText.acS());
    /// <summary>
    /// Output-token floor. If a context error leaves at least this many tokens free, only aCu() is
    /// lowered. Otherwise the messages are trimmed until this many would be free, and the
    /// input-limit path adds it to the excess.
    /// </summary>
    private const int MinOutputTokens = 4096;
    /// <summary>
    /// A string is cut only when it is longer than this, and a cut never leaves fewer than this
    /// many characters. TrimMessages also uses this value, multiplied by charsPerToken, as the
    /// credit for each replaced aCK() part.
    /// </summary>
    private const int MinKeptLength = 1500;

    /// <summary>
    /// Returns text only for a JsonValue that holds a string. Missing nodes, numbers, booleans,
    /// objects and arrays all give null, so callers treat an absent field and a wrongly typed field
    /// the same way.
    /// </summary>
    private static string? GetString(JsonNode? node)
        => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// A string is returned unchanged. For an array, object elements are kept when their cv() is
    /// absent or not a string, or equals gz(). Their gz() values (Bp() when missing) are joined
    /// with Ym() after empty ones are dropped. For example, [{cv:gz(), gz:"a"}, {cv:"x", gz:"b"},
    /// {gz:"c"}] gives "a" + Ym() + "c". Any other node yields Bp().
    /// </summary>
    private static string FlattenText(JsonNode? node)
        => node switch
        {
            JsonValue value when value.TryGetValue(out string? text) => text,
            JsonArray array => string.Join(Assets.UiText.Ym(), array.OfType<JsonObject>()
                .Where(static part => GetString(part[Assets.UiText.cv()]) is not { } type || type == Assets.UiText.gz())
                .Select(static part => GetString(part[Assets.UiText.gz()]) ?? Assets.UiText.Bp())
                .Where(static text => text.Length > 0)),
            _ => Assets.UiText.Bp(),
        };

    /// <summary>
    /// Returns null, which makes ConvertParts drop the part, when aCg() is not an object or its
    /// cv() matches neither aCH() nor aCh().
    /// </summary>
    private static JsonObject? ConvertImagePart(JsonObject part)
    {
        if (part[Assets.UiText.aCg()] is not JsonObject source)
            return null;

        var sourceType = GetString(source[Assets.UiText.cv()]);
        // For aCH(), the url is aCI() + (aCi() value or aCJ()) + aCj() + the Gg() value; a missing
        // Gg() adds nothing because concatenating null yields no text. For aCh(), the url is the
        // aCh() string itself.
        string? url = sourceType == Assets.UiText.aCH()
            ? Assets.UiText.aCI() + (GetString(source[Assets.UiText.aCi()]) ?? Assets.UiText.aCJ()) + Assets.UiText.aCj() + GetString(source[Assets.UiText.Gg()])
            : sourceType == Assets.UiText.aCh()
                ? GetString(source[Assets.UiText.aCh()])
                : null;

        if (url is null)
            return null;
        // The output part has cv() set to aCK() and nests the url under aCh() inside an aCK()
        // object.
        return new JsonObject
        {
            [Assets.UiText.cv()] = Assets.UiText.aCK(),
            [Assets.UiText.aCK()] = new JsonObject { [Assets.UiText.aCh()] = url },
        };
    }

    /// <summary>
    /// Builds a new object and never mutates the input request. It throws RequestFormatException
    /// when iR() is missing or empty, when an entry is not an object, when its content is neither a
    /// string nor an array, or when its role is not recognised. Output entries keep input order,
    /// preceded by an optional aN() entry.
    /// </summary>
    public static JsonObject BuildRequest(JsonObject request, bool allowReasoning)
    {
        var messages = request[Assets.UiText.iR()] as JsonArray;
        if (messages is null || messages.Count == 0)
            throw new RequestFormatException(Assets.UiText.aCl());

        JsonArray converted = [];
        // The aN() field is flattened with FlattenText and emitted only when it is not
        // whitespace-only; the stored text is not trimmed.
        var systemText = FlattenText(request[Assets.UiText.aN()]);
        if (systemText.Trim().Length > 0)
            converted.Add(new JsonObject { [Assets.UiText.lp()] = Assets.UiText.aN(), [Assets.UiText.aCM()] = systemText });

        foreach (var node in messages)
        {
            if (node is not JsonObject message)
                throw new RequestFormatException(Assets.UiText.aCm());

            var role = GetString(message[Assets.UiText.lp()]);
            // A string content becomes a single gz() part. For an array, non-object elements are
            // silently dropped. Any other content, including a missing one, throws, and a null
            // role adds nothing to the message text.
            List<JsonObject> parts = message[Assets.UiText.aCM()] switch
            {
                JsonValue value when value.TryGetValue(out string? text) =>
                    [new JsonObject { [Assets.UiText.cv()] = Assets.UiText.gz(), [Assets.UiText.gz()] = text }],
                JsonArray array => [.. array.OfType<JsonObject>()],
                _ => throw new RequestFormatException(Assets.UiText.aCN() + role + Assets.UiText.aCn()),
            };

            // Entries with role Io() or aN() are both re-emitted with role Io(). Every arc() part
            // is emitted first as its own Kd() entry, and the remaining parts follow as one entry.
            // A message that interleaves both kinds is therefore reordered.
            if (role == Assets.UiText.Io() || role == Assets.UiText.aN())
            {
                foreach (var toolResult in parts.Where(static part => GetString(part[Assets.UiText.cv()]) == Assets.UiText.arc()))
                {
                    // A string result becomes one gz() part and an array goes through
                    // ConvertParts. Anything else gives an empty list, which is later written as
                    // Bp().
                    List<JsonNode> resultParts = toolResult[Assets.UiText.aCM()] switch
                    {
                        JsonValue value when value.TryGetValue(out string? text) =>
                        [
                            new JsonObject { [Assets.UiText.cv()] = Assets.UiText.gz(), [Assets.UiText.gz()] = text },
                        ],
                        JsonArray array => ConvertParts(array.OfType<JsonObject>()),
                        _ => [],
                    };
                    // Only a JSON boolean true counts as the error flag. In that case an aCo()
                    // text part is placed first, so Collapse still joins it with the result text
                    // into one string.
                    if (toolResult[Assets.UiText.aCO()] is JsonValue errorFlag && errorFlag.TryGetValue(out bool isError) && isError)
                        resultParts.Insert(0, new JsonObject { [Assets.UiText.cv()] = Assets.UiText.gz(), [Assets.UiText.gz()] = Assets.UiText.aCo() });
                    converted.Add(new JsonObject { [Assets.UiText.lp()] = Assets.UiText.Kd(), [Assets.UiText.aCP()] = GetString(toolResult[Assets.UiText.aCp()]) ?? Assets.UiText.Bp(), [Assets.UiText.aCM()] = resultParts.Count == 0 ? Assets.UiText.Bp() : Collapse(resultParts) });
                }

                // When every remaining part is dropped, for example only unsupported part types
                // are left, no Io() entry is added for this message.
                var otherParts = ConvertParts(parts.Where(static part => GetString(part[Assets.UiText.cv()]) != Assets.UiText.arc()));
                if (otherParts.Count > 0)
                    converted.Add(new JsonObject { [Assets.UiText.lp()] = Assets.UiText.Io(), [Assets.UiText.aCM()] = Collapse(otherParts) });
                continue;
            }

            // All gz() parts are concatenated without a separator, and so are all aCQ() parts.
            // Each aCq() part becomes one aCR() call. Other part types, including images, are
            // dropped for this role.
            if (role == Assets.UiText.JJ())
            {
                var text = new StringBuilder();
                var thinking = new StringBuilder();
                JsonArray toolCalls = [];
                foreach (var part in parts)
                {
                    var partType = GetString(part[Assets.UiText.cv()]);
                    if (partType == Assets.UiText.gz())
                        text.Append(GetString(part[Assets.UiText.gz()]));
                    else if (partType == Assets.UiText.aCQ())
                        thinking.Append(GetString(part[Assets.UiText.aCQ()]));
                    else if (partType == Assets.UiText.aCq())
                    {
                        // A missing or non-object input becomes an empty object. DeepClone is
                        // required because System.Text.Json throws when a node that already has a
                        // parent is added to another container.
                        var input = part[Assets.UiText.cV()] as JsonObject;
                        toolCalls.Add(new JsonObject
                        {
                            [Assets.UiText.Ed()] = GetString(part[Assets.UiText.Ed()]) ?? Assets.UiText.Bp(),
                            [Assets.UiText.cv()] = Assets.UiText.aCR(),
                            [Assets.UiText.aCR()] = new JsonObject
                            {
                                [Assets.UiText.tg()] = GetString(part[Assets.UiText.tg()]) ?? Assets.UiText.Bp(),
                                [Assets.UiText.aCr()] = input?.DeepClone() ?? new JsonObject(),
                            },
                        });
                    }
                }

                // The content is always written as a string, even an empty one, while aCS() and
                // aCs() are added only when non-empty.
                var assistantMessage = new JsonObject
                {
                    [Assets.UiText.lp()] = Assets.UiText.JJ(),
                    [Assets.UiText.aCM()] = text.ToString(),
                };
                if (thinking.Length > 0)
                    assistantMessage[Assets.UiText.aCS()] = thinking.ToString();
                if (toolCalls.Count > 0)
                    assistantMessage[Assets.UiText.aCs()] = toolCalls;
                converted.Add(assistantMessage);
                continue;
            }

            // Any other role, including a missing one, ends the whole conversion with an exception
            // rather than skipping the message.
            throw new RequestFormatException(Assets.UiText.aCT() + role + Assets.UiText.abM());
        }

        var result = new JsonObject { [Assets.UiText.iR()] = converted };
        // A tool is kept only when aCt() is an object and tg() is a non-empty string; other tools
        // are skipped silently. When none survive, Kc() is left out entirely.
        if (request[Assets.UiText.Kc()] is JsonArray tools)
        {
            JsonArray convertedTools = [];
            foreach (var tool in tools.OfType<JsonObject>())
            {
                if (tool[Assets.UiText.aCt()] is not JsonObject schema)
                    continue;
                var name = GetString(tool[Assets.UiText.tg()]);
                if (name is null || name.Length == 0)
                    continue;
                var function = new JsonObject { [Assets.UiText.tg()] = name };
                var description = GetString(tool[Assets.UiText.tu()]);
                if (description is not null)
                    function[Assets.UiText.tu()] = description;
                // The schema is cloned so that the node stays attached to the input request and
                // can also be placed in the new tree.
                function[Assets.UiText.aCU()] = schema.DeepClone();
                convertedTools.Add(new JsonObject { [Assets.UiText.cv()] = Assets.UiText.aCR(), [Assets.UiText.aCR()] = function });
            }
            if (convertedTools.Count > 0)
                result[Assets.UiText.Kc()] = convertedTools;
        }

        // Only a value readable as an int is used. A string, a fraction or an overflowing number
        // is ignored, while zero or a negative value throws.
        if (request[Assets.UiText.aCu()] is JsonValue maxTokensValue && maxTokensValue.TryGetValue(out int maxTokens))
        {
            if (maxTokens < 1)
                throw new RequestFormatException(Assets.UiText.aCV());
            result[Assets.UiText.aCu()] = maxTokens;
        }

        // A non-empty aCv() array is copied under a different key, HR(). An empty array or a
        // non-array value is dropped.
        if (request[Assets.UiText.aCv()] is JsonArray stopSequences && stopSequences.Count > 0)
            result[Assets.UiText.HR()] = stopSequences.DeepClone();

        var thinkingType = request[Assets.UiText.aCQ()] is JsonObject thinkingConfig ? GetString(thinkingConfig[Assets.UiText.cv()]) : null;
        // This flag is always written. It is true only when the caller allows it and the aCQ()
        // object's cv() is aCw() or aCX().
        result[Assets.UiText.aCW()] = allowReasoning && (thinkingType == Assets.UiText.aCw() || thinkingType == Assets.UiText.aCX());

        var outputConfig = request[Assets.UiText.aCx()] as JsonObject;
        // When an aCx() object exists, only its aCY() is read and a top-level aCY() is ignored,
        // even if the nested one is missing.
        var effort = outputConfig is not null ? GetString(outputConfig[Assets.UiText.aCY()]) : GetString(request[Assets.UiText.aCY()]);
        // Only the values LW() and Lx() are forwarded, under aCy(); any other value is dropped.
        if (effort == Assets.UiText.LW() || effort == Assets.UiText.Lx())
            result[Assets.UiText.aCy()] = effort;

        // Each of these three keys is copied verbatim only when it holds a scalar JsonValue.
        // Objects and arrays under these keys are ignored.
        foreach (var key in new[] { Assets.UiText.aCZ(), Assets.UiText.aCz(), Assets.UiText.acA() })
            if (request[key] is JsonValue value)
                result[key] = value.DeepClone();

        result[Assets.UiText.aca()] = false;
        result[Assets.UiText.acB()] = true;
        return result;
    }

    /// <summary>
    /// Builds new nodes without changing the input parts. A gz() part is copied with a Bp()
    /// fallback, and a dQ() part goes through ConvertImagePart and is dropped when that returns
    /// null. An aCk() part becomes a gz() part holding its source's Gg() text when the source cv()
    /// is gz(). Any other part type is skipped.
    /// </summary>
    private static List<JsonNode> ConvertParts(IEnumerable<JsonObject> parts)
    {
        var converted = new List<JsonNode>();
        foreach (var part in parts)
        {
            var partType = GetString(part[Assets.UiText.cv()]);
            if (partType == Assets.UiText.gz())
            {
                converted.Add(new JsonObject { [Assets.UiText.cv()] = Assets.UiText.gz(), [Assets.UiText.gz()] = GetString(part[Assets.UiText.gz()]) ?? Assets.UiText.Bp() });
            }
            else if (partType == Assets.UiText.dQ())
            {
                if (ConvertImagePart(part) is { } image)
                    converted.Add(image);
            }
            else if (partType == Assets.UiText.aCk())
            {
                var source = part[Assets.UiText.aCg()] as JsonObject;
                var documentText = GetString(source?[Assets.UiText.cv()]) == Assets.UiText.gz() ? GetString(source![Assets.UiText.Gg()]) : null;
                // A missing source, or a source of any other cv(), produces the aCL() text instead
                // of dropping the part.
                converted.Add(new JsonObject { [Assets.UiText.cv()] = Assets.UiText.gz(), [Assets.UiText.gz()] = documentText ?? Assets.UiText.aCL() });
            }
        }
        return converted;
    }

    /// <summary>
    /// When every part's cv() is gz(), their gz() values are concatenated into one string value, so
    /// ["ab","cd"] becomes "abcd". If any other part is present, all nodes are wrapped in an array.
    /// Callers never pass an empty list: one checks Count == 0 and the other checks Count &gt; 0.
    /// </summary>
    private static JsonNode Collapse(List<JsonNode> parts)
        => parts.All(static part => GetString(part[Assets.UiText.cv()]) == Assets.UiText.gz())
            ? JsonValue.Create(string.Concat(parts.Select(static part => GetString(part[Assets.UiText.gz()]))))!
            : new JsonArray(parts.ToArray());

    /// <summary>
    /// Tries the context pattern first and then the input pattern, and mutates the request in
    /// place. It returns a notice string, or null when neither pattern matches or nothing could be
    /// trimmed.
    /// </summary>
    public static string? TrimOversizedContent(JsonObject request, string error)
    {
        var contextMatch = ContextLimitPattern.Match(error);
        if (contextMatch.Success)
        {
            var inputTokens = int.Parse(contextMatch.Groups[1].Value);
            var contextLimit = int.Parse(contextMatch.Groups[3].Value);
            // For example, with input 120000 and limit 128000, available is 7992, which is at
            // least 4096, so only aCu() is lowered. With input 126000, available is 1992, and
            // 126000 - (128000 - 4096 - 8) = 2104 tokens must be removed.
            int available = contextLimit - inputTokens - 8;
            if (available >= MinOutputTokens)
            {
                request[Assets.UiText.aCu()] = available;
                return $"{Assets.UiText.acb()}{available.ToString(Assets.UiText.bE())}{Assets.UiText.acC()}";
            }
            return TrimMessages(request, inputTokens - (contextLimit - MinOutputTokens - 8), inputTokens, contextLimit);
        }

        var inputMatch = InputLimitPattern.Match(error);
        if (inputMatch.Success)
        {
            var promptTokens = int.Parse(inputMatch.Groups[1].Value);
            var limitTokens = int.Parse(inputMatch.Groups[2].Value);
            // For example, prompt 110000 and limit 100000 give an excess of 10000 + 4096 = 14096
            // tokens, and the notice reports a limit of 101032.
            return TrimMessages(request, promptTokens - limitTokens + MinOutputTokens, promptTokens, limitTokens + 1032);
        }
        return null;
    }

    /// <summary>
    /// Counts characters rather than tokens. For an array, only the gz() strings of object parts
    /// are summed, so an image part counts as zero.
    /// </summary>
    private static int MeasureContent(JsonNode? content)
        => content switch
        {
            JsonValue value when value.TryGetValue(out string? text) => text.Length,
            JsonArray array => array.OfType<JsonObject>().Sum(static part => (GetString(part[Assets.UiText.gz()]) ?? Assets.UiText.Bp()).Length),
            _ => 0,
        };

    /// <summary>
    /// Both numbers are formatted with bE(). The acE() text is appended after the formatted part.
    /// </summary>
    private static string BuildTrimNotice(int removed, int limit)
        => $"{Assets.UiText.acc()}{removed.ToString(Assets.UiText.bE())}{Assets.UiText.acD()}{limit.ToString(Assets.UiText.bE())}{Assets.UiText.acd()}" + Assets.UiText.acE();

    /// <summary>
    /// Keeps two thirds of the surviving characters at the head and the rest at the tail, with the
    /// notice in between. For example, 3000 characters with removeCount 1200 keep 1800:
    /// text[..1200] + notice + text[2400..]. Callers keep removeCount between 0 and Length -
    /// MinKeptLength, so both slices stay in range.
    /// </summary>
    private static string CutMiddle(string text, int removeCount, int limit)
    {
        var kept = text.Length - removeCount;
        var head = kept * 2 / 3;
        return text[..head] + BuildTrimNotice(removeCount, limit) + text[(text.Length - (kept - head))..];
    }

    /// <summary>
    /// Trims only messages whose lp() is Kd(), earliest first, until the character target is met.
    /// It returns null when the excess is zero or less, when there is no iR() array, or when
    /// nothing was removed.
    /// </summary>
    private static string? TrimMessages(JsonObject request, int excessTokens, int inputTokens, int noticeLimit)
    {
        if (excessTokens <= 0 || request[Assets.UiText.iR()] is not JsonArray messages)
            return null;
        // The total counts message content, the aCS() text, the serialised aCs() calls and the
        // serialised Kc() tools, in order to estimate characters per token against inputTokens.
        long totalChars = messages.OfType<JsonObject>().Sum(static message =>
                (long)MeasureContent(message[Assets.UiText.aCM()])
                + (GetString(message[Assets.UiText.aCS()]) ?? Assets.UiText.Bp()).Length
                + (message[Assets.UiText.aCs()]?.ToJsonString().Length ?? 0))
            + (request[Assets.UiText.Kc()]?.ToJsonString()?.Length ?? 0);
        // The ratio never falls below 1.0, and Max(1, inputTokens) avoids a division by zero. For
        // example, 400000 characters over 100000 tokens gives 4.0.
        double charsPerToken = Math.Max(1.0, (double)totalChars / Math.Max(1, inputTokens));
        // A 10% margin plus 256 characters is added. For example, an excess of 2104 tokens at 4.0
        // gives 2104 * 4 * 1.1 = 9257.6, which truncates to 9257, and adding 256 gives 9513.
        long targetChars = (long)(excessTokens * charsPerToken * 1.1) + 256;
        long removedChars = 0L;
        int trimmedMessages = 0;
        foreach (var message in messages.OfType<JsonObject>().Where(static message => GetString(message[Assets.UiText.lp()]) == Assets.UiText.Kd()))
        {
            if (removedChars >= targetChars)
                break;
            long removedBefore = removedChars;
            if (message[Assets.UiText.aCM()] is JsonValue contentValue && contentValue.TryGetValue(out string? content) && content.Length > MinKeptLength)
            {
                // The cut is capped by what is still needed and by the 1500 characters that must
                // stay. For example, a 5000-character content with 9513 still needed gives a cut
                // of 3500. removedChars adds the cut and does not subtract the notice text that is
                // inserted.
                int cut = (int)Math.Min(content.Length - MinKeptLength, targetChars - removedChars);
                message[Assets.UiText.aCM()] = CutMiddle(content, cut, noticeLimit);
                removedChars += cut;
            }
            else if (message[Assets.UiText.aCM()] is JsonArray contentParts)
            {
                // Iterates over a snapshot list because the loop replaces elements of contentParts
                // by index.
                foreach (var part in contentParts.OfType<JsonObject>().ToList())
                {
                    if (removedChars >= targetChars) break;
                    // An aCK() part is replaced whole by an ace() text part and credited as
                    // MinKeptLength * charsPerToken characters (6000 at ratio 4.0), whatever its
                    // real size.
                    if (GetString(part[Assets.UiText.cv()]) == Assets.UiText.aCK())
                    {
                        contentParts[contentParts.IndexOf(part)] = new JsonObject { [Assets.UiText.cv()] = Assets.UiText.gz(), [Assets.UiText.gz()] = Assets.UiText.ace() };
                        removedChars += (long)(MinKeptLength * charsPerToken);
                    }
                    else if (GetString(part[Assets.UiText.gz()]) is { } partText && partText.Length > MinKeptLength)
                    {
                        int cut = (int)Math.Min(partText.Length - MinKeptLength, targetChars - removedChars);
                        part[Assets.UiText.gz()] = CutMiddle(partText, cut, noticeLimit);
                        removedChars += cut;
                    }
                }
            }
            // A message counts once, however many of its parts were cut.
            if (removedChars > removedBefore) trimmedMessages++;
        }
        if (removedChars <= 0)
            return null;
        // The token figure converts characters back with the same ratio, so 9513 characters at 4.0
        // report 2378.
        return $"{trimmedMessages}{Assets.UiText.acF()}{((long)(removedChars / charsPerToken)).ToString(Assets.UiText.bE())}{Assets.UiText.acf()}";
    }

    /// <summary>
    /// Prefixes acG() to the first 24 characters of a new Guid formatted with acg(), so two calls
    /// never share an id unless the Guids collide.
    /// </summary>
    public static string CreateRandomId()
        => Assets.UiText.acG() + Guid.NewGuid().ToString(Assets.UiText.acg())[..24];

    /// <summary>
    /// An id longer than five characters that starts with ach() keeps everything after its first
    /// five characters behind an acH() prefix. A null, short or differently prefixed id gets a
    /// fresh random suffix, so the same input can map to different ids on each call.
    /// </summary>
    public static string NormalizeCallId(string? callId)
        => Assets.UiText.acH() + (callId is { Length: > 5 } && callId.StartsWith(Assets.UiText.ach(), StringComparison.Ordinal) ? callId[5..] : Guid.NewGuid().ToString(Assets.UiText.acg())[..24]);

    /// <summary>
    /// aCs() maps to aCq() and xr() maps to aCu(); any other value, including null, maps to acI().
    /// </summary>
    public static string MapFinishReason(string? finish)
        => finish == Assets.UiText.aCs()
            ? Assets.UiText.aCq()
            : finish == Assets.UiText.xr()
                ? Assets.UiText.aCu()
                : Assets.UiText.acI();

    /// <summary>
    /// Missing fields count as 0, while a field that is present but not an int makes GetValue
    /// throw. ack() is prompt minus cached, floored at 0; for example, 1200 prompt and 1000 cached
    /// give ack()=200 and acl()=1000. acL() is always 0.
    /// </summary>
    public static JsonObject ReadUsage(JsonObject? usage)
    {
        int promptTokens = usage?[Assets.UiText.aci()]?.GetValue<int>() ?? 0;
        int completionTokens = usage?[Assets.UiText.acJ()]?.GetValue<int>() ?? 0;
        int cachedTokens = (usage?[Assets.UiText.acj()] as JsonObject)?[Assets.UiText.acK()]?.GetValue<int>() ?? 0;
        return new JsonObject
        {
            [Assets.UiText.ack()] = Math.Max(0, promptTokens - cachedTokens),
            [Assets.UiText.acL()] = 0,
            [Assets.UiText.acl()] = cachedTokens,
            [Assets.UiText.acM()] = completionTokens,
        };
    }

    /// <summary>
    /// Thrown by BuildRequest for input it cannot map; the text is built from UiText fragments and
    /// the offending role.
    /// </summary>
    public sealed class RequestFormatException(string message) : Exception(message)
    {
    }

    /// <summary>
    /// Turns chunks into an ordered event stream for one reply. Block indexes count up from 0 in
    /// the order blocks are opened. At most one gz() or aCQ() block is open at a time, and each
    /// tool call opens and closes its own block within a single chunk.
    /// </summary>
    public sealed class StreamEventWriter
    {
        private readonly string model;
        private readonly int inputTokens;
        private readonly string messageId;
        /// <summary>
        /// Starts at -1 so that the first opened block gets index 0.
        /// </summary>
        private int blockIndex;
        /// <summary>
        /// Null while no block is open, otherwise the block type passed to AppendDelta.
        /// </summary>
        private string? openBlockType;
        private bool started;
        private bool finished;
        /// <summary>
        /// Keeps the last string finish reason seen; later chunks overwrite earlier ones.
        /// </summary>
        private string? finishReason;
        /// <summary>
        /// Keeps the most recent usage object from any chunk, which Finish passes to ReadUsage.
        /// </summary>
        private JsonObject? usage;

        public StreamEventWriter(string model, int inputTokens)
        {
            this.model = model;
            this.inputTokens = inputTokens;
            // Generated once, so every event of this stream carries the same message id.
            messageId = MessageConverter.CreateRandomId();
            blockIndex = -1;
        }

        /// <summary>
        /// Each event is BHa() + name + BHB() + compact JSON + Ym().
        /// </summary>
        private static string FormatEvent(string eventName, JsonObject data)
            => $"{Assets.UiText.BHa()}{eventName}{Assets.UiText.BHB()}{data.ToJsonString()}{Assets.UiText.Ym()}";

        /// <summary>
        /// Used by ConvertChunk and Finish when nothing has been started yet. The usage placeholder
        /// reports the constructor's inputTokens under ack() and 1 under acM(), while acp() and
        /// acq() stay null.
        /// </summary>
        public string StartMessage()
        {
            started = true;
            return FormatEvent(Assets.UiText.aRl(), new JsonObject
            {
                [Assets.UiText.cv()] = Assets.UiText.aRl(),
                [Assets.UiText.acn()] = new JsonObject
                {
                    [Assets.UiText.Ed()] = messageId,
                    [Assets.UiText.cv()] = Assets.UiText.acn(),
                    [Assets.UiText.lp()] = Assets.UiText.JJ(),
                    [Assets.UiText.acP()] = model,
                    [Assets.UiText.aCM()] = new JsonArray(),
                    [Assets.UiText.acp()] = null,
                    [Assets.UiText.acq()] = null,
                    [Assets.UiText.acR()] = new JsonObject
                    {
                        [Assets.UiText.ack()] = inputTokens,
                        [Assets.UiText.acL()] = 0,
                        [Assets.UiText.acl()] = 0,
                        [Assets.UiText.acM()] = 1,
                    },
                },
            });
        }
 
        /// <summary>
        /// A fixed string that does not depend on or change any writer state.
        /// </summary>
        public static string GetKeepAliveEvent()
            => Assets.UiText.BHb();

        /// <summary>
        /// Returns Bp() when no block is open. An aCQ() block first gets an extra aRm() delta of
        /// type BHC() carrying aco() under acO() before the BHc() stop event. blockIndex is left
        /// unchanged so the next block takes the following number.
        /// </summary>
        private string CloseBlock()
        {
            if (openBlockType is null)
                return Assets.UiText.Bp();
            var builder = new StringBuilder();
            if (openBlockType == Assets.UiText.aCQ())
                builder.Append(FormatEvent(Assets.UiText.aRm(), new JsonObject
                {
                    [Assets.UiText.cv()] = Assets.UiText.aRm(),
                    [Assets.UiText.aRn()] = blockIndex,
                    [Assets.UiText.aFi()] = new JsonObject { [Assets.UiText.cv()] = Assets.UiText.BHC(), [Assets.UiText.acO()] = Assets.UiText.aco() },
                }));
            builder.Append(FormatEvent(Assets.UiText.BHc(), new JsonObject { [Assets.UiText.cv()] = Assets.UiText.BHc(), [Assets.UiText.aRn()] = blockIndex }));
            openBlockType = null;
            return builder.ToString();
        }

        private string AppendDelta(string blockType, string text)
        {
            var builder = new StringBuilder();
            // A change of type closes the current block and opens a new one with an empty body.
            // For example, reasoning, reasoning and then content give block 0 (aCQ()) with two
            // deltas and block 1 (gz()) with one.
            if (openBlockType != blockType)
            {
                builder.Append(CloseBlock());
                blockIndex++;
                openBlockType = blockType;
                builder.Append(FormatEvent(Assets.UiText.aRM(), new JsonObject
                {
                    [Assets.UiText.cv()] = Assets.UiText.aRM(),
                    [Assets.UiText.aRn()] = blockIndex,
                    [Assets.UiText.aRN()] = blockType == Assets.UiText.aCQ()
                        ? new JsonObject { [Assets.UiText.cv()] = Assets.UiText.aCQ(), [Assets.UiText.aCQ()] = Assets.UiText.Bp(), [Assets.UiText.acO()] = Assets.UiText.Bp() }
                        : new JsonObject { [Assets.UiText.cv()] = Assets.UiText.gz(), [Assets.UiText.gz()] = Assets.UiText.Bp() },
                }));
            }
            builder.Append(FormatEvent(Assets.UiText.aRm(), new JsonObject
            {
                [Assets.UiText.cv()] = Assets.UiText.aRm(),
                [Assets.UiText.aRn()] = blockIndex,
                [Assets.UiText.aFi()] = blockType == Assets.UiText.aCQ()
                    ? new JsonObject { [Assets.UiText.cv()] = Assets.UiText.BHd(), [Assets.UiText.aCQ()] = text }
                    : new JsonObject { [Assets.UiText.cv()] = Assets.UiText.BHD(), [Assets.UiText.gz()] = text },
            }));
            return builder.ToString();
        }

        /// <summary>
        /// Within a chunk the order is: error, usage, first choice's aCS() text, its aCM() text,
        /// its aCs() calls, then finish reason. Returns all produced events concatenated, possibly
        /// an empty string.
        /// </summary>
        public string ConvertChunk(JsonObject chunk)
        {
            var builder = new StringBuilder();
            if (!started)
                builder.Append(StartMessage());

            // An error chunk emits one error event of type BHE() with the chunk's message or
            // BHe(). It sets finished, so Finish returns nothing afterwards, and the rest of the
            // chunk is ignored.
            if (chunk[Assets.UiText.bo()] is JsonObject error)
            {
                builder.Append(FormatEvent(Assets.UiText.bo(), new JsonObject
                {
                    [Assets.UiText.cv()] = Assets.UiText.bo(),
                    [Assets.UiText.bo()] = new JsonObject
                    {
                        [Assets.UiText.cv()] = Assets.UiText.BHE(),
                        [Assets.UiText.acn()] = MessageConverter.GetString(error[Assets.UiText.acn()]) ?? Assets.UiText.BHe(),
                    },
                }));
                finished = true;
                return builder.ToString();
            }

            if (chunk[Assets.UiText.acR()] is JsonObject chunkUsage)
                usage = chunkUsage;

            // Only the first choice is read. A chunk without choices may still have updated usage
            // above.
            if ((chunk[Assets.UiText.acN()] as JsonArray)?.FirstOrDefault() is not JsonObject choice)
                return builder.ToString();

            if (choice[Assets.UiText.aFi()] is JsonObject delta)
            {
                var reasoning = MessageConverter.GetString(delta[Assets.UiText.aCS()]);
                if (reasoning is { Length: > 0 })
                    builder.Append(AppendDelta(Assets.UiText.aCQ(), reasoning));
                var content = MessageConverter.GetString(delta[Assets.UiText.aCM()]);
                if (content is { Length: > 0 })
                    builder.Append(AppendDelta(Assets.UiText.gz(), content));
                // Any open text or reasoning block is closed first. Each call entry is then
                // emitted as a complete block: start, one BHF() delta and stop. Arguments that do
                // not parse as a JSON object in this entry become {}.
                if (delta[Assets.UiText.aCs()] is JsonArray toolCalls)
                {
                    builder.Append(CloseBlock());
                    foreach (var toolCall in toolCalls.OfType<JsonObject>())
                    {
                        var function = toolCall[Assets.UiText.aCR()] as JsonObject;
                        blockIndex++;
                        builder.Append(FormatEvent(Assets.UiText.aRM(), new JsonObject
                        {
                            [Assets.UiText.cv()] = Assets.UiText.aRM(),
                            [Assets.UiText.aRn()] = blockIndex,
                            [Assets.UiText.aRN()] = new JsonObject
                            {
                                [Assets.UiText.cv()] = Assets.UiText.aCq(),
                                [Assets.UiText.Ed()] = MessageConverter.NormalizeCallId(MessageConverter.GetString(toolCall[Assets.UiText.Ed()])),
                                [Assets.UiText.tg()] = MessageConverter.GetString(function?[Assets.UiText.tg()]) ?? Assets.UiText.Bp(),
                                [Assets.UiText.cV()] = new JsonObject(),
                            },
                        }));
                        builder.Append(FormatEvent(Assets.UiText.aRm(), new JsonObject
                        {
                            [Assets.UiText.cv()] = Assets.UiText.aRm(),
                            [Assets.UiText.aRn()] = blockIndex,
                            [Assets.UiText.aFi()] = new JsonObject
                            {
                                [Assets.UiText.cv()] = Assets.UiText.BHF(),
                                [Assets.UiText.BHf()] = MessageConverter.ParseObject(MessageConverter.GetString(function?[Assets.UiText.aCr()])).ToJsonString(),
                            },
                        }));
                        builder.Append(FormatEvent(Assets.UiText.BHc(), new JsonObject { [Assets.UiText.cv()] = Assets.UiText.BHc(), [Assets.UiText.aRn()] = blockIndex }));
                    }
                }
            }

            // A non-string or missing reason leaves the earlier value in place.
            if (MessageConverter.GetString(choice[Assets.UiText.acQ()]) is { } reason)
                finishReason = reason;
            return builder.ToString();
        }

        /// <summary>
        /// Runs only once; later calls, or calls after an error chunk, return Bp(). If no chunk
        /// arrived, a start event is emitted first. Then any open block is closed, followed by
        /// BHG() with the mapped finish reason and usage and a final BHg() event.
        /// </summary>
        public string Finish()
        {
            if (finished)
                return Assets.UiText.Bp();
            finished = true;
            var builder = new StringBuilder();
            if (!started)
                builder.Append(StartMessage());
            builder.Append(CloseBlock());
            builder.Append(FormatEvent(Assets.UiText.BHG(), new JsonObject
            {
                [Assets.UiText.cv()] = Assets.UiText.BHG(),
                [Assets.UiText.aFi()] = new JsonObject
                {
                    [Assets.UiText.acp()] = MessageConverter.MapFinishReason(finishReason),
                    [Assets.UiText.acq()] = null,
                },
                [Assets.UiText.acR()] = MessageConverter.ReadUsage(usage),
            }));
            builder.Append(FormatEvent(Assets.UiText.BHg(), new JsonObject { [Assets.UiText.cv()] = Assets.UiText.BHg() }));
            return builder.ToString();
        }

        public JsonObject? UsageSeen
            => usage;

        public string? FinishReason
            => finishReason;
    }

    /// <summary>
    /// A null input parses acm() instead. Valid JSON that is not an object, or text that fails to
    /// parse, gives a new empty object.
    /// </summary>
    private static JsonObject ParseObject(string? json)
    {
        try
        {
            return JsonNode.Parse(json ?? Assets.UiText.acm()) as JsonObject ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Reads only the first choice. A non-empty aCS() becomes a leading aCQ() block with aco()
    /// under acO(), followed by the aCM() text and then one aCq() block per call. A response
    /// without choices gives empty content and the finish reason acI().
    /// </summary>
    public static JsonObject ConvertResponse(JsonObject response, string model)
    {
        var choice = (response[Assets.UiText.acN()] as JsonArray)?.FirstOrDefault() as JsonObject;
        var message = choice?[Assets.UiText.acn()] as JsonObject;
        var content = new JsonArray();

        if (GetString(message?[Assets.UiText.aCS()]) is { Length: > 0 } reasoning)
            content.Add(new JsonObject
            {
                [Assets.UiText.cv()] = Assets.UiText.aCQ(),
                [Assets.UiText.aCQ()] = reasoning,
                [Assets.UiText.acO()] = Assets.UiText.aco(),
            });
        if (GetString(message?[Assets.UiText.aCM()]) is { Length: > 0 } text)
            content.Add(new JsonObject
            {
                [Assets.UiText.cv()] = Assets.UiText.gz(),
                [Assets.UiText.gz()] = text,
            });

        var toolCalls = message?[Assets.UiText.aCs()] as JsonArray ?? [];
        foreach (var toolCall in toolCalls.OfType<JsonObject>())
        {
            var function = toolCall[Assets.UiText.aCR()] as JsonObject;
            content.Add(new JsonObject
            {
                [Assets.UiText.cv()] = Assets.UiText.aCq(),
                [Assets.UiText.Ed()] = NormalizeCallId(GetString(toolCall[Assets.UiText.Ed()])),
                [Assets.UiText.tg()] = GetString(function?[Assets.UiText.tg()]) ?? Assets.UiText.Bp(),
                [Assets.UiText.cV()] = ParseObject(GetString(function?[Assets.UiText.aCr()])),
            });
        }

        return new JsonObject
        {
            [Assets.UiText.Ed()] = CreateRandomId(),
            [Assets.UiText.cv()] = Assets.UiText.acn(),
            [Assets.UiText.lp()] = Assets.UiText.JJ(),
            [Assets.UiText.acP()] = model,
            [Assets.UiText.aCM()] = content,
            [Assets.UiText.acp()] = MapFinishReason(GetString(choice?[Assets.UiText.acQ()])),
            [Assets.UiText.acq()] = null,
            [Assets.UiText.acR()] = ReadUsage(response[Assets.UiText.acR()] as JsonObject),
        };
    }

    /// <summary>
    /// Builds a bo() envelope around the given type and message and serialises it as compact JSON.
    /// </summary>
    public static string BuildPayloadJson(string errorType, string message)
        => new JsonObject
        {
            [Assets.UiText.cv()] = Assets.UiText.bo(),
            [Assets.UiText.bo()] = new JsonObject
            {
                [Assets.UiText.cv()] = errorType,
                [Assets.UiText.acn()] = message,
            },
        }.ToJsonString();
}
