/*
 * Renders a logo as one outer element whose attributes are built from fixed Assets.UiText pieces
 * joined with the Variant, Class and Size parameters. OnDark picks the children: one child element
 * when true, otherwise two children with raw markup between them. Each child's attribute value
 * places Variant between two fixed pieces, and the first light-mode child uses a different
 * trailing piece.
 */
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
    /// Each position in the tree keeps a fixed sequence number so Blazor's diff can match elements
    /// across renders. The two branches use separate ranges (5–8 and 9–19), so flipping OnDark
    /// makes the diff see different content rather than the same children.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, global::Assets.UiText.bw());
        // With the default empty Class, the separator piece still ends up after Variant in the
        // value.
        __builder.AddAttribute(1, global::Assets.UiText.br(), global::Assets.UiText.wQ() + Variant + global::Assets.UiText.bJ() + Class);
        // Size defaults to 40 and is formatted with ToString between two fixed pieces.
        __builder.AddAttribute(2, global::Assets.UiText.bX(), global::Assets.UiText.wq() + Size.ToString() + global::Assets.UiText.IL());
        __builder.AddAttribute(3, global::Assets.UiText.lp(), global::Assets.UiText.jX());
        __builder.AddAttribute(4, global::Assets.UiText.Qn(), global::Assets.UiText.al());
        if (OnDark)
        {
            __builder.OpenElement(5, global::Assets.UiText.jX());
            __builder.AddAttribute(6, global::Assets.UiText.jx(), global::Assets.UiText.wR() + Variant + global::Assets.UiText.wr());
            __builder.AddAttribute(7, global::Assets.UiText.jY());
            __builder.AddAttribute(8, global::Assets.UiText.wS(), global::Assets.UiText.dk());
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(9, global::Assets.UiText.jX());
            __builder.AddAttribute(10, global::Assets.UiText.br(), global::Assets.UiText.ws());
            __builder.AddAttribute(11, global::Assets.UiText.jx(), global::Assets.UiText.wR() + Variant + global::Assets.UiText.wT());
            __builder.AddAttribute(12, global::Assets.UiText.jY());
            __builder.AddAttribute(13, global::Assets.UiText.wS(), global::Assets.UiText.dk());
            __builder.CloseElement();
            // This is inserted as raw markup, not escaped text, between the two light-mode
            // children.
            __builder.AddMarkupContent(14, global::Assets.UiText.Ce());
            __builder.OpenElement(15, global::Assets.UiText.jX());
            __builder.AddAttribute(16, global::Assets.UiText.br(), global::Assets.UiText.wt());
            __builder.AddAttribute(17, global::Assets.UiText.jx(), global::Assets.UiText.wR() + Variant + global::Assets.UiText.wr());
            __builder.AddAttribute(18, global::Assets.UiText.jY());
            __builder.AddAttribute(19, global::Assets.UiText.wS(), global::Assets.UiText.dk());
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
