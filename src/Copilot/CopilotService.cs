using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Syrinix.Services.Anywhere;
using UiText = Assets.UiText;

namespace Copilot;

internal sealed partial class CopilotService : IDisposable
{
    private string BuildPrompt(ScreenContext context, float[]? vector, Analysis analysis)
    {
        DateTime now = DateTime.Now;
        StringBuilder prompt = new();
        // Lists the seven days before today, with offsets 1 through 7, formatted
        // culture-independently.
        prompt.Append(UiText.aWq()).Append(now.ToString(UiText.aWR(), CultureInfo.InvariantCulture)).Append(UiText.axl())
            .Append(string.Join(UiText.lF(), Enumerable.Range(1, 7).Select(offset => FormatDay(now.AddDays(-offset))))).Append('\n');
        prompt.Append(UiText.axM()).Append(context.App).Append(UiText.awV()).Append(context.Title).Append(UiText.axm());
        if (!string.IsNullOrEmpty(context.Url))
            prompt.Append(UiText.axN()).Append(context.Url).Append('\n');
        if (context.Typing && IsFieldTextDuplicate(context))
        {
            prompt.Append(UiText.axn());
        }
        else if (context.Typing)
        {
            string? fieldName = context.FieldName;
            prompt.Append(UiText.axO()).Append(!string.IsNullOrEmpty(fieldName) ? UiText.akb() + fieldName + UiText.TP() : UiText.axo());
            string? fieldText = context.FieldText;
            prompt.Append(!string.IsNullOrEmpty(fieldText) ? UiText.axp() + NativeMethods.Truncate(fieldText, 2000) + UiText.axQ() : UiText.axP());
        }
        string? selection = context.Selection;
        if (!string.IsNullOrEmpty(selection))
            prompt.Append(UiText.axq()).Append(NativeMethods.Truncate(selection, 2500)).Append(UiText.aWt());
        prompt.Append(context.Source == UiText.axR() ? UiText.axS() : UiText.axr());
        // Empty window text is replaced by a placeholder rather than left blank.
        prompt.Append(UiText.axs()).Append(context.Text.Length > 0 ? NativeMethods.Truncate(context.Text, 4500) : UiText.axT()).Append(UiText.aWy());

        DeepContent? deep = context.Deep;
        if (deep != null)
        {
            string? filePath = deep.FilePath;
            if (filePath != null)
            {
                prompt.Append(UiText.axt()).Append(filePath).Append(UiText.mK()).Append(ScreenReader.FormatFileSize(deep.FileBytes)).Append(UiText.aWu());
                DataProfile? profile = deep.Profile;
                if (profile != null)
                {
                    prompt.Append(UiText.axU()).Append(profile.Describe(3000)).Append(UiText.aWv());
                }
                else if (deep.FileKind == UiText.bA())
                {
                    prompt.Append(UiText.axu());
                }
                else
                {
                    string? wordSource = deep.FullText;
                    if (wordSource != null && deep.FullSource == UiText.gf())
                        prompt.Append(UiText.axV()).Append(ScreenFacts.CountWords(wordSource).ToString(UiText.bE())).Append(UiText.axv());
                }
            }
            string facts = deep.Facts.Describe(deep);
            if (facts.Length > 0)
                prompt.Append(UiText.axW()).Append(facts);
            string? fullText = deep.FullText;
            if (fullText != null && (deep.FullSource == UiText.ca() || deep.FullSource == UiText.aCk())
                && fullText.Length > context.Text.Length + 3000)
            {
                // This shows a slice starting at the midpoint and then the tail, which starts no
                // earlier than 1300 characters past the midpoint, so the two slices never overlap.
                // For a 10000-character text the slice starts at 5000 and the tail is 9000 to the
                // end. Because the check above requires more than 3000 characters, the midpoint
                // plus 1300 always falls inside the string and Substring cannot throw.
                prompt.Append(UiText.axw()).Append(deep.FullSource).Append(UiText.axX())
                    .Append(NativeMethods.Truncate(fullText.Substring(fullText.Length / 2), 1300)).Append(UiText.arb())
                    .Append(fullText.Substring(Math.Max(fullText.Length / 2 + 1300, fullText.Length - 1000))).Append(UiText.axx());
            }
        }

        if (HistoryOn)
        {
            try
            {
                DateTime since = now.AddMinutes(-30);
                List<Moment> moments = Store.Recent(10, since)
                    .Where(moment => moment.Id != Current?.MomentId)
                    .OrderBy(moment => moment.Start)
                    .ToList();
                List<ActivityEvent> events = Store.RecentEvents(since, 10)
                    .OrderBy(activity => activity.Time)
                    .DistinctBy(activity => (activity.Kind, activity.Tag, activity.Label))
                    .ToList();
                List<(DateTime Time, string Text)> timeline = moments
                    .Select(moment => (moment.Start, moment.Start.ToString(UiText.ey()) + UiText.bJ() + NativeMethods.CollapseAndTruncate(moment.Label, 80) + FormatDuration(moment)))
                    .Concat(events.Select(activity => (activity.Time, activity.Time.ToString(UiText.ey()) + UiText.bJ() + DescribeEvent(activity))))
                    .OrderBy(entry => entry.Item1)
                    .TakeLast(14)
                    .ToList();
                if (timeline.Count > 0)
                {
                    prompt.Append(UiText.axY());
                    foreach ((DateTime _, string text) in timeline)
                        prompt.Append(UiText.aKA()).Append(text).Append('\n');
                }

                List<(Moment Moment, double Score)> similar = vector != null
                    ? Store.Similar(vector, 12, now.AddMinutes(-20))
                    : Store.SimilarByTitle(context.Process, context.Title, 4, now.AddMinutes(-20));
                if (vector != null)
                {
                    // Keeps only matches scoring at least 80% of the best one. A best score of 0.9
                    // keeps scores of 0.72 and above. With no matches the threshold is 0.
                    double threshold = similar.Count > 0 ? similar.Max(match => match.Score) : 0;
                    similar = similar.Where(match => match.Score >= threshold * 0.8).ToList();
                }
                // Matches with the same label collapse to the first one in store order, and at
                // most four remain.
                similar = similar.GroupBy(match => match.Moment.Label).Select(group => group.First()).Take(4).ToList();
                if (similar.Count > 0)
                {
                    prompt.Append(UiText.axy());
                    foreach ((Moment moment, double _) in similar.Take(5))
                    {
                        List<string> after = Store.After(moment, TimeSpan.FromMinutes(2)).Select(DescribeEvent).Distinct().Take(4).ToList();
                        Moment? next = Store.Next(moment);
                        string line = moment.Start.ToString(UiText.ey()) + UiText.bJ() + NativeMethods.CollapseAndTruncate(moment.Label, 100)
                            + (moment.Situation.Length > 0 ? UiText.mK() + NativeMethods.CollapseAndTruncate(moment.Situation, 100) + UiText.CH() : UiText.Bp());
                        string followUp = string.Join(UiText.mQ(), after)
                            + (next != null && next.Process != moment.Process && next.Start - moment.End < TimeSpan.FromMinutes(5)
                                ? (after.Count > 0 ? UiText.mQ() : UiText.Bp()) + UiText.axZ() + NativeMethods.CollapseAndTruncate(next.Label, 60)
                                : UiText.Bp());
                        prompt.Append(UiText.aKA()).Append(line).Append(followUp.Length > 0 ? UiText.ZQ() + followUp : UiText.axz()).Append('\n');
                        analysis.Memory.Add(line + (followUp.Length > 0 ? UiText.Gl() + followUp : UiText.Bp()));
                    }
                }

                List<KeyValuePair<string, (int, int, int)>> kindStats = Store.KindStats(context.Process)
                    .Where(pair => !string.IsNullOrEmpty(pair.Key))
                    .ToList();
                // Accepted kinds are capped at the top five by count. Dismissed kinds need at
                // least two dismissals and have no cap.
                List<string> accepted = kindStats
                    .Where(pair => pair.Value.Item1 > 0)
                    .OrderByDescending(pair => pair.Value.Item1)
                    .Take(5)
                    .Select(pair => $"{pair.Key} ({pair.Value.Item1})")
                    .ToList();
                List<string> dismissed = kindStats
                    .Where(pair => pair.Value.Item2 >= 2)
                    .Select(pair => $"{pair.Key} ({pair.Value.Item2})")
                    .ToList();
                if (accepted.Count + dismissed.Count > 0)
                {
                    prompt.Append(UiText.aYA()).Append(context.App).Append(UiText.ZQ())
                        .Append(accepted.Count > 0 ? UiText.aYa() + string.Join(UiText.lF(), accepted) : UiText.Bp())
                        .Append(accepted.Count > 0 && dismissed.Count > 0 ? UiText.mQ() : UiText.Bp())
                        .Append(dismissed.Count > 0 ? UiText.aYB() + string.Join(UiText.lF(), dismissed) : UiText.Bp())
                        .Append('\n');
                }

                List<(string App, int Count)> nextApps = Store.NextApps(context.Process, 3);
                if (nextApps.Count > 0)
                    prompt.Append(UiText.aYb()).Append(context.App).Append(UiText.aYC()).Append(string.Join(UiText.lF(), nextApps.Select(app => app.App))).Append('\n');
            }
            catch (Exception ex)
            {
                // A failure here skips the remaining history sections. Any text already appended
                // stays in the prompt.
                AnywhereController.Log(UiText.aYc() + ex.Message);
            }
        }

        string about = settingsService.Value.CopilotAbout.Trim();
        if (!string.IsNullOrEmpty(about))
            prompt.Append(UiText.aYD()).Append(NativeMethods.Truncate(about, 1500)).Append('\n');
        // Actions need a non-blank name and prompt, and only the first 12 are listed.
        List<AnywhereAction> actions = settingsService.Value.AnywhereActions
            .Where(action => !string.IsNullOrWhiteSpace(action.Name) && !string.IsNullOrWhiteSpace(action.Prompt))
            .Take(12)
            .ToList();
        if (actions.Count > 0)
        {
            prompt.Append(UiText.aYd());
            foreach (AnywhereAction action in actions)
                prompt.Append(UiText.aKA()).Append(action.Name.Trim()).Append(UiText.ZQ()).Append(NativeMethods.CollapseAndTruncate(action.Prompt, 160)).Append('\n');
        }
        return prompt.ToString();
    }

