using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using Syrinix.Services.Gateway;

namespace Copilot;

/// <summary>Anywhere: the hotkey, the floating window, the verbs, the autopilot and agent runs, and the AI companion it owns.</summary>
internal sealed partial class AnywhereController : IDisposable
{
    private static readonly object LogLock = new();

    /// <summary>Appends a line to the Anywhere log in the logs folder; a failed write is ignored.</summary>
    public static void Log(string line)
    {
        try { lock (LogLock) File.AppendAllText(Path.Combine(AppPaths.LogsDir, "anywhere.log"), $"{DateTime.Now:u} {line}\n"); }
        catch { }
    }

    /// <summary>The verb that rewrites the selection (or, with a typed instruction, does what it says to it).</summary>
    public static readonly AnywhereVerb RewriteVerb = new("rewrite", "Rewrite", "pen", true, true,
        "Rewrite the text so it reads clearly and correctly. Keep its meaning, its language and its tone.");

    private readonly SettingsService settings;
    private readonly EngineHost host;
    private readonly EngineClient engine;
    private readonly LicenseManager licence;
    private HotKeyManager? hotkeys;
    private Launcher.AnywhereWindow? window;
    private Action? stateChanged;
    private Action? modeChanged;
    private bool keepOpen;

    public CopilotService Copilot { get; }
    public AnywhereSession? Session { get; private set; }
    /// <summary>True while the window shows a session.</summary>
    public bool Open { get; private set; }
    /// <summary>True while the hotkey is registered.</summary>
    public bool Active => hotkeys?.Current != null;
    public string HotkeyText => HotKeyManager.FormatHotKey(settings.Value.AnywhereHotkey);
    public string? HotkeyError { get; private set; }
    /// <summary>The translate verb's language: the one set for Anywhere, else the user's.</summary>
    public string TranslateTarget => settings.Value.AnywhereLanguage is { Length: > 0 } set ? set : Copilot.UserLanguage;
    /// <summary>True while the window is in its glass style.</summary>
    public bool Glass => window?.IsGlass ?? false;

    public AnywhereController(SettingsService settings, EngineHost host, EngineClient engine, LicenseManager licence, CopilotService copilot)
    {
        this.settings = settings;
        this.host = host;
        this.engine = engine;
        this.licence = licence;
        Copilot = copilot;
    }

    // ---- events -------------------------------------------------------------------

    public void AddStateChanged(Action handler) => stateChanged += handler;
    public void RemoveStateChanged(Action handler) => stateChanged -= handler;
    public void AddModeChanged(Action handler) => modeChanged += handler;
    public void RemoveModeChanged(Action handler) => modeChanged -= handler;
    private void Changed() => stateChanged?.Invoke();

    // ---- start, hotkey, window -------------------------------------------------------

    /// <summary>At startup (Windows): creates the window and registers the hotkey when Anywhere is on.</summary>
    public void Show()
    {
        window = new Launcher.AnywhereWindow(this);
        if (settings.Value.AnywhereEnabled) RegisterHotkeyOnUi();
    }

    /// <summary>Registers the hotkey from settings (on the UI thread); the error, or null.</summary>
    public string? RegisterHotkeyOnUi()
    {
        if (hotkeys == null)
        {
            hotkeys = new HotKeyManager();
            hotkeys.Pressed += () => _ = OnHotkeyAsync();
        }
        HotkeyError = settings.Value.AnywhereEnabled ? hotkeys.Register(settings.Value.AnywhereHotkey) : null;
        if (!settings.Value.AnywhereEnabled) hotkeys.Unregister();
        Changed();
        return HotkeyError;
    }

    /// <summary>Switches to a new hotkey; on failure the old one stays registered and the error is returned.</summary>
    public string? ChangeHotkey(string hotkey)
    {
        var old = settings.Value.AnywhereHotkey;
        settings.Value.AnywhereHotkey = hotkey;
        var error = RegisterHotkeyOnUi();
        if (error != null)
        {
            settings.Value.AnywhereHotkey = old;
            RegisterHotkeyOnUi();
            HotkeyError = error;
        }
        else settings.Save();
        return error;
    }

