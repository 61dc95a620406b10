/*
 * Shows a first-run setup card that runs SystemCheck against the model manager and settings, then
 * lists each result with an ok, blocking or non-blocking status. The items list doubles as the
 * loading flag: null means a check is running, which shows a placeholder and disables the finish
 * button. The check runs once on initialisation and again from the re-run button. Finish marks
 * first run as done in settings, saves them, closes the setup card and moves the UI to the model
 * page. A warning banner appears only when some blocking check has failed.
 */
using Syrinix.Services;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using UiText = Assets.UiText;

namespace Syrinix.Components;

/// <summary>
/// First-run card: runs SystemCheck and shows per-item status.
/// </summary>
public class SetupWizard : ComponentBase
{
    /// <summary>
    /// Ui is used only by Finish, to close the card and navigate. Models and Cfg are handed to
    /// SystemCheck, and Cfg also stores the first-run flag.
    /// </summary>
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private ModelManager Models { get; set; } = null!;
    [Inject] private SettingsService Cfg { get; set; } = null!;

    /// <summary>
    /// Null while a check is in progress (and before the first one finishes); otherwise it holds
    /// the latest results.
    /// </summary>
    private List<CheckItem>? items;

    protected override async Task OnInitializedAsync() => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // Run SystemCheck off the UI thread.
        items = null;
        // Renders the null state right away, so the loading placeholder shows and Finish is
        // disabled before the slow check starts.
        StateHasChanged();
        // Blazor re-renders after OnInitializedAsync or the click callback completes, which is
        // when the new results appear.
        items = await Task.Run(() => SystemCheck.Run(Models, Cfg));
    }

    private void Finish()
    {
        // The flag is saved before the card is closed, so the setup card is not flagged for
        // display on the next start.
        Cfg.Value.FirstRunDone = true;
        Cfg.Save();
        Ui.SetupOpen = false;
        Ui.Go(AppPage.Model);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.zD());
        builder.OpenElement(2, UiText.bR());
        builder.AddAttribute(3, UiText.br(), UiText.zd());
        builder.OpenComponent<Logo>(4);
        builder.AddComponentParameter(5, UiText.@is(), UiText.iT());
        builder.AddComponentParameter(6, UiText.bZ(), 70);
        builder.CloseComponent();
        builder.AddMarkupContent(7, UiText.Ce());
        builder.AddMarkupContent(8, UiText.zE());
        builder.AddMarkupContent(9, UiText.ze());
        builder.OpenElement(10, UiText.bR());
        builder.AddAttribute(11, UiText.br(), UiText.cq());
        if (items == null)
        {
            builder.AddMarkupContent(12, UiText.zF());
        }
        else
        {
            // Every row reuses sequence numbers 13 to 28. The renderer diffs the rows by their
            // position in the list.
            foreach (var c in items)
            {
                builder.OpenElement(13, UiText.bR());
                builder.AddAttribute(14, UiText.br(), UiText.ce());
                builder.OpenElement(15, UiText.bR());
                // The status class suffix has three cases: passed, failed and blocking, or failed
                // but not blocking.
                builder.AddAttribute(16, UiText.br(), UiText.zf() + (c.Ok ? UiText.td() : c.Blocking ? UiText.zg() : UiText.zG()));
                builder.OpenComponent<Icon>(17);
                builder.AddComponentParameter(18, UiText.bY(), c.Ok ? UiText.ce() : UiText.cF());
                builder.AddComponentParameter(19, UiText.bZ(), 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(20, UiText.Dd());
                builder.OpenElement(21, UiText.bR());
                builder.AddAttribute(22, UiText.bX(), UiText.eS());
                builder.OpenElement(23, UiText.bR());
                builder.AddAttribute(24, UiText.br(), UiText.lS());
                builder.AddContent(25, c.Title);
                builder.CloseElement();
                builder.OpenElement(26, UiText.bR());
                builder.AddAttribute(27, UiText.br(), UiText.fR());
                builder.AddContent(28, c.Detail);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        // A failed blocking check only adds this banner. The Finish button stays enabled once the
        // results exist.
        if (items != null && items.Any(c => c.Blocking && !c.Ok))
        {
            builder.OpenElement(29, UiText.bR());
            builder.AddAttribute(30, UiText.br(), UiText.Hm());
            builder.AddAttribute(31, UiText.bX(), UiText.fg());
            builder.OpenComponent<Icon>(32);
            builder.AddComponentParameter(33, UiText.bY(), UiText.cF());
            builder.AddComponentParameter(34, UiText.bZ(), 17);
            builder.CloseComponent();
            builder.AddMarkupContent(35, UiText.zH());
            builder.CloseElement();
        }
        builder.OpenElement(36, UiText.bR());
        builder.AddAttribute(37, UiText.br(), UiText.Dv());
        builder.AddAttribute(38, UiText.bX(), UiText.wn());
        builder.OpenElement(39, UiText.bw());
        builder.AddAttribute(40, UiText.br(), UiText.Dp());
        builder.AddContent(41, UiText.zh());
        // The free API limit is rendered as a number between two text fragments.
        builder.AddContent(42, LicenseManager.FreeApiLimit);
        builder.AddContent(43, UiText.zI());
        builder.CloseElement();
        builder.AddMarkupContent(44, UiText.ik());
        builder.OpenElement(45, UiText.bt());
        builder.AddAttribute(46, UiText.br(), UiText.ft());
        // Re-runs the whole check and clears the current results while it runs.
        builder.AddAttribute(47, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(48, UiText.Ms());
        builder.CloseElement();
        builder.AddMarkupContent(49, UiText.Cd());
        builder.OpenElement(50, UiText.bt());
        builder.AddAttribute(51, UiText.br(), UiText.ha());
        // Disabled whenever items is null, so Finish cannot run while a check is in progress.
        builder.AddAttribute(52, UiText.eP(), items == null);
        builder.AddAttribute(53, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Finish));
        builder.AddContent(54, UiText.Jy());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