    public static bool IsFieldTextDuplicate(ScreenContext context)
    {
        string? fieldText = context.FieldText;
        // Only fields over 300 characters count as duplicates. A field matches if its first 200
        // characters, trimmed, appear in the window text, or if it is longer than 60% of that
        // text. For example, a 650-character field in 1000 characters of window text counts.
        return fieldText != null && fieldText.Length > 300
            && (context.Text.Contains(fieldText.Substring(0, Math.Min(200, fieldText.Length)).Trim(), StringComparison.Ordinal)
                || fieldText.Length > context.Text.Length * 0.6);
    }

    private static string FormatDuration(Moment moment)
    {
        TimeSpan duration = moment.End - moment.Start;
        // Durations under a minute, or negative ones, add no suffix.
        if (!(duration.TotalMinutes >= 1))
            return UiText.Bp();
        return UiText.mK() + duration.TotalMinutes.ToString(UiText.Cc()) + UiText.aYE();
    }

    private static string DescribeEvent(ActivityEvent activity)
    {
        string kind = activity.Kind;
        if (kind == UiText.fh())
            return UiText.aYe() + NativeMethods.CollapseAndTruncate(activity.Label, 90) + UiText.TP();
        if (kind == UiText.anB())
            return UiText.aYF() + activity.Tag + UiText.akb() + NativeMethods.CollapseAndTruncate(activity.Label, 70) + UiText.TP();
        if (kind == UiText.aVM())
            return UiText.aYf() + NativeMethods.CollapseAndTruncate(activity.Label, 70);
        if (kind == UiText.aVm())
            return UiText.aYB() + activity.Tag + UiText.akb() + NativeMethods.CollapseAndTruncate(activity.Label, 60) + UiText.TP();
        return activity.Kind + UiText.bJ() + activity.Tag + UiText.bJ() + NativeMethods.CollapseAndTruncate(activity.Label, 60);
    }

