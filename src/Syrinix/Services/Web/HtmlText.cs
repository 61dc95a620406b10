using AngleSharp.Dom;
using System.Collections.Frozen;
using System.Text;
using System.Text.RegularExpressions;
using UiText = Assets.UiText;

namespace Syrinix.Services.Web;

/// <summary>
/// Reduces a parsed page to the text a language model can compare. Page chrome
/// (navigation, cookie banners, related-story rails) can be removed. Prose is kept
/// in reading order and whitespace is normalized. It works on the INode level rather
/// than on markup, so table rows keep their cells and headings keep their depth.
/// </summary>
public static partial class HtmlText
{
    /// <summary>Whitespace runs.</summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Gaps();

    /// <summary>
    /// Inline CSS that removes an element from sight while keeping it in the
    /// document.
    /// </summary>
    [GeneratedRegex(@"display\s*:\s*none|visibility\s*:\s*hidden", RegexOptions.IgnoreCase)]
    private static partial Regex Hidden();

    /// <summary>
    /// Site chrome as it is usually named: an id or class containing one of these
    /// words, preceded by the start of the value, whitespace, a hyphen or an
    /// underscore.
    /// </summary>
    [GeneratedRegex(@"(^|[\s_-])(cookie|consent|gdpr|newsletter|subscribe|share|social|breadcrumb|related|recommend|sidebar|advert|promo|popup|modal|signup|sign-up|paywall|comment|footer|nav|menu|masthead|skip-link)", RegexOptions.IgnoreCase)]
    private static partial Regex Chrome();

