using System;
using System.Globalization;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Assets;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Syrinix.Components;

/// <summary>The read-out of one feature's allowance, for the page header and the account view alike.</summary>
/// <remarks>
/// <para>
/// It subscribes to the license's state changes because a license can change while this page is already
/// open, and the counts must follow it.  The handler is added in <see cref="OnInitialized"/> and removed in
/// <see cref="Dispose"/>, because the license manager outlives every page.
/// </para>
/// </remarks>
public class Allowance : ComponentBase, IDisposable
{
    private AppFeature feature;

    private bool compact;

    private EventCallback onClick;

    private UiState ui;

    private LicenseManager license;

    private string label = UiText.Bp();

    private string iconName = UiText.Ch();

    /// <summary>The feature area whose allowance is shown.</summary>
    [Parameter, EditorRequired]
    public AppFeature Feature
    {
        get
        {
            return feature;
        }
        set
        {
            feature = value;
        }
    }

    /// <summary>The caption shown beside the icon in the expanded rendering.</summary>
    [Parameter]
    public string Label
    {
        get
        {
            return label;
        }
        set
        {
            label = value;
        }
    }

    /// <summary>The icon shown in the expanded rendering.</summary>
    [Parameter]
    public string IconName
    {
        get
        {
            return iconName;
        }
        set
        {
            iconName = value;
        }
    }

    /// <summary>A smaller button for a narrow surface — the page header.</summary>
    [Parameter]
    public bool Compact
    {
        get
        {
            return compact;
        }
        set
        {
            compact = value;
        }
    }

    /// <summary>When set, runs on a click instead of opening the account view.</summary>
    [Parameter]
    public EventCallback OnClick
    {
        get
        {
            return onClick;
        }
        set
        {
            onClick = value;
        }
    }

    [Inject]
    private UiState Ui
    {
        get
        {
            return ui;
        }
        set
        {
            ui = value;
        }
    }

    [Inject]
    private LicenseManager License
    {
        get
        {
            return license;
        }
        set
        {
            license = value;
        }
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        License.AddStateChangedHandler(Refresh);
    }

    private void Refresh()
    {
        // License state can change off the renderer's dispatcher, so the re-render is marshalled
        // through InvokeAsync rather than calling StateHasChanged directly.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs the caller's own click when one is set; otherwise opens the account view, with this feature's
    /// exhausted-allowance message on top when it is spent.
    /// </summary>
    private async Task OnAllowanceClickedAsync()
    {
        UsageInfo creDit;

        if (OnClick.HasDelegate)
        {
            // A caller's callback replaces the default action, and the return keeps the account
            // view from opening as well.
            await OnClick.InvokeAsync();
            return;
        }

        creDit = License.GetFeatureUsage(Feature);
        // The exhausted-allowance message is passed only for a limited, spent feature. Otherwise
        // null opens the account view plainly.
        Ui.OpenLicense(!License.IsFeatureUnlimited(Feature) && creDit.Exhausted ? License.BuildFeatureExhaustedMessage(Feature, creDit) : null);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The same Refresh method group is passed as in OnInitialized, so the delegate compares
        // equal and is removed.
        License.RemoveStateChangedHandler(Refresh);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and let the renderer diff frames. They must
    /// stay unique literals and must not be computed at run time.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b)
    {
        UsageInfo creDit;

        bool quiver;

        string heading;

        // The allowance this area counts down, in its own terms.
        creDit = License.GetFeatureUsage(Feature);
        // Being unlimited overrides the usage counts in every branch below, even when they report
        // exhaustion.
        quiver = License.IsFeatureUnlimited(Feature);
        heading = LicenseManager.GetFeatureLabels(Feature).Item2;

        b.OpenElement(0, UiText.bt());
        // The unlimited state is tested first, then exhausted, then low. Low means a fifth or less
        // remains: with Limit 50, Remaining 10 gives 50 <= 50, so it counts as low.
        b.AddAttribute(1, UiText.br(), UiText.rV() + (quiver ? UiText.Fv() : creDit.Exhausted ? UiText.FV() : creDit.Remaining * 5 <= creDit.Limit ? UiText.LW() : UiText.Bp()) + UiText.bJ() + (Compact ? UiText.rv() : UiText.Bp()));
        b.AddAttribute(2, UiText.bv(), quiver ? License.PlanName + UiText.rw() + heading : heading + UiText.rW());
        b.AddAttribute<MouseEventArgs>(3, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<Task>(OnAllowanceClickedAsync)));

        if (Compact)
        {
            if (quiver)
            {
                b.OpenElement(4, UiText.bw());
                b.AddAttribute(5, UiText.br(), UiText.Fy());
                b.OpenComponent<Icon>(6);
                b.AddComponentParameter(7, UiText.bY(), (object)UiText.CX());
                b.AddComponentParameter(8, UiText.bZ(), (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                b.CloseComponent();
                b.AddContent(9, UiText.rX());
                b.CloseElement();
            }
            else
            {
                b.OpenElement(10, UiText.bw());
                b.AddAttribute(11, UiText.br(), UiText.Fy());
                // The compact form shows only the remaining count, with no limit or bar.
                b.AddContent(12, creDit.Remaining.ToString(UiText.bE()));
                b.AddMarkupContent(13, UiText.rx());
                b.CloseElement();
            }
        }
        else
        {
            b.OpenElement(14, UiText.bw());
            b.AddAttribute(15, UiText.br(), UiText.FX());
            b.OpenComponent<Icon>(16);
            b.AddComponentParameter(17, UiText.bY(), (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(IconName));
            b.AddComponentParameter(18, UiText.bZ(), (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
            b.CloseComponent();
            b.AddContent(19, Label);
            b.CloseElement();

            if (quiver)
            {
                b.AddMarkupContent(20, UiText.rY());

                b.OpenElement(21, UiText.bw());
                b.AddAttribute(22, UiText.br(), UiText.Dp());
                b.AddContent(23, License.PlanName);
                b.CloseElement();
            }
            else
            {
                b.OpenElement(24, UiText.bw());
                b.AddAttribute(25, UiText.br(), UiText.Fy());
                b.AddContent(26, creDit.Remaining.ToString(UiText.bE()));
                b.OpenElement(27, UiText.dA());
                b.AddContent(28, UiText.hl());
                b.AddContent(29, creDit.Limit.ToString(UiText.bE()));
                b.AddContent(30, UiText.OI());
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(31, UiText.Cd());

                b.OpenElement(32, UiText.bR());
                b.AddAttribute(33, UiText.br(), UiText.Fz());
                b.OpenElement(34, UiText.bR());
                // Used is capped at Limit so overuse never draws past 100, and Max(1, Limit)
                // avoids dividing by zero, giving 0 when Limit is 0. For example, Used 30 of Limit
                // 40 gives 75. Invariant culture keeps the decimal separator a dot under every UI
                // culture.
                b.AddAttribute(35, UiText.bX(), UiText.fA() + (100d * Math.Min(creDit.Used, creDit.Limit) / Math.Max(1, creDit.Limit)).ToString(UiText.Cc(), CultureInfo.InvariantCulture) + UiText.CD());
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(36, UiText.Cd());

                b.OpenElement(37, UiText.bw());
                b.AddAttribute(38, UiText.br(), UiText.fa());
                // Exhaustion wins over plan status. A license without a plan falls back to fixed
                // text.
                b.AddContent(39, creDit.Exhausted ? UiText.rz() : License.IsLicensed ? License.PlanName + UiText.rZ() : UiText.ry());
                b.CloseElement();
            }
        }

        b.CloseElement();
    }
}
