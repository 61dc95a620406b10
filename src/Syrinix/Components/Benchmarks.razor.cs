/*
 * Renders a fixed benchmark page as a Blazor component by building the render tree by hand from
 * three static tables. BuildRenderTree first works out summary figures from the tables. It then
 * writes three sections in order: a ranked bar list for Text with a headline percentage, a ranked
 * bar list for Real with a headline lead over a baseline entry, and a per-area grid from Detail
 * with three bars per row plus two counts. All text, element names, attribute names and number
 * formats come from UiText, and every bar width goes through Ratio. Only the static arrays are
 * kept between renders.
 */
using System;
using System.Linq;
using Assets;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syrinix.Components;

public class Benchmarks : ComponentBase
{
    /// <summary>
    /// Ours marks the entry drawn with the highlight class and the alternate maker label;
    /// BuildRenderTree takes the first flagged entry with First, so each list needs at least one
    /// flagged entry or rendering throws.
    /// </summary>
    private sealed record BenchmarkEntry(string Name, string Maker, double Score, bool Ours = false);
    /// <summary>
    /// One row of the per-area grid. Ours counts as a win over Ref only when strictly greater, but
    /// counts against Alt when greater or equal.
    /// </summary>
    private sealed record AreaResult(string Name, string Area, double Ours, double Ref, double Alt);

    /// <summary>
    /// Bars here are drawn against a fixed scale of 100, so each score is its own bar width. The
    /// entry named by UiText.su() is the baseline for the headline figure.
    /// </summary>
    private static readonly BenchmarkEntry[] Text =
    [
        new(UiText.st(), UiText.sU(), 94.3, false),
        new(UiText.su(), UiText.sV(), 93.6, false),
        new(UiText.sv(), UiText.sW(), 93.6, false),
        new(UiText.al(), UiText.Bp(), 86.9, true),
    ];

    /// <summary>
    /// Bars here are scaled to 1.15 times the highest score. The entry named by UiText.sw() is the
    /// baseline for the lead figure, and its score divides that figure.
    /// </summary>
    private static readonly BenchmarkEntry[] Real =
    [
        new(UiText.al(), UiText.Bp(), 25, true),
        new(UiText.sw(), UiText.sX(), 20),
        new(UiText.sx(), UiText.sY(), 20),
    ];

    /// <summary>
    /// Rendered in array order, not sorted. Each row's bars are scaled to that row's own maximum,
    /// so bar lengths compare only within a row.
    /// </summary>
    private static readonly AreaResult[] Detail =
    [
        new(UiText.sy(), UiText.sZ(), 61.8, 42.2, 48.2),
        new(UiText.sz(), UiText.TA(), 21.2, 5.6, 5.6),
        new(UiText.Ta(), UiText.sZ(), 16.1, 14.9, 15.1),
        new(UiText.TB(), UiText.Tb(), 51.7, 42.3, 41.8),
        new(UiText.TC(), UiText.Tc(), 59.0, 47.5, 50.9),
        new(UiText.TD(), UiText.Td(), 57.9, 48.2, 41.8),
        new(UiText.TE(), UiText.Te(), 42.9, 37.1, 30.4),
        new(UiText.TF(), UiText.Tf(), 47.4, 29.8, 45.7),
        new(UiText.TG(), UiText.Tg(), 86.9, 89.2, 86.9),
        new(UiText.TH(), UiText.Th(), 27.8, 27.8, 22.1),
        new(UiText.TI(), UiText.Ti(), 52.9, 51.9, 44.0),
    ];

    /// <summary>
    /// Returns ours as a percentage of baseline, formatted with the invariant culture so the
    /// decimal separator in the style value does not follow the user's culture. The 0.001 floor
    /// keeps a zero baseline from dividing by zero. Example: Ratio(25, 28.75) is about 86.96.
    /// </summary>
    private static string Ratio(double ours, double baseline) => (100d * ours / Math.Max(0.001, baseline)).ToString(UiText.Is(),
        System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // First throws InvalidOperationException when nothing matches, so the tables must keep a
        // flagged entry and entries whose names equal the UiText.su() and UiText.sw() values; with
        // duplicate names the earliest match wins.
        var textOurs = Text.First(e => e.Ours);
        var textBaseline = Text.First(e => e.Name == UiText.su());
        // Ties behave differently in the two counts. The row where Ours and Ref are both 27.8 is
        // not a win, which gives 9 of 11 with the current table. The >= test on the next line
        // counts the 86.9 tie with Alt, which gives 11 of 11.
        var areasWon = Detail.Count(a => a.Ours > a.Ref);
        var areasAtLeastAlt = Detail.Count(a => a.Ours >= a.Alt);
        var realOurs = Real.First(e => e.Ours);
        var realBaseline = Real.First(e => e.Name == UiText.sw());
        // Adds 15% headroom. The maximum of 25 gives 28.75, so the top bar fills about 87% and a
        // score of 20 fills about 70%.
        var realScale = Real.Max(e => e.Score) * 1.15;

        // Sequence numbers are literals in source order so Blazor's diff can match frames between
        // renders. The loops reuse the same numbers on each pass, which is how a repeated block is
        // written.
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.sb());
        builder.AddMarkupContent(2, UiText.sC());
        builder.OpenElement(3, UiText.bR());
        builder.AddAttribute(4, UiText.br(), UiText.sc());

