namespace Copilot;

/// <summary>Features with a daily allowance.</summary>
public enum AppFeature { Anywhere, Research, Batch }

/// <summary>Where a licence purchase is.</summary>
public enum PurchaseState { Idle, Starting, WaitingForPayment, Activating, Failed, Done }

/// <summary>
/// What a terminal session runs. AgentSessionManager names the coding agent <c>a</c> and the
/// install run <c>B</c>.
/// </summary>
public enum SessionKind
{
    Shell,
    Agent,
    Install,
    a = Agent,
    B = Install,
}

/// <summary>Values of the full-text source of a deep read (<c>FullSource</c>).</summary>
internal static class ExtractionSource
{
    public const string Page = "file";
    public const string Shot = "Shot";
}
