/*
 * Holds the mutable state of one task: the target window and its selection, the engine's status
 * and output, screen context, and recalled memory and agent runs. Callers read and write the
 * properties directly, and the class has no logic of its own. The session creates its own browser
 * reader and cancellation source when it is constructed.
 */
using System.Linq;

namespace Syrinix.Services.Anywhere;

/// <summary>Everything Anywhere knows about the current task.</summary>
public sealed class AnywhereSession
{
    // Lifecycle
    public nint Target { get; set; }
    public string AppName { get; set; } = "";
    public string? Selection { get; set; }
    /// <summary>
    /// Terminal and Screenshot are init-only, so they are fixed once the session is built.
    /// </summary>
    public bool Terminal { get; init; }
    public bool SelectionFromClipboard { get; set; }
    public byte[]? Screenshot { get; init; }

    // Engine
    public string Status { get; set; } = Idle;
    public AnywhereVerb? Verb { get; set; }
    public string Instruction { get; set; } = "";
    public string Result { get; set; } = "";
    public bool ResultIsRewrite { get; set; }
    public string? Error { get; set; }
    public double Seconds { get; set; }
    public double TokensPerSecond { get; set; }
    public bool Thinking { get; set; }
    /// <summary>
    /// Status starts at Idle; note that Failed's text is "error", so compare against these
    /// constants.
    /// </summary>
    public const string Idle = "idle";
    public const string Running = "running";
    public const string Done = "done";
    public const string Failed = "error";

    // Context
    public string? Source { get; set; }
    public ScreenContext? Context { get; set; }
    public Analysis? Analysis { get; set; }
    public bool Reading { get; set; }
    public bool Private { get; set; }
    public Suggestion? Active { get; set; }
    public string Mode { get; set; } = ResultModes.Default;
    public AutopilotRun? Autopilot { get; set; }

    // Memory
    public System.Collections.Generic.List<Moment>? Recalled { get; set; }
    /// <summary>
    /// Agents hands out this same list, so callers add runs to it directly, and Agent reads its
    /// last entry or null when empty.
    /// </summary>
    private readonly System.Collections.Generic.List<AgentRun> agents = new();
    public System.Collections.Generic.List<AgentRun> Agents => agents;

    /// <summary>The most recently added agent, if any.</summary>
    public AgentRun? Agent => agents.LastOrDefault();

    internal Copilot.BrowserPageReader Browser => browser;

    /// <summary>
    /// The session never cancels or disposes this source itself.
    /// </summary>
    public System.Threading.CancellationTokenSource Life => life;
    private readonly Copilot.BrowserPageReader browser = new();
    private readonly System.Threading.CancellationTokenSource life = new();
}
