// Stand-in for the WPF glue of BlazorWebView (the unserved package), written on the served packages' public API.
namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>A Razor component to attach to the host page at the element matched by <see cref="Selector"/>.</summary>
public class RootComponent
{
    /// <summary>CSS selector of the element the component is rendered into, e.g. "#app".</summary>
    public string Selector { get; set; } = string.Empty;

    /// <summary>The component type; it must implement <see cref="IComponent"/>.</summary>
    public Type? ComponentType { get; set; }

    /// <summary>Optional parameters passed to the component.</summary>
    public IDictionary<string, object?>? Parameters { get; set; }
}
