using Syrinix.Services;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syrinix.Components;

/// <summary>
/// The support sheet Main shows while UiState.SupportOpen: where the logs are, and a close button.
/// It closes through UiState.CloseSupport (the backdrop or the button).
/// </summary>
public class SupportDialog : ComponentBase
{
    [Inject] private UiState Ui { get; set; } = null!;

    private void Close() => Ui.CloseSupport();

    /// <summary>
    /// Hands the logs folder path to LicenseManager.OpenUrl.
    /// </summary>
    private static void OpenLogs() => LicenseManager.OpenUrl(AppPaths.LogsDir);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, unique within this method. The render diff needs
        // them to stay stable.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "a5-dialog-backdrop");
        // A click on the backdrop closes the sheet.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "a5-dialog");
        // Clicks inside the sheet stop here, since reaching the backdrop would close it.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.OpenElement(6, "h2");
        builder.AddContent(7, "Support");
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddContent(9, "Describe what happened and attach crash.log from the logs folder.");
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "a5-dialog-actions");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "btn");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLogs));
        builder.AddContent(15, "Open logs folder");
        builder.CloseElement();
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn primary");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(19, "Close");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Closes the backdrop div; the opens and closes must stay balanced.
        builder.CloseElement();
    }
}
