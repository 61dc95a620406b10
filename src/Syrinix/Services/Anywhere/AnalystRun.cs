namespace Syrinix.Services.Anywhere;

/// <summary>One code run of the analyst loop: the code, whether it is still running, and what came back.</summary>
public sealed class AnalystStep
{
    public string Code { get; set; } = "";
    public bool Running { get; set; }
    public double Seconds { get; set; }
    public string Output { get; set; } = "";
    public string? Error { get; set; }
}

/// <summary>
/// One question put to the data analyst (<c>ChatLoop.RunAnalystAsync</c>): its steps,
/// the tables and charts they showed, and the answer.
/// </summary>
public sealed class AnalystRun
{
    public string Question { get; set; } = "";
    public string Status { get; set; } = "";
    public string Answer { get; set; } = "";
    public string? Error { get; set; }
    /// <summary>The loop ends a run as "Listo" (answered) or "Error" (failed or stopped).</summary>
    public bool Finished => Status is "Listo" or "Error";
    /// <summary>Wall time of the whole loop, set when it ends.</summary>
    public double Seconds { get; set; }
    public List<AnalystStep> Steps { get; } = new();
    public List<LabChart> Charts { get; } = new();
    public List<LabTable> Tables { get; } = new();
}

/// <summary>The data an analyst run works on: a file, or items read from a page saved to a file.</summary>
public sealed class Dataset
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>True when Path holds items read from a web page rather than a data file.</summary>
    public bool Items { get; set; }
    public string Description { get; set; } = "";
}
