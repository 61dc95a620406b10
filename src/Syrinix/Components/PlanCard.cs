/*
 * Renders one purchasable plan: a title, a price line, a feature list that differs between the
 * "unlimited" plan and every other plan, and a buy button showing the cached price. The card
 * subscribes to LicenseManager state changes in OnInitialized and unsubscribes in Dispose. Each
 * change triggers a re-render through InvokeAsync. BuyAsync starts a purchase through
 * LicenseManager and shows a notification only when the purchase ends in PurchaseState.Done. While
 * any purchase is busy, the button is disabled, and only the card whose plan matches PurchasePlan
 * shows a spinner.
 */
using System;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syrinix.Components
{
    /// <summary>
    /// One acquisition option, used by the license modal and the Settings page.
    /// </summary>
    public class PlanCard : ComponentBase, IDisposable
    {
        /// <summary>Plan id this card offers.</summary>
        [Parameter, EditorRequired] public string Plan { get; set; } = "unlimited";

        /// <summary>Email used as the purchase account (may be empty).</summary>
        [Parameter] public string? Email { get; set; }

        /// <summary>Accent the card.</summary>
        [Parameter] public bool Highlight { get; set; }

        [Inject] private UiState Ui { get; set; } = default!;
        [Inject] private LicenseManager License { get; set; } = default!;

        /// <summary>
        /// The comparison is exact, so any other plan id gets the limited-plan list and the other
        /// price text.
        /// </summary>
        private bool Unlimited => Plan == "unlimited";

        protected override void OnInitialized() => License.AddStateChangedHandler(Refresh);
        /// <summary>
        /// InvokeAsync moves the re-render onto the renderer's context, since the license
        /// state-change event may be raised from elsewhere.
        /// </summary>
        private void Refresh() => InvokeAsync(StateHasChanged);

        private async Task BuyAsync()
        {
            // Once the await finishes, the purchase state is read again, and any outcome other
            // than Done produces no notification.
            await License.BeginPurchaseAsync(Plan, Email);
            if (License.Purchase == PurchaseState.Done)
                Ui.Notify("License " + License.PlanName + Loc._(Keys.Pl.LicenseModalUnlocked), "hourglass", 4200);
        }

        /// <summary>
        /// Removing the handler stops LicenseManager from holding this card and calling
        /// StateHasChanged on it after disposal.
        /// </summary>
        public void Dispose() => License.RemoveStateChangedHandler(Refresh);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The highlight class is appended only when Highlight is set.
            builder.AddAttribute(1, "class", "pl-card " + (Highlight ? "pl-highlight" : ""));
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pl-card-title");
            builder.OpenComponent<Icon>(4);
            builder.AddComponentParameter(5, "Name", "lock");
            builder.AddComponentParameter(6, "Size", 17);
            builder.CloseComponent();
            builder.AddContent(7, PlanLabels.b(Plan));
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n    ");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "pl-card-price");
            builder.AddContent(11, Unlimited ? Loc._(Keys.Pl.Plan201) : Loc._(Keys.Pl.Plan20));
            builder.AddContent(12, " ");
            // The localized string is inserted as raw markup inside a span, not as escaped text.
            builder.AddMarkupContent(13, "<span>" + Loc._(Keys.Pl.Plan202) + "</span>");
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n    ");
            builder.OpenElement(15, "ul");
            // Each markup or text item takes five sequence numbers, so the item at 16 uses 16–20
            // and the separator sits at 21. Each limit item takes eight, for example 51–58. The
            // two branches use separate ranges, so frames are never matched across them.
            if (Unlimited)
            {
                AddMarkupItem(builder, 16, Loc._(Keys.Pl.Plan203));
                builder.AddMarkupContent(21, "\n            ");
                AddMarkupItem(builder, 22, Loc._(Keys.Pl.Plan204));
                builder.AddMarkupContent(27, "\n            ");
                AddMarkupItem(builder, 28, Loc._(Keys.Pl.Plan205));
                builder.AddMarkupContent(33, "\n            ");
                AddMarkupItem(builder, 34, Loc._(Keys.Pl.Plan206));
                builder.AddMarkupContent(39, "\n            ");
                AddMarkupItem(builder, 40, Loc._(Keys.Pl.Plan207));
                builder.AddMarkupContent(45, "\n            ");
                AddTextItem(builder, 46, "Priority support");
            }
            else
            {
                AddLimitItem(builder, 51, AppFeature.Anywhere, Loc._(Keys.Pl.Plan208));
                builder.AddMarkupContent(59, "\n            ");
                AddLimitItem(builder, 60, AppFeature.Research, Loc._(Keys.Pl.Plan209));
                builder.AddMarkupContent(68, "\n            ");
                AddLimitItem(builder, 69, AppFeature.Batch, Loc._(Keys.Pl.Plan210));
                builder.AddMarkupContent(77, "\n            ");
                AddMarkupItem(builder, 78, Loc._(Keys.Pl.Plan211));
                builder.AddMarkupContent(83, "\n            ");
                AddTextItem(builder, 84, Loc._(Keys.Pl.Plan212));
            }
            // This item follows both branches at 89, right after the last text item's range
            // (84–88).
            AddTextItem(builder, 89, "Free updates");
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n    ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "pl-card-foot");
            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "class", "pl-card-buy " + (Highlight ? "lit" : "") + " pl-card-cta");
            builder.AddAttribute(99, "role", "button");
            // The button is disabled while any purchase is busy, not just one for this plan, so a
            // second purchase cannot start from another card.
            builder.AddAttribute(100, "disabled", License.PurchaseBusy);
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuyAsync));
            // The spinner replaces the mail icon only on the card whose plan started the running
            // purchase.
            if (License.PurchaseBusy && License.PurchasePlan == Plan)
            {
                builder.AddMarkupContent(102, "<span class=\"spinner\"></span>");
            }
            else
            {
                builder.OpenComponent<Icon>(103);
                builder.AddComponentParameter(104, "Name", "mail");
                builder.AddComponentParameter(105, "Size", 16);
                builder.CloseComponent();
            }
            builder.AddContent(106, License.IsLicensed ? Loc._(Keys.Pl.LicenseModalBuy) : Loc._(Keys.Pl.LicenseModalLicense));
            builder.AddContent(107, " ");
            // The price comes from the static cache in LicenseManager, not from the purchase flow.
            builder.AddContent(108, LicenseManager.GetCachedPrice(Plan));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence, sequence+1 and sequence+2.
        /// </summary>
        private static void AddItemIcon(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenComponent<Icon>(sequence);
            builder.AddComponentParameter(sequence + 1, "Name", "done");
            builder.AddComponentParameter(sequence + 2, "Size", 16);
            builder.CloseComponent();
        }

        /// <summary>
        /// Takes sequence through sequence+4, with the icon's three numbers in between. The markup
        /// string is emitted unescaped.
        /// </summary>
        private static void AddMarkupItem(RenderTreeBuilder builder, int sequence, string markup)
        {
            builder.OpenElement(sequence, "li");
            AddItemIcon(builder, sequence + 1);
            builder.AddMarkupContent(sequence + 4, markup);
            builder.CloseElement();
        }

        /// <summary>
        /// Same layout as AddMarkupItem, but AddContent renders the text as plain escaped content.
        /// </summary>
        private static void AddTextItem(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenElement(sequence, "li");
            AddItemIcon(builder, sequence + 1);
            builder.AddContent(sequence + 4, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Takes sequence through sequence+7. The bold number is the plan limit for the feature,
        /// formatted with Loc.Lang, and the text follows it in the same paragraph.
        /// </summary>
        private static void AddLimitItem(RenderTreeBuilder builder, int sequence, AppFeature feature, string text)
        {
            builder.OpenElement(sequence, "li");
            AddItemIcon(builder, sequence + 1);
            builder.OpenElement(sequence + 4, "p");
            builder.OpenElement(sequence + 5, "b");
            builder.AddContent(sequence + 6, LicenseManager.GetFeaturePlanLimit(feature).ToString(Loc.Lang));
            builder.CloseElement();
            builder.AddContent(sequence + 7, text);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
