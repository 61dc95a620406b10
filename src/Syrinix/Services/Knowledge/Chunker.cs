/*
 * Turns sections of text into overlapping chunks sized by an estimated token count. Split
 * normalizes each section and breaks it into units: paragraphs, or lines, sentences and
 * fixed-length slices when a piece is too large. It gathers units until the target is reached,
 * emits a chunk, and carries trailing units that fit the overlap budget into the next chunk. A
 * Markdown-style heading line sets the path stored on later chunks, and that heading carries over
 * into the following sections.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Syrinix.Services.Knowledge;

public sealed record Section(string Text, string Location = "");

public static partial class Chunker
{
    public const int TargetTokens = 380, MaxTokens = 520, OverlapTokens = 60;
    public static int EstimateTokens(string s)
    {
        int cjk = 0; foreach (var ch in s) if (ch >= '\u2E80' && ch <= '\uFFEF') cjk++;
        // Characters in U+2E80–U+FFEF count as 1.4 per token, all others as 4; for example, 8
        // ASCII and 7 such characters give ceil(2 + 5) = 7.
        return (int)Math.Ceiling((s.Length - cjk) / 4.0 + cjk / 1.4);
    }

    public static List<ChunkInput> Split(IEnumerable<Section> sections)
    {
        var chunks = new List<ChunkInput>(); string heading = "";
        foreach (var sec in sections)
        {
            var paras = new List<string>(); int tok = 0, added = 0; var path = heading;
            foreach (var unit in Units(Normalize(sec.Text)))
            {
                var m = Heading().Match(unit);
                // A heading flushes the buffer only if it holds more than 126 new tokens. If
                // nothing new was added, the carried overlap is dropped so the chunk starts at the
                // heading and takes it as its path.
                if (m.Success) { if (added > 0 && tok > TargetTokens / 3) Flush(); if (added == 0) { paras.Clear(); tok = 0; } heading = m.Groups[2].Value.Trim(); if (added == 0) path = heading; }
                int tk = EstimateTokens(unit);
                // When added is 0 the buffer holds only overlap, so the unit is appended without
                // flushing.
                if (tok + tk > MaxTokens && added > 0) Flush();
                paras.Add(unit); tok += tk; added++;
                if (tok >= TargetTokens) Flush();
            }
            Flush();
            void Flush()
            {
                if (added > 0) { string t = string.Join("\n", paras).Trim(); if (t.Length > 0) chunks.Add(new(sec.Location, path, t)); }
                var keep = new List<string>(); int ov = 0;
                // Walks backward and stops at the first paragraph that would push the total past
                // 60, so a large final paragraph leaves no overlap.
                for (int i = paras.Count - 1; i >= 0 && ov + EstimateTokens(paras[i]) <= OverlapTokens; ov += EstimateTokens(paras[i]), i--) keep.Insert(0, paras[i]);
                paras = keep; tok = ov; added = 0; path = heading;
            }
        }
        return chunks;
    }

    private static string Normalize(string text)
    {
        text = text.Replace("\uFEFF", "").Replace('\r', '\n').Replace('\u00A0', ' ');
        text = WS().Replace(text, " ");
        text = BLK().Replace(text, "\n\n");
        return text.Trim();
    }

    private static IEnumerable<string> Units(string text)
    {
        foreach (var raw in text.Split("\n\n"))
        {
            var p = raw.Trim(); if (p.Length == 0) continue;
            if (EstimateTokens(p) <= MaxTokens) { yield return p; continue; }
            foreach (var line in p.Split('\n'))
            {
                if (EstimateTokens(line) <= MaxTokens) { if (line.Trim().Length > 0) yield return line; continue; }
                var cur = new StringBuilder();
                foreach (var sentence in SEN().Split(line))
                {
                    if (cur.Length > 0 && EstimateTokens(cur.ToString()) + EstimateTokens(sentence) > TargetTokens) { foreach (var s in FixedLengthSlices(cur.ToString())) yield return s; cur.Clear(); }
                    cur.Append(sentence).Append(' ');
                }
                foreach (var s in FixedLengthSlices(cur.ToString())) yield return s;
            }
        }
    }

    private static IEnumerable<string> FixedLengthSlices(string text)
    {
        var s = text.Trim();
        // Scales the character length so a slice is about 380 tokens, with at least 200
        // characters; 2000 ASCII characters (500 tokens) give 1520.
        int maxLen = Math.Max(200, s.Length * TargetTokens / Math.Max(1, EstimateTokens(s)));
        for (int i = 0; i < s.Length; i += maxLen) yield return s.Substring(i, Math.Min(maxLen, s.Length - i));
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.+)$", RegexOptions.Multiline)] private static partial Regex Heading();
    [GeneratedRegex(@"[ \t]+")] private static partial Regex WS();
    /// <summary>
    /// Collapses three or more newlines, with any whitespace between them, to exactly two, while
    /// existing double newlines stay as paragraph breaks.
    /// </summary>
    [GeneratedRegex(@"\n\s*\n\s*\n+")] private static partial Regex BLK();
    [GeneratedRegex(@"(?<=[.!?。！？])\s+")] private static partial Regex SEN();
}
