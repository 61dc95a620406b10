using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Assets;
using Syrinix.Engine;
using Syrinix.Services.Knowledge;

namespace Syrinix.Services.Web;

/// <summary>
/// Web search for chat, research and the API. Pages the question links to are read as they are;
/// otherwise it plans queries (unless given), asks the search engines, reads the best pages, ranks
/// their passages and returns them as a numbered block the answer cites, with the sources behind
/// the numbers and a log of everything it did.
/// </summary>
public sealed class WebSearchService : IAsyncDisposable
{
    /// <summary>How long one page may take to read, browser retry included.</summary>
    private const int ReadMs = 15_000;
    /// <summary>Text kept from each linked page.</summary>
    private const int LinkedChars = 12_000;
    /// <summary>Browser tabs the page reads may use at once.</summary>
    private const int BrowserTabs = 4;
    /// <summary>Passages one page may give, so one long page cannot fill the block.</summary>
    private const int PassagesPerPage = 4;

    private readonly EngineHost engine;
    private readonly EngineClient client;
    private readonly SettingsService cfg;
    private readonly HeadlessBrowser browser = new();
    private readonly SearchEngines engines;
    private readonly PageReader reader;
    private readonly LinkedPages linked;

    public WebSearchService(EngineHost engine, EngineClient client, SettingsService cfg)
    {
        this.engine = engine;
        this.client = client;
        this.cfg = cfg;
        engines = new SearchEngines(browser);
        reader = new PageReader(browser);
        linked = new LinkedPages(reader, browser);
    }

    /// <summary>Queries asked for a depth: basic, normal or max; any other value reads as basic.</summary>
    private static int QueryCount(string depth) => depth == UiText.IM() ? 4 : depth == UiText.EL() ? 2 : 1;

    /// <summary>Pages read and passages kept for a depth; the pages scale with the "max sources read" setting.</summary>
    private (int Pages, int Passages) Budget(string depth) =>
        depth == UiText.IM() ? (cfg.Value.WebTabs * 2, 20)
        : depth == UiText.EL() ? (cfg.Value.WebTabs, 12)
        : (Math.Min(cfg.Value.WebTabs, 3), 6);

    /// <summary>The depth's name as the depth buttons show it.</summary>
    public static string DepthName(string depth) =>
        depth == UiText.IM() ? UiText.lb() : depth == UiText.EL() ? UiText.El() : UiText.lA();

    /// <summary>Starts the browser ahead of the first search, when it is to be used.</summary>
    public void Warm()
    {
        if (cfg.Value.WebBrowser && browser.Available)
            _ = Task.Run(async () => { try { await browser.StartAsync(CancellationToken.None); } catch { } });
    }

