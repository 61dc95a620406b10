/*
 * Keeps one running instance per session: a later launch finds the named mutex already taken and
 * sets the shared reopen event so the first instance shows its window again, then exits. The first
 * instance waits on that event on a background thread and logs dispatcher crashes. It picks the
 * theme before WebView2 configuration is set, builds the service container and eagerly resolves
 * core services. It also routes low-GPU-memory warnings to UI notifications before showing the
 * windows. On exit it disposes services one by one and waits at most two seconds for each
 * asynchronous disposal.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Remote;
using Syrinix.Services.Web;
using Copilot;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace Syrinix;

/// <summary>
/// Application root. Sets up DI and the Blazor WebView host.
/// The window itself is created in <see cref="OnStartup"/> after services resolve.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Created with initialOwner true, so only the first process gets createdNew; the handle is
    /// held until OnExit.
    /// </summary>
    private System.Threading.Mutex? _mutex;
    private System.Threading.EventWaitHandle? _reopenSignal;
    /// <summary>
    /// The "Local\" prefix scopes the event to the current Windows session, matching the mutex
    /// name.
    /// </summary>
    private const string ReopenEvent = "Local\\zenbelia.com.reopen";

    protected override void OnStartup(StartupEventArgs e)
    {
        bool createdNew;
        _mutex = new System.Threading.Mutex(true, "Local\\zenbelia.com.instance", out createdNew);
        if (!createdNew)
        {
            // The event may not exist yet if the first instance has taken the mutex but not
            // reached the event creation below, so the user gets a message box instead.
            if (System.Threading.EventWaitHandle.TryOpenExisting(ReopenEvent, out var existing))
            {
                existing.Set();
                existing.Dispose();
            }
            else
            {
                System.Windows.MessageBox.Show("zenbelia.com is already running.", "zenbelia.com", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }
        // Auto-reset means each Set releases one WaitOne and clears itself, so every later launch
        // triggers exactly one Reopen.
        _reopenSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ReopenEvent);
        // IsBackground lets the process end without stopping this loop; Current is null-checked
        // because a signal can arrive before the main window exists.
        new System.Threading.Thread(() =>
        {
            while (_reopenSignal.WaitOne())
                global::Syrinix.MainWindow.Current?.Reopen();
        }) { IsBackground = true, Name = "Instance-Signal" }.Start();
        DispatcherUnhandledException += (_, ex) =>
        {
            // Errors while writing the log are swallowed so the handler cannot throw; Handled =
            // true keeps the app running after any UI-thread exception.
            try { File.AppendAllText(Path.Combine(AppPaths.LogsDir, "crash.log"), $"{DateTime.Now:u} {ex.Exception}\n"); } catch { }
            ex.Handled = true;
        };

        // Settings are built before the container because the WebView2 environment variables must
        // be set before any WebView2 starts.
        var settings = new SettingsService();
        // Resolve the effective theme (Auto follows the Windows light/dark setting).
        bool dark = settings.Value.StartsDark(IsWindowsDarkMode);
        // Give the hidden Blazor WebView2 a theme-appropriate bootstrap colour so the
        // window doesn't flash dark behind a light UI (or vice versa).
        Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", dark ? "FF161618" : "FFFAF9F8");
        // Persist WebView2's own data inside the app's data folder.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Path.Combine(AppPaths.DataDir, "WebView2"));

        Services = AppServices.Of(settings).BuildServiceProvider();

        // Construct these singletons eagerly, before any chat is created.
        Services.GetRequiredService<EngineHost>();
        Services.GetRequiredService<ApiHost>();
        Services.GetRequiredService<RemoteService>();
        Services.GetRequiredService<KnowledgeService>();
        Services.GetRequiredService<ModelDownloader>().AutoStart();
        var gpu = Services.GetRequiredService<GpuMonitor>();
        var ui = Services.GetRequiredService<UiState>();
        var host = Services.GetRequiredService<EngineHost>();
        gpu.LowMemory += gb => ui.Notify($"Low GPU memory ({gb:0.0} GB free) — loading a small model or restarting the engine may help.", kind: "warn", ms: 20000);
        // A delegate is passed, not a value, so the current readiness is read each time the
        // monitor calls it.
        gpu.Watch(() => host.IsReady);

        base.OnStartup(e);
        // The same dark flag goes to the window so it matches the WebView2 background chosen
        // above.
        new MainWindow(settings, dark).Show();
        Services.GetRequiredService<AnywhereController>().Show();
    }

    /// <summary>True when Windows' app theme is set to dark (AppsUseLightTheme == 0).</summary>
    private static bool IsWindowsDarkMode()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, or a value that is not an int, counts as light mode.
            return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Services is still null when a later instance shuts down before building the container.
        if (Services is not null)
        {
            try { Services.GetRequiredService<AgentSessionManager>().Dispose(); } catch { }
            try { Services.GetRequiredService<CodeTaskManager>().Dispose(); } catch { }
            try { Services.GetRequiredService<DevServerHost>().Dispose(); } catch { }
            try { Services.GetRequiredService<SessionManager>().Dispose(); } catch { }
            try { Services.GetRequiredService<AnywhereController>().Dispose(); } catch { }
            // Wait(2000) bounds shutdown; on timeout the next disposal proceeds and any exception
            // is ignored.
            try { Services.GetRequiredService<ApiHost>().DisposeAsync().AsTask().Wait(2000); } catch { }
            try { Services.GetRequiredService<RemoteService>().DisposeAsync().AsTask().Wait(2000); } catch { }
            Services.GetRequiredService<EngineHost>().Dispose();
            Services.GetRequiredService<LicenseManager>().Dispose();
            Services.GetRequiredService<KnowledgeService>().Dispose();
            try { Services.GetRequiredService<WebSearchService>().DisposeAsync().AsTask().Wait(2000); } catch { }
        }
        // The instance mutex handle is closed only after the services are torn down.
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
