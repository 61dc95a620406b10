/*
 * Turns the current screen into quick suggestions and datasets, and picks the language used for
 * replies. AppendScreenFindings takes facts from a deep capture, or detects them from the visible
 * text, then adds suggestions in a fixed order: file profile, listing, page kind, errors, code,
 * script or language, message, long read, dates, tables, browser. Every addition goes through
 * AddQuickSuggestion with one shared holder passed by ref. CreateDataset picks a source in
 * priority order: an item run's saved file, then a profiled file, then the screen text written to
 * a scratch file. FormatSuggestion and FormatItemsRun render runs as text, and CreateDataset
 * reuses FormatItemsRun for descriptions.
 */
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Copilot;

internal sealed partial class CopilotService : IDisposable
{
    /// <summary>
    /// The default UiText value stands for both an unset and an explicitly default setting, so
    /// null, empty and that value all return it and callers need to compare against only one value.
    /// </summary>
    public string Language { get { var lang = settingsService.Value.CopilotLanguage; return string.IsNullOrEmpty(lang) || lang == Assets.UiText.cJ() ? Assets.UiText.cJ() : lang; } }
    /// <summary>
    /// A specific language is wrapped between two fixed fragments; with the default language,
    /// variant only chooses between two fixed texts.
    /// </summary>
    public string LanguageDirective(bool variant) => Language != Assets.UiText.cJ() ? Assets.UiText.aYh() + Language + Assets.UiText.aYI() : variant ? Assets.UiText.aYJ() : Assets.UiText.aYi();

    public string UserLanguage
    {
        get
        {
            // Resolution order: a specific copilot language, then the AnywhereLanguage setting,
            // then the current UI culture.
            if (Language != Assets.UiText.cJ()) return Language;
            var custom = settingsService.Value.AnywhereLanguage;
            if (!string.IsNullOrEmpty(custom)) return custom;
            try
            {
                // A UI culture whose two-letter code matches the UiText value maps to a fixed
                // name; any other culture uses its parent culture's English name.
                var name = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Assets.UiText.aVy() ? Assets.UiText.Fb() : System.Globalization.CultureInfo.CurrentUICulture.Parent.EnglishName;
                // Text from the first parenthesis onward is cut off, so "Chinese (Simplified)"
                // becomes "Chinese"; a name without '(' is returned unchanged.
                return name.Contains('(') ? name[..name.IndexOf('(')].Trim() : name;
            }
            catch
            {
                // Any culture lookup failure falls back to the same fixed name used for the
                // matched culture code.
                return Assets.UiText.Fb();
            }
        }
    }

