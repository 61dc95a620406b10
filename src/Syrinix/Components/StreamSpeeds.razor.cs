/*
 * Renders a benchmark panel for one model's StreamSpeeds: a summary built on the last entry, a
 * table with one row per entry, a licensing block, action buttons and a footnote. Speeds are
 * compared with defSpeed, which is the model's LlamaParallel rate or, when that is null,
 * LlamaTypicalSpeed. Bar widths are scaled to the fastest entry. The licensing block and the plan
 * button depend on LicenseManager.IsLicensed, and both buttons route through the injected UiState.
 * Nothing is rendered when the model has no speed entries.
 */
using System.Globalization;
using System.Linq;
using Syrinix.Services;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Txt = Assets.UiText;

namespace Syrinix.Components;

public class StreamSpeeds : ComponentBase
{
    [Parameter, EditorRequired] public ModelInfo Model { get; set; } = null!;
    [Inject] private LicenseManager License { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;

    /// <summary>
    /// Multiplies tokens per second by 86400, the seconds in a day, then picks a scale: 1e9 or more
    /// is divided by 1e9, anything smaller by 1e6, each with its own format and suffix. For
    /// example, 20000 gives 1.728e9 and is shown from 1.728, while 500 gives 43,200,000 and is
    /// shown from 43.2.
    /// </summary>
    private static string DaysSavedPerMonth(int speed)
    {
        double days = speed * 86400d;
        return days >= 1e9
            ? (days / 1e9).ToString(Txt.eg()) + Txt.aag()
            : (days / 1e6).ToString(Txt.Cc()) + Txt.aaG();
    }

    private void OpenApiPage() => Ui.Go(AppPage.Api);
    private void OpenPlan() => Ui.OpenLicense(null);

    /// <summary>
    /// Uses two sequence numbers, sequence for the element and sequence + 1 for its class
    /// attribute, so callers advance by two after each call. The element is left open for the
    /// caller to close.
    /// </summary>
    private static void OpenClassed(RenderTreeBuilder builder, int sequence, string element, string cssClass)
    {
        builder.OpenElement(sequence, element);
        builder.AddAttribute(sequence + 1, Txt.br(), cssClass);
    }

    /// <summary>
    /// Uses three sequence numbers, sequence through sequence + 2, so the next literal at a call
    /// site skips three. The icon size is fixed at 16.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, Txt.bY(), name);
        builder.AddComponentParameter(sequence + 2, Txt.bZ(), 16);
        builder.CloseComponent();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var speeds = Model.StreamSpeeds;
        // Max throws on an empty sequence, so an empty list falls back to 1, which also keeps the
        // bar-width divisor nonzero.
        int maxSpeed = speeds.Length > 0 ? speeds.Max(s => s.TokensPerSecond) : 1;
        // The last entry, not necessarily the fastest, is the headline result. It is null only
        // when the list is empty.
        var best = speeds.Length > 0 ? speeds[^1] : null;
        var def = Model.LlamaParallel;
        // Clamped to at least 1 so that every ratio divided by defSpeed has a nonzero divisor,
        // even when the typical speed is 0 or negative.
        int defSpeed = Math.Max(1, def?.TokensPerSecond ?? Model.LlamaTypicalSpeed);
        var modelName = Model.BaseModel.Length > 0 ? Model.BaseModel : Txt.zK();
        // Returning before any element is opened leaves the component with an empty render tree.
        if (best is null) return;

        string div = Txt.bR(), span = Txt.bw(), button = Txt.bt();

        OpenClassed(builder, 0, div, Txt.aaH());

        OpenClassed(builder, 2, div, Txt.aah());
        builder.OpenElement(4, div);
        builder.AddMarkupContent(5, Txt.aaI());
        OpenClassed(builder, 6, div, Txt.aai());
        builder.AddContent(8, Txt.aaJ());
        OpenClassed(builder, 9, span, Txt.aaj());
        builder.AddContent(11, best.TokensPerSecond.ToString(Txt.bE()));
        builder.CloseElement();
        builder.AddContent(12, Txt.aaK());
        builder.CloseElement();
        builder.AddMarkupContent(13, Txt.bz());
        OpenClassed(builder, 14, Txt.dF(), Txt.aak());
        builder.AddMarkupContent(16, Txt.aaL());
        builder.AddContent(17, best.Streams);
        builder.AddContent(18, Txt.aal());
        builder.OpenElement(19, Txt.cy());
        // Gives the speedup of the headline entry over the default. For example, 1200 tokens/s
        // against a defSpeed of 300 gives 4.
        builder.AddContent(20, (best.TokensPerSecond / (double)defSpeed).ToString(Txt.eg()));
        builder.AddMarkupContent(21, Txt.aaM());
        builder.CloseElement();
        builder.AddMarkupContent(22, Txt.aam());
        builder.AddContent(23, modelName);
        builder.AddContent(24, Txt.zy());
        // Without a LlamaParallel entry, a fixed text replaces the streams-and-speed description.
        builder.AddContent(25, def is null
            ? Txt.Bp()
            : $"{Txt.aaN()}{def.Streams}{Txt.aan()}{def.TokensPerSecond.ToString(Txt.bE())}{Txt.aaO()}");
        builder.AddMarkupContent(26, Txt.aao());
        builder.OpenElement(27, Txt.cy());
        builder.AddContent(28, DaysSavedPerMonth(best.TokensPerSecond));
        builder.CloseElement();
        builder.AddContent(29, Txt.aaP());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(30, Txt.Ce());
        OpenClassed(builder, 31, div, Txt.aap());
        builder.AddAttribute(33, Txt.lp(), Txt.bA());
        builder.AddAttribute(34, Txt.Qn(), Txt.aaQ());
        OpenClassed(builder, 35, div, Txt.aaq());
        builder.AddAttribute(37, Txt.lp(), Txt.Dv());
        builder.AddMarkupContent(38, Txt.aaR());
        builder.AddMarkupContent(39, Txt.aar());
        builder.AddMarkupContent(40, Txt.aaS());
        builder.OpenElement(41, span);
        builder.AddContent(42, Txt.aas());
        builder.AddContent(43, Model.BaseModel.Length > 0 ? Model.BaseModel : Txt.Yx());
        builder.AddContent(44, def is null ? Txt.Bp() : $"{Txt.mK()}{def.Streams}{Txt.aaT()}");
        builder.CloseElement();
        builder.CloseElement();

        // Each row reuses sequence numbers 45 to 75, because sequence numbers follow source
        // position, not iteration.
        foreach (var s in speeds)
        {
            OpenClassed(builder, 45, div, Txt.aat());
            builder.AddAttribute(47, Txt.lp(), Txt.Dv());

            OpenClassed(builder, 48, span, Txt.aaU());
            builder.AddContent(50, s.Streams);
            builder.AddContent(51, Txt.bJ());
            builder.OpenElement(52, Txt.dA());
            builder.AddContent(53, s.Streams == 1 ? Txt.aaV() : Txt.aau());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, Txt.cf());

            OpenClassed(builder, 55, span, Txt.aav());
            builder.AddContent(57, s.TokensPerSecond.ToString(Txt.bE()));
            builder.AddContent(58, Txt.bJ());
            builder.AddMarkupContent(59, Txt.yR());
            builder.CloseElement();
            builder.AddMarkupContent(60, Txt.cf());

            OpenClassed(builder, 61, span, Txt.aaW());
            builder.OpenElement(63, Txt.sj());
            // Bar width is the row speed as a percentage of maxSpeed; for example, 100 against a
            // maximum of 400 gives 25. Invariant culture keeps a dot as the decimal separator
            // whatever the current culture is.
            builder.AddAttribute(64, Txt.bX(),
                Txt.fA() + (100d * s.TokensPerSecond / maxSpeed).ToString(Txt.Is(), CultureInfo.InvariantCulture) + Txt.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, Txt.cf());

            OpenClassed(builder, 66, span, Txt.aaw());
            builder.AddContent(68, Txt.yi());
            // Shows throughput per stream, so a row with 4 streams at 800 tokens/s shows 200.
            builder.AddContent(69, (s.TokensPerSecond / (double)s.Streams).ToString(Txt.bE()));
            builder.AddContent(70, Txt.GM());
            builder.CloseElement();
            builder.AddMarkupContent(71, Txt.cf());

            OpenClassed(builder, 72, span, Txt.aaX());
            // Computes the same speedup ratio as the summary, per row, against defSpeed.
            builder.AddContent(74, (s.TokensPerSecond / (double)defSpeed).ToString(Txt.eg()));
            builder.AddMarkupContent(75, Txt.IG());
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(76, Txt.Ce());
        OpenClassed(builder, 77, div, Txt.aax());
        OpenClassed(builder, 79, div, Txt.aaY());
        // Licensed users see their plan name, and everyone else sees the free API limit and the
        // two prices.
        if (License.IsLicensed)
        {
            builder.OpenElement(81, Txt.cy());
            builder.AddContent(82, Txt.aay());
            builder.AddContent(83, License.PlanName);
            builder.AddContent(84, Txt.aaZ());
            builder.CloseElement();
            builder.AddMarkupContent(85, Txt.cf());
            builder.AddMarkupContent(86, Txt.aaz());
        }
        else
        {
            builder.OpenElement(87, Txt.cy());
            builder.AddContent(88, Txt.aBA());
            builder.AddContent(89, LicenseManager.FreeApiLimit);
            builder.AddContent(90, Txt.aBa());
            builder.CloseElement();
            builder.AddMarkupContent(91, Txt.cf());
            builder.OpenElement(92, span);
            builder.AddContent(93, Txt.aBB());
            builder.AddContent(94, LicenseManager.PriceApi1000);
            builder.AddMarkupContent(95, Txt.aBb());
            builder.AddContent(96, LicenseManager.PriceUnlimited);
            builder.AddContent(97, Txt.aBC());
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(98, Txt.Cd());
        OpenClassed(builder, 99, div, Txt.aBc());
        OpenClassed(builder, 101, button, Txt.gg());
        builder.AddAttribute(103, Txt.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenApiPage));
        AddIcon(builder, 104, Txt.CP());
        builder.AddContent(107, Txt.aBD());
        builder.CloseElement();
        // The plan button only appears for unlicensed users, and sequence numbers 108 to 114 are
        // simply not emitted otherwise.
        if (!License.IsLicensed)
        {
            OpenClassed(builder, 108, button, Txt.et());
            builder.AddAttribute(110, Txt.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenPlan));
            AddIcon(builder, 111, Txt.CX());
            builder.AddContent(114, Txt.aBd());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(115, Txt.Ce());
        OpenClassed(builder, 116, div, Txt.aBE());
        builder.AddMarkupContent(118, Txt.aBe());
        builder.AddContent(119, modelName);
        builder.AddContent(120, Txt.aAw());
        // When LlamaParallel is null, the footnote falls back to defSpeed, which at this point is
        // the clamped LlamaTypicalSpeed.
        builder.AddContent(121, def is not null
            ? $"{Txt.aBF()}{def.Streams}{Txt.aBf()}{def.TokensPerSecond.ToString(Txt.bE())}{Txt.aBG()}"
            : $"{Txt.yi()}{defSpeed}{Txt.aBg()}");
        builder.AddMarkupContent(122, Txt.aBH());
        builder.CloseElement();

        builder.CloseElement();
    }
}
