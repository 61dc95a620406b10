/*
 * Renders the license dialog as a Blazor component built by hand in BuildRenderTree, with content
 * chosen from the LicenseManager's state: licensed details and deactivation, or free-tier limits
 * and plan cards, plus a purchase section whenever an upgrade is possible and a key-activation
 * form only while unlicensed. Button handlers call async LicenseManager methods and show results
 * either inline or through UiState notifications. The component subscribes to the manager's
 * state-changed event in OnInitialized and unsubscribes in Dispose, so purchase progress pushed by
 * the manager re-renders the dialog. The busy and showForm fields are local UI state that the
 * render methods read on every pass.
 */
using Syrinix.Services;
using Assets;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Syrinix.Components;

/// <summary>
/// 授权管理对话框 —— 已激活时展示当前授权信息与各项权益的使用情况,可升级时给出升级入口;
/// 未激活时给出套餐卡片、下单购买与兑换激活码。
/// </summary>
public class LicenseDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services are assigned by the framework before OnInitialized runs, which is why the
    /// null-forgiving initialisers never leave them null in use.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private LicenseManager License { get; set; } = null!;

    private string keyInput = UiText.Bp();
    private string? resultMessage;
    private bool resultOk;
    /// <summary>
    /// busy is set around each awaited license call and feeds a button attribute; showForm switches
    /// the deactivation area between a single button and a confirm/cancel pair.
    /// </summary>
    private bool busy, showForm;

    /// <summary>
    /// planKind is two-way bound to the input in RenderPurchase and passed to every PlanCard, so
    /// cards re-render with the current selection; OnInitialized registers OnChanged, which Dispose
    /// must remove again or the manager would keep calling into a discarded component.
    /// </summary>
    private string planKind = UiText.Bp(); protected override void OnInitialized() =>
        License.AddStateChangedHandler(OnChanged);

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the manager may raise its
    /// event from any thread; the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private void Close()
    {
        // Only a finished purchase (Done or Failed) is reset, so closing mid-checkout keeps the
        // pending purchase alive while a stale result is not shown on the next open.
        if (License.Purchase is PurchaseState.Done or PurchaseState.Failed) License.ResetPurchase();
        Ui.CloseLicense();
    }

    /// <summary>
    /// The tuple from ActivateLicenseKeyAsync fills both resultOk and resultMessage, which
    /// RenderActivation shows inline; on success a notification that includes the new PlanName is
    /// also raised.
    /// </summary>
    private async Task Verify()
    {
        busy = true;
        (resultOk, resultMessage) = await License.ActivateLicenseKeyAsync(keyInput);
        busy = false;
        if (resultOk)
            Ui.Notify(UiText.CW() + License.PlanName + UiText.BGP(), UiText.cd(), 4200);
    }

    /// <summary>
    /// Runs after the confirm button in the showForm branch; showForm is cleared whatever the
    /// outcome, and the notification level is picked from ok.
    /// </summary>
    private async Task Deactivate()
    {
        busy = true;
        var (ok, message) = await License.DeactivateLicenseAsync();
        busy = false;
        showForm = false;
        Ui.Notify(message, ok ? UiText.cd() : UiText.cD(), 4200);
    }

    /// <summary>
    /// Passes the displayed machine ID to a JS function named by UiText; any exception is
    /// swallowed, so a failed copy shows no notification at all.
    /// </summary>
    private async Task CopyId()
    {
        try
        {
            await JS.InvokeVoidAsync(UiText.BdG(), License.MachineIdDisplay);
            Ui.Notify(UiText.Bdg(), "ok", 4200);
        }
        catch { }
    }

    /// <summary>
    /// Together with CancelDeactivate this forms a two-step confirmation: the first click only
    /// reveals the confirm/cancel buttons.
    /// </summary>
    private void AskDeactivate() => showForm = true;

    private void CancelDeactivate() => showForm = false;

    public void Dispose() => License.RemoveStateChangedHandler(OnChanged);

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor can diff frames; helpers take a
    /// base number and use the following slots, which is why callers skip numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.km());
        // The outer element closes the dialog on click, acting as the backdrop.
        builder.AddAttribute(2, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, UiText.bR());
        builder.AddAttribute(4, UiText.br(), UiText.Wn() + (License.IsLicensed ? UiText.Bp() : UiText.WO()));
        // Stopping propagation of the same event on the inner panel keeps clicks inside the panel
        // from reaching the backdrop's Close handler.
        builder.AddEventStopPropagationAttribute(5, UiText.bV(), true);

        builder.OpenElement(6, UiText.bR());
        builder.AddAttribute(7, UiText.br(), UiText.kn());
        builder.OpenElement(8, UiText.bR());
        builder.AddAttribute(9, UiText.bX(), UiText.eS());
        builder.OpenElement(10, UiText.uD());
        builder.AddContent(11, License.IsLicensed ? UiText.CW() + License.PlanName : UiText.Wo());
        builder.CloseElement();
        builder.AddMarkupContent(12, UiText.bz());
        builder.OpenElement(13, UiText.dF());
        // A reason set on UiState takes priority; only when it is null does the subtitle fall back
        // to the licensed or unlicensed text.
        builder.AddContent(14, Ui.LicenseReason ?? (License.IsLicensed ? UiText.Wp() : UiText.WP()));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, UiText.Cd());
        builder.OpenElement(16, UiText.bt());
        builder.AddAttribute(17, UiText.br(), UiText.dD());
        builder.AddAttribute(18, UiText.bv(), UiText.kW());
        builder.AddAttribute(19, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenComponent<Icon>(20);
        builder.AddComponentParameter(21, UiText.bY(), UiText.em());
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(22, UiText.Ce());
        builder.OpenElement(23, UiText.bR());
        builder.AddAttribute(24, UiText.br(), UiText.kq());
        // The licensed/unlicensed branch is exclusive, but the purchase section depends only on
        // CanUpgrade and so can appear in either state; activation appears only while unlicensed.
        if (License.IsLicensed)
            RenderLicensed(builder);
        else
            RenderUnlicensed(builder);
        if (License.CanUpgrade)
            RenderPurchase(builder);
        if (!License.IsLicensed)
            RenderActivation(builder);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLicensed(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, UiText.bR());
        builder.AddAttribute(26, UiText.br(), UiText.Ng());
        // AddIcon consumes 27 to 29, so the next frame starts at 30.
        AddIcon(builder, 27, UiText.CX(), 18);
        builder.AddMarkupContent(30, UiText.cf());
        builder.OpenElement(31, UiText.bw());
        // Unlimited licenses show a fixed text instead of the per-feature numbers built by
        // DescribeLimits.
        builder.AddContent(32, License.ApiUnlimited ? UiText.Wt() : DescribeLimits());
        builder.AddContent(33, UiText.WU());
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(34, UiText.bz());
        builder.OpenElement(35, UiText.hw());
        builder.AddAttribute(36, UiText.br(), UiText.hX());
        builder.AddAttribute(37, UiText.bX(), UiText.fi());
        builder.AddMarkupContent(38, UiText.Wu());
        builder.OpenElement(39, UiText.hY());
        builder.AddContent(40, License.PlanName);
        builder.AddMarkupContent(41, UiText.Rb());
        builder.CloseElement();
        builder.AddMarkupContent(42, UiText.cf());
        builder.AddMarkupContent(43, UiText.WV());
        builder.OpenElement(44, UiText.hY());
        builder.AddContent(45, License.Email);
        builder.CloseElement();
        builder.AddMarkupContent(46, UiText.cf());
        builder.AddMarkupContent(47, UiText.Wv());
        builder.OpenElement(48, UiText.hY());
        // The null-conditional yields null when LicensedSince is unset, so no date is shown
        // instead of throwing; otherwise the time is converted to local time before formatting.
        builder.AddContent(49, License.LicensedSince?.LocalDateTime.ToString(UiText.mX()));
        builder.CloseElement();
        builder.AddMarkupContent(50, UiText.cf());
        builder.AddMarkupContent(51, UiText.WW());
        builder.OpenElement(52, UiText.hY());
        builder.AddAttribute(53, UiText.br(), UiText.MD());
        builder.AddContent(54, License.MachineIdDisplay);
        builder.CloseElement();
        builder.CloseElement();

        if (License.CanUpgrade)
        {
            builder.OpenElement(55, UiText.bR());
            builder.AddAttribute(56, UiText.br(), UiText.Ww());
            builder.AddAttribute(57, UiText.bX(), UiText.fi());
            // AddPlanCard uses 58 to 61, leaving 62 as the next free number.
            AddPlanCard(builder, 58, UiText.Wx(), true);
            builder.CloseElement();
        }

        builder.OpenElement(62, UiText.bR());
        builder.AddAttribute(63, UiText.br(), UiText.Dv());
        builder.AddAttribute(64, UiText.bX(), UiText.WZ());
        builder.AddMarkupContent(65, UiText.Da());
        if (showForm)
        {
            builder.AddMarkupContent(66, UiText.Wz());
            builder.OpenElement(67, UiText.bt());
            builder.AddAttribute(68, UiText.br(), UiText.qy());
            // The attribute value is the live busy flag, so it changes while Deactivate awaits the
            // manager.
            builder.AddAttribute(69, UiText.eP(), busy);
            builder.AddAttribute(70, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Deactivate));
            builder.AddContent(71, UiText.wA());
            builder.CloseElement();
            builder.AddMarkupContent(72, UiText.Dd());
            builder.OpenElement(73, UiText.bt());
            builder.AddAttribute(74, UiText.br(), UiText.gg());
            builder.AddAttribute(75, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeactivate));
            builder.AddContent(76, UiText.ej());
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(77, UiText.bt());
            builder.AddAttribute(78, UiText.br(), UiText.ft());
            builder.AddAttribute(79, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, AskDeactivate));
            builder.AddContent(80, UiText.wa());
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Joins the configured limits for each feature, the API limit, the API usage count and the
    /// code limit between UiText labels; a null limit becomes an empty string between its labels
    /// rather than a number.
    /// </summary>
    private string DescribeLimits() =>
        UiText.WQ() + FormatCount(License.GetFeatureLimit(AppFeature.Anywhere))
        + UiText.Wq() + FormatCount(License.GetFeatureLimit(AppFeature.Research))
        + UiText.WR() + FormatCount(License.GetFeatureLimit(AppFeature.Batch))
        + UiText.Wr() + FormatCount(License.ApiLimit)
        + UiText.WS() + FormatCount(License.ApiUsage.Used)
        + UiText.Ws() + FormatCount(License.CodeLimit)
        + UiText.WT();

    /// <summary>
    /// Formats with the UiText format string, e.g. 1500 becomes its formatted text and null becomes
    /// "" instead of throwing.
    /// </summary>
    private static string FormatCount(int? value) => value?.ToString(UiText.bE()) ?? "";

    private void RenderUnlicensed(RenderTreeBuilder builder)
    {
        builder.OpenElement(81, UiText.bR());
        builder.AddAttribute(82, UiText.br(), UiText.fv());
        AddIcon(builder, 83, UiText.cE(), 18);
        builder.AddMarkupContent(86, UiText.cf());
        builder.OpenElement(87, UiText.bw());
        builder.AddMarkupContent(88, UiText.wB());
        // Free-tier figures come from static LicenseManager members, so they show the base limits
        // rather than anything read from a license.
        builder.AddContent(89, LicenseManager.FreeApiLimit);
        builder.AddMarkupContent(90, UiText.wb());
        builder.OpenElement(91, UiText.cy());
        builder.AddContent(92, UiText.fX());
        builder.AddContent(93, LicenseManager.FreeApiLimit);
        builder.AddContent(94, UiText.fx());
        builder.CloseElement();
        builder.AddContent(95, UiText.wC());
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(96, UiText.bz());
        builder.OpenElement(97, UiText.bR());
        builder.AddAttribute(98, UiText.br(), UiText.wc());
        builder.AddAttribute(99, UiText.bX(), UiText.fg());
        builder.OpenElement(100, UiText.bR());
        builder.AddAttribute(101, UiText.br(), UiText.wD());
        builder.AddMarkupContent(102, UiText.wd());
        builder.AddMarkupContent(103, UiText.wE());

        builder.OpenElement(104, UiText.jM());
        builder.OpenElement(105, UiText.jm());
        AddIcon(builder, 106, UiText.ce(), 16);
        builder.AddContent(109, UiText.we());
        builder.CloseElement();
        builder.AddMarkupContent(110, UiText.cY());
        builder.OpenElement(111, UiText.jm());
        AddIcon(builder, 112, UiText.ce(), 16);
        // GetFeatureBaseLimit is static and gives the free allowance for the card, while the
        // remaining counts below come from the instance and reflect actual use.
        builder.AddContent(115, LicenseManager.GetFeatureBaseLimit(AppFeature.Anywhere));
        builder.AddContent(116, UiText.wF());
        builder.CloseElement();
        builder.AddMarkupContent(117, UiText.cY());
        builder.OpenElement(118, UiText.jm());
        AddIcon(builder, 119, UiText.ce(), 16);
        builder.AddContent(122, LicenseManager.GetFeatureBaseLimit(AppFeature.Research));
        builder.AddContent(123, UiText.wf());
        builder.CloseElement();
        builder.AddMarkupContent(124, UiText.cY());
        builder.OpenElement(125, UiText.jm());
        AddIcon(builder, 126, UiText.ce(), 16);
        builder.AddContent(129, LicenseManager.GetFeatureBaseLimit(AppFeature.Batch));
        builder.AddContent(130, UiText.wG());
        builder.CloseElement();
        builder.AddMarkupContent(131, UiText.cY());
        builder.OpenElement(132, UiText.jm());
        AddIcon(builder, 133, UiText.ce(), 16);
        builder.AddContent(136, LicenseManager.FreeApiLimit);
        builder.AddContent(137, UiText.wg());
        builder.AddContent(138, LicenseManager.FreeCodeLimit);
        builder.AddContent(139, UiText.RE());
        builder.CloseElement();
        builder.AddMarkupContent(140, UiText.cY());
        builder.OpenElement(141, UiText.jm());
        AddIcon(builder, 142, UiText.ce(), 16);
        builder.AddContent(145, UiText.wH());
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(146, UiText.Dd());
        builder.OpenElement(147, UiText.bR());
        builder.AddAttribute(148, UiText.br(), UiText.wh());
        builder.AddAttribute(149, UiText.bX(), UiText.dt());
        builder.OpenElement(150, UiText.bR());
        builder.AddAttribute(151, UiText.br(), UiText.Dp());
        builder.AddContent(152, UiText.wI());
        // Remaining usage per feature and for the API is read on every render, so it updates when
        // the manager raises its state-changed event.
        builder.AddContent(153, License.GetFeatureRemaining(AppFeature.Anywhere).ToString(UiText.bE()));
        builder.AddContent(154, UiText.Wq());
        builder.AddContent(155, License.GetFeatureRemaining(AppFeature.Research));
        builder.AddContent(156, UiText.wi());
        builder.AddContent(157, License.GetFeatureRemaining(AppFeature.Batch).ToString(UiText.bE()));
        builder.AddContent(158, UiText.wJ());
        builder.AddContent(159, License.ApiUsage.Remaining.ToString(UiText.bE()));
        builder.AddContent(160, UiText.wj());
        builder.CloseElement();
        builder.AddMarkupContent(161, UiText.cY());
        builder.OpenElement(162, UiText.bt());
        builder.AddAttribute(163, UiText.br(), UiText.ft());
        // The support button calls UiState.OpenSupport directly, without closing this dialog
        // first.
        builder.AddAttribute(164, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Ui.OpenSupport));
        AddIcon(builder, 165, UiText.Cu(), 16);
        builder.AddContent(168, UiText.kM());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(169, UiText.cf());
        // Two plan cards follow; only the second is passed featured = true.
        AddPlanCard(builder, 170, UiText.wK(), false);
        builder.AddMarkupContent(173, UiText.cf());
        AddPlanCard(builder, 174, UiText.Wx(), true);
        builder.CloseElement();
    }

    private void RenderPurchase(RenderTreeBuilder builder)
    {
        builder.OpenElement(178, UiText.bR());
        builder.AddAttribute(179, UiText.br(), UiText.ED());
        builder.AddAttribute(180, UiText.bX(), UiText.gd());
        builder.OpenElement(181, UiText.cV());
        builder.AddAttribute(182, UiText.br(), UiText.cV());
        builder.AddAttribute(183, UiText.Ed(), UiText.wk());
        builder.AddAttribute(184, UiText.bX(), UiText.kr());
        builder.AddAttribute(185, UiText.cv(), UiText.wL());
        builder.AddAttribute(186, UiText.du(), UiText.wl());
        // FormatValue writes the current planKind into the input, and the binder writes user edits
        // back into planKind.
        builder.AddAttribute(187, UiText.dL(), BindConverter.FormatValue(planKind));
        builder.AddAttribute(188, UiText.cX(), EventCallback.Factory.CreateBinder(this, value => planKind = value, planKind));
        // SetUpdatesAttributeName tells the renderer that the binder updates this attribute, so it
        // keeps the element's value in step with planKind.
        builder.SetUpdatesAttributeName(UiText.dL());
        builder.CloseElement();
        builder.AddMarkupContent(189, UiText.cf());
        builder.AddMarkupContent(190, UiText.wM());
        builder.CloseElement();

        builder.AddMarkupContent(191, UiText.bz());
        builder.AddMarkupContent(192, UiText.wm());
        // Three states are rendered: in progress (message, optional checkout link, cancel),
        // finished (result styled by success or failure), and otherwise nothing beyond the plan
        // input.
        if (License.PurchaseBusy)
        {
            builder.OpenElement(193, UiText.bR());
            builder.AddAttribute(194, UiText.br(), UiText.lu());
            builder.AddAttribute(195, UiText.bX(), UiText.Dr());
            builder.AddMarkupContent(196, UiText.SN());
            builder.OpenElement(197, UiText.bw());
            builder.AddAttribute(198, UiText.bX(), UiText.eS());
            builder.AddContent(199, License.PurchaseMessage);
            builder.CloseElement();
            // Copying CheckoutUrl into a local before capturing it means the click opens the URL
            // that was shown at render time, even if the property changes later.
            var checkoutUrl = License.CheckoutUrl;
            if (checkoutUrl != null)
            {
                builder.OpenElement(200, UiText.bt());
                builder.AddAttribute(201, UiText.br(), UiText.DB());
                builder.AddAttribute(202, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => LicenseManager.OpenUrl(checkoutUrl)));
                AddIcon(builder, 203, UiText.RR(), 14);
                builder.AddContent(206, UiText.wN());
                builder.CloseElement();
            }
            builder.OpenElement(207, UiText.bt());
            builder.AddAttribute(208, UiText.br(), UiText.DU());
            // CancelPurchase is bound as a method group on the manager, so cancelling needs no
            // handler in this component.
            builder.AddAttribute(209, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, License.CancelPurchase));
            builder.AddContent(210, UiText.ej());
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (License.Purchase is PurchaseState.Done or PurchaseState.Failed)
        {
            builder.OpenElement(211, UiText.bR());
            // Failed gets one style suffix and Done the other; other states cannot reach this
            // branch.
            builder.AddAttribute(212, UiText.br(), UiText.hH() + (License.Purchase == PurchaseState.Failed ? UiText.cD() : UiText.hh()));
            builder.AddAttribute(213, UiText.bX(), UiText.Dr());
            builder.OpenElement(214, UiText.bw());
            builder.AddContent(215, License.PurchaseMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderActivation(RenderTreeBuilder builder)
    {
        builder.OpenElement(216, UiText.bR());
        builder.AddAttribute(217, UiText.bX(), UiText.wn());
        builder.OpenElement(218, UiText.bR());
        builder.AddAttribute(219, UiText.br(), UiText.Dv());
        builder.OpenElement(220, UiText.bR());
        builder.AddAttribute(221, UiText.br(), UiText.ED());
        builder.AddAttribute(222, UiText.bX(), UiText.eS());
        builder.OpenElement(223, UiText.cV());
        builder.AddAttribute(224, UiText.br(), UiText.fN());
        builder.AddAttribute(225, UiText.Ed(), UiText.wO());
        builder.AddAttribute(226, UiText.du(), UiText.wo());
        builder.AddAttribute(227, UiText.dL(), BindConverter.FormatValue(keyInput));
        builder.AddAttribute(228, UiText.dl(), EventCallback.Factory.CreateBinder(this, value => keyInput = value, keyInput));
        builder.SetUpdatesAttributeName(UiText.dL());
        builder.CloseElement();
        builder.AddMarkupContent(229, UiText.cY());
        builder.AddMarkupContent(230, UiText.wP());
        builder.CloseElement();
        builder.AddMarkupContent(231, UiText.Dd());
        builder.OpenElement(232, UiText.bt());
        builder.AddAttribute(233, UiText.br(), UiText.Hx());
        // The button's boolean attribute is true while a request runs or while the trimmed key has
        // fewer than 10 characters, e.g. "  ABC123  " trims to 6 and keeps it set.
        builder.AddAttribute(234, UiText.eP(), busy || keyInput.Trim().Length < 10);
        builder.AddAttribute(235, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Verify));
        AddIcon(builder, 236, UiText.Vw(), 15);
        builder.AddContent(239, UiText.wp());
        builder.CloseElement();
        builder.CloseElement();

        // resultMessage stays null until the first Verify and afterwards keeps the last outcome
        // until the next attempt replaces it.
        if (resultMessage != null)
        {
            builder.OpenElement(240, UiText.bR());
            builder.AddAttribute(241, UiText.br(), UiText.hH() + (resultOk ? UiText.hh() : UiText.cD()));
            builder.AddAttribute(242, UiText.bX(), UiText.Dr());
            builder.OpenElement(243, UiText.bw());
            builder.AddContent(244, resultMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(245, UiText.bz());
        builder.OpenElement(246, UiText.bR());
        builder.AddAttribute(247, UiText.br(), UiText.Dp());
        builder.AddAttribute(248, UiText.bX(), UiText.fg());
        builder.AddContent(249, UiText.oW());
        builder.OpenElement(250, UiText.bw());
        builder.AddAttribute(251, UiText.br(), UiText.MD());
        // The machine ID is also shown to unlicensed users, with a copy button wired to CopyId.
        builder.AddContent(252, License.MachineIdDisplay);
        builder.CloseElement();
        builder.AddMarkupContent(253, UiText.cf());
        builder.OpenElement(254, UiText.bt());
        builder.AddAttribute(255, UiText.br(), UiText.DU());
        builder.AddAttribute(256, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CopyId));
        builder.AddContent(257, UiText.fH());
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Reserves four sequence numbers from sequence; the featured parameter is added only when
    /// true, so otherwise PlanCard keeps its own default.
    /// </summary>
    private void AddPlanCard(RenderTreeBuilder builder, int sequence, string plan, bool featured)
    {
        builder.OpenComponent<PlanCard>(sequence);
        builder.AddComponentParameter(sequence + 1, UiText.WX(), plan);
        builder.AddComponentParameter(sequence + 2, UiText.WY(), planKind);
        if (featured)
            builder.AddComponentParameter(sequence + 3, UiText.Wy(), true);
        builder.CloseComponent();
    }

    /// <summary>
    /// Reserves three sequence numbers from sequence, one for the component and one for each
    /// parameter, with the size passed as given.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, UiText.bY(), name);
        builder.AddComponentParameter(sequence + 2, UiText.bZ(), size);
        builder.CloseComponent();
    }
}
