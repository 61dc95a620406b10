// Stand-in for the WPF glue of BlazorWebView (the unserved package), written on the served packages' public API.
namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Raised once the WebView2 of a <see cref="BlazorWebView"/> is ready, before the host page loads.</summary>
public class BlazorWebViewInitializedEventArgs : EventArgs
{
    public BlazorWebViewInitializedEventArgs(Microsoft.Web.WebView2.Wpf.WebView2 webView)
    {
        WebView = webView;
    }

    /// <summary>The WebView2 control hosting the Blazor page.</summary>
    public Microsoft.Web.WebView2.Wpf.WebView2 WebView { get; }
}
