using System.Text.RegularExpressions;

namespace Syrinix.Services.Web;

/// <summary>
/// Ranking for web search: one key per page address, so the same page found twice counts once,
/// and a score of how well a passage answers the question.
/// </summary>
public static partial class WebRank
{
    /// <summary>
    /// The address reduced to what names the page: no scheme, no "www.", no fragment, no trailing
    /// slash and no tracking parameters, host in lower case. Text that is no absolute address comes
    /// back trimmed.
    /// </summary>
    public static string NormalizeUrl(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return url.Trim();
        var host = u.Host.ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        var query = string.Join('&', u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("utm_") && !p.StartsWith("fbclid=") && !p.StartsWith("gclid=")));
        return host + (u.IsDefaultPort ? "" : ":" + u.Port) + u.AbsolutePath.TrimEnd('/') + (query.Length > 0 ? "?" + query : "");
    }

    [GeneratedRegex(@"\w{3,}")] private static partial Regex Word();

    /// <summary>The distinct words of three letters or more, in lower case.</summary>
    public static HashSet<string> Terms(string text) =>
        Word().Matches(text).Select(m => m.Value.ToLowerInvariant()).ToHashSet();

    /// <summary>
    /// How much of the question a passage covers: the share of the question's terms it contains,
    /// with a small bonus for each repeat so a passage about the subject beats one that names it once.
    /// </summary>
    public static double Score(HashSet<string> question, string passage)
    {
        if (question.Count == 0) return 0;
        var counts = Word().Matches(passage).Select(m => m.Value.ToLowerInvariant())
            .Where(question.Contains).GroupBy(w => w).ToList();
        return (counts.Count + 0.1 * counts.Sum(g => Math.Min(g.Count() - 1, 5))) / question.Count;
    }
}
