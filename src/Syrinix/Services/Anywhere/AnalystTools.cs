using System.IO;
using Syrinix.Services;

namespace Syrinix.Services.Anywhere;

public sealed record PageLink(string Text, string Url);

/// <summary>A single document or table read fully (PDF text, CSV rows...) for the answer and the analyst.</summary>
public sealed class DeepContent
{
    // Identity (files) — FilePath is null for web pages.
    public string? FilePath { get; set; }
    public string FileKind { get; set; } = "";
    public long FileBytes { get; set; }
    /// <summary>
    /// Empty for web pages, where FilePath is null.
    /// </summary>
    public string FileName => FilePath is null ? "" : Path.GetFileName(FilePath);
    // Analyzable data profile — computed in the background for data-like files.
    public DataProfile? Profile { get; set; }
    /// <summary>
    /// Lets a caller await a profile that is still being computed instead of reading a null
    /// Profile.
    /// </summary>
    public Task<DataProfile>? ProfileTask { get; set; }
    // The full content (beyond the snippet and the screening budget).
    public string? FullText { get; set; }
    /// <summary>
    /// Recounted on every read rather than cached; zero until FullText is set.
    /// </summary>
    public int Words => FullText is null ? 0 : ScreenFacts.CountWords(FullText);
    public string FullSource { get; set; } = "";
    public List<PageLink> Links { get; set; } = new();
    public ScreenFacts Facts { get; set; } = new();
    public double Ms { get; set; }
    public string PageKind { get; set; } = "";
    public string PageHint { get; set; } = "";
    public string Subject { get; set; } = "";
}
