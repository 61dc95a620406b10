/*
 * One reported problem and its suggested fix; severity defaults to low.
 */
namespace Syrinix.Services.Refine;

public sealed class RefineIssue
{
    public string Severity { get; set; } = RefineEditorial.Low;
    public string Problem { get; set; } = "";
    public string Fix { get; set; } = "";
}