    private void AppendScreenFindings(Analysis analysis, ScreenContext context)
    {
        // The holder is shared by ref across every AddQuickSuggestion call below, and
        // analysis.Quick is read again in the browser check near the end, so the order of these
        // calls affects the result.
        var holder = new AnalysisHolder { analysis = analysis };
        // Deep capture facts win; without a deep capture they are detected from the visible text
        // alone, with no extra argument.
        var deep = context.Deep; var facts = deep?.Facts ?? ScreenFacts.Detect(context.Text, null, context);
        // The file section runs only for a deep capture that has a file path and the matching file
        // kind; the same kind test also gates the long read, table and dataset paths.
        if (deep?.FilePath != null && deep.FileKind == Assets.UiText.bA())
        {
            var fileName = deep.FileName; var profile = deep.Profile;
            if (profile != null)
            {
                // usable holds Id-flagged columns; categories holds text columns sorted by
                // ascending Unique, so categories[0] has the fewest distinct values.
                var usable = profile.Columns.Where(q => q.Id).ToList();
                var categories = profile.Columns.Where(q => q.Text).OrderBy(q => q.Unique).ToList();
                // The date column is the first non-categorical column of the matching type; null
                // when there is none.
                var date = profile.Columns.FirstOrDefault(q => q.Type == Assets.UiText.aY() && !q.Category);
                var names = new[] { Assets.UiText.aYj(), Assets.UiText.aFK(), Assets.UiText.aYK(), Assets.UiText.aYk(), Assets.UiText.aYL(), Assets.UiText.aYl(), Assets.UiText.aYM(), Assets.UiText.dL(), Assets.UiText.aYm(), Assets.UiText.ZU(), Assets.UiText.aYN(), Assets.UiText.aYn() };
                // Chooses the usable column whose name sits earliest in the names priority list,
                // else the first usable column, else null. For usable columns named names[3] and
                // names[1], the names[1] column wins.
                var idColumn = usable.Select(q => (Column: q, Index: Array.IndexOf(names, q.Name))).Where(p => p.Index >= 0).OrderBy(p => p.Index).Select(p => p.Column).FirstOrDefault() ?? usable.FirstOrDefault();
                // Added whenever a profile exists, reporting the row count in the shared number
                // format.
                AddQuickSuggestion(Assets.UiText.Bq(), Assets.UiText.aYO() + fileName + Assets.UiText.aYo(), Assets.UiText.hI() + profile.Rows.ToString(Assets.UiText.bE()) + Assets.UiText.aYP(), new[] { (Assets.UiText.Tz(), Assets.UiText.aYp()) }, ref holder);
                // Needs an id column and at least one category column, and pairs the id with the
                // category that has the fewest distinct values.
                if (idColumn != null && categories.Count > 0)
                    AddQuickSuggestion(Assets.UiText.Bq(), idColumn.Name + Assets.UiText.aYQ() + categories[0].Name, categories[0].Unique.ToString(Assets.UiText.bE()) + Assets.UiText.aYq(), new[] { (Assets.UiText.Tz(), Assets.UiText.aYR() + idColumn.Name + Assets.UiText.aYQ() + categories[0].Name + Assets.UiText.aYr()) }, ref holder);
                if (idColumn != null && date != null)
                {
                    // Keeps at most the first 10 characters of each boundary value, so a
                    // 19-character value is cut to 10 and a shorter one stays whole; a null value
                    // stays null because ?. skips the slice.
                    var first = date.First?[..Math.Min(10, date.First.Length)];
                    var last = date.Last?[..Math.Min(10, date.Last.Length)];
                    AddQuickSuggestion(Assets.UiText.Bq(), idColumn.Name + Assets.UiText.aYS(), Assets.UiText.aYs() + first + Assets.UiText.aYT() + last, new[] { (Assets.UiText.Tz(), Assets.UiText.aYt() + idColumn.Name + Assets.UiText.aYU() + date.Name + Assets.UiText.aYu()) }, ref holder);
                }
                // Uses the second category column, so it needs at least two.
                if (categories.Count > 1 && idColumn != null)
                    AddQuickSuggestion(Assets.UiText.Bq(), Assets.UiText.aYV() + categories[1].Name + Assets.UiText.aYQ() + idColumn.Name, Assets.UiText.aYv(), new[] { (Assets.UiText.Tz(), Assets.UiText.aYW() + categories[1].Name + Assets.UiText.aYw() + idColumn.Name + Assets.UiText.aYX()) }, ref holder);
                // Always added with a profile; the description shows the duplicate count when it
                // is above zero, otherwise a fixed text.
                AddQuickSuggestion(Assets.UiText.Bq(), Assets.UiText.aYx(), profile.Duplicates > 0 ? profile.Duplicates.ToString(Assets.UiText.bE()) + Assets.UiText.aYy() : Assets.UiText.aYY(), new[] { (Assets.UiText.Tz(), Assets.UiText.aYZ()) }, ref holder);
            }
            else
                AddQuickSuggestion(Assets.UiText.Bq(), Assets.UiText.aYz() + fileName + Assets.UiText.ayA(), Assets.UiText.aya(), new[] { (Assets.UiText.Tz(), Assets.UiText.ayB()) }, ref holder);
        }
        // All three listing suggestions share the same first action pair and differ only in label,
        // description and second action.
        if (facts.Listing)
        {
            // The description depends on whether the deep capture's full source matches one UiText
            // value.
            AddQuickSuggestion(Assets.UiText.BQ(), Assets.UiText.ayb() + facts.PricedItems.ToString(Assets.UiText.bE()) + Assets.UiText.ayC(), deep?.FullSource == Assets.UiText.ca() ? Assets.UiText.ayD() : Assets.UiText.ayc(), new[] { (Assets.UiText.alq(), Assets.UiText.ayd()), (Assets.UiText.aYg(), Assets.UiText.ayE()) }, ref holder);
            AddQuickSuggestion(Assets.UiText.BQ(), Assets.UiText.aye(), Assets.UiText.ayF(), new[] { (Assets.UiText.alq(), Assets.UiText.ayd()), (Assets.UiText.aYg(), Assets.UiText.ayf()) }, ref holder);
            AddQuickSuggestion(Assets.UiText.BQ(), Assets.UiText.ayG(), Assets.UiText.ayg(), new[] { (Assets.UiText.alq(), Assets.UiText.ayd()), (Assets.UiText.aYg(), Assets.UiText.ayH()) }, ref holder);
        }

        // With no deep capture, page kind and subject share one UiText fallback. Only the first
        // matching branch of the chain below runs; some branches match by prefix, others need an
        // exact value.
        var pageKind = deep?.PageKind ?? Assets.UiText.Bp();
        var subject = deep?.Subject ?? Assets.UiText.Bp();
        // Needs the prefix match and a non-empty subject; the label shows the subject cut to 60
        // characters while the action receives it whole.
        if (pageKind.StartsWith(Assets.UiText.ayh()) && subject.Length > 0)
        {
            AddQuickSuggestion(Assets.UiText.aZ(), Assets.UiText.ayI() + NativeMethods.CollapseAndTruncate(subject, 60), Assets.UiText.ayi(), new[] { (Assets.UiText.aMx(), subject) }, ref holder);
            AddQuickSuggestion(Assets.UiText.anI(), Assets.UiText.ayJ(), Assets.UiText.ayj(), new[] { (Assets.UiText.aYg(), Assets.UiText.ayK() + subject + Assets.UiText.ayk()) }, ref holder);
        }
        else if (pageKind == Assets.UiText.ayL())
        {
            AddQuickSuggestion(Assets.UiText.aX(), Assets.UiText.ayl(), Assets.UiText.ayM(), Array.Empty<(string, string)>(), ref holder);
            AddQuickSuggestion(Assets.UiText.anI(), Assets.UiText.aym(), Assets.UiText.ayN(), new[] { (Assets.UiText.aYg(), Assets.UiText.ayn() + subject + Assets.UiText.ayO()) }, ref holder);
        }
        else if (pageKind == Assets.UiText.ayo())
        {
            AddQuickSuggestion(Assets.UiText.anI(), Assets.UiText.ayP(), Assets.UiText.ayp(), new[] { (Assets.UiText.aYg(), Assets.UiText.ayQ() + subject + Assets.UiText.ayq()) }, ref holder);
            AddQuickSuggestion(Assets.UiText.anI(), Assets.UiText.ayR(), Assets.UiText.ayr(), new[] { (Assets.UiText.aYg(), Assets.UiText.ayS() + subject + Assets.UiText.ays()) }, ref holder);
            AddQuickSuggestion(Assets.UiText.anI(), Assets.UiText.ayT(), Assets.UiText.ayt(), new[] { (Assets.UiText.aYg(), Assets.UiText.ayU() + subject + Assets.UiText.ayu()) }, ref holder);
        }
        else if (pageKind == Assets.UiText.ayV())
        {
            // The prompt uses the host of the URL when it parses as absolute, otherwise the page
            // title.
            AddQuickSuggestion(Assets.UiText.anI(), Assets.UiText.ayv(), Assets.UiText.ayW(), new[] { (Assets.UiText.aYg(), Assets.UiText.ayw() + (context.Url == null || !Uri.TryCreate(context.Url, UriKind.Absolute, out var uri) ? context.Title : uri.Host) + Assets.UiText.ayX()) }, ref holder);
        }
        else if (pageKind.StartsWith(Assets.UiText.ayx()))
        {
            AddQuickSuggestion(Assets.UiText.aw(), Assets.UiText.ayY(), Assets.UiText.ayy(), new[] { (Assets.UiText.alx(), Assets.UiText.ayZ()) }, ref holder);
            AddQuickSuggestion(Assets.UiText.aX(), Assets.UiText.ayz(), Assets.UiText.aZA(), Array.Empty<(string, string)>(), ref holder);
        }
        else if (pageKind == Assets.UiText.aZa())
            AddQuickSuggestion(Assets.UiText.aV(), Assets.UiText.aZB(), Assets.UiText.aZb(), new[] { (Assets.UiText.alx(), Assets.UiText.aZC()) }, ref holder);
        else if (pageKind == Assets.UiText.aZc())
            AddQuickSuggestion(Assets.UiText.av(), Assets.UiText.aZD(), Assets.UiText.aZd(), new[] { (Assets.UiText.alq(), Assets.UiText.aZE()) }, ref holder);
        else if (pageKind.StartsWith(Assets.UiText.aZe()))
            AddQuickSuggestion(Assets.UiText.ay(), Assets.UiText.aZF(), Assets.UiText.aZf(), new[] { (Assets.UiText.Tz(), Assets.UiText.aZG()) }, ref holder);
        else if (pageKind == Assets.UiText.aZg())
            AddQuickSuggestion(Assets.UiText.anI(), Assets.UiText.aZH(), Assets.UiText.aZh(), new[] { (Assets.UiText.aYg(), Assets.UiText.aZI() + subject + Assets.UiText.aZi()) }, ref holder);
        else if (pageKind == Assets.UiText.aZJ())
            AddQuickSuggestion(Assets.UiText.aY(), Assets.UiText.aZj(), Assets.UiText.aZK(), new[] { (Assets.UiText.aYg(), Assets.UiText.aZk()) }, ref holder);
        // Skipped when the count is positive but FirstError is null.
        if (facts.Errors > 0)
        {
            var firstError = facts.FirstError;
            if (firstError != null)
            {
                // The label cuts the error to 60 characters and this action gets it whole; the
                // next suggestion passes a 140-character cut.
                AddQuickSuggestion(Assets.UiText.aw(), Assets.UiText.aZL() + NativeMethods.CollapseAndTruncate(firstError, 60), Assets.UiText.aZl(), new[] { (Assets.UiText.alx(), Assets.UiText.aZM() + firstError) }, ref holder);
                AddQuickSuggestion(Assets.UiText.aZ(), Assets.UiText.aZm(), Assets.UiText.aZN(), new[] { (Assets.UiText.aMx(), NativeMethods.CollapseAndTruncate(firstError, 140)) }, ref holder);
            }
        }

        // Only for code with zero errors, so it never runs together with the error section above.
        if (facts.Code && facts.Errors == 0)
        {
            AddQuickSuggestion(Assets.UiText.aV(), Assets.UiText.aZn(), Assets.UiText.aZO(), new[] { (Assets.UiText.alx(), Assets.UiText.aZo()) }, ref holder);
            AddQuickSuggestion(Assets.UiText.aw(), Assets.UiText.aZP(), Assets.UiText.aZp(), new[] { (Assets.UiText.alx(), Assets.UiText.aZQ()) }, ref holder);
        }

        // The description prefers Script over Language when both are set; the action targets
        // UserLanguage.
        if (facts.Script != null || facts.Language != null)
            AddQuickSuggestion(Assets.UiText.ax(), Assets.UiText.avH() + UserLanguage, (facts.Script != null ? facts.Script + Assets.UiText.aZq() : facts.Language + Assets.UiText.aZq()), new[] { (Assets.UiText.alk(), UserLanguage) }, ref holder);
        // Suppressed while the user is typing.
        if (facts.Message && !context.Typing)
            AddQuickSuggestion(Assets.UiText.aT(), Assets.UiText.aZR(), Assets.UiText.aZr(), new[] { (Assets.UiText.alx(), Assets.UiText.Bp()) }, ref holder);
        // Without a deep capture the word count is 0.
        var words = deep?.Words ?? 0;
        var fullSource = deep?.FullSource;
        // && binds tighter than ||: a long read is a full source in one of three values with more
        // than 600 words, or facts.LongRead. A matching source with 500 words and LongRead false
        // gives false.
        var longRead = (fullSource == Assets.UiText.ca() || fullSource == Assets.UiText.aCk() || fullSource == Assets.UiText.gf()) && words > 600 || facts.LongRead;

        // A missing deep capture gives a null FileKind, which is not the file kind, so long reads
        // still qualify.
        if (longRead && deep?.FileKind != Assets.UiText.bA())
        {
            // Maps the gf source to aCk, keeps aCk, and turns every other value, null included,
            // into ca.
            var source = deep?.FullSource == Assets.UiText.gf() ? Assets.UiText.aCk() : deep?.FullSource == Assets.UiText.aCk() ? Assets.UiText.aCk() : Assets.UiText.ca();
            // Shows the larger of the deep capture's word count and the detected word count.
            AddQuickSuggestion(Assets.UiText.aX(), Assets.UiText.aZS() + source + Assets.UiText.mK() + Math.Max(words, facts.Words).ToString(Assets.UiText.bE()) + Assets.UiText.aZs(), Assets.UiText.aZT(), Array.Empty<(string, string)>(), ref holder);
            AddQuickSuggestion(Assets.UiText.av(), Assets.UiText.aZt(), Assets.UiText.aZU(), new[] { (Assets.UiText.alq(), Assets.UiText.aZu()) }, ref holder);
            AddQuickSuggestion(Assets.UiText.ay(), Assets.UiText.aZV(), Assets.UiText.aZv(), new[] { (Assets.UiText.Tz(), Assets.UiText.aZW()) }, ref holder);
        }

        // The follow-up time is 9:00 tomorrow in local time, formatted with the invariant culture
        // so it does not depend on the user's locale.
        if (facts.Dates > 0 && facts.Message)
            AddQuickSuggestion(Assets.UiText.az(), Assets.UiText.aZw(), Assets.UiText.aZX(), new[] { (Assets.UiText.anI(), Assets.UiText.aZx() + NativeMethods.CollapseAndTruncate(context.Title, 80)), (Assets.UiText.aZY(), (DateTime.Today.AddDays(1).AddHours(9)).ToString(Assets.UiText.aZy(), System.Globalization.CultureInfo.InvariantCulture)) }, ref holder);
        if (facts.TableLines >= 5)
        {
            // Skipped for profiled files and listings, which already got their own suggestions
            // above.
            if ((deep?.FileKind ?? Assets.UiText.Bp()) != Assets.UiText.bA() && !facts.Listing)
                AddQuickSuggestion(Assets.UiText.Bq(), Assets.UiText.aZZ(), Assets.UiText.aZz(), new[] { (Assets.UiText.Tz(), Assets.UiText.azA()) }, ref holder);
        }

        // Needs a browser page with a non-empty URL that is not a long read, more than 150
        // detected words and an empty analysis.Quick; since it reads Quick.Count, moving calls
        // above or below it changes when it fires.
        if (context.Browser && !(context.Url == null || context.Url.Length <= 0 || longRead || analysis.Quick.Count != 0 || facts.Words <= 150))
            AddQuickSuggestion(Assets.UiText.aX(), Assets.UiText.aza(), Assets.UiText.azB(), Array.Empty<(string, string)>(), ref holder);
        // Uses only the deep capture's word count, so it never fires without a deep capture.
        if (context.Browser && words > 300)
            AddQuickSuggestion(Assets.UiText.Ba(), Assets.UiText.azb(), Assets.UiText.azC(), Array.Empty<(string, string)>(), ref holder);
    }

