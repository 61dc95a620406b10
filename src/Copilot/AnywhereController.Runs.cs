using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>The autopilot (drives the browser in front, step by step) and the agent runs (plan, tool steps, consent).</summary>
internal sealed partial class AnywhereController
{
    /// <summary>
    /// These cap the model turns per run. The autopilot counts steps from 1 to 16 and the agent
    /// allows 10 turns. A skipped or failed step still uses one.
    /// </summary>
    private const int MaxAutopilotSteps = 16;
    private const int MaxAgentSteps = 10;

    /// <summary>
    /// Builds a function tool in the chat tools format. The parameters carry no "required" list, so
    /// the model may leave any argument out, and the tools then read it as "".
    /// </summary>
    private static JsonObject Tool(string name, string description, params (string Name, string Type, string About)[] args)
    {
        var properties = new JsonObject();
        foreach (var (n, t, about) in args) properties[n] = new JsonObject { ["type"] = t, ["description"] = about };
        return new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = name, ["description"] = description,
                ["parameters"] = new JsonObject { ["type"] = "object", ["properties"] = properties },
            },
        };
    }

    /// <summary>One model turn with tools: its text and the first tool call it made (or null).</summary>
    private async Task<(string Text, ToolCall? Call, string? Error)> AskWithToolsAsync(List<ChatTurn> messages, JsonArray tools, CancellationToken cancel)
    {
        var text = new StringBuilder();
        ToolCall? call = null;
        // Streams one turn with a 2000-token cap. All of the text is kept, but only the first tool
        // call of the turn; later calls in the same turn are dropped.
        await foreach (var e in engine.StreamChatAsync(messages, false, "", 2000, cancel, tools: tools))
        {
            // An error ends the turn at once, returning the text so far and no call.
            if (e.Error != null) return (text.ToString(), null, e.Error);
            if (e.Content is { Length: > 0 } c) text.Append(c);
            if (e.ToolCalls is { Count: > 0 } calls) call ??= calls[0];
        }
        return (text.ToString(), call, null);
    }

    private static JsonObject Args(ToolCall call)
    {
        // Arguments that are not valid JSON, or not an object, become an empty object, so a tool
        // sees every argument as "" instead of throwing.
        try { return JsonNode.Parse(call.Arguments) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    /// <summary>
    /// A missing key or a JSON null gives "". JSON booleans come out as "true" or "false", which is
    /// what the tools compare against.
    /// </summary>
    private static string Str(JsonObject args, string key) => args[key]?.ToString() ?? "";

    // ---- autopilot --------------------------------------------------------------------

    private static readonly string[] ReadOnlyPageTools = { "page_read", "page_find", "page_tables", "tabs_list" };

    private static readonly JsonArray AutopilotTools = new(
        Tool("page_read", "Read the page: its address, text and numbered elements."),
        Tool("page_click", "Click an element.", ("id", "integer", "the element's number")),
        Tool("page_type", "Type into an element.", ("id", "integer", "the element's number"), ("text", "string", "what to type"), ("submit", "boolean", "press Enter after")),
        Tool("page_navigate", "Open an address.", ("url", "string", "the address"), ("new_tab", "boolean", "in a new tab")),
        Tool("page_scroll", "Scroll the page.", ("up", "boolean", "up instead of down"), ("steps", "integer", "how far, 1-10")),
        Tool("page_keys", "Press keys, e.g. ctrl+f or enter.", ("keys", "string", "the key combination")),
        Tool("page_find", "Find text on the page.", ("query", "string", "the words")),
        Tool("page_tables", "The page's tables whose content holds the words.", ("query", "string", "the words")),
        Tool("tabs_list", "List the open tabs."),
        Tool("tab_switch", "Switch to a tab.", ("query", "string", "part of its title")),
        Tool("done", "Finish and tell the user the result.", ("summary", "string", "the answer or what was done")));

    /// <summary>Starts the autopilot on the session's browser window with the goal.</summary>
    private async Task RunAutopilotAsync(AnywhereSession s, string goal)
    {
        // The run is put on the session and shown before the first model call, so the panel has it
        // while the model thinks.
        var run = new AutopilotRun { Goal = goal, Target = s.Target, App = s.AppName };
        s.Autopilot = run;
        Changed();
        var watch = Stopwatch.StartNew();
        // Cancelling the session's Life token ends the model stream and any wait at the consent
        // point.
        var cancel = s.Life.Token;
        var messages = new List<ChatTurn>
        {
            new("system", "You drive the user's web browser to reach their goal, one tool call at a time. Read the page first, act on numbered elements, "
                + "and call done with the result when the goal is reached or cannot be. " + Copilot.LanguageDirective(false), null),
            new("user", goal, null),
        };
        try
        {
            // A window that cannot be resolved is only logged, and the run goes on.
            try { s.Browser.ResolveWindow(s.Target); }
            catch (Exception ex) { Log("autopilot window: " + ex.Message); }
            for (int i = 1; i <= MaxAutopilotSteps && !run.Finished; i++)
            {
                var (text, call, error) = await AskWithToolsAsync(messages, AutopilotTools, cancel);
                if (error != null) { run.Status = "ERROR"; run.Summary = error; break; }
                // A turn with no tool call is taken as the final answer, and its text becomes the
                // summary.
                if (call == null || call.Name == "done")
                {
                    run.Summary = call == null ? text.Trim() : Str(Args(call), "summary");
                    run.Status = "DONE";
                    break;
                }
                var args = Args(call);
                var step = new AutopilotStep { StepNumber = i, Thought = text.Trim(), Action = call.Name, Text = call.Name + " " + call.Arguments };
                run.Steps.Add(step);
                Changed();
                // Only page_read, page_find, page_tables and tabs_list run without asking. Every
                // other tool asks unless this run allows all or the autopilot mode is On.
                if (!ReadOnlyPageTools.Contains(call.Name) && !run.AllowAll && settings.Value.AutopilotMode != AnywhereMode.On)
                {
                    // The consent point: the run waits here for Approve, Allow all or Skip.
                    run.Question = "Allow: " + step.Text + "?";
                    // RunContinuationsAsynchronously keeps the run's continuation off the thread
                    // that calls SubmitAutopilotDecision, so that call returns before the next
                    // step starts.
                    run.Decision = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    run.Status = "CONFIRM";
                    Changed();
                    string decision;
                    // The registration turns a session cancel into a cancelled wait, which throws
                    // into the outer catch. Disposing it after the wait keeps a later cancel away
                    // from this decision.
                    using (cancel.Register(() => run.Decision.TrySetCanceled()))
                        decision = await run.Decision.Task;
                    run.Question = "";
                    run.Status = "RUNNING";
                    // An answer equal to UiText.Go() also sets AllowAll for the rest of the run.
                    // One equal to UiText.td() runs only this step. Any other answer, including
                    // the "stop" that CancelAutopilot sends, skips the step.
                    if (decision == UiText.Go()) run.AllowAll = true;
                    else if (decision != UiText.td())
                    {
                        step.Status = "SKIPPED";
                        step.Result = "The user did not allow this step.";
                        // The skipped call and its refusal go into the conversation so the model
                        // knows the step did not happen.
                        messages.Add(new ChatTurn("assistant", "(called " + step.Text + ")", null));
                        messages.Add(new ChatTurn("user", "Result of " + call.Name + ": " + step.Result, null));
                        Changed();
                        continue;
                    }
                }
                try
                {
                    // Page tools get no cancellation token, so a cancel takes effect at the next
                    // model call.
                    step.Result = await RunPageToolAsync(s.Browser, call.Name, args);
                    step.Status = "DONE";
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed action is told to the model, which may try another way.
                    step.Result = "Failed: " + ex.Message;
                    step.Status = "ERROR";
                }
                // Each call goes back as a plain assistant note and a user turn holding its
                // result, not as a tool message.
                messages.Add(new ChatTurn("assistant", "(called " + step.Text + ")", null));
                // The result is cut with NativeMethods.Truncate at 6000 so that one large page
                // does not crowd the conversation.
                messages.Add(new ChatTurn("user", "Result of " + call.Name + ": " + NativeMethods.Truncate(step.Result, 6000), null));
                Changed();
            }
            // Reached only when the cap ran out with no done, no error and no cancel.
            if (!run.Finished) { run.Status = "STOPPED"; run.Summary = "Stopped after " + MaxAutopilotSteps + " steps."; }
        }
        catch (OperationCanceledException) { run.Status = "STOPPED"; run.Summary = "Stopped."; }
        catch (Exception ex) { run.Status = "ERROR"; run.Summary = ex.Message; }
        // Seconds is set on every exit, including errors and cancels.
        run.Seconds = watch.Elapsed.TotalSeconds;
        Changed();
    }

    /// <summary>
    /// Runs one page tool. A flag counts as set only when its argument reads "true". steps falls
    /// back to 1 when it is not an integer, and its 1-10 range is not checked here.
    /// </summary>
    private static async Task<string> RunPageToolAsync(BrowserPageReader page, string tool, JsonObject args)
    {
        switch (tool)
        {
            case "page_read": return BrowserPageReader.FormatPageState(await page.CapturePageAsync());
            case "page_click":
                // An id with no matching element goes back to the model as a message, not an
                // exception.
                return page.FindElement(Str(args, "id")) is { } target ? await page.ActivateElementAsync(target) : "No element " + Str(args, "id") + ".";
            case "page_type":
                return page.FindElement(Str(args, "id")) is { } field ? await page.TypeIntoElementAsync(field, Str(args, "text"), Str(args, "submit") == "true") : "No element " + Str(args, "id") + ".";
            case "page_navigate": return await page.NavigateAsync(Str(args, "url"), Str(args, "new_tab") == "true");
            case "page_scroll": return await page.ScrollPageAsync(Str(args, "up") == "true", int.TryParse(Str(args, "steps"), out var n) ? n : 1);
            case "page_keys": return await page.DescribePageAsync(Str(args, "keys"));
            case "page_find": return await page.FindInPageAsync(Str(args, "query"));
            case "page_tables": return await page.SearchTablesAsync(Str(args, "query"));
            case "tabs_list": return await page.ListTabsAsync();
            case "tab_switch": return await page.SwitchTabAsync(Str(args, "query"));
            // An unknown tool name is reported to the model so it can pick another.
            default: return "There is no tool " + tool + ".";
        }
    }

    /// <summary>The user's answer at the autopilot's consent point: approve, allow all, or skip.</summary>
    public void SubmitAutopilotDecision(string decision)
    {
        // Does nothing when no run is waiting. TrySetResult ignores any answer after the first.
        Session?.Autopilot?.Decision?.TrySetResult(decision);
        Changed();
    }

    /// <summary>Stops the autopilot.</summary>
    public void CancelAutopilot()
    {
        // Only an unfinished run can be stopped.
        if (Session?.Autopilot is not { Finished: false } run) return;
        run.Status = "STOPPED";
        run.Summary = "Stopped.";
        // Answering the pending decision first releases a run held at the consent point. The
        // cancel that follows then ends the model stream.
        run.Decision?.TrySetResult("stop");
        // Cancel can throw once Life is disposed, and stopping here is best effort.
        try { Session.Life.Cancel(); } catch { }
        Changed();
    }

    // ---- agent runs ----------------------------------------------------------------------

    private static readonly string[] ConsentAgentTools = { "copy", "open_app" };

    /// <summary>
    /// copy and open_app ask for consent, and remember and recall run without asking. ask_user
    /// waits for the user by itself.
    /// </summary>
    private static readonly JsonArray AgentTools = new(
        Tool("remember", "Keep a note in the user's notebook.", ("text", "string", "the note")),
        Tool("recall", "Look up what the notebook kept.", ("query", "string", "what to look for")),
        Tool("copy", "Put text on the clipboard.", ("text", "string", "the text")),
        Tool("open_app", "Open a file, folder or web address.", ("target", "string", "the path or address")),
        Tool("ask_user", "Ask the user a question and wait for the answer.", ("question", "string", "the question")));

    /// <summary>An agent run on the task: the model plans and calls tools; steps that act wait for consent.</summary>
    private async Task RunAgentAsync(AnywhereSession s, string task)
    {
        var run = new AgentRun { Task = task };
        // Runs are kept in a list, so several can sit in the session together.
        s.Agents.Add(run);
        Changed();
        var watch = Stopwatch.StartNew();
        var cancel = s.Life.Token;
        var messages = new List<ChatTurn>
        {
            new("system", "You do a task for the user on their PC with the tools given, one call at a time; when it is done, answer in Markdown without a tool call. "
                + (s.Selection is { Length: > 0 } sel ? "The user selected:\n\"\"\"\n" + NativeMethods.Truncate(sel, 8000) + "\n\"\"\"\n" : "") + Copilot.LanguageDirective(false), null),
            new("user", task, null),
        };
        try
        {
            run.Status = "working";
            for (int i = 0; i < MaxAgentSteps && !run.Finished; i++)
            {
                var (text, call, error) = await AskWithToolsAsync(messages, AgentTools, cancel);
                if (error != null) { run.Status = "failed"; run.Error = error; break; }
                // A turn without a tool call ends the run, with its text as the answer.
                if (call == null)
                {
                    run.Answer = text.Trim();
                    run.Status = "done";
                    break;
                }
                var args = Args(call);
                var step = new AgentStep { Tool = call.Name, Title = call.Name, Thought = text.Trim(), Code = call.Arguments, Status = "working" };
                run.Steps.Add(step);
                Changed();
                var stepWatch = Stopwatch.StartNew();
                string result;
                if (call.Name == "ask_user")
                {
                    // A null answer means the run was stopped, as ResetAgents or
                    // CompleteAgentDecision(null) send.
                    var answer = await WaitForUserAsync(run, "needs_user", Str(args, "question"), null, cancel);
                    if (answer == null) { step.Status = "failed"; run.Status = "stopped"; break; }
                    result = "The user answered: " + answer;
                }
                else
                {
                    if (ConsentAgentTools.Contains(call.Name) && !run.AllowAll && settings.Value.AutopilotMode != AnywhereMode.On)
                    {
                        // The consent point: "y" runs the step, "n" skips it, "__ASK__" asks the user what to do instead, null stops the run.
                        var decision = await WaitForUserAsync(run, "waiting", "Allow " + call.Name + " " + call.Arguments + "?", step, cancel);
                        // After "__ASK__", the user's free answer is judged like any decision.
                        // null stops the run, "y" runs the step and "n" skips it. Other text
                        // reaches the model as the user's words.
                        if (decision == "__ASK__") decision = await WaitForUserAsync(run, "needs_user", "What should it do instead?", null, cancel);
                        if (decision == null) { step.Status = "blocked"; run.Status = "stopped"; break; }
                        if (decision != "y")
                        {
                            step.Status = "blocked";
                            step.Output = decision == "n" ? "The user did not allow this step." : "The user said: " + decision;
                            messages.Add(new ChatTurn("assistant", "(called " + call.Name + " " + call.Arguments + ")", null));
                            messages.Add(new ChatTurn("user", "Result of " + call.Name + ": " + step.Output, null));
                            Changed();
                            continue;
                        }
                    }
                    // Back to working after any wait.
                    run.Status = "working";
                    // A failure other than a cancel becomes the step's result and marks it failed.
                    // The model sees it and may try another way.
                    try { result = await RunAgentToolAsync(call.Name, args); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { result = "Failed: " + ex.Message; step.Status = "failed"; }
                }
                step.Output = result;
                // Only a step still working becomes done, so a failed one keeps its status.
                if (step.Status == "working") step.Status = "done";
                step.Seconds = stepWatch.Elapsed.TotalSeconds;
                messages.Add(new ChatTurn("assistant", "(called " + call.Name + " " + call.Arguments + ")", null));
                messages.Add(new ChatTurn("user", "Result of " + call.Name + ": " + NativeMethods.Truncate(result, 6000), null));
                Changed();
            }
            // Reached when all 10 turns passed without an answer or a stop.
            if (!run.Finished) { run.Status = "failed"; run.Error = "No answer after " + MaxAgentSteps + " steps."; }
        }
        catch (OperationCanceledException) { run.Status = "stopped"; }
        catch (Exception ex) { run.Status = "failed"; run.Error = ex.Message; }
        // Steps left working by a break or an exception are marked failed so that none stays in
        // progress.
        foreach (var step in run.Steps.Where(x => x.Status == "working")) step.Status = "failed";
        // Cleared here because a cancel leaves WaitForUserAsync before it can clear it.
        run.Pending = null;
        run.Seconds = watch.Elapsed.TotalSeconds;
        Changed();
    }

    /// <summary>Waits at a consent or question point for <see cref="CompleteAgentDecision"/>; null when stopped.</summary>
    private async Task<string?> WaitForUserAsync(AgentRun run, string status, string question, AgentStep? pending, CancellationToken cancel)
    {
        // Each wait gets a fresh source, so an answer to an earlier question cannot complete a
        // later one.
        run.Decision = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        run.Pending = pending;
        run.Question = question;
        run.Status = status;
        Changed();
        // On cancel the wait throws OperationCanceledException, which RunAgentAsync turns into a
        // stopped run. A null answer is the other way to stop.
        using (cancel.Register(() => run.Decision.TrySetCanceled()))
        {
            var answer = await run.Decision.Task;
            run.Pending = null;
            run.Question = null;
            return answer;
        }
    }

    private async Task<string> RunAgentToolAsync(string tool, JsonObject args)
    {
        switch (tool)
        {
            case "remember":
                Copilot.LogEvent("anywhere", "note", Str(args, "text"));
                // The note is logged as an event, and the reply depends only on whether Store is
                // set.
                return Copilot.Store == null ? "The notebook is unavailable." : "Kept.";
            case "recall":
                var query = Str(args, "query");
                // Searches the 200 most recent memories by label, situation and text, and the 500
                // most recent events by label. It keeps at most 8 of each and ignores case. An
                // empty query matches everything.
                var found = Copilot.Store?.Recent(200).Where(m => (m.Label + " " + m.Situation + " " + m.Text).Contains(query, StringComparison.OrdinalIgnoreCase)).Take(8)
                    .Select(m => CopilotService.FormatDay(m.Start) + ": " + m.Label + (m.Situation.Length > 0 ? " — " + m.Situation : "")).ToList();
                var notes = Copilot.Store?.RecentEvents(DateTime.MinValue, 500).Where(e => e.Label.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(8)
                    .Select(e => CopilotService.FormatDay(e.Time) + ": " + e.Label).ToList();
                // Without a Store both lists are empty, and the answer is "Nothing kept".
                var all = (found ?? new()).Concat(notes ?? new()).ToList();
                return all.Count > 0 ? string.Join("\n", all) : "Nothing kept about " + query + ".";
            case "copy":
                return await WindowNative.SetClipboardTextAsync(Str(args, "text")) ? "Copied." : "The clipboard could not be set.";
            case "open_app":
                // A null from OpenTarget is taken as failure.
                return CopilotService.OpenTarget(Str(args, "target")) ?? "Could not open " + Str(args, "target") + ".";
            default:
                return "There is no tool " + tool + ".";
        }
    }

    /// <summary>The user's answer at the agent's consent or question point ("y", "n", "__ASK__", free text; null stops).</summary>
    public void CompleteAgentDecision(string? decision)
    {
        // A null decision is passed through as it is. WaitForUserAsync returns it and the run
        // stops.
        Session?.Agent?.Decision?.TrySetResult(decision!);
        Changed();
    }

    /// <summary>Stops the agent runs and clears them.</summary>
    public void ResetAgents()
    {
        if (Session is not { } s) return;
        // Each unfinished run gets a null answer, so any wait ends as a stop, before the list is
        // cleared.
        foreach (var run in s.Agents.Where(r => !r.Finished)) { run.Status = "stopped"; run.Decision?.TrySetResult(null!); }
        s.Agents.Clear();
        Changed();
    }
}
