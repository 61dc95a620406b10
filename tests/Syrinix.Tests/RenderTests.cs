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
using Syrinix.Services.Remote;
using Syrinix.Services.Web;

namespace Syrinix.Tests;

/// <summary>Main and the pages over the services as App.OnStartup registers them.</summary>
public class RenderTests
{
    /// <summary>App.OnStartup's container, on a returning user's settings in the light theme.</summary>
    static ServiceProvider Services(Action<IServiceCollection>? more = null)
    {
        var settings = new SettingsService();
        settings.Value.FirstRunDone = true;
        settings.Value.Theme = "Light";
        var sc = AppServices.Of(settings);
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
    [InlineData("RemotePage")]
    public async Task ThePageRendersWithTheProgramsServices(string page)
    {
        await using var services = Services();
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        var type = typeof(Main).Assembly.GetType("Syrinix.Pages." + page)!;
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync(type)).ToHtmlString());
        Assert.NotEmpty(html);
    }

    /// <summary>No script runs here: every call answers its type's default (the scheme reads as light).</summary>
    sealed class NoScript : IJSRuntime
    {
        public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args) => ValueTask.FromResult(default(T)!);
        public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken cancellationToken, object?[]? args) => ValueTask.FromResult(default(T)!);
    }

    /// <summary>
    /// A renderer that keeps going when a child cannot render here (a parameter under a hidden name), so
    /// Main's own code runs as in the web view.
    /// </summary>
    sealed class Renderer(IServiceProvider services) : Microsoft.AspNetCore.Components.RenderTree.Renderer(services, NullLoggerFactory.Instance)
    {
        public override Dispatcher Dispatcher { get; } = Dispatcher.CreateDefault();
        protected override void HandleException(Exception exception) { }
        protected override Task UpdateDisplayAsync(in Microsoft.AspNetCore.Components.RenderTree.RenderBatch batch) => Task.CompletedTask;

        public Task<T> Show<T>() where T : IComponent => Dispatcher.InvokeAsync(async () =>
        {
            var component = (T)InstantiateComponent(typeof(T));
            await RenderRootComponentAsync(AssignRootComponentId(component));
            return component;
        });
    }

    [Fact]
    public async Task TheThemeChosenWithTheToggleIsTheThemeTheNextStartReads()
    {
        await using var services = Services(sc => sc.AddSingleton<IJSRuntime, NoScript>());
        services.GetRequiredService<SettingsService>().Save();
        Assert.False(new SettingsService().Value.StartsDark(() => false));

        using var renderer = new Renderer(services);
        var main = await renderer.Show<Main>();
        // The menu bar's theme button.
        await renderer.Dispatcher.InvokeAsync(() => (Task)typeof(Main)
            .GetMethod("ToggleTheme", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(main, null)!);

        Assert.True(new SettingsService().Value.StartsDark(() => false));
    }

    [Fact]
    public async Task TheOffChoiceForKeptConversationsKeepsWhatTheNotebookHolds()
    {
        await using var services = Services(sc => sc.AddSingleton<IJSRuntime, NoScript>());
        var store = services.GetRequiredService<CopilotService>().Store!;
        var kept = store.AddMoment(DateTime.Now.AddDays(-1), DateTime.Now, "mail", "Mail", "Inbox", "", "", "", null);

        using var renderer = new Renderer(services);
        var page = await renderer.Show<Syrinix.Pages.AnywherePage>();
        // The "Off" button of "forget conversations after".
        await renderer.Dispatcher.InvokeAsync(() => typeof(Syrinix.Pages.AnywherePage)
            .GetMethod("SetHistoryDays", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(page, [0]));

        Assert.Contains(store.Recent(100), m => m.Id == kept);
    }
}
