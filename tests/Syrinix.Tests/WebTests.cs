using Assets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Syrinix.Services;
using Syrinix.Services.Web;

namespace Syrinix.Tests;

/// <summary>Page reading, the headless browser and web search, against pages served on 127.0.0.1.</summary>
public class WebTests : IAsyncLifetime
{
    readonly EngineTests engineTests = new();
    WebApplication site = null!;
    string root = "";

    static readonly string Paragraphs = string.Join("", Enumerable.Range(1, 6).Select(i =>
        $"<p>Paragraph {i} of the harbour report: the tide gauge at the north pier read {i * 7} centimetres above the mean, " +
        "and the harbour master logged every ferry that crossed the bar before noon.</p>"));

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        site = builder.Build();
        site.Urls.Add("http://127.0.0.1:0");
        site.MapGet("/article", () => Results.Content(
            "<html><head><title>Harbour report</title></head><body><nav><a href='/'>Home</a><a href='/news'>News</a></nav>" +
            "<article><h1>Harbour report</h1>" + Paragraphs + "</article><footer>Copyright</footer></body></html>", "text/html"));
        site.MapGet("/missing", () => Results.NotFound());
        site.MapGet("/file", () => Results.Bytes("no pdf here"u8.ToArray(), "application/pdf"));
        site.MapGet("/old", () => Results.Redirect("/scripted"));
        site.MapGet("/scripted", () => Results.Content(
            "<html><head><title>Scripted</title></head><body><div id='out'></div>" +
            "<script>document.getElementById('out').textContent = 'written ' + 'by the script';</script></body></html>", "text/html"));
        await site.StartAsync();
        root = site.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await site.DisposeAsync();
        engineTests.Dispose();
    }

    [Fact]
    public async Task PageReaderReadsAnArticleAndGivesTheErrorsOfA404AndOfANonHtmlReply()
    {
        await using var browser = new HeadlessBrowser();
        var reader = new PageReader(browser);
        using var gate = new SemaphoreSlim(2);

        var page = await reader.ReadAsync(root + "/article", gate, 15000, CancellationToken.None);
        Assert.Null(page.Error);
        Assert.Equal("Harbour report", page.Title);
        Assert.Equal("http", page.Via);
        Assert.Contains("the tide gauge at the north pier read 42 centimetres", page.Text);

        var missing = await reader.ReadAsync(root + "/missing", gate, 15000, CancellationToken.None);
        Assert.Equal("HTTP 404", missing.Error);
        Assert.Equal("", missing.Text);

        var file = await reader.ReadAsync(root + "/file", gate, 15000, CancellationToken.None);
        Assert.Equal("not a PDF", file.Error);
    }

    [Fact]
    public async Task TheHeadlessBrowserRendersWhatScriptsWriteAndCapturesAScreenshot()
    {
        if (OperatingSystem.IsLinux()) Assert.Equal("/usr/bin/chromium", HeadlessBrowser.ExePath);
        await using var browser = new HeadlessBrowser();
        Assert.True(browser.Available);

        var dom = await browser.FetchDomAsync(root + "/old", CancellationToken.None, settleMs: 100);
        Assert.Contains("written by the script", dom.Html);
        Assert.Equal(root + "/scripted", dom.FinalUrl);
        Assert.Equal(200, dom.Status);

        var shot = await browser.CaptureAsync(root + "/scripted", "document.getElementById('out').textContent.toUpperCase()",
            640, 400, 1200, 10000, CancellationToken.None);
        Assert.NotNull(shot);
        Assert.Null(shot.Error);
        Assert.Equal("Scripted", shot.Title);
        Assert.Equal("WRITTEN BY THE SCRIPT", shot.Design);
        Assert.True(shot.Screenshot.Length > 100);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, shot.Screenshot[..2]);

        // A host that does not answer gives the browser's error and no markup.
        var gone = await browser.RenderAsync("http://127.0.0.1:9/", 5000, CancellationToken.None);
        Assert.Equal("", gone.Html);
        Assert.StartsWith("net::ERR_", gone.Error);
    }

    [Fact]
    public void LinkedPagesFindPicksTheLinksTheQuestionPointsAt()
    {
        var links = LinkedPages.Find(
            "Compare example.com, then www.example.com/ again, with https://docs.example.org/guide?x=1. " +
            "Not C#.NET, 3.14, http://127.0.0.1/admin or ```fenced.com``` — but see (news.example.net), and last.example.io");

        Assert.Equal(["https://example.com/", "https://docs.example.org/guide?x=1", "https://news.example.net/"], links);
    }

    [Fact]
    public void HtmlTextKeepsTheTextInReadingOrderAndDropsStylesHiddenPartsAndRepeatedLines()
    {
        var doc = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(
            "<body><style>p { color: red }</style><p>First paragraph.</p><div hidden>Hidden offer</div>" +
            "<p style='display:none'>Invisible</p><p>Second<br>line</p><br>" +
            string.Concat(Enumerable.Repeat("Share<br>", 4)) + "<p>Third paragraph.</p></body>");

        var text = HtmlText.ToText(doc.Body!);

        Assert.DoesNotContain("color", text);
        Assert.DoesNotContain("Hidden offer", text);
        Assert.DoesNotContain("Invisible", text);
        Assert.DoesNotContain("Share", text);
        var first = text.IndexOf("First paragraph.");
        var second = text.IndexOf("Second");
        var third = text.IndexOf("Third paragraph.");
        Assert.True(first >= 0 && first < second && second < text.IndexOf("line") && text.IndexOf("line") < third);
    }

    [Fact]
    public async Task ASearchWithNoReachableEngineEndsWithoutSourcesAndWithEachEnginesError()
    {
        var (cfg, _, engine) = engineTests.Program();
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        await using var web = new WebSearchService(engine, new EngineClient(engine), cfg);
        var steps = new List<WebProgress>();

        var outcome = await web.RunAsync([], "tide tables for the north pier", null, false, "", UiText.EL(),
            new SyncProgress(steps.Add), CancellationToken.None);

        Assert.Null(outcome.Block);
        Assert.Empty(outcome.Sources);
        Assert.True(outcome.Log.Searched);
        Assert.True(outcome.Log.Failed);
        // The queries the model planned (the stand-in writes them from the prompt's words), not the question itself.
        var query = Assert.Single(outcome.Log.Queries);
        Assert.Contains("tide tables", query);
        Assert.NotEqual("tide tables for the north pier", query);
        var engines = new List<string> { SearchEngines.DuckDuckGo, SearchEngines.Bing, SearchEngines.Brave, SearchEngines.Wikipedia };
        if (cfg.Value.WebBrowser && HeadlessBrowser.ExePath != null) engines.Add(SearchEngines.Google);
        Assert.Equal(engines.Order(), outcome.Log.Engines.Select(e => e[..e.IndexOf(':')]).Order());
        // Each engine's line carries its error, not a count of results.
        Assert.All(outcome.Log.Engines, e => Assert.DoesNotContain(UiText.BGQ(), e));
        Assert.All(outcome.Log.Engines, e => Assert.NotEmpty(e[(e.IndexOf(':') + 1)..].Trim()));
        Assert.Equal(0, outcome.Log.Results);
        Assert.Empty(outcome.Log.Pages);
        Assert.Contains(steps, s => s.Total == outcome.Log.Queries.Count * engines.Count && s.Done == s.Total);
    }

    [Fact]
    public async Task TheSearchToolCallParsesAsTheModelSendsItAndMalformedArgumentsDoNot()
    {
        var (_, _, engine) = engineTests.Program();
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        ToolCall? call = null;
        await foreach (var e in new EngineClient(engine).StreamChatAsync([new ChatTurn("user", "search the tide tables")], false, "", 200,
                           CancellationToken.None, tools: WebSearchService.Tool(UiText.EL())))
            call ??= e.ToolCalls?.FirstOrDefault(c => c.Name == UiText.aDp());

        Assert.NotNull(call);
        var (queries, recent) = WebSearchService.ParseToolCall(call.Arguments)!.Value;
        Assert.Equal(["search the tide tables"], queries);
        Assert.False(recent);
        (queries, recent) = WebSearchService.ParseToolCall("""{"queries": [" tides ", "", "north pier", "tides"], "recent": true}""")!.Value;
        Assert.Equal(["tides", "north pier"], queries);
        Assert.True(recent);
        foreach (var bad in new[] { null, "", "tides", "[\"tides\"]", "{}", """{"queries": []}""", """{"queries": "tides"}""", """{"queries": ["  "]}""" })
            Assert.Null(WebSearchService.ParseToolCall(bad));
    }

    /// <summary>Reports on the caller's thread, so the steps are all in when the run returns.</summary>
    sealed class SyncProgress(Action<WebProgress> report) : IProgress<WebProgress>
    {
        public void Report(WebProgress value) { lock (this) report(value); }
    }
}
