namespace Syrinix.Services.Anywhere;

/// <summary>One chart: a title, a kind and parallel Labels / Values arrays. Values are numeric and may be null.</summary>
public sealed record LabChart(string Title, string Kind, List<string> Labels, List<double?> Values);

/// <summary>One table: a title, the columns, then data rows (strings already).</summary>
public sealed record LabTable(string Title, List<string> Columns, List<List<string>> Rows);

/// <summary>
/// The result of one analysis command — its output plus the charts, tables and profile it produced.
/// </summary>
public sealed class LabResult
{
    public bool Ok { get; set; }
    /// <summary>
    /// Starts empty rather than null, so readers need no null check.
    /// </summary>
    public string Output { get; set; } = "";
    public string? Error { get; set; }
    /// <summary>
    /// Get-only and created empty, so it is never null and charts are added to this list rather
    /// than replacing it.
    /// </summary>
    public List<LabChart> Charts { get; } = new();
    public List<LabTable> Tables { get; } = new();
    /// <summary>
    /// Stays null until a profile is assigned.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject? Profile { get; set; }
    public double Seconds { get; set; }
}