    /// <summary>
    /// The hotkey: the selection of the app in front is copied (the clipboard is put back after),
    /// a screenshot is taken when nothing is selected and screenshots are on, and the window opens
    /// at the caret.
    /// </summary>
    private async Task OnHotkeyAsync()
    {
        try
        {
            var target = WindowNative.GetForegroundRootWindow();
            if (target == 0 || (window != null && target == window.Handle)) return;
            var saved = await WindowNative.GetClipboardDataAsync();
            await WindowNative.WaitForModifierReleaseAsync(800);
            var sequence = WindowNative.GetClipboardSequenceNumber();
            WindowNative.SendUnicodeCharacter('C');
            var selection = await WindowNative.WaitForClipboardChangeAsync(sequence, 450) ? await WindowNative.GetClipboardTextAsync() : null;
            await WindowNative.RestoreClipboardAsync(saved);
            if (string.IsNullOrWhiteSpace(selection)) selection = null;
            var shot = selection == null && settings.Value.AnywhereScreen ? WindowNative.CaptureWindowPng(target) : null;
            var session = new AnywhereSession
            {
                Target = target, AppName = WindowNative.GetProcessDescription(target), Selection = selection, Screenshot = shot,
            };
            var recent = Copilot.GetRecentAnalysis(target, WindowNative.GetWindowTitle(target));
            session.Analysis = recent;
            session.Context = recent?.Context;
            StartSession(session);
            window?.Dispatcher.Invoke(() => window.ShowAt(WindowNative.GetCaretScreenPosition(target)));
        }
        catch (Exception ex) { Log("hotkey: " + ex.Message); }
    }

    /// <summary>Makes this the current session (the previous one stops) and opens the window on it.</summary>
    internal void StartSession(AnywhereSession session)
    {
        try { Session?.Life.Cancel(); } catch { }
        Session = session;
        Open = true;
        Changed();
        modeChanged?.Invoke();
    }

    /// <summary>Reads the selection of the target app again (after the user selected something).</summary>
    public async Task ReadSelectionAsync()
    {
        if (Session is not { } s) return;
        var saved = await WindowNative.GetClipboardDataAsync();
        WindowNative.SetForegroundWindow(s.Target);
        await WindowNative.WaitForForegroundWindowAsync(s.Target);
        var sequence = WindowNative.GetClipboardSequenceNumber();
        WindowNative.SendUnicodeCharacter('C');
        var text = await WindowNative.WaitForClipboardChangeAsync(sequence, 450) ? await WindowNative.GetClipboardTextAsync() : null;
        await WindowNative.RestoreClipboardAsync(saved);
        if (!string.IsNullOrWhiteSpace(text)) s.Selection = text;
        if (window != null) window.Dispatcher.Invoke(() => window.ShowAnchoredTo(s.Target, settings.Value.Theme == "Dark"));
        Changed();
    }

    public void SetKeepOpen(bool value) => keepOpen = value;

    /// <summary>Closes the window when it lost the focus and nothing is running or kept open.</summary>
    public void CloseIfIdle()
    {
        var s = Session;
        if (keepOpen || s == null || s.Status == AnywhereSession.Running || s.Autopilot is { Finished: false } || s.Agents.Any(a => !a.Finished)) return;
        Close();
    }

    /// <summary>Closes the window; what runs in the session stops.</summary>
    public void Close()
    {
        Open = false;
        try { Session?.Life.Cancel(); } catch { }
        window?.Dispatcher.Invoke(window.Conceal);
        Changed();
    }

    /// <summary>Hides the window, keeping the session.</summary>
    public void HideWindow()
    {
        Open = false;
        window?.Dispatcher.Invoke(window.Hide);
        Changed();
    }

    public void ResizeBubble(double height) => window?.Dispatcher.Invoke(() => window.SetContentHeight(height));

    public void SetBubbleVisibility(bool visible) => window?.Dispatcher.Invoke(visible ? window.Reveal : window.Conceal);

    // ---- verbs ---------------------------------------------------------------------

