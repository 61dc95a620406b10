/*
 * Renders a locked-feature card with a lock icon, a bold title, an explanatory paragraph and a
 * button row that can hold an optional secondary fragment. Clicking the button runs UnlockAsync.
 * That method either hands off to the host's OnUnlock callback or asks UiState to open the license
 * modal, passing Text along. The button label reads LicenseManager.IsLicensed at render time.
 * Nothing here subscribes to license changes, so the label only updates when the component renders
 * again.
 */
using System.Threading.Tasks;
using Syrinix.Services;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syrinix.Components
{
    /// <summary>The lock explainer.</summary>
    public class Paywall : ComponentBase
    {
        /// <summary>Card title.</summary>
        [Parameter] public string Title { get; set; } = Loc._(Keys.Pay.Title);

        /// <summary>Explanation shown above the actions.</summary>
        [Parameter] public string Text { get; set; } = "";

        /// <summary>Extra content rendered after the unlock button.</summary>
        [Parameter] public RenderFragment? Secondary { get; set; }

        /// <summary>
        /// When set, the unlock button invokes it instead of opening the license modal.
        /// </summary>
        [Parameter] public EventCallback OnUnlock { get; set; }

        /// <summary>
        /// Both services are filled by the framework's injection before the first render; default!
        /// only silences the nullable warning until then.
        /// </summary>
        [Inject] private UiState Ui { get; set; } = default!;
        [Inject] private LicenseManager License { get; set; } = default!;

        /// <summary>
        /// Primary action: hand off to a host-provided unlock flow when one is wired,
        /// otherwise (re)open the license modal to activate a plan.
        /// </summary>
        private async Task UnlockAsync()
        {
            // A default EventCallback has no delegate, so the license modal is the fallback
            // whenever the parent leaves OnUnlock unbound.
            if (OnUnlock.HasDelegate)
                await OnUnlock.InvokeAsync();
            else
                Ui.OpenLicense(Text);
        }

        /// <summary>
        /// The render tree is written by hand with fixed sequence numbers, which the diff uses to
        /// match frames between renders, so each number must stay constant for its frame.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pay");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pay-kicker");
            builder.OpenComponent<Icon>(4);
            builder.AddComponentParameter(5, "Name", "lock");
            builder.AddComponentParameter(6, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n    ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "pay-body");
            builder.OpenElement(10, "b");
            builder.AddContent(11, Title);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n        ");
            builder.OpenElement(13, "p");
            builder.AddContent(14, Text);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n        ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "pay-row");
            builder.AddAttribute(18, "role", "group");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "pay-go ghost");
            // Creating the callback with this as receiver makes the component render again after
            // UnlockAsync completes.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnlockAsync));
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "mail");
            builder.AddComponentParameter(24, "Size", 14);
            builder.CloseComponent();
            // The label is picked on each render from the current license state.
            builder.AddContent(25, License.IsLicensed ? Loc._(Keys.Pay.ChangeEmail) : Loc._(Keys.Pay.SeePlans));
            builder.CloseElement();
            // Secondary is placed inside the pay-row group right after the button; when it is
            // null, sequence 26 simply emits nothing.
            if (Secondary != null)
                builder.AddContent(26, Secondary);
            // These three closes end pay-row, pay-body and the outer pay div, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
