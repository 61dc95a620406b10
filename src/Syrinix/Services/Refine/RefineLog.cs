using System;
using System.Collections.Generic;
using System.Linq;

namespace Syrinix.Services.Refine;

/// <summary>One full refine request: the input draft carried along with which passes got applied. Passes that failed/timed out are simply absent, which is fine because every version is the complete document.</summary>
public sealed class RefineLog
{
    public int Requested { get; set; }
    public string Draft { get; set; } = "";
    public string DraftFinish { get; set; }
    public string DraftReasoning { get; set; } = "";
    public List<RefinePass> Passes { get; set; } = [];
    /// <summary>0 with no revisions, otherwise the highest applied pass number.</summary>
    public int FinalVersion { get; set; }
    public double Seconds { get; set; }
    public int Tokens { get; set; }
    /// <summary>Why the conversation ended short of asked (no source attached, the model masked every eligible marker, etc). Empty on a clean run.</summary>
    public string Note { get; set; }
    /// <summary>True while the conversation is still going, so a freshly-opened viewer shows it as live rather than broken.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Running { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public DateTime Started { get; set; }

    /// <summary>
    /// Only accepted passes yield text, so a rejected pass number returns null rather than its
    /// discarded revision.
    /// </summary>
    public string VersionText(int v) => v == 0 ? Draft : Passes.FirstOrDefault(p => p.Number == v && p.Accepted)?.Revision;
    /// <summary>
    /// Unlike VersionText, this and VersionReasoning read any pass with that number, accepted or
    /// not.
    /// </summary>
    public string VersionFinish(int v) => v == 0 ? DraftFinish : Passes.FirstOrDefault(p => p.Number == v)?.RevisionFinish;
    public string VersionReasoning(int v) => v == 0 ? DraftReasoning : Passes.FirstOrDefault(p => p.Number == v)?.RevisionReasoning ?? "";

    /// <summary>Versions that actually exist, in order - a pass that got masked or failed is not a place you can go.</summary>
    public IEnumerable<int> Versions() => new[] { 0 }.Concat(Passes.Where(d => d.Accepted).Select(d => d.Number));
    public int? ScoreOf(int v) => Passes.FirstOrDefault(c => c.Number == v)?.Score;
    public int Revisions => Passes.Count(d => d.Accepted);

    /// <summary>"6 passes, 2 revisions - 4m 51s".</summary>
    public string Headline()
    {
        // Applied and Accepted are counted separately, so the "passes" and "revisions" figures can
        // differ.
        int applied = Passes.Count(d => d.Applied);
        // The starting score is the first accepted pass's score; the draft itself carries none.
        int? start = Passes.FirstOrDefault(d => d.Accepted)?.Score;
        // If the final version has no scored pass, the last scored pass stands in.
        int? end = ScoreOf(FinalVersion) ?? Passes.LastOrDefault(c => c.Score is not null)?.Score;
        string s = Revisions > 0 ? $"{applied} {(applied == 1 ? "pass" : "passes")}, {Revisions} {(Revisions == 1 ? "revision" : "revisions")}" :
                   applied > 0 ? $"{applied} {(applied == 1 ? "pass" : "passes")}, no change" : "no passes applied";
        if (start is not null && end is not null && end != start) s += $", {start}ura -> {end}";
        else if (start is not null && Revisions == 0) s += $", {start}ura";
        return s + " - " + Secs(Seconds);
    }

    /// <summary>
    /// Under a minute keeps one decimal, so 12.34 gives "12.3s". Longer spans truncate, so 291
    /// gives "4m 51s" and 125.9 gives "2m 5s".
    /// </summary>
    public static string Secs(double s) => s < 60 ? $"{s:0.#}s" : $"{(int)(s / 60)}m {(int)(s % 60)}s";
}
