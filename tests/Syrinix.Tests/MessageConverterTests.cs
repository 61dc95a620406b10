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

        Assert.Equal(4, messages.Count);
        Assert.Equal(U.aN(), (string?)messages[0]![U.lp()]);
        Assert.Equal("Be brief.", (string?)messages[0]![U.aCM()]);
        Assert.Equal("What is 2+2?", (string?)messages[1]![U.aCM()]);
        var call = messages[2]![U.aCs()]!.AsArray().Single()!;
        Assert.Equal("calc", (string?)call[U.aCR()]![U.tg()]);
        Assert.Equal(2, (int)call[U.aCR()]![U.aCr()]!["x"]!);
        Assert.Equal(U.Kd(), (string?)messages[3]![U.lp()]);
        Assert.Equal("4", (string?)messages[3]![U.aCM()]);
        Assert.Equal(64, (int)result[U.aCu()]!);
        Assert.False((bool)result[U.aCW()]!);
    }

    [Fact]
    public void MalformedRequestsAreRefused()
    {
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
        Assert.Equal(new[] { U.aCQ(), U.gz(), U.aCq() }, content.Select(c => (string?)c![U.cv()]));
        Assert.Equal("The answer is 4.", (string?)content[1]![U.gz()]);
        Assert.Equal(U.acH() + "abc", (string?)content[2]![U.Ed()]);
        Assert.Equal(2, (int)content[2]![U.cV()]!["x"]!);
        Assert.Equal(200, (int)result[U.acR()]![U.ack()]!);
        Assert.Equal(1000, (int)result[U.acR()]![U.acl()]!);
    }
}
