using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Copilot;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Syrinix.Services.Web;
using U = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>
/// The local API gateway, built as App.OnStartup builds it (settings with the API switched on, on a
/// free port), over the engine stand-in started through EngineHost and LicenseManager pointed at the
/// licence-server stand-in, which refuses every call: the free plan. Routes and JSON keys are hidden
/// strings, so each is taken from the UiText member the program uses for it.
/// </summary>
public class ApiHostTests : IDisposable
{
    readonly EngineTests engines = new();
    readonly List<IAsyncDisposable> hosts = [];
    readonly List<IDisposable> owned = [];

    public void Dispose()
    {
        // Dispose cannot await, so each host's async dispose is waited on. Hosts go first, so the
        // servers stop before the licence, clients and engine they use.
        foreach (var h in hosts) h.DisposeAsync().AsTask().Wait();
        foreach (var d in owned) d.Dispose();
        engines.Dispose();
    }

    sealed record Gateway(SettingsService Cfg, EngineHost Engine, LicenseManager License, KnowledgeService Knowledge, ApiHost Api, HttpClient Http);

    /// <summary>The services ApiHost takes, as App.OnStartup builds them; the API allowances start from nothing.</summary>
    async Task<Gateway> Start(bool engineReady = true, Action<AppSettings>? settings = null)
    {
        foreach (var scope in new[] { U.abW(), U.CJ() })
            foreach (var path in UsageStoreTests.Copies(new UsageStore(scope)))
                if (File.Exists(path)) File.Delete(path);
        new LicenseStore().B();

        var (cfg, models, engine) = engines.Program();
        cfg.Value.ApiEnabled = true;
        cfg.Value.ApiPort = FreePort();
        // The caller's changes come after the defaults, so they can override them, and before
        // ApiHost is built.
        settings?.Invoke(cfg.Value);
        if (engineReady)
        {
            engine.Load();
            await EngineTests.Until(() => engine.IsReady);
        }
        var client = new EngineClient(engine);
        var license = new LicenseManager(engine);
        var knowledge = new KnowledgeService(engine, client, models);
        var web = new WebSearchService(engine, client, cfg);
        owned.Add(license);
        owned.Add(knowledge);
        hosts.Add(web);
        var api = new ApiHost(cfg, engine, license, models, knowledge, web, new Refiner(client));
        hosts.Add(api);
        // The host may come up after the constructor returns, so wait until it runs or reports an
        // error.
        await EngineTests.Until(() => api.Running || api.Error != null);
        Assert.Null(api.Error);
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{cfg.Value.ApiPort}/") };
        owned.Add(http);
        return new Gateway(cfg, engine, license, knowledge, api, http);
    }