    /// <summary>
    /// Returns null when no source qualifies; only the last branch writes a new file.
    /// </summary>
    public Dataset? CreateDataset(ScreenContext context, Suggestion? suggestion = null)
    {
        var items = suggestion?.Items;
        // An item run counts only if its data file still exists on disk; otherwise the file and
        // text sources are tried.
        if (items != null && items.DataPath is { } dataPath && File.Exists(dataPath))
        {
            return new Dataset { Name = items.Items.Count + Assets.UiText.bJ() + items.ItemType + Assets.UiText.azc() + items.Source, Path = dataPath, Items = true, Description = FormatItemsRun(items) };
        }

        var deep = context.Deep;
        // Describes the file with its profile, capped by the 5000 argument, or with its name and
        // formatted size when it has no profile.
        if (deep != null && deep.FilePath is { } filePath && deep.FileKind == Assets.UiText.bA())
            return new Dataset { Name = deep.FileName, Path = filePath, Description = deep.Profile?.Describe(5000) ?? deep.FileName + Assets.UiText.mK() + ScreenReader.FormatFileSize(deep.FileBytes) + Assets.UiText.azD() };
        var fullText = context.Deep?.FullText;
        // Full text is used only when it is non-empty and longer than the visible text; otherwise
        // the visible text.
        var text = fullText != null && fullText.Length > 0 && fullText.Length > context.Text.Length ? fullText : context.Text;
        // Under 40 characters, or with the lab runner unavailable, nothing is written and null is
        // returned.
        if (text.Length < 40 || !LabRunner.Shared.Available) return null;
        var scratch = LabRunner.Shared.Scratch;
        // The file name combines a UiText prefix, the local time in a UiText format and a UiText
        // extension, inside the shared scratch folder.
        var path = Path.Combine(scratch, Assets.UiText.azd() + DateTime.Now.ToString(Assets.UiText.awC()) + Assets.UiText.aon());
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(path, text, new UTF8Encoding(false));
        var dataset = new Dataset { Name = Assets.UiText.azE() + context.Label, Path = path };
        // The description records the full length but embeds at most the first 1500 characters.
        dataset.Description = Assets.UiText.aze() + text.Length.ToString(Assets.UiText.bE()) + Assets.UiText.azF() + Assets.UiText.azf() + NativeMethods.Truncate(text, 1500);
        return dataset;
    }