        builder.OpenElement(5, UiText.bR());
        builder.AddAttribute(6, UiText.br(), UiText.sD());
        builder.AddMarkupContent(7, UiText.sd());
        builder.OpenElement(8, UiText.bR());
        builder.AddAttribute(9, UiText.br(), UiText.sE());
        builder.OpenElement(10, UiText.bR());
        builder.AddAttribute(11, UiText.br(), UiText.se());
        builder.OpenElement(12, UiText.bR());
        builder.AddAttribute(13, UiText.br(), UiText.sF());
        // With the current table and distinct names, 86.9 against the 93.6 baseline gives about
        // 92.8.
        var textPercent = 100d * textOurs.Score / textBaseline.Score;
        builder.AddContent(14, textPercent.ToString(UiText.Cc()));
        builder.AddMarkupContent(15, UiText.nX());
        builder.CloseElement();
        builder.AddMarkupContent(16, UiText.OS());
        builder.AddMarkupContent(17, UiText.sf());
        builder.CloseElement();
        builder.AddMarkupContent(18, UiText.lz());
        builder.OpenElement(19, UiText.bR());
        builder.AddAttribute(20, UiText.br(), UiText.sG());
        // Highest score first. OrderByDescending is stable, so the two 93.6 entries keep their
        // table order.
        foreach (var entry in Text.OrderByDescending(e => e.Score))
        {
            builder.OpenElement(21, UiText.bR());
            builder.AddAttribute(22, UiText.br(), UiText.sg() + (entry.Ours ? UiText.sH() : UiText.Bp()));
            builder.OpenElement(23, UiText.bw());
            builder.AddAttribute(24, UiText.br(), UiText.sh());
            builder.AddContent(25, entry.Name);
            builder.OpenElement(26, UiText.dA());
            // Concatenation binds tighter than ?:, so Maker is appended only for entries not
            // flagged Ours.
            builder.AddContent(27, entry.Ours ? UiText.si() : UiText.sI() + entry.Maker);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, UiText.mG());
            builder.OpenElement(29, UiText.bw());
            builder.AddAttribute(30, UiText.br(), UiText.sJ());
            builder.OpenElement(31, UiText.sj());
            builder.AddAttribute(32, UiText.bX(), UiText.fA() + Ratio(entry.Score, 100d) + UiText.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, UiText.mG());
            builder.OpenElement(34, UiText.cy());
            builder.AddAttribute(35, UiText.br(), UiText.sK());
            // ToString with only a format uses the current culture, unlike Ratio.
            builder.AddContent(36, entry.Score.ToString(UiText.eg()));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the list and then the wrappers opened with sequences 8 and 5; the elements opened
        // with 0 and 3 stay open until the end.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(37, UiText.Ot());
        builder.OpenElement(38, UiText.bR());
        builder.AddAttribute(39, UiText.br(), UiText.sD());
        builder.AddMarkupContent(40, UiText.sk());
        builder.OpenElement(41, UiText.bR());
        builder.AddAttribute(42, UiText.br(), UiText.sE());
        builder.OpenElement(43, UiText.bR());
        builder.AddAttribute(44, UiText.br(), UiText.se());
        builder.OpenElement(45, UiText.bR());
        builder.AddAttribute(46, UiText.br(), UiText.sF());
        builder.AddContent(47, UiText.Bt());
        // Relative lead over the baseline: (25 - 20) / 20 * 100 gives 25.
        var realLead = 100d * (realOurs.Score - realBaseline.Score) / realBaseline.Score;
        builder.AddContent(48, realLead.ToString(UiText.Cc()));
        builder.AddMarkupContent(49, UiText.nX());
        builder.CloseElement();
        builder.AddMarkupContent(50, UiText.ln());
        builder.OpenElement(51, UiText.bR());
        builder.AddAttribute(52, UiText.br(), UiText.sL());
        builder.AddContent(53, UiText.sl());
        builder.OpenElement(54, UiText.cy());
        builder.AddContent(55, realBaseline.Name);
        builder.CloseElement();
        builder.AddMarkupContent(56, UiText.sM());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, UiText.OS());
        builder.OpenElement(58, UiText.bR());
        builder.AddAttribute(59, UiText.br(), UiText.sG());
        // The two entries scoring 20 keep their table order, because the sort is stable.
        foreach (var entry in Real.OrderByDescending(e => e.Score))
        {
            builder.OpenElement(60, UiText.bR());
            builder.AddAttribute(61, UiText.br(), UiText.sg() + (entry.Ours ? UiText.sH() : UiText.Bp()));
            builder.OpenElement(62, UiText.bw());
            builder.AddAttribute(63, UiText.br(), UiText.sh());
            builder.AddContent(64, entry.Name);
            builder.OpenElement(65, UiText.dA());
            builder.AddContent(66, entry.Ours ? UiText.si() : UiText.sm() + entry.Maker);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, UiText.MO());
            builder.OpenElement(68, UiText.bw());
            builder.AddAttribute(69, UiText.br(), UiText.sJ());
            builder.OpenElement(70, UiText.sj());
            // Scaled against realScale instead of 100, so the widest bar stops short of full
            // width.
            builder.AddAttribute(71, UiText.bX(), UiText.fA() + Ratio(entry.Score, realScale) + UiText.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(72, UiText.MO());
            builder.OpenElement(73, UiText.cy());
            builder.AddAttribute(74, UiText.br(), UiText.sK());
            builder.AddContent(75, entry.Score.ToString(UiText.Cc()));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(76, UiText.Ot());
        builder.OpenElement(77, UiText.bR());
        builder.AddAttribute(78, UiText.br(), UiText.sD());
        builder.OpenElement(79, UiText.bR());
        builder.AddAttribute(80, UiText.br(), UiText.sN());
        builder.OpenElement(81, UiText.bR());
        builder.AddMarkupContent(82, UiText.sn());
        builder.OpenElement(83, UiText.bR());
        builder.AddAttribute(84, UiText.br(), UiText.sO());
        builder.AddContent(85, UiText.so());
        // Both counts use Detail.Length as the denominator, so adding a row changes both
        // fractions.
        builder.AddContent(86, areasWon);
        builder.AddContent(87, UiText.hl());
        builder.AddContent(88, Detail.Length);
        builder.AddContent(89, UiText.sP());
        builder.AddContent(90, areasAtLeastAlt);
        builder.AddContent(91, UiText.hl());
        builder.AddContent(92, Detail.Length);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(93, UiText.lz());
        builder.AddMarkupContent(94, UiText.sp());
        builder.OpenElement(95, UiText.bR());
        builder.AddAttribute(96, UiText.br(), UiText.sQ());
        foreach (var area in Detail)
        {
            // Row maximum, so the largest of the three bars gets 100. In the first row top is
            // 61.8, so Ref 42.2 draws at about 68.3 and Alt 48.2 at about 78.0.
            var top = Math.Max(area.Ours, Math.Max(area.Ref, area.Alt));
            builder.OpenElement(97, UiText.bR());
            builder.AddAttribute(98, UiText.br(), UiText.sq());
            // A second attribute on the same element; Blazor requires every attribute to be added
            // before any child content of the element.
            builder.AddAttribute(99, UiText.bv(), area.Name + UiText.eG() + area.Area);
            builder.OpenElement(100, UiText.bR());
            builder.AddAttribute(101, UiText.br(), UiText.sR());
            builder.AddContent(102, area.Name);
            builder.OpenElement(103, UiText.dA());
            builder.AddContent(104, area.Area);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(105, UiText.mG());
            builder.OpenElement(106, UiText.bR());
            builder.AddAttribute(107, UiText.br(), UiText.sr());
            builder.OpenElement(108, UiText.sj());
            builder.AddAttribute(109, UiText.bX(), UiText.fA() + Ratio(area.Ours, top) + UiText.CD());
            builder.CloseElement();
            builder.OpenElement(110, UiText.cy());
            builder.AddContent(111, area.Ours.ToString(UiText.eg()));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(112, UiText.mG());
            builder.OpenElement(113, UiText.bR());
            builder.AddAttribute(114, UiText.br(), UiText.sS());
            builder.OpenElement(115, UiText.sj());
            builder.AddAttribute(116, UiText.bX(), UiText.fA() + Ratio(area.Ref, top) + UiText.CD());
            builder.CloseElement();
            builder.OpenElement(117, UiText.cy());
            builder.AddContent(118, area.Ref.ToString(UiText.eg()));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(119, UiText.mG());
            builder.OpenElement(120, UiText.bR());
            builder.AddAttribute(121, UiText.br(), UiText.ss());
            builder.OpenElement(122, UiText.sj());
            builder.AddAttribute(123, UiText.bX(), UiText.fA() + Ratio(area.Alt, top) + UiText.CD());
            builder.CloseElement();
            builder.OpenElement(124, UiText.cy());
            builder.AddContent(125, area.Alt.ToString(UiText.eg()));
            builder.CloseElement();
            builder.CloseElement();
            // Closes the row element opened with sequence 97.
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // Closes the element opened with sequence 3, so the two markup blocks that follow go into
        // the outermost element, which is closed last.
        builder.CloseElement();

        builder.AddMarkupContent(126, UiText.lO());
        builder.AddMarkupContent(127, UiText.sT());
        builder.CloseElement();
    }
}