    /// <summary>The verbs offered for a selection: the built-in ones, then the user's own actions from settings.</summary>
    public IEnumerable<AnywhereVerb> BuildVerbs()
    {
        var verbs = new List<AnywhereVerb>
        {
            RewriteVerb,
            new("fix", "Fix mistakes", "check", true, true, "Correct the spelling, grammar and punctuation of the text and change nothing else."),
            new("shorter", "Shorter", "minus", true, true, "Make the text shorter and plainer, keeping everything it says."),
            new("translate", "Translate", "globe", true, true, "Translate the text into " + TranslateTarget + "."),
            new("summarize", "Summarise", "doc", false, true, "Summarise the text in a few short points."),
            new("explain", "Explain", "help", false, true, "Explain what the text says and means, simply."),
            new("reply", "Reply", "reply", false, true, "Write a reply to this message."),
        };
        var actions = settings.Value.AnywhereActions ?? new List<AnywhereAction>();
        for (int i = 0; i < actions.Count; i++)
            if (!string.IsNullOrWhiteSpace(actions[i].Name) && !string.IsNullOrWhiteSpace(actions[i].Prompt))
                verbs.Add(new("action." + i, actions[i].Name.Trim(), "spark", actions[i].Replace, true, actions[i].Prompt.Trim()));
        return verbs;
    }

    /// <summary>
    /// Runs a verb (or a typed instruction when <paramref name="verb"/> is null) on the session's
    /// selection, streaming the answer into the session; refused when the day's Anywhere allowance
    /// is used up, and an answered verb counts against it. A typed instruction with nothing
    /// selected starts the autopilot (a browser in front) or an agent run.
    /// </summary>
    public async Task RunVerbAsync(AnywhereVerb? verb, string? instruction)
    {
        if (Session is not { } s) return;
        s.Verb = verb;
        s.Instruction = instruction ?? "";
        s.Result = "";
        s.Error = null;
        s.ResultIsRewrite = verb?.Rewrite ?? false;
        if (!licence.TryConsumeFeature(AppFeature.Anywhere, out var refusal))
        {
            s.Status = AnywhereSession.Failed;
            s.Error = refusal;
            Changed();
            return;
        }
        if (verb == null && s.Selection == null && instruction is { Length: > 0 } goal)
        {
            // Nothing selected: a browser in front is driven by the autopilot; anything else gets an agent run.
            if (s.Context?.Browser == true || BrowserPageReader.IsBrowserWindow(s.Target)) await RunAutopilotAsync(s, goal);
            else await RunAgentAsync(s, goal);
            return;
        }
        s.Status = AnywhereSession.Running;
        Changed();
        var task = verb == null ? instruction ?? "" : instruction is { Length: > 0 } typed ? verb.Instruction + "\nAlso: " + typed : verb.Instruction;
        var text = s.Selection ?? s.Context?.Text ?? "";
        var system = "You help with text the user has in " + (s.AppName.Length > 0 ? s.AppName : "an app") + ". " + task
            + (s.ResultIsRewrite ? " Reply with the new text only: no introduction, no quotes, no notes." : " Reply in Markdown, briefly.")
            + " " + Copilot.LanguageDirective(s.ResultIsRewrite);
        var watch = Stopwatch.StartNew();
        try
        {
            // With nothing selected, the screenshot goes along for the model to read.
            var images = s.Selection == null && s.Screenshot != null ? new[] { ImageStore.Save(s.Screenshot, "screen.png") } : null;
            var reply = await engine.CompleteAsync(new List<ChatTurn> { new("system", system, null), new("user", text.Length > 0 ? text : "(nothing is selected)", images) },
                false, "", 4000, s.Life.Token, null, partial => { s.Result = partial; Changed(); }, null, null);
            s.Result = reply.Text;
            s.Error = reply.Error;
            s.Status = reply.Ok ? AnywhereSession.Done : AnywhereSession.Failed;
            // Only an answered verb is counted against the day's allowance.
            if (reply.Ok) licence.ConsumeFeature(AppFeature.Anywhere);
            s.TokensPerSecond = reply.Stats is { DecodeMs: > 0 } stats ? stats.Tokens * 1000.0 / stats.DecodeMs : 0;
        }
        catch (OperationCanceledException)
        {
            s.Status = AnywhereSession.Failed;
            s.Error = "Stopped.";
        }
        s.Seconds = watch.Elapsed.TotalSeconds;
        Changed();
    }

