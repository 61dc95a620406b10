/*
 * Turns the text of a shopping-style page into a comparable table of items through three model
 * calls in order: a planning call that sets the item type and up to eight columns, a parallel
 * per-chunk extraction pass, and a judging call that assigns up to six picks. The ItemsRun object
 * is the shared state. Extraction tasks append parsed NDJSON lines to one locked row list, and
 * MergeItems rebuilds run.Items from that whole list after each batch. The caller's onProgress
 * callback fires after each visible change. Local scoring and an optional JSON export through the
 * lab runner happen between extraction and judging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Anywhere;

namespace Copilot;

internal static class ItemExtractor
{
    /// <summary>
    /// Each chunk holds at most 9000 characters, and neighbouring chunks share about 500 so that an
    /// item cut at one boundary appears whole in the next. No more than 40 chunks are made, which
    /// covers roughly 340,000 characters at the full 8500-character step.
    /// </summary>
    private const int ChunkSize    = 9000;
    private const int ChunkOverlap = 500;
    private const int MaxChunks    = 40;
    /// <summary>
    /// This caps how many extraction calls run at once, through the semaphore created in
    /// ExtractAsync.
    /// </summary>
    private const int MaxParallel  = 8;
    /// <summary>
    /// Both schemas are parsed once, when the type is first used, and are passed as response
    /// schemas to the planning and judging calls.
    /// </summary>
    private static readonly JsonObject PlanSchema  = (JsonObject)JsonNode.Parse(Assets.UiText.BcX());
    private static readonly JsonObject JudgeSchema = (JsonObject)JsonNode.Parse(Assets.UiText.Bcx());

    /// <summary>
    /// Failures and cancellation are not rethrown. They set Status to "stopped" and fill Error, and
    /// the finally block always records the elapsed seconds and reports progress one last time.
    /// </summary>
    public static async Task ExtractAsync(EngineClient client, LabRunner lab, ItemsRun run, string pageText, List<PageLink> links, string hint, Action onProgress, CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            run.PageWords = ScreenFacts.CountWords(pageText);
            run.Status = "Asking the model to map this page against the whole PC…";
            onProgress();
            // A page of up to 14000 characters is sent whole. Otherwise the first 9000 characters,
            // a form feed, and 4000 characters from the middle are sent; for a 30000-character
            // page that is characters 0–8999 plus 15000–18999.
            string sample = pageText.Length <= 14000 ? pageText : pageText.Substring(0, 9000) + "\f" + pageText.Substring(pageText.Length / 2, 4000);
            Completion plan = await client.CompleteAsync(new List<ChatTurn>
            {
                new ChatTurn("system",
                    "You plan research tasks for a Windows AI app. The user wants to compare a TYPE of thing they can BUY on a page (laptops, printers, apartments, used cars…) against the whole PC and other parts of the web. Reply with ONE JSON object ONLY (no prose):\n"
                    + "{\"itemType\":\"<short plural of the thing on the page>\",\"currency\":\"<e.g. GBP, or blank>\",\"bestBy\":\"<which is best, saying against what>\""
                    + ",\"columns\":[{\"key\":\"<camelCase_key>\",\"label\":\"<Short label with units>\",\"type\":\"number|text\",\"example\":\"<value from the page>\"}]}\n"
                    + "For a NUMBER column use type \"number\" and make the label carry the unit (e.g. \"Screen_in\", \"Weight_kg\", \"Price_GBP\", \"Distance_km\"). Add spec columns useful for comparing this kind of thing - 3 to 6 of them - and only include a value an example of which you actually found on the page."),
                new ChatTurn("user",
                    $"Page source: {run.Source}\nWhat it is: {run.What}\nUser goal: {(run.Goal.Length > 0 ? run.Goal : "compare these items and say which is best")}{Assets.UiText.NI()}"
                    + Assets.UiText.Brw() + hint + "\n\nPage text:\n\"\"\"\n" + sample + "\n\"\"\"\n\nReturn the JSON only.")
            }, false, "0.05", 1500, token, PlanSchema, null, null, null);

            // A failed or non-JSON planning reply leaves planJson null, so ItemType, Currency and
            // BestBy keep whatever values the run already had.
            JsonObject planJson = null;
            try { planJson = plan.Ok ? JsonNode.Parse(plan.Text) as JsonObject : null; } catch (System.Text.Json.JsonException) { }
            if (planJson != null)
            {
                run.ItemType = NativeMethods.CollapseAndTruncate((string)planJson["itemType"], 40) is string itemType && itemType.Length > 0 ? itemType : "items";
                run.Currency = NativeMethods.CollapseAndTruncate((string)planJson["currency"], 8);
                run.BestBy   = NativeMethods.CollapseAndTruncate((string)planJson["bestBy"], 300);
                foreach (JsonNode column in (planJson["columns"]?.AsArray() ?? new JsonArray()))
                {
                    // Keys are lower-cased and every run of other characters becomes one
                    // underscore, trimmed at both ends; "Weight (kg)" becomes "weight_kg".
                    string key = Regex.Replace((((string)column?["key"]) ?? "").ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
                    // "name" is refused because item names are stored apart from the columns,
                    // repeated keys are dropped, and no more than 8 columns are kept.
                    if (key.Length == 0 || key == "name" || run.Columns.Any(c => c.Key == key) || run.Columns.Count >= 8) continue;
                    // A missing type falls back to the gz() type, and a missing label falls back
                    // to the key.
                    run.Columns.Add(new ItemColumn(key, NativeMethods.CollapseAndTruncate((string)column?["label"], 30) is string label && label.Length > 0 ? label : key, (string)column?["type"] ?? Assets.UiText.gz(), NativeMethods.CollapseAndTruncate((string)column?["example"], 160)));
                }
            }
            // At least one column must exist so that the extraction prompt, scoring and the
            // judging table always have something to describe.
            if (run.Columns.Count == 0) run.Columns.Add(new ItemColumn("value", "Value", Assets.UiText.gz(), ""));
            run.Status = "Sweeping the whole PC for related pages…";
            // run.Parts is set before any chunk starts, because MergeItems compares PartsDone with
            // it to decide when a smaller merge may still replace the items.
            List<string> chunks = SplitChunks(pageText);
            run.Parts = chunks.Count;
            onProgress();
            string columnSpec = string.Join(", ", run.Columns.Select(DescribeColumn));
            // Each row holds the chunk index, its order within that chunk, and the parsed object.
            // Sorting on the first two restores page order whatever order the chunks finish in.
            List<(int, int, JsonObject)> rows = new();
            SemaphoreSlim throttle = new(MaxParallel);
            // ToList starts every chunk task at once. The semaphore then lets only MaxParallel of
            // them reach the model at a time.
            await Task.WhenAll(chunks.Select(async (string chunk, int chunkIndex) =>
            {
                // These counters belong to one chunk. linesConsumed counts the complete lines of
                // the streamed text already parsed, and rowCounter orders that chunk's rows.
                int linesConsumed = 0;
                int rowCounter = 0;
                await throttle.WaitAsync(token);
                try
                {
                    string prompt = $"{Assets.UiText.BtX()}{run.ItemType}{Assets.UiText.Btx()}{run.Source}{Assets.UiText.BtY()}\nColumns (0 or 1 decimals, numbers only when unit/value is clear): {columnSpec}{Assets.UiText.aml()}"
                        + Assets.UiText.BtZ() + chunk + Assets.UiText.Btz();
                    Completion reply = await client.CompleteAsync(new List<ChatTurn>
                    {
                        new ChatTurn("system",
                            "Across THIS ONE OPERATION you do two things, jointly: FACTS and BATCH-LOCAL PICK JUDGEMENT.\n"
                            + "FACT executive: identify lines a reader can see ON THIS PAGE that describe a distinct buyable item of the requested type. "
                            + "Emit NDJSON: one JSON OBJECT per line, NEVER an array, NEVER wrapped in {\"id\":...,\"result\":{...}}. "
                            + "Each line is one item instance: "
                            + "{\"id\":<snippet number n>,\"name\":\"<exact item name, copied VERBATIM from the page text with no quotation copying>\","
                            + "\"url\":\"<the href value of the ANCHOR whose visible text is name - exact same item only>\""
                            + $",\"values\":{{\"key\":number}} (units in the LABEL; price as a number)"
                            + $",\"text\":{{\"key\":\"text fact when not a number\"}}}}\n"
                            + "PICK executive: for the SAME item n, optionally include \"pick\":\"pick\" OR \"pick\":\"cons\" (judge only items you have read and whose data you could verify)"
                            + "and a \"reason\":\"<about 10-24 words: why it is chosen, or why it is an outlier>\".\n"
                            + "Multi-executive: NDJSON composite = A={idrows stream}, B={pick lines stream}; B has sole authority on pick-ness and pick reason. "
                            + "Merge FACT lines for the same item num with the same pick line exactly once, preferring the cleanest single product per number. "
                            + "Entirely self-contained: you may discuss only what IS INLINE in the provided page text; nothing else.\n"
                            + "Skip navigation, footers, a single page-view result for the type being compared, anchors whose visible text is not a distinct item, sponsored other results (unless picking them), and decoy filters. "
                            + "A number not on the page is null or omitted. NO ROLES, except \"pick\" and the quoted defect. JSON objects only - any array is wrong."),
                        new ChatTurn("user", prompt)
                    }, false, "0.05", 8000, token, null, partial =>
                    {
                        // The callback splits the whole partial text each time and resumes at
                        // linesConsumed, so every complete line is parsed once.
                        string[] partialLines = partial.Split('\n');
                        // The last piece is skipped because it may be an unfinished line. For
                        // "a\nb\nc" only "a" and "b" are parsed, and "c" waits for a later partial
                        // or the final reply.
                        for (int i = linesConsumed; i < partialLines.Length - 1; i++)
                        {
                            JsonObject parsed = ParseLine(partialLines[i]);
                            if (parsed != null)
                                lock (rows)
                                    rows.Add((chunkIndex, rowCounter++, parsed));
                        }
                        // The merge and progress report run only when at least one new complete
                        // line has arrived.
                        if (partialLines.Length - 1 > linesConsumed)
                        {
                            linesConsumed = partialLines.Length - 1;
                            MergeItems(run, rows, links);
                            onProgress();
                        }
                    }, null, null);
                    if (reply.Ok)
                    {
                        // Parsing resumes at linesConsumed so that lines already taken during
                        // streaming are not added twice. This pass also picks up the final line
                        // that streaming held back.
                        string[] lines = reply.Text.Split('\n');
                        for (int i = linesConsumed; i < lines.Length; i++)
                        {
                            JsonObject parsed = ParseLine(lines[i]);
                            if (parsed != null)
                                lock (rows)
                                    rows.Add((chunkIndex, rowCounter++, parsed));
                        }
                    }
                }
                finally
                {
                    // The chunk counts as done even when its call failed, so PartsDone can reach
                    // Parts and the final merge is allowed to replace the items.
                    throttle.Release();
                    lock (run) run.PartsDone++;
                    MergeItems(run, rows, links);
                    onProgress();
                }
            }).ToList());

            // This final merge runs after every chunk task has finished, so it sees all rows.
            MergeItems(run, rows, links);
            // With no usable items the method returns early. The finally block still records the
            // time and reports progress.
            if (run.Items.Count == 0)
            {
                run.Status = "stopped";
                run.Error  = $"The model didn't come back with any usable {run.ItemType} lines from what is on the page - editing the data may help.";
                return;
            }
            ScoreItems(run);

            // Each export row prefers a column's number over its text and writes null when neither
            // exists. The link is written only when one was matched.
            JsonArray export = new();
            foreach (PageItem item in run.Items)
            {
                JsonObject row = new() { ["i"] = item.Index, ["name"] = item.Name };
                foreach (ItemColumn column in run.Columns)
                    row[column.Key] = item.Num.TryGetValue(column.Key, out double number) ? (JsonNode)number : (JsonNode)(item.Text.TryGetValue(column.Key, out string text) ? text : null);
                if (item.Link != null) row["link"] = item.Link;
                export.Add(row);
            }
            // Any error while writing the file is swallowed, and DataPath is null when the lab
            // runner is not available.
            try { run.DataPath = lab.Available ? lab.WriteJsonFile(export, run.ItemType) : null; } catch { }

            run.Status = "Judging value against the PC…";
            onProgress();
            // With more than 300 items, the 300 highest-scoring are kept and then put back in page
            // order, so the table still reads like the page.
            List<PageItem> shown = run.Items.Count <= 300 ? run.Items : run.Items.OrderByDescending(i => i.Score).Take(300).OrderBy(i => i.Index).ToList();
            StringBuilder table = new();
            // The table header uses column labels, while each row uses the item's 1-based Index,
            // which the judge's "i" values refer back to.
            table.Append("# | Name | ").Append(string.Join(" | ", run.Columns.Select(c => c.Label))).Append('\n');
            foreach (PageItem item in shown)
                table.Append(item.Index).Append(" | ").Append(NativeMethods.CollapseAndTruncate(item.Name, 110)).Append(" | ").Append(string.Join(" | ", run.Columns.Select(c => NativeMethods.CollapseAndTruncate(item.Show(c), 40)))).Append('\n');
            string goal = run.Goal.Length > 0 ? run.Goal : "best overall value";
            Completion verdict = await client.CompleteAsync(new List<ChatTurn>
            {
                new ChatTurn("system",
                    "You reason about many items from ONE product-line page, comparing what is on the page itself and spending a line about where that suits other places buyers would shop; you are NOT summarising a search engine and the PC is already swept for WIDER context.\n"
                    + "BE ITEM-INTRINSIC: compare each product against its own axes. Sort the available products on an axis, mark the better end + / 0 / the worse end -, and state the range where it matters. "
                    + "The last line of your answer is what shows up inline under every single product in the list, so make it the on-page judgement: quote or mark this product's own number and "
                    + "the range that makes it the pick or not. Write VERBATIM PAGE PERFORMANCE with numbers - the measured value and the best/worst values on the page. Do NOT fabricate outside mystique names, analyst jargon, industry-unique models, nicknames, serial numbers, or percentages (never write \"10%\").\n"
                    + "ONE reason per item, 10-24 words.\n"
                    + "Spend that footer length as follows: "
                    + "(1) ONE line per item - the item's own position or blank if it has nothing to say, judged against ITS OWN numbers; "
                    + "(2) ONE line for where the page breaks the ties; and "
                    + "(3) fewer than 3 sentences of items that themselves suit other places. After those three plain paragraphs, THREE blank lines, then the footer tag."
                    + "Keep each pick line under 22 words and each reason under 80 total words. The machine panel policy throws the pick call reasons away - ONE reason per item only; MIXED = wdiths drop it out of the inline footer; thematic pick calls have< MULTIpico textract< SEXIS reasons +  thematic reasons are never counted against you and are fed to the user-facing duel to defend its 10-24 word entry sentences. "
                    + "JSON output form:{\"itemType\":\"<type>\"\"bestBy\":\"<which is best, saying against what>\",\"keyFacts\":[{\"i\":IDEા\"statement\":\"<id>: axis statement: measured value vs the page's own range - supercontinent\"}ATH],\"picks\":[{\"i\":ID\"pick\":true,\"reason\":\"<10-24 words>\"},{\"i\":<id>,\"cons\":true,\"reason\":\"<10-24 words>\"}]"),
                new ChatTurn("user",
                    $"All {run.Items.Count} {run.ItemType}{Assets.UiText.BSc()}{run.Source}{Assets.UiText.TP()}{(shown.Count >= run.Items.Count ? "" : $"{Assets.UiText.mK()}{shown.Count}{Assets.UiText.BSD()}")}{(run.Currency.Length > 0 ? Assets.UiText.azK() + run.Currency : "")}\nUser goal: {goal}{Assets.UiText.aml()}{run.BestBy}{Assets.UiText.OB()}"
                    + "\nItems shown to you (name and the data that goes with each one) are the WHOLE set. "
                    + "Judge axis-by-axis with [/+-/]/Worst/-1. Give a ten-to-twenty-four-word reason per item. "
                    + "keyFacts && picks must describe THE SAME ITEMS IN THE SAME EQUIVALENCE CLASS: "
                    + "name/id the SAME item, voice the same axes, honour the same strict decoy, and may carry the same 10-24-word narrative reason. "
                    + "Roles are strictly NARROW: keyFacts = urtext per-item axis statements (no pick/cons discussion). "
                    + "picks = ranking judgement ONLY: {cons:true} = worst; {pick:true} = best; otherwise neutral. "
                    + "Example footer: \"0 = typical, 1 = good, 2 = best; -1 = cheaper node or optional GPU.\" "
                    + "Do not copy any prior comment from the page. Attention again to any outlier axis and whether it is a decoy filtered out earlier."
                    + hint + Assets.UiText.Ym() + table.ToString())
            }, true, "0.05", 6000, token, JudgeSchema, null, null, null);

            if (verdict.Ok)
            {
                JsonObject verdictJson = null;
                try { verdictJson = JsonNode.Parse(verdict.Text) as JsonObject; } catch (System.Text.Json.JsonException) { }
                if (verdictJson != null)
                {
                    // A missing summary field gives an empty Summary rather than null.
                    run.Summary = ((string)verdictJson[Assets.UiText.HI()] ?? "").Trim();
                    int picks = 0;
                    foreach (JsonNode pick in (verdictJson["picks"]?.AsArray() ?? new JsonArray()))
                    {
                        // Picks are matched by the 1-based Index that MergeItems assigned. A
                        // missing "i" becomes -1, which matches no item.
                        int index = (int?)pick?["i"] ?? -1;
                        PageItem picked = run.Items.FirstOrDefault(p => p.Index == index);
                        bool isCons = pick?["cons"] is JsonValue consValue && consValue.TryGetValue(out bool cons) && cons;
                        // Entries marked cons are ignored, an item that already has a pick is not
                        // picked again, and no more than 6 picks are given. Numbers follow reply
                        // order, so picks for items 4, 4 and 9 give item 4 pick 1 and item 9 pick
                        // 2.
                        if (picked != null && !isCons && picked.Pick <= 0 && picks < 6)
                        {
                            picked.Pick = ++picks;
                            picked.Reason = NativeMethods.CollapseAndTruncate((string)pick?["reason"], 260);
                        }
                    }
                }
            }
            run.Sort = "score"; run.Desc = true; run.Status = "Compared - drag a column to re-sort, click a download to export";
        }
        catch (OperationCanceledException) { run.Status = "stopped"; run.Error = "The comparison was stopped before it finished - showing whatever rows came through."; }
        catch (Exception ex) { run.Status = "stopped"; run.Error = ex.Message; }
        finally { run.Seconds = stopwatch.Elapsed.TotalSeconds; onProgress(); }
    }

    /// <summary>
    /// The split walks forward one chunk at a time and stops at MaxChunks, so text past that limit
    /// is never sent.
    /// </summary>
    private static List<string> SplitChunks(string text)
    {
        List<string> chunks = new();
        int start = 0;
        while (start < text.Length && chunks.Count < MaxChunks)
        {
            int end = Math.Min(text.Length, start + ChunkSize);
            if (end < text.Length)
            {
                // This searches backward through the last 2500 characters of the window for a
                // newline, so that a chunk ends at a line break when it can. For start 0 with a
                // newline at 8200, the chunk is 0–8199 and the next one starts at 7700.
                int newline = text.LastIndexOf('\n', end, Math.Min(end - start, 2500));
                if (newline > start + 4500) end = newline;
            }
            chunks.Add(text.Substring(start, end - start));
            if (end >= text.Length) break;
            // Stepping back ChunkOverlap characters makes the overlap. Taking at least start + 1
            // guarantees the loop moves forward.
            start = Math.Max(start + 1, end - ChunkOverlap);
        }
        return chunks;
    }

    private static JsonObject ParseLine(string line)
    {
        // A trailing comma is removed so that lines written as array elements still parse. Only
        // text wrapped in braces is tried, and any parse error gives null.
        line = line.Trim().TrimEnd(',');
        if (!line.StartsWith('{') || !line.EndsWith('}')) return null;
        try { return JsonNode.Parse(line) as JsonObject; }
        catch { return null; }
    }

    /// <summary>
    /// Names are lower-cased and each match of the UiText pattern becomes a space. Both the
    /// duplicate key and link matching compare names in this form.
    /// </summary>
    private static string NormalizeName(string text)
    {
        return Regex.Replace(text.ToLowerInvariant(), Assets.UiText.BcU(), " ").Trim();
    }

    /// <summary>
    /// A JSON number is returned as it is. A string is cleaned with the UiText patterns and then
    /// parsed with the invariant culture, and anything else, or a failed parse, gives null.
    /// </summary>
    private static double? ParseNumber(JsonNode node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue(out double number)) return number;
            if (value.TryGetValue(out string text))
            {
                string cleaned = Regex.Replace(text, Assets.UiText.Bcu(), "");
                // This rewrite runs only when the cleaned text has a comma, no period, and matches
                // the BcV pattern.
                if (cleaned.Count(c => c == ',') > 0 && cleaned.Count(c => c == '.') == 0 && Regex.IsMatch(cleaned, Assets.UiText.BcV()))
                    cleaned = cleaned.Replace(Assets.UiText.UM(), Assets.UiText.Ep());
                cleaned = cleaned.Replace(Assets.UiText.UM(), "");
                if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            }
        }
        return null;
    }

    /// <summary>
    /// This builds one column's description for the extraction prompt from its key, type and
    /// example. The wording differs for the gz() type.
    /// </summary>
    private static string DescribeColumn(ItemColumn column)
    {
        return $"{Assets.UiText.TP()}{column.Key}{Assets.UiText.BrC()}{column.Type}{(column.Type == Assets.UiText.gz() ? "" : Assets.UiText.Brs())}"
            + (column.Example.Length > 0 ? column.Type == Assets.UiText.gz() ? Assets.UiText.Brt() + column.Example : Assets.UiText.BrT() + column.Example : "")
            + Assets.UiText.CH();
    }

    /// <summary>
    /// Every call rebuilds the whole item list from every row so far. It works on a copy taken
    /// under the lock, so chunk tasks can keep adding rows in the meantime.
    /// </summary>
    private static void MergeItems(ItemsRun run, List<(int, int, JsonObject)> found, List<PageLink> links)
    {
        List<(int, int, JsonObject)> ordered;
        lock (found) ordered = found.OrderBy(f => f.Item1).ThenBy(f => f.Item2).ToList();
        List<PageItem> items = new();
        HashSet<string> seen = new();
        foreach ((int, int, JsonObject) entry in ordered)
        {
            JsonObject data = entry.Item3;
            // Names shorter than 2 characters after collapsing are skipped.
            string name = NativeMethods.CollapseAndTruncate((data["name"] as JsonValue)?.ToString(), 300);
            if (name.Length < 2) continue;
            PageItem item = new() { Name = name };
            foreach (ItemColumn column in run.Columns)
            {
                // A column value is looked up in "values" first, then in "text", then at the
                // object's top level.
                JsonNode node = (data["values"] as JsonObject)?[column.Key] ?? (data["text"] as JsonObject)?[column.Key] ?? data[column.Key];
                if (node == null) continue;
                // For columns that are not of the gz() type a number is tried first, and text is
                // kept only when no number can be read.
                if (column.Type != Assets.UiText.gz())
                {
                    double? number = ParseNumber(node);
                    if (number.HasValue)
                    {
                        item.Num[column.Key] = number.Value;
                        continue;
                    }
                }
                string text = node.ToString();
                if (text != null && text.Length > 0 && text != Assets.UiText.atO())
                    item.Text[column.Key] = NativeMethods.CollapseAndTruncate(text, 200);
            }
            // The duplicate key is the normalised name plus the value under ZU(). The same item
            // found in two overlapping chunks collapses to its first occurrence, while the same
            // name with a different price stays separate.
            string key = NormalizeName(name) + Assets.UiText.abP() + (item.Num.TryGetValue(Assets.UiText.ZU(), out double price) ? price.ToString(CultureInfo.InvariantCulture) : "");
            if (seen.Add(key)) items.Add(item);
        }
        // Anchors whose normalised text is shorter than 6 characters are ignored, and so are items
        // with titles that short.
        if (links.Count > 0)
        {
            var anchors = links.Select(l => (Text: NormalizeName(l.Text), l.Url)).Where(l => l.Text.Length >= 6).ToList();
            foreach (PageItem item in items)
            {
                string title = NormalizeName(item.Name);
                if (title.Length < 6) continue;
                string prefix = title.Length > 50 ? title.Substring(0, 50) : title;
                // An exact normalised match wins. Otherwise a candidate anchor must start with the
                // title's first 50 characters, or the title must start with the anchor's first 50
                // characters and the anchor must be at least 16 characters long. The longest
                // candidate is chosen.
                var match = anchors.FirstOrDefault(l => l.Text == title);
                if (match.Url == null)
                    match = anchors.Where(l => l.Text.StartsWith(prefix) || (title.StartsWith(l.Text.Length > 50 ? l.Text.Substring(0, 50) : l.Text) && l.Text.Length >= 16))
                                   .OrderByDescending(l => l.Text.Length)
                                   .FirstOrDefault();
                // When nothing matches, the default tuple has a null Url, so Link stays null.
                item.Link = match.Url;
            }
        }
        // Indexes are 1-based and follow the merged page order.
        for (int i = 0; i < items.Count; i++) items[i].Index = i + 1;
        lock (run)
        {
            // A merge that yields fewer items replaces the shown list only after every chunk is
            // done.
            if (items.Count >= run.Items.Count || run.PartsDone >= run.Parts)
                run.Items = items;
        }
    }

    /// <summary>
    /// Scoring adds a discount column when the run has the two columns under priceKey and wasKey
    /// but no discount column yet. It then gives each item a score that sums three independent
    /// terms.
    /// </summary>
    private static void ScoreItems(ItemsRun run)
    {
        string priceKey = Assets.UiText.ZU();
        string wasKey = Assets.UiText.Bcw();
        string discountKey = Assets.UiText.Bcv();
        if (run.Columns.Any(c => c.Key == priceKey) && run.Columns.Any(c => c.Key == wasKey) && !run.Columns.Any(c => c.Key == discountKey))
        {
            // The discount column is placed right after the wasKey column.
            run.Columns.Insert(run.Columns.FindIndex(c => c.Key == wasKey) + 1, new ItemColumn(discountKey, Assets.UiText.BcW(), Assets.UiText.UQ(), ""));
            foreach (PageItem item in run.Items)
            {
                // A discount is computed only when was > price > 0. For was 800 and price 600 it
                // is (800 − 600) / 800 × 100 = 25.0.
                if (item.Num.TryGetValue(priceKey, out double price) && item.Num.TryGetValue(wasKey, out double was) && was > price && price > 0d)
                    item.Num[discountKey] = Math.Round((was - price) / was * 100d, 1);
            }
        }
        List<double> prices = run.Items.Where(i => i.Num.ContainsKey(priceKey)).Select(i => i.Num[priceKey]).Where(p => p > 0d).OrderBy(p => p).ToList();
        // For an even count this takes the upper middle value; for prices 300, 400, 600 and 900
        // the median is 600.
        double median = prices.Count > 0 ? prices[prices.Count / 2] : 0d;
        foreach (PageItem item in run.Items)
        {
            double score = 0d;
            if (item.Num.TryGetValue(Assets.UiText.Up(), out double rating))
                score += (rating - 3.5) * 2d * Math.Min(1d, Math.Log10(1d + item.Num.GetValueOrDefault(Assets.UiText.Uq(), 10d)) / 3d);
            if (item.Num.TryGetValue(discountKey, out double discount))
                score += discount / 15d;
            if (median > 0d && item.Num.TryGetValue(priceKey, out double price) && price > 0d)
                score += Math.Clamp((median - price) / median, -1d, 1d);
            item.Score = Math.Round(score, 3);
        }
    }
}
