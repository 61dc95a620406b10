/*
 * Fetches a URL and turns it into a WebPage of title, site, dates and capped plain text. ReadAsync
 * first does a plain HTTP GET through one shared client and reads a size-capped body. It then
 * sends the body either to the PDF path (ApplyFileBytesAsync) or to HTML extraction (Extract),
 * which combines meta and JSON-LD dates with a DOM walk and a Readability pass. If the plain
 * result failed, is short, looks like a bot screen or an empty script shell, and did not come from
 * the PDF path, the page is rendered in the headless browser under a caller-supplied semaphore,
 * and the rendered result is kept when it is better. FinalizeText then sets or clears the error
 * from the text length and blanks any text that still matches the bot-screen patterns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Syrinix.Services.Knowledge;

namespace Syrinix.Services.Web;

/// <summary>
/// Result object that the reader fills in place; Ok holds only when no error is set and some text
/// was extracted.
/// </summary>
public sealed class WebPage
{
    public string Url { get; init; } = "";
    public string FinalUrl { get; set; } = "";
    public string Title { get; set; } = "";
    public string Site { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Normalised to yyyy-MM-dd by Iso, or null when no source gave a usable date.
    /// </summary>
    public string? Published { get; set; }
    public string? Updated { get; set; }
    /// <summary>
    /// Records how the text was obtained: "http", "browser" or "file", as set by ReadAsync and
    /// ApplyFileBytesAsync.
    /// </summary>
    public string Via { get; set; } = "";
    public string? Error { get; set; }
    public bool Ok => Error == null && Text.Length > 0;
}

/// <summary>
/// Page reader. For any URL:
///   1. Fetch with a browser-like HTTP client (decompression, cookies,
///      timeouts, redirects; capped download).
///   2. Extraction: SmartReader's Readability port for the main article and
///      an AngleSharp DOM walk, plus JSON-LD / OpenGraph / meta tags for the
///      publish and modified dates. PDFs go through the document parser.
///   3. Bot walls, script-only shells and thin results are retried in the
///      headless browser.
/// Output is capped in length.
/// </summary>
public sealed partial class PageReader
{
    /// <summary>
    /// ReadCappedAsync stops only after the buffer passes this cap, so a body can exceed it by up
    /// to one read chunk.
    /// </summary>
    private const int MaxDownload = 6 * 1024 * 1024;
    /// <summary>
    /// Larger cap, used only when the response declares application/pdf.
    /// </summary>
    private const int MaxFileDownload = 20 * 1024 * 1024;
    /// <summary>
    /// Length limit that Cap applies to extracted text on both the HTML and the PDF paths.
    /// </summary>
    private const int MaxPageChars = 60000;
    /// <summary>Successful fetch but tiny extraction (JS-gated page, link farm):
    /// worth a rendered retry.</summary>
    private const int ThinTextChars = 700;
    /// <summary>Below this much text a result counts as empty or too little.</summary>
    private const int MinTextChars = 150;

    /// <summary>
    /// A single parser instance is used by every call, including the extractions run through
    /// Task.Run.
    /// </summary>
    static readonly AngleSharp.Html.Parser.HtmlParser Html = new();
    private readonly HeadlessBrowser _browser;

    /// <summary>
    /// Created once per process, so its cookie container and connection pool are shared by every
    /// request sent through Http.
    /// </summary>
    private static readonly HttpClient Client = CreateHttp();

    /// <summary>
    /// Registers the code-page encodings so DecodeHtml can resolve charsets such as windows-1252,
    /// which .NET does not include by default.
    /// </summary>
    static PageReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public PageReader(HeadlessBrowser browser) => _browser = browser;

    /// <summary>Shared client for the rest of the app — one connection pool
    /// process-wide instead of a new client + handler per request. No default
    /// headers are set; callers add them per request.</summary>
    public static HttpClient Http => Client;

    /// <summary>
    /// The handler follows up to 8 redirects and decompresses every supported encoding; the 30 s
    /// client timeout applies alongside the per-call deadline in ReadAsync, and whichever expires
    /// first ends the request.
    /// </summary>
    private static HttpClient CreateHttp()
    {
        var c = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 8,
            UseCookies = true,
            CookieContainer = new CookieContainer(),
            ConnectTimeout = TimeSpan.FromSeconds(6),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 8,
        })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        return c;
    }

    /// <summary>
    /// Adds the headers shared by all browser-like requests without header validation; the accept
    /// value can be overridden per call.
    /// </summary>
    public static void BrowserHeaders(HttpRequestMessage req,
        string accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8")
    {
        req.Headers.TryAddWithoutValidation("User-Agent", HeadlessBrowser.UserAgent);
        req.Headers.TryAddWithoutValidation("Accept", accept);
        req.Headers.TryAddWithoutValidation("Accept-Language", AcceptLanguage);
    }

    /// <summary>Accept-Language matching the machine's UI culture, e.g.
    /// 'pt-PT, pt;q=0.9, en-US;q=0.8, en;q=0.7'.</summary>
    public static string AcceptLanguage { get; } = BuildAcceptLanguage();

    /// <summary>
    /// For culture en-GB this gives 'en-GB, en;q=0.9'; any other language gets its own tag at 0.9
    /// plus English fallbacks at 0.8 and 0.7.
    /// </summary>
    private static string BuildAcceptLanguage()
    {
        var c = CultureInfo.CurrentUICulture;
        var two = c.TwoLetterISOLanguageName;   // "pt" (even for culture "pt-PT")
        return two == "en" ? $"{c.Name}, en;q=0.9" : $"{c.Name}, {two};q=0.9, en-US;q=0.8, en;q=0.7";
    }

    /// <summary>
    /// The linked token source applies timeoutMs to both the fetch and the browser step while still
    /// honouring ct. Only cancellation of ct escapes as an exception, because the catch filters
    /// turn deadline timeouts into page errors.
    /// </summary>
    public async Task<WebPage> ReadAsync(string url, SemaphoreSlim browserGate, int timeoutMs,
        CancellationToken ct)
    {
        var page = new WebPage { Url = url, FinalUrl = url, Via = "http" };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeoutMs);
        var t = deadline.Token;

        // 1) Plain fetch — no browser needed.
        byte[] body = [];
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            BrowserHeaders(req);
            req.Headers.TryAddWithoutValidation("Upgrade-Insecure-Requests", "1");
            req.Headers.TryAddWithoutValidation("Sec-Fetch-Dest", "document");
            req.Headers.TryAddWithoutValidation("Sec-Fetch-Mode", "navigate");
            req.Headers.TryAddWithoutValidation("Sec-Fetch-Site", "none");
            req.Headers.TryAddWithoutValidation("Sec-Fetch-User", "?1");
            // ResponseHeadersRead makes the content type available before the body is read, so the
            // download cap can be chosen by type.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, t);
            // After automatic redirects, RequestMessage holds the last requested URI, so the final
            // URL is taken from it.
            page.FinalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? url;
            var mt = resp.Content.Headers.ContentType?.MediaType;
            var isPdf = mt == "application/pdf";
            body = await ReadCappedAsync(resp, isPdf ? MaxFileDownload : MaxDownload, t);

            // A non-success status skips extraction and leaves Text empty, which forces the
            // browser step; the '%PDF-' signature check also catches PDFs served under a different
            // content type.
            if (!resp.IsSuccessStatusCode)
                page.Error = $"HTTP {(int)resp.StatusCode}";
            else if (isPdf || (body.Length >= 5 && Encoding.ASCII.GetString(body, 0, 5) == "%PDF-"))
                await ApplyFileBytesAsync(page, body, t);
            else
            {
                // With a declared charset the bytes are decoded here; without one, AngleSharp
                // parses the raw stream and detects the encoding itself.
                var charset = resp.Content.Headers.ContentType?.CharSet;
                var html = charset != null ? DecodeHtml(body, charset) : null;
                var bytes = body;
                await Task.Run(() => Extract(page, html != null
                    ? Html.ParseDocument(html)
                    : Html.ParseDocument(new MemoryStream(bytes))), t);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Deadline timeouts end up here too, because the filter checks only the caller's
            // token.
            page.Error = ErrorMessage(ex);
        }

        // 2) Escalate to the real browser when the plain result is unusable:
        // failed fetch, bot wall, script-only shell or a thin extraction.
        if (!ct.IsCancellationRequested && page.Via != "file"
            && (page.Error != null || page.Text.Length < ThinTextChars || IsBotWall(page) || LooksLikeSpaShell(body)))
        {
            try
            {
                // The gate limits how many renders run at once across calls, and time spent
                // waiting counts against the same deadline. Release sits in finally so a failed
                // render never keeps a slot.
                await browserGate.WaitAsync(t);
                try
                {
                    // Renders the original url rather than FinalUrl; the browser's own final URL
                    // is preferred when it reports one.
                    var rendered = await _browser.FetchDomAsync(url, t, settleMs: 1600);
                    if (rendered.Html?.Length > 0)
                    {
                        var renderedPage = new WebPage
                        {
                            Url = url,
                            FinalUrl = string.IsNullOrEmpty(rendered.FinalUrl) ? page.FinalUrl : rendered.FinalUrl,
                            Via = "browser",
                        };
                        await Task.Run(() => Extract(renderedPage, Html.ParseDocument(rendered.Html)), t);
                        // The rendered page replaces the plain one only if it is not a bot screen
                        // and the plain one failed, was a bot screen, or had less text. For
                        // example, 400 plain characters against 2000 rendered switches to the
                        // render, while 300 rendered against 400 plain keeps the plain page.
                        if (!IsBotWall(renderedPage)
                            && (page.Error != null || IsBotWall(page) || renderedPage.Text.Length > page.Text.Length))
                            page = renderedPage;
                    }
                }
                finally { browserGate.Release(); }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // ??= keeps an earlier fetch error instead of overwriting it with the browser's
                // failure.
                page.Error ??= ErrorMessage(ex);
            }
        }

        return FinalizeText(page);
    }

    /// <summary>
    /// Order matters: short successes first become errors. Then an error not starting with
    /// "blocked" is cleared when at least 150 characters of non-bot text exist, for example a
    /// browser failure after a plain fetch that had already yielded 500 characters. Finally, any
    /// bot-screen text is emptied.
    /// </summary>
    private static WebPage FinalizeText(WebPage page)
    {
        if (page.Error == null && page.Text.Length < MinTextChars)
            page.Error = page.Text.Length == 0 ? "nothing readable on the page" : "too little text on the page";
        // Never let a bot-screen masquerade as the page's content.
        if (page.Error != null && !page.Error.StartsWith("blocked") && page.Text.Length >= MinTextChars
            && !IsBotWall(page)) page.Error = null;
        if (IsBotWall(page)) { page.Text = ""; page.Error ??= "blocked by a bot check"; }
        return page;
    }

    /// <summary>
    /// Uses the inner exception's message when there is one, otherwise the outer message.
    /// </summary>
    private static string ErrorMessage(Exception ex) => ex.InnerException?.Message ?? ex.Message;

    /// <summary>
    /// Reads in 80 KB chunks and stops once the total exceeds max, leaving the rest of the body
    /// unread; the result can be up to one chunk larger than max.
    /// </summary>
    private static async Task<byte[]> ReadCappedAsync(HttpResponseMessage r, int max, CancellationToken t)
    {
        await using var stream = await r.Content.ReadAsStreamAsync(t);
        var ms = new MemoryStream();
        var buf = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buf, t)) > 0)
        {
            ms.Write(buf, 0, read);
            if (ms.Length > max) break;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Quotes and spaces are trimmed from the charset; an unknown name makes GetEncoding throw, and
    /// the bytes are then decoded as UTF-8. The windows-1252 default applies only to a null
    /// charset.
    /// </summary>
    private static string DecodeHtml(byte[] bytes, string? charset)
    {
        try
        {
            return Encoding.GetEncoding(charset?.Trim('"', ' ') ?? "windows-1252").GetString(bytes);
        }
        catch { return Encoding.UTF8.GetString(bytes); }
    }

    /// <summary>Fills the page's title, site, dates and text from a parsed document.</summary>
    public static void Extract(WebPage page, IHtmlDocument doc)
    {
        page.Title = WebUtility.HtmlDecode(
            Meta("og:title", "twitter:title") ?? doc.Title ?? "").Trim();
        page.Site = Meta("og:site_name") ?? Host(page.FinalUrl);

        // All JSON-LD blocks are joined into one string so JsonLd can search them with a single
        // regex.
        var ld = new StringBuilder();
        foreach (var n in doc.QuerySelectorAll("script[type='application/ld+json']"))
            ld.Append(n.TextContent).Append('\n');
        // The publish date comes from the meta tags in the listed order, then JSON-LD
        // datePublished, then the first time element's datetime attribute; Iso normalises
        // whichever value is found first.
        page.Published = Iso(Meta(
                "article:published_time", "og:article:published_time", "datePublished",
                "pubdate", "publish_date", "parsely-pub-date", "dc.date.issued",
                "sailthru.date", "cXenseParse:recs:publishtime", "date")
            ?? JsonLd(ld.ToString(), "datePublished")
            ?? doc.QuerySelector("time[datetime]")?.GetAttribute("datetime"));
        page.Updated = Iso(Meta("article:modified_time", "og:updated_time", "dateModified",
                "lastmod")
            ?? JsonLd(ld.ToString(), "dateModified"));
        // An update date equal to the publish date adds nothing, so it is dropped.
        if (page.Updated == page.Published) page.Updated = null;

        // Two extractions: the AngleSharp DOM walk and SmartReader's Readability
        // port. If Readability found a real article, trust its isolation;
        // otherwise keep the DOM walk.
        var domText = doc.Body == null ? "" : HtmlText.ToText(doc.Body);
        var articleText = "";
        try
        {
            // Readability over the already-parsed document.
            var art = new SmartReader.Reader(page.FinalUrl, doc) { Debug = false }.GetArticle();
            if (art.Completed && !string.IsNullOrEmpty(art.Content))
            {
                var adoc = Html.ParseDocument("<body>" + art.Content + "</body>");
                articleText = adoc.Body == null ? "" : HtmlText.ToText(adoc.Body, pageChrome: true);
                if (page.Title.Length == 0 && !string.IsNullOrEmpty(art.Title)) page.Title = art.Title;
                // Readability's date is used only when no earlier source produced one and its year
                // is after 1995.
                if (page.Published == null)
                    page.Published = art.PublicationDate is { Year: > 1995 } d
                        ? d.ToString("yyyy-MM-dd") : null;
            }
        }
        catch { /* keep the DOM walk */ }

        // Readability text wins if it is non-empty and at least min(3000, 40% of the DOM text).
        // With 10000 DOM characters it needs 3000; with 2000 DOM characters it needs 800.
        page.Text = Cap((articleText.Length >= Math.Min(3000, domText.Length * 0.4) && articleText.Length > 0)
            ? articleText : domText);
        if (page.Title.Length == 0) page.Title = page.Site;

        // Closes over doc and tries the names in order, returning the first non-empty trimmed
        // content of a meta tag matched by either property or name.
        string? Meta(params string[] names)
        {
            foreach (var name in names)
            {
                var tag = doc.QuerySelector($"meta[property='{name}'], meta[name='{name}']");
                if (tag?.GetAttribute("content") is { Length: > 0 } v) return v.Trim();
            }
            return null;
        }
    }

    // ---- metadata -----------------------------------------------------------
    /// <summary>A string value for a key in the page's JSON-LD text.</summary>
    private static string? JsonLd(string? json, string key)
    {
        if (json == null) return null;
        // Captures only a quoted value 6 to 60 characters long with no embedded quote; the first
        // match anywhere in the combined JSON-LD text wins.
        var v = Regex.Match(json, "\"" + key + @"""\s*:\s*\""([^\""]{6,60})\""");
        return v.Success ? v.Groups[1].Value : null;
    }

    /// <summary>
    /// Parses with the invariant culture, treating zone-less values as UTC, and accepts years 1996
    /// to 2099. Otherwise it falls back to the first four-two-two digit dash group found in the raw
    /// string, or returns null.
    /// </summary>
    private static string? Iso(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (DateTimeOffset.TryParse(s.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var d) && d.Year is > 1995 and < 2100)
            return d.ToString("yyyy-MM-dd");
        var m = Regex.Match(s, @"\d{4}-\d{2}-\d{2}");
        return m.Success ? m.Value : null;
    }

    private static string Cap(string s) => s.Length > MaxPageChars ? s[..MaxPageChars] : s;

    public static string Host(string url)
    {
        try
        {
            var h = new Uri(url).Host;
            return h.StartsWith("www.", StringComparison.Ordinal) ? h[4..] : h;
        }
        catch { return url; }
    }

    // A page that is still a bot/verification screen, not content the user
    // asked for: short, with the wall's own vocabulary in the title or the
    // opening text.
    private static bool IsBotWall(WebPage page)
    {
        // Pages over 2500 characters count as content whatever their wording; shorter ones are
        // tested on the title plus the first 1200 characters.
        if (page.Text.Length > 2500) return false;
        var head = page.Title + "\n" + (page.Text.Length > 1200 ? page.Text[..1200] : page.Text);
        return BotMarkers().IsMatch(head);
    }

    /// <summary>An empty single-page-app shell or a noscript notice asking for JavaScript.</summary>
    private static bool LooksLikeSpaShell(byte[] b)
    {
        // Decodes at most 200000 bytes, always as UTF-8, whatever charset the response declared.
        var s = Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 200000));
        return SpaMarker().IsMatch(s);
    }

    /// <summary>
    /// Re-checks the PDF signature, because the content type alone decides nothing here. The bytes
    /// go to a uniquely named file for DocumentParser, and finally deletes the file on every
    /// outcome.
    /// </summary>
    private async Task ApplyFileBytesAsync(WebPage page, byte[] download, CancellationToken ct)
    {
        page.Via = "file";
        if (download.Length < 5 || Encoding.ASCII.GetString(download, 0, 5) != "%PDF-")
        {
            page.Error = "not a PDF";
            return;
        }
        var folder = Directory.CreateDirectory(Path.Combine(AppPaths.DataDir, "cache", "pagefiles")).FullName;
        var tmp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            await File.WriteAllBytesAsync(tmp, download, ct);
            var pf = await Task.Run(() => DocumentParser.ParseAsync(tmp, ct), ct);
            // Trimmed, non-empty sections are joined with blank lines, then capped.
            page.Text = Cap(string.Join("\n\n", pf.Sections.Select(s => s.Text.Trim()).Where(s => s.Length > 0)));
            // The title comes from the URL's file name, so '/files/annual-report_v2.pdf' becomes
            // 'annual report v2'.
            page.Title = Path.GetFileNameWithoutExtension(new Uri(page.FinalUrl).AbsolutePath).Replace('-', ' ').Replace('_', ' ');
            if (page.Text.Length == 0) page.Error = pf.Note ?? "nothing extractable in the PDF";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; any other failure becomes a page error.
            page.Error = "PDF read failed: " + ex.Message;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Case-insensitive phrases that IsBotWall looks for in a short page's title and opening text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("just a moment|attention required|access denied|verify(ing)? you are (a )?human|are you a robot|enable javascript and cookies|please enable (javascript|cookies)|unusual traffic|captcha|request unsuccessful|pardon our interruption|checking your browser|ddos protection|403 forbidden|you have been blocked|press (&|and) hold|prove your humanity|security check|robot check", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex BotMarkers();
    /// <summary>
    /// Matches an empty root container with one of the listed ids, or a noscript notice that
    /// mentions requiring JavaScript within its first 200 characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<div id=\"(root|app|__next|__nuxt)\"[^>]*>\\s*</div>|<noscript>[^<]{0,200}(enable|requires?) javascript", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex SpaMarker();
}
