/*
 * Renders one Suggestion as a Blazor component: an optional items run as a filterable, sortable
 * table with highlighted picks, then each analyst run with its question, collapsible steps,
 * tables, charts, status, markdown answer and error, then a follow-up input. Everything visible is
 * recomputed from S on each render. Only the follow-up text and the set of expanded steps live on
 * the component. Sort column, direction and filter are written onto the ItemsRun object itself, so
 * the next render's run.View() call sees them. Event callbacks created with this as receiver
 * re-render the component after they run, so toggles and sorts take effect without an explicit
 * StateHasChanged.
 */
using Syrinix.Services.Anywhere;
using Assets;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Syrinix.Components;

/// <summary>
/// No lifecycle overrides exist, so nothing is cached between renders except _question and
/// _openSteps. Changes inside S appear only when this component re-renders.
/// </summary>
public class CopilotData : ComponentBase
{
    /// <summary>
    /// Read on every render through S.Items, S.Runs and S.Status. The default! initializer means a
    /// missing value fails at the first render rather than being handled.
    /// </summary>
    [Parameter, EditorRequired] public Suggestion S { get; set; } = default!;
    /// <summary>
    /// Used only for the placeholder shown while there are no runs. A null Ctx, Deep or ProfileTask
    /// falls through to UiText.UT().
    /// </summary>
    [Parameter] public ScreenContext? Ctx { get; set; }

    /// <summary>
    /// Follow-up text bound to the input on each keystroke. SendSameAsync trims it and clears it.
    /// </summary>
    string _question = "";
    /// <summary>
    /// Expanded steps, keyed by the step objects. An entry is added or removed only by clicking a
    /// step header. It survives re-renders as long as the run keeps the same step instances.
    /// </summary>
    readonly HashSet<AnalystStep> _openSteps = new();
    [Inject] AnywhereController Any { get; set; } = default!;

    /// <summary>
    /// Shared by the Enter key and the send button. Whitespace-only text such as "   " trims to
    /// length 0 and sends nothing.
    /// </summary>
    async Task SendSameAsync()
    {
        string q = _question.Trim();
        if (q.Length == 0) return;
        // Cleared before the await so the next render shows an empty box. A second Enter during
        // the call then finds an empty string and returns early.
        _question = "";
        await Any.AnalyzeSuggestionAsync(S, q);
    }
    /// <summary>
    /// Only Key is checked, so Enter held with any modifier also sends.
    /// </summary>
    async Task OnRerunKey(KeyboardEventArgs k) { if (k.Key == "Enter") await SendSameAsync(); }

