namespace Syrinix.Services.Web;

/// <summary>
/// A single captured page: rendered HTML, screenshot bytes and metadata.
/// </summary>
public sealed record CapturedPage(
    string Url,
    string Title,
    string Design,
    byte[] Screenshot,
    int Width,
    int Height,
    string? Error);
