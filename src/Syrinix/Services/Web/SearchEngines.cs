using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Syrinix.Services.Web;

/// <summary>
/// Metasearch over several public search engines. Each engine answers on its own, so one failing
/// engine leaves the others untouched.
/// </summary>
public sealed class SearchEngines(HeadlessBrowser browser)
{
    public const string DuckDuckGo = "DuckDuckGo", Bing = "Bing", Brave = "Brave", Google = "Google",
        Wikipedia = "Wikipedia", BingNews = "Bing News";

    private static readonly HtmlParser Parser = new();
    private readonly HeadlessBrowser browser = browser;

    private static string Lang
    {
        get
        {
            var l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Falls back to "en" whenever the culture's language name is not two letters long.
            return l.Length == "en".Length ? l : "en";
        }
    }

    private static string Region
    {
        get
        {
            // Any failure to read the current region falls back to "US".
            try { return RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant(); }
            catch { return "US"; }
        }
    }

    /// <summary>
    /// Static, so a pause set by one instance holds for every instance; times are UTC.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> PausedUntil = new();

    // Client that only asks where a result link redirects to; redirects themselves are not followed.
    private static readonly HttpClient RedirectProbe = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(5)
    })
    {
        // Overall cap per probe, on top of the 5 s connect limit.
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Engines that failed recently are quietly passed over rather than retried on every query.
    /// </summary>
    public static bool Paused(string engine) => PausedUntil.TryGetValue(engine, out var until) && DateTime.UtcNow < until;

    /// <summary>
    /// One engine. A failing engine returns an empty list with its error so the others still answer;
    /// only a cancellation by the caller propagates.
    /// </summary>
    public async Task<EngineResult> SearchAsync(string engine, string query, bool useBrowser,
        CancellationToken ct)
    {
        // Started before the pause check; a paused engine reports 0 ms.
        var sw = Stopwatch.StartNew();
        if (Paused(engine))
            return new EngineResult(engine, new List<SearchHit>(), "engine paused after repeated errors", 0);
        try
        {
            // Linked to the caller's token, so the filters below can tell the engine deadline
            // apart from a caller cancellation.
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Engines that may load through the browser get a longer deadline.
            to.CancelAfter(engine is Google or Bing ? 16_000 : 9_000);
            var hits = engine switch
            {
                DuckDuckGo => await DuckDuckGoAsync(query, to.Token),
                Bing => await BingAsync(query, useBrowser && browser.Available, to.Token),
                Brave => await BraveAsync(query, to.Token),
                Google => useBrowser && browser.Available
                    ? await GoogleAsync(query, to.Token)
                    : new List<SearchHit>(),
                Wikipedia => await WikipediaAsync(query, to.Token),
                BingNews => await BingNewsAsync(query, to.Token),
                _ => new List<SearchHit>(),
            };
            // Keeps only absolute http/https links and, per normalized URL, the first and
            // best-ranked one. Ranks are not renumbered, so gaps can remain.
            var clean = hits.Where(h => Uri.TryCreate(h.Url, UriKind.Absolute, out var u)
                    && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
                .GroupBy(h => WebRank.NormalizeUrl(h.Url))
                .Select(g => g.First())
                .ToList();
            return new EngineResult(engine, clean, null, sw.Elapsed.TotalMilliseconds);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The per-engine deadline fired; a cancellation by the caller still propagates.
            return new EngineResult(engine, new List<SearchHit>(), "timed out", sw.Elapsed.TotalMilliseconds);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A wrapped exception reports its inner message so it can match the pause list below.
            var message = ex.InnerException?.Message ?? ex.Message;
            // Only these exact messages pause the engine (Google for 30 minutes, the others for
            // 10); any other error is retried on the next query.
            if (message is "the engine shows a human-verification page" or "hard block"
                or "page load timed out" or "no challenge")
                PausedUntil[engine] = DateTime.UtcNow.AddMinutes(engine == Google ? 30 : 10);
            return new EngineResult(engine, new List<SearchHit>(), message, sw.Elapsed.TotalMilliseconds);
        }
    }

    private static async Task<string> GetStringAsync(string url, CancellationToken ct, HttpMethod? method = null,
        HttpContent? body = null, string accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8")
    {
        using var req = new HttpRequestMessage(method ?? HttpMethod.Get, url) { Content = body };
        PageReader.BrowserHeaders(req, accept);
        using var resp = await PageReader.Http.SendAsync(req, ct);
        // The body is read before the status check; a non-success status throws "HTTP 503" style
        // text, which never pauses an engine.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + (int)resp.StatusCode);
        return text;
    }

    /// <summary>
    /// Collapses every whitespace run to one space before decoding entities; a missing element
    /// gives "".
    /// </summary>
    private static string Text(IElement? e) => e is null ? ""
        : WebUtility.HtmlDecode(string.Join(' ', e.TextContent.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries)));

    private static async Task<List<SearchHit>> DuckDuckGoAsync(string q, CancellationToken ct)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["q"] = q,
            ["kl"] = Region.ToLowerInvariant() + "-" + Lang,
            ["b"] = "",
        });
        var html = await GetStringAsync("https://html.duckduckgo.com/html/", ct, HttpMethod.Post, form);
        var doc = Parser.ParseDocument(html)!;
        // A challenge page instead of results.
        if (doc.QuerySelector(".anomaly-modal__challenge") is not null
            || html.Contains("unfortunately, bots use duckduckgo too"))
            throw new HttpRequestException("the engine shows a human-verification page");
        var results = new List<SearchHit>();
        foreach (var r in doc.QuerySelectorAll(".result"))
        {
            // Ads are skipped and do not use up a rank.
            if (r.ClassList.Contains("result--ad")) continue;
            var a = r.QuerySelector("a.result__a");
            var href = a?.GetAttribute("href");
            if (href is null) continue;
            if (href.StartsWith("//")) href = "https:" + href;
            // DDG sometimes redirects through its own host with the real URL in uddg.
            if (Uri.TryCreate(href, UriKind.Absolute, out var dh) && dh.Host.EndsWith("duckduckgo.com"))
                href = QueryParam(dh, "uddg") ?? href;
            if (href.Contains("duckduckgo.com")) continue;
            // Rank counts only the hits kept, starting at 1.
            results.Add(new SearchHit(href, Text(a), Text(r.QuerySelector(".result__snippet")), "DuckDuckGo",
                results.Count + 1));
        }
        return results;
    }

    private async Task<List<SearchHit>> BingAsync(string q, bool useBrowser, CancellationToken ct)
    {
        var url = "https://www.bing.com/search?q=" + Uri.EscapeDataString(q)
            + "&setlang=" + Lang + "-" + Region;
        string html;
        if (useBrowser)
        {
            // Render budget of 9 s sits inside the 16 s engine deadline.
            var page = await browser.RenderAsync(url, 9_000, ct);
            // The browser's error text becomes the exception message, so "hard block" and similar
            // can pause the engine.
            if (page.Error is not null) throw new HttpRequestException(page.Error);
            html = page.Html;
        }
        else
        {
            html = await GetStringAsync(url, ct);
        }
        var doc = Parser.ParseDocument(html)!;
        var results = new List<SearchHit>();
        foreach (var li in doc.QuerySelectorAll("li.b_algo"))
        {
            var a = li.QuerySelector("h2 a");
            var href = UnwrapBingLink(a?.GetAttribute("href"));
            if (href is null) continue;
            results.Add(new SearchHit(href, Text(a), Text(li.QuerySelector(".b_caption p")), Bing,
                results.Count + 1));
        }
        return results;
    }

    // Links on the engine's own host carry the target base64url-encoded after a two-character prefix.
    private static string? UnwrapBingLink(string? href)
    {
        if (href is null || !Uri.TryCreate(href, UriKind.Absolute, out var uri))
            return null;
        // Links to other hosts are already direct and pass unchanged.
        if (!uri.Host.EndsWith("bing.com"))
            return href;
        var encoded = QueryParam(uri, "u");
        // With no "u" value beyond the two-character prefix, there is nothing to decode and the
        // hit is dropped.
        if (encoded is null || encoded.Length < 3)
            return null;
        try
        {
            // Drops the two-character prefix, then turns base64url into standard base64 ('-' to
            // '+', '_' to '/').
            var base64 = encoded[2..].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: 10 characters get 2 '=' and 12 get none, because (4 - 0)
            // % 4 is 0.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch
        {
            // Text that is not valid base64 drops the hit rather than keeping the redirect link.
            return null;
        }
    }

    private static async Task<List<SearchHit>> BraveAsync(string q, CancellationToken ct)
    {
        var html = await GetStringAsync("https://en.wikipedia.org/w/index.php?search=" + Uri.EscapeDataString(q)
            + "&fulltext=1&ns0=1&limit=10", ct);
        var doc = Parser.ParseDocument(html)!;
        var results = new List<SearchHit>();
        // The title link is chosen by its href, not by document order.
        foreach (var block in doc.QuerySelectorAll(".mediasearch-result"))
        {
            var a = block.QuerySelectorAll("a").FirstOrDefault(x =>
                !(x.GetAttribute("href") ?? "").Contains("/wiki/File:"));
            if (a is null) continue;
            var heading = block.QuerySelector(".mw-search-result-heading");
            // The heading text wins when it is not empty.
            var title = Text(heading).Length > 0 ? Text(heading) : Text(a);
            var snippet = Text(block.QuerySelector(".searchresult"));
            results.Add(new SearchHit(a.GetAttribute("href")!, title, snippet, Brave,
                results.Count + 1));
        }
        return results;
    }

    private async Task<List<SearchHit>> GoogleAsync(string q, CancellationToken ct)
    {
        var page = await browser.RenderAsync("https://html.duckduckgo.com/html/?q=" + Uri.EscapeDataString(q)
            + "&kl=" + Lang + "-" + Region.ToLowerInvariant() + "&b=", 9_000, ct);
        if (page.Error is not null) throw new HttpRequestException(page.Error);
        if (page.Url.Contains("y.js") || page.Html.Contains("anomaly-modal__captcha"))
            throw new HttpRequestException("the engine shows a human-verification page");
        var doc = Parser.ParseDocument(page.Html)!;
        var results = new List<SearchHit>();
        var seen = new HashSet<IElement>();
        foreach (var a in doc.QuerySelectorAll("a"))
        {
            var r = a.Closest("li,div");
            var href = a.GetAttribute("href");
            if (r is null || href is null) continue;
            if (href.StartsWith("/y.js?ad_domain=") && Uri.TryCreate("https://www.bing.com" + href,
                    UriKind.Absolute, out var absolute))
                href = QueryParam(absolute, "q") ?? QueryParam(absolute, "url");
            else if (href.StartsWith("/l/?kh="))
                href = "https://www.bing.com" + href;
            if (href is null || !href.StartsWith("https://")) continue;
            if (Uri.TryCreate(href, UriKind.Absolute, out var link)
                && (link.Host.Contains("bing.com") && !link.AbsolutePath.StartsWith("/y.js")
                    || link.Host.EndsWith("duckduckgo.com")))
                continue;
            // Only a result that yields a hit claims a row.
            var hit = r;
            // Climbs while the parent still holds at most one link, so the hit becomes the widest
            // ancestor that belongs to this link alone, stopping below body.
            while (hit.ParentElement is { } container
                   && container.QuerySelectorAll("a[href]").Length <= 1
                   && container.LocalName != "body")
                hit = container;
            // A second link inside an already claimed container adds no row.
            if (!seen.Add(hit)) continue;
            var title = Text(a);
            var snippetElement = hit.QuerySelector("[class*=snippet],[class*=summary],[class*=excerpt]");
            // Without a snippet-like element, the longest paragraph over 40 characters that does
            // not repeat the title is used.
            var snippet = snippetElement is null
                ? hit.QuerySelectorAll("p").Select(Text).Where(text => text.Length > 40 && !text.Contains(title))
                    .OrderByDescending(text => text.Length).FirstOrDefault() ?? ""
                : Text(snippetElement);
            // Caps the snippet at 400 characters.
            if (snippet.Length > 400) snippet = snippet[..400];
            results.Add(new SearchHit(href, title, snippet, Google, results.Count + 1));
        }
        // Resolves all hits at once, drops those that came back null and renumbers ranks 1..n so
        // no gaps remain.
        return (await Task.WhenAll(results.Select(hit => ResolveAsync(hit, ct)))).OfType<SearchHit>()
            .Select((hit, index) => hit with { Rank = index + 1 }).ToList();
    }

    private static async Task<SearchHit?> ResolveAsync(SearchHit hit, CancellationToken ct)
    {
        if (!hit.Url.StartsWith("https://"))
            return hit;
        try
        {
            // One short request that does not follow redirects: only the Location header is used.
            using var req = new HttpRequestMessage(HttpMethod.Get, hit.Url);
            req.Headers.TryAddWithoutValidation("User-Agent", HeadlessBrowser.UserAgent);
            using var response = await RedirectProbe.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            var location = response.Headers.Location;
            // A response without a Location header drops the hit, so links that do not redirect
            // never reach the results.
            if (location is null)
                return null;
            // A relative Location is resolved against the Bing host.
            var target = location.IsAbsoluteUri ? location : new Uri(new Uri("https://www.bing.com"), location);
            // A /ck/a target carries the real link in q or url; if neither parses, the hit is
            // dropped.
            if (target.Host.Contains("bing.com") && target.AbsolutePath == "/ck/a")
                target = Uri.TryCreate(QueryParam(target, "q") ?? QueryParam(target, "url"), UriKind.Absolute,
                    out var wrapped)
                    ? wrapped : null;
            // A target still on a search engine host is not a result.
            if (target is null || target.Host.Contains("bing.com") || target.Host.EndsWith("duckduckgo.com"))
                return null;
            return hit with { Url = target.ToString() };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private static async Task<List<SearchHit>> BingNewsAsync(string q, CancellationToken ct)
    {
        var xml = await GetStringAsync("https://www.bing.com/news/search?q=" + Uri.EscapeDataString(q)
            + "&format=rss&mkt=" + Lang + "-" + Region, ct,
            accept: "application/rss+xml,application/xml;q=0.9,*/*;q=0.8");
        var results = new List<SearchHit>();
        foreach (var item in XDocument.Parse(xml).Descendants("item"))
        {
            var url = (string?)item.Element("link");
            if (url is null) continue;
            // Bing-hosted links carry the article URL in the url parameter.
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.EndsWith("bing.com"))
                url = QueryParam(u, "url") ?? url;
            // Dates that do not parse leave the hit undated; parsed ones keep their own offset and
            // drop seconds.
            string? published = DateTimeOffset.TryParse((string?)item.Element("pubDate"),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd HH:mm") : null;
            // The description is parsed as HTML so only its text becomes the snippet.
            results.Add(new SearchHit(url, WebUtility.HtmlDecode((string?)item.Element("title") ?? ""),
                Text(Parser.ParseDocument("<body>" + (string?)item.Element("description"))!.Body), "Bing News",
                results.Count + 1, published));
        }
        return results;
    }

    private static async Task<List<SearchHit>> WikipediaAsync(string q, CancellationToken ct)
    {
        var lang = Lang;
        var body = await GetStringAsync($"https://{lang}.wikipedia.org/w/api.php?action=query&list=search"
            + "&format=json&formatversion=2&srprop=snippet&srsearch=" + Uri.EscapeDataString(q) + "&srlimit=10",
            ct, accept: "application/json");
        using var json = JsonDocument.Parse(body);
        var results = new List<SearchHit>();
        // A reply without a "query.search" array throws and is reported as the engine's error.
        foreach (var r in json.RootElement.GetProperty("query").GetProperty("search").EnumerateArray())
        {
            var key = r.GetProperty("title").GetString();
            if (key is null) continue;
            var title = r.TryGetProperty("title", out var t) ? t.GetString() ?? key : key;
            var description = r.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() + " " : "";
            var snippet = r.TryGetProperty("snippet", out var s) && s.ValueKind == JsonValueKind.String
                ? Text(Parser.ParseDocument("<body>" + s.GetString())!.Body) : "";
            // The title is escaped into the path; description and snippet are joined by one space.
            results.Add(new SearchHit($"https://{lang}.wikipedia.org/wiki/"
                + Uri.EscapeDataString(key), title + " ", description + snippet, Wikipedia, results.Count + 1));
        }
        return results;
    }

    private static string? QueryParam(Uri u, string name)
    {
        // The first matching name wins; parts without '=' or with an empty name are skipped.
        foreach (var kv in u.Query.TrimStart('?').Split('&'))
        {
            var eq = kv.IndexOf('=');
            if (eq > 0 && kv[..eq] == name)
                return Uri.UnescapeDataString(kv[(eq + 1)..].Replace('+', ' '));
        }
        return null;
    }
}
