using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syrinix.Components;

#pragma warning disable CS1591

public class Logo : ComponentBase
{
    [Parameter] public int Size { get; set; } = 40;
    [Parameter] public string Variant { get; set; } = "c";
    [Parameter] public bool OnDark { get; set; } = false;
    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match frames across
    /// renders. Each branch has its own range, so keep them unique and unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, global::Syrinix.Assets.UiText.bw());
        // Variant and Class are joined as given. A null Class adds nothing, and an empty Variant
        // still leaves the fixed text around it.
        __builder.AddAttribute(1, global::Syrinix.Assets.UiText.br(), global::Syrinix.Assets.UiText.wQ() + Variant + global::Syrinix.Assets.UiText.bJ() + Class);
        __builder.AddAttribute(2, global::Syrinix.Assets.UiText.bX(), global::Syrinix.Assets.UiText.wq() + Size.ToString() + global::Syrinix.Assets.UiText.IL());
        __builder.AddAttribute(3, global::Syrinix.Assets.UiText.lp(), global::Syrinix.Assets.UiText.jX());
        __builder.AddAttribute(4, global::Syrinix.Assets.UiText.Qn(), global::Syrinix.Assets.UiText.al());
        // On dark, one child element is drawn. Otherwise two are drawn with static markup between
        // them, and both use the same Variant.
        if (OnDark)
        {
            __builder.OpenElement(5, global::Syrinix.Assets.UiText.jX());
            __builder.AddAttribute(6, global::Syrinix.Assets.UiText.jx(), global::Syrinix.Assets.UiText.wR() + Variant + global::Syrinix.Assets.UiText.wr());
            __builder.AddAttribute(7, global::Syrinix.Assets.UiText.jY());
            __builder.AddAttribute(8, global::Syrinix.Assets.UiText.wS(), global::Syrinix.Assets.UiText.dk());
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(9, global::Syrinix.Assets.UiText.jX());
            __builder.AddAttribute(10, global::Syrinix.Assets.UiText.br(), global::Syrinix.Assets.UiText.ws());
            __builder.AddAttribute(11, global::Syrinix.Assets.UiText.jx(), global::Syrinix.Assets.UiText.wR() + Variant + global::Syrinix.Assets.UiText.wT());
            __builder.AddAttribute(12, global::Syrinix.Assets.UiText.jY());
            __builder.AddAttribute(13, global::Syrinix.Assets.UiText.wS(), global::Syrinix.Assets.UiText.dk());
            __builder.CloseElement();
            __builder.AddMarkupContent(14, global::Syrinix.Assets.UiText.Ce());
            __builder.OpenElement(15, global::Syrinix.Assets.UiText.jX());
            __builder.AddAttribute(16, global::Syrinix.Assets.UiText.br(), global::Syrinix.Assets.UiText.wt());
            __builder.AddAttribute(17, global::Syrinix.Assets.UiText.jx(), global::Syrinix.Assets.UiText.wR() + Variant + global::Syrinix.Assets.UiText.wr());
            __builder.AddAttribute(18, global::Syrinix.Assets.UiText.jY());
            __builder.AddAttribute(19, global::Syrinix.Assets.UiText.wS(), global::Syrinix.Assets.UiText.dk());
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
