using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Launcher;

/// <summary>The Anywhere window's root component: the panel.</summary>
public sealed class Root : ComponentBase
{
    /// <summary>
    /// Renders only the AnywherePanel, with no parameters, at sequence number 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Syrinix.Components.AnywherePanel>(0);
        builder.CloseComponent();
    }
}
