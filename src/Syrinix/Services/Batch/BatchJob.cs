using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Copilot;
using Syrinix.Services.Batch;
using Syrinix.Services.Refine;
using UiText = Assets.UiText;

namespace Syrinix.Services;

/// <summary>
/// One instruction run over every row of a table: each row is sent to the engine on its own, its
/// answer asked for as a JSON object with one key per output, and parsed back into the row. Rows run
/// a few at once. Every row sent is one use of the daily Batch allowance.
/// </summary>
internal sealed class BatchJob
{
    /// <summary>
    /// Worker count. A run with fewer rows gets fewer workers.
    /// </summary>
    private const int RowsAtOnce = 4;
    /// <summary>
    /// A preview always takes the first 5 rows, whatever their status.
    /// </summary>
    private const int PreviewRows = 5;
    /// <summary>
    /// Token cap per row request. The larger cap applies when Spec.Thinking is set.
    /// </summary>
    private const int MaxTokens = 2048, MaxTokensThinking = 8192;

    private readonly EngineClient _client;
    private readonly Refiner _refiner;
    private readonly LicenseManager _license;
    private readonly string _specFile = Path.Combine(AppPaths.DataDir, "batch.json");
    /// <summary>
    /// Runs across the whole run, and the rate properties divide by it.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private CancellationTokenSource? _cts;
    private Action? _changed;
    /// <summary>
    /// Counters for the current run only, changed with Interlocked from the worker tasks.
    /// </summary>
    private int _runDone, _runFailed, _runActive;
    private long _tokens;

    /// <summary>
    /// The first template is the default for a new task.
    /// </summary>
    public static IReadOnlyList<BatchTemplate> Templates { get; } =
    [
        new(BatchPlan.DefaultTemplate, "Custom", UiText.bA(), "Your own instruction and outputs.", "",
            [new BatchOutput { Name = "Answer", Type = BatchOutput.Text }]),
        new("classify", "Classify", UiText.bA(), "Put each row in one of your categories.", "Put this row in the category that fits it best.",
            [new BatchOutput { Name = "Category", Type = BatchOutput.Choice, Choices = "Positive, Neutral, Negative" }]),
        new("extract", "Extract", UiText.bA(), "Pull named fields out of each row.", "Extract these fields from the row.",
            [new BatchOutput { Name = "Name", Type = BatchOutput.Text }, new BatchOutput { Name = "Amount", Type = BatchOutput.Number }]),
        new("check", "Check", UiText.bA(), "A yes or no answer, with the reason.", "Does this row meet the condition?",
            [new BatchOutput { Name = "Meets", Type = BatchOutput.YesNo }, new BatchOutput { Name = "Reason", Type = BatchOutput.Text }]),
        new("summarise", "Summarise", UiText.bA(), "One or two sentences for each row.", "Summarise this in one or two sentences.",
            [new BatchOutput { Name = "Summary", Type = BatchOutput.Text }]),
    ];

    public BatchJob(EngineClient client, Refiner refiner, LicenseManager license)
    {
        _client = client; _refiner = refiner; _license = license;
        // The last saved task, else the default template's.
        try { Spec = JsonSerializer.Deserialize<BatchTask>(File.ReadAllText(_specFile))!; } catch { }
        Spec ??= FromTemplate(Templates[0]);
    }

    public BatchTable? Table { get; private set; }
    public BatchTask Spec { get; private set; }
    public bool Running { get; private set; }
    public bool PreviewRun { get; private set; }
    public int RunTotal { get; private set; }
    public int RunDone => _runDone;
    public int RunFailed => _runFailed;
    public int RunActive => _runActive;
    /// <summary>
    /// These count over the whole table, while RunDone and RunFailed count only the current run.
    /// Pending includes running rows.
    /// </summary>
    public int DoneCount => Table?.Rows.Count(r => r.Status == BatchRow.Done) ?? 0;
    public int Failed => Table?.Rows.Count(r => r.Status == BatchRow.Failed) ?? 0;
    public int Pending => Table?.Rows.Count(r => r.Status is not (BatchRow.Done or BatchRow.Failed)) ?? 0;
    /// <summary>
    /// Rows finished per second of the run. For example, 30 done plus failed over 12 seconds gives
    /// 2.5. It is 0 before any run.
    /// </summary>
    public double RowsPerSecond => _clock.Elapsed.TotalSeconds > 0 ? (RunDone + RunFailed) / _clock.Elapsed.TotalSeconds : 0;
    public double TokensPerSecond => _clock.Elapsed.TotalSeconds > 0 ? Interlocked.Read(ref _tokens) / _clock.Elapsed.TotalSeconds : 0;
    public string? Message { get; private set; }
    public string MessageKind { get; private set; } = "";

