using System.Text.Json.Nodes;
using Syrinix.Services.Gateway;
using U = Assets.UiText;

namespace Syrinix.Tests;

// The JSON keys of the gateway's wire format are hidden strings; the tests name them through the same members.
public class MessageConverterTests
{
    [Fact]
    public void ARequestIsConvertedForTheEngine()
    {
        // Three turns: a plain string, a turn with a text part and a call part with id call1, and
        // a turn whose part answers call1.
        var request = new JsonObject
        {
            [U.aN()] = "Be brief.",
            [U.aCu()] = 64,
            [U.iR()] = new JsonArray(
                new JsonObject { [U.lp()] = U.Io(), [U.aCM()] = "What is 2+2?" },
                new JsonObject
                {
                    [U.lp()] = U.JJ(),
                    [U.aCM()] = new JsonArray(
                        new JsonObject { [U.cv()] = U.gz(), [U.gz()] = "Let me check." },
                        new JsonObject { [U.cv()] = U.aCq(), [U.Ed()] = "call1", [U.tg()] = "calc", [U.cV()] = new JsonObject { ["x"] = 2 } }),
                },
                new JsonObject
                {
                    [U.lp()] = U.Io(),
                    [U.aCM()] = new JsonArray(new JsonObject { [U.cv()] = U.arc(), [U.aCp()] = "call1", [U.aCM()] = "4" }),
                }),
        };

        var result = MessageConverter.BuildRequest(request, allowReasoning: false);
        var messages = result[U.iR()]!.AsArray();

        // The top-level U.aN() value becomes a message of its own, so 1 + 3 turns give 4 messages.
        Assert.Equal(4, messages.Count);
        Assert.Equal(U.aN(), (string?)messages[0]![U.lp()]);
        Assert.Equal("Be brief.", (string?)messages[0]![U.aCM()]);
        Assert.Equal("What is 2+2?", (string?)messages[1]![U.aCM()]);
        // The call part leaves the content and becomes the single entry of the third message's
        // U.aCs() array. Its input stays a JSON object.
        var call = messages[2]![U.aCs()]!.AsArray().Single()!;
        Assert.Equal("calc", (string?)call[U.aCR()]![U.tg()]);
        Assert.Equal(2, (int)call[U.aCR()]![U.aCr()]!["x"]!);
        // The part answering call1 becomes its own message with role U.Kd().
        Assert.Equal(U.Kd(), (string?)messages[3]![U.lp()]);
        Assert.Equal("4", (string?)messages[3]![U.aCM()]);
        Assert.Equal(64, (int)result[U.aCu()]!);
        // allowReasoning is passed through as false under U.aCW().
        Assert.False((bool)result[U.aCW()]!);
    }

    [Fact]
    public void MalformedRequestsAreRefused()
    {
        // Refused: a request with no turns, a role outside the known set, and a U.aCu() of 0 (64
        // was accepted above).
        Assert.Throws<MessageConverter.RequestFormatException>(() => MessageConverter.BuildRequest(new JsonObject(), false));
        Assert.Throws<MessageConverter.RequestFormatException>(() => MessageConverter.BuildRequest(new JsonObject
        {
            [U.iR()] = new JsonArray(new JsonObject { [U.lp()] = "robot", [U.aCM()] = "hi" }),
        }, false));
        Assert.Throws<MessageConverter.RequestFormatException>(() => MessageConverter.BuildRequest(new JsonObject
        {
            [U.aCu()] = 0,
            [U.iR()] = new JsonArray(new JsonObject { [U.lp()] = U.Io(), [U.aCM()] = "hi" }),
        }, false));
    }

