using Syrinix.Services.Knowledge;

namespace Syrinix.Services.Anywhere;

/// <summary>One visible step the agent attempted: what the model reasoned, what it ran, what came back.</summary>
public sealed class AgentStep
{
    public string Tool { get; init; } = "";
    public string Title { get; set; } = "";
    public string Thought { get; set; } = "";
    public string Output { get; set; } = "";
    /// <summary>
    /// Null until set, unlike the text fields above, which default to empty.
    /// </summary>
    public string Code { get; set; }
    /// <summary>
    /// A new step counts as running until its status is changed.
    /// </summary>
    public string Status { get; set; } = "running";
    public double Seconds { get; set; }
    /// <summary>Web/knowledge sources this step consulted.</summary>
    public List<SourceRef> Sources { get; set; }
}

/// <summary>A file an agent run produced or touched.</summary>
public sealed record AgentFile(string Path, string Name, long Bytes);

/// <summary>One autonomous run: an ordered plan, its tool steps, the files it created
/// and the state of the per‑step consent.</summary>
public sealed class AgentRun
{
    public string Task { get; init; } = "";
    public string Plan { get; set; } = "";
    public int EtaSeconds { get; set; }
    /// <summary>
    /// Set in local time when the run object is created, not when its first step starts.
    /// </summary>
    public DateTime Started { get; } = DateTime.Now;
    public List<AgentStep> Steps { get; } = [];
    public List<AgentFile> Files { get; } = [];
    public string Answer { get; set; } = "";
    public string Status { get; set; } = "planning";
    public string Error { get; set; }
    public string Question { get; set; }

    /// <summary>The step awaiting your per‑step consent.</summary>
    public AgentStep? Pending { get; set; }
    /// <summary>Completed when you Approve or Deny.</summary>
    public TaskCompletionSource<string>? Decision { get; set; }
    /// <summary>While true (this run only), approvals pass silently.</summary>
    public bool AllowAll { get; set; }
    public double Seconds { get; set; }
    public List<SourceRef> Sources { get; } = [];
    public List<string> UserFiles { get; } = [];
    /// <summary>
    /// Only "done", "stopped" and "failed" count as finished; "planning" or any other or misspelled
    /// status leaves the run unfinished.
    /// </summary>
    public bool Finished => Status is "done" or "stopped" or "failed";
}