    public void AddChanged(Action handler) => _changed += handler;
    public void RemoveChanged(Action handler) => _changed -= handler;
    public void NotifyChanged() => _changed?.Invoke();

    /// <summary>
    /// Outputs are cloned so that editing a task never changes the shared template.
    /// </summary>
    public static BatchTask FromTemplate(BatchTemplate t) =>
        new() { Template = t.Id, Instruction = t.Instruction, Outputs = [.. t.Outputs.Select(o => o.Clone())] };

    public void SetTable(BatchTable table)
    {
        Table = table;
        Message = null;
        NotifyChanged();
    }

    public void ClearTable()
    {
        // The table cannot be dropped while rows are running.
        if (Running) return;
        Table = null;
        Message = null;
        NotifyChanged();
    }

    public void SetSpec(BatchTask spec)
    {
        Spec = spec;
        SaveSpec();
        NotifyChanged();
    }

    public void SaveSpec()
    {
        // A failed save is ignored, and the spec stays in memory.
        try { AppPaths.WriteAtomic(_specFile, JsonSerializer.Serialize(Spec)); } catch { }
    }

    /// <summary>Every row back to pending, its results dropped.</summary>
    public void ResetRows()
    {
        if (Running || Table == null) return;
        foreach (BatchRow row in Table.Rows) Clear(row);
        Message = null;
        NotifyChanged();
    }

    /// <summary>
    /// Back to pending with every result field dropped. Used before a row runs and when a cancel
    /// cuts it off.
    /// </summary>
    private static void Clear(BatchRow row)
    {
        row.Status = BatchRow.Pending;
        row.Outputs = [];
        row.Error = null;
        row.Raw = null;
        row.Truncated = false;
        row.Preview = false;
        row.Seconds = 0;
        row.Tokens = 0;
        row.Refine = null;
    }

