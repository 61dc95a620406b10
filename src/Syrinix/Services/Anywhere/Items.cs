namespace Syrinix.Services.Anywhere;

/// <summary>An item on the page, with the fields the extraction decided it had.</summary>
public sealed class PageItem
{
    public int Index  { get; set; }
    public string Name { get; set; } = "";
    public string? Link { get; set; }
    public Dictionary<string, string> Text { get; } = new();
    public Dictionary<string, double> Num  { get; } = new();
    public double Score { get; set; }        // how well it fits the goal, 0-100
    public int    Pick  { get; set; }        // its place in the chosen set (1 = best), 0 = not chosen
    public string Reason { get; set; } = "";

    /// <summary>
    /// A numeric value wins over a text value under the same key.
    /// </summary>
    public string Show(ItemColumn c)
        => Num.TryGetValue(c.Key, out var v) ? ItemsRun.Format(c, v) : Text.GetValueOrDefault(c.Key, "");

    /// <summary>
    /// Every field as text: the text values, with a numeric value (invariant digits, as
    /// <see cref="ItemsRun.ToCsv"/> writes it) winning under the same key. A new copy on each read.
    /// </summary>
    public Dictionary<string, string> Fields
    {
        get
        {
            var all = new Dictionary<string, string>(Text);
            foreach (var (k, v) in Num) all[k] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return all;
        }
    }

    /// <summary><see cref="Fields"/> as a JSON object.</summary>
    public string DataJson => System.Text.Json.JsonSerializer.Serialize(Fields);
}

/// <summary>Items pulled from a page: what they are, what to compare on, the items, and how to look at them.</summary>
public sealed class ItemsRun
{
    public string What { get; init; } = "";          // what the items are
    public string Goal { get; set; } = "";           // what the person wants from them
    public string Source { get; init; } = "";
    public string Url { get; init; } = "";
    public string Status { get; set; } = "QUEUED";
    public string? Error { get; set; }
    public int Parts { get; set; }
    public int PartsDone { get; set; }
    public int PageWords { get; set; }

    public string ItemType { get; set; } = "item";
    public string Currency { get; set; } = "";
    public string BestBy { get; set; } = "";
    public List<ItemColumn> Columns { get; } = new();
    public List<PageItem> Items { get; set; } = new();
    public string Summary { get; set; } = "";        // the overall take
    public double Seconds { get; set; }
    public string? DataPath { get; set; }

    /// <summary>The extra pass over the items, if one was made.</summary>
    public AnalystRun? Analyst { get; set; }

    /// <summary>ItemExtractor ends a run "stopped" (failed or cancelled) or with its "Compared - …" line.</summary>
    public bool Finished => Status is "DONE" or "FAILED" or "stopped" || Status.StartsWith("Compared");

    /// <summary>The column on the sort key, or "" for item order — the order the page had.</summary>
    public string Sort { get; set; } = "";
    public bool Desc { get; set; }    // largest first

    /// <summary>A phrase to find — every word must appear in the item's name or text value.</summary>
    public string Filter { get; set; } = "";

    /// <summary>The items in picked order — best pick first. Empty unless the goal made picks.</summary>
    public IEnumerable<PageItem> Picks => Items.Where(i => i.Pick > 0).OrderBy(i => i.Pick);

    /// <summary>A number the way that column asks to be shown.</summary>
    public static string Format(ItemColumn c, double v) => c.Type switch
    {
        "number" => v.ToString(v == Math.Floor(v) ? "F0" : "F3", System.Globalization.CultureInfo.InvariantCulture),
        "price" => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
        "money" => v.ToString("C2", System.Globalization.CultureInfo.InvariantCulture),
        _ => Math.Abs(v) >= 1000 || v == Math.Floor(v) ? v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>The items as the list will show them — filtered, then sorted.</summary>
    public List<PageItem> View()
    {
        var q = Items.AsEnumerable();
        var t = Filter.Trim();
        // A blank or all-space filter keeps every item.
        if (t is not "")
        {
            // Terms are split on spaces only.
            var terms = t.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every term must match, but each may match a different field. For example, "red 42"
            // keeps an item named red whose size text holds 42.
            q = q.Where(i => terms.All(w => i.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                || i.Text.Values.Any(v => v.Contains(w, StringComparison.OrdinalIgnoreCase))));
        }
        if (Sort.Length > 0)
        {
            var col = Columns.FirstOrDefault(c => c.Key == Sort);
            // Each key sorts either way. Missing numbers go last either way: MinValue when largest
            // first, MaxValue when smallest first. A pick ranks as 100 - Pick (pick 1 is 99, pick
            // 2 is 98), and other items rank by Score. A key that is none of these and no column
            // leaves the page order.
            if (Sort == "name") q = Desc ? q.OrderByDescending(i => i.Name) : q.OrderBy(i => i.Name);
            else if (Sort == "#") q = Desc ? q.OrderByDescending(i => i.Index) : q.OrderBy(i => i.Index);
            else if (Sort == "score") q = Desc ? q.OrderByDescending(i => i.Pick > 0 ? 100 - i.Pick : i.Score) : q.OrderBy(i => i.Pick > 0 ? 100 - i.Pick : i.Score); // picks first, by score
            else if (col is not null && col.Type != "text") q = Desc
                ? q.OrderByDescending(i => i.Num.TryGetValue(col.Key, out var v) ? v : double.MinValue)
                : q.OrderBy(i => i.Num.TryGetValue(col.Key, out var v) ? v : double.MaxValue);
            else if (col is not null) q = Desc
                ? q.OrderByDescending(i => i.Text.GetValueOrDefault(col.Key, ""))
                : q.OrderBy(i => i.Text.GetValueOrDefault(col.Key, ""));
        }
        // OrderBy is stable, so items that tie keep their filtered page order.
        return q.ToList();
    }

    public string ToCsv()
    {
        var b = new System.Text.StringBuilder();
        // A value with a comma, quote or newline is quoted and its quotes doubled, so a"b becomes
        // "a""b".
        string esc(string v) => v.Contains(',') || v.Contains('"') || v.Contains('\n')
            ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        // Header order must match row order: Item, each column label, then Link.
        b.Append(string.Join(",", new[] { "Item" }.Concat(Columns.Select(c => c.Label)).Append("Link").Select(esc))).Append('\n');
        // Export follows View(), so the current filter and sort apply. Numbers go out raw with
        // invariant digits, not through Format.
        foreach (var i in View())
            b.Append(string.Join(",", new[] { i.Name }.Concat(Columns.Select(c => i.Num.TryGetValue(c.Key, out var v)
                ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : i.Text.GetValueOrDefault(c.Key, ""))).Append(i.Link ?? "").Select(esc))).Append('\n');
        return b.ToString();
    }
}
