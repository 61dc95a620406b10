/*
 * Holds a deep-research report, its chapters and its cited sources as serializable models, and
 * renders the report as one Markdown string. ResearchReport owns lists of ResearchSection and
 * ResearchSource. Markdown writes a header, the question, the summary, each chapter that has
 * content, the conclusion and a numbered source list. When asked to, it passes body text through
 * Link so that numeric citations become links. Properties marked JsonIgnore carry live progress
 * only and are left out of System.Text.Json output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Assets;

namespace Syrinix.Services.Research;

/// <summary>One chapter of a report.</summary>
public sealed class ResearchSection
{
    public string Heading { get; set; } = UiText.Bp();
    public string Question { get; set; } = UiText.Bp();
    public List<string> Queries { get; set; } = new();

    /// <summary>
    /// Status is a plain string. The constants below name the states used with it, but nothing here
    /// limits it to them.
    /// </summary>
    public string Status { get; set; } = UiText.StatusQueued;
    public string Content { get; set; } = UiText.Bp();
    public int PagesRead { get; set; }
    public int SourcesUsed { get; set; }
    public bool FollowUp { get; set; }
    public string Error { get; set; } = UiText.Bp();

    // Live status - not stored.
    [JsonIgnore] public string Activity { get; set; } = UiText.Bp();
    /// <summary>
    /// Done and Total are display-only progress counters. Since they are not serialized, they come
    /// back as zero after a reload.
    /// </summary>
    [JsonIgnore] public int Done { get; set; }
    [JsonIgnore] public int Total { get; set; }

    public const string Queued = "queued";
    public const string Searching = "searching";
    public const string Writing = "writing";
    public const string Finished = "done";
    public const string Failed = "failed";
}

/// <summary>A source the report cites, carried into the final document as a link.</summary>
public sealed class ResearchSource
{
    public int Index { get; set; }
    public string Title { get; set; } = UiText.Bp();
    public string? Url { get; set; }
    public string Site { get; set; } = UiText.Bp();
    public bool Document { get; set; }
}

/// <summary>
/// A deep-research document being planned, written, or finished.
/// </summary>
public sealed class ResearchReport
{
    /// <summary>Id, set from the date.</summary>
    public string Id { get; set; } = System.DateTime.Now.ToString(UiText.amn(), System.Globalization.CultureInfo.InvariantCulture) + UiText.ajA() + System.Guid.NewGuid().ToString(UiText.hQ()).Substring(0, 6);
    public string Question { get; set; } = UiText.Bp();
    /// <summary>The model's suggested title.</summary>
    public string Title { get; set; } = UiText.Bp();
    public string Depth { get; set; } = UiText.aiq();
    public bool UseKnowledge { get; set; }

    public System.DateTime Created { get; set; } = System.DateTime.Now;
    public string Status { get; set; } = UiText.Pb();
    public List<ResearchSection> Sections { get; set; } = new();
    public string Summary { get; set; } = UiText.Bp();
    public string Conclusion { get; set; } = UiText.Bp();
    public List<ResearchSource> Sources { get; set; } = new();

    public int Queries { get; set; }
    public int PagesRead { get; set; }
    public double Seconds { get; set; }
    public long Tokens { get; set; }
    public string Error { get; set; } = UiText.Bp();

    [JsonIgnore] public string Activity { get; set; } = UiText.Bp();   // not stored - what the tab shows while running

    /// <summary>
    /// Finished compares Status against three UiText values, not against the constants declared
    /// below.
    /// </summary>
    public bool Finished => Status == UiText.BP() || Status == UiText.PQ() || Status == UiText.bq();
    /// <summary>
    /// Counts matches over the rendering made with links off, so citations are not expanded into
    /// URLs first. The source list, URLs included, is still part of the counted text.
    /// </summary>
    public int Words => System.Text.RegularExpressions.Regex.Matches(Markdown(false), UiText.amg()).Count;

    public const string Planning = "planning";
    public const string Researching = "researching";
    public const string Writing = "writing";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Stopped = "stopped";

    /// <summary>The whole document in one Markdown string.</summary>
    public string Markdown(bool links = true)
    {
        var s = new System.Text.StringBuilder();
        // Falls back to the question as the heading when the model has not supplied a title.
        s.Append(UiText.aea()).Append(Title.Length > 0 ? Title : Question).Append(UiText.Ym());
        s.Append('_').Append(Created.ToString(UiText.amH(), System.Globalization.CultureInfo.InvariantCulture)).Append(UiText.amh()).Append(Sources.Count).Append(UiText.PX()).Append(PagesRead).Append(UiText.amI());
        s.Append(UiText.ami()).Append(Question.Replace(UiText.OB(), UiText.amJ())).Append(UiText.Ym());
        if (Summary.Length > 0) s.Append(UiText.amj()).Append(Link(Summary, links)).Append(UiText.Ym());
        // Chapters with empty Content are skipped entirely, so queued or failed chapters leave no
        // stray heading.
        foreach (var sec in Sections.Where(q => q.Content.Length > 0))
            s.Append(UiText.amK()).Append(sec.Heading).Append(UiText.Ym()).Append(Link(sec.Content, links))
             .Append(UiText.Ym());
        if (Conclusion.Length > 0) s.Append(UiText.amk()).Append(Link(Conclusion, links)).Append(UiText.Ym());

        if (Sources.Count > 0)
        {
            s.Append(UiText.amL());
            foreach (var src in Sources)
            {
                // Each line prints the source's own Index, not its position in the list. With a
                // Url the title is escaped through Md and wrapped as a link; without one the title
                // is still escaped but printed plainly.
                s.Append(src.Index).Append(UiText.aml()).Append(src.Url is { } u
                    ? UiText.rR() + Md(src.Title) + UiText.aek() + u + UiText.CH()
                    : Md(src.Title))
                 .Append(src.Site.Length > 0 ? UiText.Ic() + src.Site : UiText.Bp())
                 .Append(src.Document ? UiText.amM() : UiText.Bp()).Append('\n');
            }
        }
        // TrimEnd drops trailing whitespace left by whichever block came last, and then a single
        // closing UiText.OB() is appended.
        return s.ToString().TrimEnd() + UiText.OB();
    }

    /// <summary>
    /// Applies two replacements to the title before it is used as link text.
    /// </summary>
    static string Md(string s) => s.Replace(UiText.rR(), UiText.amm()).Replace(UiText.amN(), UiText.CH());

    /// <summary>[1] citations become links to their sources.</summary>
    string Link(string text, bool links) => !links
        ? text
        : global::Copilot.ResearchService.CitationRegex.Replace(text, m =>
        {
            var n = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Citation n maps to Sources[n-1] by list position, not by ResearchSource.Index. For
            // example, with 3 sources, [2] uses Sources[1], while [0] or [4] finds no source.
            var src = n >= 1 && n <= Sources.Count ? Sources[n - 1] : null;
            var url = src?.Url;
            // If there is no matching source or it has no Url, the citation text is left exactly
            // as it was.
            return url is null ? m.Value : UiText.amO() + n + UiText.amo() + url + UiText.CH();
        });
}
