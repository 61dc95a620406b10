/*
 * Converts a file on disk into a ParsedDocument of text sections, choosing a reader by lower-cased
 * extension. ParseAsync is the only entry point that parses; Supported and KindOf only inspect the
 * extension. Images and image-only PDF pages go through Ocr.RecognizeAsync. Office files and EPUB
 * are opened as zip archives, and their XML parts are loaded through Xml. HTML, RTF, notebooks and
 * every other extension end up as one untitled section built by Whole.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Syrinix.Services.Knowledge;

/// <summary>
/// Turns on-disk documents into (section → plain text). PDF text through PdfPig,
/// DOCX/PPTX/XLSX/EPUB through System.IO.Compression.ZipArchive + System.Xml.Linq.
/// </summary>
public static class DocumentParser
{
    /// <summary>
    /// Public so callers can test for images; ParseAsync checks this list before any other, so an
    /// extension here is always routed to OCR.
    /// </summary>
    public static readonly string[] ImageExt = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".webp", ".gif", ".ico"];
    /// <summary>
    /// Formats that get a dedicated parser, except .ipynb, which is in TextExt but is still
    /// special-cased in ParseAsync.
    /// </summary>
    private static readonly string[] DocExt = [".docx", ".pptx", ".xlsx", ".pdf", ".epub", ".html", ".htm", ".xhtml", ".rtf"];

    /// <summary>
    /// Extensions read as plain text; .mhtml is listed here, so it is not passed through
    /// HtmlToText.
    /// </summary>
    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".log", ".csv", ".tsv", ".json", ".jsonl", ".xml", ".mhtml",
        ".yaml", ".yml", ".ini", ".conf", ".toml", ".reg", ".cmd", ".bat", ".ps1", ".psm1", ".psd1", ".sh", ".bash", ".zsh", ".fish",
        ".py", ".js", ".mjs", ".cjs", ".ts", ".tsx", ".jsx", ".vue", ".svelte", ".cs", ".vb", ".java", ".kt", ".kts", ".scala",
        ".groovy", ".c", ".cc", ".cpp", ".cxx", ".h", ".hh", ".hpp", ".cu", ".cuh", ".m", ".mm", ".go", ".rs", ".rb", ".php",
        ".swift", ".dart", ".r", ".lua", ".pl", ".pm", ".nim", ".zig", ".ex", ".exs", ".erl", ".hs", ".jl", ".sql", ".graphql",
        ".gql", ".proto", ".tf", ".hcl", ".dockerfile", ".ipynb", ".bib", ".tex", ".srt", ".vtt", ".rst", ".adoc", ".org",
    };
    private static readonly XNamespace WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace DrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Lower-cases the extension before the lookups, so "A.PDF" is accepted; a file with no
    /// extension yields "" and is rejected.
    /// </summary>
    public static bool Supported(string path) { string e = Path.GetExtension(path).ToLowerInvariant(); return TextExt.Contains(e) || ImageExt.Contains(e) || DocExt.Contains(e); }

    /// <summary>Coarse classification of a file by its extension.</summary>
    public static string KindOf(string path)
    {
        // Returns Chinese display labels; any extension not matched earlier, including unsupported
        // ones, falls through to the code/text label.
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e switch
        {
            ".pdf" => "PDF", ".docx" => "文档", ".pptx" => "演示文稿", ".xlsx" => "表格",
            ".epub" => "电子书", ".htm" or ".html" or ".xhtml" => "网页",
            _ when ImageExt.Contains(e) => "图片",
            ".txt" or ".md" or ".markdown" or ".rtf" => "文档",
            _ => "代码·文本",
        };
    }

    /// <summary>
    /// Only image reads and the PDF page loop observe ct; every other branch runs synchronously
    /// once dispatched.
    /// </summary>
    public static async Task<ParsedDocument> ParseAsync(string path, CancellationToken ct)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ImageExt.Contains(ext))
        {
            byte[] bytes = await File.ReadAllBytesAsync(path, ct);
            string text = await Ocr.RecognizeAsync(bytes);
            // An image always yields exactly one section, even when empty, with an explanatory
            // note attached only if OCR returned no text.
            return new ParsedDocument([new Section(text, "")], 1, text.Length == 0 ? "未能识别出文字（图片里若只有图/印章而无文字，属正常）" : null);
        }
        return ext switch
        {
            ".pdf" => await ParsePdfAsync(path, ct),
            ".docx" => ParseDocx(path),
            ".pptx" => ParsePptx(path),
            ".xlsx" => ParseXlsx(path),
            ".epub" => ParseEpub(path),
            ".htm" or ".html" or ".xhtml" => Whole(HtmlToText(ReadText(path))),
            ".rtf" => Whole(StripRtf(ReadText(path))),
            ".ipynb" => Whole(NotebookText(path)),
            _ => Whole(ReadText(path)),
        };
    }

    /// <summary>
    /// Wraps the whole text as a single section with an empty title, a count of 1 and no note.
    /// </summary>
    private static ParsedDocument Whole(string text) => new([new Section(text, "")], 1, null);

    private static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // The strict decoder (second argument true) throws on invalid UTF-8 instead of
        // substituting characters, which triggers the fallback; a leading BOM character is
        // trimmed.
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException)
        {
            // Bytes FF FE are read as UTF-16 little-endian without the two BOM bytes; anything
            // else is mapped byte-for-byte through Latin-1, which never fails.
            return bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xFE ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2) : Encoding.Latin1.GetString(bytes);
        }
    }

    private static async Task<ParsedDocument> ParsePdfAsync(string path, CancellationToken ct)
    {
        List<Section> sections = [];
        int ocred = 0;
        using PdfDocument document = PdfDocument.Open(path);
        // The full page count is reported even though pages without text are left out of the
        // sections.
        int pageCount = document.NumberOfPages;
        foreach (Page page in document.GetPages())
        {
            ct.ThrowIfCancellationRequested();
            string text;
            try
            {
                // Layout-aware extraction is tried first; if it throws, the page's raw Text
                // property is used instead.
                text = ContentOrderTextExtractor.GetText(page);
            }
            catch { text = page.Text; }
            // Under 40 non-blank-edged characters, the page is treated as scanned, and OCR text
            // from each embedded image is appended after whatever text was found.
            if (text.Trim().Length < 40)
            {
                var withOcr = new StringBuilder(text);
                foreach (IPdfImage img in page.GetImages())
                {
                    byte[]? bytes;
                    // Conversion to PNG is preferred; if it fails, the image's raw stream bytes
                    // are handed to OCR as they are.
                    if (!img.TryGetPng(out var pngBytes)) { bytes = img.RawBytes.ToArray(); } else { bytes = pngBytes; }
                    if (bytes == null || bytes.Length == 0) continue;
                    string r = await Ocr.RecognizeAsync(bytes);
                    // ocred counts images that produced text, not pages, so one page with three
                    // readable images adds 3.
                    if (r.Length > 0) { withOcr.AppendLine(r); ocred++; }
                }
                text = withOcr.ToString();
            }
            // Section titles use the PDF's own page number, so a skipped blank page leaves a gap,
            // e.g. "Page 1", "Page 3".
            if (text.Trim().Length > 0) sections.Add(new(text, $"Page {page.Number}"));
        }
        return new(sections, pageCount, ocred > 0 ? $"{ocred} 处嵌入图已进行 OCR 识别" : null);
    }

    // OOXML zip helper: loads one part as XML, or null if the part is missing.
    internal static XDocument? Xml(ZipArchive zip, string entry)
    {
        ZipArchiveEntry? z = zip.GetEntry(entry);
        if (z is null) return null;
        using Stream s = z.Open();
        return XDocument.Load(s);
    }

    private static ParsedDocument ParseDocx(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        // Only the main body part is mandatory; footnotes and endnotes are optional and skipped
        // when absent.
        XDocument document = Xml(zip, "word/document.xml") ?? throw new InvalidDataException("Missing word/document.xml");
        var sb = new StringBuilder();
        // Only direct children of body that are paragraphs or tables are read; other block-level
        // elements are ignored.
        foreach (XElement block in document.Root?.Element(WordNs + "body")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            if (block.Name == WordNs + "p") WordParagraph(sb, block);
            else if (block.Name == WordNs + "tbl")
            {
                // Each table row becomes one line with cells separated by tabs, and the paragraphs
                // inside a cell are joined by spaces; Descendants also picks up rows of nested
                // tables.
                foreach (XElement row in block.Descendants(WordNs + "tr")) sb.AppendLine(string.Join("\t", row.Elements(WordNs + "tc").Select(cell => string.Join(" ", cell.Descendants(WordNs + "p").Select(WordText)).Trim())));
                sb.AppendLine();
            }
        }
        // Footnotes and endnotes are appended after the body.
        foreach (string part in new[] { "word/footnotes.xml", "word/endnotes.xml" })
        {
            XDocument? extra = Xml(zip, part);
            if (extra is null) continue;
            foreach (XElement p in extra.Descendants(WordNs + "p")) WordParagraph(sb, p);
        }
        // A DOCX always becomes one untitled section, whatever its length.
        return new([new Section(sb.ToString(), "")], 1, null);
    }

    private static string WordText(XElement paragraph) // "\n" for breaks, "\t" for tab stops, whole paragraph concatenated otherwise
    {
        var sb = new StringBuilder();
        // Descendants rather than direct runs, so text inside hyperlinks, fields and similar
        // wrappers is kept in document order.
        foreach (XElement r in paragraph.Descendants())
            if (r.Name == WordNs + "t") sb.Append(r.Value);
            else if (r.Name == WordNs + "tab") sb.Append('\t');
            else if (r.Name == WordNs + "br" || r.Name == WordNs + "cr") sb.Append('\n');
        return sb.ToString();
    }

    private static void WordParagraph(StringBuilder sb, XElement p)
    {
        string text = WordText(p);
        // The style id from the paragraph properties, or "" when the paragraph has none.
        string style = p.Element(WordNs + "pPr")?.Element(WordNs + "pStyle")?.Attribute(WordNs + "val")?.Value ?? "";
        // A style such as "Heading2" or "Titre 3" becomes "## " or "### "; the digit is clamped to
        // 1..6, so "Heading0" gives "# ". Empty headings get no marker.
        if (Regex.Match(style, @"^(?:Heading|berschrift|Titre)\s?(\d)$", RegexOptions.IgnoreCase) is { Success: true } h && text.Trim().Length > 0)
            sb.Append(new string('#', Math.Clamp(int.Parse(h.Groups[1].Value), 1, 6))).Append(' ');
        else if (style.Equals("Title", StringComparison.OrdinalIgnoreCase) && text.Trim().Length > 0) sb.Append("# ");
        sb.AppendLine(text);
        // A blank line after every paragraph keeps paragraphs visually separate in the flattened
        // text.
        sb.AppendLine();
    }

    private static ParsedDocument ParsePptx(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        // Sorting by the parsed number puts slide10 after slide2, which plain string order would
        // not.
        List<ZipArchiveEntry> slides = zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide(\d+)\.xml$"))
            .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"slide(\d+)").Groups[1].Value)).ToList();
        var sections = new List<Section>();
        foreach (ZipArchiveEntry entry in slides)
        {
            string num = Regex.Match(entry.FullName, @"slide(\d+)").Groups[1].Value;
            // The entry was found by enumerating the archive, so Xml cannot return null here.
            XDocument slide = Xml(zip, entry.FullName)!;
            var body = new StringBuilder();
            // Each DrawingML paragraph becomes one line, its text runs concatenated without
            // separators.
            foreach (XElement sp in slide.Descendants(DrawingNs + "p"))
            {
                string shape = string.Concat(sp.Descendants(DrawingNs + "t").Select(t => t.Value));
                if (shape.Trim().Length > 0) body.AppendLine(shape);
            }
            // Notes are paired with a slide through the slide's relationship to its notes part.
            string? notesTarget = Xml(zip, "ppt/slides/_rels/" + entry.Name + ".rels")?.Root?.Elements()
                .FirstOrDefault(r => ((string?)r.Attribute("Type"))?.EndsWith("/notesSlide") == true)?.Attribute("Target")?.Value;
            // A relative target such as "../notesSlides/notesSlide1.xml" becomes
            // "ppt/slides/../notesSlides/notesSlide1.xml", and the regex drops "slides/../" to
            // give "ppt/notesSlides/notesSlide1.xml"; a leading '/' means a path from the package
            // root.
            XDocument? notes = notesTarget is null ? null : Xml(zip, notesTarget.StartsWith('/') ? notesTarget.TrimStart('/') : Regex.Replace("ppt/slides/" + notesTarget, @"[^/]+/\.\./", ""));
            if (notes is not null)
            {
                // Paragraphs that are only a number with optional trailing punctuation, such as a
                // slide-number placeholder "3" or "3.", are filtered out of the notes.
                string notesText = string.Join("\n", notes.Descendants(DrawingNs + "p")
                    .Select(p => string.Concat(p.Descendants(DrawingNs + "t").Select(t => t.Value)))
                    .Where(s => s.Trim().Length > 0 && !Regex.IsMatch(s.Trim(), @"^\d+[）)的\.。:：]*$")));
                // Notes are appended after the slide text behind a Chinese marker label.
                if (notesText.Length > 0) body.AppendLine("【演讲者备注】" + notesText);
            }
            // Slides with no text or notes produce no section, but slides.Count still counts them.
            if (body.Length > 0) sections.Add(new(body.ToString(), "Slide " + num));
        }
        return new(sections, slides.Count, null);
    }

    private static ParsedDocument ParseXlsx(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        // Shared-string items are kept in document order so a cell's numeric value can index them;
        // rich-text runs inside one item are concatenated.
        List<string> sharedStrings = Xml(zip, "xl/sharedStrings.xml")?.Root?.Elements(SheetNs + "si")
            .Select(si => string.Concat(si.Descendants(SheetNs + "t").Select(t => t.Value))).ToList() ?? [];
        XDocument workbook = Xml(zip, "xl/workbook.xml") ?? throw new InvalidDataException("Missing xl/workbook.xml");
        // Maps relationship ids to targets; if this part is missing the map is empty and every
        // sheet is skipped.
        Dictionary<string, string> rels = Xml(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements()
            .ToDictionary(e => (string)e.Attribute("Id")!, e => (string)e.Attribute("Target")!) ?? [];
        var sections = new List<Section>();
        foreach (XElement sheet in workbook.Descendants(SheetNs + "sheet"))
        {
            string name = (string?)sheet.Attribute("name") ?? "sheet";
            string? relId = (string?)sheet.Attribute(RelNs + "id");
            if (relId is null || !rels.TryGetValue(relId, out string? target)) continue;
            // Targets are relative to the xl/ folder unless they start with '/'.
            XDocument? sheetDoc = Xml(zip, target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target);
            if (sheetDoc is null) continue;
            var sb = new StringBuilder();
            int rowCount = 0;
            foreach (XElement row in sheetDoc.Descendants(SheetNs + "row"))
            {
                // After 20,000 rows a Chinese truncation note is written and the sheet stops; the
                // note line itself makes the section non-empty.
                if (++rowCount > 20000) { sb.AppendLine("（表格过长，仅入库前2万行）"); break; }
                List<string> cells = [];
                foreach (XElement c in row.Elements(SheetNs + "c"))
                {
                    // The cell reference, e.g. "C5", gives the column; empty cells are usually not stored.
                    string letters = new(((string?)c.Attribute("r") ?? "").TakeWhile(char.IsLetter).ToArray());
                    // Letters are read in base 26 with A=1 and then made zero-based: "C5" gives
                    // 3-1=2 and "AB7" gives (1*26+2)-1=27. Without a reference, the cell goes to
                    // the next free position.
                    int column = letters.Length == 0 ? cells.Count : letters.Aggregate(0, (a, ch) => a * 26 + char.ToUpperInvariant(ch) - 'A' + 1) - 1;
                    while (cells.Count < column) cells.Add("");
                    cells.Add(CellText(c));
                }
                // Rows whose cells are all empty are dropped instead of producing lines of bare
                // tabs.
                if (cells.Any(cell => cell.Length > 0)) sb.AppendLine(string.Join("\t", cells));
            }
            if (sb.Length > 0) sections.Add(new(sb.ToString(), "工作表 " + name));
        }
        // For spreadsheets the count passed is the number of non-empty sheets, not the number of
        // sheets in the workbook.
        return new(sections, sections.Count, null);

        string CellText(XElement cell)
        {
            // The value element is used first; inline strings, which have no value element, fall
            // back to their text runs.
            string text = cell.Element(SheetNs + "v")?.Value ?? string.Concat(cell.Descendants(SheetNs + "t").Select(t => t.Value));
            // A shared-string cell (t="s") holds an index into sharedStrings; a non-numeric or
            // out-of-range index returns the raw value instead.
            return (string?)cell.Attribute("t") == "s" && int.TryParse(text, out int index) && index < sharedStrings.Count ? sharedStrings[index] : text;
        }
    }

    private static ParsedDocument ParseEpub(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        // The container part names the package file; matching on LocalName ignores its XML
        // namespace.
        string? opfPath = Xml(zip, "META-INF/container.xml")?.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value;
        var sections = new List<Section>();
        if (opfPath is not null && Xml(zip, opfPath) is { } opf)
        {
            // Hrefs in the package file are relative to its folder, so "OEBPS/content.opf" gives
            // "OEBPS" as the prefix; a root-level file gives "".
            string baseDir = Path.GetDirectoryName(opfPath)?.Replace('\\', '/') ?? "";
            // resolve manifest id → href, then walk the spine in order → one Section per chapter
            var byId = opf.Descendants().Where(e => e.Name.LocalName == "item")
                .ToDictionary(e => (string?)e.Attribute("id") ?? "", e => (string?)e.Attribute("href") ?? "");
            int n = 0;
            foreach (XElement itemRef in opf.Descendants().Where(e => e.Name.LocalName == "itemref"))
            {
                if (!byId.TryGetValue((string?)itemRef.Attribute("idref") ?? "", out string? href)) continue;
                // Hrefs are URL-escaped, so "%20" must be decoded to a space before the zip
                // lookup.
                ZipArchiveEntry? chapter = zip.GetEntry((baseDir.Length > 0 ? baseDir + "/" : "") + Uri.UnescapeDataString(href));
                if (chapter is null) continue;
                using var sr = new StreamReader(chapter.Open());
                string text = HtmlToText(sr.ReadToEnd());
                // n only advances for chapters with text, so titles stay consecutive even when
                // spine items are skipped.
                if (text.Trim().Length > 0) sections.Add(new(text, $"Chapter {++n}"));
            }
        }
        return new(sections, sections.Count, null);
    }

    // Jupyter notebook: cell sources in order, code cells fenced.
    private static string NotebookText(string path)
    {
        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(path));
        var sb = new StringBuilder();
        if (json.RootElement.TryGetProperty("cells", out JsonElement cells))
        {
            foreach (JsonElement cell in cells.EnumerateArray())
            {
                // Notebook sources are either one string or an array of lines that already carry
                // their own newlines, so the array is concatenated with no separator.
                string? source = cell.TryGetProperty("source", out JsonElement s)
                    ? s.ValueKind == JsonValueKind.Array ? string.Concat(s.EnumerateArray().Select(line => line.GetString())) : s.GetString()
                    : "";
                bool isCode = cell.TryGetProperty("cell_type", out JsonElement type) && type.GetString() == "code";
                // Code cells are wrapped in ``` fences and markdown or raw cells are copied as
                // written, each followed by a blank line.
                sb.AppendLine(isCode ? "```\n" + source + "\n```" : source).AppendLine();
            }
        }
        return sb.ToString();
    }

    public static string HtmlToText(string html)
    {
        // The lazy, Singleline match with a backreference removes a whole script, style or head
        // block, even across lines, up to its own closing tag.
        string noScripts = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // "<h2 class=x>" becomes a blank line followed by "## ", mirroring the markdown headings
        // produced for DOCX.
        string headed = Regex.Replace(noScripts, @"<h([1-6])[^>]*>", m => "\n\n" + new string('#', int.Parse(m.Groups[1].Value)) + " ", RegexOptions.IgnoreCase);
        // Line breaks and the ends of block elements become newlines before the remaining tags are
        // stripped, so words from adjacent blocks do not run together.
        string blocked = Regex.Replace(headed, @"<(br|/p|/div|/li|/tr|/h[1-6])[^>]*>", "\n", RegexOptions.IgnoreCase);
        string listed = Regex.Replace(blocked, @"<li[^>]*>", "\n- ", RegexOptions.IgnoreCase);
        // The end of each table cell becomes a tab, so rows read as tab-separated lines like DOCX
        // and XLSX tables.
        string celled = Regex.Replace(listed, @"</t[dh]>", "\t", RegexOptions.IgnoreCase);
        // Stripping comes before decoding so that escaped markup such as &lt;b&gt; stays as
        // literal text rather than being stripped as a tag.
        string decoded = WebUtility.HtmlDecode(Regex.Replace(celled, "<[^>]+>", "")); // strip remaining tags, then decode entities (&amp; → &, &nbsp; → space, ...)
        // &nbsp; decodes to U+00A0, so it is collapsed together with ordinary spaces.
        string spaced = Regex.Replace(decoded, @"[ \u00A0]{2,}", " ");
        // Runs of three or more newlines shrink to one blank line, since the steps above can stack
        // several.
        return Regex.Replace(spaced, @"\n{3,}", "\n\n").Trim();
    }

    // Rich Text: paragraph marks become line breaks, escaped characters are decoded, control words and braces are dropped.
    private static string StripRtf(string rtf)
    {
        // The \b keeps "\pard" out of the match, so it is removed later as an ordinary control
        // word.
        string paragraphs = Regex.Replace(rtf, @"\\par\b", "\n");
        // A \uN escape is followed by \ucN fallback units (default 1), which are dropped.
        int uc = 1;
        string unicodeDecoded = Regex.Replace(paragraphs, @"\\uc(\d+) ?|\\u(-?\d+) ?((?:\\'[0-9a-fA-F]{2}|[^\\{}\r\n])*)", m =>
        {
            if (m.Groups[1].Success) { uc = int.Parse(m.Groups[1].Value); return m.Value; }
            string rest = string.Concat(Regex.Matches(m.Groups[3].Value, @"\\'[0-9a-fA-F]{2}|.", RegexOptions.Singleline).Skip(uc).Select(f => f.Value));
            // Casting through short maps RTF's negative values, used for code points above 32767,
            // back to their unsigned character.
            return ((char)(short)int.Parse(m.Groups[2].Value)).ToString() + rest;
        });
        // Each \'xx escape becomes the character whose code is that byte value.
        string hexDecoded = Regex.Replace(unicodeDecoded, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        // Control words with an optional numeric argument and one following space are dropped,
        // e.g. "\b0 " or "\fs24 ".
        string noControlWords = Regex.Replace(hexDecoded, @"\\[a-zA-Z]+-?\d* ?", "");
        string noControlSymbols = Regex.Replace(noControlWords, @"\\[^a-zA-Z]", "");
        return noControlSymbols.Replace("{", "").Replace("}", "").Replace("\r\n", "\n").Trim();
    }
}
