/*
 * Runs a question-answering loop in which the model writes Python, the sandbox runs it over the
 * dataset, and the output goes back to the model until it gives a Markdown answer. It builds a
 * system turn and a user turn describing the dataset, then asks for up to six replies. A reply
 * with a fenced python block is run, recorded as a step with its charts and tables, and summarised
 * back as a new user turn. A reply without one becomes the answer. Streaming status, errors and
 * cancellation are reported on the run through notify.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Syrinix.Services;
using Syrinix.Services.Anywhere;

namespace Copilot;

/// <summary>An instruction-mode loop: the model writes Python against the dataset, reads the output, and analyzes.</summary>
internal static class ChatLoop
{
    const string System = """
You are the 5090AI data analyst, running privately on the user's PC. You answer questions about the user's data with exact numbers that you compute with Python in a sandbox — never estimate or invent a number.

The sandbox: Python 3.13 with numpy and the standard library (no pandas, no internet, no other files). Already loaded:
- DATA: the data file's path. ITEMS: the list of items (dicts) when the data are items read from a web page, else None.
- table(path=DATA) -> Table: t.columns (list of names), len(t), t.rows (list of lists of strings), t.col(name) -> list of strings, t.num(name) -> numpy float array (nan where not a number; '$1,234.50', '12%' are understood), t.dates(name) -> list of datetime or None, t.dicts() -> iterator of dicts, t.where(fn) -> Table of the rows where fn(dict) is true.
- num(s) -> float or nan; date(s) -> datetime or None; counts(values, n=10) -> [(value, count)].
- show(rows, columns=None, title='') shows a table to the user (up to 200 rows; a list of lists or of dicts).
- chart(title, labels, values, kind='bar' or 'line') shows a chart to the user (up to 60 points).
- Also imported: np, math, statistics, collections, Counter, defaultdict, datetime, re, json, csv, itertools, heapq.

How to work: to compute, reply with exactly one ```python code block and nothing else. print() only what you need (short results, not whole tables); use show() for tables the user should see and chart() when a chart helps. You get the output back. Then run more code or give the final answer. Load the data once per block (t = table()); it takes a moment for big files.
Text values may be written in different ways (items read from a web page especially: 'OLED' and 'OLED TV', 'Free' and 'Free delivery'): look at the distinct values first (counts(...)) and filter text with case-insensitive substring tests, checking the item's name too — never with exact equality on a guessed value.
Final answer (no code block): Markdown in the user's language, the direct answer first in one or two sentences with the exact figures, then the key details as a short list. Refer to the tables / charts you showed instead of repeating them. Mention data problems you noticed (empty values, duplicates, odd values) when they matter.
""";

    /// <summary>Run the loop; streams status and partial text to <paramref name="run"/> and reports changes through <paramref name="notify"/>.</summary>
    public static async Task RunAnalystAsync(LabRunner sandbox, EngineClient engine, Dataset dataset, AnalystRun run, string question,
        Action notify, CancellationToken cancellation, string? context = null)
    {
        var start = Stopwatch.StartNew();
        var prompt = System + "\n\n---\n\n" + question;
        var user = new StringBuilder();
        user.Append("Data: ").Append(dataset.Name).Append(dataset.Items ? " (items read from a web page)" : "").Append("\nWhat it is: ").Append(dataset.Description).Append('\n');
        if (context is { Length: > 0 }) user.Append(context).Append('\n');
        user.Append("Question: ").Append(run.Question);
        // The conversation grows by one assistant/user pair per executed step, so each completion
        // sees every earlier block and its observation.
        var messages = new List<ChatTurn> { new("system", prompt, null), new("user", user.ToString(), null) };
        const int MaxSteps = 6;
        try
        {
            for (var step = 0; step < MaxSteps; step++)
            {
                // Decided once per step from the first chunk with at least three non-whitespace
                // characters; the ??= keeps that decision for the rest of the stream.
                bool? isToolCall = null;
                long lastNotifyTicks = 0;
                var last = step == MaxSteps - 1;
                // On the sixth step (step 5) this extra turn asks for prose, and the check below
                // accepts whatever comes back as final even if it still contains code.
                if (last) messages.Add(new ChatTurn("user", "Give the final answer now (Markdown only, no code block), based on what you found.", null));
                run.Status = "Analizando…"; notify();
                Action<string> onChunk = chunk =>
                {
                    var head = chunk.TrimStart();
                    if (head.Length < 3) return;
                    isToolCall ??= head.StartsWith("```");
                    if (isToolCall == true)
                    {
                        // Notifies only on the switch into this status, so code chunks do not
                        // trigger a redraw each.
                        if (run.Status != "Escribiendo código…")
                        {
                            run.Status = "Escribiendo código…";
                            notify();
                        }
                        return;
                    }
                    run.Status = "Redactando…";
                    run.Answer = chunk;
                    // Throttles redraws to at most one every 60 ms: lastNotifyTicks starts at 0,
                    // so the first prose chunk always notifies, and a chunk 30 ms after that only
                    // updates run.Answer.
                    var now = Environment.TickCount64;
                    if (now - lastNotifyTicks > 60)
                    {
                        lastNotifyTicks = now;
                        notify();
                    }
                };
                var result = await engine.CompleteAsync(messages, true, "analyst", 8000, cancellation, null, onChunk, null, null);
                if (!result.Ok)
                {
                    run.Status = "Error"; run.Error = result.Error ?? "No se obtuvo respuesta del modelo.";
                    break;
                }
                var text = result.Text.Trim();
                var m = Fence.Match(text);
                // Only python/py-tagged fences match, so an untagged ``` block shows the code
                // status while streaming but ends the loop as the answer.
                if (!m.Success || last)
                {
                    // On the forced last step every python block is stripped, and an empty
                    // remainder gets a fallback message.
                    run.Answer = m.Success ? Fence.Replace(text, "").Trim() : text;
                    if (run.Answer.Length == 0) run.Answer = "No se obtuvo una respuesta.";
                    run.Status = "Listo";
                    break;
                }
                var code = m.Groups[1].Value.Trim();
                var step_ = new AnalystStep { Code = code, Running = true };
                run.Steps.Add(step_);
                // Clears drafted text left from the streaming callback so the step's code is not
                // shown as the answer.
                run.Answer = "";
                run.Status = "Ejecutando…";
                notify();
                // Items datasets pass their path in the second slot instead of the first; the path
                // is also given in the array.
                var lab = await sandbox.RunLabAsync(code, dataset.Items ? null : dataset.Path, dataset.Items ? dataset.Path : null, new[] { dataset.Path }, cancellation, 120000, "analyst");
                step_.Running = false;
                step_.Seconds = lab.Seconds;
                step_.Output = lab.Output;
                step_.Error = lab.Error;
                run.Charts.AddRange(lab.Charts);
                run.Tables.AddRange(lab.Tables);
                notify();
                // The assistant turn is stored as just the code block, dropping any text the model
                // wrote around it.
                messages.Add(new ChatTurn("assistant", "```python\n" + step_.Code + "\n```", null));
                var obs = new StringBuilder();
                // Output and error text pass through Truncate with limits of 12000 and 3000 so one
                // step cannot flood the context; the model sees only table titles and row counts,
                // not their contents.
                obs.Append(lab.Output.Length > 0 ? "Output:\n" + NativeMethods.Truncate(lab.Output, 12000) + "\n" : "No output.");
                if (lab.Tables.Count > 0) obs.Append($"\n({lab.Tables.Count} tabla(s): {string.Join(", ", lab.Tables.Select(t => $"\"{t.Title}\" ({t.Rows.Count} rows)"))})");
                if (lab.Charts.Count > 0) obs.Append($"\n({lab.Charts.Count} chart(s): {string.Join(", ", lab.Charts.Select(c => "\"" + c.Title + "\""))})");
                // A sandbox error does not end the loop; the model gets the message and can send
                // corrected code on the next step.
                if (lab.Error is not null) obs.Append("\nError:\n" + NativeMethods.Truncate(lab.Error, 3000) + "\nFix the code if needed.");
                else obs.Append("\nContinue if you need more, otherwise give the final answer.");
                messages.Add(new ChatTurn("user", obs.ToString(), null));
            }
            // Sets the status unless run.Finished already reports the run as finished.
            if (!run.Finished) run.Status = "Listo";
        }
        catch (OperationCanceledException) { run.Status = "Error"; run.Error = "Stopped by the user."; }
        catch (Exception e) { run.Status = "Error"; run.Error = e.Message; }
        finally
        {
            // Clears the flag on any step still marked running, as when cancellation or an
            // exception stops the loop during the sandbox call.
            foreach (var s in run.Steps) s.Running = false;
            run.Seconds = start.Elapsed.TotalSeconds;
            notify();
        }
    }

    /// <summary>
    /// Lazy capture takes the first fenced block only, and the tag must be followed by a line
    /// break, so a block opened as ```python with code on the same line does not match.
    /// </summary>
    static readonly Regex Fence = new(@"```(?:python|py)\r?\n([\s\S]*?)```", RegexOptions.IgnoreCase | RegexOptions.Singleline);
}