    static int FreePort()
    {
        // Port 0 lets the OS pick a free port. It is released at once so ApiHost can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static StringContent Json(JsonObject body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    static JsonObject Chat(string text, bool stream = false) => new()
    {
        [U.iR()] = new JsonArray(new JsonObject { [U.lp()] = U.Io(), [U.aCM()] = text }),
        [U.aFh()] = stream,
    };

    /// <summary>A messages-style request: the output budget is required there.</summary>
    static JsonObject Messages(string text) => new()
    {
        [U.aCu()] = 64,
        [U.iR()] = new JsonArray(new JsonObject { [U.lp()] = U.Io(), [U.aCM()] = text }),
    };

    /// <summary>
    /// The cast throws if a reply body is not a JSON object.
    /// </summary>
    static async Task<JsonObject> Read(HttpResponseMessage response) =>
        (JsonObject)JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    [Fact]
    public async Task AChatCompletionIsRelayedFromTheEngineAndLogged()
    {
        var g = await Start();
        var changes = 0;
        g.Api.AddChanged(() => Interlocked.Increment(ref changes));

        foreach (var stream in new[] { false, true })
        {
            // A model name the catalog does not know passes: the engine is asked for the loaded model.
            var body = Chat("What is 12*7?", stream);
            body[U.acP()] = "some-other-model";
            var reply = await g.Http.PostAsync(U.aDW(), Json(body));
            // What the engine answers for the request the gateway passes on: the loaded model, and
            // the gateway's own flag.
            var forwarded = Chat("What is 12*7?", stream);
            forwarded[U.acP()] = g.Engine.Model.Id;
            forwarded[U.BIG()] = true;
            var direct = await g.Engine.Http.PostAsync(g.Engine.BaseUrl + U.aDW(), Json(forwarded));

            Assert.Equal(direct.StatusCode, reply.StatusCode);
            var (got, want) = (await reply.Content.ReadAsStringAsync(), await direct.Content.ReadAsStringAsync());
            if (!stream)
            {
                var (gotJson, wantJson) = (JsonNode.Parse(got), JsonNode.Parse(want));
                Assert.True(JsonNode.DeepEquals(wantJson?[U.acN()], gotJson?[U.acN()]));
                Assert.True(JsonNode.DeepEquals(wantJson?[U.acR()], gotJson?[U.acR()]));
                // The log entry carries the usage the reply reports.
                Assert.Equal(wantJson?[U.acR()]?[U.aci()]?.GetValue<int>() ?? 0, g.Api.Log[0].PromptTokens);
                Assert.Equal(wantJson?[U.acR()]?[U.acJ()]?.GetValue<int>() ?? 0, g.Api.Log[0].CompletionTokens);
            }
            else
                Assert.Equal(want.Split('\n').Length, got.Split('\n').Length);

            // Log[0] is the newest entry: after the second request it is the streamed one.
            var entry = g.Api.Log[0];
            Assert.Equal((int)reply.StatusCode, entry.Status);
            Assert.Equal("POST", entry.Method);
            Assert.Equal(U.aDW(), entry.Path);
            Assert.Equal(stream, entry.Stream);
        }
        Assert.Equal(2, g.Api.RequestCount);
        Assert.True(changes >= 2);
        Assert.Equal(2, g.License.ApiUsage.Used);

        // The model list names the loaded model, as loaded.
        var list = await Read(await g.Http.GetAsync(U.BHo()));
        var model = list["data"]!.AsArray().Single(m => (string?)m!["id"] == g.Engine.Model.PublicId)!;
        Assert.True((bool)model["loaded"]!);
        Assert.Equal(g.Engine.MaxContext, (int)model["context_length"]!);

        g.Api.ClearLog();
        Assert.Empty(g.Api.Log);
        // ClearLog empties the log but not the counter, which the model-list GET raised to 3 (2
        // POSTs + 1 GET).
        Assert.Equal(3, g.Api.RequestCount);
    }

    [Fact]
    public async Task AnEngineNotReadyGetsTheErrorReplyOfEachFamily()
    {
        var g = await Start(engineReady: false);
        // The chat family answers in its own error shape...
        var chat = await g.Http.PostAsync(U.aDw(), Json(Chat("hi")));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, chat.StatusCode);
        Assert.Equal(U.UnavailableType(), (string?)(await Read(chat))["error"]!["type"]);
        Assert.Equal(U.NotReadyNote(), g.Api.Log[0].Note);
        // ...and the messages family in the messages-style shape, saying whether to retry.
        var messages = await g.Http.PostAsync(U.BHP(), Json(Messages("hi")));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, messages.StatusCode);
        Assert.Equal(MessageConverter.BuildPayloadJson(U.BHE(), U.BHz()), await messages.Content.ReadAsStringAsync());
        Assert.Equal(U.dk(), messages.Headers.GetValues(U.Bha()).Single());
    }

    [Fact]
    public async Task WithTheKeyRequiredOnlyCallsCarryingItPassAndPreflightIsAnswered()
    {
        var g = await Start(engineReady: false, s => s.ApiRequireKey = true);
        // The key guards every path under /v1, routed or not.
        const string path = "/v1/models";

        var without = await g.Http.GetAsync(path);
        Assert.Equal(HttpStatusCode.Unauthorized, without.StatusCode);
        Assert.Equal("invalid_api_key", (string?)(await Read(without))["error"]!["code"]);
        Assert.Equal("auth", g.Api.Log[0].Note);
        // Even a refused call carries the CORS header, so a browser can read the 401.
        Assert.Equal("*", without.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var wrong = new HttpRequestMessage(HttpMethod.Get, path);
        // The key must match exactly; one extra character is refused.
        wrong.Headers.Authorization = new AuthenticationHeaderValue("Bearer", g.Cfg.Value.ApiKey + "x");
        Assert.Equal(HttpStatusCode.Unauthorized, (await g.Http.SendAsync(wrong)).StatusCode);

        var bearer = new HttpRequestMessage(HttpMethod.Get, path);
        bearer.Headers.Authorization = new AuthenticationHeaderValue("Bearer", g.Cfg.Value.ApiKey);
        // This only checks that the key passed. With the engine not ready, the call itself may
        // still fail.
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await g.Http.SendAsync(bearer)).StatusCode);
        var header = new HttpRequestMessage(HttpMethod.Get, path);
        header.Headers.Add("X-Api-Key", g.Cfg.Value.ApiKey);
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await g.Http.SendAsync(header)).StatusCode);

        // The preflight carries no key yet is answered 204, so a browser can ask before it sends
        // the key.
        var preflight = await g.Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, path));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal("GET,POST,DELETE,OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }

    [Fact]
    public async Task PastTheFreeApiAllowanceAPromptGets402()
    {
        var g = await Start();
        // Uses up the whole free allowance directly, so the next prompt is over it.
        for (var i = 0; i < LicenseManager.FreeApiLimit; i++)
            Assert.True(g.License.TryConsumeApi(out _));

        var chat = await g.Http.PostAsync(U.aDW(), Json(Chat("hi")));
        Assert.Equal(HttpStatusCode.PaymentRequired, chat.StatusCode);
        Assert.Equal(U.YP(), (string?)(await Read(chat))["error"]!["type"]);
        Assert.Equal(U.BhC(), g.Api.Log[0].Note);

        var messages = await g.Http.PostAsync(U.BHP(), Json(Messages("hi")));
        Assert.Equal(HttpStatusCode.PaymentRequired, messages.StatusCode);
        // The messages family may put something before the note, so only its end is checked.
        Assert.EndsWith(U.BhC(), g.Api.Log[0].Note);

        var search = await g.Http.PostAsync(U.BHQ(), Json(new JsonObject { [U.aMx()] = "news" }));
        Assert.Equal(HttpStatusCode.PaymentRequired, search.StatusCode);
        // The refused calls take nothing, and the allowance stays at zero.
        Assert.Equal(0, g.License.ApiUsage.Remaining);
    }

    [Fact]
    public async Task TheCodeServerAnswersOnlyWithTheCodeToken()
    {
        var g = await Start();
        var url = await g.Api.WaitForCodeAsync();
        Assert.StartsWith("http://127.0.0.1:", url);
        // A second wait returns the same server's address rather than starting another.
        Assert.Equal(url, await g.Api.WaitForCodeAsync());
        Assert.Equal(url, g.Api.CodeUrl);
        using var code = new HttpClient { BaseAddress = new Uri(url + "/") };

        var without = await code.PostAsync(U.BHP(), Json(Messages("hi")));
        Assert.Equal(HttpStatusCode.Unauthorized, without.StatusCode);
        Assert.Equal(MessageConverter.BuildPayloadJson("invalid_api_key", "Invalid code token"), await without.Content.ReadAsStringAsync());
        var withApiKey = new HttpRequestMessage(HttpMethod.Post, U.BHP()) { Content = Json(Messages("hi")) };
        withApiKey.Headers.Authorization = new AuthenticationHeaderValue("Bearer", g.Cfg.Value.ApiKey);
        // The API key does not open the code server; only CodeToken does.
        Assert.Equal(HttpStatusCode.Unauthorized, (await code.SendAsync(withApiKey)).StatusCode);
        // Refused calls reach neither the request log nor an allowance.
        Assert.Equal(0, g.Api.RequestCount);
        Assert.Equal(0, g.License.ApiUsage.Used);

        code.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", g.Api.CodeToken);
        var with = await code.PostAsync(U.BHP(), Json(Messages("hi")));
        Assert.NotEqual(HttpStatusCode.Unauthorized, with.StatusCode);
        Assert.Equal(1, g.Api.RequestCount);
        var tools = await code.PostAsync(U.aqV(), Json(new JsonObject { [U.Ed()] = 1, [U.Bhc()] = U.BhE() }));
        Assert.Equal(U.aDp(), (string?)(await Read(tools))["result"]![U.Kc()]!.AsArray().Single()![U.tg()]);

        // Disposing stops the code server.
        await g.Api.DisposeAsync();
        // Once disposed, the code server refuses connections, which HttpClient raises as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => code.PostAsync(U.BHP(), Json(Messages("hi"))));
    }

    [Fact]
    public async Task TheToolServerListsItsOneToolAndRefusesUnknownMethods()
    {
        var g = await Start(engineReady: false);

        var list = await Read(await g.Http.PostAsync(U.BHq(), Json(new JsonObject { [U.Ed()] = 7, [U.Bhc()] = U.BhE() })));
        // The JSON-RPC id comes back as sent. It may also be a string, as below.
        Assert.Equal(7, (int)list[U.Ed()]!);
        Assert.Equal(U.aDx(), (string?)list[U.aDX()]);
        var tool = list["result"]![U.Kc()]!.AsArray().Single()!;
        Assert.Equal(U.aDp(), (string?)tool[U.tg()]);

        var unknown = await Read(await g.Http.PostAsync(U.BHq(), Json(new JsonObject { [U.Ed()] = "a", [U.Bhc()] = "nope" })));
        // -32601 is the JSON-RPC 2.0 code for a method that is not found.
        Assert.Equal(-32601, (int)unknown[U.bo()]![U.CJ()]!);
        Assert.Equal(U.BhK() + "nope", (string?)unknown[U.bo()]![U.acn()]);

        // A notification (no id) is accepted with no reply; a body that is not a JSON object is refused.
        var notification = await g.Http.PostAsync(U.BHq(), Json(new JsonObject { [U.Bhc()] = U.Bhd() }));
        // A JSON-RPC notification expects no response, hence 202 with an empty reply.
        Assert.Equal(HttpStatusCode.Accepted, notification.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await g.Http.PostAsync(U.BHq(), new StringContent("[1]"))).StatusCode);

        // The tool call runs only with the engine ready, and says so in its result.
        var call = await Read(await g.Http.PostAsync(U.BHq(), Json(new JsonObject
        {
            [U.Ed()] = 8, [U.Bhc()] = U.Bhe(),
            [U.Bhf()] = new JsonObject { [U.tg()] = U.aDp(), [U.aCr()] = new JsonObject { [U.aMx()] = "news" } },
        })));
        var result = call["result"]!;
        Assert.True((bool)result[U.aDy()]!);
        Assert.Equal(U.BhX(), (string?)result[U.aCM()]![0]![U.gz()]);
    }

    [Fact]
    public async Task TheKnowledgeAndWebSearchRoutesListWhatIsStoredAndCheckTheirInput()
    {
        var g = await Start(engineReady: false);
        var store = g.Knowledge.Store!;
        // A random suffix keeps the name apart from collections that other runs left in the store.
        // The finally block removes it even when an assertion fails.
        var name = "Manuals " + Guid.NewGuid().ToString("N")[..8];
        var id = store.AddCollection(name);
        try
        {
            var doc = store.AddDocument(id, "pump.txt", "txt", 12, Path.Combine(TestData.Root, "pump.txt"), null);

            var collections = await Read(await g.Http.GetAsync(U.BHR()));
            // Search is reported off here, with the engine not started.
            Assert.False((bool)collections["search"]!);
            Assert.Contains(collections["data"]!.AsArray(), c => (string?)c!["name"] == name && (long)c["id"]! == id);

            var documents = await Read(await g.Http.GetAsync(U.BHr() + "?" + U.Bhr() + "=" + Uri.EscapeDataString(name)));
            Assert.Equal(doc.Id, (long)documents["data"]!.AsArray().Single()!["id"]!);
            var missing = await g.Http.GetAsync(U.BHr() + "?" + U.Bhr() + "=nope");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal(U.Bhs(), (string?)(await Read(missing))["error"]!["type"]);

            // A knowledge search needs a query, a count within 1..40, and an engine that can embed it.
            Assert.Equal(HttpStatusCode.BadRequest, (await g.Http.PostAsync(U.BHS(), Json(new JsonObject { [U.aMx()] = " " }))).StatusCode);
            // 41 is one past the allowed 1..40.
            var tooMany = await g.Http.PostAsync(U.BHS(), Json(new JsonObject { [U.aMx()] = "pump", [U.anb()] = 41 }));
            Assert.Equal(U.BhU(), (string?)(await Read(tooMany))["error"]!["message"]);
            // Query and collection are valid, so the only failure left is the engine, which cannot
            // embed.
            var notReady = await g.Http.PostAsync(U.BHS(), Json(new JsonObject { [U.aMx()] = "pump", [U.Bhr()] = name }));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, notReady.StatusCode);
            Assert.Equal(U.Bhq(), (string?)(await Read(notReady))["error"]!["type"]);

            // A web search needs a query and a depth it knows.
            var blank = await g.Http.PostAsync(U.BHQ(), Json(new JsonObject { [U.aMx()] = " " }));
            Assert.Equal(U.BhT(), (string?)(await Read(blank))["error"]!["message"]);
            var depth = await g.Http.PostAsync(U.BHQ(), Json(new JsonObject { [U.aMx()] = "pump", [U.aDf()] = "deepest" }));
            Assert.Equal(U.Bia(), (string?)(await Read(depth))["error"]!["message"]);
            // Calls refused for bad input or a missing engine used none of the API allowance.
            Assert.Equal(0, g.License.ApiUsage.Used);
        }
        finally
        {
            store.DeleteCollection(id);
        }
    }
}
