// Stand-in for the WPF glue of BlazorWebView (the unserved package), written on the served packages' public API.
namespace Microsoft.Extensions.DependencyInjection;

/// <summary>Registers the services a WPF <c>BlazorWebView</c> needs.</summary>
public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddBlazorWebView();
        return services;
    }
}
