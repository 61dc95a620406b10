/*
 * Holds one refine pass: the review's score, verdict, issues and reasoning, then the revision and
 * its reasoning, each with its own seconds and token counts; Outcome feeds the derived flags below
 * and the dock's state.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Syrinix.Services.Refine;

public sealed class RefinePass
{
    public int Number { get; set; }
    /// <summary>
    /// The dock passes this to VersionText; if that returns null, the dock measures against the
    /// draft.
    /// </summary>
    public int Reviewed { get; set; }
    public int? Score { get; set; }
    public string Verdict { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<RefineIssue> Issues { get; set; } = new();
    public string ReviewReasoning { get; set; } = "";
    public double ReviewSeconds { get; set; }
    public int ReviewTokens { get; set; }
    public string? Revision { get; set; }
    public string RevisionReasoning { get; set; } = "";
    public string? RevisionFinish { get; set; }
    public double ReviseSeconds { get; set; }
    public int ReviseTokens { get; set; }
    public string Outcome { get; set; } = "";
    public string? Error { get; set; }
    /// <summary>
    /// Derived flags are left out of JSON, so only Outcome gets stored.
    /// </summary>
    [JsonIgnore]
    public bool Accepted => Outcome == RefineVerdicts.Revised;
    /// <summary>The review finished and was acted on: nothing to fix ("ready") or revised.</summary>
    [JsonIgnore]
    public bool Applied => Outcome is RefineVerdicts.Ready or RefineVerdicts.Revised;
}
