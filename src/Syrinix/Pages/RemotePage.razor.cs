/*
 * Code-behind for the remote access page, driven by change events from the remote service and the
 * engine plus a one-second timer, all of which only ask Blazor to re-render. After each render the
 * page compares the current pairing link with the last one it drew and calls the JavaScript QR
 * drawer only when they differ. Settings edits are saved first, then the remote service is
 * restarted, and clearing the drawn link forces the code to be redrawn afterwards.
 */
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Syrinix.Services;
using Syrinix.Services.Remote;

namespace Syrinix.Pages;

/// <summary>
/// Remote Access page. It switches the remote service on and off, shows the
/// pairing QR code and its countdown, and lists the paired devices, each with
/// a toggle for coding access and a remove button. It also holds the direct
/// port, the relay address and the keep-awake setting.
/// </summary>
public partial class RemotePage : IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private EngineHost Engine { get; set; } = null!;
    [Inject] private SettingsService Cfg { get; set; } = null!;
    [Inject] private Services.Remote.RemoteService Remote { get; set; } = null!;

    private ElementReference canvas;
    /// <summary>
    /// Pairing link last sent to the canvas, or null when no code is drawn; setting it to null
    /// forces a redraw on the next render that has a link.
    /// </summary>
    private string? drawn;
    /// <summary>
    /// Port and relay are edit buffers, committed only through PersistPort and PersistRelay.
    /// </summary>
    private int port;
    private string relay = "";
    private System.Threading.Timer? ticker;

    protected override void OnInitialized()
    {
        port = Cfg.Value.RemotePort;
        relay = Remote.RelayUrl;
        Remote.Changed += OnChanged;
        Engine.Changed += OnChanged;
        // A pairing code counts down; the card earns its keep even when only
        // seconds change.
        ticker = new System.Threading.Timer(_ =>
        {
            // The timer runs on a thread-pool thread, so it goes through OnChanged rather than
            // calling StateHasChanged directly. The drawn check keeps it rendering once more after
            // a pairing ends, so the canvas state catches up.
            if (Remote.Devices.CurrentPairing != null || drawn != null) OnChanged();
        }, null, 1000, 1000);

        // First visit with nobody paired yet: arm a pairing code.
        if (Remote.Running && Remote.Devices.Devices.Count == 0
            && Remote.Devices.CurrentPairing == null)
            Remote.Devices.NewPairing();
    }

    private void OnChanged()
    {
        // InvokeAsync moves the render onto the renderer's context, because events and the timer
        // can fire on any thread.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A stopped service counts as no pairing, so the comparison below clears drawn without
        // touching the canvas.
        var pairing = Remote.Running ? Remote.Devices.CurrentPairing : null;
        var link = pairing == null ? null : Remote.PairingLink(pairing);
        if (link == drawn) return;     // only touch the canvas when the code turns
        drawn = link;
        if (link != null)
        {
            await JS.InvokeVoidAsync("syrinix.drawQr", canvas, link);
        }
    }

    private async Task ToggleEnabled(ChangeEventArgs e)
    {
        // A null value is read as off.
        var on = (bool)(e.Value ?? false);
        Cfg.Value.RemoteEnabled = on;
        Cfg.Save();
        if (on)
        {
            Remote.Start();
            // First time out is like first time in.
            if (Remote.Devices.Devices.Count == 0) Remote.Devices.NewPairing();
        }
        else await Remote.StopAsync();
        drawn = null;
    }

    private void ToggleKeepAwake(ChangeEventArgs e)
    {
        Cfg.Value.RemoteKeepAwake = (bool)(e.Value ?? false);
        Cfg.Save();
        if (Remote.Running) Remote.KeepAwake(Cfg.Value.RemoteKeepAwake);
    }

    private void NewPairing()
    {
        Remote.Devices.NewPairing();
        drawn = null;   // the old QR is dead; draw the next one
    }

    private async Task CopyPairingLink()
    {
        var pairing = Remote.Devices.CurrentPairing;
        if (pairing == null) return;
        await JS.InvokeVoidAsync(global::Assets.UiText.BdG(), Remote.PairingLink(pairing));
        Ui.Notify(global::Assets.UiText.Beb(), global::Assets.UiText.cd(), 4200);
    }

    private async Task SetDeviceCode(RemoteDevice device, bool enable)
    {
        // Only enabling coding access asks for confirmation; disabling applies at once.
        if (enable && !await MainWindow.ConfirmAsync(global::Assets.UiText.BeE() + device.Name + global::Assets.UiText.Bee()))
        {
            // On refusal, re-rendering puts the toggle back to the unchanged stored state.
            StateHasChanged();
            return;
        }
        Remote.Devices.SetCode(device.Id, enable);
        Ui.Notify(enable
                ? device.Name + global::Assets.UiText.Bef()
                : global::Assets.UiText.BeF() + device.Name + global::Assets.UiText.Ep(),
            global::Assets.UiText.cd(), 4200);
    }

    private async Task RemoveDevice(RemoteDevice device)
    {
        if (!await MainWindow.ConfirmAsync(global::Assets.UiText.BeC() + device.Name + global::Assets.UiText.Bec())) return;
        Remote.RemoveDevice(device.Id, null);
        Ui.Notify(device.Name + global::Assets.UiText.BeD(), global::Assets.UiText.cd(), 4200);
    }

    private static string Countdown(RemoteStore.Pairing pairing)
    {
        // Shows whole minutes and the seconds component: for 90 seconds left, TotalMinutes gives 1
        // and Seconds gives 30. Zero or less returns the expired text.
        var left = pairing.Expires - DateTime.UtcNow;
        if (left.TotalSeconds <= 0) return global::Assets.UiText.Oi();
        return $"{(int)left.TotalMinutes}{(global::Assets.UiText.Oh())}{left.Seconds.ToString(global::Assets.UiText.GT())}{(global::Assets.UiText.OI())}";
    }

    private static string Ago(DateTime when)
    {
        // Buckets are under a minute, under an hour (minutes), under a day (hours) and under 30
        // days (days). After that the date itself is shown, so 2.5 hours gives 2 plus the hours
        // suffix.
        var ago = DateTime.Now - when;
        if (ago.TotalMinutes < 1) return global::Assets.UiText.Ok();
        if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes}{(global::Assets.UiText.OK())}";
        if (ago.TotalDays < 1) return $"{(int)ago.TotalHours}{(global::Assets.UiText.Oj())}";
        if (ago.TotalDays < 30) return $"{(int)ago.TotalDays}{(global::Assets.UiText.OJ())}";
        return when.ToString(global::Assets.UiText.mX());
    }

    private string RelayLabel()
    {
        if (!Remote.Running) return global::Assets.UiText.cZ();
        return Remote.Relay switch
        {
            RelayState.Connecting => global::Assets.UiText.Ol(),
            RelayState.Online => global::Assets.UiText.OL(),
            _ => global::Assets.UiText.OM()
        };
    }

    private string RelayDetail()
    {
        if (!Remote.Running) return global::Assets.UiText.Om();
        return Remote.Relay switch
        {
            RelayState.Connecting => global::Assets.UiText.OO(),
            RelayState.Online => Engine.IsReady ? global::Assets.UiText.On() : global::Assets.UiText.ON(),
            _ => (Remote.RelayError ?? global::Assets.UiText.Oo()) + global::Assets.UiText.OP()
                 + (Cfg.Value.RemoteDirect ? global::Assets.UiText.Op() : "")
        };
    }

    private string RelayClass()
    {
        if (!Remote.Running) return "";
        return Remote.Relay != RelayState.Online ? global::Assets.UiText.GL() : global::Assets.UiText.cd();
    }

    private string OnlineClass()
    {
        return Remote.Running && Remote.Relay == RelayState.Online ? global::Assets.UiText.dy() : "";
    }

    private async Task PersistPort()
    {
        // Values outside 1024–65535 snap the input back to the saved port. An unchanged port skips
        // the restart.
        if (port < 1024 || port > 65535) port = Cfg.Value.RemotePort;
        else if (port != Cfg.Value.RemotePort)
            await Apply(() => Cfg.Value.RemotePort = port);
    }

    private async Task PersistRelay()
    {
        // Surrounding spaces and trailing slashes are removed, so an address typed with a trailing
        // slash compares equal to the current one.
        var trimmed = relay.Trim().TrimEnd('/');
        if (trimmed.Length == 0) trimmed = RemoteService.DefaultRelay;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || uri.Scheme != "http" && uri.Scheme != "https")
        {
            Ui.Notify(L.T("notifyAddrBad"), "warn", 4200);
            relay = Remote.RelayUrl;
            return;
        }
        if (trimmed == Remote.RelayUrl) return;
        // The default relay is stored as an empty string, so the setting holds only an override.
        // The input is then reloaded from the service after the restart.
        await Apply(() => Cfg.Value.RemoteRelay = trimmed == RemoteService.DefaultRelay ? "" : trimmed);
        relay = Remote.RelayUrl;
    }

    private Task ToggleDirect(ChangeEventArgs e)
    {
        return Apply(() => Cfg.Value.RemoteDirect = (bool)(e.Value ?? false));
    }

    private async Task UseDefaultRelay()
    {
        relay = RemoteService.DefaultRelay;
        await PersistRelay();
    }

    private async Task Apply(Action change)
    {
        // Order matters: change, save, then restart, so the service restarts with the saved
        // settings. drawn is cleared first so the QR is drawn again once the service is back.
        change();
        Cfg.Save();
        drawn = null;
        await Remote.RestartAsync();
    }

    public void Dispose()
    {
        // Unsubscribing stops the long-lived services from calling into a disposed page.
        Remote.Changed -= OnChanged;
        Engine.Changed -= OnChanged;
        ticker?.Dispose();
    }
}
