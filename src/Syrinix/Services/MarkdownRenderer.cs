/*
 * Turns Markdown into HTML with one Markdig pipeline that enables the advanced extensions, renders
 * soft line breaks as hard breaks and disables HTML. First, LaTeX-style math delimiters are
 * rewritten as inline code spans. Fenced blocks and backtick code spans are copied unchanged, and
 * only the text between them is rewritten.
 */
using System.Text.RegularExpressions;
using Markdig;

namespace Syrinix.Services;

public sealed partial class MarkdownRenderer
{
    private readonly MarkdownPipeline pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .UseSoftlineBreakAsHardlineBreak()
        .DisableHtml()
        .Build();

    public string Render(string markdown)
    {
        return Markdig.Markdown.ToHtml(ConvertInlineMath(markdown), pipeline);
    }

    [GeneratedRegex("(^|\\n)[ \\t]*(```|~~~)[\\s\\S]*?(\\n[ \\t]*\\2[ \\t]*(?=\\n|$)|$)|`[^`\\n]+`")]
    private static partial Regex CodeSpanPattern();

    [GeneratedRegex("\\\\\\[([\\s\\S]+?)\\\\\\]")]
    private static partial Regex DisplayMathPattern();

    [GeneratedRegex("\\\\\\(([\\s\\S]+?)\\\\\\)")]
    private static partial Regex InlineMathPattern();

    private static string ConvertInlineMath(string markdown)
    {
        // Every rewrite pattern needs a backslash or a dollar sign, so text without either is
        // returned unchanged.
        if (!markdown.Contains('\\') && !markdown.Contains('$'))
        {
            return markdown;
        }

        var builder = new System.Text.StringBuilder(markdown.Length + 16);
        var offset = 0;
        // Matches arrive in order and never overlap, so offset only moves forward. A fence with no
        // closing line runs to the end of the text.
        foreach (Match match in CodeSpanPattern().Matches(markdown))
        {
            builder.Append(ConvertInlineMathSegment(markdown[offset..match.Index]));
            builder.Append(match.Value);
            offset = match.Index + match.Length;
        }

        builder.Append(ConvertInlineMathSegment(markdown[offset..]));
        return builder.ToString();
    }

    /// <summary>
    /// For example, "costs $5" becomes "costs \$5", while "\$5" and "$$5" stay unchanged.
    /// </summary>
    [GeneratedRegex("(?<![\\\\$])\\$(?=\\d)")]
    private static partial Regex EscapedDollarPattern();

    private static string ConvertInlineMathSegment(string value)
    {
        value = EscapedDollarPattern().Replace(value, "\\$");
        // For example, "\[ x^2 \]" becomes "`x^2`". Lazy matching stops at the first closing
        // delimiter.
        value = DisplayMathPattern().Replace(value, match => $"`{match.Groups[1].Value.Trim()}`");
        return InlineMathPattern().Replace(value, match => $"`{match.Groups[1].Value.Trim()}`");
    }
}
