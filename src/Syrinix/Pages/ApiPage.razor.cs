/*
 * Blazor page that shows and controls the app's local HTTP API host. On initialization it copies
 * the saved port into an edit field and subscribes one re-render handler to change notifications
 * from the API host, the engine and the license manager; Dispose removes those same handlers. Each
 * settings edit goes through RunAsync, which changes Cfg.Value, saves it and restarts the host
 * only if it is running. The markup is built by hand in BuildRenderTree, which hands one shared
 * builder to four helpers in turn: usage, server, snippets and log.
 */
namespace Syrinix.Pages;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Assets;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

/// <summary>The private local API — the app serves its own model as an HTTP endpoint on this machine
/// (optionally on the LAN), with its settings, quota, client snippets and request log.</summary>
public class ApiPage : ComponentBase, IDisposable
{
    [Microsoft.AspNetCore.Components.Inject] private IJSRuntime JS { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private UiState Ui { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private LicenseManager License { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private EngineHost Engine { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private SettingsService Cfg { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private ApiHost Api { get; set; } = default!;

    /// <summary>
    /// Port as typed into the input. It is kept apart from Cfg.Value.ApiPort so an out-of-range or
    /// unchanged value can sit in the field without being saved; SavePortAsync copies it across
    /// only after validation.
    /// </summary>
    private int editPort;
    /// <summary>
    /// Selected snippet tab. It is compared by string equality against ApiSnippets.Tabs when
    /// rendering and passed to ApiSnippets.Get, so it must match one of those tab names to be
    /// highlighted.
    /// </summary>
    private string snippetTab = UiText.Gn();

    /// <summary>
    /// Runs once before the first render, so the port field and the subscriptions are in place when
    /// BuildRenderTree first reads them.
    /// </summary>
    protected override void OnInitialized()
    {
        this.editPort = this.Cfg.Value.ApiPort;
        // The same StateChanged method is registered with all three sources. For the Engine event,
        // the -= in Dispose works even though it creates a new delegate, because delegates with
        // the same target and method compare equal.
        this.Api.AddChanged(this.StateChanged);
        this.Engine.Changed += this.StateChanged;
        this.License.AddStateChangedHandler(this.StateChanged);
        // Called on every initialization of this page, before the usage badge is first rendered
        // from License.ApiUsage.
        this.License.ResetUsage();
    }

    /// <summary>
    /// Must undo each registration from OnInitialized. Otherwise the long-lived services keep a
    /// reference to this component and go on calling StateHasChanged on it after it has left the
    /// page.
    /// </summary>
    public void Dispose()
    {
        this.Api.RemoveChanged(this.StateChanged);
        this.Engine.Changed -= this.StateChanged;
        this.License.RemoveStateChangedHandler(this.StateChanged);
    }

    /// <summary>
    /// Change notifications may come from outside the renderer's context. InvokeAsync moves
    /// StateHasChanged onto it. The returned task is discarded, so a failed re-render is not
    /// awaited here.
    /// </summary>
    private void StateChanged() => this.InvokeAsync(this.StateHasChanged);

    /// <summary>
    /// Every client-facing address on the page (copy button, displayed URL, snippets) is this
    /// value. A host Url of U yields U followed by /v1.
    /// </summary>
    private string BaseUrl => this.Api.Url + "/v1";

    /// <summary>
    /// The switch turns the host on or off directly instead of going through RunAsync, because
    /// RunAsync only restarts a host that is already running. A null checkbox value counts as
    /// false. The flag is saved before StartAsync or StopAsync is awaited.
    /// </summary>
    private async Task SetEnabledAsync(ChangeEventArgs e)
    {
        this.Cfg.Value.ApiEnabled = (bool)(e.Value ?? false);
        this.Cfg.Save();
        if (this.Cfg.Value.ApiEnabled) await this.Api.StartAsync();
        else await this.Api.StopAsync();
    }

    /// <summary>Apply a settings change, save it and restart a running host so it picks the change up.</summary>
    private async Task RunAsync(Action change)
    {
        // The change is applied before Save so the saved settings include it.
        change();
        this.Cfg.Save();
        // StartAsync is only called on a running host, so a stopped host stays stopped and the
        // change simply sits in the saved settings.
        if (this.Api.Running) await this.Api.StartAsync();
    }

    /// <summary>
    /// Setter used by the port input's bind. editPort takes the raw value first, so the field keeps
    /// showing what was entered even when SavePortAsync then rejects it.
    /// </summary>
    private Task SetPortAsync(int port) { this.editPort = port; return RuntimeHelpers.InvokeAsynchronousDelegate(this.SavePortAsync); }

    private async Task SavePortAsync()
    {
        var p = this.editPort;
        // Accepts only ports 1024 to 65535 that differ from the saved one, so an unchanged value
        // never causes a restart. Examples: 80 is rejected, and 8080 is accepted when the saved
        // port is 5000. A rejected value is left in editPort but not saved.
        if (p is >= 1024 and <= 65535 && p != this.Cfg.Value.ApiPort)
            await this.RunAsync(this.ApplyPort);
    }

    /// <summary>
    /// Reads editPort when RunAsync invokes it, which is after the range check in SavePortAsync.
    /// </summary>
    private void ApplyPort() => this.Cfg.Value.ApiPort = this.editPort;

    /// <summary>
    /// Relies on a JavaScript function named syrinix.copy being present in the page. If that call
    /// throws, the exception propagates and the success notice is not shown.
    /// </summary>
    private async Task CopyTextAsync(string text)
    {
        await this.JS.InvokeVoidAsync("syrinix.copy", text);
        this.Ui.Notify(UiText.Bdg(), "success", 4200);
    }

    private Task CopyUrlAsync() => this.CopyTextAsync(this.BaseUrl);

    /// <summary>
    /// The new key is saved, and a running host is restarted, before the notice is shown.
    /// </summary>
    private async Task RegenerateKeyAsync()
    {
        await this.RunAsync(this.ApplyNewKey);
        this.Ui.Notify("New API key created", "success", 4200);
    }

    /// <summary>
    /// ApplyNewKey replaces Cfg.Value.ApiKey with a value from AppSettings.NewApiKey. The snippets
    /// and the key row read Cfg.Value.ApiKey on the next render, so they show the new key.
    /// </summary>
    private void ApplyNewKey() => this.Cfg.Value.ApiKey = AppSettings.NewApiKey();

    /// <summary>
    /// The quota badge (ShowStatus) and the upgrade button (ShowUpgrade) both open the license view
    /// with a null argument.
    /// </summary>
    private void ShowStatus() => this.Ui.OpenLicense(null);
    private void ShowUpgrade() => this.Ui.OpenLicense(null);

    /// <summary>
    /// All four option toggles follow one pattern. The checkbox value is cast to bool, with null
    /// taken as false, inside a lambda passed to RunAsync, so each one is saved and restarts a
    /// running host.
    /// </summary>
    private Task HostOptionsChanged(ChangeEventArgs e) => this.RunAsync(() => this.Cfg.Value.ApiLan = (bool)(e.Value ?? false));
    private Task RequireKeyChanged(ChangeEventArgs e) => this.RunAsync(() => this.Cfg.Value.ApiRequireKey = (bool)(e.Value ?? false));
    private Task CorsChanged(ChangeEventArgs e) => this.RunAsync(() => this.Cfg.Value.ApiCors = (bool)(e.Value ?? false));
    private Task GreedyChanged(ChangeEventArgs e) => this.RunAsync(() => this.Cfg.Value.ApiGreedy = (bool)(e.Value ?? false));

    /// <summary>
    /// CopyKeyAsync copies the current saved key. CopySnippetAsync rebuilds the snippet at click
    /// time, so the copied text matches what the snippet box currently shows.
    /// </summary>
    private Task CopyKeyAsync() => this.CopyTextAsync(this.Cfg.Value.ApiKey);
    private Task CopySnippetAsync() => this.CopyTextAsync(this.SnippetText());

    /// <summary>
    /// The key is embedded only when ApiRequireKey is on; otherwise null is passed. The snippet
    /// uses Engine.Model.Id, while the server card displays Engine.Model.PublicId.
    /// </summary>
    private string SnippetText() =>
        ApiSnippets.Get(this.snippetTab, this.BaseUrl, this.Engine.Model.Id, this.Cfg.Value.ApiRequireKey ? this.Cfg.Value.ApiKey : null);

    /// <summary>
    /// Sequence numbers are fixed per source position and shared across the helpers: 0–3 here, 4–35
    /// in RenderUsage, 36–38 here, 39–217 in RenderServer, 218–243 in RenderSnippets and 244–290 in
    /// RenderLog. Blazor's diffing needs them to stay unique and stable, so new elements need
    /// unused numbers. The three elements opened here are closed at the end, so each helper must
    /// leave its own elements balanced.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.cL());
        builder.OpenElement(2, UiText.bR());
        builder.AddAttribute(3, UiText.br(), UiText.cl());
        this.RenderUsage(builder);
        builder.AddMarkupContent(36, UiText.cP());
        builder.OpenElement(37, UiText.bR());
        builder.AddAttribute(38, UiText.br(), UiText.cp());
        this.RenderServer(builder);
        this.RenderSnippets(builder);
        this.RenderLog(builder);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The quota badge: plan name when unlimited, otherwise used/limit with a progress bar.</summary>
    private void RenderUsage(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, UiText.bR());
        builder.AddAttribute(5, UiText.br(), UiText.cM());
        builder.AddMarkupContent(6, UiText.FU());
        // Usage is read once per render, so the class, counts and bar below all come from the same
        // snapshot.
        var usage = this.License.ApiUsage;
        builder.OpenElement(7, UiText.bt());
        // The button's class is a fixed prefix plus one of three suffixes. Unlimited wins over
        // exhausted, and exhausted wins over the default UiText.Bp().
        builder.AddAttribute(8, UiText.br(), UiText.Fu() + (this.License.ApiUnlimited ? UiText.Fv() : usage.Exhausted ? UiText.FV() : UiText.Bp()));
        builder.AddAttribute(9, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, this.ShowStatus));
        builder.AddAttribute(10, UiText.bv(), this.License.ApiUnlimited ? this.License.PlanName + UiText.Fw() : UiText.FW());
        builder.OpenElement(11, UiText.bw());
        builder.AddAttribute(12, UiText.br(), UiText.FX());
        builder.OpenComponent<Icon>(13);
        builder.AddComponentParameter(14, UiText.bY(), UiText.CP());
        builder.AddComponentParameter(15, UiText.bZ(), 13);
        builder.CloseComponent();
        builder.AddContent(16, UiText.Fx());
        builder.CloseElement();
        // Unlimited plans show only the plan name. Other plans get the used/limit count, the
        // progress bar and a licensed-or-free caption.
        if (this.License.ApiUnlimited)
        {
            builder.AddMarkupContent(17, UiText.FY());
            builder.OpenElement(18, UiText.bw());
            builder.AddAttribute(19, UiText.br(), UiText.Dp());
            builder.AddContent(20, this.License.PlanName);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, UiText.bw());
            builder.AddAttribute(22, UiText.br(), UiText.Fy());
            builder.AddContent(23, usage.Used.ToString(UiText.bE()));
            builder.OpenElement(24, UiText.dA());
            builder.AddContent(25, UiText.FZ());
            builder.AddContent(26, usage.Limit.ToString(UiText.bE()));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, UiText.cf());
            builder.OpenElement(28, UiText.bR());
            builder.AddAttribute(29, UiText.br(), UiText.Fz());
            builder.OpenElement(30, UiText.bR());
            // Math.Min caps the bar at 100% and Math.Max(1, Limit) avoids division by zero.
            // Examples: Used 30 of Limit 200 gives 15; Used 250 of 200 gives 100; Limit 0 gives
            // Min(30, 0) = 0, so 0. Starting from 100d keeps the division in floating point, so 1
            // of 3 gives 33.33… rather than 0.
            var percent = 100d * Math.Min(usage.Used, usage.Limit) / Math.Max(1, usage.Limit);
            // InvariantCulture keeps a dot as the decimal separator in this attribute value, even
            // in locales that format decimals with a comma.
            builder.AddAttribute(31, UiText.bX(), UiText.fA() + percent.ToString(UiText.Cc(), CultureInfo.InvariantCulture) + UiText.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, UiText.cf());
            builder.OpenElement(33, UiText.bw());
            builder.AddAttribute(34, UiText.br(), UiText.fa());
            // Licensed users see their plan name plus a suffix; everyone else sees a fixed UiText
            // string.
            builder.AddContent(35, this.License.IsLicensed ? this.License.PlanName + UiText.fb() : UiText.fB());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The server card: on/off switch, status, address, port, model id, options and pricing.</summary>
    private void RenderServer(RenderTreeBuilder builder)
    {
        builder.OpenElement(39, UiText.cQ());
        builder.AddAttribute(40, UiText.br(), UiText.cq());
        builder.OpenElement(41, UiText.bR());
        builder.AddAttribute(42, UiText.br(), UiText.fC());
        builder.OpenElement(43, UiText.cU());
        builder.AddAttribute(44, UiText.br(), UiText.cu());
        builder.OpenElement(45, UiText.cV());
        builder.AddAttribute(46, UiText.cv(), UiText.cW());
        // The switch shows Api.Running, the live state, rather than the saved ApiEnabled flag. If
        // starting fails, it therefore shows off even though the setting was saved as on.
        builder.AddAttribute(47, UiText.cw(), this.Api.Running);
        builder.AddAttribute(48, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, this.SetEnabledAsync));
        builder.CloseElement();
        builder.AddMarkupContent(49, UiText.cx());
        builder.CloseElement();
        builder.AddMarkupContent(50, UiText.cf());
        builder.OpenElement(51, UiText.bR());
        builder.AddAttribute(52, UiText.bX(), UiText.Dz());
        builder.OpenElement(53, UiText.bR());
        builder.AddAttribute(54, UiText.br(), UiText.Dv());
        builder.OpenElement(55, UiText.cy());
        builder.AddContent(56, this.Api.Running ? UiText.fD() : UiText.fc());
        builder.CloseElement();
        // The request count is shown only while the host runs.
        if (this.Api.Running)
        {
            builder.OpenElement(57, UiText.bw());
            builder.AddAttribute(58, UiText.br(), UiText.fd());
            builder.AddMarkupContent(59, UiText.fE());
            builder.AddContent(60, this.Api.RequestCount);
            builder.AddContent(61, UiText.fe());
            builder.CloseElement();
        }
        // Extra markup is shown when the host is running but the engine is not ready yet.
        if (this.Api.Running && !this.Engine.IsReady)
        {
            builder.AddMarkupContent(62, UiText.fF());
        }
        builder.CloseElement();
        // Error is read once into a local so the null check and the displayed text use the same
        // value.
        var error = this.Api.Error;
        if (error != null)
        {
            builder.OpenElement(63, UiText.bR());
            builder.AddAttribute(64, UiText.br(), UiText.dA());
            builder.AddAttribute(65, UiText.bX(), UiText.ff());
            builder.AddContent(66, error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(67, UiText.bz());
        builder.OpenElement(68, UiText.bR());
        builder.AddAttribute(69, UiText.br(), UiText.fG());
        builder.AddAttribute(70, UiText.bX(), UiText.fg());
        builder.OpenElement(71, UiText.bw());
        builder.AddContent(72, this.BaseUrl);
        builder.CloseElement();
        builder.AddMarkupContent(73, UiText.cf());
        builder.OpenElement(74, UiText.bt());
        builder.AddAttribute(75, UiText.br(), UiText.dD());
        builder.AddAttribute(76, UiText.bv(), UiText.fH());
        builder.AddAttribute(77, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, this.CopyUrlAsync));
        builder.OpenComponent<Icon>(78);
        builder.AddComponentParameter(79, UiText.bY(), UiText.fh());
        builder.AddComponentParameter(80, UiText.bZ(), 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(81, UiText.bz());
        builder.OpenElement(82, UiText.bR());
        builder.AddAttribute(83, UiText.br(), UiText.fI());
        builder.AddAttribute(84, UiText.bX(), UiText.fi());
        builder.OpenElement(85, UiText.bR());
        builder.AddAttribute(86, UiText.br(), UiText.ED());
        builder.OpenElement(87, UiText.cV());
        builder.AddAttribute(88, UiText.br(), UiText.cV());
        builder.AddAttribute(89, UiText.Ed(), UiText.fJ());
        builder.AddAttribute(90, UiText.cv(), UiText.fj());
        builder.AddAttribute(91, UiText.fK(), UiText.fk());
        builder.AddAttribute(92, UiText.fL(), UiText.fl());
        builder.AddAttribute(93, UiText.du(), UiText.fM());
        // Two-way binding on the port input. The value is formatted with InvariantCulture, the
        // binder hands parsed input to SetPortAsync, and SetUpdatesAttributeName tells the
        // renderer that the element updates this attribute itself, so re-rendering does not undo
        // the user's input.
        builder.AddAttribute(94, UiText.dL(), BindConverter.FormatValue(this.editPort, CultureInfo.InvariantCulture));
        builder.AddAttribute(95, UiText.cX(), EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<int>(this.SetPortAsync, this.editPort), this.editPort, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName(UiText.dL());
        builder.CloseElement();
        builder.AddMarkupContent(96, UiText.Dd());
        builder.AddMarkupContent(97, UiText.fm());
        builder.CloseElement();
        builder.AddMarkupContent(98, UiText.cf());
        builder.OpenElement(99, UiText.bR());
        builder.AddAttribute(100, UiText.br(), UiText.ED());
        builder.OpenElement(101, UiText.cV());
        builder.AddAttribute(102, UiText.br(), UiText.fN());
        builder.AddAttribute(103, UiText.Ed(), UiText.fn());
        builder.AddAttribute(104, UiText.fO());
        builder.AddAttribute(105, UiText.du(), UiText.bJ());
        // Shows Model.PublicId; the snippets use Model.Id instead.
        builder.AddAttribute(106, UiText.dL(), this.Engine.Model.PublicId);
        builder.AddAttribute(107, UiText.bv(), UiText.fo());
        builder.CloseElement();
        builder.AddMarkupContent(108, UiText.Dd());
        builder.AddMarkupContent(109, UiText.fP());
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(110, UiText.bz());
        builder.OpenElement(111, UiText.bR());
        builder.AddAttribute(112, UiText.bX(), UiText.ER());
        builder.OpenElement(113, UiText.bR());
        builder.AddAttribute(114, UiText.br(), UiText.fp());
        builder.OpenElement(115, UiText.bR());
        builder.AddAttribute(116, UiText.br(), UiText.fQ());
        builder.AddMarkupContent(117, UiText.fq());
        builder.OpenElement(118, UiText.bR());
        builder.AddAttribute(119, UiText.br(), UiText.fR());
        builder.AddContent(120, UiText.fr());
        // The local address is looked up on every render, but only while LAN access is on. When it
        // is off or the lookup returns null, the UiText.Bp() text is shown in its place.
        var lanAddress = this.Cfg.Value.ApiLan ? ApiHost.GetLocalAddress() : null;
        builder.AddContent(121, lanAddress != null ? UiText.fS() + lanAddress + UiText.CH() : UiText.Bp());
        builder.AddContent(122, UiText.Ep());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(123, UiText.Dd());
        builder.OpenElement(124, UiText.cU());
        builder.AddAttribute(125, UiText.br(), UiText.cu());
        builder.OpenElement(126, UiText.cV());
        builder.AddAttribute(127, UiText.cv(), UiText.cW());
        builder.AddAttribute(128, UiText.cw(), this.Cfg.Value.ApiLan);
        builder.AddAttribute(129, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, this.HostOptionsChanged));
        builder.CloseElement();
        builder.AddMarkupContent(130, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(131, UiText.cf());
        builder.OpenElement(132, UiText.bR());
        builder.AddAttribute(133, UiText.br(), UiText.fp());
        builder.AddMarkupContent(134, UiText.fs());
        builder.OpenElement(135, UiText.cU());
        builder.AddAttribute(136, UiText.br(), UiText.cu());
        builder.OpenElement(137, UiText.cV());
        builder.AddAttribute(138, UiText.cv(), UiText.cW());
        builder.AddAttribute(139, UiText.cw(), this.Cfg.Value.ApiRequireKey);
        builder.AddAttribute(140, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, this.RequireKeyChanged));
        builder.CloseElement();
        builder.AddMarkupContent(141, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        // The key row, with its copy and regenerate buttons, exists only while a key is required.
        // Turning the option off hides it, but the saved key stays unchanged.
        if (this.Cfg.Value.ApiRequireKey)
        {
            builder.OpenElement(142, UiText.bR());
            builder.AddAttribute(143, UiText.br(), UiText.Dv());
            builder.AddAttribute(144, UiText.bX(), UiText.fT());
            builder.OpenElement(145, UiText.bR());
            builder.AddAttribute(146, UiText.br(), UiText.fG());
            builder.AddAttribute(147, UiText.bX(), UiText.eS());
            builder.OpenElement(148, UiText.bw());
            builder.AddContent(149, this.Cfg.Value.ApiKey);
            builder.CloseElement();
            builder.AddMarkupContent(150, UiText.dz());
            builder.OpenElement(151, UiText.bt());
            builder.AddAttribute(152, UiText.br(), UiText.dD());
            builder.AddAttribute(153, UiText.bv(), UiText.fH());
            builder.AddAttribute(154, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, this.CopyKeyAsync));
            builder.OpenComponent<Icon>(155);
            builder.AddComponentParameter(156, UiText.bY(), UiText.fh());
            builder.AddComponentParameter(157, UiText.bZ(), 15);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(158, UiText.cY());
            builder.OpenElement(159, UiText.bt());
            builder.AddAttribute(160, UiText.br(), UiText.ft());
            builder.AddAttribute(161, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, this.RegenerateKeyAsync));
            builder.AddContent(162, UiText.fU());
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(163, UiText.bR());
        builder.AddAttribute(164, UiText.br(), UiText.fp());
        builder.AddMarkupContent(165, UiText.fu());
        builder.OpenElement(166, UiText.cU());
        builder.AddAttribute(167, UiText.br(), UiText.cu());
        builder.OpenElement(168, UiText.cV());
        builder.AddAttribute(169, UiText.cv(), UiText.cW());
        builder.AddAttribute(170, UiText.cw(), this.Cfg.Value.ApiCors);
        builder.AddAttribute(171, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, this.CorsChanged));
        builder.CloseElement();
        builder.AddMarkupContent(172, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(173, UiText.cf());
        builder.OpenElement(174, UiText.bR());
        builder.AddAttribute(175, UiText.br(), UiText.fp());
        builder.AddMarkupContent(176, UiText.fV());
        builder.OpenElement(177, UiText.cU());
        builder.AddAttribute(178, UiText.br(), UiText.cu());
        builder.OpenElement(179, UiText.cV());
        builder.AddAttribute(180, UiText.cv(), UiText.cW());
        builder.AddAttribute(181, UiText.cw(), this.Cfg.Value.ApiGreedy);
        builder.AddAttribute(182, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, this.GreedyChanged));
        builder.CloseElement();
        builder.AddMarkupContent(183, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(184, UiText.bz());
        builder.OpenElement(185, UiText.bR());
        builder.AddAttribute(186, UiText.br(), UiText.fv());
        builder.AddAttribute(187, UiText.bX(), UiText.ER());
        builder.OpenComponent<Icon>(188);
        builder.AddComponentParameter(189, UiText.bY(), UiText.cE());
        builder.AddComponentParameter(190, UiText.bZ(), 17);
        builder.CloseComponent();
        builder.AddMarkupContent(191, UiText.cf());
        builder.OpenElement(192, UiText.bw());
        builder.AddContent(193, UiText.fW());
        // The free limit and both prices come from static members of LicenseManager, so this text
        // stays in step with whatever those constants hold.
        builder.AddContent(194, LicenseManager.FreeApiLimit);
        builder.AddMarkupContent(195, UiText.fw());
        builder.OpenElement(196, UiText.cy());
        builder.AddContent(197, UiText.fX());
        builder.AddContent(198, LicenseManager.FreeApiLimit);
        builder.AddContent(199, UiText.fx());
        builder.CloseElement();
        builder.AddMarkupContent(200, UiText.fY());
        builder.AddContent(201, LicenseManager.PriceApi1000);
        builder.AddContent(202, UiText.fy());
        builder.AddContent(203, LicenseManager.PriceUnlimited);
        builder.AddMarkupContent(204, UiText.fZ());
        builder.OpenElement(205, UiText.bt());
        builder.AddAttribute(206, UiText.br(), UiText.fz());
        builder.AddAttribute(207, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, this.ShowUpgrade));
        builder.AddContent(208, UiText.GA());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(209, UiText.bz());
        builder.OpenElement(210, UiText.bR());
        builder.AddAttribute(211, UiText.br(), UiText.ez());
        builder.AddAttribute(212, UiText.bX(), UiText.ER());
        builder.OpenComponent<Icon>(213);
        builder.AddComponentParameter(214, UiText.bY(), UiText.cE());
        builder.AddComponentParameter(215, UiText.bZ(), 17);
        builder.CloseComponent();
        builder.AddMarkupContent(216, UiText.cf());
        builder.AddMarkupContent(217, UiText.Ga());
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Client code for the selected language tab, with a copy button.</summary>
    private void RenderSnippets(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(218, UiText.DK());
        builder.AddMarkupContent(219, UiText.GB());
        builder.OpenElement(220, UiText.cQ());
        builder.AddAttribute(221, UiText.br(), UiText.Gb());
        builder.AddMarkupContent(222, UiText.GC());
        builder.OpenElement(223, UiText.bR());
        builder.AddAttribute(224, UiText.br(), UiText.Gc());
        builder.AddAttribute(225, UiText.bX(), UiText.GD());
        // One button per entry in ApiSnippets.Tabs. Each foreach iteration gets its own tab
        // variable, so every click lambda selects its own tab. Because the callback's receiver is
        // this, the component re-renders after the click and the snippet box updates.
        foreach (var tab in ApiSnippets.Tabs)
        {
            builder.OpenElement(226, UiText.bt());
            builder.AddAttribute(227, UiText.br(), this.snippetTab == tab ? UiText.dy() : UiText.Bp());
            builder.AddAttribute(228, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => this.snippetTab = tab));
            builder.AddContent(229, tab);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(230, UiText.bz());
        builder.OpenElement(231, UiText.bR());
        builder.AddAttribute(232, UiText.br(), UiText.Gd());
        builder.AddAttribute(233, UiText.bX(), UiText.GE());
        builder.OpenElement(234, UiText.Ge());
        // The snippet is rebuilt on every render, so changes to the port, key, require-key option
        // or model appear without extra wiring.
        builder.AddContent(235, this.SnippetText());
        builder.CloseElement();
        builder.AddMarkupContent(236, UiText.cf());
        builder.OpenElement(237, UiText.bt());
        builder.AddAttribute(238, UiText.br(), UiText.dD());
        builder.AddAttribute(239, UiText.bv(), UiText.fH());
        builder.AddAttribute(240, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, this.CopySnippetAsync));
        builder.OpenComponent<Icon>(241);
        builder.AddComponentParameter(242, UiText.bY(), UiText.fh());
        builder.AddComponentParameter(243, UiText.bZ(), 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The latest requests served (at most 100), with a clear button.</summary>
    private void RenderLog(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(244, UiText.DK());
        builder.OpenElement(245, UiText.cQ());
        builder.AddAttribute(246, UiText.br(), UiText.cq());
        builder.OpenElement(247, UiText.bR());
        builder.AddAttribute(248, UiText.br(), UiText.Dv());
        builder.AddMarkupContent(249, UiText.GF());
        builder.OpenElement(250, UiText.bt());
        builder.AddAttribute(251, UiText.br(), UiText.DU());
        // ClearLog is bound directly on the host. Because the receiver is this, the page
        // re-renders after the click and then takes the empty-log branch.
        builder.AddAttribute(252, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, this.Api.ClearLog));
        builder.AddContent(253, UiText.Gf());
        builder.CloseElement();
        builder.CloseElement();
        // An empty log shows a placeholder instead of an empty table.
        if (this.Api.Log.Count == 0)
        {
            builder.AddMarkupContent(254, UiText.GG());
        }
        else
        {
            builder.OpenElement(255, UiText.bA());
            builder.AddAttribute(256, UiText.br(), UiText.Gg());
            builder.AddAttribute(257, UiText.bX(), UiText.dM());
            builder.AddMarkupContent(258, UiText.GH());
            builder.OpenElement(259, UiText.Gh());
            // At most 100 entries are rendered, in the order Api.Log yields them.
            foreach (ApiLogEntry entry in this.Api.Log.Take(100))
            {
                builder.OpenElement(260, UiText.GI());
                builder.OpenElement(261, UiText.Gi());
                builder.AddContent(262, entry.Time.ToString(UiText.GJ()));
                builder.CloseElement();
                builder.AddMarkupContent(263, UiText.Gj());
                builder.OpenElement(264, UiText.Gi());
                builder.AddAttribute(265, UiText.br(), UiText.GK());
                builder.AddContent(266, entry.Client);
                builder.CloseElement();
                builder.AddMarkupContent(267, UiText.Gj());
                builder.OpenElement(268, UiText.Gi());
                builder.AddAttribute(269, UiText.br(), UiText.GK());
                builder.AddContent(270, entry.Method);
                builder.AddContent(271, UiText.bJ());
                builder.AddContent(272, entry.Path);
                builder.CloseElement();
                builder.AddMarkupContent(273, UiText.Gj());
                builder.OpenElement(274, UiText.Gi());
                builder.OpenElement(275, UiText.bw());
                // Status class: anything below 300 gets one suffix, 402 gets its own, and every
                // other code gets a third. For example, 200 → cd, 402 → GL, and 302, 404 and 500 →
                // cD.
                builder.AddAttribute(276, UiText.br(), UiText.Gk() + (entry.Status < 300 ? UiText.cd() : entry.Status == 402 ? UiText.GL() : UiText.cD()));
                builder.AddContent(277, entry.Status);
                builder.CloseElement();
                builder.AddContent(278, UiText.bJ());
                builder.OpenElement(279, UiText.bw());
                builder.AddAttribute(280, UiText.br(), UiText.Dp());
                builder.AddContent(281, entry.Note);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(282, UiText.Gj());
                builder.OpenElement(283, UiText.Gi());
                // The token cell is blank when CompletionTokens is zero or negative, even if
                // PromptTokens is set. Otherwise it shows prompt tokens, a separator and
                // completion tokens.
                builder.AddContent(284, entry.CompletionTokens <= 0
                    ? UiText.Bp()
                    : entry.PromptTokens.ToString(UiText.bE()) + UiText.Gl() + entry.CompletionTokens.ToString(UiText.bE()));
                builder.CloseElement();
                builder.AddMarkupContent(285, UiText.Gj());
                builder.OpenElement(286, UiText.Gi());
                // Throughput is shown only when positive; zero or a negative value leaves the cell
                // with the UiText.Bp() text.
                builder.AddContent(287, entry.TokensPerSecond > 0d
                    ? entry.TokensPerSecond.ToString(UiText.bE()) + UiText.GM()
                    : UiText.Bp());
                builder.CloseElement();
                builder.AddMarkupContent(288, UiText.Gj());
                builder.OpenElement(289, UiText.Gi());
                // Durations of 1000 ms or more are shown in seconds. For example, 1530 ms becomes
                // 1.53, formatted with UiText.eg() plus a seconds suffix. Shorter durations stay
                // in milliseconds with the UiText.Cc() format.
                builder.AddContent(290, entry.Ms >= 1000d
                    ? (entry.Ms / 1000d).ToString(UiText.eg()) + UiText.GN()
                    : entry.Ms.ToString(UiText.Cc()) + UiText.Gm());
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
