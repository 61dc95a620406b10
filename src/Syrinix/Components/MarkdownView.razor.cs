/*
 * Renders an empty container element and, after each render, pushes the markdown converted by
 * MarkdownRenderer into it through the JS function syrinix.setMarkdown, together with the
 * Streaming flag. The last sent text and flag are cached so that a JS call happens only when
 * either one has changed.
 */
using Syrinix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Syrinix.Components;

#pragma warning disable CS1591

public class MarkdownView : ComponentBase
{
    [Parameter] public string Markdown { get; set; } = "";
    [Parameter] public bool Streaming { get; set; } = false;
    [Parameter] public string Class { get; set; } = "";

    [Inject] private MarkdownRenderer Md { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private ElementReference _ref;
    private string? _lastText;
    private bool _lastStreaming;

    /// <summary>
    /// The element reference is only filled after render. A null Markdown with Streaming false matches
    /// the initial state, so nothing is sent.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Ordinal string equality is used here, so re-renders caused only by a change to Class
        // send nothing.
        if (Markdown == _lastText && Streaming == _lastStreaming) return;
        _lastText = Markdown;
        _lastStreaming = Streaming;

        await JS.InvokeVoidAsync("syrinix.setMarkdown", _ref, Md.Render(Markdown), Streaming);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, global::Assets.UiText.bR());
        __builder.AddAttribute(1, global::Assets.UiText.br(), global::Assets.UiText.wU() + Class);
        // The captured reference is the target element passed to setMarkdown.
        __builder.AddElementReferenceCapture(2, capturedRef => _ref = capturedRef);
        __builder.CloseElement();
    }
}
