/*
 * Renders a compact GPU readout from the injected GpuMonitor's current sample. OnInitialized
 * subscribes to Changed and Dispose unsubscribes. Between those, OnGpuChanged compares a rounded
 * key with the last key it scheduled a render for. BuildRenderTree reads Gpu.Current once per
 * render. It emits a name label, then either fixed markup for the no-GPU case or VRAM, utilisation
 * and temperature figures with two bars, all inside one element whose tooltip comes from TipText.
 */
using System.Globalization;
using Syrinix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using UiText = Assets.UiText;

namespace Syrinix.Components;

// GPU / VRAM status chip. Subscribes to GpuMonitor.Changed and re-renders only when the
// sampled values actually change. With no GPU (Gpu.Current == null) a placeholder renders.
// The name prefix ("NVIDIA GeForce ") is stripped for the chip but kept for the tooltip.
public class GpuStatus : ComponentBase, IDisposable
{
    // Coalescing gate — most monitor ticks land on exactly the same MiB / util / temp
    // sample. Keep the last values we rendered for and skip InvokeAsync(StateHasChanged)
    // when nothing the user can see has changed.
    private (int memDecI, int utilPct, int tempC, string name) _lastRendered;

    [Inject] private GpuMonitor Gpu { get; set; } = default!;

    /// <summary>
    /// This subscription pairs with the unsubscribe in Dispose, because the event keeps a reference
    /// to this component for as long as the handler stays attached.
    /// </summary>
    protected override void OnInitialized()
        => Gpu.Changed += OnGpuChanged;

    private void OnGpuChanged()
    {
        var g = Gpu.Current;
        // VRAM is keyed in tenths of a GB to match the F1 display: 7.83 and 7.84 both give 78 and
        // do not re-render, while 7.86 gives 79. Every missing-GPU sample maps to the same fixed
        // key, so repeated null samples render only once.
        var key = g is null
            ? (0, 0, 0, "")
            : ((int)Math.Round(g.MemUsedGb * 10), g.UtilPct, g.TempC, g.Name);
        // Tuple equality compares every element, so a change in the name alone also triggers a
        // render. PowerW and PowerLimitW are not part of the key, so a power-only change reaches
        // the tooltip only with the next keyed change.
        if (key == _lastRendered) return;
        // The key is recorded when the render is scheduled, not when it completes.
        _lastRendered = key;
        // Event raised on the monitor's thread — re-render on the owning (UI) thread.
        _ = InvokeAsync(StateHasChanged);
    }

    private static string ShortName(string name)
    {
        // A name containing 5090, in any case, is cut to start there, so "Some GPU 5090 Ti"
        // becomes "5090 Ti". Other names lose the two literal prefixes and are trimmed.
        var i = name.IndexOf("5090", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? name[i..] : name.Replace("NVIDIA ", "").Replace("GeForce ", "").Trim();
    }

    /// <summary>
    /// Power is appended only when PowerW is positive, and the limit only when PowerLimitW is also
    /// positive. For example, 250 W with a limit of 0 adds the UiText.VL() text followed by "250
    /// W". The interpolation formats numbers with the current culture.
    /// </summary>
    private static string TipText(GpuInfo? g) => g is null
        ? "No GPU detected"
        : $"{g.Name} · {g.MemUsedGb:F1}/{g.MemTotalGb:F1} GB VRAM · {g.UtilPct}% · {g.TempC}°C"
          + (g.PowerW > 0 ? $"{UiText.VL()}{g.PowerW:F0} W" + (g.PowerLimitW > 0 ? $"/{g.PowerLimitW:F0} W" : "") : "");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reading Current once keeps every figure in this render from the same sample, even if
        // Current changes while rendering.
        var gpu = Gpu.Current;

        // Sequence numbers are fixed literals so render diffing can match frames. The null branch
        // uses 6 and the other branch uses 7 to 39, so the two shapes never share a number.
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.Vm());
        builder.AddAttribute(2, UiText.bv(), TipText(gpu));

        builder.OpenElement(3, UiText.bR());
        builder.AddAttribute(4, UiText.br(), UiText.VN());
        builder.AddContent(5, gpu is null ? UiText.Vn() : ShortName(gpu.Name));
        builder.CloseElement();

        if (gpu is null)
        {
            builder.AddMarkupContent(6, UiText.VO());
        }
        else
        {
            // Dividing by at least 1 avoids division by zero when the total is 0. For example,
            // 30.4 of 32 GB gives 95.0 and sets vramHot, while 0.5 GB used with a total of 0 gives
            // 50.
            var vramPct = 100d * gpu.MemUsedGb / Math.Max(1d, gpu.MemTotalGb);
            var vramHot = vramPct >= 95d;
            var tempHot = gpu.TempC >= 83;

            // VRAM figure
            builder.OpenElement(7, UiText.bR());
            builder.AddAttribute(8, UiText.br(), UiText.Vo() + (vramHot ? UiText.GL() : ""));
            builder.AddMarkupContent(9, UiText.VP());
            builder.OpenElement(10, UiText.bw());
            builder.AddAttribute(11, UiText.br(), UiText.Fy());
            builder.AddContent(12, gpu.MemUsedGb.ToString("F1"));
            builder.AddMarkupContent(13, UiText.Vp());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, UiText.Ce());

            // VRAM bar
            builder.OpenElement(15, UiText.bR());
            builder.AddAttribute(16, UiText.br(), UiText.VQ());
            builder.OpenElement(17, UiText.sj());
            builder.AddAttribute(18, UiText.bX(),
                UiText.fA() + vramPct.ToString("F0", CultureInfo.InvariantCulture) + UiText.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, UiText.Ce());

            // Utilisation figure
            builder.OpenElement(20, UiText.bR());
            builder.AddAttribute(21, UiText.br(), UiText.Vq());
            builder.AddMarkupContent(22, UiText.VR());
            builder.OpenElement(23, UiText.bw());
            builder.AddAttribute(24, UiText.br(), UiText.Fy());
            builder.AddContent(25, gpu.UtilPct);
            builder.AddMarkupContent(26, UiText.nX());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, UiText.Ce());

            // Utilisation bar
            builder.OpenElement(28, UiText.bR());
            builder.AddAttribute(29, UiText.br(), UiText.VQ());
            builder.OpenElement(30, UiText.sj());
            // UtilPct is an int and is written unscaled and unclamped.
            builder.AddAttribute(31, UiText.bX(), UiText.fA() + gpu.UtilPct.ToString() + UiText.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, UiText.Ce());

            // Temperature figure
            builder.OpenElement(33, UiText.bR());
            builder.AddAttribute(34, UiText.br(), UiText.Vo() + (tempHot ? UiText.GL() : ""));
            builder.AddMarkupContent(35, UiText.Vr());
            builder.OpenElement(36, UiText.bw());
            builder.AddAttribute(37, UiText.br(), UiText.Fy());
            builder.AddContent(38, gpu.TempC);
            builder.AddMarkupContent(39, UiText.nY());
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Removing the same method group undoes the OnInitialized subscription, so the monitor no
    /// longer holds this component.
    /// </summary>
    public void Dispose() => Gpu.Changed -= OnGpuChanged;
}
