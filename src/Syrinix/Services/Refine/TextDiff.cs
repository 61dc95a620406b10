using System.Text.RegularExpressions;

namespace Syrinix.Services.Refine;

/// <summary>
/// Word-level diff (LCS over word tokens) for the Refine tab. Uses whitespace-inclusive
/// tokens so every character is preserved and rejoined output reproduces the inputs.
/// </summary>
public static class TextDiff
{
    private const long MaxMiddleCells = 4_000_000;
    /// <summary>
    /// Each token is a non-space run plus its trailing whitespace, or a leading whitespace run, so
    /// joining the tokens gives back the input exactly: "a  b\n" becomes "a  " and "b\n".
    /// </summary>
    private static readonly Regex Tok = new(@"\S+\s*|\s+", RegexOptions.CultureInvariant);
    public enum Op { Same, Added, Removed }

    public static List<(Op Op, string Text)> Diff(string a, string b)
    {
        var oldTokens = Tok.Matches(a).Select(m => m.Value).ToList();
        var newTokens = Tok.Matches(b).Select(m => m.Value).ToList();
        // For very large inputs LCS is O(n·m) in both time and memory; fall back to a
        // line-level diff (still exact: joining the ops reproduces both inputs).
        if ((long)oldTokens.Count * newTokens.Count > 16_000_000) {
            oldTokens = Lines(a);
            newTokens = Lines(b);
        }

        var result = new List<(Op, string)>();

        // Trim the common prefix/suffix before the quadratic algorithm — text changes are
        // usually localized, so this keeps the O(n·m) core small.
        int prefix = 0;
        while (prefix < oldTokens.Count && prefix < newTokens.Count && oldTokens[prefix] == newTokens[prefix]) prefix++;
        // The suffix scan stops at Count - prefix, so suffix and prefix never share a token: for
        // oldTokens=[x,y,x] and newTokens=[x], prefix=1 and suffix stays 0.
        int suffix = 0;
        while (suffix < oldTokens.Count - prefix && suffix < newTokens.Count - prefix && oldTokens[oldTokens.Count - 1 - suffix] == newTokens[newTokens.Count - 1 - suffix]) suffix++;
        if (prefix > 0) result.Add((Op.Same, string.Concat(oldTokens.Take(prefix))));
        var oldMiddle = oldTokens.Skip(prefix).Take(oldTokens.Count - prefix - suffix).ToList();
        var newMiddle = newTokens.Skip(prefix).Take(newTokens.Count - prefix - suffix).ToList();
        // The changed middle is still too large for the DP table: retry it with line tokens,
        // and if that is still too large, report it as one removed and one added block.
        if ((long)oldMiddle.Count * newMiddle.Count > 4_000_000) {
            oldMiddle = Lines(string.Concat(oldMiddle));
            newMiddle = Lines(string.Concat(newMiddle));
        }
        if ((long)oldMiddle.Count * newMiddle.Count > 4_000_000)
        {
            if (oldMiddle.Count > 0) result.Add((Op.Removed, string.Concat(oldMiddle)));
            if (newMiddle.Count > 0) result.Add((Op.Added, string.Concat(newMiddle)));
        }
        else
            Diff(oldMiddle, newMiddle, result);
        if (suffix > 0) result.Add((Op.Same, string.Concat(oldTokens.Skip(oldTokens.Count - suffix))));
        return Coalesce(result);
    }

    /// <summary>Line-based tokens for very large inputs (concatenation reproduces input exactly).</summary>
    private static List<string> Lines(string x)
    {
        var tokens = new List<string>();
        int start = 0;
        for (int i = 0; i < x.Length; i++)
            if (x[i] == '\n') { tokens.Add(x.Substring(start, i + 1 - start)); start = i + 1; }
        if (start < x.Length) tokens.Add(x.Substring(start));
        return tokens;
    }