    [Fact]
    public void AReplyIsConvertedBack()
    {
        var reply = new JsonObject
        {
            [U.acN()] = new JsonArray(new JsonObject
            {
                [U.acQ()] = U.xr(),
                [U.acn()] = new JsonObject
                {
                    [U.aCS()] = "thinking",
                    [U.aCM()] = "The answer is 4.",
                    [U.aCs()] = new JsonArray(new JsonObject
                    {
                        [U.Ed()] = U.ach() + "abc",
                        [U.aCR()] = new JsonObject { [U.tg()] = "calc", [U.aCr()] = "{\"x\":2}" },
                    }),
                },
            }),
            [U.acR()] = new JsonObject { [U.aci()] = 1200, [U.acJ()] = 30, [U.acj()] = new JsonObject { [U.acK()] = 1000 } },
        };

        var result = MessageConverter.ConvertResponse(reply, "local-model");
        var content = result[U.aCM()]!.AsArray();

        Assert.Equal("local-model", (string?)result[U.acP()]);
        Assert.Equal(U.aCu(), (string?)result[U.acp()]);
        // Blocks come in the order U.aCQ() (from the U.aCS() value), then text, then the call.
        Assert.Equal(new[] { U.aCQ(), U.gz(), U.aCq() }, content.Select(c => (string?)c![U.cv()]));
        Assert.Equal("The answer is 4.", (string?)content[1]![U.gz()]);
        // The U.ach() prefix of the id is swapped for U.acH(); the rest, "abc", is kept.
        Assert.Equal(U.acH() + "abc", (string?)content[2]![U.Ed()]);
        // The arguments string is parsed back into an object.
        Assert.Equal(2, (int)content[2]![U.cV()]!["x"]!);
        // 1200 minus the 1000 reported under U.acj()/U.acK() gives 200; the 1000 moves to U.acl().
        Assert.Equal(200, (int)result[U.acR()]![U.ack()]!);
        Assert.Equal(1000, (int)result[U.acR()]![U.acl()]!);
    }

    [Fact]
    public void SystemPartsImagesAndFailedToolResultsAreConverted()
    {
        static JsonObject Image(JsonObject source) => new() { [U.cv()] = U.dQ(), [U.aCg()] = source };
        var request = new JsonObject
        {
            [U.aN()] = new JsonArray(
                new JsonObject { [U.cv()] = U.gz(), [U.gz()] = "Be brief." },
                new JsonObject { [U.cv()] = U.gz(), [U.gz()] = "Be kind." }),
            [U.iR()] = new JsonArray(new JsonObject
            {
                [U.lp()] = U.Io(),
                [U.aCM()] = new JsonArray(
                    new JsonObject { [U.cv()] = U.arc(), [U.aCp()] = "call1", [U.aCO()] = true, [U.aCM()] = "boom" },
                    new JsonObject { [U.cv()] = U.gz(), [U.gz()] = "What is in these?" },
                    Image(new JsonObject { [U.cv()] = U.aCH(), [U.aCi()] = "image/png", [U.Gg()] = "AAAA" }),
                    Image(new JsonObject { [U.cv()] = U.aCh(), [U.aCh()] = "http://127.0.0.1/b.png" }),
                    Image(new JsonObject { [U.cv()] = "unknown" })),
            }),
        };

        var messages = MessageConverter.BuildRequest(request, allowReasoning: true)[U.iR()]!.AsArray();

        // Three messages: the joined U.aN() parts, the tool result, then the remaining parts of
        // the turn.
        Assert.Equal(3, messages.Count);
        // The parts are joined with U.Ym() between them.
        Assert.Equal("Be brief." + U.Ym() + "Be kind.", (string?)messages[0]![U.aCM()]);
        // The tool result comes first, its failure marked before its text.
        Assert.Equal(U.Kd(), (string?)messages[1]![U.lp()]);
        Assert.Equal("call1", (string?)messages[1]![U.aCP()]);
        Assert.Equal(U.aCo() + "boom", (string?)messages[1]![U.aCM()]);
        // The images follow the text as image parts; one without a known source is dropped.
        var parts = messages[2]![U.aCM()]!.AsArray();
        Assert.Equal(new[] { U.gz(), U.aCK(), U.aCK() }, parts.Select(p => (string?)p![U.cv()]));
        // Inline data is written as U.aCI() + media type + U.aCj() + data.
        Assert.Equal(U.aCI() + "image/png" + U.aCj() + "AAAA", (string?)parts[1]![U.aCK()]![U.aCh()]);
        Assert.Equal("http://127.0.0.1/b.png", (string?)parts[2]![U.aCK()]![U.aCh()]);
    }

