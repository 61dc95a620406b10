using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Syrinix.Services.Anywhere;

/// <summary>
/// A copilot is a human intent verb. It tells Brain how to do the work and
/// tells the professional hand how to show the result.
/// </summary>
public sealed record CopilotKind(string Id, string Label, string Icon, string Output);

/// <summary>
/// One copilot offer. It carries its own work, cancellation, status, output,
/// timing, errors, and the live Brain conversation. The overlay is only a
/// viewport over this object.
/// </summary>
public sealed class Suggestion
{
    public const string New     = "new";
    public const string Running = "running";
    public const string Ready   = "ready";
    public const string Done    = "done";
    public const string Confirm = "confirm";
    /// <summary>
    /// The failed state is stored as the string "error", not "failed", in both Suggestion and
    /// Analysis, so compare against this constant rather than a literal.
    /// </summary>
    public const string Failed  = "error";

    /// <summary>
    /// Eight hex characters cut from the GUID's 32-digit "N" form, fixed once when the suggestion
    /// is constructed.
    /// </summary>
    public string Id { get; } = System.Guid.NewGuid().ToString("N")[..8];
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Why { get; set; } = "";
    public double Confidence { get; set; }
    public Dictionary<string, string> Args { get; set; } = new();
    public string Status { get; set; } = New;
    public string Result { get; set; } = "";
    public string? Error { get; set; }
    public bool Thinking { get; set; }
    public double Seconds { get; set; }
    public double TokensPerSecond { get; set; }
    public List<Syrinix.Services.Knowledge.SourceRef>? Sources { get; set; }
    public bool Prepared { get; set; }
    public string InsertMode { get; set; } = Commands.Replace;

    /// <summary>
    /// A missing key and a key holding an empty value both read as "".
    /// </summary>
    public string Arg(string k) => Args.TryGetValue(k, out var v) ? v : "";
    /// <summary>
    /// Resolved again on every read, and null when Kind matches no known copilot.
    /// </summary>
    public CopilotKind? Info => global::Copilot.CopilotService.ResolveKind(Kind);

    public Task? Work { get; set; }
    public System.Threading.CancellationTokenSource? Cts { get; set; }
    public bool Shown { get; set; }
    public System.Action? OnChange { get; set; }
    /// <summary>
    /// Does nothing when no handler is attached, and runs the handler on the caller's thread.
    /// </summary>
    public void Changed() => OnChange?.Invoke();

    /// <summary>
    /// Brain's private, session-local thread for this exact card. Deeper
    /// generations append here so a follow-up continues the same
    /// conversation instead of beginning a new chat that forgot the
    /// first answer.
    /// </summary>
    public List<AnalystRun> Runs { get; } = new();

    /// <summary>A command workflow carries structured state between
    /// human gates, so every inspect/execute/follow-up action returns to
    /// the same tool session.</summary>
    public string? Command { get; set; }

    /// <summary>A quick-lens result should render as compact evidence,
    /// not as a generic suggestion card. It still uses the same
    /// suggestion type so provenance, reading and save actions apply.</summary>
    public bool Quick { get; set; }

    /// <summary>For an items-kind command card — everything Brain found,
    /// each with its own follow-on act.</summary>
    public ItemsRun? Items { get; set; }
}

/// <summary>
/// One situation being analysed: the captured screen and the suggestions that
/// have started to arrive for it.
/// </summary>
public sealed class Analysis
{
    public const string Running = "running";
    public const string Done    = "done";
    public const string Failed  = "error";

    /// <summary>
    /// The null! default only silences the nullable check, so the value must come from an
    /// initializer.
    /// </summary>
    public ScreenContext Context { get; init; } = null!;
    public string Situation { get; set; } = "";
    public List<Suggestion> Suggestions { get; } = new();
    public string Status { get; set; } = Running;
    public string? Error { get; set; }
    /// <summary>
    /// Local clock time taken when the analysis object is created, not when it finishes.
    /// </summary>
    public System.DateTime Time { get; } = System.DateTime.Now;
    public double Seconds { get; set; }

    /// <summary>The id of the recorded moment this analysis runs
    /// over (0 when none was recorded).</summary>
    public long MomentId { get; set; }

    /// <summary>True for an explicitly requested read rather than an
    /// ambient one.</summary>
    public bool OnDemand { get; init; }

    /// <summary>Short lines describing the situation, kept alongside
    /// the resulting suggestions.</summary>
    public List<string> Memory { get; } = new();

    /// <summary>One-click lenses worth offering right now, kept apart
    /// from .Suggestions.</summary>
    public List<Suggestion> Quick { get; } = new();

    /// <summary>Every suggestion and quick-lens belonging to this analysis.</summary>
    public IEnumerable<Suggestion> All => Suggestions.Concat(Quick);

    /// <summary>
    /// Looks only at Suggestions, never Quick, and is null until the first suggestion arrives.
    /// </summary>
    public Suggestion? Top => Suggestions.FirstOrDefault();
}