    private static void ParseModelReply(Analysis analysis, string line)
    {
        // A trailing comma is stripped so one object per line from a JSON array still parses.
        // Lines with the aH prefix, or lines not starting with a brace, are ignored.
        line = line.Trim().TrimEnd(',');
        if (line.StartsWith(UiText.aH()) || !line.StartsWith('{'))
            return;
        try
        {
            if (JsonNode.Parse(line) is not JsonObject payload)
                return;
            // An object carrying the situation key but no kind id sets the situation summary and
            // is never a suggestion.
            if (payload[UiText.aYG()] is JsonValue situation && payload[UiText.ani()] == null)
            {
                analysis.Situation = NativeMethods.CollapseAndTruncate(situation.ToString(), 220);
                return;
            }
            string? kindId = (string?)payload[UiText.ani()];
            // At most five suggestions are kept. Later lines are dropped even if they rank higher.
            if (string.IsNullOrWhiteSpace(kindId) || analysis.Suggestions.Count >= 5)
                return;
            kindId = kindId.Trim();
            // Ids with the avl prefix keep their case and skip the CopilotKinds check. All other
            // ids are lowercased and must match a known kind.
            if (!kindId.StartsWith(UiText.avl()))
                kindId = kindId.ToLowerInvariant();
            if (!CopilotKinds.Any(kind => kind.Id == kindId) && !kindId.StartsWith(UiText.avl()))
                return;

            string? title = (string?)payload[UiText.bv()];
            if (string.IsNullOrWhiteSpace(title))
            {
                // When the title is blank, it is built from the first non-blank of these keys, in
                // this order.
                string? detail = new[]
                    {
                        UiText.alx(), UiText.anI(), UiText.alq(), UiText.Tz(), UiText.aMx(),
                        UiText.aYg(), UiText.tg(), UiText.aW(), UiText.aCh(), UiText.alk()
                    }
                    .Select(key => payload[key]?.ToString())
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
                string label = ResolveKind(kindId).Label;
                title = detail == null ? label : kindId == UiText.ax() ? UiText.avH() + detail : label + UiText.ZQ() + detail;
            }

            Suggestion suggestion = new() { Kind = kindId, Title = NativeMethods.CollapseAndTruncate(title, 80) };
            suggestion.Why = NativeMethods.CollapseAndTruncate((string?)payload[UiText.alt()] ?? UiText.Bp(), 140);
            // Confidence is clamped to 0..1. If it is missing or not a number, it becomes 0.5.
            suggestion.Confidence = payload[UiText.aYH()] is JsonValue confidence && confidence.TryGetValue(out double score)
                ? Math.Clamp(score, 0, 1)
                : 0.5;
            // Remaining scalar fields become Args. Nested objects and arrays are skipped.
            foreach ((string key, JsonNode? node) in payload)
            {
                if (key == UiText.ani() || key == UiText.bv() || key == UiText.alt() || key == UiText.aYH())
                    continue;
                if (node is JsonValue value)
                    suggestion.Args[key] = NativeMethods.Truncate(value.ToString(), 2000);
            }
            // A repeated kind and title pair is dropped, so the first occurrence wins.
            if (analysis.Suggestions.Any(existing => existing.Kind == suggestion.Kind && existing.Title == suggestion.Title))
                return;
            analysis.Suggestions.Add(suggestion);
        }
        catch (JsonException)
        {
        }
    }