    /// <summary>
    /// One web search. <paramref name="noShots"/> takes no screenshots of linked pages (callers with
    /// no answer bubble to show them in); <paramref name="queries"/> skips the planning;
    /// <paramref name="priority"/> marks a question about recent events, which the news engine answers too.
    /// </summary>
    public async Task<WebOutcome> RunAsync(IReadOnlyList<ChatTurn> history, string question,
        IReadOnlyList<ImageAttachment>? images, bool thinking, string effort, string depth,
        IProgress<WebProgress>? progress, CancellationToken ct, bool noShots = false,
        IReadOnlyList<string>? queries = null, bool priority = false)
    {
        var sw = Stopwatch.StartNew();
        var log = new WebSearchLog { Depth = depth };
        var useBrowser = cfg.Value.WebBrowser && browser.Available;
        using var tabs = new SemaphoreSlim(BrowserTabs);

        // The pages the question names are what it asks about: they are read instead of searched.
        var urls = LinkedPages.Find(question);
        if (urls.Count > 0)
        {
            progress?.Report(new WebProgress("Reading the linked pages", 0, urls.Count));
            var pages = await linked.ReadAsync(urls, tabs, useBrowser, !noShots, LinkedChars, ct);
            log.Linked.AddRange(pages.Select(p => new WebPageLog
            {
                Url = p.FinalUrl, Title = p.Title ?? "", Site = p.Site ?? "",
                Status = p.Ok ? UiText.wu() : p.Error ?? "", Screenshot = p.Shot != null,
            }));
            log.Note = $"Read {pages.Count(p => p.Ok)} of {pages.Count} linked pages.";
            log.Seconds = sw.Elapsed.TotalSeconds;
            progress?.Report(new WebProgress("Read the linked pages", urls.Count, urls.Count));
            return new WebOutcome(null, new List<SourceRef>(), log, pages);
        }

        log.Searched = true;
        progress?.Report(new WebProgress("Planning the search"));
        log.Queries.AddRange(queries is { Count: > 0 }
            ? queries.Select(q => q.Trim()).Where(q => q.Length > 0).Distinct()
            : await PlanAsync(history, question, images, thinking, effort, QueryCount(depth), ct));

        // Every query goes to every engine; one failing engine leaves the others.
        var names = new List<string> { SearchEngines.DuckDuckGo, SearchEngines.Bing, SearchEngines.Brave, SearchEngines.Wikipedia };
        if (useBrowser) names.Add(SearchEngines.Google);
        if (priority) names.Add(SearchEngines.BingNews);
        int asked = 0, total = log.Queries.Count * names.Count;
        progress?.Report(new WebProgress("Searching the web", 0, total));
        var results = await Task.WhenAll(log.Queries.SelectMany(q => names.Select(async name =>
        {
            var r = await engines.SearchAsync(name, q, useBrowser, ct);
            progress?.Report(new WebProgress("Searching the web", Interlocked.Increment(ref asked), total));
            return r;
        })));
        foreach (var g in results.GroupBy(r => r.Engine))
        {
            var found = g.Sum(r => r.Hits.Count);
            var errors = g.Select(r => r.Error).OfType<string>().Distinct().ToList();
            log.Engines.Add(found > 0 || errors.Count == 0 ? $"{g.Key}: {found}{UiText.BGQ()}" : $"{g.Key}: {string.Join("; ", errors)}");
        }
        log.Results = results.Sum(r => r.Hits.Count);

        // A page several engines or queries found ranks higher (reciprocal rank fusion).
        var (pageCount, passageCount) = Budget(depth);
        var best = results.SelectMany(r => r.Hits)
            .GroupBy(h => WebRank.NormalizeUrl(h.Url))
            .Select(g => (Hit: g.OrderBy(h => h.Rank).First(), Score: g.Sum(h => 1.0 / (60 + h.Rank))))
            .OrderByDescending(x => x.Score)
            .Take(pageCount)
            .Select(x => x.Hit)
            .ToList();
        if (best.Count == 0)
        {
            log.Failed = results.All(r => r.Error != null);
            log.Note = log.Failed ? "No search engine answered." : "The search found nothing.";
            log.Seconds = sw.Elapsed.TotalSeconds;
            return new WebOutcome(null, new List<SourceRef>(), log);
        }

        int read = 0;
        progress?.Report(new WebProgress("Reading pages", 0, best.Count));
        var pagesRead = await Task.WhenAll(best.Select(async hit =>
        {
            var page = await reader.ReadAsync(hit.Url, tabs, ReadMs, ct);
            progress?.Report(new WebProgress("Reading pages", Interlocked.Increment(ref read), best.Count));
            return (Hit: hit, Page: page);
        }));
        var logs = pagesRead.Select(x => new WebPageLog
        {
            Url = x.Page.FinalUrl, Title = x.Page.Title.Length > 0 ? x.Page.Title : x.Hit.Title, Site = x.Page.Site,
            Status = x.Page.Ok ? UiText.wu() : x.Page.Error ?? "", Via = x.Page.Ok ? x.Page.Via : null,
            Published = x.Page.Published ?? x.Hit.Date,
        }).ToList();
        log.Pages.AddRange(logs);

        // The pages' passages, ranked against the question and the queries.
        var passages = pagesRead.SelectMany((x, i) => x.Page.Ok
                ? Chunker.Split([new Section(x.Page.Text)]).Select(c => (Page: i, c.Text))
                : [])
            .ToList();
        log.Passages = passages.Count;
        progress?.Report(new WebProgress("Ranking passages", 0, passages.Count));
        var terms = WebRank.Terms(question + " " + string.Join(" ", log.Queries));
        var scores = passages.Select(p => WebRank.Score(terms, p.Text)).ToArray();
        if (depth == UiText.IM() && passages.Count > 0 && engine.IsReady && engine.EmbedStatus != "disabled")
        {
            try
            {
                var q = (await client.EmbedAsync([question], true, ct))[0];
                var v = await client.EmbedAsync(passages.Select(p => p.Text).ToList(), false, ct);
                // Meaning first; the shared words only break ties.
                scores = scores.Select((s, i) => Cosine(q, v[i]) + 0.1 * s).ToArray();
                log.Embedded = true;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { /* the word ranking stands */ }
        }
        var kept = Enumerable.Range(0, passages.Count)
            .OrderByDescending(i => scores[i])
            .GroupBy(i => passages[i].Page).SelectMany(g => g.Take(PassagesPerPage))
            .OrderByDescending(i => scores[i])
            .Take(passageCount)
            .ToList();

        // One source a page, numbered in the order of its best passage; passages keep page order.
        var sources = new List<SourceRef>();
        var block = new StringBuilder();
        foreach (var g in kept.GroupBy(i => passages[i].Page))
        {
            var page = pagesRead[g.Key].Page;
            var n = sources.Count + 1;
            logs[g.Key].Source = n;
            var top = passages[g.First()].Text;
            sources.Add(new SourceRef
            {
                Index = n, Url = page.FinalUrl, Name = logs[g.Key].Title, Location = page.Site,
                Snippet = top.Length > 280 ? top[..280].TrimEnd() + "…" : top,
            });
            block.Append('[').Append(n).Append("] ").Append(logs[g.Key].Title).Append(" — ").Append(page.Site)
                .Append(page.Published != null ? ", " + page.Published : "").Append('\n').Append(page.FinalUrl).Append('\n');
            foreach (var i in g.OrderBy(i => i)) block.Append(passages[i].Text.Trim()).Append("\n\n");
        }

        log.Note = $"Read {logs.Count(l => l.Status == UiText.wu())} of {logs.Count} pages; {sources.Count} became sources.";
        log.Seconds = sw.Elapsed.TotalSeconds;
        progress?.Report(new WebProgress("Done", best.Count, best.Count));
        return new WebOutcome(sources.Count > 0 ? block.ToString().TrimEnd() : null, sources, log);
    }

    /// <summary>The queries the model writes for the question, in the light of the conversation; the
    /// question itself when the engine is not running or gives none.</summary>
    private async Task<List<string>> PlanAsync(IReadOnlyList<ChatTurn> history, string question,
        IReadOnlyList<ImageAttachment>? images, bool thinking, string effort, int count, CancellationToken ct)
    {
        if (!engine.IsReady) return [question];
        var prompt = "Question: " + question + $"\n\nToday is {DateTime.Now:yyyy-MM-dd}. Write up to {count} web search queries " +
                     "that together find what the question above needs: a few keywords each, in the question's language, with " +
                     "what the conversation so far says the question refers to spelled out.";
        var format = new JsonObject
        {
            ["type"] = "json_schema",
            ["json_schema"] = new JsonObject
            {
                ["name"] = "queries",
                ["schema"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject { ["queries"] = QueriesSchema(count) },
                    ["required"] = new JsonArray("queries"),
                },
            },
        };
        try
        {
            var done = await client.CompleteAsync([.. history, new ChatTurn("user", prompt, images)], thinking, effort,
                thinking ? 4096 : 400, ct, format);
            if (done.Ok && ParseToolCall(done.Text) is { } planned)
                return planned.Item1.Take(count).ToList();
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        return [question];
    }

    private static JsonObject QueriesSchema(int count) => new()
    {
        ["type"] = "array",
        ["items"] = new JsonObject { ["type"] = "string" },
        ["minItems"] = 1,
        ["maxItems"] = count,
    };

    /// <summary>The search tool the model is offered in chat.</summary>
    public static JsonArray Tool(string depth) =>
    [
        new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = UiText.aDp(),
                ["description"] = "Search the web and read the best pages. Use it when the answer needs current facts, " +
                                  "figures, news or sources you are not sure of; answer directly when it does not.",
                ["parameters"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["queries"] = QueriesSchema(QueryCount(depth)),
                        ["recent"] = new JsonObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "true when the question is about news or recent events",
                        },
                    },
                    ["required"] = new JsonArray("queries"),
                },
            },
        },
    ];

    /// <summary>The tool call's queries (trimmed, empty and repeated ones dropped) and its recent flag;
    /// null when the arguments are no JSON object with at least one query.</summary>
    public static (List<string>, bool)? ParseToolCall(string? arguments)
    {
        try
        {
            if (JsonNode.Parse(arguments ?? "") is not JsonObject o || o["queries"] is not JsonArray list) return null;
            var queries = list.OfType<JsonValue>()
                .Select(v => v.TryGetValue<string>(out var q) ? q.Trim() : "")
                .Where(q => q.Length > 0).Distinct().ToList();
            if (queries.Count == 0) return null;
            return (queries, o["recent"] is JsonValue r && r.TryGetValue<bool>(out var recent) && recent);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The user turn the model answers from: the linked pages, the web results and the
    /// document excerpts (numbered on from the web results), then the question.</summary>
    public static string BuildPrompt(string question, string? block, string? knowledge, IReadOnlyList<LinkedPage>? links,
        int imagesBefore)
    {
        var prompt = new StringBuilder();
        if (links is { Count: > 0 })
        {
            var design = LinkedPages.DesignIntent(question);
            prompt.Append(LinkedPages.Instructions(links.Count, links.Any(l => l.Shot != null), design)).Append("\n\n")
                .Append(LinkedPages.Block(links, imagesBefore, design)).Append("\n\n");
        }
        if (block != null || knowledge != null)
            prompt.Append("Answer the question below from the numbered sources that follow. End each sentence that uses " +
                          "them with its bracketed source numbers, e.g. \"… [2]\" or \"… [1,3]\". If they do not answer it, " +
                          "say so and what is missing instead of guessing.\n\n");
        if (block != null) prompt.Append("--- WEB RESULTS ---\n").Append(block.Trim()).Append("\n--- END WEB RESULTS ---\n\n");
        if (knowledge != null) prompt.Append("--- DOCUMENT EXCERPTS ---\n").Append(knowledge.Trim()).Append("\n--- END EXCERPTS ---\n\n");
        return prompt.Length == 0 ? question : prompt.Append("Question: ").Append(question).ToString();
    }

    private static double Cosine(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }

    public ValueTask DisposeAsync() => browser.DisposeAsync();
}