    /// <summary>
    /// Emits up to three blocks in a fixed order: the items run, the container of analyst runs, and
    /// the follow-up row. Each block depends only on S's current state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var __items = S.Items;
        // The items run comes first, above any analyst runs.
        if (__items is not null) __builder.AddContent(0, RenderItems(__items));
        // The container also appears when there are no runs and no items run. This leaves room for
        // the placeholder below.
        if (S.Runs.Count > 0 || S.Items is null)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "copilot");
            // A run's question is shown only when it needs telling apart. For example, one run
            // with no items run gives false, while two runs, or one run plus an items run, give
            // true.
            foreach (var x in S.Runs) __builder.AddContent(3, RenderRun(x, S.Runs.Count > 1 || S.Items is not null));
            // The placeholder shows only when no run exists yet and S.Status equals UiText.BM().
            if (S.Runs.Count == 0 && S.Status == UiText.BM())
            {
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "cop-run");
                __builder.AddMarkupContent(6, "<img class=\"cop-logo\" src=\"copilot.png\" alt=\"\" />");
                __builder.OpenElement(7, "span");
                // A profile task that exists and has not completed picks text built around
                // Ctx.Deep.FileName. A completed task, or any null along the chain, picks
                // UiText.UT().
                __builder.AddContent(8, Ctx?.Deep?.ProfileTask is { IsCompleted: false } ? UiText.Ut() + Ctx.Deep.FileName + UiText.Gu() : UiText.UT());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // && binds tighter than ||. The row therefore shows when the status differs from
        // UiText.BM(), or when at least one run exists and every run has finished. With status BM
        // and no runs it stays hidden.
        if (S.Status != UiText.BM() || S.Runs.Count > 0 && S.Runs.All(r => r.Finished))
        {
            // Follow-up also requires either no items run, or an items run that has finished with
            // status "needs-input".
            if (S.Items is null || (S.Items.Finished && S.Items.Status == "needs-input"))
            {
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "copilot-follow");
                __builder.OpenComponent<Icon>(11);
                __builder.AddComponentParameter(12, UiText.bY(), (object?)(UiText.LT()));
                __builder.AddComponentParameter(13, "Size", (object?)((int)(15)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(14, UiText.Cd());
                __builder.OpenElement(15, "input");
                __builder.AddAttribute(16, "class", UiText.cV());
                __builder.AddAttribute(17, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, OnRerunKey));
                __builder.AddAttribute(18, UiText.dv(), UiText.Uu());
                // Without an items run this attribute gets a fixed text. With one, it is built
                // from the item count and ItemType, e.g. 12 items of type X give UiText.Uv() +
                // "12" + UiText.bJ() + "X" + UiText.UW().
                __builder.AddAttribute(19, UiText.du(), S.Items is null
                    ? UiText.UV()
                    : $"{UiText.Uv()}{S.Items.Items.Count}{UiText.bJ()}{S.Items.ItemType}{UiText.UW()}");
                // Typing is blocked while any run is unfinished. This also blocks the Enter path,
                // which has no running check of its own.
                __builder.AddAttribute(20, "disabled", S.Runs.Any(r => !r.Finished));
                // The input binds per keystroke, so _question and the send button's disabled state
                // follow each edit.
                __builder.AddAttribute(21, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_question));
                __builder.AddAttribute(22, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _question = __value, _question));
                // Marks value as changed by the browser, so the diff compares against what the
                // user typed rather than only the last rendered value.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(23, UiText.Cd());
                __builder.OpenElement(24, "button");
                __builder.AddAttribute(25, "class", "copilot-mini");
                // Same two conditions that guard sending: empty trimmed text, or any unfinished
                // run.
                __builder.AddAttribute(26, "disabled", _question.Trim().Length == 0 || S.Runs.Any(r => !r.Finished));
                __builder.AddAttribute(27, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SendSameAsync));
                __builder.OpenComponent<Icon>(28);
                __builder.AddComponentParameter(29, UiText.bY(), (object?)(UiText.JT()));
                __builder.AddComponentParameter(30, "Size", (object?)((int)(14)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// Builds one run's block in a fixed order: question, numbered steps, tables, charts, progress
    /// line, answer, error and summary footer. The block reads _openSteps, so it is an instance
    /// member.
    /// </summary>
    RenderFragment RenderRun(AnalystRun run, bool showQuestion) => __builder2 =>
    {
        __builder2.OpenElement(31, UiText.bR());
        __builder2.AddAttribute(32, UiText.br(), UiText.BfH());
        if (showQuestion)
        {
            __builder2.OpenElement(33, UiText.bR());
            __builder2.AddAttribute(34, UiText.br(), UiText.Bfh());
            __builder2.OpenComponent<Icon>(35);
            __builder2.AddComponentParameter(36, UiText.bY(), (object?)(UiText.Cf()));
            __builder2.AddComponentParameter(37, UiText.bZ(), (object?)((int)(14)));
            __builder2.CloseComponent();
            __builder2.OpenElement(38, UiText.bw());
            __builder2.AddContent(39, run.Question);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        if (run.Steps.Count > 0)
        {
            __builder2.OpenElement(40, UiText.bR());
            __builder2.AddAttribute(41, UiText.br(), UiText.BfI());
            // Steps are numbered from 1 in list order. The number is written immediately, so the
            // per-iteration copy nr is what gets shown.
            int n = 0;
            foreach (var step in run.Steps)
            {
                int nr = ++n;
                bool open = _openSteps.Contains(step);
                __builder2.OpenElement(42, UiText.bR());
                // The class string joins a base class with an error marker when step.Error is set
                // and an open marker when the step is expanded. UiText.Bp() fills whichever marker
                // does not apply.
                __builder2.AddAttribute(43, UiText.br(), UiText.Bfi() + (step.Error != null ? UiText.cD() : UiText.Bp()) + UiText.bJ() + (open ? UiText.BA() : UiText.Bp()));
                __builder2.OpenElement(44, UiText.bt());
                __builder2.AddAttribute(45, UiText.br(), UiText.BfJ());
                __builder2.AddAttribute(46, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Remove returns false when the step was closed, which falls through to Add.
                    // One click opens a step and the next click closes it.
                    if (!_openSteps.Remove(step)) _openSteps.Add(step);
                }));
                // A running step shows UiText.eU() markup. A finished one shows an icon chosen by
                // whether Error is null.
                if (step.Running)
                {
                    __builder2.AddMarkupContent(47, UiText.eU());
                }
                else
                {
                    __builder2.OpenComponent<Icon>(48);
                    __builder2.AddComponentParameter(49, UiText.bY(), (object?)(step.Error == null ? UiText.ce() : UiText.cF()));
                    __builder2.AddComponentParameter(50, UiText.bZ(), (object?)((int)(13)));
                    __builder2.CloseComponent();
                }
                __builder2.OpenElement(51, UiText.bw());
                __builder2.AddContent(52, UiText.tw());
                __builder2.AddContent(53, nr);
                __builder2.AddMarkupContent(54, UiText.eG());
                // Label precedence: Running wins over Error, and only a clean finished step shows
                // its Seconds formatted with UiText.eg().
                __builder2.AddContent(55, step.Running ? UiText.Bfk()
                    : step.Error != null ? UiText.Bfj()
                    : UiText.BfK() + step.Seconds.ToString(UiText.eg()) + UiText.GN());
                __builder2.CloseElement();
                __builder2.AddMarkupContent(56, UiText.dz());
                __builder2.OpenComponent<Icon>(57);
                __builder2.AddComponentParameter(58, UiText.bY(), (object?)(UiText.hk()));
                __builder2.AddComponentParameter(59, UiText.bZ(), (object?)((int)(13)));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                // Details render only for expanded steps. Code is always shown, output only when
                // non-empty and capped at 6000 through NativeMethods.Truncate, and the error only
                // when set.
                if (open)
                {
                    __builder2.OpenElement(60, UiText.Ge());
                    __builder2.AddAttribute(61, UiText.br(), UiText.rB());
                    __builder2.AddContent(62, step.Code);
                    __builder2.CloseElement();
                    if (step.Output.Length > 0)
                    {
                        __builder2.OpenElement(63, UiText.Ge());
                        __builder2.AddAttribute(64, UiText.br(), UiText.rb());
                        __builder2.AddContent(65, NativeMethods.Truncate(step.Output, 6000));
                        __builder2.CloseElement();
                    }
                    if (step.Error is { } stepError)
                    {
                        __builder2.OpenElement(66, UiText.Ge());
                        __builder2.AddAttribute(67, UiText.br(), UiText.BfL());
                        __builder2.AddContent(68, stepError);
                        __builder2.CloseElement();
                    }
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        // Tables and charts come after the steps and use static helpers, so they never touch
        // component state.
        foreach (var table in run.Tables) __builder2.AddContent(69, RenderTable(table));
        foreach (var chart in run.Charts) __builder2.AddContent(70, RenderChart(chart));
        // The status line maps run.Status by comparing it with three UiText values in turn. Any
        // other value, including an unexpected one, shows UiText.BFi().
        if (!run.Finished)
        {
            __builder2.OpenElement(71, UiText.bR());
            __builder2.AddAttribute(72, UiText.br(), UiText.Us());
            __builder2.AddMarkupContent(73, UiText.eU());
            __builder2.OpenElement(74, UiText.bw());
            string status = run.Status == UiText.PC() ? UiText.Bfl()
                : run.Status == UiText.BM() ? UiText.BfM()
                : run.Status == UiText.rP() ? UiText.Bfm()
                : UiText.BFi();
            __builder2.AddContent(75, status);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        // The answer renders as soon as any text exists. The parameter under UiText.eV() receives
        // !run.Finished, so MarkdownView knows the run is still going.
        if (run.Answer.Length > 0)
        {
            __builder2.OpenComponent<MarkdownView>(76);
            __builder2.AddComponentParameter(77, UiText.eu(), (object?)(run.Answer));
            __builder2.AddComponentParameter(78, UiText.eV(), (object?)(!run.Finished));
            __builder2.AddComponentParameter(79, UiText.ev(), (object?)(UiText.eW()));
            __builder2.CloseComponent();
        }
        // The run's error appears after the answer, so a partial answer stays visible above it.
        if (run.Error is { } runError)
        {
            __builder2.OpenElement(80, UiText.bR());
            __builder2.AddAttribute(81, UiText.br(), UiText.DV());
            __builder2.OpenComponent<Icon>(82);
            __builder2.AddComponentParameter(83, UiText.bY(), (object?)(UiText.cF()));
            __builder2.AddComponentParameter(84, UiText.bZ(), (object?)((int)(16)));
            __builder2.CloseComponent();
            __builder2.OpenElement(85, UiText.bw());
            __builder2.AddAttribute(86, UiText.bX(), UiText.eS());
            __builder2.AddContent(87, runError);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        // Footer only for finished runs with steps. The word choice keys on exactly one step, e.g.
        // 1 picks UiText.lU() and 3 picks UiText.anc().
        if (run.Finished && run.Steps.Count > 0)
        {
            __builder2.OpenElement(88, UiText.bR());
            __builder2.AddAttribute(89, UiText.br(), UiText.BfN());
            __builder2.AddContent(90, run.Steps.Count);
            __builder2.AddContent(91, UiText.Bfn());
            __builder2.AddContent(92, run.Steps.Count == 1 ? UiText.lU() : UiText.anc());
            __builder2.AddMarkupContent(93, UiText.eG());
            __builder2.AddContent(94, run.Seconds.ToString(UiText.eg()));
            __builder2.AddMarkupContent(95, UiText.BfO());
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Renders a LabTable as a titled HTML-style table. The title appears only when non-empty.
    /// </summary>
    static RenderFragment RenderTable(LabTable table) => __builder2 =>
    {
        __builder2.OpenElement(96, UiText.bR());
        __builder2.AddAttribute(97, UiText.br(), UiText.Bfo());
        if (table.Title.Length > 0)
        {
            __builder2.OpenElement(98, UiText.bR());
            __builder2.AddAttribute(99, UiText.br(), UiText.BfP());
            __builder2.AddContent(100, table.Title);
            __builder2.CloseElement();
        }
        __builder2.OpenElement(101, UiText.bR());
        __builder2.AddAttribute(102, UiText.br(), UiText.Bfp());
        __builder2.OpenElement(103, UiText.bA());
        __builder2.OpenElement(104, UiText.hO());
        __builder2.OpenElement(105, UiText.GI());
        foreach (var col in table.Columns)
        {
            __builder2.OpenElement(106, UiText.hP());
            __builder2.AddContent(107, col);
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(108, UiText.cf());
        __builder2.OpenElement(109, UiText.Gh());
        foreach (var row in table.Rows)
        {
            __builder2.OpenElement(110, UiText.GI());
            // Each row emits exactly Columns.Count cells. With 3 columns, a 2-cell row gets
            // UiText.Bp() for the third, and a 5-cell row drops its last two.
            for (int i = 0; i < table.Columns.Count; i++)
            {
                string cell = i < row.Count ? row[i] : UiText.Bp();
                __builder2.OpenElement(111, UiText.Gi());
                // Cells that pass IsNumber get the UiText.iO() class. The item table uses the same
                // class for non-text columns.
                __builder2.AddAttribute(112, UiText.br(), IsNumber(cell) ? UiText.iO() : UiText.Bp());
                __builder2.AddContent(113, cell);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        // Extra markup follows once the row count reaches 200. That count is checked as given;
        // rows are not trimmed here.
        if (table.Rows.Count >= 200)
        {
            __builder2.AddMarkupContent(114, UiText.BfQ());
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Renders a LabChart either as a line chart or as a bar list, depending on Kind and point
    /// count.
    /// </summary>
    static RenderFragment RenderChart(LabChart chart) => __builder2 =>
    {
        // Zip stops at the shorter of Labels and Values, and null values are dropped. Labels
        // [a,b,c] with values [1,null] give the single point (a,1).
        var points = chart.Labels.Zip(chart.Values)
            .Where(p => p.Second.HasValue)
            .Select(p => (Label: p.First, Value: p.Second!.Value))
            .ToList();
        // No usable points means nothing is emitted at all, not even the title.
        if (points.Count == 0) return;
        __builder2.OpenElement(115, UiText.bR());
        __builder2.AddAttribute(116, UiText.br(), UiText.Bfq());
        __builder2.OpenElement(117, UiText.bR());
        __builder2.AddAttribute(118, UiText.br(), UiText.BfP());
        __builder2.AddContent(119, chart.Title);
        __builder2.CloseElement();
        // The line chart needs Kind equal to UiText.ut() and at least two points. A single point
        // falls to the bar list, which also keeps X from dividing by zero.
        if (chart.Kind == UiText.ut() && points.Count > 1)
        {
            // Zero is always included in the range, so the lowest gridline is at or below zero. If
            // max <= min, e.g. all values 0, max becomes 1 so Y never divides by zero. For
            // [-3,-3], min is -3 and max becomes -2.
            double min = Math.Min(0d, points.Min(p => p.Value));
            double max = points.Max(p => p.Value);
            if (max <= min) max = min + 1d;
            // Spreads indexes evenly over x 52..944. Three points land at 52, 498 and 944.
            double X(int i) => 52d + 892d * i / (points.Count - 1);
            // Maps min to y 214 and max to y 10, so larger values sit higher. With min 0 and max
            // 100, the value 50 lands at 10 + 204 × 0.5 = 112.
            double Y(double v) => 10d + 204d * (1d - (v - min) / (max - min));

            // Invariant culture keeps the decimal point fixed whatever the user's locale. The
            // first point gets UiText.Je() and each later point UiText.Bfx().
            string line = string.Join(UiText.bJ(), points.Select((p, i) =>
                (i == 0 ? UiText.Je() : UiText.Bfx())
                + X(i).ToString(UiText.Is(), CultureInfo.InvariantCulture)
                + UiText.UM()
                + Y(p.Value).ToString(UiText.Is(), CultureInfo.InvariantCulture)));
            // Thins x-axis labels to about eight. For 20 points, labelEvery = ceil(2.5) = 3, so
            // labels go at 0, 3, …, 18, plus the last point, 19.
            int labelEvery = Math.Max(1, (int)Math.Ceiling(points.Count / 8d));

            __builder2.OpenElement(120, UiText.Ku());
            // A 960 by 240 box holds the plotted area (x 52..944, y 10..214), the value labels at
            // x 46 and the axis labels at y 232.
            __builder2.AddAttribute(121, UiText.Kv(), UiText.ur() + 960d.ToString() + UiText.bJ() + 240d.ToString());
            __builder2.AddAttribute(122, UiText.br(), UiText.BfR());
            __builder2.AddAttribute(123, UiText.lp(), UiText.jX());
            __builder2.AddAttribute(124, UiText.Qn(), chart.Title);
            // Four gridlines at min, one third, two thirds and max. With min 0 and max 90 they sit
            // at 0, 30, 60 and 90, each labelled through Nice.
            for (int n = 0; n <= 3; n++)
            {
                double v = min + (max - min) * n / 3d;
                string y = Y(v).ToString(UiText.Is(), CultureInfo.InvariantCulture);
                __builder2.OpenElement(125, UiText.aAG());
                __builder2.OpenElement(126, UiText.ut());
                __builder2.AddAttribute(127, UiText.uu(), 52d);
                __builder2.AddAttribute(128, UiText.uV(), 944d);
                __builder2.AddAttribute(129, UiText.uv(), y);
                __builder2.AddAttribute(130, UiText.uW(), y);
                __builder2.AddAttribute(131, UiText.br(), UiText.Bfr());
                __builder2.CloseElement();
                __builder2.OpenElement(132, UiText.gz());
                __builder2.AddAttribute(133, UiText.em(), 46d);
                __builder2.AddAttribute(134, UiText.uz(), y);
                __builder2.AddAttribute(135, UiText.br(), UiText.BfS());
                __builder2.AddAttribute(136, UiText.aAH(), UiText.aAh());
                __builder2.AddAttribute(137, UiText.Bfs(), UiText.aAO());
                __builder2.AddContent(138, Nice(v));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(139, UiText.Ud());
            __builder2.AddAttribute(140, UiText.fR(), line);
            __builder2.AddAttribute(141, UiText.br(), UiText.BfT());
            __builder2.CloseElement();
            // Each point gets a group with a hover rectangle and a marker. The rectangle is 892 /
            // Count wide, centred on X(q), and spans the plot height. With 4 points it is 223 wide
            // and the first one starts at 52 − 111.5 = −59.5.
            for (int q = 0; q < points.Count; q++)
            {
                string x = X(q).ToString(UiText.Is(), CultureInfo.InvariantCulture);
                __builder2.OpenElement(142, UiText.aAG());
                __builder2.AddAttribute(143, UiText.br(), UiText.Bft());
                __builder2.OpenElement(144, UiText.uy());
                __builder2.AddAttribute(145, UiText.em(), (X(q) - 892d / points.Count / 2d).ToString(UiText.Is(), CultureInfo.InvariantCulture));
                __builder2.AddAttribute(146, UiText.uz(), 10d);
                __builder2.AddAttribute(147, UiText.VA(), (892d / points.Count).ToString(UiText.Is(), CultureInfo.InvariantCulture));
                __builder2.AddAttribute(148, UiText.Va(), 204d);
                __builder2.AddAttribute(149, UiText.br(), UiText.BfU());
                __builder2.OpenElement(150, UiText.bv());
                __builder2.AddContent(151, points[q].Label);
                __builder2.AddContent(152, UiText.ZQ());
                __builder2.AddContent(153, Val(points[q].Value));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(154, UiText.cY());
                __builder2.OpenElement(155, UiText.KX());
                __builder2.AddAttribute(156, UiText.Kx(), x);
                __builder2.AddAttribute(157, UiText.Ky(), Y(points[q].Value).ToString(UiText.Is(), CultureInfo.InvariantCulture));
                __builder2.AddAttribute(158, UiText.KZ(), UiText.dj());
                __builder2.AddAttribute(159, UiText.br(), UiText.Bfu());
                __builder2.CloseElement();
                __builder2.CloseElement();
                // Axis labels go on every labelEvery-th point and always on the last. Each label
                // text passes through NativeMethods.CollapseAndTruncate with 12.
                if (q % labelEvery == 0 || q == points.Count - 1)
                {
                    __builder2.OpenElement(160, UiText.aAG());
                    __builder2.OpenElement(161, UiText.gz());
                    __builder2.AddAttribute(162, UiText.em(), x);
                    __builder2.AddAttribute(163, UiText.uz(), 232d);
                    __builder2.AddAttribute(164, UiText.br(), UiText.BfS());
                    __builder2.AddAttribute(165, UiText.aAH(), UiText.aAO());
                    __builder2.AddContent(166, NativeMethods.CollapseAndTruncate(points[q].Label, 12));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
            __builder2.CloseElement();
        }
        else
        {
            // Bars scale to the largest absolute value. The 1e-9 floor keeps all-zero data from
            // dividing by zero, so those bars get width 0. Values 5 and -10 give widths 50 and
            // 100, because sign does not affect length. Only the first 30 points are drawn.
            double top = Math.Max(points.Max(p => Math.Abs(p.Value)), 1e-9);
            __builder2.OpenElement(167, UiText.bR());
            __builder2.AddAttribute(168, UiText.br(), UiText.BfV());
            foreach (var p in points.Take(30))
            {
                __builder2.OpenElement(169, UiText.bR());
                __builder2.AddAttribute(170, UiText.br(), UiText.Bfv());
                __builder2.AddAttribute(171, UiText.bv(), p.Label + UiText.ZQ() + Val(p.Value));
                __builder2.OpenElement(172, UiText.bw());
                __builder2.AddAttribute(173, UiText.br(), UiText.BfW());
                __builder2.AddContent(174, p.Label);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(175, UiText.cY());
                __builder2.OpenElement(176, UiText.bw());
                __builder2.AddAttribute(177, UiText.br(), UiText.Bfw());
                __builder2.OpenElement(178, UiText.sj());
                __builder2.AddAttribute(179, UiText.bX(), UiText.fA() + (Math.Abs(p.Value) / top * 100d).ToString(UiText.Uw(), CultureInfo.InvariantCulture) + UiText.CD());
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(180, UiText.cY());
                __builder2.OpenElement(181, UiText.bw());
                __builder2.AddAttribute(182, UiText.br(), UiText.BfX());
                __builder2.AddContent(183, Val(p.Value));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Renders the items run in order: progress, error, summary, picks, then the item table. It
    /// opens links, binds the filter and sorts, so it is an instance member.
    /// </summary>
    RenderFragment RenderItems(ItemsRun run) => __builder2 =>
    {
        var items = run.Items;
        __builder2.OpenElement(184, UiText.bR());
        __builder2.AddAttribute(185, UiText.br(), UiText.BfY());
        if (!run.Finished)
        {
            __builder2.OpenElement(186, UiText.bR());
            __builder2.AddAttribute(187, UiText.br(), UiText.Us());
            __builder2.AddMarkupContent(188, UiText.Bfy());
            __builder2.OpenElement(189, UiText.bw());
            // The third status shows the part being worked on, capped at Parts. With Parts 4,
            // PartsDone 1 shows 2, and PartsDone 4 still shows 4 rather than 5.
            string status = run.Status == UiText.Bct() ? UiText.BGA()
                : run.Status == UiText.Pb() ? UiText.BGa()
                : run.Status == UiText.BfZ() ? $"{UiText.BGB()}{Math.Min(run.PartsDone + 1, run.Parts)}{UiText.hl()}{run.Parts}{UiText.eG()}{items.Count}{UiText.bJ()}{run.ItemType}{UiText.BGb()}"
                : run.Status == UiText.Bfz() ? $"{UiText.BGC()}{items.Count}{UiText.bJ()}{run.ItemType}{UiText.zc()}{run.Goal}{UiText.Gu()}"
                : UiText.GW();
            __builder2.AddContent(190, status);
            __builder2.CloseElement();
            // The bar only appears when Parts > 0, which also guards the division. For 3 of 4
            // parts the width is 75.
            if (run.Parts > 0)
            {
                __builder2.OpenElement(191, UiText.bw());
                __builder2.AddAttribute(192, UiText.br(), UiText.BGc());
                __builder2.OpenElement(193, UiText.sj());
                __builder2.AddAttribute(194, UiText.bX(), UiText.fA() + (run.PartsDone * 100d / run.Parts).ToString(UiText.Cc(), CultureInfo.InvariantCulture) + UiText.CD());
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        // An error is shown only while the status equals UiText.bo(). An Error value under any
        // other status stays hidden.
        if (run.Status == UiText.bo() && run.Error is { } error)
        {
            __builder2.OpenElement(195, UiText.bR());
            __builder2.AddAttribute(196, UiText.br(), UiText.DV());
            __builder2.OpenComponent<Icon>(197);
            __builder2.AddComponentParameter(198, UiText.bY(), (object?)(UiText.cF()));
            __builder2.AddComponentParameter(199, UiText.bZ(), (object?)((int)(16)));
            __builder2.CloseComponent();
            __builder2.OpenElement(200, UiText.bw());
            __builder2.AddAttribute(201, UiText.bX(), UiText.eS());
            __builder2.AddContent(202, error);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        if (run.Summary.Length > 0)
        {
            __builder2.OpenElement(203, UiText.bR());
            __builder2.AddAttribute(204, UiText.br(), UiText.BGD());
            __builder2.AddContent(205, run.Summary);
            __builder2.CloseElement();
        }
        if (run.Picks.Any())
        {
            __builder2.OpenElement(206, UiText.bR());
            __builder2.AddAttribute(207, UiText.br(), UiText.BGd());
            foreach (var pick in run.Picks)
            {
                __builder2.OpenElement(208, UiText.bR());
                // The pick numbered 1 gets an extra class on top of UiText.BGE().
                __builder2.AddAttribute(209, UiText.br(), UiText.BGE() + (pick.Pick == 1 ? UiText.akc() : UiText.Bp()));
                __builder2.OpenElement(210, UiText.bw());
                __builder2.AddAttribute(211, UiText.br(), UiText.BGe());
                __builder2.AddContent(212, pick.Pick);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(213, UiText.cY());
                __builder2.OpenElement(214, UiText.bR());
                __builder2.AddAttribute(215, UiText.br(), UiText.BGF());
                __builder2.OpenElement(216, UiText.cy());
                __builder2.AddAttribute(217, UiText.bv(), pick.Name);
                __builder2.AddContent(218, pick.Name);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(219, UiText.dz());
                __builder2.OpenElement(220, UiText.bR());
                __builder2.AddAttribute(221, UiText.br(), UiText.BGf());
                // Take(4) runs before the ContainsKey check. A pick therefore shows at most the
                // first four non-UiText.gz() columns it has values for, and possibly fewer, even
                // if later columns hold values.
                foreach (var col in run.Columns.Where(c => c.Type != UiText.gz()).Take(4))
                {
                    if (pick.Num.ContainsKey(col.Key))
                    {
                        __builder2.OpenElement(222, UiText.bw());
                        __builder2.OpenElement(223, UiText.dA());
                        __builder2.AddContent(224, col.Label);
                        __builder2.CloseElement();
                        __builder2.AddContent(225, UiText.bJ());
                        __builder2.AddContent(226, Cell(run, col, pick));
                        __builder2.CloseElement();
                    }
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(227, UiText.dz());
                __builder2.OpenElement(228, UiText.dA());
                __builder2.AddAttribute(229, UiText.br(), UiText.BGG());
                __builder2.AddContent(230, pick.Reason);
                __builder2.CloseElement();
                __builder2.CloseElement();
                if (pick.Link is { } pickLink)
                {
                    __builder2.OpenElement(231, UiText.bt());
                    __builder2.AddAttribute(232, UiText.br(), UiText.eM());
                    // The tooltip uses only the link's host, via Host, while the click passes the
                    // full link to Any.OpenLink.
                    __builder2.AddAttribute(233, UiText.bv(), UiText.mg() + Host(pickLink));
                    __builder2.AddAttribute(234, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.OpenLink(pickLink)));
                    __builder2.OpenComponent<Icon>(235);
                    __builder2.AddComponentParameter(236, UiText.bY(), (object?)(UiText.RR()));
                    __builder2.AddComponentParameter(237, UiText.bZ(), (object?)((int)(14)));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        // Without items, none of the filter, table or footer appear.
        if (items.Count > 0)
        {
            // View is called once per render. Its count is compared with items.Count to tell
            // whether the filter narrowed the list.
            var view = run.View();
            __builder2.OpenElement(238, UiText.bR());
            __builder2.AddAttribute(239, UiText.br(), UiText.BGg());
            __builder2.OpenElement(240, UiText.cV());
            __builder2.AddAttribute(241, UiText.br(), UiText.BGH());
            __builder2.AddAttribute(242, UiText.du(), UiText.BGh());
            __builder2.AddAttribute(243, UiText.dL(), BindConverter.FormatValue(run.Filter));
            // The binder writes straight into run.Filter. The callback's re-render then calls
            // run.View() again with the new value.
            __builder2.AddAttribute(244, UiText.dl(), EventCallback.Factory.CreateBinder(this, __value => run.Filter = __value, run.Filter));
            __builder2.SetUpdatesAttributeName(UiText.dL());
            __builder2.CloseElement();
            __builder2.AddMarkupContent(245, UiText.cf());
            __builder2.OpenElement(246, UiText.bw());
            __builder2.AddAttribute(247, UiText.br(), UiText.Dw());
            // A narrowed view shows "view of total", e.g. 7 of 40. Otherwise the total is shown
            // with ItemType.
            __builder2.AddContent(248, view.Count != items.Count
                ? $"{view.Count}{UiText.hl()}{items.Count}"
                : $"{items.Count}{UiText.bJ()}{run.ItemType}");
            // PageWords appears only when positive, formatted with UiText.bE().
            __builder2.AddContent(249, run.PageWords <= 0
                ? UiText.Bp()
                : UiText.BGI() + run.PageWords.ToString(UiText.bE()) + UiText.aZs());
            __builder2.CloseElement();
            __builder2.AddMarkupContent(250, UiText.BGi());
            if (run.Finished)
            {
                __builder2.OpenElement(251, UiText.bt());
                __builder2.AddAttribute(252, UiText.br(), UiText.DU());
                __builder2.AddAttribute(253, UiText.bv(), UiText.BGJ());
                // The CSV is built from the run at click time, not at render time.
                __builder2.AddAttribute(254, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.CheckCopyAsync(run.ToCsv())));
                __builder2.OpenComponent<Icon>(255);
                __builder2.AddComponentParameter(256, UiText.bY(), (object?)(UiText.fh()));
                __builder2.AddComponentParameter(257, UiText.bZ(), (object?)((int)(14)));
                __builder2.CloseComponent();
                __builder2.AddContent(258, UiText.HL());
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(259, UiText.bz());
            __builder2.OpenElement(260, UiText.bR());
            __builder2.AddAttribute(261, UiText.br(), UiText.BGj());
            __builder2.OpenElement(262, UiText.bA());
            __builder2.OpenElement(263, UiText.hO());
            __builder2.OpenElement(264, UiText.GI());
            // Two fixed sort keys come first. The first uses UiText.pY() as both key and label,
            // and the second uses UiText.tg() as its key.
            __builder2.AddContent(265, SortHeader(run, UiText.pY(), UiText.pY()));
            __builder2.AddMarkupContent(266, UiText.dz());
            __builder2.AddContent(267, SortHeader(run, UiText.tg(), UiText.bY()));
            foreach (var col in run.Columns)
            {
                __builder2.AddContent(268, SortHeader(run, col.Key, col.Label));
            }
            // The pick column header uses the same condition as the pick cells in each row, so
            // header and cell counts stay aligned.
            if (run.Finished && run.Picks.Any())
            {
                __builder2.AddContent(269, SortHeader(run, UiText.nk(), UiText.BGK()));
            }
            __builder2.AddMarkupContent(270, UiText.BGk());
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(271, UiText.Dd());
            __builder2.OpenElement(272, UiText.Gh());
            // At most 400 rows of the current view render. The note further down reports the full
            // count when more exist.
            foreach (var item in view.Take(400))
            {
                __builder2.OpenElement(273, UiText.GI());
                __builder2.AddAttribute(274, UiText.br(), item.Pick > 0 ? UiText.BGL() : UiText.Bp());
                __builder2.OpenElement(275, UiText.Gi());
                __builder2.AddAttribute(276, UiText.br(), UiText.BGl());
                __builder2.AddContent(277, item.Index);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(278, UiText.Gj());
                __builder2.OpenElement(279, UiText.Gi());
                __builder2.AddAttribute(280, UiText.br(), UiText.Ka());
                __builder2.AddAttribute(281, UiText.bv(), item.Name);
                __builder2.AddContent(282, item.Name);
                __builder2.CloseElement();
                foreach (var col in run.Columns)
                {
                    __builder2.OpenElement(283, UiText.Gi());
                    // Every column whose Type is not UiText.gz() gets the numeric class.
                    __builder2.AddAttribute(284, UiText.br(), col.Type != UiText.gz() ? UiText.iO() : UiText.Bp());
                    __builder2.AddContent(285, Cell(run, col, item));
                    __builder2.CloseElement();
                }
                if (run.Finished && run.Picks.Any())
                {
                    __builder2.OpenElement(286, UiText.Gi());
                    __builder2.AddAttribute(287, UiText.br(), UiText.iO());
                    // Only picked rows, those with Pick > 0, show a value: UiText.pY() followed by
                    // the pick number.
                    __builder2.AddContent(288, item.Pick > 0 ? UiText.pY() + item.Pick.ToString() : UiText.Bp());
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(289, UiText.Gi());
                if (item.Link is { } itemLink)
                {
                    __builder2.OpenElement(290, UiText.bt());
                    __builder2.AddAttribute(291, UiText.br(), UiText.eM());
                    __builder2.AddAttribute(292, UiText.bv(), UiText.mg() + Host(itemLink));
                    __builder2.AddAttribute(293, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.OpenLink(itemLink)));
                    __builder2.OpenComponent<Icon>(294);
                    __builder2.AddComponentParameter(295, UiText.bY(), (object?)(UiText.RR()));
                    __builder2.AddComponentParameter(296, UiText.bZ(), (object?)((int)(13)));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            // Checked against the filtered view, not the full items list.
            if (view.Count > 400)
            {
                __builder2.OpenElement(297, UiText.bR());
                __builder2.AddAttribute(298, UiText.br(), UiText.BfN());
                __builder2.AddContent(299, UiText.BGM());
                __builder2.AddContent(300, view.Count);
                __builder2.AddMarkupContent(301, UiText.BGm());
                __builder2.CloseElement();
            }
            // The footer shows the full item count, the run time and BestBy when it is non-empty.
            if (run.Finished)
            {
                __builder2.OpenElement(302, UiText.bR());
                __builder2.AddAttribute(303, UiText.br(), UiText.BfN());
                __builder2.AddContent(304, items.Count);
                __builder2.AddContent(305, UiText.bJ());
                __builder2.AddContent(306, run.ItemType);
                __builder2.AddMarkupContent(307, UiText.eG());
                __builder2.AddContent(308, run.Seconds.ToString(UiText.eg()));
                __builder2.AddContent(309, UiText.GN());
                __builder2.AddContent(310, run.BestBy.Length > 0 ? UiText.BGN() + run.BestBy : UiText.Bp());
                __builder2.CloseElement();
            }
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// A header cell that sorts by key when clicked. It shows the active class and a direction
    /// marker only when run.Sort equals key.
    /// </summary>
    RenderFragment SortHeader(ItemsRun run, string key, string label) => __builder2 =>
    {
        bool active = run.Sort == key;
        __builder2.OpenElement(311, UiText.hP());
        __builder2.AddAttribute(312, UiText.br(), UiText.BGn() + (active ? UiText.dy() : UiText.Bp()));
        __builder2.AddAttribute(313, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(run, key)));
        __builder2.AddContent(314, label);
        __builder2.AddContent(315, active ? (run.Desc ? UiText.BGo() : UiText.BGO()) : UiText.Bp());
        __builder2.CloseElement();
    };

    /// <summary>
    /// Strings of 30 or more characters, and empty ones, are rejected without parsing.
    /// NumberStyles.Float accepts signs, a decimal point and an exponent but no group separators or
    /// other symbols, so the five strings removed first do not block a match.
    /// </summary>
    static bool IsNumber(string s)
    {
        int len = s.Length;
        return len > 0 && len < 30
            && double.TryParse(s.Replace(UiText.UM(), UiText.Bp()).Replace(UiText.Um(), UiText.Bp())
                                .Replace(UiText.CD(), UiText.Bp()).Replace(UiText.UN(), UiText.Bp())
                                .Replace(UiText.Un(), UiText.Bp()),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Shortens axis values by size using Abs, so negatives scale the same way. 2.5e9 becomes 2.5
    /// plus UiText.UO(). 25,000 is divided by 1e3 to 25 plus UiText.Ip(), while 5,000 is below the
    /// 1e4 threshold and goes to Val unchanged.
    /// </summary>
    static string Nice(double v)
    {
        double a = Math.Abs(v);
        return a >= 1e9 ? (v / 1e9).ToString(UiText.Is(), CultureInfo.InvariantCulture) + UiText.UO()
             : a >= 1e6 ? (v / 1e6).ToString(UiText.Is(), CultureInfo.InvariantCulture) + UiText.Je()
             : a >= 1e4 ? (v / 1e3).ToString(UiText.Is(), CultureInfo.InvariantCulture) + UiText.Ip()
             : Val(v);
    }

    /// <summary>Zahl ohne unlesbare Floating-Point-Reste.</summary>
    static string Val(double v) =>
        Math.Abs(v) >= 1000 || v == Math.Floor(v) ? v.ToString(UiText.UP(), CultureInfo.InvariantCulture)
                                                   : v.ToString(UiText.Uo(), CultureInfo.InvariantCulture);

    /// <summary>Spaltenkopf zum Antippen – wieder ein Klick dreht die Richtung.</summary>
    void SortBy(ItemsRun r, string col)
    {
        // A second click on the active column flips Desc. A new column picks a starting direction
        // instead.
        if (r.Sort == col) r.Desc = !r.Desc;
        else
        {
            r.Sort = col;
            var c = r.Columns.FirstOrDefault(x => x.Key == col);
            // Descending first for the key UiText.nk(), for key UiText.Uq(), and for columns typed
            // UiText.Up() or UiText.UQ(). Keys with no matching column, like the fixed header
            // keys, leave c null and start ascending unless they equal those keys.
            r.Desc = col == UiText.nk() || c?.Type == UiText.Up() || c?.Type == UiText.UQ() || c?.Key == UiText.Uq();
        }
    }

    /// <summary>Ein Eintrag-Wert fürs Blatt, ggf. mit Währungszeichen davor.</summary>
    static string Cell(ItemsRun r, ItemColumn c, PageItem p)
    {
        // The display text comes from PageItem.Show. Both prefixes below apply only when that text
        // is non-empty.
        string v = p.Show(c);
        // A currency prefix is added only when it is 1 to 3 characters long and its first
        // character is not a letter. "$" gives "$12", while "EUR" is skipped.
        if (c.Type == UiText.UR() && v.Length > 0 && r.Currency is { Length: > 0 and <= 3 } cur && !char.IsLetter(cur[0]))
            return cur + v;
        // Columns typed UiText.Up() get UiText.Ur() in front instead.
        return c.Type == UiText.Up() && v.Length > 0 ? UiText.Ur() + v : v;
    }

    /// <summary>
    /// An absolute URI yields just its host. Anything else, null included, comes back unchanged.
    /// </summary>
    static string? Host(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
}
