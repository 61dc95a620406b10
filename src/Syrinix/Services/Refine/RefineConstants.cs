namespace Syrinix.Services.Refine;

/// <summary>
/// Values of <see cref="RefinePass.Outcome"/> as Refiner writes them. A, D and E are the
/// outcomes that keep a draft when refining ends (ready, discarded, stopped).
/// </summary>
public static class RefineVerdicts
{
    public const string A = "ready";
    public const string B = "revising";
    public const string C = "revised";
    public const string D = "discarded";
    public const string E = "stopped";
    public const string F = "working";
}

/// <summary>Values of <see cref="RefineIssue.Severity"/>.</summary>
public static class RefineEditorial
{
    public const string Low = "low";
}
