/*
 * Builds the chat messages the copilot sends, and provides helpers for paths, links, dates and
 * tasks around them. BuildTurns chooses instructions, an output mode and a thorough flag from the
 * suggestion kind. It then joins a system message (mode wording, app, today's date, language
 * directive, the user's about text) with a user message (instructions, location, selection, field
 * text, and either the whole extracted body or the clipped text). ResolveLocalPath feeds both
 * IsOpenable and OpenTarget. NotifyFinishedTasks and Dispose share Store, and Dispose also cancels
 * cancelSource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using Assets;

namespace Copilot;

internal sealed partial class CopilotService : IDisposable {
    /// <summary>
    /// The header decides the column count. Short rows are padded with NormalizeText(""), and cells
    /// past the header's width are dropped. An empty title omits the heading. For example, header
    /// [A, B] with row [x] gives a row with x and a padded second cell.
    /// </summary>
    static string FormatTable(string title, List<string> header, List<List<string>> rows) {
        var sb = new StringBuilder();
        if (title.Length > 0) sb.Append("### ").Append(title).Append("\n\n");
        sb.Append("| ").Append(string.Join(" | ", header.Select(NormalizeText))).Append(" |\n");
        // One "--- | " per header column follows the leading "| ", which yields a valid Markdown
        // separator row.
        sb.Append("| ").Append(string.Concat(header.Select(_ => "--- | "))).Append('\n');
        foreach (var r in rows) sb.Append("| ").Append(string.Join(" | ", header.Select((_, i) => NormalizeText(i < r.Count ? r[i] : "")))).Append(" |\n");
        return sb.ToString();
    }

    /// <summary>Markdown digest of an itemizing run: count, item type, source, currency,
    /// the first three items and what was marked interesting.</summary>
    static string FormatItemsDigest(ItemsRun run) {
        var md = new StringBuilder();
        // The currency part is added only when Currency is non-empty.
        md.Append($"{run.Items.Count} {run.ItemType}(s) from {run.Source}{(run.Currency.Length > 0 ? UiText.CurrencyLead() + run.Currency : "")}.\n");
        md.Append("| Name | " + string.Join(" | ", run.Columns.Select(c => c.Name)) + UiText.HeaderRule());
        // Only the first three items are shown. Names are collapsed and cut to 80 chars, and a
        // column key missing from an item's Fields shows as an empty cell.
        foreach (var it in run.Items.Take(3)) md.Append("| " + NativeMethods.CollapseAndTruncate(it.Name, 80) + " | " + string.Join(" | ", run.Columns.Select(c => NormalizeText(it.Fields.GetValueOrDefault(c.Key, "")))) + "\n");
        // A pick with an empty Name is listed by its DataJson instead.
        if (run.Picks.Any()) md.Append("Marked interesting that run: " + string.Join(" · ", run.Picks.Select(p => NormalizeText(p.Name.Length > 0 ? p.Name : p.DataJson))) + "\n");
        return md.ToString();
    }

    (List<ChatTurn> Turns, string Mode, bool Thorough) BuildTurns(ScreenContext ctx, Suggestion s) {
        var intro = s.Arg(Args.Note);
        var mode = Modes.Answer;
        // When duplicate is true, the field text is kept out of both the Reply instructions and
        // the user message.
        bool duplicate = IsFieldTextDuplicate(ctx);
        bool hasFieldText = !string.IsNullOrEmpty(ctx.FieldText);
        var note = intro.Length > 0 ? UiText.NoteLead() + intro : "";
        string instructions; bool thorough = false;
        switch (s.Kind) {
        case Kinds.Reply:
            instructions = UiText.ReplyLead() + note + UiText.ReplyBody() + (hasFieldText && !duplicate ? UiText.ReplyFieldNote() : "");
            // Field mode needs typing, non-empty field text and no duplicate. Every other Reply
            // goes to Insert.
            mode = ctx.Typing && hasFieldText && !duplicate ? Modes.Field : Modes.Insert;
            break;
        case Kinds.Write:
            if (duplicate) {
                instructions = UiText.WriteOverLead() + note + UiText.WriteOverEnd();
                mode = Modes.Insert;
                break;
            }
            var fieldName = ctx.FieldName;
            instructions = UiText.WriteLead() + (string.IsNullOrEmpty(fieldName) ? "" : UiText.FieldNameLead() + fieldName) + note + UiText.WriteEnd();
            // Unlike Reply, Write picks Field whenever field text exists, whether or not the user
            // is typing.
            mode = hasFieldText ? Modes.Field : Modes.Insert;
            break;
        case Kinds.Replace:
            instructions = UiText.ImproveInstructions();
            mode = Modes.Field;
            break;
        case Kinds.Outline:
            instructions = UiText.OutlineLead() + (intro.Length > 0 ? intro : UiText.OutlineDefault()) + UiText.OutlineEnd();
            thorough = true;
            break;
        case Kinds.Search:
            instructions = UiText.SearchLead() + (intro.Length > 0 ? intro : UiText.SearchDefault()) + UiText.SearchEnd();
            thorough = true;
            break;
        case Kinds.Summarize:
            instructions = UiText.SummarizeInstructions();
            break;
        case Kinds.Ask: {
            var prompt = s.Arg(Args.Prompt);
            instructions = UiText.AskLead() + (string.IsNullOrEmpty(prompt) ? s.Title : prompt) + UiText.AskEnd();
            thorough = true;
            break; }
        case Kinds.Translate: {
            var language = s.Arg(Args.Language);
            instructions = UiText.TranslateLead() + (string.IsNullOrEmpty(language) ? UiText.DefaultLanguage() : language) + UiText.TranslateEnd();
            break; }
        case Kinds.Explore: {
            var explorer = s.Arg(Args.Explorer);
            instructions = UiText.ExploreLead() + (string.IsNullOrEmpty(explorer) ? UiText.ExploreDefault() : explorer) + UiText.ExploreEnd();
            break; }
        default: {
            // Any other kind is treated as a custom action and looked up by exact name. If no
            // action matches, the suggestion title becomes the instructions and mode stays Answer.
            var name = s.Kind.StartsWith(Kinds.ActionPrefix) ? s.Kind.Substring(7) : s.Kind;
            var action = settingsService.Value.AnywhereActions.FirstOrDefault(a => a.Name == name);
            instructions = action == null ? s.Title : action.Prompt.Trim() + " in the file context above.";
            // For a replacing action, a null selection means Answer. Any non-null selection, even
            // an empty one, means Insert.
            if (action != null && action.Replace) mode = ctx.Selection == null ? Modes.Answer : Modes.Insert;
            break; }
        }
        // Invariant culture keeps the weekday and month names in English whatever the machine
        // locale.
        var today = DateTime.Now.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture);
        var system = mode == Modes.Answer
            ? $"{UiText.AnswerSystemLead()}{ctx.App}{UiText.SystemDateLead()}{today}{UiText.AnswerSystemDateEnd()}" + UiText.AnswerContract()
            : $"{UiText.InsertSystemLead()}{ctx.App}{UiText.SystemDateLead()}{today}{UiText.InsertSystemDateEnd()}" + UiText.InsertContract();
        // The directive gets true only for Reply, Write or Replace when the mode is not Answer.
        system += UiText.SectionBreak() + LanguageDirective(mode != Modes.Answer && s.Kind is Kinds.Reply or Kinds.Write or Kinds.Replace);
        var about = settingsService.Value.CopilotAbout.Trim();
        // The about text is capped at 1500 chars. Outside Answer mode, its wording also lets it
        // shape the document content.
        if (about.Length > 0) system += (mode == Modes.Answer ? "\n\nWhat the user is — take this as given:\n" : "\n\nWhat the user is — take this as given (and let it shape what belongs in the document):\n") + NativeMethods.Truncate(about, 1500);
        var sb = new StringBuilder(instructions).Append('\n');
        sb.Append("Open here: ").Append(ctx.Label);
        if (!string.IsNullOrEmpty(ctx.Url)) sb.Append(" (").Append(ctx.Url).Append(')');
        sb.Append('\n');
        // The selection is capped at 12000 chars and fenced with triple quotes.
        if (!string.IsNullOrEmpty(ctx.Selection))
            sb.Append("The marked selection is THIS whole passage — replace it entirely with your text:\n\"\"\"\n").Append(NativeMethods.Truncate(ctx.Selection, 12000)).Append("\n\"\"\"\n");
        // Field text appears only while typing and when it is not a duplicate, capped at 6000
        // chars.
        if (ctx.Typing && !duplicate)
            if (!string.IsNullOrEmpty(ctx.FieldText))
                sb.Append("What's written in the same spot (cursor marks where your text goes):\n\"\"\"\n").Append(NativeMethods.Truncate(ctx.FieldText, 6000)).Append("\n\"\"\"\n");
        var deep = ctx.Deep?.FullText;
        // The whole body is used only if it beats the visible text by more than 500 chars. For
        // example, with 2000 visible chars, a 2400-char body is skipped but a 2600-char one is
        // used.
        bool wantsWhole = !string.IsNullOrEmpty(deep) && deep.Length > ctx.Text.Length + 500 && s.Kind is Kinds.Summarize or Kinds.Translate or Kinds.Explore or Kinds.Ask or Kinds.Outline or Kinds.Search;
        // Action kinds also take the deep text when there is no selection. This checks only for
        // null, so an empty deep text still counts.
        var body = wantsWhole || (s.Kind.StartsWith(Kinds.ActionPrefix) && ctx.Selection == null && deep != null) ? deep : null;
        var recipe = ctx.Deep?.Profile;
        // The data profile is described within 4000 chars and comes before the body.
        if (recipe != null) sb.Append("What the selected data already is (treat columns/links as available — only the few items asked about):\n").Append(recipe.Describe(4000)).Append("\n\n");
        if (body != null) {
            // A prepared suggestion gets a cap of 80000 chars, other suggestions 240000. The
            // "~80k"/"~240k" note appears only when the body exceeds the cap.
            int cap = s.Prepared ? 80000 : 240000;
            // The label depends on FullSource: page uses the file name, shot names a screenshot,
            // and anything else names the whole file view.
            var source = ctx.Deep!.FullSource == ExtractionSource.Page ? "(" + ctx.Deep.FileName : ctx.Deep.FullSource == ExtractionSource.Shot ? "(a screenshot, read from the shared text)" : "(the whole body of this file view — not just what's on screen)";
            sb.Append(source).Append(" (" + ScreenFacts.CountWords(body).ToString(UiText.CountFormat()) + " words" + (body.Length > cap ? $", trimmed to ~{cap / 1000}k chars for length" : "") + "):\n\"\"\"\n").Append(NativeMethods.Truncate(body, cap)).Append("\n\"\"\"\n");
        } else sb.Append("What's clipped / selected:\n\"\"\"\n").Append(NativeMethods.Truncate(ctx.Text, 12000)).Append("\n\"\"\"\n");
        // The system message always comes first and the user message second, neither with a third
        // value.
        var turns = new List<ChatTurn> { new(UiText.SystemRole(), system, null), new(UiText.UserRole(), sb.ToString(), null) };
        return (turns, mode, thorough);
    }

    /// <summary>
    /// For example, "```cs\nx\n```" becomes "x". Text that has an opening fence but no later
    /// closing fence, or no newline, is returned trimmed but otherwise unchanged.
    /// </summary>
    static string StripCodeFence(string s) {
        s = s.Trim();
        if (s.StartsWith("```")) {
            // drop the opening fence line, and only if the text has a closing fence do we drop that too
            int nl = s.IndexOf('\n');
            int last = s.LastIndexOf("```", StringComparison.Ordinal);
            if (nl > 0 && last > nl) s = s[(nl + 1)..last].Trim();
        }
        return s;
    }

    /// <summary>Absolutize a typed or dropped path or file URI to its local disk path (can be a
    /// FOLDER). Null = not an existing local disk path.</summary>
    public static string? ResolveLocalPath(string? url) {
        // Surrounding quotes are trimmed so pasted quoted paths resolve. Anything under two chars
        // is rejected.
        var p = (url ?? "").Trim().Trim('"', '\'').Trim();
        if (p.Length < 2) return null;
        // A file URI becomes its local path. Other strings pass through unchanged.
        if (p.StartsWith(UiText.FileUrlPrefix(), StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(p, UriKind.Absolute, out var u) && u.IsFile) p = u.LocalPath;
        p = Environment.ExpandEnvironmentVariables(p);
        // A leading tilde is replaced by the user profile folder, so "~\docs" becomes the profile
        // path followed by "\docs".
        if (p.StartsWith('~')) p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p[1..];
        try {
            // Relative text is rejected, so bare words never resolve against the working folder.
            // Any exception from malformed paths also yields null.
            if (!Path.IsPathFullyQualified(p)) return null; // bare word/phrase
            p = Path.GetFullPath(p);
            // Only a path that currently exists as a folder or file is returned.
            return Directory.Exists(p) || File.Exists(p) ? p : null;
        } catch { return null; }
    }

    /// <summary>True if <paramref name="s"/> is an existing local disk path or a URL that is not a file URI.</summary>
    public static bool IsOpenable(string? s) => ResolveLocalPath(s) != null || (BrowserPageReader.NormalizeUrl(s ?? "") is { } u && !u.StartsWith(UiText.FileUrlPrefix(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Open a local disk path (file or folder) in Explorer or its program, or a web link in the browser.</summary>
    public static string? OpenTarget(string? url) {
        // Returns a short status message for the UI, or null when nothing could be opened.
        var p = ResolveLocalPath(url);
        if (p is null) { // http(s) — hand it to the browser the user already has
            var raw = BrowserPageReader.NormalizeUrl(url ?? "");
            // Only http and https are handed to the shell. Other schemes return null.
            if (raw is not null && Uri.TryCreate(raw, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https")) {
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
                return "Opened " + u.Host;
            }
            return null;
        }
        // A folder is opened by passing it as an explorer argument.
        if (Directory.Exists(p)) { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { p }, UseShellExecute = false }); return "Folder open — " + p + " selected"; }
        // Files whose kind is ".exe" or ".bat" are launched directly through the shell.
        if (ScreenReader.GetFileKind(p) is var kind && (kind == ".exe" || kind == ".bat")) { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); return "Opened " + Path.GetFileName(p); }
        // Any other file is shown selected in its folder rather than opened.
        Process.Start("explorer.exe", "/select,\"" + p + "\"");
        return "Opened a folder and Explorer with " + Path.GetFileName(p) + " selected";
    }

    /// <summary>
    /// Every call creates a new GUID id and the current UTC stamp, so two calls never give
    /// identical text. The start and end are converted to UTC, and the title, notes and body have
    /// their whitespace normalized. Notes are left out when empty.
    /// </summary>
    static string BuildPrompt(string title, DateTime start, DateTime end, string notes, string body) {
        var stampFormat = UiText.StampFormat();
        return string.Concat(
            UiText.PromptHeader(),
            UiText.IdLead() + Guid.NewGuid().ToString(UiText.IdFormat()) + UiText.StampLead() + DateTime.UtcNow.ToString(stampFormat, CultureInfo.InvariantCulture) + UiText.LineEnd(),
            UiText.RangeLead() + start.ToUniversalTime().ToString(stampFormat, CultureInfo.InvariantCulture) + UiText.RangeSeparator() + end.ToUniversalTime().ToString(stampFormat, CultureInfo.InvariantCulture) + UiText.LineEnd(),
            UiText.TitleLead(),
            NormalizeWhitespace(title),
            UiText.LineBreak(),
            notes.Length > 0 ? UiText.NotesLead() + NormalizeWhitespace(notes) + UiText.LineBreak() : "",
            UiText.BodyLead(),
            NormalizeWhitespace(body),
            UiText.PromptFooter());
    }

    public static DateTime? ParseDate(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The four exact formats are tried on trimmed text first. A general invariant parse is the
        // fallback, and both assume local time.
        string[] formats = { UiText.DateFormat(), UiText.DateTimeFormat(), UiText.DateShortFormat(), UiText.DateTimeShortFormat() };
        if (DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var when)) return when;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out when) ? when : null;
    }

    public static string FormatDay(DateTime when) {
        // Today and tomorrow get named labels, and other days use the day format. The time is
        // appended only when it is not exactly midnight, so tomorrow at 00:00 shows just the
        // tomorrow label.
        var day = when.Date == DateTime.Today ? UiText.Today() : when.Date == DateTime.Today.AddDays(1) ? UiText.Tomorrow() : when.ToString(UiText.DayFormat(), CultureInfo.InvariantCulture);
        return when.TimeOfDay == TimeSpan.Zero ? day : day + " " + when.ToString(UiText.TimeFormat());
    }

    /// <summary>
    /// Each due, pending task is marked notified before the callback runs, so a callback that
    /// throws still leaves it marked. Any exception ends the loop silently.
    /// </summary>
    void NotifyFinishedTasks() {
        if (Store == null) return;
        try {
            foreach (var task in Store.Tasks(false).Where(IsDueAndPending)) {
                Store.SetTaskNotified(task.Id);
                taskCallback?.Invoke(task);
            }
        } catch { }
    }

    /// <summary>
    /// Raises the changed event only if it has a subscriber.
    /// </summary>
    public void RaiseReady() => changed?.Invoke();

    /// <summary>
    /// Cancellation comes first so running work can stop before Store is disposed. Handle release
    /// runs only on Windows, and its errors are ignored.
    /// </summary>
    public void Dispose() { cancelSource.Cancel(); try { if (OperatingSystem.IsWindows()) ReleaseHandlesOnUi(); } catch { } Store?.Dispose(); }
}
