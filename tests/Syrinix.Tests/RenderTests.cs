using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Web;

namespace Syrinix.Tests;

/// <summary>The pages over the services as App.OnStartup registers them.</summary>
public class RenderTests
{
    static readonly Lazy<string> ModelsDir = new(() => TestModels.Install(TestModels.Chat, TestModels.Embedding));

    /// <summary>App.OnStartup's container, on a returning user's settings with the test models.</summary>
    static ServiceProvider Services(Action<IServiceCollection>? more = null)
    {
        TestModels.Ensure();
        var settings = new SettingsService();
        settings.Value.ModelsDir = ModelsDir.Value;
        settings.Value.DevPython = "python3";
        settings.Value.FirstRunDone = true;
        settings.Value.Theme = "Light";
        var sc = new ServiceCollection();
        sc.AddWpfBlazorWebView();
        sc.AddSingleton(settings);
        sc.AddSingleton<ModelManager>();
        sc.AddSingleton<EngineHost>();
        sc.AddSingleton<EngineClient>();
        sc.AddSingleton<Services.Refine.Refiner>();
        sc.AddSingleton<LicenseManager>();
        sc.AddSingleton<ApiHost>();
        sc.AddSingleton<ChatStore>();
        sc.AddSingleton<ChatRunner>();
        sc.AddSingleton<KnowledgeService>();
        sc.AddSingleton<WebSearchService>();
        sc.AddSingleton<GpuMonitor>();
        sc.AddSingleton<ModelDownloader>();
        sc.AddSingleton<MarkdownRenderer>();
        sc.AddSingleton<UiState>();
        sc.AddSingleton<SessionManager2>();
        sc.AddSingleton<CodeTaskManager>();
        sc.AddSingleton<DevServerHost>();
        sc.AddSingleton<SessionManager>();
        sc.AddSingleton<CopilotService>();
        sc.AddSingleton<AnywhereController>();
        sc.AddSingleton<ResearchService>();
        sc.AddSingleton<BatchJob>();
        more?.Invoke(sc);
        return sc.BuildServiceProvider();
    }

    // The pages whose first render passes no component parameter under a hidden name. Main, and the Chat,
    // Model, Anywhere, Code, Batch, API and Settings pages, pass Icon, Logo or Allowance parameters named by
    // UiText members (Icon's Name is UiText.bY(), ModelCard's UiText.IconNameParameter, Allowance's UiText.cN()),
    // which match the declared names only with the real texts; Main always renders the Chat page.
    [Theory]
    [InlineData("KnowledgePage")]
    [InlineData("ResearchPage")]
    public async Task ThePageRendersWithTheProgramsServices(string page)
    {
        await using var services = Services();
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        var type = typeof(SettingsService).Assembly.GetType("Syrinix.Pages." + page)!;
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync(type)).ToHtmlString());
        Assert.NotEmpty(html);
    }
}
