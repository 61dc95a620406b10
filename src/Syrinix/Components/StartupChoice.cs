/*
 * Renders a dropdown of every catalog model after one leading option, bound to the shared
 * settings. The selected value comes from Current, and a change goes through OnSelect and OnChange
 * into Cfg.Value, which is then saved. The component listens to Cfg.Changed from OnInitialized
 * until Dispose, so edits made elsewhere re-render it.
 */
using Syrinix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Txt = Assets.UiText;

namespace Syrinix.Components;

public class StartupChoice : ComponentBase, IDisposable
{
    [Inject] private SettingsService Cfg { get; set; } = null!;

    protected override void OnInitialized() => Cfg.Changed += OnCfg;
    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnCfg() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Returns an empty string when auto-load is off or the saved id is no longer in the catalog,
    /// so no stale model option is shown as selected.
    /// </summary>
    private string Current() =>
        Cfg.Value.AutoLoadModel && ModelCatalog.Exists(Cfg.Value.StartupModel)
            ? Cfg.Value.StartupModel : "";

    private void OnChange(string? val)
    {
        // Any value missing from the catalog, null included, turns auto-load off and leaves the
        // previous StartupModel as it was.
        Cfg.Value.AutoLoadModel = ModelCatalog.Exists(val);
        if (Cfg.Value.AutoLoadModel) Cfg.Value.StartupModel = val;
        Cfg.Save();
    }

    private void OnSelect(ChangeEventArgs e) => OnChange(e.Value?.ToString());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string div = Txt.bR(), cls = Txt.br(), option = Txt.Eg(), value = Txt.dL();

        builder.OpenElement(0, div);
        builder.AddAttribute(1, cls, Txt.fp());

        builder.OpenElement(2, div);
        builder.AddAttribute(3, cls, Txt.fQ());
        builder.AddMarkupContent(4, Txt.aad());
        builder.OpenElement(5, div);
        builder.AddAttribute(6, cls, Txt.fR());
        builder.AddContent(7, Cfg.Value.AutoLoadModel ? Txt.aae() : Txt.aaE());
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(8, Txt.Sy());

        builder.OpenElement(9, Txt.EN());
        builder.AddAttribute(10, cls, Txt.cV());
        builder.AddAttribute(11, Txt.bX(), Txt.aaF());
        builder.AddAttribute(12, value, Current());
        builder.AddAttribute(13, Txt.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelect));

        builder.OpenElement(14, option);
        builder.AddAttribute(15, value);
        builder.AddContent(16, Txt.aaf());
        builder.CloseElement();

        // Every option reuses sequence numbers 17 to 20, because Blazor's diff ties sequence
        // numbers to source position, not to loop iteration.
        foreach (ModelInfo model in ModelCatalog.All)
        {
            builder.OpenElement(17, option);
            builder.AddAttribute(18, value, model.Id);
            builder.AddContent(19, Txt.Jz());
            builder.AddContent(20, model.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribing stops the settings service from holding and calling back into a disposed
    /// component.
    /// </summary>
    public void Dispose() => Cfg.Changed -= OnCfg;
}