    /// <summary>The events of a converted stream: each one's name and data, in order.</summary>
    static List<(string Name, JsonObject Data)> Events(string stream)
    {
        var events = new List<(string, JsonObject)>();
        // Each event starts with U.BHa(), its name runs up to U.BHB(), and one JSON value follows;
        // the reader stops after that value, so the loop skips past it and the U.Ym() separator.
        for (var at = stream.IndexOf(U.BHa(), StringComparison.Ordinal); at >= 0; at = stream.IndexOf(U.BHa(), at, StringComparison.Ordinal))
        {
            var nameEnd = stream.IndexOf(U.BHB(), at, StringComparison.Ordinal);
            var name = stream[(at + U.BHa().Length)..nameEnd];
            var json = System.Text.Encoding.UTF8.GetBytes(stream[(nameEnd + U.BHB().Length)..]);
            var reader = new System.Text.Json.Utf8JsonReader(json);
            events.Add((name, (JsonObject)JsonNode.Parse(ref reader)!));
            // BytesConsumed counts UTF-8 bytes but at is a char index; the two match only because
            // every event here is ASCII.
            at = nameEnd + U.BHB().Length + (int)reader.BytesConsumed + U.Ym().Length;
        }
        return events;
    }

    [Fact]
    public void TheStreamWriterEmitsBlocksInOrderAndFinishesOnce()
    {
        static JsonObject Chunk(JsonObject delta, string? finish = null) => new()
        {
            [U.acN()] = new JsonArray(new JsonObject { [U.aFi()] = delta, [U.acQ()] = finish }),
        };
        // The 7 is the input count carried by the opening event.
        var writer = new MessageConverter.StreamEventWriter("local-model", 7);

        var stream = writer.ConvertChunk(Chunk(new JsonObject { [U.aCS()] = "Thinking" }))
            + writer.ConvertChunk(Chunk(new JsonObject { [U.aCM()] = "It is " }))
            + writer.ConvertChunk(Chunk(new JsonObject { [U.aCM()] = "4." }))
            + writer.ConvertChunk(Chunk(new JsonObject
            {
                [U.aCs()] = new JsonArray(new JsonObject
                {
                    [U.Ed()] = U.ach() + "abc",
                    [U.aCR()] = new JsonObject { [U.tg()] = "calc", [U.aCr()] = "{\"x\":2}" },
                }),
            }, U.aCs()))
            + writer.ConvertChunk(new JsonObject { [U.acN()] = new JsonArray(), [U.acR()] = new JsonObject { [U.aci()] = 10, [U.acJ()] = 3 } })
            + writer.Finish();
        // A second Finish returns only U.Bp(), so the closing events are never written twice.
        Assert.Equal(U.Bp(), writer.Finish());

        var events = Events(stream);
        Assert.Equal(new[]
        {
            U.aRl(),
            U.aRM(), U.aRm(), U.aRm(), U.BHc(),         // thinking, closed with its signature
            U.aRM(), U.aRm(), U.aRm(), U.BHc(),         // text, two deltas in one block
            U.aRM(), U.aRm(), U.BHc(),                  // the tool call
            U.BHG(), U.BHg(),
        }, events.Select(e => e.Name));
        // The block events carry their block index 0, 1 and 2; the opening event and the two
        // closing ones carry none.
        Assert.Equal(new int?[] { null, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, null, null },
            events.Select(e => (int?)e.Data[U.aRn()]));
        Assert.Equal(7, (int)events[0].Data[U.acn()]![U.acR()]![U.ack()]!);
        Assert.Equal("calc", (string?)events[9].Data[U.aRN()]![U.tg()]);
        Assert.Equal(U.acH() + "abc", (string?)events[9].Data[U.aRN()]![U.Ed()]);
        // The call's arguments stream as the raw string under U.BHf().
        Assert.Equal("{\"x\":2}", (string?)events[10].Data[U.aFi()]![U.BHf()]);
        var end = events[12].Data;
        Assert.Equal(U.aCq(), (string?)end[U.aFi()]![U.acp()]);
        // 10 and 3 come from the usage-only chunk.
        Assert.Equal(10, (int)end[U.acR()]![U.ack()]!);
        Assert.Equal(3, (int)end[U.acR()]![U.acM()]!);
    }
}
