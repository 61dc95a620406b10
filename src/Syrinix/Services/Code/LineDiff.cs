using Syrinix.Services.Refine;

namespace Syrinix.Services.Code;

/// <summary>
/// Line-level diff of two texts for the Code diffs: added and removed line counts, and
/// unified-diff hunks. The LCS core is <see cref="TextDiff"/>'s, run over lines instead of words.
/// </summary>
public static class LineDiff
{
    /// <summary>One hunk: 1-based first lines and line counts on each side, and its lines marked ' ', '-' or '+'.
    /// A side with no lines gives the line before the hunk as its start.</summary>
    public sealed record Hunk(int OldStart, int OldCount, int NewStart, int NewCount, List<string> Lines);

    /// <summary>The lines of a text without their breaks (\n or \r\n); a final break adds no empty line.</summary>
    public static string[] Split(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        return text.EndsWith('\n') ? lines[..^1] : text.Length == 0 ? [] : lines;
    }

    /// <summary>Lines added to and removed from <paramref name="a"/> to give <paramref name="b"/>.</summary>
    public static (int Added, int Removed) Count(string a, string b)
    {
        var ops = Ops(a, b);
        return (ops.Count(o => o.Op == TextDiff.Op.Added), ops.Count(o => o.Op == TextDiff.Op.Removed));
    }

    /// <summary>The changes as hunks with <paramref name="context"/> unchanged lines around them; changes
    /// at most twice that many lines apart share one hunk.</summary>
    public static List<Hunk> Hunks(string a, string b, int context)
    {
        var ops = Ops(a, b);
        // Lines of each side before each op, so a hunk starting at op k starts at line oldAt[k] + 1.
        var oldAt = new int[ops.Count + 1];
        var newAt = new int[ops.Count + 1];
        for (int k = 0; k < ops.Count; k++)
        {
            oldAt[k + 1] = oldAt[k] + (ops[k].Op == TextDiff.Op.Added ? 0 : 1);
            newAt[k + 1] = newAt[k] + (ops[k].Op == TextDiff.Op.Removed ? 0 : 1);
        }
        var hunks = new List<Hunk>();
        int i = 0;
        while (true)
        {
            int change = ops.FindIndex(i, o => o.Op != TextDiff.Op.Same);
            if (change < 0) break;
            int last = change;
            for (int j = change + 1; j < ops.Count && j - last <= 2 * context + 1; j++)
                if (ops[j].Op != TextDiff.Op.Same) last = j;
            int start = Math.Max(i, change - context), end = Math.Min(ops.Count, last + context + 1);
            int oldCount = oldAt[end] - oldAt[start], newCount = newAt[end] - newAt[start];
            var lines = ops.Skip(start).Take(end - start)
                .Select(o => (o.Op == TextDiff.Op.Added ? "+" : o.Op == TextDiff.Op.Removed ? "-" : " ") + o.Line).ToList();
            hunks.Add(new Hunk(oldCount == 0 ? oldAt[start] : oldAt[start] + 1, oldCount,
                newCount == 0 ? newAt[start] : newAt[start] + 1, newCount, lines));
            i = end;
        }
        return hunks;
    }

    /// <summary>One op per line. The common head and tail are cut first; a middle too large for the LCS table
    /// (over 4,000,000 cells, as TextDiff) counts as all removed, then all added.</summary>
    static List<(TextDiff.Op Op, string Line)> Ops(string a, string b)
    {
        var oldLines = Split(a);
        var newLines = Split(b);
        int prefix = 0;
        while (prefix < oldLines.Length && prefix < newLines.Length && oldLines[prefix] == newLines[prefix]) prefix++;
        int suffix = 0;
        while (suffix < oldLines.Length - prefix && suffix < newLines.Length - prefix && oldLines[oldLines.Length - 1 - suffix] == newLines[newLines.Length - 1 - suffix]) suffix++;
        var ops = oldLines.Take(prefix).Select(l => (TextDiff.Op.Same, l)).ToList();
        var oldMiddle = oldLines[prefix..(oldLines.Length - suffix)].ToList();
        var newMiddle = newLines[prefix..(newLines.Length - suffix)].ToList();
        if ((long)oldMiddle.Count * newMiddle.Count > 4_000_000)
        {
            ops.AddRange(oldMiddle.Select(l => (TextDiff.Op.Removed, l)));
            ops.AddRange(newMiddle.Select(l => (TextDiff.Op.Added, l)));
        }
        else
            TextDiff.Diff(oldMiddle, newMiddle, ops);
        ops.AddRange(oldLines.Skip(oldLines.Length - suffix).Select(l => (TextDiff.Op.Same, l)));
        return ops;
    }
}
