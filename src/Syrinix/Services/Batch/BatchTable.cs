using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Syrinix.Services.Knowledge;
using UiText = Assets.UiText;

namespace Syrinix.Services.Batch;

/// <summary>
/// The rows a batch runs over: a spreadsheet or delimited file (Kind UiText.gp()), a set of
/// documents, one row each (Kind UiText.GP()), or pasted text (Kind UiText.Ee()). Also writes the
/// results back out as CSV or as an .xlsx workbook.
/// </summary>
public sealed class BatchTable
{
    /// <summary>Extensions read as one table rather than as a set of documents.</summary>
    public static readonly HashSet<string> TableExt = new(StringComparer.OrdinalIgnoreCase) { ".csv", ".tsv", ".tab", ".txt", ".xlsx", ".xlsm" };

    private static readonly XNamespace SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? Note { get; set; }
    public string? SourcePath { get; set; }
    public List<string> Columns { get; set; } = [];
    public List<BatchRow> Rows { get; set; } = [];

    /// <summary>
    /// A table file. With <paramref name="header"/> the first row names the columns; without it every
    /// row is data and the columns are "Column 1", "Column 2", ….
    /// </summary>
    public static BatchTable ReadFile(string path, bool header)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        List<string[]> cells = ext is ".xlsx" or ".xlsm"
            ? ReadXlsx(path)
            : Split(File.ReadAllText(path).TrimStart('\uFEFF'), ext is ".tsv" or ".tab" ? '\t' : ext == ".csv" ? ',' : null);
        BatchTable table = Build(cells, header);
        table.Name = Path.GetFileName(path);
        table.Kind = UiText.gp();
        table.SourcePath = path;
        return table;
    }

    /// <summary>Pasted text: tab-, comma- or semicolon-separated, the first line naming the columns.</summary>
    public static BatchTable FromPaste(string text)
    {
        BatchTable table = Build(Split(text ?? "", null), true);
        table.Name = "pasted";
        table.Kind = UiText.Ee();
        return table;
    }

    /// <summary>
    /// One row per document: the given files, and every file under the given folders that
    /// DocumentParser reads. Images become image rows; other files give their text.
    /// </summary>
    public static BatchTable FromFiles(IEnumerable<string> paths, string name)
    {
        var table = new BatchTable { Name = name, Kind = UiText.GP(), Columns = ["File", UiText.GU()] };
        var files = paths.SelectMany<string, string>(p => Directory.Exists(p)
            ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).Where(DocumentParser.Supported).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            : [p]);
        int unread = 0;
        foreach (string file in files)
        {
            if (DocumentParser.ImageExt.Contains(Path.GetExtension(file).ToLowerInvariant()))
            {
                table.Rows.Add(new BatchRow { Index = table.Rows.Count, FilePath = file, IsImage = true });
                continue;
            }
            try
            {
                ParsedDocument doc = DocumentParser.ParseAsync(file, CancellationToken.None).GetAwaiter().GetResult();
                string text = string.Join("\n\n", doc.Sections.Select(s => s.Text.Trim()).Where(s => s.Length > 0));
                table.Rows.Add(new BatchRow { Index = table.Rows.Count, FilePath = file, Cells = [Path.GetFileName(file), text] });
            }
            catch { unread++; }
        }
        if (unread > 0) table.Note = unread + (unread == 1 ? " file could not be read" : " files could not be read");
        return table;
    }

    /// <summary>UTF-8 CSV with a byte order mark (so Excel reads it as UTF-8), CRLF line ends.</summary>
    public static byte[] ToCsv(List<string> names, List<string[]> rows)
    {
        var sb = new StringBuilder();
        foreach (var line in rows.Prepend(names.ToArray()))
            sb.Append(string.Join(",", line.Select(Quote))).Append("\r\n");
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(sb.ToString())];

        static string Quote(string? s)
        {
            s ??= "";
            return s.IndexOfAny([',', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// A one-sheet .xlsx: the names as the first row, then the rows; cells of a numeric column that
    /// parse as numbers are written as numbers, everything else as inline strings.
    /// </summary>
    public static byte[] ToXlsx(List<string> names, List<string[]> rows, bool[] numeric, string sheet)
    {
        var data = new XElement(SheetNs + "sheetData");
        var all = rows.Prepend(names.ToArray()).ToList();
        for (int r = 0; r < all.Count; r++)
        {
            var row = new XElement(SheetNs + "row", new XAttribute("r", r + 1));
            for (int c = 0; c < all[r].Length; c++)
            {
                string value = all[r][c] ?? "";
                string at = ColumnName(c) + (r + 1);
                row.Add(r > 0 && c < numeric.Length && numeric[c] && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    ? new XElement(SheetNs + "c", new XAttribute("r", at), new XElement(SheetNs + "v", d.ToString("R", CultureInfo.InvariantCulture)))
                    : new XElement(SheetNs + "c", new XAttribute("r", at), new XAttribute("t", "inlineStr"),
                        new XElement(SheetNs + "is", new XElement(SheetNs + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value))));
            }
            data.Add(row);
        }

        XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
        const string office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var parts = new (string Name, XElement Xml)[]
        {
            ("[Content_Types].xml", new XElement(types + "Types",
                new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))),
            ("_rels/.rels", new XElement(pkg + "Relationships",
                new XElement(pkg + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", office + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))),
            ("xl/workbook.xml", new XElement(SheetNs + "workbook", new XAttribute(XNamespace.Xmlns + "r", RelNs.NamespaceName),
                new XElement(SheetNs + "sheets", new XElement(SheetNs + "sheet", new XAttribute("name", sheet), new XAttribute("sheetId", 1), new XAttribute(RelNs + "id", "rId1"))))),
            ("xl/_rels/workbook.xml.rels", new XElement(pkg + "Relationships",
                new XElement(pkg + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", office + "/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml")))),
            ("xl/worksheets/sheet1.xml", new XElement(SheetNs + "worksheet", data)),
        };

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var (name, xml) in parts)
            {
                using Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), xml).Save(s);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>0 → "A", 25 → "Z", 26 → "AA".</summary>
    private static string ColumnName(int index)
    {
        string name = "";
        for (index++; index > 0; index = (index - 1) / 26)
            name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    /// <summary>
    /// The first sheet's rows, read as DocumentParser reads a workbook (shared strings, inline
    /// strings, the sheet found through the workbook's relationships), each cell put in the column
    /// its reference names.
    /// </summary>
    private static List<string[]> ReadXlsx(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        XDocument? Xml(string entry) => DocumentParser.Xml(zip, entry);
        List<string> shared = Xml("xl/sharedStrings.xml")?.Root?.Elements(SheetNs + "si")
            .Select(si => string.Concat(si.Descendants(SheetNs + "t").Select(t => t.Value))).ToList() ?? [];
        XDocument workbook = Xml("xl/workbook.xml") ?? throw new InvalidDataException("Missing xl/workbook.xml");
        Dictionary<string, string> rels = Xml("xl/_rels/workbook.xml.rels")?.Root?.Elements()
            .ToDictionary(e => (string)e.Attribute("Id")!, e => (string)e.Attribute("Target")!) ?? [];
        string? relId = (string?)workbook.Descendants(SheetNs + "sheet").FirstOrDefault()?.Attribute(RelNs + "id");
        if (relId is null || !rels.TryGetValue(relId, out string? target)) return [];
        XDocument? sheetDoc = Xml(target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target);
        var rows = new List<string[]>();
        foreach (XElement row in sheetDoc?.Descendants(SheetNs + "row") ?? [])
        {
            var cells = new List<string>();
            foreach (XElement cell in row.Elements(SheetNs + "c"))
            {
                // "C7" puts the cell in the third column; a cell without a reference follows the last.
                string at = (string?)cell.Attribute("r") ?? "";
                int column = 0;
                foreach (char ch in at.TakeWhile(char.IsLetter)) column = column * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
                while (column > 0 && cells.Count < column - 1) cells.Add("");
                string text = cell.Element(SheetNs + "v")?.Value ?? string.Concat(cell.Descendants(SheetNs + "t").Select(t => t.Value));
                cells.Add((string?)cell.Attribute("t") == "s" && int.TryParse(text, out int i) && i < shared.Count ? shared[i] : text);
            }
            rows.Add([.. cells]);
        }
        return rows;
    }

    /// <summary>
    /// Delimited text to rows, with double-quoted fields ("" for a quote; quoted fields may hold
    /// separators and line breaks). With no separator given, the first line picks tab, then comma,
    /// then semicolon; a line with none of them is one column.
    /// </summary>
    private static List<string[]> Split(string text, char? separator)
    {
        string first = text.Split('\n')[0];
        char sep = separator ?? (first.Contains('\t') ? '\t' : first.Contains(',') ? ',' : first.Contains(';') ? ';' : '\0');
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"' && field.Length == 0) quoted = true;
            else if (ch == sep) { row.Add(field.ToString()); field.Clear(); }
            else if (ch == '\n' || ch == '\r')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add([.. row]); row.Clear();
            }
            else field.Append(ch);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add([.. row]); }
        return rows;
    }

    /// <summary>Rows with every cell blank are dropped; every row is padded to the column count.</summary>
    private static BatchTable Build(List<string[]> cells, bool header)
    {
        cells = cells.Where(r => r.Any(c => c.Trim().Length > 0)).ToList();
        int width = cells.Count == 0 ? 0 : cells.Max(r => r.Length);
        var table = new BatchTable();
        string[]? names = header && cells.Count > 0 ? cells[0] : null;
        for (int c = 0; c < width; c++)
        {
            string name = names != null && c < names.Length ? names[c].Trim() : "";
            table.Columns.Add(name.Length > 0 ? name : "Column " + (c + 1));
        }
        foreach (string[] r in cells.Skip(names != null ? 1 : 0))
        {
            string[] padded = new string[width];
            for (int c = 0; c < width; c++) padded[c] = c < r.Length ? r[c] : "";
            table.Rows.Add(new BatchRow { Index = table.Rows.Count, Cells = padded });
        }
        return table;
    }
}