    /// <summary>
    /// Tags that are skipped together with everything inside them.
    /// </summary>
    private static readonly FrozenSet<string> SkipTags = new[]
    {
        UiText.aja(), "style", UiText.ajB(), UiText.ajb(), UiText.Ku(), UiText.ajC(),
        UiText.ajc(), UiText.ajD(), UiText.ajd(), UiText.ajE(), UiText.aje(), UiText.ajF(),
        UiText.jX(), UiText.bt(), UiText.EN(), UiText.Eg(), UiText.cV(), UiText.dI(),
        UiText.ajf(), UiText.ajG(), UiText.qp(), UiText.fz(), "dialog",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Page furniture by tag. When page chrome is left out, these are dropped
    /// unless they hold at least <see cref="ChromeCeiling"/> characters of text.
    /// The first one is dropped whatever its size.
    /// </summary>
    private static readonly FrozenSet<string> Furniture = new[]
    {
        UiText.bs(), UiText.iI(), UiText.ajg(), UiText.IW(), UiText.ajH(),
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The <c>role</c> values that mark an element as page chrome.
    /// </summary>
    private static readonly FrozenSet<string> ChromeRoles = new[]
    {
        "banner", "dialog", UiText.aZ(), "alertdialog", UiText.aJY(),
        "navigation", UiText.aJZ(),
    }.ToFrozenSet();

    /// <summary>
    /// Block tags. Each one starts and ends its own paragraph.
    /// </summary>
    private static readonly FrozenSet<string> Breaks = new[]
    {
        UiText.dF(), UiText.bR(), UiText.cQ(), UiText.ajh(), UiText.ih(), UiText.ajI(),
        UiText.aji(), UiText.ajJ(), UiText.hw(), UiText.hx(), UiText.hY(), UiText.ajj(),
        UiText.HH(), UiText.HI(), UiText.jM(), UiText.xO(), UiText.bA(), UiText.hO(),
        UiText.Gh(), UiText.ajK(), UiText.ajk(), UiText.ajL(), UiText.ajl(), UiText.ajM(),
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Below this many characters, an element that looks like chrome is dropped.
    /// A larger one is kept, so that a misread class name cannot remove the
    /// article itself.
    /// </summary>
    private const int ChromeCeiling = 4000;

    /// <summary>Converts an element subtree into reading-order text.</summary>
    public static string ToText(INode root, bool pageChrome = true)
    {
        var sb = new StringBuilder();
        Walk(root, sb, pageChrome, 0);
        return Clean(sb.ToString());
    }

    /// <summary>Converts one table cell into text, continuing the depth count.</summary>
    private static string CellText(INode cell, bool pageChrome, int depth)
    {
        var sb = new StringBuilder();
        Walk(cell, sb, pageChrome, depth);
        return Clean(sb.ToString());
    }

    private static void Walk(INode node, StringBuilder sb, bool pageChrome, int depth)
    {
        // Deeply nested markup is cut off rather than risk running out of stack.
        if (depth > 200) return;

        foreach (var child in node.ChildNodes)
        {
            if (child is IText text)
            {
                // A whitespace-only text node still adds one space, which keeps words from
                // neighbouring inline elements apart.
                if (text.Data.Length > 0)
                    sb.Append(Gaps().Replace(text.Data, " "));
                continue;
            }
            if (child is not IElement el) continue;

            var tag = el.LocalName;
            if (SkipTags.Contains(tag) || IsHidden(el)) continue;
            // When page chrome is left out, furniture tags and chrome-looking elements are dropped
            // if their text is under ChromeCeiling. The UiText.bs() tag is always dropped.
            // TextContent counts all descendant text, including skipped and hidden parts.
            if (!pageChrome && (Furniture.Contains(tag) || IsChrome(el))
                && (tag == UiText.bs() || el.TextContent.Length < ChromeCeiling))
                continue;

            // Headings become Markdown headings that keep their depth.
            if (tag.Length == 2 && tag[0] == 'h' && tag[1] is >= '1' and <= '6')
            {
                // The heading label is taken from TextContent, so any text nested inside it is
                // included without being walked.
                var label = Gaps().Replace(el.TextContent, " ").Trim();
                if (label.Length > 0)
                    sb.Append(UiText.Ym()).Append('#', tag[1] - '0').Append(' ').Append(label).Append(UiText.Ym());
                continue;
            }

            // Forced line breaks keep the line structure a wall of text needs
            if (tag == "br")
            {
                sb.Append('\n');
                continue;
            }

            if (tag == UiText.jm())
            {
                sb.Append(UiText.aJv());
                Walk(el, sb, pageChrome, depth + 1);
                sb.Append('\n');
                continue;
            }

            // A row keeps its cells together on one line, so that no value is
            // split from its label.
            if (tag == UiText.GI())
            {
                // Only direct children with the two cell tags count as cells. Each cell is walked
                // one level deeper than the row and gets its own Clean pass before its newlines
                // are flattened.
                var cells = el.Children
                    .Where(c => c.LocalName == UiText.Gi() || c.LocalName == UiText.hP())
                    .Select(c => Gaps().Replace(CellText(c, pageChrome, depth + 1).Replace('\n', ' '), " ").Trim())
                    .ToList();
                // Empty cells stay in the join so later cells keep their positions, but a row
                // whose cells are all empty adds nothing.
                if (cells.Any(c => c.Length > 0))
                    sb.Append('\n').Append(string.Join(UiText.aJW(), cells)).Append('\n');
                continue;
            }

            if (tag == UiText.aJT())
            {
                sb.Append(UiText.Ym());
                continue;
            }

            // Taken as it stands, without whitespace folding.
            if (tag == UiText.Ge())
            {
                sb.Append(UiText.Ym()).Append(el.TextContent.TrimEnd()).Append(UiText.Ym());
                continue;
            }

            var block = Breaks.Contains(tag);
            if (block)
                sb.Append(UiText.Ym());
            else if (tag == UiText.Gi() || tag == UiText.hP())
                sb.Append(' ');
            Walk(el, sb, pageChrome, depth + 1);
            if (block)
                sb.Append(UiText.Ym());
        }
    }

    /// <summary>True when the element is hidden by attribute or inline style.</summary>
    private static bool IsHidden(IElement el)
    {
        // The hidden attribute counts whatever its value, but aria-hidden counts only when it is
        // exactly "true".
        if (el.HasAttribute("hidden") || el.GetAttribute("aria-hidden") == "true")
            return true;
        var style = el.GetAttribute("style");
        // Only inline style is checked, so elements hidden by a stylesheet are kept.
        return style != null && Hidden().IsMatch(style);
    }

    /// <summary>True when the element is the site's own navigation, comment or cookie UI.</summary>
    private static bool IsChrome(IElement el)
    {
        // Role values are compared whole and case-sensitively, so a role attribute listing several
        // tokens does not match.
        if (el.GetAttribute(UiText.lp()) is string role && ChromeRoles.Contains(role))
            return true;
        // With no id and no class this is a single space of length 1, so the pattern is never
        // tried.
        var id = el.Id + " " + el.ClassName;
        return id.Length > 1 && Chrome().IsMatch(id);
    }

    /// <summary>
    /// Trims every line and drops empty lines. It also drops short lines that appear
    /// more than three times, such as menu entries and share buttons. Lines that
    /// had a blank line between them are kept apart as paragraphs.
    /// </summary>
    public static string Clean(string s)
    {
        var lines = s.Replace(UiText.aJz(), UiText.Bp())
            .Split('\n')
            .Select(l => l.Trim())
            .ToList();
        // Lines are counted after trimming. Only lines of 1 to 79 characters that occur 4 or more
        // times qualify, and every copy is removed, the first one included. A "Share" line seen 4
        // times vanishes entirely, while one seen 3 times stays.
        var repeated = lines
            .Where(l => l.Length > 0 && l.Length < 80)
            .GroupBy(l => l)
            .Where(g => g.Count() > 3)
            .Select(g => g.Key)
            .ToHashSet();

        var sb = new StringBuilder();
        int skipped = 0;
        foreach (var line in lines)
        {
            if (line.Length == 0 || line == UiText.ajA() || repeated.Contains(line))
            {
                skipped++;
                continue;
            }
            // Any dropped line between two kept ones, whether blank or repeated, selects the first
            // separator instead of the second. The length check keeps a separator from starting
            // the output.
            if (sb.Length > 0)
                sb.Append(skipped > 0 ? UiText.Ym() : UiText.OB());
            sb.Append(line);
            skipped = 0;
        }
        return sb.ToString();
    }
}