    private static string FormatSuggestion(Suggestion suggestion)
    {
        var builder = new StringBuilder();
        foreach (var run in suggestion.Runs)
        {
            // Question headers appear only with more than one run or an attached item run; a
            // single plain run prints only its tables and answer.
            if (suggestion.Runs.Count > 1 || suggestion.Items != null)
                builder.Append(Assets.UiText.amt()).Append(run.Question).Append(Assets.UiText.azG());
            foreach (var table in run.Tables)
                builder.Append(FormatTable(table.Title, table.Columns, table.Rows.Take(50).ToList())).Append('\n');
            builder.Append(run.Answer.Trim()).Append(Assets.UiText.Ym());
        }

        // The item summary is inserted at position 0 after all runs are written, so it comes
        // before every run.
        if (suggestion.Items is { } items)
            builder.Insert(0, FormatItemsRun(items) + Assets.UiText.Ym());
        return builder.ToString().Trim();
    }

    private static string FormatItemsRun(ItemsRun run)
    {
        var builder = new StringBuilder();
        // Header holds the item count, type and source, with the URL wrapped in two fragments only
        // when it is non-empty.
        builder.Append(Assets.UiText.amt()).Append(run.Items.Count).Append(Assets.UiText.bJ()).Append(run.ItemType).Append(Assets.UiText.azg()).Append(run.Source).Append(run.Url is { Length: > 0 } url ? Assets.UiText.mK() + url + Assets.UiText.CH() : Assets.UiText.Bp()).Append(Assets.UiText.Ym());
        // An empty summary is skipped, so no blank separator is added.
        if (run.Summary.Length > 0)
            builder.Append(run.Summary).Append(Assets.UiText.Ym());
        if (run.Picks.Any())
        {
            builder.Append(Assets.UiText.azH());
            foreach (var pick in run.Picks)
                builder.Append(pick.Pick).Append(Assets.UiText.aml()).Append(pick.Link is { } link ? Assets.UiText.rR() + pick.Name + Assets.UiText.aek() + link + Assets.UiText.CH() : pick.Name).Append(Assets.UiText.Ic()).Append(string.Join(Assets.UiText.lF(), run.Columns.Where(c => c.Kind != ItemKind.Title).Take(4).Select(c => c.Label))).Append(Assets.UiText.aml()).Append(pick.Reason).Append(Assets.UiText.OB());
        }

        return builder.ToString().Trim();
    }
}
