/*
 * Renders a labelled range input with a text readout of the current value and a hint line below
 * it. The component never changes Value itself. Each input event is parsed with invariant culture,
 * snapped to the nearest multiple of Step and reported through OnChange, so the parent has to pass
 * the new Value back in to move the readout and the slider. Min, Max, Step and Value are all
 * written to the input in invariant form.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using UiText = Assets.UiText;

namespace Syrinix.Components;

/// <summary>Labelled range slider with live value readout (matches .field/.slider).</summary>
public class SliderRow : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter] public string Hint { get; set; } = "";
    /// <summary>
    /// This is the parent's value. The readout and the input's value attribute change only after
    /// the parent passes a new one.
    /// </summary>
    [Parameter] public double Value { get; set; }
    [Parameter] public double Min { get; set; }
    [Parameter] public double Max { get; set; } = 1;
    [Parameter] public double Step { get; set; } = 0.01;
    [Parameter] public EventCallback<double> OnChange { get; set; }

    // Invariant so "0.85"/"2048" round-trip on every locale.
    private static string Inv(double v) => v.ToString(UiText.Uo(), CultureInfo.InvariantCulture);

    private string Display()
    {
        // When Step is below 1, or NaN, the negated comparison is true and the raw value is shown.
        // Only whole-number steps can get the placeholder.
        if (!(Step >= 1)) return Inv(Value);
        // At the rest value ("Top K 0") a placeholder reads better than a bare "0".
        if (Value == 0 && Min == 0) return UiText.gP();
        return Inv(Value);
    }

    private async Task OnInput(ChangeEventArgs e)
    {
        // Text that does not parse is ignored and no callback fires. A parsed value is snapped to
        // the grid: with 0.857 and a Step of 0.01, Round(85.7) = 86 and 86 × 0.01 gives 0.86.
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            await OnChange.InvokeAsync(Math.Round(v / Step) * Step);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.Li());
        builder.OpenElement(2, UiText.bR());
        builder.AddAttribute(3, UiText.br(), UiText.LJ());
        builder.OpenElement(4, UiText.bw());
        builder.AddAttribute(5, UiText.br(), UiText.lS());
        builder.AddContent(6, Label);
        builder.CloseElement();
        builder.AddMarkupContent(7, UiText.Ce());
        builder.OpenElement(8, UiText.bw());
        builder.AddAttribute(9, UiText.br(), UiText.zi());
        builder.AddContent(10, Display());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, UiText.Sy());
        builder.OpenElement(12, UiText.cV());
        builder.AddAttribute(13, UiText.cv(), UiText.zJ());
        builder.AddAttribute(14, UiText.fK(), Inv(Min));
        builder.AddAttribute(15, UiText.fL(), Inv(Max));
        builder.AddAttribute(16, UiText.zj(), Inv(Step));
        builder.AddAttribute(17, UiText.dL(), Inv(Value));
        // Bound to the input's live event, so OnChange can fire many times during a single drag.
        builder.AddAttribute(18, UiText.dl(), EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.CloseElement();
        builder.AddMarkupContent(19, UiText.Sy());
        builder.OpenElement(20, UiText.bR());
        builder.AddAttribute(21, UiText.br(), UiText.fR());
        builder.AddContent(22, Hint);
        builder.CloseElement();
        builder.CloseElement();
    }
}
