// Stand-in for the WPF glue of BlazorWebView (the unserved package), written on the served packages' public API.
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>
/// A WPF control that hosts Razor components in a WebView2. Once loaded, and once <see cref="HostPage"/> and
/// <see cref="Services"/> are set, it creates the WebView2, attaches the <see cref="RootComponents"/> and
/// navigates to the host page.
/// </summary>
public class BlazorWebView : ContentControl, IAsyncDisposable
{
    public static readonly DependencyProperty HostPageProperty = DependencyProperty.Register(
        nameof(HostPage), typeof(string), typeof(BlazorWebView),
        new PropertyMetadata(null, (d, _) => ((BlazorWebView)d).StartIfReady()));

    public static readonly DependencyProperty ServicesProperty = DependencyProperty.Register(
        nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView),
        new PropertyMetadata(null, (d, _) => ((BlazorWebView)d).StartIfReady()));

    private WpfWebViewManager? _manager;
    private bool _started;

    public BlazorWebView()
    {
        Focusable = false;
        IsTabStop = false;
        Loaded += (_, _) => StartIfReady();
    }

    /// <summary>Path of the host page relative to the app folder, e.g. "wwwroot/index.html".</summary>
    public string? HostPage
    {
        get => (string?)GetValue(HostPageProperty);
        set => SetValue(HostPageProperty, value);
    }

    /// <summary>The service provider the Razor components resolve their services from.</summary>
    public IServiceProvider? Services
    {
        get => (IServiceProvider?)GetValue(ServicesProperty);
        set => SetValue(ServicesProperty, value);
    }

    /// <summary>The components attached to the host page when it loads.</summary>
    public ObservableCollection<RootComponent> RootComponents { get; } = new();

    /// <summary>The hosted WebView2; null until the control has been loaded.</summary>
    public Microsoft.Web.WebView2.Wpf.WebView2? WebView { get; private set; }

    /// <summary>Raised once the WebView2 is ready, before the host page is loaded.</summary>
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    private async void StartIfReady()
    {
        if (_started || !IsLoaded || string.IsNullOrEmpty(HostPage) || Services is null)
        {
            return;
        }
        _started = true;

        var services = Services;
        var hostPagePath = Path.Combine(AppContext.BaseDirectory, HostPage);
        var contentRoot = Path.GetDirectoryName(Path.GetFullPath(hostPagePath))!;
        var hostPageRelativePath = Path.GetFileName(hostPagePath);

        var webView = new Microsoft.Web.WebView2.Wpf.WebView2();
        WebView = webView;
        Content = webView;
        await webView.EnsureCoreWebView2Async();

        var fileProvider = new PhysicalFileProvider(contentRoot);
        _manager = new WpfWebViewManager(webView, services, new WpfDispatcher(Dispatcher), fileProvider,
            new JSComponentConfigurationStore(), hostPageRelativePath);
        await _manager.AttachAsync();

        BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs(webView));

        foreach (var component in RootComponents)
        {
            if (component.ComponentType is null || string.IsNullOrEmpty(component.Selector))
            {
                throw new InvalidOperationException("Each RootComponent needs a ComponentType and a Selector.");
            }
            var parameters = component.Parameters is null
                ? ParameterView.Empty
                : ParameterView.FromDictionary(component.Parameters);
            await _manager.AddRootComponentAsync(component.ComponentType, component.Selector, parameters);
        }

        _manager.Navigate("/");
    }

    public async ValueTask DisposeAsync()
    {
        if (_manager is not null)
        {
            await _manager.DisposeAsync();
            _manager = null;
        }
        WebView?.Dispose();
        GC.SuppressFinalize(this);
    }
}
