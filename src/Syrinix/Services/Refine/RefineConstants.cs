namespace Syrinix.Services.Refine;

/// <summary>
/// Values of <see cref="RefinePass.Outcome"/> as Refiner writes them. Ready, Discarded and
/// Stopped are the outcomes that keep a draft when refining ends (ready, discarded, stopped).
/// </summary>
public static class RefineVerdicts
{
    public const string Ready = "ready";
    public const string Revising = "revising";
    public const string Revised = "revised";
    public const string Discarded = "discarded";
    public const string Stopped = "stopped";
    public const string Working = "working";
}

/// <summary>Values of <see cref="RefineIssue.Severity"/>.</summary>
public static class RefineEditorial
{
    public const string Low = "low";
}
