using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;

namespace Syrinix.Tests;

public class ChunkerTests
{
    [Fact]
    public void LongTextIsSplitIntoChunksUnderTheLimitWithHeadings()
    {
        var para = string.Join(" ", Enumerable.Repeat("word", 60)) + ".";
        var text = "# Intro\n\n" + string.Join("\n\n", Enumerable.Repeat(para, 20)) + "\n\n## Later\n\n" + para;
        var chunks = Chunker.Split([new Section(text, "p. 1")]);

        Assert.True(chunks.Count > 2);
        Assert.All(chunks, c => Assert.True(Chunker.EstimateTokens(c.Text) <= Chunker.MaxTokens));
        Assert.All(chunks, c => Assert.Equal("p. 1", c.Location));
        Assert.Equal("Intro", chunks[0].Heading);
        Assert.Equal("Later", chunks[^1].Heading);
    }

    [Fact]
    public void ANewChunkRepeatsTheLastParagraphsAsOverlap()
    {
        var paras = Enumerable.Range(0, 30).Select(i => $"Paragraph {i} " + string.Join(" ", Enumerable.Repeat("text", 40))).ToList();
        var chunks = Chunker.Split([new Section(string.Join("\n\n", paras))]);
        var lastOfFirst = chunks[0].Text.Split('\n')[^1];
        Assert.StartsWith(lastOfFirst, chunks[1].Text);
    }

    [Fact]
    public void AParagraphWithoutBreaksIsCutIntoSlices()
    {
        var chunks = Chunker.Split([new Section(new string('x', 10000))]);
        Assert.True(chunks.Count > 1);
        Assert.All(chunks, c => Assert.True(Chunker.EstimateTokens(c.Text) <= Chunker.MaxTokens));
    }

    [Fact]
    public void TokensAreEstimatedPerScript()
    {
        Assert.Equal(20, Chunker.EstimateTokens(new string('a', 40) + new string('中', 14)));
    }
}

public class TextDiffTests
{
    [Fact]
    public void AWordDiffRebuildsBothTextsAndCountsWords()
    {
        const string a = "The quick brown fox jumps over the dog.";
        const string b = "The quick red fox jumps over the lazy dog.";
        var diff = TextDiff.Diff(a, b);

        Assert.Equal(a, string.Concat(diff.Where(d => d.Op != TextDiff.Op.Added).Select(d => d.Text)));
        Assert.Equal(b, string.Concat(diff.Where(d => d.Op != TextDiff.Op.Removed).Select(d => d.Text)));
        Assert.Equal((2, 1), TextDiff.Count(diff));
        Assert.Contains(diff, d => d.Op == TextDiff.Op.Removed && d.Text.Trim() == "brown");
    }

    [Fact]
    public void HtmlMarksChangesAndEscapesText()
    {
        var html = TextDiff.Html(TextDiff.Diff("a <b> c", "a <b> d"));
        Assert.DoesNotContain("<b>", html);
        Assert.Contains("&lt;b&gt;", html);
    }
}

public class MarkdownRendererTests
{
    [Fact]
    public void MarkdownBecomesHtmlWithMathAsCodeAndRawHtmlDisabled()
    {
        var html = new MarkdownRenderer().Render("# Title\n\nPrice $5 and \\(x^2\\)\n\n`\\(kept\\)`\n\n<script>x</script>");
        Assert.Contains("<h1", html);
        Assert.Contains("Title</h1>", html);
        Assert.Contains("<code>x^2</code>", html);
        Assert.Contains("$5", html);
        Assert.Contains("<code>\\(kept\\)</code>", html);
        Assert.DoesNotContain("<script>", html);
    }
}
