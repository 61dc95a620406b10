/*
 * Finds up to three links in a prompt, reads each one as plain text and, when a headless browser
 * is available, as a rendered capture with a screenshot and a JSON design measurement, then turns
 * the results into text for the model. Find pulls distinct URLs from outside code fences.
 * ReadAsync starts the text read and the browser capture for every URL at the same time, with all
 * of them sharing one tab semaphore. Describe turns the measurement JSON into a line-by-line
 * design document. Block and Instructions then build the page block and the guidance that goes
 * with it. Block numbers screenshots from the caller's count of earlier images, in page order.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Assets;

namespace Syrinix.Services.Web;

/// <summary>
/// The study includes the exact pages behind URLs the prompt links to: what a URL says is not always what its
/// page contains. This reads up to three named URLs the way a browser would — readable text plus a screenshot —
/// and, when a rendered page is available, measures what a site is actually made of: the computed typography,
/// colours, spacing and controls.
/// </summary>
public sealed partial class LinkedPages(PageReader reader, HeadlessBrowser capture)
{
    /// <summary>
    /// Find stops as soon as it has this many distinct URLs, so any later links in the prompt are
    /// dropped.
    /// </summary>
    public const int MaxLinks = 3;

    // A full laptop viewport: sites reflow — and so change what they say — below it.
    const int ViewportWidth = 1280, ViewportHeight = 800, CaptureHeight = 2400;

    /// <summary>
    /// In design mode, Block cuts each page's text to this many characters and adds an ellipsis, so
    /// the measured design outweighs the page copy.
    /// </summary>
    public const int DesignTextChars = 1800;

    /// <summary>
    /// A browser-side function that calls itself and returns one JSON string. It scans the first
    /// 5000 body elements and skips any under 2px, any starting below 5000px and any that are
    /// hidden. Background colours are weighted by area, capped at 1920×2000. Text colours are
    /// weighted by the length of each element's own text nodes, with headings counted apart.
    /// Colours with alpha under 0.15 are dropped. Custom properties come only from :root/html/body
    /// rules in the first 40 sheets. If the page yields fewer than three sections, the tallest one
    /// is split into its children, up to three times.
    /// </summary>
    public const string DesignScript =
        "(() => {\n" +
        "  const cs = el => getComputedStyle(el);\n" +
        "  const shown = el => { const r = el.getBoundingClientRect(), s = cs(el); return r.width > 1 && r.height > 1 && s.visibility !== 'hidden' && s.display !== 'none' && +s.opacity > 0.05; };\n" +
        "  const hex = c => { const m = c && c.match(/rgba?\\(([^)]+)\\)/); if (!m) return null; const p = m[1].split(/[\\s,\\/]+/).filter(Boolean).map(parseFloat);\n" +
        "    if (p.length >= 4 && p[3] < 0.15) return null; return '#' + p.slice(0, 3).map(v => Math.round(v).toString(16).padStart(2, '0')).join(''); };\n" +
        "  const txt = (el, n) => ((el && (el.innerText || el.textContent)) || '').replace(/\\s+/g, ' ').trim().slice(0, n);\n" +
        "  const fam = s => s.fontFamily.replace(/\"/g, \"'\");\n" +
        "  const type = sel => { const el = [...document.querySelectorAll(sel)].find(shown); if (!el) return null; const s = cs(el);\n" +
        "    return { font: fam(s), size: s.fontSize, weight: s.fontWeight, lh: s.lineHeight, ls: s.letterSpacing, tt: s.textTransform, color: hex(s.color), sample: txt(el, 60) }; };\n" +
        "  const add = (o, k, v) => { if (k) o[k] = (o[k] || 0) + v; };\n" +
        "  const bg = {}, fg = {}, hd = {}, bd = {}, grads = [];\n" +
        "  const els = [...document.body.querySelectorAll('*')].slice(0, 5000);\n" +
        "  for (const el of els) {\n" +
        "    const r = el.getBoundingClientRect(); if (r.width < 2 || r.height < 2 || r.top > 5000) continue;\n" +
        "    const s = cs(el); if (s.display === 'none' || s.visibility === 'hidden' || +s.opacity < 0.05) continue;\n" +
        "    add(bg, hex(s.backgroundColor), Math.min(r.width, 1920) * Math.min(r.height, 2000));\n" +
        "    if (s.backgroundImage.includes('gradient') && grads.length < 4 && r.width * r.height > 20000) grads.push(s.backgroundImage.slice(0, 160));\n" +
        "    const own = [...el.childNodes].filter(n => n.nodeType === 3).map(n => n.textContent.trim()).join(' ').length;\n" +
        "    if (own > 0) add(/^H[1-6]$/.test(el.tagName) ? hd : fg, hex(s.color), own);\n" +
        "    if (parseFloat(s.borderTopWidth) > 0 && s.borderTopStyle !== 'none') add(bd, hex(s.borderTopColor), r.width);\n" +
        "  }\n" +
        "  const top = (o, n) => Object.entries(o).sort((a, b) => b[1] - a[1]).slice(0, n).map(e => e[0]);\n" +
        "  const vars = {};\n" +
        "  for (const sh of [...document.styleSheets].slice(0, 40)) { let rules; try { rules = sh.cssRules; } catch (e) { continue; }\n" +
        "    for (const r of rules) { if (!r.selectorText || !/^(:root|html|body)(\\s*,\\s*(:root|html|body))*$/.test(r.selectorText.trim())) continue;\n" +
        "      for (const p of r.style) if (p.startsWith('--') && Object.keys(vars).length < 48) { const v = r.style.getPropertyValue(p).trim(); if (v.length < 90) vars[p] = v; } } }\n" +
        "  const box = s => ({ radius: s.borderRadius, shadow: s.boxShadow !== 'none' ? s.boxShadow.slice(0, 110) : null,\n" +
        "    border: parseFloat(s.borderTopWidth) > 0 && s.borderTopStyle !== 'none' ? s.borderTopWidth + ' ' + s.borderTopStyle + ' ' + hex(s.borderTopColor) : null });\n" +
        "  const buttons = [...document.querySelectorAll('a, button, [role=button], input[type=submit]')].filter(shown).filter(el => {\n" +
        "      const s = cs(el), r = el.getBoundingClientRect(); return r.height >= 24 && r.height <= 90 && txt(el, 40).length > 0 && (hex(s.backgroundColor) || (parseFloat(s.borderTopWidth) > 0 && s.borderTopStyle !== 'none')); })\n" +
        "    .slice(0, 8).map(el => { const s = cs(el); return Object.assign({ text: txt(el, 40), bg: hex(s.backgroundColor), color: hex(s.color), padding: s.padding,\n" +
        "      font: s.fontWeight + ' ' + s.fontSize, tt: s.textTransform, height: Math.round(el.getBoundingClientRect().height) }, box(s)); });\n" +
        "  const cards = [];\n" +
        "  for (const el of els) { if (cards.length >= 4) break; const r = el.getBoundingClientRect(); if (r.width < 180 || r.width > 760 || r.height < 120 || r.height > 900) continue;\n" +
        "    const s = cs(el); if (s.boxShadow === 'none' && !(parseFloat(s.borderTopWidth) > 0 && s.borderTopStyle !== 'none')) continue; if (parseFloat(s.borderRadius) < 2 && s.boxShadow === 'none') continue;\n" +
        "    cards.push(Object.assign({ bg: hex(s.backgroundColor), padding: s.padding, size: Math.round(r.width) + 'x' + Math.round(r.height), heading: txt(el.querySelector('h1,h2,h3,h4,h5,strong'), 50) }, box(s))); }\n" +
        "  const head = document.querySelector('header, [role=banner]') || document.querySelector('nav');\n" +
        "  let header = null;\n" +
        "  if (head && shown(head)) { const s = cs(head), r = head.getBoundingClientRect();\n" +
        "    let pos = s.position; for (let p = head.parentElement; p && pos === 'static' && p !== document.body; p = p.parentElement) { const q = cs(p).position; if (q === 'fixed' || q === 'sticky') pos = q; }\n" +
        "    header = { position: pos, height: Math.round(r.height), bg: hex(s.backgroundColor), blur: s.backdropFilter && s.backdropFilter !== 'none' ? s.backdropFilter : null,\n" +
        "      logo: !!head.querySelector('img, svg'), links: [...head.querySelectorAll('a, button')].filter(shown).map(a => txt(a, 28)).filter(Boolean).slice(0, 14) }; }\n" +
        "  const root = document.querySelector('main') || document.body;\n" +
        "  let secs = [...root.children].filter(shown).filter(el => el.getBoundingClientRect().height > 40);\n" +
        "  for (let i = 0; i < 3 && secs.length > 0 && secs.length < 3; i++) { const big = secs.reduce((a, b) => b.getBoundingClientRect().height > a.getBoundingClientRect().height ? b : a);\n" +
        "    const kids = [...big.children].filter(shown).filter(el => el.getBoundingClientRect().height > 40); if (kids.length < 2) break; secs = secs.flatMap(e => e === big ? kids : [e]); }\n" +
        "  if (root !== document.body) { const f = document.querySelector('footer'); if (f && shown(f) && !secs.includes(f)) secs.push(f); if (head && shown(head) && !secs.some(e => e.contains(head))) secs.unshift(head); }\n" +
        "  const cols = el => { let best = 1; for (const c of [el, ...el.querySelectorAll('*')].slice(0, 400)) { const s = cs(c); if (s.display.includes('grid') || s.display.includes('flex')) {\n" +
        "      const k = [...c.children].filter(shown); if (k.length < 2) continue; const t0 = k[0].getBoundingClientRect().top; const row = k.filter(x => Math.abs(x.getBoundingClientRect().top - t0) < 6).length;\n" +
        "      if (row > best && row <= 8 && k[0].getBoundingClientRect().width > 80) best = row; } } return best; };\n" +
        "  let width = 0; for (const el of els.slice(0, 1500)) { const r = el.getBoundingClientRect(); const s = cs(el); if (r.width > width && r.width < innerWidth - 24 && r.width > 480 && (s.marginLeft === 'auto' || s.maxWidth !== 'none') && Math.abs(r.left + r.width / 2 - innerWidth / 2) < 6) width = r.width; }\n" +
        "  const sections = secs.slice(0, 18).map(el => { const r = el.getBoundingClientRect(), s = cs(el); const h = el.querySelector('h1, h2, h3');\n" +
        "    let b = hex(s.backgroundColor); const bi = s.backgroundImage !== 'none' ? (s.backgroundImage.includes('gradient') ? s.backgroundImage.slice(0, 120) : 'image') : null;\n" +
        "    return { tag: el.tagName.toLowerCase(), id: (el.id || (typeof el.className === 'string' ? el.className : '')).slice(0, 40), top: Math.round(r.top + scrollY), height: Math.round(r.height), bg: b, bgImage: bi,\n" +
        "      heading: txt(h, 80), columns: cols(el), images: el.querySelectorAll('img, picture, video').length, icons: el.querySelectorAll('svg').length,\n" +
        "      buttons: [...el.querySelectorAll('a, button')].filter(shown).filter(a => hex(cs(a).backgroundColor)).map(a => txt(a, 24)).filter(Boolean).slice(0, 3), text: txt(el, 160) }; });\n" +
        "  const fonts = [...new Set([...document.fonts].filter(f => f.status === 'loaded').map(f => f.family.replace(/[\"']/g, '') + ' ' + f.weight))].slice(0, 12);\n" +
        "  const links = [...document.querySelectorAll('link[href*=\"fonts.googleapis\"], link[href*=\"fonts.bunny\"], link[href*=\"use.typekit\"], link[href*=\"fonts.cdnfonts\"]')].map(l => l.href).slice(0, 3);\n" +
        "  const cls = (document.body.innerHTML.match(/class=\"[^\"]{0,200}\"/g) || []).slice(0, 400).join(' ');\n" +
        "  const fw = [];\n" +
        "  if (/\\b(?:sm|md|lg):[a-z]|\\b(?:px|py|mt|mb)-\\d|\\btext-(?:gray|slate|zinc)-\\d/.test(cls)) fw.push('Tailwind CSS');\n" +
        "  if (/\\bcol-(?:sm|md|lg)-\\d|\\bbtn-primary\\b|\\bnavbar-expand/.test(cls)) fw.push('Bootstrap');\n" +
        "  if (document.querySelector('[data-framer-name], [class*=\"framer-\"]')) fw.push('Framer');\n" +
        "  if (document.querySelector('html[data-wf-page], [class*=\"w-nav\"]')) fw.push('Webflow');\n" +
        "  if (document.getElementById('__next')) fw.push('Next.js');\n" +
        "  const meta = n => { const m = document.querySelector('meta[name=\"' + n + '\"], meta[property=\"' + n + '\"]'); return m ? m.content.slice(0, 200) : null; };\n" +
        "  return JSON.stringify({ title: document.title, description: meta('description') || meta('og:description'), theme: meta('theme-color'),\n" +
        "    scheme: cs(document.documentElement).colorScheme, viewport: innerWidth, pageHeight: document.documentElement.scrollHeight,\n" +
        "    colors: { background: top(bg, 7), text: top(fg, 5), headings: top(hd, 3), borders: top(bd, 3), gradients: grads },\n" +
        "    type: { body: type('body'), h1: type('h1'), h2: type('h2'), h3: type('h3'), p: type('p'), small: type('small, .small, figcaption'), link: type('main a, article a, p a') },\n" +
        "    fonts, fontLinks: links, vars, buttons, cards, header, contentWidth: Math.round(width), sections, frameworks: fw,\n" +
        "    images: document.images.length, svgs: document.querySelectorAll('svg').length, videos: document.querySelectorAll('video').length });\n" +
        "})()";

    /// <summary>
    /// Non-greedy and Singleline, so each fenced block is matched on its own across line breaks.
    /// Callers replace matches with a space, which stops the words on either side from joining.
    /// </summary>
    [GeneratedRegex("```.*?```", RegexOptions.Singleline)] private static partial Regex CodeFence();

    // An http(s) URL, a www. host, or a bare domain with a known TLD and an optional path. Kept narrow enough
    // that "C#.NET" or a decimal doesn't read as a link.
    [GeneratedRegex(@"(?<![@\w.])" +
        @"(?:https?://[^\s<>""'`\[\]{}|\\^]+" +
        @"|www\.[a-z0-9-]+(?:\.[a-z0-9-]+)+(?:/[^\s<>""'`\[\]{}|\\^]*)?" +
        @"|[a-z0-9][a-z0-9-]*(?:\.[a-z0-9-]+)*\.(?:com|net|org|io|ai|dev|app|co|au|uk|de|fr|nl|ca|us|me|so|sh|xyz|tech|design|studio|site|website|store|shop|blog|info|biz|gg|tv|fm|cc|ly|nz|jp|in|es|it|se|no|dk|fi|ch|at|be|pl|cz|br|mx|page|agency|digital|online|cloud|space|live|world|ui|run|works|tools|media|news)(?:/[^\s<>""'`\[\]{}|\\^]*)?" +
        @"(?![\w-]))", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();

    /// <summary>
    /// Word-bounded and case-insensitive, so "make it look like example.com" matches through "look
    /// like", while "layouts" does not match "layout".
    /// </summary>
    [GeneratedRegex(@"\b(?:design|designs|designed|style|styled|styling|look(?:s)? like|look and feel|layout|theme|themed|inspired|inspiration|aesthetic|template|clone|replicate|recreate|mimic|similar to|in the style of|based on|reference|colou?r scheme|palette|typography|fonts?|vibe|branding|ui|ux|redesign)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex DesignWords();

    /// <summary>Whether the prompt, outside its code fences, asks about design or look and feel.</summary>
    public static bool DesignIntent(string message) => DesignWords().IsMatch(CodeFence().Replace(message, " "));

    /// <summary>The links the prompt names: http(s) or a bare domain, in the order given, duplicates dropped —
    /// "review two versions of the same proposal" must not cost a slot to repetition.</summary>
    public static List<string> Find(string message)
    {
        // The fenced code is removed before scanning, so URLs inside pasted code never take a
        // slot; normalized is reused on each loop pass.
        string text = CodeFence().Replace(message, " "), normalized;
        var urls = new List<string>();
        // Matches come back left to right, which keeps the result in the order the prompt gives.
        foreach (Match raw in UrlPattern().Matches(text))
        {
            // Trailing sentence punctuation and markdown emphasis are stripped, so "see
            // example.com." gives "example.com" and "**example.com**" loses its closing asterisks.
            string url = raw.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', '\'', '"', '*', '_');
            if (url.Count(c => c == '(') < url.Count(c => c == ')')) url = url.TrimEnd(')'); // markdown `(site.com)`
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))                // bare domain: assume https
                url = "https://" + url;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
                || parsed.Scheme is not ("http" or "https") || parsed.IsLoopback
                || parsed.Host.Count(c => c == '.') == 0)
                continue;
            // Duplicates are judged on whatever WebRank.NormalizeUrl maps to the same string, but
            // the list keeps the first form seen as its absolute URI.
            normalized = WebRank.NormalizeUrl(parsed.AbsoluteUri);
            if (urls.Any(u => WebRank.NormalizeUrl(u) == normalized)) continue;
            urls.Add(parsed.AbsoluteUri);
            // Counting only distinct URLs means repeats never use up one of the MaxLinks slots.
            if (urls.Count == MaxLinks) break;
        }
        // Empty when the prompt names no usable link; callers get a list, never null.
        return urls;
    }

    /// <summary>Reads them all concurrently, sharing one tab gate.</summary>
    public async Task<List<LinkedPage>> ReadAsync(IReadOnlyList<string> urls, SemaphoreSlim tabs,
                                                  bool useBrowser, bool shots, int maxChars, CancellationToken ct)
        => (await Task.WhenAll(urls
            .Select(url => ReadAsync(url, tabs, useBrowser, shots, maxChars, ct)).ToList())).ToList();

    /// <summary>
    /// Reads one URL. The text read and the optional browser capture are started together, each
    /// with the same 15000 limit, and the two results are then merged into one LinkedPage. The
    /// capture is skipped when useBrowser is false or the browser is not available; the page then
    /// has no design document and no screenshot.
    /// </summary>
    private async Task<LinkedPage> ReadAsync(string url, SemaphoreSlim tabs,
        bool useBrowser, bool shots, int maxChars, CancellationToken ct)
    {
        // Started but not yet awaited, so the read runs alongside the capture started on the next
        // line.
        Task<WebPage> page = reader.ReadAsync(url, tabs, 15000, ct);
        // Null means no capture was attempted, as opposed to a capture that returned no result.
        Task<CapturedPage?>? render = useBrowser && capture.Available
            ? capture.CaptureAsync(url, UiText.BKf(), ViewportWidth, ViewportHeight, CaptureHeight, 15000, ct) : null;
        // Both tasks are already running, so awaiting them one after the other adds no time beyond
        // the slower of the two.
        WebPage read = await page;
        CapturedPage? captured = render is null ? null : await render;

        ImageAttachment? shot = null;
        byte[]? bytes = captured?.Screenshot;
        // A screenshot is saved only when the caller asked for shots and the capture returned
        // bytes. The file name uses the captured host, and a failed save leaves shot null instead
        // of failing the page.
        if (shots && bytes?.Length > 0)
            try { shot = await ImageStore.SaveAsync(bytes, "LinkedPage-" + PageReader.Host(captured!.Url) + ".jpg"); }
            catch { /* a failed thumbnail leaves the text */ }

        string? design = captured?.Design;
        // A design string of two characters or fewer, such as "{}", is treated as no measurement.
        // Describe can still return an empty string on invalid JSON, and Block later skips that.
        string? described = design is { Length: > 2 } ? Describe(design, captured!.Url) : null;
        // A failed read contributes no text, even if it returned some.
        string text = read.Ok ? read.Text : "";
        // Example: with maxChars 4000 and a 6000-character page, the first 4000 characters are
        // kept, trailing whitespace is trimmed, and "…" is added.
        if (text.Length > maxChars) text = text[..maxChars].TrimEnd() + "…";
        // Title order: the reader's title, then the capture's title, then empty.
        string title = read.Title.Length > 0 ? read.Title : captured?.Title ?? "";
        // Resolved address: the capture's final URL if the capture finished without an error,
        // otherwise the reader's final URL, and the originally named URL as the last fallback.
        string resolved = captured is { Error: null } ? captured.Url
            : read.FinalUrl.Length > 0 ? read.FinalUrl : url;
        // An error is recorded only when the page produced no text, no description and no
        // screenshot. The reader's error comes first, then the capture's, then a fixed message.
        string? error = text.Length == 0 && described is null && shot is null
            ? read.Error ?? captured?.Error ?? "The page had no readable content."
            : null;
        // The host is taken from the resolved address, so a redirect to another domain shows the
        // domain that was actually read.
        return new LinkedPage(url, resolved, title, PageReader.Host(resolved), text, described, shot, error);
    }

    /// <summary>
    /// Renders a page's measured design into the model's design document: colours, typography, custom
    /// properties, controls, cards, header, content width and sections.
    /// </summary>
    public static string Describe(string json, string url)
    {
        // Invalid JSON gives an empty document, which Block leaves out entirely.
        JsonElement j;
        try { j = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { return ""; }

        var doc = new StringBuilder();
        // The opening line is always written; a missing or non-numeric value shows as 0 through
        // GetIntProperty.
        doc.Append($"{UiText.ajP()}{GetIntProperty(j, "viewport")}{UiText.ajQ()}{GetIntProperty(j, "pageHeight")}{UiText.ajR()}");
        // The scheme is written only when it is present and differs from the value UiText.Qk()
        // returns.
        string scheme = GetStringProperty(j, UiText.ajr());
        if (scheme.Length > 0 && scheme != UiText.Qk())
            doc.Append($"{UiText.ajS()}{scheme}");
        doc.Append(UiText.NI());

        // A missing object comes back as a default element, so every lookup under it yields an
        // empty result instead of throwing.
        JsonElement colors = GetElementProperty(j, UiText.ajs());
        // The first two colour lists are always written, using JoinOrNone's fallback when empty.
        // The next two lists appear only when they hold at least one string.
        doc.Append(UiText.ajT()).Append(JoinOrNone(GetStringArrayProperty(colors, UiText.ajt())))
           .Append(UiText.ajU()).Append(JoinOrNone(GetStringArrayProperty(colors, UiText.gz())));
        if (GetStringArrayProperty(colors, UiText.aju()).Any())
            doc.Append(UiText.ajV()).Append(JoinOrNone(GetStringArrayProperty(colors, UiText.aju())));
        if (GetStringArrayProperty(colors, UiText.ajv()).Any())
            doc.Append(UiText.ajW()).Append(JoinOrNone(GetStringArrayProperty(colors, UiText.ajv())));
        // The theme value is added to the colour line only when the JSON has a non-empty string
        // for it.
        string theme = GetStringProperty(j, UiText.ajw());
        if (theme.Length > 0)
            doc.Append(UiText.ajX()).Append(theme);
        doc.Append(UiText.NI());
        // A further colour list is written on its own line, joined with its own separator, and
        // only when it is non-empty.
        if (GetStringArrayProperty(colors, UiText.ajx()).Any())
            doc.Append(UiText.ajY()).Append(string.Join(UiText.aJW(), GetStringArrayProperty(colors, UiText.ajx()))).Append('\n');

        // Written only for a non-empty object, and capped at its first 36 properties in document
        // order.
        JsonElement vars = GetElementProperty(j, UiText.ajy());
        if (vars.ValueKind == JsonValueKind.Object && vars.EnumerateObject().Any())
            doc.Append(UiText.ajZ())
               .Append(string.Join(UiText.mQ(), vars.EnumerateObject().Take(36).Select(p => p.Name + UiText.ZQ() + p.Value.GetString())))
               .Append('\n');

        // The type header is always written; each of the seven roles gets a line only when its
        // entry is an object.
        JsonElement type = GetElementProperty(j, UiText.cv());
        doc.Append(UiText.ajz());
        // Roles are written in this fixed order whatever order the JSON uses, and a missing role
        // is skipped without a gap.
        foreach (string role in new[] { UiText.aJt(), UiText.uD(), UiText.yc(), UiText.xa(), UiText.dF(), UiText.dA(), UiText.fz() })
        {
            JsonElement style = GetElementProperty(type, role);
            if (style.ValueKind != JsonValueKind.Object) continue;
            doc.Append($"{UiText.aKA()}{role}{UiText.ZQ()}{GetStringProperty(style, UiText.aKa())} {GetStringProperty(style, UiText.aKB())}" +
                       $"{UiText.aKb()}{GetStringProperty(style, UiText.aKC())}{UiText.aKc()}{GetStringProperty(style, UiText.aKD())}");
            // Spacing values equal to the marker from UiText.Qk() are left out, so only
            // non-default spacing is reported.
            string spacing = GetStringProperty(style, UiText.aKd());
            if (spacing.Length > 0 && spacing != UiText.Qk())
                doc.Append($"{UiText.aKE()}{spacing}");
            // A transform equal to the marker from UiText.ka() is left out.
            string transform = GetStringProperty(style, UiText.aAt());
            if (transform.Length > 0 && transform != UiText.ka())
                doc.Append($"{UiText.lF()}{transform}");
            doc.Append($"{UiText.aKe()}{GetStringProperty(style, UiText.aKF())}");
            // Only the first two roles carry a text sample, which keeps the type section short.
            if (role == UiText.aJt() || role == UiText.uD())
            {
                string sample = GetStringProperty(style, UiText.aKf());
                if (sample.Length > 0)
                    doc.Append($"{UiText.aKG()}{sample}{UiText.aKg()}");
            }
            doc.Append('\n');
        }

        // Two top-level string lists, each written on its own line only when non-empty; the first
        // is joined with UiText.lF() and the second with spaces.
        if (GetStringArrayProperty(j, UiText.aKH()).Any())
            doc.Append(UiText.aKh()).Append(string.Join(UiText.lF(), GetStringArrayProperty(j, UiText.aKH()))).Append('\n');
        if (GetStringArrayProperty(j, UiText.aKI()).Any())
            doc.Append(UiText.aKi()).Append(string.Join(" ", GetStringArrayProperty(j, UiText.aKI()))).Append('\n');

        // The header line is written only for an object. A missing background falls back to the
        // text from UiText.aKL().
        JsonElement header = GetElementProperty(j, UiText.iI());
        if (header.ValueKind == JsonValueKind.Object)
        {
            doc.Append($"{UiText.aKJ()}{GetStringProperty(header, UiText.aKj())}{UiText.lF()}{GetIntProperty(header, UiText.Va())}" +
                       $"{UiText.aKK()}{Or(GetStringProperty(header, UiText.aKk()), UiText.aKL())}");
            string blur = GetStringProperty(header, UiText.aKl());
            if (blur.Length > 0)
                doc.Append($"{UiText.aKM()}{blur}");
            // The flag is appended only when the JSON value is literally true; false, null and a
            // missing value all add nothing.
            if (GetElementProperty(header, UiText.iT()).ValueKind == JsonValueKind.True)
                doc.Append(UiText.aKm());
            if (GetStringArrayProperty(header, UiText.aKN()).Any())
                doc.Append(UiText.aKn()).Append(string.Join(UiText.eG(), GetStringArrayProperty(header, UiText.aKN())));
            doc.Append('\n');
        }

        // At most the first six buttons are written, even when the array holds more.
        JsonElement buttons = GetElementProperty(j, UiText.aKO());
        if (buttons.ValueKind == JsonValueKind.Array && buttons.GetArrayLength() > 0)
        {
            doc.Append(UiText.aKo());
            foreach (JsonElement button in buttons.EnumerateArray().Take(6))
            {
                doc.Append($"{UiText.aKP()}{GetStringProperty(button, UiText.gz())}{UiText.aKp()}{Or(GetStringProperty(button, UiText.aKk()), UiText.ka())}" +
                           $"{UiText.aKQ()}{GetStringProperty(button, UiText.aKF())}{UiText.lF()}{GetStringProperty(button, UiText.aKa())}" +
                           $"{UiText.aKq()}{GetStringProperty(button, UiText.aKR())}{UiText.lF()}{UiText.aKr()}{GetIntProperty(button, UiText.Va())}" +
                           $"{UiText.aKS()}{GetStringProperty(button, UiText.aKs())}");
                // Radius, shadow and a non-default transform are optional parts, each added only
                // when present.
                string radius = GetStringProperty(button, UiText.aKT());
                if (radius.Length > 0)
                    doc.Append($"{UiText.aKt()}{radius}");
                string shadow = GetStringProperty(button, UiText.aKU());
                if (shadow.Length > 0)
                    doc.Append($"{UiText.aKu()}{shadow}");
                string transform = GetStringProperty(button, UiText.aAt());
                if (transform.Length > 0 && transform != UiText.ka())
                    doc.Append($"{UiText.lF()}{transform}");
                doc.Append('\n');
            }
        }

        // Unlike buttons, every card in the array is written.
        JsonElement cards = GetElementProperty(j, UiText.aKV());
        if (cards.ValueKind == JsonValueKind.Array && cards.GetArrayLength() > 0)
        {
            doc.Append(UiText.aKv());
            foreach (JsonElement card in cards.EnumerateArray())
            {
                // Card background also falls back to the text from UiText.aKL() when missing.
                doc.Append($"{UiText.aKA()}{GetStringProperty(card, UiText.aKB())}{UiText.aKW()}{Or(GetStringProperty(card, UiText.aKk()), UiText.aKL())}" +
                           $"{UiText.aKq()}{GetStringProperty(card, UiText.aKR())}{UiText.aKw()}{GetStringProperty(card, UiText.aKs())}");
                string radius = GetStringProperty(card, UiText.aKT());
                if (radius.Length > 0)
                    doc.Append($"{UiText.aKt()}{radius}");
                string shadow = GetStringProperty(card, UiText.aKU());
                if (shadow.Length > 0)
                    doc.Append($"{UiText.aKu()}{shadow}");
                string heading = GetStringProperty(card, UiText.aKX());
                if (heading.Length > 0)
                    doc.Append($"{UiText.aKG()}{heading}{UiText.aKg()}");
                doc.Append('\n');
            }
        }

        // Written only when the number is positive; 0 covers both a missing value and a
        // measurement that found nothing.
        if (GetIntProperty(j, UiText.aKx()) > 0)
            doc.Append($"{UiText.aKY()}{GetIntProperty(j, UiText.aKx())}{UiText.aKy()}");

        // Sections are numbered from 1 through the pre-incremented index, in array order.
        JsonElement sections = GetElementProperty(j, UiText.aKZ());
        if (sections.ValueKind == JsonValueKind.Array && sections.GetArrayLength() > 0)
        {
            doc.Append(UiText.aKz());
            int index = 0;
            foreach (JsonElement section in sections.EnumerateArray())
            {
                doc.Append($"{++index}{UiText.akA()}{GetStringProperty(section, UiText.aka())}{UiText.akB()}");
                string id = GetStringProperty(section, UiText.Ed());
                if (id.Length > 0)
                    doc.Append($"{UiText.akb()}{id}{UiText.TP()}");
                doc.Append($"{UiText.akC()}{GetIntProperty(section, UiText.akc())}{UiText.akD()}{GetIntProperty(section, UiText.Va())}{UiText.akd()}");
                string background = GetStringProperty(section, UiText.aKk());
                if (background.Length > 0)
                    doc.Append($"{UiText.akE()}{background}");
                string image = GetStringProperty(section, UiText.ake());
                // One marker value is written as a fixed phrase; any other image value is written
                // after the same separator used for the background.
                if (image.Length > 0)
                    doc.Append(image == UiText.dQ() ? UiText.akF() : UiText.akE() + image);
                // Counts are reported only above their thresholds: greater than 1, greater than 0
                // and greater than 2, so a one-item section adds nothing.
                if (GetIntProperty(section, UiText.akf()) > 1)
                    doc.Append($"{UiText.lF()}{GetIntProperty(section, UiText.akf())}{UiText.akG()}");
                if (GetIntProperty(section, UiText.aGq()) > 0)
                    doc.Append($"{UiText.lF()}{GetIntProperty(section, UiText.aGq())}{UiText.akg()}");
                if (GetIntProperty(section, UiText.akH()) > 2)
                    doc.Append($"{UiText.lF()}{GetIntProperty(section, UiText.akH())}{UiText.akh()}");
                // Each label is wrapped in the UiText.TP() delimiter, and the wrapped labels are
                // joined with UiText.FZ().
                if (GetStringArrayProperty(section, UiText.aKO()).Any())
                    doc.Append(UiText.akI()).Append(string.Join(UiText.FZ(),
                        GetStringArrayProperty(section, UiText.aKO()).Select(label => UiText.TP() + label + UiText.TP())));
                // The heading is preferred; only when it is empty does the section's other text
                // field stand in for it.
                string heading = GetStringProperty(section, UiText.aKX());
                if (heading.Length > 0)
                    doc.Append($"{UiText.aki()}{heading}{UiText.TP()}");
                else if (GetStringProperty(section, UiText.gz()) is { Length: > 0 } sectionText)
                    doc.Append($"{UiText.akJ()}{sectionText}{UiText.TP()}");
                doc.Append('\n');
            }
        }

        // A top-level list written only when non-empty.
        if (GetStringArrayProperty(j, UiText.akj()).Any())
            doc.Append(UiText.akK()).Append(string.Join(UiText.lF(), GetStringArrayProperty(j, UiText.akj()))).Append('\n');
        // The closing line is always written; its three counts read 0 when missing.
        doc.Append($"{UiText.akk()}{GetIntProperty(j, UiText.aGq())}{UiText.akL()}{GetIntProperty(j, UiText.akl())}{UiText.akM()}{GetIntProperty(j, UiText.akm())}{UiText.akN()}");

        return doc.ToString();
    }

    /// <summary>
    /// Returns the fallback text from UiText.Gr() for an empty sequence, so a section line never
    /// ends with nothing after its label.
    /// </summary>
    private static string JoinOrNone(IEnumerable<string> values) => values.Any() ? string.Join(UiText.lF(), values) : UiText.Gr();
    /// <summary>
    /// Returns the value, or the fallback when the value is the empty string.
    /// </summary>
    private static string Or(string value, string fallback) => value.Length > 0 ? value : fallback;

    /// <summary>The pages as one block for the model: address, title, screenshot number, design document and text.</summary>
    public static string Block(IReadOnlyList<LinkedPage> pages, int imagesBefore, bool design)
    {
        // Screenshot numbers continue from imagesBefore. Example: with 2 earlier images and pages
        // A (shot), B (no shot), C (shot), A is numbered 3 and C is numbered 4, because a page
        // without a shot uses no number.
        var block = new StringBuilder();
        int image = imagesBefore;
        foreach (LinkedPage page in pages)
        {
            // Every page, failed or not, starts with its resolved address and title. Occurrences
            // of UiText.TP() in the title are swapped for UiText.abM() before it is inserted.
            block.Append($"{UiText.akn()}{page.FinalUrl}{UiText.akO()}{page.Title.Replace(UiText.TP(), UiText.abM())}{UiText.ako()}");
            // A failed page gets only its error line: no screenshot reference, design or text.
            if (!page.Ok)
                block.Append($"{UiText.akP()}{page.Error}{UiText.akp()}");
            else
            {
                if (page.Shot is not null)
                    block.Append($"{UiText.akQ()}{++image}{UiText.akq()}");
                // An empty design document, such as one from invalid JSON, is skipped here.
                if (page.Design is { Length: > 0 } described)
                    block.Append(UiText.akR()).Append(described.Trim()).Append(UiText.Ym());
                if (page.Text.Length > 0)
                {
                    string text = page.Text.Trim();
                    // Only design mode caps the text; otherwise the maxChars cut made in ReadAsync
                    // is the only limit.
                    if (design && text.Length > DesignTextChars)
                        text = text[..DesignTextChars].TrimEnd() + "…";
                    // The label in front of the text depends on the mode.
                    block.Append(design ? UiText.aks() : UiText.akS()).Append(text).Append('\n');
                }
                block.Append(UiText.akT());
            }
        }
        // Trimming removes the separator left after the last page.
        return block.ToString().TrimEnd();
    }

    /// <summary>How the model is told to use the linked pages.</summary>
    public static string Instructions(int n, bool shots, bool design)
    {
        // Any count other than 1, including 0, uses the plural form with the number; exactly 1
        // uses the singular text.
        string count = n != 1 ? $"{n}{UiText.akU()}" : UiText.aku();
        // The screenshot sentence is included only when shots is true, and the closing part is
        // chosen by design mode.
        return $"{UiText.akt()}{count}{UiText.akV()}{(n == 1 ? UiText.akW() : UiText.akv())}{UiText.akw()}"
            + UiText.akX()
            + (shots ? UiText.akx() : "")
            + UiText.akY()
            + (design ? UiText.akZ() : UiText.aky());
    }

    /// <summary>
    /// Returns "" when j is not an object, the key is missing, or the value is not a string.
    /// </summary>
    internal static string GetStringProperty(JsonElement j, string key) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    /// <summary>
    /// Returns 0 on the same failures as above. Otherwise the value is read as a double and cast,
    /// which truncates toward zero, so 1234.7 becomes 1234.
    /// </summary>
    internal static int GetIntProperty(JsonElement j, string key) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number ? (int)e.GetDouble() : 0;
    /// <summary>
    /// Returns an empty sequence on a failed lookup. Non-string items and empty strings are
    /// filtered out, so Any() means at least one usable value.
    /// </summary>
    internal static IEnumerable<string> GetStringArrayProperty(JsonElement j, string key) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).Where(v => v.Length > 0) : [];
    /// <summary>
    /// Returns a default JsonElement, whose ValueKind is Undefined, on a failed lookup. The other
    /// helpers treat that as a non-object, which lets lookups be chained without null checks.
    /// </summary>
    internal static JsonElement GetElementProperty(JsonElement j, string key) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var e) ? e : default;
}
