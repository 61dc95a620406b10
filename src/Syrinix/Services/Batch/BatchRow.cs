using System;
using Syrinix.Services.Refine;

namespace Syrinix.Services.Batch;

/// <summary>One file in a batch run: its source, its source-row values, and its live results.</summary>
public sealed class BatchRow
{
    /// <summary>
    /// Status values. Failed is stored as "error", so compare against these constants rather than
    /// writing the names out.
    /// </summary>
    public const string Pending = "pending", Running = "running", Done = "done", Failed = "error";

    /// <summary>0-based order, fixed at creation so output columns pair back to source rows.</summary>
    public int Index { get; init; }

    /// <summary>The source row — element N is `{column_N}`. Empty for image rows.</summary>
    public string[] Cells { get; set; } = Array.Empty<string>();

    /// <summary>Resolved path, or URL for a remote image row.</summary>
    public string FilePath { get; init; }

    public bool IsImage { get; init; }
    public string Status { get; set; } = Pending;
    /// <summary>
    /// Starts empty rather than null, so readers can count or loop before any output arrives.
    /// </summary>
    public string[] Outputs { get; set; } = Array.Empty<string>();
    public string Error { get; set; }
    public string Raw { get; set; }
    public bool Truncated { get; set; }
    public bool Preview { get; set; }
    public double Seconds { get; set; }
    public int Tokens { get; set; }
    public RefineLog? Refine { get; set; }
}