    private void RescoreSuggestions(Analysis analysis, string process, bool keepAll)
    {
        if (!HistoryOn || analysis.Suggestions.Count == 0)
            return;
        try
        {
            Dictionary<string, (int, int, int)> stats = Store.KindStats(process);
            foreach (Suggestion suggestion in analysis.Suggestions)
            {
                (int accepted, int dismissed, _) = stats.GetValueOrDefault(suggestion.Kind);
                // Each past acceptance adds 0.05 and each dismissal subtracts 0.08, with both
                // counts capped at 6, so the most they can shift a score is +0.30 or -0.48. For
                // example, 0.5 with 3 accepts and 2 dismissals gives 0.5 + 0.15 - 0.16 = 0.49. A
                // kind with no stats gets (0,0,0) and keeps its score.
                suggestion.Confidence = Math.Clamp(suggestion.Confidence + 0.05 * Math.Min(accepted, 6) - 0.08 * Math.Min(dismissed, 6), 0, 1);
            }
            // OrderByDescending is stable, so equal scores keep the order of the reply.
            List<Suggestion> ranked = analysis.Suggestions.OrderByDescending(suggestion => suggestion.Confidence).ToList();
            if (!keepAll)
                ranked = ranked.Where(suggestion => suggestion.Confidence >= 0.3).ToList();
            // The list is refilled in place, so holders of analysis.Suggestions see the new order.
            analysis.Suggestions.Clear();
            analysis.Suggestions.AddRange(ranked);
        }
        catch
        {
        }
    }

