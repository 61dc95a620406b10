using System.Linq;

namespace Syrinix.Services.Refine;

/// <summary>Everything the refine progress dock paints, arrived at as ONE value.
/// <see cref="Of"/> reads the log and the on-screen text and returns the state.</summary>
public sealed record RefineDock(
    bool Done, bool Revising, bool Scanning, bool Fixed, bool Kept, int Issues,
    double Progress, double Elapsed, string Title, string Sub, string Tick, RefinePass Pass)
{
    /// <summary>Derives the dock's state from the log's last pass and the text currently on screen.</summary>
    public static RefineDock Of(RefineLog rf, string content)
    {
        var last = rf.Passes.LastOrDefault();
        var done = !rf.Running;
        var revising = !done && last?.Outcome == RefineVerdicts.Revising;
        // While running, elapsed is live time since Started, and 0 if Started was never set; once
        // done it is the log's own Seconds.
        var elapsed = !done ? (rf.Started == default ? 0 : (System.DateTime.UtcNow - rf.Started).TotalSeconds) : rf.Seconds;
        var fixedUp = done && rf.Revisions > 0;
        // This can hold together with fixedUp, but the title checks fixedUp first.
        var draftKept = done && last?.Outcome is RefineVerdicts.Discarded or RefineVerdicts.Stopped or RefineVerdicts.Ready or RefineVerdicts.Revised;
        var issues = last?.Issues.Count ?? 0;
        // Once done, the bar is pinned full.
        var progress = !done ? RefineDock.ProgressOf(rf, last, content) : 1;
        var title = !done ? (revising ? $"❶ {RefineDock.Plural(issues, "problem")} → ❷ revising…" : $"Verifying {RefineDock.Plural(issues, "problem")}")
                : !fixedUp ? (draftKept ? "Nothing to change" : "Finishing")
                : "Refinements kept";
        var sub = !done
            ? $"{(revising && last?.Score is { } viewScore ? $"score {viewScore}/100 − " : "")}draft {(int)System.Math.Round(progress * 100)}%"
            : $"{(last?.Score is { } score ? $"score {score}/100 − " : "")}{(draftKept ? (rf.Note ?? "") : $"{rf.Tokens} tokens · {RefineLog.Secs(rf.Seconds)}")}";
        var tick = !done
            ? (RefineDock.TailLine(last?.ReviewReasoning) is { Length: > 0 } line ? line : "reviewing the manuscript…")
            : (last?.Summary is { Length: > 0 } summary ? summary : null);
        // Outcome defaults to empty rather than null, so null here only means there is no pass
        // yet.
        var scanning = rf.Running && (last?.Outcome == null || last.Outcome == RefineVerdicts.Working);
        return new(done, revising, scanning, fixedUp, draftKept, issues, progress, elapsed, title, sub, tick, last);
    }

    /// <summary>Share of the bar. Before a pass exists there is nothing to measure,
    /// so the bar shows a small token of life. While reviewing, it grows with the review's own
    /// reasoning. While revising, a verified problem is already settled (58%), and what is left
    /// grows as the revised version appears.</summary>
    private static double ProgressOf(RefineLog log, RefinePass pass, string content)
    {
        if (pass == null) return 0.04;
        if (pass.Outcome != RefineVerdicts.Revising)
            return 0.04 + 0.52 * (1 - System.Math.Exp(-pass.ReviewReasoning.Length / 3500.0)); // 4–56 while checking
        // Falls back to the draft when VersionText returns null.
        var reviewed = log.VersionText(pass.Reviewed) ?? log.Draft;
        // Unchanged text means the revised copy has not started to appear. Otherwise 500 shown
        // characters against a 1000-character reviewed text give 0.66 + 0.16 = 82%. Max(1, …)
        // guards an empty reviewed text.
        return content == reviewed
            ? 0.58 + 0.08 * (1 - System.Math.Exp(-pass.RevisionReasoning.Length / 3000.0)) // 58–66: found and fixed; the revised copy is coming
            : 0.66 + 0.32 * System.Math.Min(1.0, content.Length / (double)System.Math.Max(1, reviewed.Length)); // 66–98: the shown text's length against the reviewed version
    }

    /// <summary>
    /// 0 gives "0 problems" and 1 gives "1 problem".
    /// </summary>
    public static string Plural(int n, string w) => n == 1 ? "1 " + w : $"{n} {w}s";

    /// <summary>The last line of a reasoning text that says something, stripped of markdown marks
    /// and, when longer than <paramref name="max"/>, cut to its tail.</summary>
    public static string TailLine(string s, int max = 140)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Dropping carriage returns first lets CRLF text split on newline alone.
        var lines = s.Replace("\r", "").Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var t = lines[i].Trim().TrimStart('#', '*', '-', '>', ' ').Replace("**", "").Replace("`", "").Trim();
            if (t.Length < 3) continue;
            // A 200-character line keeps only its last 140 characters, behind an ellipsis.
            return t.Length <= max ? t : "…" + t[^max..].TrimStart();
        }
        return "";
    }
}