    /// <summary>Pastes the answer into the app it came from: over the selection, or after it.</summary>
    public async Task ApplyResultAsync(bool replace)
    {
        if (Session is not { } s || s.Result.Length == 0) return;
        await PasteAsync(s.Target, s.Result, replace);
    }

    private async Task PasteAsync(nint target, string text, bool replace)
    {
        HideWindow();
        var saved = await WindowNative.GetClipboardDataAsync();
        if (!await WindowNative.SetClipboardTextAsync(text)) return;
        WindowNative.SendForegroundUnlockKey();
        WindowNative.SetForegroundWindow(target);
        await WindowNative.WaitForForegroundWindowAsync(target);
        await WindowNative.WaitForModifierReleaseAsync(800);
        if (!replace) WindowNative.SendRightArrowKey();
        WindowNative.SendUnicodeCharacter('V');
        // The paste reads the clipboard asynchronously, so the old content goes back a little later.
        await Task.Delay(400);
        await WindowNative.RestoreClipboardAsync(saved);
    }

    /// <summary>Puts the last answer on the clipboard.</summary>
    public async Task<bool> CopyLastAnswerAsync()
        => Session is { Result.Length: > 0 } s && await WindowNative.SetClipboardTextAsync(s.Result);

    /// <summary>Puts the text on the clipboard.</summary>
    public async Task CheckCopyAsync(string text) => await WindowNative.SetClipboardTextAsync(text);

    /// <summary>Stops what the session runs (verb, suggestion, autopilot, agents) and ends the session's life.</summary>
    public void CancelSession()
    {
        if (Session is not { } s) return;
        try { s.Life.Cancel(); } catch { }
        s.Autopilot?.Decision?.TrySetResult("stop");
        foreach (var a in s.Agents) a.Decision?.TrySetResult("n");
        Changed();
    }

    /// <summary>Keeps the session as a chat conversation (selection and answer) and opens it.</summary>
    public void SaveAsConversation(ChatStore chats, UiState ui)
    {
        if (Session is not { } s) return;
        var question = (s.Verb?.Label ?? s.Instruction) + (s.Selection is { Length: > 0 } sel ? "\n\n" + sel : "");
        var answer = s.Active?.Result is { Length: > 0 } r ? r : s.Result;
        var c = new Conversation { Title = NativeMethods.CollapseAndTruncate(s.Verb?.Label + " · " + s.AppName, 60) };
        c.Messages.Add(new ChatMessage { Role = ChatRoles.User, Content = question.Trim() });
        c.Messages.Add(new ChatMessage { Role = "assistant", Content = answer });
        chats.Add(c);
        chats.Save(c);
        ui.OpenConversation(c.Id);
        Close();
    }

    // ---- the companion's suggestions ---------------------------------------------------

    /// <summary>The active suggestion of the session goes back to the list.</summary>
    public void ClearActive()
    {
        if (Session is { } s) s.Active = null;
        Changed();
    }

    /// <summary>A new analysis of the session's screen is asked for.</summary>
    public void ResetAnalysis()
    {
        if (Session is not { } s) return;
        s.Analysis = null;
        if (s.Context is { } context) _ = AnalyzeForSessionAsync(s, context);
        Changed();
    }

    private async Task AnalyzeForSessionAsync(AnywhereSession s, ScreenContext context)
    {
        s.Reading = true;
        Changed();
        s.Analysis = await Copilot.AnalyzeAsync(context, true);
        s.Reading = false;
        Changed();
    }

    /// <summary>Picks a suggestion: it becomes the session's active one and its work runs (or the prepared work is awaited).</summary>
    public async Task ExecuteSuggestionAsync(Suggestion suggestion)
    {
        if (Session is not { } s) return;
        s.Active = suggestion;
        suggestion.OnChange = Changed;
        Changed();
        var context = s.Context ?? s.Analysis?.Context;
        if (context == null) return;
        try { await Copilot.StartAsync(s.Analysis, context, suggestion, null); }
        catch (OperationCanceledException) { }
        Changed();
    }