    public void LogSuggestionEvent(Analysis analysis, Suggestion suggestion, string kind)
    {
        if (!HistoryOn)
            return;
        try
        {
            // A MomentId of zero or less falls back to fallbackMomentId.
            Store.AddEvent(analysis.MomentId > 0 ? analysis.MomentId : fallbackMomentId, analysis.Context.Process, kind, suggestion.Kind, suggestion.Title, null);
        }
        catch
        {
        }
    }

    public void LogEvent(string process, string tag, string label)
    {
        if (!HistoryOn)
            return;
        try
        {
            Store.AddEvent(fallbackMomentId, process, UiText.aVM(), tag, label, null);
        }
        catch
        {
        }
    }

    public void Dismiss(Analysis analysis)
    {
        // Only the first three suggestions are recorded as dismissed.
        foreach (Suggestion suggestion in analysis.Suggestions.Take(3))
            LogSuggestionEvent(analysis, suggestion, UiText.aVm());
        foreach (Suggestion suggestion in analysis.Suggestions)
        {
            try
            {
                // Cancel can throw, for example on a disposed source. Each failure is ignored so
                // the rest still get cancelled.
                suggestion.Cts?.Cancel();
            }
            catch
            {
            }
        }
        if (ReferenceEquals(Current, analysis))
            lastCopilotTick = Environment.TickCount64 + MinGapMs;
    }

    public Analysis? GetRecentAnalysis(IntPtr hwnd, string title)
    {
        Analysis? analysis = Current;
        bool sameWindow = analysis is { Context.Hwnd: var analysisHwnd, Context.Title: var analysisTitle }
            && analysisHwnd == hwnd && analysisTitle == title;
        // sameWindow being true implies analysis is non-null, so the ! is sound. Results are
        // reused only within 90 seconds for the same handle and title.
        if (!sameWindow || (DateTime.Now - analysis!.Time).TotalSeconds >= 90)
            return null;
        return analysis;
    }

    public static bool IsPreparableKind(Suggestion suggestion)
    {
        return PreparableKinds.Contains(suggestion.Kind) || suggestion.Kind.StartsWith(UiText.avl());
    }

    private void PrepareTopSuggestion(Analysis analysis)
    {
        Suggestion? top = analysis.Top;
        // Only a top suggestion with confidence of 0.5 or more and no existing Work is prepared,
        // so preparation never starts twice.
        if (top is not { Confidence: >= 0.5, Work: null })
            return;
        if (IsPreparableKind(top))
        {
            top.Prepared = true;
            // The token is linked to cancelSource, so cancelling the service also stops this work.
            // Dismiss cancels it individually.
            top.Cts = CancellationTokenSource.CreateLinkedTokenSource(cancelSource.Token);
            top.Work = RunSuggestionAsync(analysis.Context, top, top.Cts.Token);
        }
        else if (top.Kind == UiText.Bq() && analysis.Context.Deep?.FilePath is not null && LabRunner.Shared.Available
            || top.Kind == UiText.BQ() && top.Confidence >= 0.6)
        {
            top.Prepared = true;
            top.Cts = CancellationTokenSource.CreateLinkedTokenSource(cancelSource.Token);
            top.Work = top.Kind == UiText.Bq()
                ? AskWithQuestionAsync(analysis.Context, top, null, top.Cts.Token)
                : AskAsync(analysis.Context, top, top.Cts.Token);
        }
    }
}
