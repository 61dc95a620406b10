using Copilot;
using Microsoft.Extensions.DependencyInjection;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Remote;
using Syrinix.Services.Web;

namespace Syrinix;

/// <summary>The services App.OnStartup registers; outside App so that code without WPF can build the same container.</summary>
internal static class AppServices
{
    /// <summary>
    /// Returns the collection unbuilt so the caller can add to it. Every service is a singleton, so
    /// a single instance is shared by everything built from this container.
    /// </summary>
    public static ServiceCollection Of(SettingsService settings)
    {
        var sc = new ServiceCollection();
        sc.AddWpfBlazorWebView();
        // The given settings instance is registered as it is, so the caller and the container
        // share it.
        sc.AddSingleton(settings);
        sc.AddSingleton<ModelManager>();
        sc.AddSingleton<EngineHost>();
        sc.AddSingleton<EngineClient>();
        sc.AddSingleton<Services.Refine.Refiner>();
        sc.AddSingleton<LicenseManager>();
        sc.AddSingleton<ApiHost>();
        sc.AddSingleton<ChatStore>();
        sc.AddSingleton<ChatRunner>();
        sc.AddSingleton<RemoteService>();
        sc.AddSingleton<KnowledgeService>();
        sc.AddSingleton<WebSearchService>();
        sc.AddSingleton<GpuMonitor>();
        sc.AddSingleton<ModelDownloader>();
        sc.AddSingleton<MarkdownRenderer>();
        sc.AddSingleton<UiState>();
        sc.AddSingleton<AgentSessionManager>();
        sc.AddSingleton<CodeTaskManager>();
        sc.AddSingleton<DevServerHost>();
        sc.AddSingleton<SessionManager>();
        sc.AddSingleton<CopilotService>();
        sc.AddSingleton<AnywhereController>();
        sc.AddSingleton<ResearchService>();
        sc.AddSingleton<BatchJob>();
        return sc;
    }
}
