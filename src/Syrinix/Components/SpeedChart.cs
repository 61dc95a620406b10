/*
 * Draws a grouped bar chart that compares a catalog model's throughput with a base runtime and,
 * when one is recorded, a reference model. Around the chart it adds summary cards, a legend, a
 * click-to-open detail box and a footnote. Every number comes from the ModelInfo that M resolves,
 * and M is re-read on each access, so every derived value and every geometry value is recomputed
 * on each render instead of being cached. Two pieces of state carry over between renders: grown,
 * which holds the bars at zero height until the first paint, and selected, which OnParametersSet
 * clears whenever ModelId changes. BuildRenderTree then emits, in order, the header, cards,
 * legend, grid, bars, labels, hit areas, detail box and footnote.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syrinix.Services;
using Assets;

namespace Syrinix.Components;

public class SpeedChart : ComponentBase
{
    [Parameter] public bool Compact { get; set; }
    [Parameter] public string? ModelId { get; set; }   // which model to draw; null = catalog default
    /// <summary>
    /// Six hex characters from a fresh Guid, appended to the definition ids and to the attribute
    /// values that refer back to them, so that each instance of the chart uses ids that differ from
    /// those of any other instance on the same page.
    /// </summary>
    readonly string U = Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Drawing coordinates. W and Hh are the full size of the drawing, L and R are the left and
    /// right margins of the plot, T is the top of the plot and G is the gap between neighbouring
    /// bars. The usable width is W − L − R = 892.
    /// </summary>
    const double W = 960, Hh = 330, L = 56, R = 12, T = 40, G = 3;
    /// <summary>
    /// Y coordinate of the baseline where bars start. The plot height is therefore Base − T = 232
    /// units.
    /// </summary>
    static double Base => 272;

    // The model being charted, resolved from the catalog (or the default).
    ModelInfo M => ModelId is null ? ModelCatalog.Featured : ModelCatalog.Get(ModelId);
    /// <summary>
    /// An empty BaseModel string falls back to the fixed name "AIO". That name then appears in the
    /// cards, legend, detail box and footnote.
    /// </summary>
    string BaseName => M.BaseModel.Length > 0 ? M.BaseModel : "AIO";
    /// <summary>
    /// Decides whether each group draws three bars or two, and whether the reference card, legend
    /// entry, detail row and footnote text are rendered at all.
    /// </summary>
    bool HasRef => M.ReferenceSpeeds.Length > 0;
    string AriaLabel => $"{UiText.zk()}{(HasRef ? M.ReferenceModel + " / " : UiText.Bp())}{BaseName} 吞吐对比。{M.Name}";

    // ---- derived data ----
    int RefTypicalSpeed => (int)Math.Round(M.ReferenceSpeeds.Where(s => s.Task != "API").Average(s => s.TokensPerSecond));
    /// <summary>
    /// The best ratio of the model's speed to the reference speed, taken over the non-API tasks. A
    /// task whose reference speed is not positive contributes 0, so it cannot raise the peak.
    /// </summary>
    double RefPeak => M.Speeds.Max(s => RefRatio(s.Task));
    /// <summary>
    /// Null when the model has no stream entries. Otherwise it is the entry with the highest tokens
    /// per second, and that entry supplies the extra "API" group.
    /// </summary>
    StreamSpeed? Api => M.StreamSpeeds.Length == 0 ? null : M.StreamSpeeds.MaxBy(s => s.TokensPerSecond);

    /// <summary>
    /// For the "API" group, the base runtime's parallel figure is used when one exists, otherwise
    /// its typical speed. Every other task uses the per-task lookup.
    /// </summary>
    int LlamaSpeed(string t) => t == "API" ? M.LlamaParallel?.TokensPerSecond ?? M.LlamaTypicalSpeed : M.LlamaSpeed(t);
    /// <summary>
    /// The reference has no API figure, so the reference bar in the "API" group is always drawn at
    /// height 0.
    /// </summary>
    int ReferenceSpeed(string t) => t == "API" ? 0 : M.ReferenceSpeed(t);
    double RefRatio(string t) => M.ReferenceSpeed(t) > 0 ? (double)Speed(t) / M.ReferenceSpeed(t) : 0;
    /// <summary>
    /// Speedup of the model over the base runtime. The divisor is clamped to at least 1, so a
    /// missing base speed of 0 yields the raw speed instead of infinity. For example, 900 against
    /// 300 gives 3.0.
    /// </summary>
    double Rt(string t) => (double)Speed(t) / Math.Max(1, LlamaSpeed(t));
    /// <summary>
    /// Returns 0 when there is no reference data. The divisor is clamped to 1 here as well, which
    /// matters for "API", where ReferenceSpeed returns 0.
    /// </summary>
    double RefSpeedup(string t) => HasRef ? (double)Speed(t) / Math.Max(1, ReferenceSpeed(t)) : 0;
    bool grown;     // animate GROW only after first paint
    int? selected;
    string? selectedModelId;
    /// <summary>
    /// Clears the selected group only when the model actually changes. A re-render with the same
    /// model keeps the detail box open, while a new model cannot inherit an index that points into
    /// a different Tasks array. On the first call with a null ModelId, both values are null and
    /// nothing happens.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (ModelId == selectedModelId) return;
        selectedModelId = ModelId;
        selected = null;
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // The short delay lets the browser paint one frame at zero height before grown switches
        // the values on.
        await Task.Delay(60);
        grown = true;                     // bars render at 0 first …
        StateHasChanged();                // … then this pass transitions them to value
    }
    /// <summary>
    /// The model's own tasks in catalog order, followed by "API" only when Api is non-null. Because
    /// a fresh array is built on every access, an index i means the same group in the bar loop, the
    /// label loop and the detail box, as long as M has not changed in between.
    /// </summary>
    string[] Tasks => M.Speeds.Select(s => s.Task).Concat(Api is null ? [] : new[] { "API" }).ToArray();
    /// <summary>
    /// "API" relies on Api being non-null. That holds because "API" only appears in Tasks when Api
    /// exists. Other tasks are always found, because Tasks is built from M.Speeds.
    /// </summary>
    int Speed(string t) => t == "API" ? Api!.TokensPerSecond : M.Speeds.First(s => s.Task == t).TokensPerSecond;
    (string kind, int v)[] BarValues(string t) => HasRef
        ? [(UiText.YY(), ReferenceSpeed(t)), (UiText.YZ(), LlamaSpeed(t)), (UiText.yA(), Speed(t))]
        : [(UiText.YZ(), LlamaSpeed(t)), (UiText.yA(), Speed(t))];

    // ---- geometry ----
    double GroupW => (W - L - R) / Tasks.Length;
    int Bars => HasRef ? 3 : 2;
    /// <summary>
    /// Bars occupy 66% of a group when there are three of them and 50% when there are two. The rest
    /// is split evenly as padding on either side.
    /// </summary>
    double Inner => GroupW * (HasRef ? 0.66 : 0.50);
    /// <summary>
    /// Example: a 223-unit group with a reference has Inner = 147.18 and Bw = (147.18 − 2·3) / 3 ≈
    /// 47.06.
    /// </summary>
    double Bw => (Inner - G * (Bars - 1)) / Bars;
    /// <summary>
    /// Left edge of bar b in group i: the group start, plus half the leftover padding, plus b bar
    /// widths and gaps. With the numbers above, Bx(1, 2) ≈ 56 + 223 + 37.91 + 100.12 ≈ 417.0.
    /// </summary>
    double Bx(int i, int b) => L + GroupW * i + (GroupW - Inner) / 2 + b * (Bw + G);
    /// <summary>
    /// The scale is set only by the model's own speeds, including the API figure. The base and
    /// reference bars are measured against that same top.
    /// </summary>
    double MaxV => Tasks.Max(Speed);
    double Step => MaxV <= 500 ? 100 : MaxV <= 1000 ? 200 : 250;
    /// <summary>
    /// Adds 8% headroom and rounds up to a whole step. Example: MaxV = 620 gives Step = 200, 620 ×
    /// 1.08 = 669.6, then ceil(3.348) = 4, so Top = 800.
    /// </summary>
    double Top => Math.Ceiling(MaxV * 1.08 / Step) * Step;
    /// <summary>
    /// One tick per step from 0 to Top inclusive. With Top = 800 and Step = 200 this gives 0, 200,
    /// 400, 600 and 800.
    /// </summary>
    IEnumerable<int> Ticks => Enumerable.Range(0, (int)(Top / Step) + 1).Select(i => (int)(i * Step));
    /// <summary>
    /// Maps a value linearly from 0 at Base to Top at T. Example: with Top = 800, Y(400) = 272 −
    /// 0.5 × 232 = 156.
    /// </summary>
    double Y(double v) => Base - v / Top * (Base - T);
    /// <summary>
    /// The invariant culture keeps the decimal separator a dot in attribute values, whatever the
    /// user's culture is.
    /// </summary>
    static string N(double v) => v.ToString(UiText.Is(), CultureInfo.InvariantCulture);

    void ClearSelection() => selected = null;

    /// <summary>
    /// The integer sequence numbers are fixed per source position, and Blazor's diffing matches on
    /// them. Numbers inside loops repeat on every iteration by design. Each number must stay unique
    /// per call site and in source order, so renumber with care when adding or moving calls.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, UiText.bR());
        // Compact mode appends an extra suffix to the root's attribute value. The same flag also
        // switches the header text, hides the per-bar value labels and drops the footnote.
        builder.AddAttribute(1, UiText.br(), UiText.zm() + (Compact ? UiText.rv() : UiText.Bp()));

        // ---- header ----
        builder.OpenElement(2, UiText.bR());
        builder.AddAttribute(3, UiText.br(), UiText.zN());
        builder.OpenElement(4, UiText.bR());
        builder.OpenElement(5, UiText.bR());
        builder.AddAttribute(6, UiText.br(), UiText.zn());
        builder.AddContent(7, Compact ? UiText.zo() : UiText.zO());
        builder.CloseElement();
        builder.AddMarkupContent(8, UiText.lz());
        builder.AddMarkupContent(9, UiText.zP());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, UiText.lO());

        // ---- summary cards ----
        builder.OpenElement(11, UiText.bR());
        builder.AddAttribute(12, UiText.br(), UiText.zp());
        builder.OpenElement(13, UiText.bR());
        builder.AddAttribute(14, UiText.br(), UiText.zQ());
        builder.OpenElement(15, UiText.bR());
        builder.AddAttribute(16, UiText.br(), UiText.zq());
        builder.AddMarkupContent(17, UiText.yw());
        builder.OpenElement(18, UiText.bw());
        // Uses the model's precomputed PeakSpeedup, not a value derived here from Rt.
        builder.AddContent(19, M.PeakSpeedup.ToString(UiText.eg()));
        builder.AddMarkupContent(20, UiText.IG());
        builder.CloseElement();
        builder.AddMarkupContent(21, UiText.zR());
        builder.CloseElement();
        builder.AddMarkupContent(22, UiText.lz());
        builder.OpenElement(23, UiText.bR());
        builder.AddAttribute(24, UiText.br(), UiText.zr());
        builder.AddMarkupContent(25, UiText.zS());
        builder.OpenElement(26, UiText.cy());
        builder.AddContent(27, BaseName);
        builder.CloseElement();
        builder.AddMarkupContent(28, UiText.zs());
        builder.AddContent(29, M.LlamaTypicalSpeed);
        builder.AddContent(30, UiText.zT());
        builder.AddMarkupContent(31, UiText.zt());
        builder.AddContent(32, M.PeakSpeed);
        builder.AddMarkupContent(33, UiText.zU());
        builder.CloseElement();
        builder.CloseElement();

        // The reference card is emitted only when reference speeds exist. Its peak comes from
        // RefPeak and its typical figure from RefTypicalSpeed.
        if (HasRef)
        {
            builder.OpenElement(34, UiText.bR());
            builder.AddAttribute(35, UiText.br(), UiText.zQ());
            builder.OpenElement(36, UiText.bR());
            builder.AddAttribute(37, UiText.br(), UiText.zq());
            builder.AddMarkupContent(38, UiText.yw());
            builder.OpenElement(39, UiText.bw());
            builder.AddContent(40, RefPeak.ToString(UiText.Cc()));
            builder.AddMarkupContent(41, UiText.IG());
            builder.CloseElement();
            builder.AddMarkupContent(42, UiText.zR());
            builder.CloseElement();
            builder.AddMarkupContent(43, UiText.OS());
            builder.OpenElement(44, UiText.bR());
            builder.AddAttribute(45, UiText.br(), UiText.zr());
            builder.AddMarkupContent(46, UiText.zu());
            builder.OpenElement(47, UiText.cy());
            builder.AddContent(48, M.ReferenceModel);
            builder.CloseElement();
            builder.AddMarkupContent(49, UiText.zV());
            builder.AddContent(50, RefTypicalSpeed);
            builder.AddContent(51, UiText.zT());
            builder.AddMarkupContent(52, UiText.zv());
            builder.AddContent(53, M.PeakSpeed);
            builder.AddMarkupContent(54, UiText.zW());
            builder.CloseElement();
            builder.CloseElement();
        }

        // The pattern both tests for null and binds the stream entry, so the card reads its fields
        // without repeated null-forgiving access.
        if (Api is { } api)
        {
            builder.OpenElement(55, UiText.bR());
            builder.AddAttribute(56, UiText.br(), UiText.zQ());
            builder.OpenElement(57, UiText.bR());
            builder.AddAttribute(58, UiText.br(), UiText.zq());
            builder.AddMarkupContent(59, UiText.zw());
            builder.OpenElement(60, UiText.bw());
            builder.AddContent(61, api.TokensPerSecond.ToString(UiText.bE()));
            builder.CloseElement();
            builder.AddMarkupContent(62, UiText.yR());
            builder.CloseElement();
            builder.AddMarkupContent(63, UiText.OS());
            builder.OpenElement(64, UiText.bR());
            builder.AddAttribute(65, UiText.br(), UiText.zr());
            builder.OpenElement(66, UiText.cy());
            builder.AddContent(67, api.Streams);
            builder.AddContent(68, UiText.zX());
            builder.CloseElement();
            builder.AddMarkupContent(69, UiText.zx());
            // Uses the same Rt("API") ratio that the chart label and detail box show. It therefore
            // compares against the base runtime's parallel figure when one exists.
            builder.AddContent(70, Rt("API").ToString(UiText.eg()));
            builder.AddMarkupContent(71, UiText.zY());
            builder.AddContent(72, BaseName);
            builder.AddContent(73, UiText.zy());
            var parallel = M.LlamaParallel;
            // Adds a stream-count phrase only when the base runtime has a parallel entry.
            builder.AddContent(74, parallel is null ? UiText.Bp() : $"{UiText.mK()}{parallel.Streams}{UiText.zZ()}");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(75, UiText.lO());

        // ---- legend ----
        builder.OpenElement(76, UiText.bR());
        builder.AddAttribute(77, UiText.br(), UiText.zz());
        if (HasRef)
        {
            builder.OpenElement(78, UiText.bw());
            builder.AddMarkupContent(79, UiText.aAA());
            builder.AddContent(80, M.ReferenceModel);
            builder.AddMarkupContent(81, UiText.aAa());
            builder.CloseElement();
        }
        builder.OpenElement(82, UiText.bw());
        builder.AddMarkupContent(83, UiText.aAB());
        builder.AddContent(84, BaseName);
        builder.AddMarkupContent(85, UiText.aAa());
        builder.CloseElement();
        builder.AddMarkupContent(86, UiText.lw());
        builder.OpenElement(87, UiText.bw());
        builder.AddMarkupContent(88, UiText.aAb());
        builder.AddContent(89, M.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(90, UiText.lO());

        // ---- chart ----
        builder.OpenElement(91, UiText.bR());
        builder.AddAttribute(92, UiText.br(), UiText.aAC());
        // A click on the chart container calls ClearSelection. The group hit areas further down
        // set selected instead.
        builder.AddAttribute(93, UiText.uT(), EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
        builder.OpenElement(94, UiText.Ku());
        builder.AddAttribute(95, UiText.Kv(), UiText.ur() + W.ToString() + UiText.bJ() + Hh.ToString());
        builder.AddAttribute(96, UiText.lp(), UiText.jX());
        builder.AddAttribute(97, UiText.Qn(), AriaLabel);

        builder.OpenElement(98, UiText.aAc());
        builder.OpenElement(99, UiText.aAD());
        // The U suffix makes this definition id unique per instance. The bar group and the model
        // bars refer to it by the same suffix.
        builder.AddAttribute(100, UiText.Ed(), UiText.aAd() + U);
        builder.OpenElement(101, UiText.uy());
        builder.AddAttribute(102, UiText.em(), L);
        builder.AddAttribute(103, UiText.uz(), UiText.Cc());
        builder.AddAttribute(104, UiText.VA(), W - L - R);
        builder.AddAttribute(105, UiText.Va(), Base);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(106, UiText.OS());
        builder.OpenElement(107, UiText.aAE());
        builder.AddAttribute(108, UiText.Ed(), UiText.aAe() + U);
        builder.AddAttribute(109, UiText.uu(), UiText.Cc());
        builder.AddAttribute(110, UiText.uv(), UiText.Cc());
        builder.AddAttribute(111, UiText.uV(), UiText.Cc());
        builder.AddAttribute(112, UiText.uW(), UiText.Kb());
        builder.AddMarkupContent(113, UiText.aAF());
        builder.CloseElement();
        builder.CloseElement();

        // Each tick gets a full-width grid line at its Y position and a label placed 8 units left
        // of the plot and 4 units lower, so that it sits beside the line.
        foreach (var tick in Ticks)
        {
            var ty = Y(tick);
            builder.OpenElement(114, UiText.ut());
            builder.AddAttribute(115, UiText.br(), UiText.aAf());
            builder.AddAttribute(116, UiText.uu(), L);
            builder.AddAttribute(117, UiText.uV(), W - R);
            builder.AddAttribute(118, UiText.uv(), N(ty));
            builder.AddAttribute(119, UiText.uW(), N(ty));
            builder.CloseElement();
            builder.AddMarkupContent(120, UiText.OS());
            builder.OpenElement(121, UiText.aAG());
            builder.OpenElement(122, UiText.gz());
            builder.AddAttribute(123, UiText.br(), UiText.aAg());
            builder.AddAttribute(124, UiText.em(), L - 8);
            builder.AddAttribute(125, UiText.uz(), N(ty + 4));
            builder.AddAttribute(126, UiText.aAH(), UiText.aAh());
            builder.AddContent(127, tick);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(128, UiText.gz());
        builder.AddAttribute(129, UiText.br(), UiText.aAg());
        builder.AddAttribute(130, UiText.em(), L - 8);
        // The axis title is placed at y = 26, which is above the plot top at T = 40.
        builder.AddAttribute(131, UiText.uz(), N(26));
        builder.AddAttribute(132, UiText.aAH(), UiText.aAh());
        builder.AddContent(133, UiText.aAI());
        builder.CloseElement();
        builder.AddMarkupContent(134, UiText.lz());

        // bars
        builder.OpenElement(135, UiText.aAG());
        builder.AddAttribute(136, UiText.aAi(), UiText.aAJ() + U + UiText.CH());
        for (var i = 0; i < Tasks.Length; i++)
        {
            var task = Tasks[i];
            // When some group is selected, every other group's bars get an extra suffix on their
            // attribute value. With no selection, or for the selected group itself, nothing is
            // added.
            var dim = selected is int sel && sel != i ? UiText.kY() : UiText.Bp();
            var bars = BarValues(task);
            for (var b = 0; b < bars.Length; b++)
            {
                // Until grown is set, every bar is built with value 0, so Y(0) = Base.
                var v = grown ? bars[b].v : 0;
                var x = Bx(i, b);
                // The model's own bar is recognised by its kind label. It takes a separate branch
                // that adds an attribute pointing at this instance's U-suffixed definition. The
                // other bars put their kind into the attribute value instead.
                if (bars[b].kind == UiText.yA())
                {
                    builder.OpenElement(137, UiText.uy());
                    builder.AddAttribute(138, UiText.br(), UiText.aAj() + dim);
                    builder.AddAttribute(139, UiText.em(), N(x));
                    builder.AddAttribute(140, UiText.VA(), N(Bw));
                    builder.AddAttribute(141, UiText.aAK(), UiText.dj());
                    builder.AddAttribute(142, UiText.kA(), UiText.aAk() + U + UiText.CH());
                    // The string combines the bar's top, Y(v), with a length of Base − Y(v) + 6
                    // that reaches 6 units past the baseline. A zero-height bar therefore still
                    // gets a length of 6.
                    builder.AddAttribute(143, UiText.bX(), UiText.aAL() + N(Y(v)) + UiText.aAl() + N(Base - Y(v) + 6) + UiText.IL());
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(144, UiText.uy());
                    builder.AddAttribute(145, UiText.br(), UiText.aAM() + bars[b].kind + UiText.bJ() + dim);
                    builder.AddAttribute(146, UiText.em(), N(x));
                    builder.AddAttribute(147, UiText.VA(), N(Bw));
                    builder.AddAttribute(148, UiText.aAK(), UiText.dj());
                    builder.AddAttribute(149, UiText.bX(), UiText.aAL() + N(Y(v)) + UiText.aAl() + N(Base - Y(v) + 6) + UiText.IL());
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(150, UiText.lz());

        // The baseline is drawn after the bars, so it sits on top of their lower ends.
        builder.OpenElement(151, UiText.ut());
        builder.AddAttribute(152, UiText.br(), UiText.aAm());
        builder.AddAttribute(153, UiText.uu(), L);
        builder.AddAttribute(154, UiText.uV(), W - R);
        builder.AddAttribute(155, UiText.uv(), Base);
        builder.AddAttribute(156, UiText.uW(), Base);
        builder.CloseElement();

        // labels, ratios and hit areas
        for (var i = 0; i < Tasks.Length; i++)
        {
            // A per-iteration copy for the click lambda. The for-loop variable i is a single
            // variable shared by all iterations, so capturing it directly would make every handler
            // see the final value.
            var index = i;
            var task = Tasks[i];
            // cx is the horizontal centre of the group, used for the task labels. lastX is the
            // centre of the model's bar, used for the ratio label.
            var cx = L + GroupW * i + GroupW / 2;
            var bars = BarValues(task);
            var lastX = Bx(i, bars.Length - 1) + Bw / 2;
            // The "API" group gets a vertical divider at its left edge, spanning T to Base, plus a
            // second label line below the name that shows the stream count.
            if (task == "API")
            {
                builder.OpenElement(157, UiText.ut());
                builder.AddAttribute(158, UiText.br(), UiText.aAN());
                builder.AddAttribute(159, UiText.uu(), N(L + GroupW * i));
                builder.AddAttribute(160, UiText.uV(), N(L + GroupW * i));
                builder.AddAttribute(161, UiText.uv(), T);
                builder.AddAttribute(162, UiText.uW(), Base);
                builder.CloseElement();
                builder.AddMarkupContent(163, UiText.ln());
                builder.OpenElement(164, UiText.aAG());
                builder.OpenElement(165, UiText.gz());
                builder.AddAttribute(166, UiText.br(), UiText.aAn());
                builder.AddAttribute(167, UiText.em(), N(cx));
                builder.AddAttribute(168, UiText.uz(), Base + 22);
                builder.AddAttribute(169, UiText.aAH(), UiText.aAO());
                builder.AddContent(170, "API");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(171, UiText.ln());
                builder.OpenElement(172, UiText.aAG());
                builder.OpenElement(173, UiText.gz());
                builder.AddAttribute(174, UiText.br(), UiText.df());
                builder.AddAttribute(175, UiText.em(), N(cx));
                builder.AddAttribute(176, UiText.uz(), Base + 38);
                builder.AddAttribute(177, UiText.aAH(), UiText.aAO());
                builder.AddContent(178, Api!.Streams);
                builder.AddContent(179, UiText.zX());
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(180, UiText.aAG());
                builder.OpenElement(181, UiText.gz());
                builder.AddAttribute(182, UiText.br(), UiText.aAo());
                builder.AddAttribute(183, UiText.em(), N(cx));
                builder.AddAttribute(184, UiText.uz(), Base + 22);
                builder.AddAttribute(185, UiText.aAH(), UiText.aAO());
                builder.AddContent(186, task);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(187, UiText.aAG());
            // The ratio label's attribute value gains a suffix once grown is set. Its vertical
            // position is 10 units above the top of the model's bar.
            builder.AddAttribute(188, UiText.br(), UiText.aAP() + (grown ? UiText.hp() : UiText.Bp()));
            builder.AddAttribute(189, UiText.bX(), UiText.aAp() + N(Y(Speed(task)) - 10) + UiText.aAQ());
            builder.OpenElement(190, UiText.gz());
            builder.AddAttribute(191, UiText.em(), N(lastX));
            builder.AddAttribute(192, UiText.uz(), UiText.Cc());
            builder.AddAttribute(193, UiText.aAH(), UiText.aAO());
            builder.AddContent(194, Rt(task).ToString(UiText.eg()));
            builder.AddMarkupContent(195, UiText.IG());
            builder.CloseElement();
            builder.CloseElement();

            // Value labels are drawn for every bar except the last one, the model's own, because
            // its figure is already in the ratio label. They appear only in full mode and only
            // after grown is set, so they never sit above zero-height bars.
            if (!Compact && grown)
            {
                for (var j = 0; j < bars.Length - 1; j++)
                {
                    builder.OpenElement(196, UiText.aAG());
                    builder.OpenElement(197, UiText.gz());
                    builder.AddAttribute(198, UiText.br(), UiText.aAq());
                    builder.AddAttribute(199, UiText.em(), N(Bx(i, j) + Bw / 2));
                    builder.AddAttribute(200, UiText.uz(), N(Y(bars[j].v) - 7));
                    builder.AddAttribute(201, UiText.aAH(), UiText.aAO());
                    builder.AddContent(202, bars[j].v);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // The hit area covers the whole group width from T to Base. Clicking it stores the
            // captured index as selected, which re-renders with the detail box and with the other
            // groups dimmed.
            builder.OpenElement(203, UiText.uy());
            builder.AddAttribute(204, UiText.br(), UiText.aAR());
            builder.AddAttribute(205, UiText.em(), N(L + GroupW * i));
            builder.AddAttribute(206, UiText.uz(), T);
            builder.AddAttribute(207, UiText.VA(), N(GroupW));
            builder.AddAttribute(208, UiText.Va(), Base - T);
            builder.AddAttribute(209, UiText.aAr(), EventCallback.Factory.Create<MouseEventArgs>(this, () => selected = index));
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- detail box for the selected task ----
        if (selected is int shown)
        {
            var task = Tasks[shown];
            // The box is anchored at the centre of the model's bar, given as a percentage of W.
            // Example: lastX = 441 gives 441 / 960 × 100 ≈ 45.9.
            var left = (Bx(shown, BarValues(task).Length - 1) + Bw / 2) / W * 100;
            // Vertical anchor: the top of the model's bar as a percentage of Hh.
            var top = Y(Speed(task)) / Hh * 100;
            builder.OpenElement(210, UiText.bR());
            // When the anchor is beyond 70% of the width, an extra suffix is added to the box's
            // attribute value.
            builder.AddAttribute(211, UiText.br(), UiText.aAS() + (left > 70 ? UiText.aAs() : UiText.Bp()));
            builder.AddAttribute(212, UiText.bX(), UiText.jb() + N(left) + UiText.aAT() + N(top) + UiText.CD());
            builder.OpenElement(213, UiText.bR());
            builder.AddAttribute(214, UiText.br(), UiText.aAt());
            // Ordinary tasks show their name. The "API" group shows a phrase built around its
            // stream count instead.
            builder.AddContent(215, task != "API" ? task : $"{UiText.aAU()}{Api!.Streams}{UiText.aAu()}");
            builder.CloseElement();
            // The reference row is skipped for "API" because ReferenceSpeed returns 0 there.
            if (HasRef && task != "API")
            {
                builder.OpenElement(216, UiText.bR());
                builder.AddAttribute(217, UiText.br(), UiText.GI());
                builder.AddMarkupContent(218, UiText.aAA());
                builder.AddContent(219, M.ReferenceModel);
                builder.AddMarkupContent(220, UiText.aAa());
                builder.OpenElement(221, UiText.cy());
                builder.AddContent(222, ReferenceSpeed(task));
                builder.AddContent(223, UiText.GM());
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(224, UiText.bR());
            builder.AddAttribute(225, UiText.br(), UiText.GI());
            builder.AddMarkupContent(226, UiText.aAB());
            builder.AddContent(227, BaseName);
            builder.AddMarkupContent(228, UiText.aAa());
            builder.OpenElement(229, UiText.cy());
            builder.AddContent(230, LlamaSpeed(task));
            builder.AddContent(231, UiText.GM());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(232, UiText.OS());
            builder.OpenElement(233, UiText.bR());
            builder.AddAttribute(234, UiText.br(), UiText.GI());
            builder.AddMarkupContent(235, UiText.aAb());
            builder.AddContent(236, M.Name);
            builder.OpenElement(237, UiText.cy());
            builder.AddContent(238, Speed(task).ToString(UiText.bE()));
            builder.AddContent(239, UiText.GM());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(240, UiText.OS());
            builder.OpenElement(241, UiText.bR());
            builder.AddAttribute(242, UiText.br(), UiText.aAV());
            builder.AddContent(243, Rt(task).ToString(UiText.eg()));
            builder.AddMarkupContent(244, UiText.aAv());
            builder.AddContent(245, BaseName);
            // The second speedup, against the reference, is appended only for non-API tasks of
            // models with reference data.
            builder.AddContent(246, !HasRef || task == "API"
                ? UiText.Bp()
                : $"{UiText.eG()}{RefSpeedup(task).ToString(UiText.eg())}{UiText.aAv()}{M.ReferenceModel}");
            builder.CloseElement();
            // The "API" detail adds a note about the base runtime. It shows the parallel stream
            // count when a parallel entry exists, and a fixed text otherwise.
            if (task == "API")
            {
                builder.OpenElement(247, UiText.bR());
                builder.AddAttribute(248, UiText.br(), UiText.GI());
                builder.AddAttribute(249, UiText.bX(), UiText.aAW());
                builder.AddContent(250, BaseName);
                builder.AddContent(251, UiText.aAw());
                var llamaParallel = M.LlamaParallel;
                builder.AddContent(252, llamaParallel is null ? UiText.aAX() : $"{llamaParallel.Streams}{UiText.aAx()}");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- footnote ----
        if (!Compact)
        {
            builder.OpenElement(253, UiText.bR());
            builder.AddAttribute(254, UiText.br(), UiText.aAY());
            builder.AddMarkupContent(255, UiText.aAy());
            builder.AddContent(256, BaseName);
            builder.AddContent(257, UiText.ZQ());
            builder.AddContent(258, M.LlamaBuild);
            builder.AddContent(259, HasRef ? UiText.mQ() + M.ReferenceModel + UiText.ZQ() + M.ReferenceBuild : UiText.Bp());
            builder.AddMarkupContent(260, UiText.aAZ());
            builder.AddContent(261, M.Name);
            builder.AddMarkupContent(262, UiText.aAz());
            builder.AddContent(263, BaseName);
            builder.AddMarkupContent(264, UiText.aaA());
            // The streaming sentence appears only when an API entry exists.
            if (Api is { } stream)
            {
                builder.OpenElement(265, UiText.bw());
                builder.AddContent(266, UiText.aaa());
                builder.AddContent(267, M.Name);
                builder.AddContent(268, UiText.aaB());
                builder.AddContent(269, stream.Streams);
                builder.AddMarkupContent(270, UiText.aab());
                builder.AddContent(271, BaseName);
                builder.AddContent(272, UiText.aaC());
                // Falls back to 1 stream when the base runtime has no parallel entry. In that case
                // LlamaSpeed("API") on the next line is its typical speed.
                builder.AddContent(273, M.LlamaParallel?.Streams ?? 1);
                builder.AddContent(274, UiText.aac());
                builder.AddContent(275, LlamaSpeed("API"));
                builder.AddContent(276, UiText.aaD());
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
