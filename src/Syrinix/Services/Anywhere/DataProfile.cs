/*
 * Turns the JSON a scan tool writes about a tabular file into a DataProfile and renders that
 * profile as text for a model and as a short chat chip. From reads columns, top values and sample
 * rows and defaults every missing field instead of failing. Describe then walks those columns into
 * one line each, stops adding columns once the text nears its budget, appends up to three sample
 * rows and cuts the result to max.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Copilot;

namespace Syrinix.Services.Anywhere;

/// <summary>Одна колонка data-профиля.</summary>
public sealed record DataColumn(
    string Name, string Type, int Unique, int Empty, double? Min, double? Max, double? Mean, double? Sum,
    double? Median, string? First, string? Last, List<(string V, int N)> Top)
{
    /// <summary>A text column (the type <see cref="DataProfile.From"/> gives when the scan names none).</summary>
    public bool Text => Type == "Text";
    /// <summary>A column the quick suggestions may name as the measure. Nothing derives it from the profile; false unless set.</summary>
    public bool Id { get; init; }
    /// <summary>A column the scan treats as categories. Nothing derives it from the profile; false unless set.</summary>
    public bool Category { get; init; }
}

/// <summary>Data-профиль файла: строки, колонки со статистикой и топом, примеры строк и примечание.</summary>
public sealed class DataProfile
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public long Rows { get; init; }
    public long RowsRead { get; init; }
    public long Bytes { get; init; }
    public int Duplicates { get; init; }
    public string Note { get; init; } = "";
    public List<DataColumn> Columns { get; init; } = new();
    public List<List<string>> Sample { get; init; } = new(); // Zeilen = Werteliste
    public double Seconds { get; init; }                     // Parse-Dauer, 0 = unbekannt

    /// <summary>Kurztext für den Chat-Anhang: Zeilen + Spalten.</summary>
    public string Chip => Rows.ToString("N0") + " Zeilen · " + Columns.Count + " Spalten.";

    /// <summary>Auszug fürs Modell: Spalten + Statistik + Beispielzeilen.</summary>
    public string Describe(int max = 3500)
    {
        var b = new StringBuilder();
        b.Append(Name).Append("  ·  ").Append(Rows.ToString("N0")).Append(" Zeilen  ·  ")
         .Append(Columns.Count).Append(" Spalten.");
        // Marks the text as a preview when the scan read fewer rows than the file holds.
        if (RowsRead < Rows) b.Append($" Vorschau: erste {RowsRead:N0} Zeilen.");
        b.Append(" · ").Append(Duplicates.ToString("N0")).Append(" Duplikate.  ").Append(Note).Append('\n');
        foreach (var c in Columns)
        {
            b.Append("• ").Append(c.Name).Append(": ").Append(c.Type);
            if (c.Empty > 0) b.Append($" · {c.Empty:N0} leer");
            b.Append($" · {c.Unique:N0} versch.");
            // Only numeric columns with a minimum get a range. A missing Max, Mean or Sum is
            // printed as 0.
            if (c.Type == "Zahl" && c.Min.HasValue)
            {
                b.Append(" · ").Append(Fmt(c.Min.Value)).Append(" bis ").Append(Fmt(c.Max.GetValueOrDefault()))
                 .Append(" · Mittel ").Append(Fmt(c.Mean.GetValueOrDefault())).Append(" · Σ ").Append(Fmt(c.Sum.GetValueOrDefault()));
            }
            // Keeps the first 10 characters of First and Last, so a 16-character timestamp loses
            // its last 6. A null Last appends nothing.
            if (c.Type == "Datum/Zeit" && c.First != null)
                b.Append(" · ").Append(c.First[..Math.Min(10, c.First.Length)])
                 .Append(" bis ").Append(c.Last?[..Math.Min(10, c.Last.Length)]);
            if (c.Top.Count > 0)
                b.Append("  Top: ").Append(string.Join(" · ", c.Top.Take(4).Select(t => $"{NativeMethods.CollapseAndTruncate(t.V, 30)}: {t.N:N0}")));
            b.Append('\n');
            // The check runs after a column is appended, so the column that crosses the line is
            // kept. With the default max of 3500, columns stop once the text passes 2900
            // characters, leaving about 600 for the sample rows before the final cut.
            if (b.Length > max - 600) break;
        }
        if (Sample.Count > 0)
        {
            b.Append("  Beispielzeilen:  ").Append(string.Join(" | ", Columns.Select(c => c.Name))).Append('\n');
            foreach (var r in Sample.Take(3))
                b.Append(NativeMethods.CollapseAndTruncate(string.Join(" | ", r.Select(c => NativeMethods.CollapseAndTruncate(c, 40))), 400)).Append('\n');
        }
        // NativeMethods.Truncate gets max as the limit, so the sample block may still be cut
        // short.
        return NativeMethods.Truncate(b.ToString(), max);
    }

    /// <summary>
    /// Whole numbers and magnitudes of at least 1e6 get invariant thousands separators, so
    /// 1234567.89 prints as "1,234,568" and 42.0 as "42". Other values keep six significant digits,
    /// so 3.14159265 prints as "3.14159".
    /// </summary>
    static string Fmt(double x) => Math.Abs(x) >= 1e6 || x == Math.Floor(x)
        ? x.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
        : x.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Zahl defensiv lesen: nur ein JsonValue, das sich als double lesen lässt, sonst null.</summary>
    static double? NumF(JsonObject o, string key)
    {
        // A missing key, an object or array, or a value that cannot be read as double all yield
        // null instead of throwing.
        if (o[key] is not JsonValue jv || !jv.TryGetValue(out double d)) return null;
        return d;
    }

    /// <summary>Profil aus dem JSON des Scan-Tools bauen.</summary>
    public static DataProfile? From(string path, JsonObject? p)
    {
        if (p is null) return null;
        var cols = new List<DataColumn>();
        // A missing "columns" key falls back to an empty array, giving a profile with no columns.
        foreach (var n in p["columns"]?.AsArray() ?? new JsonArray())
        {
            if (n is not JsonObject c) continue;
            var top = new List<(string, int)>();
            foreach (var t in c["top"]?.AsArray() ?? new JsonArray())
                if (t is JsonArray ta && ta.Count == 2)
                    top.Add(((string?)ta[0] ?? "", (int?)ta[1] ?? 0));
            cols.Add(new(
                (string?)c["name"] ?? "", (string?)c["type"] ?? "Text", (int?)c["unique"] ?? 0, (int?)c["empty"] ?? 0,
                NumF(c, "min"), NumF(c, "max"), NumF(c, "mean"), NumF(c, "sum"),
                NumF(c, "median"),
                (string?)c["first"], (string?)c["last"], top));
        }
        var sample = new List<List<string>>();
        foreach (var n in p["sample"]?.AsArray() ?? new JsonArray())
            if (n is JsonArray a) sample.Add(a.Select(x => x?.ToString() ?? "").ToList());
        return new DataProfile
        {
            Path = path,
            Name = (string?)p["name"] ?? System.IO.Path.GetFileName(path),
            Rows = (long?)p["rows"] ?? 0,
            RowsRead = (long?)p["rows_read"] ?? 0,
            Bytes = (long?)p["bytes"] ?? 0,
            Duplicates = (int?)p["duplicates"] ?? 0,
            Note = (string?)p["note"] ?? "",
            Columns = cols,
            Sample = sample,
            Seconds = (double?)p["seconds"] ?? 0,
        };
    }
}