    /// <summary>Why the task cannot run yet, or null.</summary>
    public string? Validate()
    {
        if (Table == null || Table.Rows.Count == 0) return "Load a table first.";
        if (Spec.Instruction.Trim().Length == 0) return "Write an instruction.";
        if (Spec.Outputs.Count == 0) return "Add at least one output.";
        if (Spec.Outputs.Any(o => o.Name.Trim().Length == 0)) return "Every output needs a name.";
        // Names are compared trimmed and ignoring case, the way ParseAnswer looks them up, so
        // "Name" and " name" collide.
        if (Spec.Outputs.GroupBy(o => o.Name.Trim(), StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) return "Two outputs have the same name.";
        // A choice output without choices would give the schema an empty enum.
        if (Spec.Outputs.FirstOrDefault(o => o.Type == BatchOutput.Choice && o.ChoiceList().Count == 0) is { } c) return c.Name + " needs its choices.";
        return null;
    }

    /// <summary>
    /// The row's data as the prompt gives it: one "column: value" line per column not skipped; for
    /// an image row, its file name.
    /// </summary>
    public static string FormatRowText(BatchTask spec, BatchRow row, IReadOnlyList<string> columns)
    {
        // Only the file name goes in the text; the image itself is attached in RunRowAsync.
        if (row.IsImage) return "Image: " + Path.GetFileName(row.FilePath);
        var sb = new StringBuilder();
        // Cells past the column list and columns past the cells are left out. With columns Name
        // and City, City skipped, and cells Ann and Oslo, the text is "Name: Ann".
        for (int i = 0; i < columns.Count && i < row.Cells.Length; i++)
            if (!spec.Skip.Contains(columns[i]))
                sb.Append(columns[i]).Append(": ").Append(row.Cells[i]).Append('\n');
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>The outputs the answer must give, one line each, for the prompt.</summary>
    public static string BuildOutputSpec(BatchTask spec)
    {
        // For a yes/no output Meets and a text output Reason, the lines read - "Meets": "yes" or
        // "no", then - "Reason": text.
        var sb = new StringBuilder("Reply with one JSON object with exactly these keys:\n");
        foreach (BatchOutput o in spec.Outputs)
        {
            sb.Append("- \"").Append(o.Name.Trim()).Append("\": ").Append(o.Type switch
            {
                BatchOutput.Number => "a number",
                BatchOutput.YesNo => "\"yes\" or \"no\"",
                BatchOutput.Choice => "one of " + string.Join(", ", o.ChoiceList().Select(c => "\"" + c + "\"")),
                _ => "text",
            });
            if (o.Hint.Trim().Length > 0) sb.Append(" (").Append(o.Hint.Trim()).Append(')');
            sb.Append('\n');
        }
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>The prompt a row is sent with; the page previews the first row's the same way.</summary>
    private string Prompt(BatchTable t, BatchRow row)
    {
        string data = t.Kind == UiText.GP()
            ? FormatRowText(Spec, row, t.Columns) + UiText.Gp()
            : FormatRowText(Spec, row, t.Columns);
        return UiText.GQ() + Spec.Instruction.Trim() + UiText.Gq() + data + UiText.GR() + BuildOutputSpec(Spec);
    }

    /// <summary>A json_schema response_format with one required key per output.</summary>
    private static JsonObject ResponseFormat(BatchTask spec)
    {
        // Keys are the trimmed names, the same ones ParseAnswer looks for. Strict mode requires
        // every key and allows no others.
        var properties = new JsonObject();
        foreach (BatchOutput o in spec.Outputs)
        {
            var p = o.Type switch
            {
                BatchOutput.Number => new JsonObject { ["type"] = "number" },
                BatchOutput.YesNo => new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("yes", "no") },
                BatchOutput.Choice => new JsonObject { ["type"] = "string", ["enum"] = new JsonArray([.. o.ChoiceList().Select(c => (JsonNode)c)]) },
                _ => new JsonObject { ["type"] = "string" },
            };
            if (o.Hint.Trim().Length > 0) p["description"] = o.Hint.Trim();
            properties[o.Name.Trim()] = p;
        }
        return new JsonObject
        {
            ["type"] = "json_schema",
            ["json_schema"] = new JsonObject
            {
                ["name"] = "BatchRow",
                ["strict"] = true,
                ["schema"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = properties,
                    ["required"] = new JsonArray([.. spec.Outputs.Select(o => (JsonNode)o.Name.Trim())]),
                    ["additionalProperties"] = false,
                },
            },
        };
    }

    /// <summary>
    /// The answer's value for every output, in the task's order, or why it cannot be read: not a JSON
    /// object, a key missing, a number that is not one, a yes/no or choice outside its values.
    /// </summary>
    internal static string? ParseAnswer(BatchTask spec, string answer, out string[] outputs)
    {
        // Sized for every output even when the answer fails. On failure it may be only partly
        // filled.
        outputs = new string[spec.Outputs.Count];
        JsonObject? obj;
        try { obj = JsonNode.Parse(answer.Trim()) as JsonObject; }
        catch (JsonException) { obj = null; }
        // Arrays, scalars and unparsable text all end here.
        if (obj == null) return "The answer is not a JSON object.";
        for (int i = 0; i < spec.Outputs.Count; i++)
        {
            BatchOutput o = spec.Outputs[i];
            // Keys match ignoring case. If two keys differ only by case, the first one wins.
            JsonNode? node = obj.FirstOrDefault(p => string.Equals(p.Key, o.Name.Trim(), StringComparison.OrdinalIgnoreCase)).Value;
            // A missing key, a null, an object or an array all fail.
            if (node is not JsonValue value) return "The answer has no " + o.Name.Trim() + ".";
            // Strings are trimmed. Other values keep their JSON text, e.g. 3.50 stays "3.50" and
            // true becomes "true".
            string text = value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>().Trim() : value.ToJsonString();
            switch (o.Type)
            {
                case BatchOutput.Number:
                    // Parsed with the invariant culture and no thousands separators, so "3,5" and
                    // "1,000" fail, while "3.50" is stored as "3.5".
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        return o.Name.Trim() + " is not a number: " + text;
                    text = d.ToString(CultureInfo.InvariantCulture);
                    break;
                case BatchOutput.YesNo:
                    // JSON true and false count as yes and no, and case is ignored.
                    text = text.ToLowerInvariant() switch { "yes" or "true" => "yes", "no" or "false" => "no", _ => "" };
                    if (text.Length == 0) return o.Name.Trim() + " is not yes or no.";
                    break;
                case BatchOutput.Choice:
                    string? pick = o.ChoiceList().FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
                    if (pick == null) return o.Name.Trim() + " is not one of its choices: " + text;
                    // The choice is stored spelled as in the list, so "positive" becomes
                    // "Positive".
                    text = pick;
                    break;
            }
            outputs[i] = text;
        }
        return null;
    }

    /// <summary>
    /// Runs the preview rows (the first few, again), the failed rows, or every row not done yet;
    /// <paramref name="count"/> caps how many.
    /// </summary>
    public async Task RunAsync(bool preview, bool retryFailed, int? count)
    {
        BatchTable? table = Table;
        if (Running || table == null) return;
        if (Validate() is string problem) { Message = problem; MessageKind = "error"; NotifyChanged(); return; }
        // Checked before anything starts; each row sent is counted below.
        if (!_license.TryConsumeFeature(AppFeature.Batch, out string denial)) { Message = denial; MessageKind = UiText.hG(); NotifyChanged(); return; }

        // Retrying takes only failed rows. A plain run takes every row not done, failed ones
        // included.
        IEnumerable<BatchRow> pick = preview ? table.Rows.Take(PreviewRows)
            : retryFailed ? table.Rows.Where(r => r.Status == BatchRow.Failed)
            : table.Rows.Where(r => r.Status != BatchRow.Done);
        // A null count means no cap. A count of 0 starts no worker and ends with "0 of 0 rows
        // done."
        List<BatchRow> rows = [.. pick.Take(count ?? int.MaxValue)];
        // The chosen rows lose their old results now, so rows that a cancel or the daily limit
        // never reaches are left pending and empty.
        foreach (BatchRow row in rows) Clear(row);

        Running = true;
        PreviewRun = preview;
        RunTotal = rows.Count;
        _runDone = _runFailed = _runActive = 0;
        _tokens = 0;
        Message = null;
        MessageKind = "";
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        // Shared by the workers and read and written with Volatile, since they run on the thread
        // pool.
        bool limited = false;
        _clock.Restart();
        NotifyChanged();
        try
        {
            var queue = new ConcurrentQueue<BatchRow>(rows);
            // Each worker pulls rows from the shared queue until it is empty, the run is cancelled
            // or the daily limit is hit.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(RowsAtOnce, rows.Count)).Select(_ => Task.Run(async () =>
            {
                while (!token.IsCancellationRequested && !Volatile.Read(ref limited) && queue.TryDequeue(out BatchRow? row))
                {
                    // Each row uses one allowance before it is sent, so a row that then fails or
                    // is cancelled still counts.
                    if (!_license.ConsumeFeature(AppFeature.Batch))
                    {
                        // The day's rows are used up: this row and the rest stay pending; rows
                        // already sent finish.
                        Volatile.Write(ref limited, true);
                        break;
                    }
                    await RunRowAsync(table, row, preview, token);
                }
            })));
        }
        finally
        {
            _clock.Stop();
            Running = false;
            // Hitting the limit takes precedence over a cancel for the message.
            if (limited)
            {
                Message = _license.BuildFeatureExhaustedMessage(AppFeature.Batch, _license.GetFeatureUsage(AppFeature.Batch));
                MessageKind = UiText.hG();
            }
            else if (token.IsCancellationRequested)
            {
                Message = "Stopped: " + RunDone + " of " + RunTotal + " rows done.";
                MessageKind = "";
            }
            else
            {
                // For example, "8 of 10 rows done, 2 failed."
                Message = RunDone + " of " + RunTotal + " rows done" + (RunFailed > 0 ? ", " + RunFailed + " failed." : ".");
                MessageKind = RunFailed > 0 ? "error" : UiText.cd();
            }
            // CancelRun catches ObjectDisposedException for a cancel that races with this
            // disposal.
            _cts.Dispose();
            _cts = null;
            NotifyChanged();
        }
    }

    public void CancelRun()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task RunRowAsync(BatchTable table, BatchRow row, bool preview, CancellationToken token)
    {
        row.Status = BatchRow.Running;
        row.Preview = preview;
        // Undone in the finally, so RunActive returns to 0 however the row ends.
        Interlocked.Increment(ref _runActive);
        NotifyChanged();
        var clock = Stopwatch.StartNew();
        try
        {
            string prompt = Prompt(table, row);
            // An image row first reads its file and saves it through ImageStore. A read failure
            // makes the row failed.
            ChatTurn turn = row.IsImage
                ? new ChatTurn("user", prompt, [await ImageStore.SaveAsync(await File.ReadAllBytesAsync(row.FilePath, token), Path.GetFileName(row.FilePath))])
                : new ChatTurn("user", prompt);
            JsonObject format = ResponseFormat(Spec);
            int max = Spec.Thinking ? MaxTokensThinking : MaxTokens;
            Completion c = await _client.CompleteAsync([turn], Spec.Thinking, "", max, token, format);
            string answer = c.Text;
            bool cut = c.CutOff;
            int tokens = c.Tokens;
            // Refine runs only when the first answer came back without error.
            if (c.Ok && Spec.Refine > 0)
            {
                // Refine passes review the answer against the same request and may replace it.
                JsonObject body = _client.ChatBody([turn], Spec.Thinking, "", max, responseFormat: format, plain: true);
                row.Refine = await _refiner.RunAsync(body, c.Text, c.Finish, c.Reasoning, Spec.Refine, null, token);
                // Falls back to the first answer when the final version has no text.
                answer = row.Refine.VersionText(row.Refine.FinalVersion) ?? c.Text;
                // The cut-off flag follows the final version's finish reason.
                cut = row.Refine.VersionFinish(row.Refine.FinalVersion) == EngineClient.StopLength;
                tokens += row.Refine.Tokens;
            }
            // When a cancel arrives while the request still completes, the row goes back to
            // pending instead of storing a result.
            token.ThrowIfCancellationRequested();
            row.Raw = answer;
            row.Truncated = cut;
            row.Tokens = tokens;
            row.Seconds = clock.Elapsed.TotalSeconds;
            Interlocked.Add(ref _tokens, tokens);
            string[] outputs = [];
            // An engine error wins. ParseAnswer runs only when there is none, so outputs otherwise
            // stays empty.
            string? error = c.Error ?? ParseAnswer(Spec, answer, out outputs);
            if (error == null)
            {
                row.Outputs = outputs;
                row.Status = BatchRow.Done;
                Interlocked.Increment(ref _runDone);
            }
            else
            {
                row.Error = error;
                row.Status = BatchRow.Failed;
                Interlocked.Increment(ref _runFailed);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A row cut off by Cancel is not a failure: it goes back to pending.
            Clear(row);
        }
        catch (Exception x)
        {
            // Also reached by an OperationCanceledException not caused by this run's token, which
            // counts as a failure.
            row.Error = x.Message;
            row.Status = BatchRow.Failed;
            Interlocked.Increment(ref _runFailed);
        }
        finally
        {
            Interlocked.Decrement(ref _runActive);
            NotifyChanged();
        }
    }

    /// <summary>
    /// The results as a sheet: the input columns (unless <paramref name="outputsOnly"/>) and then the
    /// outputs, one row per table row (outputs blank where the row is not done); number outputs are
    /// marked numeric.
    /// </summary>
    public (List<string> Names, List<string[]> Rows, bool[] Numeric) BuildExportTable(bool outputsOnly)
    {
        BatchTable? table = Table;
        // With outputsOnly or no table there are no input columns. With no table there are no rows
        // either.
        List<string> inputs = outputsOnly || table == null ? [] : table.Columns;
        List<string> names = [.. inputs, .. Spec.Outputs.Select(o => o.Name.Trim())];
        // One flag per name, in the same order.
        bool[] numeric = [.. inputs.Select(_ => false), .. Spec.Outputs.Select(o => o.Type == BatchOutput.Number)];
        List<string[]> rows = [];
        foreach (BatchRow row in table?.Rows ?? [])
        {
            var cells = new string[names.Count];
            // A short row is padded with "".
            for (int i = 0; i < inputs.Count; i++) cells[i] = i < row.Cells.Length ? row.Cells[i] : "";
            // Outputs stay blank unless the row is done.
            for (int i = 0; i < Spec.Outputs.Count; i++)
                cells[inputs.Count + i] = row.Status == BatchRow.Done && i < row.Outputs.Length ? row.Outputs[i] : "";
            rows.Add(cells);
        }
        return (names, rows, numeric);
    }
}