    /// <summary>LCS DP with traceback using the classic reverse-suffix table.</summary>
    internal static void Diff(List<string> oldTokens, List<string> newTokens, List<(Op, string)> result)
    {
        int n = oldTokens.Count, m = newTokens.Count;
        // Flat table of LCS lengths for the suffixes oldTokens[i..] and newTokens[j..]. Row n and column m stay
        // zero as the empty-suffix base. The 4,000,000-cell cap limits it to about 16 MB of ints.
        var dp = new int[(n + 1) * (m + 1)];
        int w = m + 1;
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i * w + j] = oldTokens[i] == newTokens[j] ? dp[(i + 1) * w + j + 1] + 1
                                              : Math.Max(dp[(i + 1) * w + j], dp[i * w + j + 1]);
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            if (oldTokens[x] == newTokens[y]) { result.Add((Op.Same, oldTokens[x])); x++; y++; }
            else if (dp[(x + 1) * w + y] >= dp[x * w + y + 1]) result.Add((Op.Removed, oldTokens[x++]));
            else result.Add((Op.Added, newTokens[y++]));
        }
        while (x < n) result.Add((Op.Removed, oldTokens[x++]));
        while (y < m) result.Add((Op.Added, newTokens[y++]));
    }

    /// <summary>Merge adjacent runs; a lone whitespace token between two changes is folded into them.</summary>
    private static List<(Op, string)> Coalesce(List<(Op Op, string Text)> parts)
    {
        var tmp = new List<(Op Op, string Text)>();
        for (int i = 0; i < parts.Count; i++)
        {
            var (op, t) = parts[i];
            // A whitespace-only token that came out shared must not split a change region in
            // two (removed block, then a separate added block) — paired replacement is clearer.
            if (op == Op.Same && t.Trim().Length == 0 && !t.Contains('\n') && i > 0 && i < parts.Count - 1
                && parts[i - 1].Op != Op.Same && parts[i + 1].Op != Op.Same)
            {
                tmp.Add((Op.Removed, t));
                tmp.Add((Op.Added, t));
                continue;
            }
            tmp.Add((op, t));
        }
        var merged = new List<(Op, string)>();
        int pos = 0;
        while (pos < tmp.Count)
        {
            if (tmp[pos].Op == Op.Same)
            {
                var sb = new System.Text.StringBuilder();
                while (pos < tmp.Count && tmp[pos].Op == Op.Same) sb.Append(tmp[pos++].Text);
                merged.Add((Op.Same, sb.ToString()));
                continue;
            }
            var removed = new System.Text.StringBuilder();
            var added = new System.Text.StringBuilder();
            // A run of changes becomes at most one Removed then one Added block. Each side keeps
            // its own order, but the interleaving between them is dropped.
            while (pos < tmp.Count && tmp[pos].Op != Op.Same)
            {
                (tmp[pos].Op == Op.Removed ? removed : added).Append(tmp[pos].Text);
                pos++;
            }
            if (removed.Length > 0) merged.Add((Op.Removed, removed.ToString()));
            if (added.Length > 0) merged.Add((Op.Added, added.ToString()));
        }
        return merged;
    }

    public static (int Added, int Removed) Count(List<(Op Op, string Text)> diff) =>
        (diff.Where(d => d.Op == Op.Added).Sum(d => CountWords(d.Text)),
         diff.Where(d => d.Op == Op.Removed).Sum(d => CountWords(d.Text)));

    /// <summary>
    /// Render the diff as an HTML fragment for the browser. Unchanged runs are cut down to
    /// the context lines next to the changes, the rest shown as "N lines unchanged" so the
    /// preview stays readable on large documents.
    /// </summary>
    public static string Html(List<(Op Op, string Text)> diff, int context = 2)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < diff.Count; i++)
        {
            var (op, text) = diff[i];
            // Changed text is encoded here; unchanged text is encoded inside SpanHtml.
            string safe = System.Net.WebUtility.HtmlEncode(text);
            if (op == Op.Removed) sb.Append("<del>").Append(safe).Append("</del>");
            else if (op == Op.Added) sb.Append("<ins>").Append(safe).Append("</ins>");
            else sb.Append(SpanHtml(text, i > 0, i < diff.Count - 1, context));
        }
        return sb.ToString();
    }

    private static string SpanHtml(string t, bool hasBefore, bool hasAfter, int context)
    {
        var lines = t.Split('\n');
        // One more than context, because the first split line is the rest of the line the previous
        // change ended on. With context 2, a run between two changes keeps 3 lines at each end.
        // Ten lines leave 4 hidden.
        int head = hasBefore ? context + 1 : 0, tail = hasAfter ? context + 1 : 0;
        // Folds only when at least two lines would be hidden.
        if (lines.Length <= head + tail + 1) return System.Net.WebUtility.HtmlEncode(t);  // nothing to collapse
        string top = string.Join('\n', lines.Take(head));
        string bottom = string.Join('\n', lines.Skip(lines.Length - tail));
        int hidden = lines.Length - head - tail;
        var sb = new System.Text.StringBuilder();
        if (head > 0) sb.Append(System.Net.WebUtility.HtmlEncode(top)).Append('\n');
        // Hidden lines are not emitted. The span shows only their count, and clicking toggles its
        // class.
        sb.Append("<span class=\"dfold\" onclick=\"this.classList.toggle('open')\">").Append(hidden)
          .Append(hidden == 1 ? " line" : " lines").Append(" unchanged</span>");
        if (tail > 0) sb.Append('\n').Append(System.Net.WebUtility.HtmlEncode(bottom));
        return sb.ToString();
    }

    internal static int CountWords(string s) => Regex.Matches(s, @"\S+").Count;
}
