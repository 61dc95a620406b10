namespace Syrinix.Services.Web;

/// <summary>
/// A page read for a linked address. It records where the request ended up,
/// what was taken from the page, and the error if reading failed.
/// </summary>
public sealed record LinkedPage(
    string Url, string FinalUrl, string? Title, string? Site,
    string Text, string? Design, ImageAttachment? Shot, string? Error)
{
    /// <summary>
    /// True when no error occurred and the page yielded text, a design or a
    /// screenshot.
    /// </summary>
    public bool Ok => Error == null && (Text.Length > 0 || Design != null || Shot != null);
}
