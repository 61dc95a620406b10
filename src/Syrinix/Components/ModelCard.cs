/*
 * Renders a model's card straight into the Blazor render tree, using numbered frames instead of
 * markup. BuildRenderTree picks a layout from Secondary. Either it hands off to BuildSecondary for
 * the compact card and returns, or it builds the full card inline. Both layouts read every value
 * through M, the Info of the required Pack. They share helpers for icons, rating marks, the
 * optional status pill and the optional child block; each helper takes a starting sequence number
 * and uses a fixed run of numbers after it. Only the full card calls SpeedRows and Pct, which draw
 * comparison bars scaled to this model's own peak speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syrinix.Services;
using Assets;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syrinix.Components;

/// <summary>A model shown as a card: header (badge, optional status pill, name and summary),
/// speed and quality tiles, and size, memory and context facts. A secondary model gets a
/// compact layout; a full card also compares its speed with reference rows.</summary>
public class ModelCard : ComponentBase
{
    /// <summary>The model to describe: its metadata and total size.</summary>
    [Parameter, EditorRequired] public ModelPack Pack { get; set; } = null!;

    /// <summary>Marks the card as the current model.</summary>
    [Parameter]
    public bool Current { get; set; }

    /// <summary>Renders the compact layout used for a secondary model.</summary>
    [Parameter]
    public bool Secondary { get; set; }

    /// <summary>
    /// Optional status text shown as a pill beside the badge. Leave null or empty for no pill.
    /// </summary>
    [Parameter]
    public string? State { get; set; }

    /// <summary>
    /// Classes added to the <see cref="State"/> pill.
    /// </summary>
    [Parameter]
    public string StateClass { get; set; } = UiText.Blank;

    /// <summary>Optional markup rendered at the bottom of the card.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Re-reads Pack.Info on every access, so Pack must be set before the first render. Nothing is
    /// cached here, so a new Pack shows on the next render.
    /// </summary>
    private ModelInfo M => Pack.Info;

    /// <summary>The speed comparison rows: the reference, cloud and typical speeds ordered
    /// by speed, followed by this model's peak speed.</summary>
    private IEnumerable<(string Model, string Setup, int Speed, string Mark)> SpeedRows()
    {
        // Only reference rows go into this list, so sorting by speed never moves this model's own
        // row. That row is appended after the sort and always comes last.
        var refRows = new List<(string Model, string Setup, int Speed, string Mark)>();
        // The reference row averages only the entries whose Task differs from UiText.Single, then
        // rounds the mean. For example, speeds 40, 10 (single) and 21 give a mean of 30.5, which
        // Math.Round takes to 30 by its default to-even rounding. If every entry is single,
        // Average throws on the empty sequence.
        if (M.ReferenceSpeeds.Length > 0)
            refRows.Add((M.ReferenceModel, UiText.Benchmarked, (int)Math.Round(
                M.ReferenceSpeeds.Where(s => s.Task != UiText.Single).Average(s => (double)s.TokensPerSecond)), UiText.Reference));
        // A cloud row is added only when the cloud speed is positive.
        if (M.CloudSpeed > 0)
            refRows.Add((M.CloudModel, UiText.Cloud, M.CloudSpeed, UiText.CloudMark));
        // The typical row is always added. It falls back to UiText.Benchmarked as its label when
        // BaseModel is empty. The only caller asks for rows just when LlamaTypicalSpeed is
        // positive.
        refRows.Add((M.BaseModel.Length > 0 ? M.BaseModel : UiText.Benchmarked,
            UiText.Benchmarked, M.LlamaTypicalSpeed, UiText.Typical));
        // OrderBy is stable, so rows with equal speeds keep the order they were added in. For
        // example, typical 20, reference 30 and a peak of 80 come out as typical, reference, then
        // this model.
        return refRows.OrderBy(r => r.Speed)
            .Append((M.Name, UiText.Measured, M.PeakSpeed, UiText.This));
    }

    /// <summary>A speed <c>part</c>/<c>whole</c> percentage, for the bar width.</summary>
    private static string Pct(double part, double whole) =>
        (100 * part / Math.Max(1, whole)).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Adds an icon component with its name and size.</summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        // Uses three sequence numbers, sequence through sequence + 2, so callers leave a gap of
        // three after the number they pass, as with 97 followed by 100.
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, UiText.IconNameParameter(), name);
        builder.AddComponentParameter(sequence + 2, UiText.IconSizeParameter(), size);
        builder.CloseComponent();
    }

    /// <summary>Adds the five rating marks, filled up to the model's intelligence.</summary>
    private void AddStars(RenderTreeBuilder builder, int sequence)
    {
        // Every star reuses the same two sequence numbers, as repeated frames of one loop body, so
        // callers skip two. Intelligence 3 fills stars 1 to 3 and gives 4 and 5 the blank class.
        // Zero or less fills none, and anything above five fills all five.
        for (var star = 1; star <= 5; star++)
        {
            builder.OpenElement(sequence, UiText.MarkTag);
            builder.AddAttribute(sequence + 1, UiText.ClassAttribute(), star <= M.Intelligence ? UiText.FilledStarClass : UiText.Blank);
            builder.CloseElement();
        }
    }

    /// <summary>Adds the status pill when a state is set.</summary>
    private void AddStatePill(RenderTreeBuilder builder, int sequence)
    {
        // A null or empty State emits nothing, but callers still reserve the four numbers from
        // sequence to sequence + 3. The pill's class is UiText.PillClass followed directly by
        // StateClass.
        var state = State;
        if (string.IsNullOrEmpty(state))
            return;
        builder.OpenElement(sequence, UiText.InlineTag);
        builder.AddAttribute(sequence + 1, UiText.ClassAttribute(), UiText.PillClass + StateClass);
        builder.AddMarkupContent(sequence + 2, UiText.StatePillMarkup);
        builder.AddContent(sequence + 3, State);
        builder.CloseElement();
    }

    /// <summary>Adds the child content block when present.</summary>
    private void AddChildContent(RenderTreeBuilder builder, int sequence)
    {
        // With no ChildContent nothing is emitted. Otherwise the fragment renders inside a wrapper
        // placed just before the card's outer element closes, using three sequence numbers.
        if (ChildContent == null)
            return;
        builder.OpenElement(sequence, UiText.BlockTag);
        builder.AddAttribute(sequence + 1, UiText.ClassAttribute(), UiText.ChildContentClass);
        builder.AddContent(sequence + 2, ChildContent);
        builder.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The compact layout numbers its frames from 0 to 88 and the full one from 91 to 270. The
        // two trees therefore never share sequence numbers when Secondary changes between renders.
        if (Secondary)
        {
            BuildSecondary(builder);
            return;
        }

        builder.OpenElement(91, UiText.BlockTag);
        // The outer class is plain concatenation: the card class, the featured class or blank, a
        // separator, then the current-card class or blank.
        builder.AddAttribute(92, UiText.ClassAttribute(), UiText.CardClass + (M.Featured ? UiText.FeaturedClass : UiText.Blank)
            + UiText.ClassSeparator + (Current ? UiText.CurrentCardClass : UiText.Blank));

        // Header: tagline, badge and status pill.
        builder.OpenElement(93, UiText.BlockTag);
        builder.AddAttribute(94, UiText.ClassAttribute(), UiText.BadgeAreaClass);
        // A tagline shows only on a featured model whose tagline text is non-empty.
        if (M.Featured && M.Tagline.Length > 0)
        {
            builder.OpenElement(95, UiText.InlineTag);
            builder.AddAttribute(96, UiText.ClassAttribute(), UiText.TaglineClass);
            AddIcon(builder, 97, UiText.TaglineIcon, 13);
            builder.AddContent(100, M.Tagline);
            builder.CloseElement();
        }
        // Only a badge equal to UiText.SpecialBadge switches both the pill class and the icon. Any
        // other badge text gets the standard class and the intelligence icon.
        var special = M.Badge == UiText.SpecialBadge;
        builder.OpenElement(101, UiText.InlineTag);
        builder.AddAttribute(102, UiText.ClassAttribute(), UiText.PillClass + (special ? UiText.SpecialBadgeClass : UiText.StandardBadgeClass));
        AddIcon(builder, 103, special ? UiText.SpecialBadgeIcon : UiText.IntelligenceIcon, 13);
        builder.AddContent(106, M.Badge);
        builder.CloseElement();
        builder.AddMarkupContent(107, UiText.BadgeMarkup);
        // The status pill takes 108 to 111, which is why the next frame is 112.
        AddStatePill(builder, 108);
        builder.CloseElement();
        builder.AddMarkupContent(112, UiText.SectionSeparator);

        builder.OpenElement(113, UiText.BlockTag);
        builder.AddAttribute(114, UiText.ClassAttribute(), UiText.BodyClass);

        // Description: summary, highlights, best-for list and prompt speed.
        builder.OpenElement(115, UiText.BlockTag);
        builder.AddAttribute(116, UiText.ClassAttribute(), UiText.DescriptionClass);
        builder.OpenElement(117, UiText.SummaryTag);
        builder.AddAttribute(118, UiText.ClassAttribute(), UiText.SummaryClass);
        builder.AddContent(119, M.Summary);
        builder.CloseElement();
        // The highlights wrapper is left out entirely when there are none. The best-for list below
        // is always emitted, even when BestFor is empty.
        if (M.Highlights.Length != 0)
        {
            builder.OpenElement(120, UiText.BlockTag);
            builder.AddAttribute(121, UiText.ClassAttribute(), UiText.HighlightsClass);
            foreach (var highlight in M.Highlights)
            {
                builder.OpenElement(122, UiText.InlineTag);
                builder.AddContent(123, highlight);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(124, UiText.ListTag);
        builder.AddAttribute(125, UiText.ClassAttribute(), UiText.BestForClass);
        foreach (var use in M.BestFor)
        {
            builder.OpenElement(126, UiText.ListItemTag);
            // The icon is built inline here rather than through AddIcon because it also sets a
            // stroke width, which AddIcon does not take.
            builder.OpenComponent<Icon>(127);
            builder.AddComponentParameter(128, UiText.IconNameParameter(), UiText.BestForIcon);
            builder.AddComponentParameter(129, UiText.IconSizeParameter(), 14);
            builder.AddComponentParameter(130, UiText.IconStrokeParameter, 2.6);
            builder.CloseComponent();
            builder.AddContent(131, use);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The prompt speed block appears only when the prompt speed is positive.
        if (M.PromptSpeed > 0)
        {
            builder.OpenElement(132, UiText.BlockTag);
            builder.AddAttribute(133, UiText.ClassAttribute(), UiText.PromptSpeedClass);
            builder.AddAttribute(134, UiText.TitleAttribute, UiText.PromptSpeedTitle);
            builder.OpenElement(135, UiText.BlockTag);
            builder.AddAttribute(136, UiText.ClassAttribute(), UiText.PromptValueClass);
            builder.AddContent(137, UiText.ValuePrefix);
            builder.AddContent(138, M.PromptSpeed.ToString(UiText.WholeNumberFormat));
            builder.AddMarkupContent(139, UiText.PromptUnitMarkup);
            builder.CloseElement();
            builder.AddMarkupContent(140, UiText.LineSeparator);
            builder.OpenElement(141, UiText.BlockTag);
            builder.AddAttribute(142, UiText.ClassAttribute(), UiText.PromptCompareClass);
            builder.AddMarkupContent(143, UiText.PromptCompareMarkup);
            // The ratio text is left blank when the reference prompt speed is zero or less, so the
            // division never runs on zero. For example, 600 against 200 gives 3, formatted with
            // UiText.DecimalFormat.
            builder.AddContent(144, M.LlamaPromptSpeed <= 0
                ? UiText.Blank
                : UiText.RatioPrefix + ((double)M.PromptSpeed / M.LlamaPromptSpeed).ToString(UiText.DecimalFormat) + UiText.PromptRatioSuffix);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(145, UiText.TileSeparator);

        // Stats: peak speed, speedup and comparison rows, intelligence.
        builder.OpenElement(146, UiText.BlockTag);
        builder.AddAttribute(147, UiText.ClassAttribute(), UiText.StatsClass);
        builder.OpenElement(148, UiText.BlockTag);
        builder.AddAttribute(149, UiText.ClassAttribute(), UiText.StatTileClass);
        builder.OpenElement(150, UiText.BlockTag);
        builder.AddAttribute(151, UiText.ClassAttribute(), UiText.StatLabelClass);
        AddIcon(builder, 152, UiText.SpeedIcon, 14);
        builder.AddContent(155, UiText.SpeedLabel);
        builder.CloseElement();
        builder.AddMarkupContent(156, UiText.RowSeparator);
        builder.OpenElement(157, UiText.BlockTag);
        builder.AddAttribute(158, UiText.ClassAttribute(), UiText.SpeedValueClass);
        builder.AddContent(159, M.PeakSpeed.ToString(UiText.WholeNumberFormat));
        builder.OpenElement(160, UiText.NoteTag);
        builder.AddContent(161, UiText.StreamNoteText);
        string streams;
        // The stream note shows the last entry of StreamSpeeds. The empty case is handled first
        // because indexing [^1] on an empty array throws.
        if (M.StreamSpeeds.Length == 0)
        {
            streams = UiText.Blank;
        }
        else
        {
            var widest = M.StreamSpeeds[^1];
            streams = UiText.RatioPrefix + widest.TokensPerSecond.ToString(UiText.WholeNumberFormat)
                + UiText.StreamsSeparator + widest.Streams + UiText.StreamsSuffix;
        }
        builder.AddContent(162, streams);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The speedup headline, its detail line and the comparison rows all need a positive
        // typical speed. That also means the typical row, which SpeedRows adds unconditionally,
        // always has a real value.
        if (M.LlamaTypicalSpeed > 0)
        {
            builder.OpenElement(163, UiText.BlockTag);
            builder.AddAttribute(164, UiText.ClassAttribute(), UiText.SpeedupClass);
            builder.AddAttribute(165, UiText.TitleAttribute, M.BaseModel + UiText.SpeedupTitleSuffix);
            builder.OpenElement(166, UiText.BlockTag);
            builder.AddAttribute(167, UiText.ClassAttribute(), UiText.SpeedupHeadlineClass);
            builder.AddMarkupContent(168, UiText.SpeedupPrefixMarkup);
            builder.AddContent(169, M.PeakSpeedup.ToString(UiText.DecimalFormat));
            builder.AddMarkupContent(170, UiText.SpeedupSuffixMarkup);
            builder.CloseElement();
            builder.AddMarkupContent(171, UiText.LineSeparator);
            builder.OpenElement(172, UiText.BlockTag);
            builder.AddAttribute(173, UiText.ClassAttribute(), UiText.SpeedupDetailClass);
            builder.OpenElement(174, UiText.EmphasisTag);
            builder.AddContent(175, UiText.BaseModelPrefix);
            // An empty BaseModel falls back to UiText.BaseModelFallback in this line. The tooltip
            // above, by contrast, concatenates BaseModel as it is.
            builder.AddContent(176, M.BaseModel.Length > 0 ? M.BaseModel : UiText.BaseModelFallback);
            builder.CloseElement();
            builder.AddMarkupContent(177, UiText.VersusMarkup);
            builder.AddContent(178, M.PeakSpeed.ToString(UiText.WholeNumberFormat));
            builder.AddContent(179, UiText.SpeedCompareSeparator);
            builder.AddContent(180, M.LlamaTypicalSpeed);
            builder.AddMarkupContent(181, UiText.SpeedCompareSuffix);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(182, UiText.RowSeparator);

            builder.OpenElement(183, UiText.BlockTag);
            builder.AddAttribute(184, UiText.ClassAttribute(), UiText.SpeedRowsClass);
            builder.AddAttribute(185, UiText.TitleAttribute, UiText.SpeedRowsTitlePrefix + M.CloudModel + UiText.SpeedRowsTitleSuffix);
            // Each row reuses the sequence numbers 186 to 202, because the loop body is one
            // position in the tree.
            foreach (var (model, setup, speed, mark) in SpeedRows())
            {
                builder.OpenElement(186, UiText.InlineTag);
                builder.AddAttribute(187, UiText.ClassAttribute(), UiText.SpeedRowLabelClass);
                builder.AddContent(188, model);
                builder.OpenElement(189, UiText.NoteTag);
                builder.AddContent(190, setup);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(191, UiText.BarSeparator);
                builder.OpenElement(192, UiText.BlockTag);
                builder.AddAttribute(193, UiText.ClassAttribute(), UiText.BarTrackClass);
                builder.OpenElement(194, UiText.MarkTag);
                builder.AddAttribute(195, UiText.ClassAttribute(), mark);
                // Bar widths are relative to this model's peak. Its own row fills the track when
                // the peak is at least one, and faster reference rows get widths above 100
                // percent.
                builder.AddAttribute(196, UiText.StyleAttribute, UiText.WidthStylePrefix + Pct(speed, M.PeakSpeed) + UiText.WidthStyleSuffix);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(197, UiText.BarSeparator);
                // The appended row is recognised by its mark, UiText.This. It gets that class and
                // drops the value prefix that the other rows show before their speed.
                var isThis = mark == UiText.This;
                builder.OpenElement(198, UiText.EmphasisTag);
                builder.AddAttribute(199, UiText.ClassAttribute(), isThis ? UiText.This : UiText.Blank);
                builder.AddContent(200, isThis ? UiText.Blank : UiText.ValuePrefix);
                builder.AddContent(201, speed);
                builder.AddContent(202, UiText.SpeedUnit);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(203, UiText.BlockTag);
        builder.AddAttribute(204, UiText.ClassAttribute(), UiText.StatTileClass);
        builder.OpenElement(205, UiText.BlockTag);
        builder.AddAttribute(206, UiText.ClassAttribute(), UiText.StatLabelClass);
        AddIcon(builder, 207, UiText.IntelligenceIcon, 14);
        builder.AddContent(210, UiText.IntelligenceLabel);
        builder.CloseElement();
        builder.AddMarkupContent(211, UiText.RowSeparator);
        builder.OpenElement(212, UiText.BlockTag);
        builder.AddAttribute(213, UiText.ClassAttribute(), UiText.StarsClass);
        // AddStars uses 214 and 215, so the next frame starts at 216.
        AddStars(builder, 214);
        builder.OpenElement(216, UiText.InlineTag);
        builder.AddAttribute(217, UiText.ClassAttribute(), UiText.IntelligenceNoteClass);
        builder.AddContent(218, M.IntelligenceNote);
        builder.CloseElement();
        // These four closes end, in order, the stars block, the intelligence tile, the stats block
        // and the body. The separator after them therefore sits between the body and the facts.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(219, UiText.SectionSeparator);

        // Facts: size, memory, context and quantisation.
        builder.OpenElement(220, UiText.BlockTag);
        builder.AddAttribute(221, UiText.ClassAttribute(), UiText.FactsClass);
        builder.OpenElement(222, UiText.InlineTag);
        AddIcon(builder, 223, UiText.SizeIcon, 13);
        // Size is shown in decimal gigabytes: 4,500,000,000 bytes gives 4.5 before formatting with
        // UiText.DecimalFormat.
        builder.AddContent(226, (Pack.TotalBytes / 1e9).ToString(UiText.DecimalFormat));
        builder.AddContent(227, UiText.SizeUnit);
        builder.CloseElement();
        // When ContextOnDemand is set, the fixed VRAM figure is shown with its own title and unit.
        // Otherwise EstVramGb for DefaultContext is shown. Both are formatted with no decimals.
        if (M.ContextOnDemand)
        {
            builder.OpenElement(228, UiText.InlineTag);
            builder.AddAttribute(229, UiText.TitleAttribute, UiText.OnDemandTitle);
            AddIcon(builder, 230, UiText.MemoryIcon, 13);
            builder.AddContent(233, UiText.ValuePrefix);
            builder.AddContent(234, M.VramFixedGb.ToString("0"));
            builder.AddContent(235, UiText.FixedVramUnit);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(236, UiText.InlineTag);
            AddIcon(builder, 237, UiText.MemoryIcon, 13);
            builder.AddContent(240, UiText.ValuePrefix);
            builder.AddContent(241, M.EstVramGb(M.DefaultContext).ToString("0"));
            builder.AddContent(242, UiText.VramUnit);
            builder.CloseElement();
        }
        builder.OpenElement(243, UiText.InlineTag);
        AddIcon(builder, 244, UiText.CapacityIcon, 13);
        builder.AddContent(247, UiText.ContextPrefix);
        // Max throws on an empty Contexts, so at least one context is required. Integer division
        // by 1024 truncates: 131072 gives 128, and 100000 gives 97.
        builder.AddContent(248, M.Contexts.Max() / 1024);
        builder.AddContent(249, UiText.ContextUnit);
        builder.CloseElement();
        builder.AddMarkupContent(250, UiText.TileSeparator);
        builder.OpenElement(251, UiText.InlineTag);
        builder.AddAttribute(252, UiText.TitleAttribute, UiText.ExtraFactTitle);
        AddIcon(builder, 253, UiText.ExtraFactIcon, 13);
        builder.AddContent(256, UiText.ExtraFactLabel);
        builder.CloseElement();
        // The system RAM and quantisation facts appear only on the full card, and only when the
        // RAM figure is positive or the quant text is non-empty.
        if (M.SystemRamGb > 0)
        {
            builder.OpenElement(257, UiText.InlineTag);
            builder.AddAttribute(258, UiText.TitleAttribute, UiText.SystemRamTitle);
            AddIcon(builder, 259, UiText.CapacityIcon, 13);
            builder.AddContent(262, UiText.ValuePrefix);
            builder.AddContent(263, M.SystemRamGb);
            builder.AddContent(264, UiText.SystemRamUnit);
            builder.CloseElement();
        }
        if (M.Quant.Length > 0)
        {
            builder.OpenElement(265, UiText.InlineTag);
            AddIcon(builder, 266, UiText.QuantIcon, 13);
            builder.AddContent(269, M.Quant);
            builder.CloseElement();
        }
        builder.CloseElement();
        AddChildContent(builder, 270);
        // Closes the outer card element after the child content, so that content sits inside the
        // card.
        builder.CloseElement();
    }

    /// <summary>The compact card for a secondary model.</summary>
    private void BuildSecondary(RenderTreeBuilder builder)
    {
        // The compact card always uses the special badge icon and its own badge class, whatever
        // the badge text. It adds a name heading and, when non-empty, the architecture. It has no
        // tagline, prompt speed, speedup or comparison rows.
        builder.OpenElement(0, UiText.BlockTag);
        builder.AddAttribute(1, UiText.ClassAttribute(), UiText.SecondaryCardClass + (Current ? UiText.CurrentCardClass : UiText.Blank));
        builder.OpenElement(2, UiText.BlockTag);
        builder.AddAttribute(3, UiText.ClassAttribute(), UiText.SecondaryHeaderClass);

        // Badge, status pill, name, architecture and summary.
        builder.OpenElement(4, UiText.BlockTag);
        builder.AddAttribute(5, UiText.ClassAttribute(), UiText.SecondaryBadgeWrapClass);
        builder.OpenElement(6, UiText.BlockTag);
        builder.AddAttribute(7, UiText.ClassAttribute(), UiText.BadgeAreaClass);
        builder.OpenElement(8, UiText.InlineTag);
        builder.AddAttribute(9, UiText.ClassAttribute(), UiText.SecondaryBadgeClass);
        AddIcon(builder, 10, UiText.SpecialBadgeIcon, 13);
        builder.AddContent(13, M.Badge);
        builder.CloseElement();
        // The status pill takes 14 to 17, so the next frame is 18.
        AddStatePill(builder, 14);
        builder.CloseElement();
        builder.AddMarkupContent(18, UiText.InnerSeparator);
        builder.OpenElement(19, UiText.NameTag);
        builder.AddContent(20, M.Name);
        builder.CloseElement();
        if (M.Architecture.Length > 0)
        {
            builder.OpenElement(21, UiText.BlockTag);
            builder.AddAttribute(22, UiText.ClassAttribute(), UiText.ArchitectureClass);
            builder.AddContent(23, M.Architecture);
            builder.CloseElement();
        }
        builder.OpenElement(24, UiText.SummaryTag);
        builder.AddAttribute(25, UiText.ClassAttribute(), UiText.SummaryClass);
        builder.AddContent(26, M.Summary);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, UiText.TileSeparator);

        // Peak speed and intelligence.
        builder.OpenElement(28, UiText.BlockTag);
        builder.AddAttribute(29, UiText.ClassAttribute(), UiText.SecondaryStatsClass);
        builder.OpenElement(30, UiText.BlockTag);
        builder.AddAttribute(31, UiText.ClassAttribute(), UiText.StatLabelClass);
        AddIcon(builder, 32, UiText.SpeedIcon, 14);
        builder.AddContent(35, UiText.SpeedLabel);
        builder.CloseElement();
        builder.AddMarkupContent(36, UiText.InnerSeparator);
        builder.OpenElement(37, UiText.BlockTag);
        builder.AddAttribute(38, UiText.ClassAttribute(), UiText.SpeedValueClass);
        builder.AddContent(39, M.PeakSpeed.ToString(UiText.WholeNumberFormat));
        builder.AddMarkupContent(40, UiText.SpeedUnitMarkup);
        builder.CloseElement();
        builder.AddMarkupContent(41, UiText.InnerSeparator);
        builder.OpenElement(42, UiText.BlockTag);
        builder.AddAttribute(43, UiText.ClassAttribute(), UiText.StatLabelClass);
        AddIcon(builder, 44, UiText.IntelligenceIcon, 14);
        builder.AddContent(47, UiText.IntelligenceLabel);
        builder.CloseElement();
        builder.AddMarkupContent(48, UiText.InnerSeparator);
        builder.OpenElement(49, UiText.BlockTag);
        builder.AddAttribute(50, UiText.ClassAttribute(), UiText.StarsClass);
        // AddStars uses 51 and 52, so the next frame starts at 53.
        AddStars(builder, 51);
        builder.OpenElement(53, UiText.InlineTag);
        builder.AddAttribute(54, UiText.ClassAttribute(), UiText.IntelligenceNoteClass);
        builder.AddContent(55, M.IntelligenceNote);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Closes the stats block and then the header opened near the top of this layout.
        builder.CloseElement();
        builder.AddMarkupContent(56, UiText.SectionSeparator);

        // Facts: size, memory and context.
        builder.OpenElement(57, UiText.BlockTag);
        builder.AddAttribute(58, UiText.ClassAttribute(), UiText.FactsClass);
        builder.OpenElement(59, UiText.InlineTag);
        AddIcon(builder, 60, UiText.SizeIcon, 13);
        builder.AddContent(63, (Pack.TotalBytes / 1e9).ToString(UiText.DecimalFormat));
        builder.AddContent(64, UiText.SizeUnit);
        builder.CloseElement();
        builder.AddMarkupContent(65, UiText.TileSeparator);
        builder.OpenElement(66, UiText.InlineTag);
        AddIcon(builder, 67, UiText.MemoryIcon, 13);
        builder.AddContent(70, UiText.ValuePrefix);
        // Unlike the full card, the memory fact here is always the estimate for DefaultContext,
        // even when ContextOnDemand is set.
        builder.AddContent(71, M.EstVramGb(M.DefaultContext).ToString("0"));
        builder.AddContent(72, UiText.VramUnit);
        builder.CloseElement();
        builder.AddMarkupContent(73, UiText.TileSeparator);
        builder.OpenElement(74, UiText.InlineTag);
        AddIcon(builder, 75, UiText.CapacityIcon, 13);
        builder.AddContent(78, UiText.ContextPrefix);
        // As on the full card, Max needs at least one context, and the division truncates to whole
        // units of 1024.
        builder.AddContent(79, M.Contexts.Max() / 1024);
        builder.AddContent(80, UiText.ContextUnit);
        builder.CloseElement();
        builder.AddMarkupContent(81, UiText.TileSeparator);
        builder.OpenElement(82, UiText.InlineTag);
        builder.AddAttribute(83, UiText.TitleAttribute, UiText.ExtraFactTitle);
        AddIcon(builder, 84, UiText.ExtraFactIcon, 13);
        builder.AddContent(87, UiText.ExtraFactLabel);
        builder.CloseElement();
        builder.CloseElement();
        // The child content takes 88 to 90, the last numbers of this layout, just below the full
        // card's range that starts at 91.
        AddChildContent(builder, 88);
        builder.CloseElement();
    }
}
