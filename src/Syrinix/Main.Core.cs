using System.Threading.Channels;
using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Remote;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
namespace Syrinix;

/// <summary>
/// The one Blazor page: the menu bar, every section, the modal layer and the toasts.
/// </summary>
public partial class Main : ComponentBase, IDisposable
{

  [Inject] private IJSRuntime JS { get; set; } = null!;
  [Inject] private RemoteService Remote { get; set; } = null!;
  [Inject] private BatchJob Batch { get; set; } = null!;
  [Inject] private ResearchService Research { get; set; } = null!;
  [Inject] private AnywhereController Any { get; set; } = null!;
  [Inject] private ModelDownloader Dl { get; set; } = null!;
  [Inject] private LicenseManager License { get; set; } = null!;
  [Inject] private EngineHost Engine { get; set; } = null!;
  [Inject] private SettingsService Cfg { get; set; } = null!;
  [Inject] private UiState Ui { get; set; } = null!;

  private DotNetObjectReference<Main>? _self;
  /// <summary>
  /// The markup sets this on the first visit to Code. After that the code page stays mounted and is
  /// only hidden, so its state survives page switches.
  /// </summary>
  private bool _codeRendered;
  // Last-observed run flags, so StateHasChanged fires only on a real change - the
  // coarse menu-dot refresh would otherwise re-render the whole page on every report.
  private (bool Research, bool Batch) _busy;
  private (bool Running, bool Online) _remote;

  protected override void OnInitialized()
  {
    Ui.Changed += OnUi;
    Engine.Changed += OnUi;
    Dl.Changed += OnUi;
    License.AddStateChangedHandler(OnUi);
    Research.AddChangedHandler(OnBusy); Batch.AddChanged(OnBusy);
    Remote.Changed += OnRemote;
    Cfg.Changed += OnTheme;

    // New installs open in the setup wizard.
    Ui.SetupOpen = !Cfg.Value.FirstRunDone;
    // A returning user without a ready model lands on the Model page.
    if (Cfg.Value.FirstRunDone && !Engine.IsBusyLoading && !Engine.IsReady)
      Ui.Go(AppPage.Model);
  }

  /// <summary>
  /// Service events can arrive off the renderer's thread, so the re-render goes through
  /// InvokeAsync.
  /// </summary>
  private void OnUi() => InvokeAsync(StateHasChanged);

  private void OnBusy()
  {
    var now = (Research.Running, Batch.Running);
    if (now == _busy) return;
    _busy = now;
    OnUi();
  }

  private void OnRemote()
  {
    // Moves between relay states other than Online cause no re-render.
    var now = (Remote.Running, Remote.Relay == RelayState.Online);
    if (now == _remote) return;
    _remote = now;
    OnUi();
  }

  private void OnTheme() => InvokeAsync(ApplyTheme);

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    // JS interop works only after the first render. The reference handed to the script lets it
    // call Shortcut and ExportTable, and Dispose releases it.
    if (!firstRender) return;
    _self = DotNetObjectReference.Create(this);
    await JS.InvokeVoidAsync("a5PageInit", _self);
    await ApplyTheme();
  }

  private async Task ApplyTheme()
  {
    var scheme = await JS.InvokeAsync<bool>("a5SystemScheme", Cfg.Value.Theme, Cfg.Value.FontSize, Cfg.Value.EnterToSend);
    var (vars, page, prompt, card) = PromptStyles.Css(Cfg.Value);
    await JS.InvokeVoidAsync("a5ApplyCss", vars, page, prompt, card);
    if (scheme != Ui.DarkActive)
    {
      Ui.DarkActive = scheme;
      if (OperatingSystem.IsWindows()) SetWindowDark(scheme);
      StateHasChanged();
      Ui.Refresh();
    }
  }

  /// <summary>The window's frame follows the scheme (WPF); on its own so the theme logic runs off Windows.</summary>
  private static void SetWindowDark(bool dark) => MainWindow.Current?.SetDark(dark);

  private async Task ToggleTheme()
  {
    // This flips the dark flag that is actually in effect, not the saved value, so a saved theme
    // that resolves to dark becomes "Light".
    Cfg.Value.Theme = Ui.DarkActive ? "Light" : "Dark";
    Cfg.Save();
    await ApplyTheme();
  }

  private string EngineDot() => Engine.State switch
  {
    EngineState.Ready => "ready",
    EngineState.Error => "error",
    EngineState.Starting => "starting",
    EngineState.Loading => "loading",
    EngineState.NoModel => "nomodel",
    _ => Engine.State.ToString().ToLowerInvariant(),
  };

  [JSInvokable]
  public string ExportTable(string kind, string title, string[][] rows) => Any.RunNativeCommand(kind, title, rows);

  [JSInvokable]
  public Task Shortcut(string key) => InvokeAsync(async () =>
  {
    if (key == IconName.Cog) { Ui.Go(AppPage.Settings); return; }
    // Escape is consumed only while the licence dialog is open. Otherwise it is forwarded like any
    // other key.
    if (key == "Escape" && Ui.LicenseOpen)
    {
      Ui.CloseLicense();
      return;
    }
    if (key == "theme") { await ApplyTheme(); return; }
    // After switching to Chat, these keys still fall through to RaiseShortcut.
    if (key == IconName.User || key == IconName.Undo || key == "p")
      Ui.Go(AppPage.Chat);
    Ui.RaiseShortcut(key);
  });

  public void Dispose()
  {
    Ui.Changed -= OnUi;
    Engine.Changed -= OnUi;
    Dl.Changed -= OnUi;
    License.RemoveStateChangedHandler(OnUi);
    Research.RemoveChangedHandler(OnBusy); Batch.RemoveChanged(OnBusy);
    Remote.Changed -= OnRemote;
    Cfg.Changed -= OnTheme;
    _self?.Dispose();
  }
}