    /// <summary>A follow-up question on a data suggestion: one more analyst run on the same card.</summary>
    public async Task AnalyzeSuggestionAsync(Suggestion suggestion, string question)
    {
        var context = Session?.Context ?? Session?.Analysis?.Context ?? Copilot.Current?.Context;
        if (context == null) return;
        suggestion.OnChange ??= Changed;
        try { await Copilot.StartAsync(null, context, suggestion, question); }
        catch (OperationCanceledException) { }
        Changed();
    }

    /// <summary>Pastes a suggestion's result into the target app: replacing the selection unless the mode says otherwise.</summary>
    public async Task ApplySuggestionAsync(Suggestion suggestion, string? mode)
    {
        if (Session is not { } s || suggestion.Result.Length == 0) return;
        await PasteAsync(s.Target, suggestion.Result, (mode ?? suggestion.InsertMode) == Commands.Replace);
    }

    /// <summary>Runs the command a suggestion waits to confirm: the target it names is opened.</summary>
    public Task RunCommandAsync(Suggestion suggestion)
    {
        if (suggestion.Command is { } command)
        {
            var opened = CopilotService.OpenTarget(command);
            suggestion.Result = opened ?? "Could not open " + command;
            suggestion.Status = opened != null ? Suggestion.Done : Suggestion.Failed;
            suggestion.Changed();
        }
        Changed();
        return Task.CompletedTask;
    }

    // ---- links and files ----------------------------------------------------------------

    public void OpenLink(string url)
    {
        try { CopilotService.OpenTarget(url); }
        catch (Exception ex) { Log("open link: " + ex.Message); }
    }

    /// <summary>Opens a file with its program, or shows it selected in its folder.</summary>
    public void OpenFile(string path, bool reveal)
    {
        try
        {
            if (reveal) Process.Start("explorer.exe", "/select," + path);
            else Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Log("open file: " + ex.Message); }
    }

    /// <summary>A file from the temporary work folder is copied to Documents first, then opened.</summary>
    public void SaveCopyAndOpen(string path)
    {
        try
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var copy = Path.Combine(folder, Path.GetFileName(path));
            for (int i = 2; File.Exists(copy); i++)
                copy = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + " (" + i + ")" + Path.GetExtension(path));
            File.Copy(path, copy);
            OpenFile(copy, true);
        }
        catch (Exception ex) { Log("save copy: " + ex.Message); }
    }

    // ---- table export ---------------------------------------------------------------------

    /// <summary>
    /// Exports a table to a file in Documents: "md" gives a Markdown table, "tsv" tab-separated
    /// text, anything else CSV. Gives the file's path (or why it failed).
    /// </summary>
    public string RunNativeCommand(string kind, string title, string[][] rows)
    {
        try
        {
            var safe = new string((title.Length > 0 ? title : "table").Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '-').ToArray()).Trim();
            var ext = kind == "md" ? ".md" : kind == "tsv" ? ".tsv" : ".csv";
            var folder = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) is { Length: > 0 } docs ? docs : AppPaths.DataDir).FullName;
            var path = Path.Combine(folder, safe + ext);
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, safe + " (" + i + ")" + ext);
            var b = new StringBuilder();
            static string Csv(string v) => v.Contains(',') || v.Contains('"') || v.Contains('\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
            for (int r = 0; r < rows.Length; r++)
            {
                if (kind == "md")
                {
                    b.Append("| ").Append(string.Join(" | ", rows[r].Select(v => v.Replace("|", "\\|").Replace('\n', ' ')))).Append(" |\n");
                    if (r == 0) b.Append('|').Append(string.Concat(rows[r].Select(_ => " --- |"))).Append('\n');
                }
                else if (kind == "tsv") b.Append(string.Join("\t", rows[r].Select(v => v.Replace('\t', ' ').Replace('\n', ' ')))).Append('\n');
                else b.Append(string.Join(",", rows[r].Select(Csv))).Append('\n');
            }
            File.WriteAllText(path, b.ToString(), new UTF8Encoding(true));
            return path;
        }
        catch (Exception ex) { return "Could not export: " + ex.Message; }
    }

    public void Dispose()
    {
        CancelSession();
        try { hotkeys?.Dispose(); } catch { }
        Copilot.Dispose();
    }
}
