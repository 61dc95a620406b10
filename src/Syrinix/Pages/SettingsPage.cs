/*
 * Renders a settings screen as a hand-built Blazor render tree grouped into sections. Each control
 * writes its choice into Cfg.Value and then calls Cfg.Save. On first initialisation the GPU list
 * is gathered on a thread-pool thread, and gpus stays null until that finishes, so the first
 * render shows the pending state. Handlers created with EventCallback.Factory re-render the
 * component after they run, which is how the confirmClear field and fresh Cfg.Value reads inside
 * BuildRenderTree reach the screen. Some handlers go further and call Engine, Store, License,
 * MainWindow or Ui.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Web;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Icon = Syrinix.Components.Icon;
using UiText = Assets.UiText;

namespace Syrinix.Pages;

/// <summary>
/// Derives straight from ComponentBase and overrides BuildRenderTree by hand, so there is no markup
/// file. All layout, sequence numbers and event wiring live in this class.
/// </summary>
public class SettingsPage : ComponentBase
{
    private static readonly string AppVersion = typeof(SettingsPage).Assembly.GetName().Version?.ToString(3) ?? UiText.RN();

    /// <summary>
    /// When false, BuildRenderTree draws a single clear button. When true, it draws a confirm
    /// button wired to Clear and a cancel button wired to CancelConfirm. Clear resets it to false
    /// after removing the chats.
    /// </summary>
    private bool confirmClear;
    /// <summary>
    /// The render code treats null and empty differently: null gives the pending status in
    /// GpuStatus, while an empty list gives the no-GPU text. Neither case draws GPU cards.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<GpuDevice>? gpus;   // null while the snapshot runs
    /// <summary>
    /// Always compared by Uuid rather than by reference. It is set from GpuMonitor.Selected after
    /// the snapshot and replaced by PickGpu.
    /// </summary>
    private GpuDevice? selectedGpu;

    /// <summary>
    /// The injected services are filled by dependency injection before OnInitializedAsync runs; the
    /// default! initialisers only silence nullable warnings.
    /// </summary>
    [Inject] private EngineHost Engine { get; set; } = default!;
    [Inject] private LicenseManager License { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private ChatStore Store { get; set; } = default!;
    [Inject] private SettingsService Cfg { get; set; } = default!;

    /// <summary>
    /// Blazor renders once when this task first yields and again when it completes. So
    /// BuildRenderTree must cope with gpus and selectedGpu both being null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // GpuMonitor.List is passed as a method group, and Task.Run wraps its result in a Task.
        gpus = await Task.Run(GpuMonitor.List);    // off the UI thread
        // Runs only after the list is ready, so selection is resolved against this exact snapshot.
        // The persisted choice is read through Cfg.
        selectedGpu = GpuMonitor.Selected(Cfg, gpus);
    }

    private string GpuStatus()
    {
        // Picks one of five status texts. Null list gives ps. No selection gives pt for an empty
        // list and pT otherwise. With a selection, pu is used for more than one GPU and pU
        // otherwise. For example, two GPUs with one selected yields pu.
        if (gpus is null)
            return UiText.ps();
        if (selectedGpu is null)
            return gpus.Count == 0 ? UiText.pt() : UiText.pT();
        return gpus.Count > 1 ? UiText.pu() : UiText.pU();
    }

    /// <summary>Selects an inference GPU: persists the UUID and, if a model is loaded or loading, restarts the
    /// engine. Ignores unsupported GPUs.</summary>
    private void PickGpu(string uuid)
    {
        // Accepts only a GPU that is both in the snapshot and Supported. Unsupported cards are
        // also rendered disabled, so this is a second guard. Before the snapshot finishes, gpus is
        // null and the lookup yields null.
        var gpu = gpus?.FirstOrDefault(g => g.Uuid == uuid && g.Supported);
        // Re-clicking the current GPU is a no-op: nothing is saved, the engine is not restarted,
        // and no notice is shown.
        if (gpu is null || gpu.Uuid == selectedGpu?.Uuid)
            return;
        // The UUID is saved and selectedGpu is updated before any restart or notice. The re-render
        // that follows the click then marks the new card as selected.
        Cfg.Value.GpuUuid = gpu.Uuid;
        Cfg.Save();
        selectedGpu = gpu;
        // Restarts only when a model is loaded or still loading. With no model, the choice is just
        // stored and a notice naming the GPU index and name is shown.
        if (Engine.LoadedModel is not null || Engine.IsBusyLoading)
        {
            Engine.Restart();
            // The notice joins Engine.Model.Name and the new GPU index with fixed text. Every
            // Notify call in this file passes 4200 as its last argument.
            Ui.Notify(
                UiText.pV() + Engine.Model.Name + UiText.pv() + gpu.Index + UiText.Gu(),
                UiText.cE(), 4200);
        }
        else
        {
            Ui.Notify(
                UiText.pW() + gpu.Index + UiText.mK() + gpu.Name + UiText.pw(),
                UiText.cd(), 4200);
        }
    }

    /// <summary>Apply a model mutation and persist it.</summary>
    private void Set(Action change) { change(); Cfg.Save(); }

    /// <summary>
    /// Builds a string by concatenation, with the optional mid value placed between the two ends.
    /// For example, Gradient(a, b) yields pX + a + lF + b + CH, and Gradient(a, b, m) inserts m
    /// followed by px before b. It is used for the preset swatches.
    /// </summary>
    private static string Gradient(string from, string to, string? mid = null)
    {
        if (mid is not null)
        {
            return UiText.pX() + from + UiText.lF() + mid + UiText.px() + to + UiText.CH();
        }

        return UiText.pX() + from + UiText.lF() + to + UiText.CH();
    }

    /// <summary>
    /// The JSON is serialised from Store.Ordered before the save dialog opens, so the file holds
    /// the chats as they were at click time. The suggested name embeds DateTime.Now formatted with
    /// aCf(). The content callback ignores its argument and returns that prepared string.
    /// </summary>
    private async Task ExportChats()
    {
        var json = JsonSerializer.Serialize(Store.Ordered.ToList(),
            new JsonSerializerOptions { WriteIndented = true });
        var path = await MainWindow.SaveTextAsync(
            UiText.BeM() + DateTime.Now.ToString(UiText.aCf()) + UiText.aEj(),
            UiText.Bem(),
            _ => json);
        // A null path from SaveTextAsync is treated as nothing saved, and no notice is shown.
        // Otherwise only the file name, not the full path, is reported.
        if (path is not null)
            Ui.Notify(UiText.BdK() + Path.GetFileName(path), UiText.cd(), 4200);
    }

    /// <summary>
    /// Removes every conversation first, then drops the confirm state so the next render shows the
    /// single clear button again.
    /// </summary>
    private void Clear()
    {
        Store.RemoveAll();
        confirmClear = false;
        Ui.Notify(UiText.QC(), UiText.cd(), 4200);
    }

    /// <summary>
    /// Only two of the three depth keys used by the depth buttons are tested here. EL(), and any
    /// unknown or empty value, falls through to pz.
    /// </summary>
    private string WebDepthSummary()
    {
        var depth = Cfg.Value.WebDepth;
        if (depth == UiText.Il())
            return UiText.py();
        if (depth == UiText.IM())
            return UiText.pZ();
        return UiText.pz();
    }

    /// <summary>
    /// The data directory path goes to the same LicenseManager.OpenUrl helper that opens the
    /// website and the credits file.
    /// </summary>
    private void OpenDataFolder() => LicenseManager.OpenUrl(AppPaths.DataDir);

    private static void OpenWebsite() => LicenseManager.OpenUrl(UiText.QA());

    /// <summary>
    /// In() is the custom-style key. BuildRenderTree checks it to show the colour editors and to
    /// highlight the custom button. The same key also marks the hidden sampling preset in
    /// ShowSamplingPreset.
    /// </summary>
    private void SelectPromptStyle() => Set(() => Cfg.Value.PromptStyle = UiText.In());

    /// <summary>
    /// Id, From and To are written inside one Set call, so a single Save covers all three. A later
    /// render then sees a consistent preset and colour pair.
    /// </summary>
    private void PickPreset(PromptStyles.Preset p) => Set(() =>
    {
        Cfg.Value.PromptStyle = p.Id;
        Cfg.Value.PromptFrom = p.From;
        Cfg.Value.PromptTo = p.To;
    });

    /// <summary>
    /// Handles both palette clicks and typed input. A null value becomes empty and surrounding
    /// spaces are removed. Worked example: "  ab12cd " trims to "ab12cd", gains the pY() prefix,
    /// then is uppercased and stored only if PromptStyles.IsHex accepts it.
    /// </summary>
    private void SetPromptColor(bool from, string? value)
    {
        var hex = (value ?? "").Trim();
        if (!hex.StartsWith('#')) hex = UiText.pY() + hex;
        if (!PromptStyles.IsHex(hex)) return;        // partial typing → ignored (no feedback loop)
        // Stored in upper case. The palette check in ColorEditor compares ignoring case, so a
        // palette swatch still shows as active.
        hex = hex.ToUpperInvariant();
        // The from flag chooses the first colour slot (PromptFrom) or the second (PromptTo). The
        // write goes through Set so that it is saved at once.
        Set(() => { if (from) Cfg.Value.PromptFrom = hex; else Cfg.Value.PromptTo = hex; });
    }

    /// <summary>
    /// These button handlers each receive the value captured by their own loop iteration in
    /// BuildRenderTree, so each button saves its own value.
    /// </summary>
    private void PickTheme(string t) => Set(() => Cfg.Value.Theme = t);

    private void PickSize(int s) => Set(() => Cfg.Value.FontSize = s);

    private void PickAngle(int a) => Set(() => Cfg.Value.PromptAngle = a);

    private void PickSampling(string key) => Set(() => Cfg.Value.Sampling.Preset = key);

    /// <summary>
    /// Hides the preset whose key is In() unless it is already the active sampling preset. All
    /// other presets are always listed. If the active preset is some other key, In() is filtered
    /// out; if In() is active, it stays visible and highlighted.
    /// </summary>
    private bool ShowSamplingPreset((string, string, string) p)
        => p.Item1 != UiText.In() || Cfg.Value.Sampling.Preset == UiText.In();

    /// <summary>
    /// The checkbox handlers unbox e.Value as bool with the null check suppressed. A change event
    /// carrying any other payload would throw InvalidCastException instead of saving.
    /// </summary>
    private void SetGradient(ChangeEventArgs e) => Set(() => Cfg.Value.PromptGradient = (bool)e.Value!);

    private void SetMinimizeToTray(ChangeEventArgs e) => Set(() => Cfg.Value.MinimizeToTray = (bool)e.Value!);

    private void SetRefine(ChangeEventArgs e) => Set(() => Cfg.Value.Refine = (bool)e.Value!);

    private void SetThinking(ChangeEventArgs e) => Set(() => Cfg.Value.Thinking = (bool)e.Value!);

    private void SetEnterSend(ChangeEventArgs e) => Set(() => Cfg.Value.EnterToSend = (bool)e.Value!);

    private void SetFollowUps(ChangeEventArgs e) => Set(() => Cfg.Value.FollowUps = (bool)e.Value!);

    private void SetStats(ChangeEventArgs e) => Set(() => Cfg.Value.ShowStats = (bool)e.Value!);

    /// <summary>
    /// Stores whichever depth key the clicked button carried. WebDepthSummary and the button
    /// highlighting both read it back on the next render.
    /// </summary>
    private void SetWebDepth(string d) => Set(() => Cfg.Value.WebDepth = d);

    private void SetWebBrowser(ChangeEventArgs e) => Set(() => Cfg.Value.WebBrowser = (bool)e.Value!);

    private void SetChatWidth(string w) => Set(() => Cfg.Value.ChatWidth = w);

    /// <summary>
    /// Returns a Task only to fit the Func&lt;string, Task&gt; overload of
    /// EventCallback.Factory.CreateBinder used for the textarea. The work itself is synchronous.
    /// </summary>
    private Task SetSystemPrompt(string v)
    {
        Cfg.Value.SystemPrompt = v;
        Cfg.Save();
        return Task.CompletedTask;
    }

    /// <summary>
    /// No range check is made here. The value normally comes from the select's fixed options of
    /// 1024 to 32768, after the binder converts it to int.
    /// </summary>
    private Task SetMaxTokens(int v)
    {
        Cfg.Value.MaxTokens = v;
        Cfg.Save();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fed by the tab-count select, which is rendered only while the web browser option is on and a
    /// browser executable was found.
    /// </summary>
    private Task SetWebTabs(int v)
    {
        Cfg.Value.WebTabs = v;
        Cfg.Save();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Bound to the connections select, whose options run from 1 to 16.
    /// </summary>
    private Task SetConnections(int c)
    {
        Cfg.Value.DownloadConnections = c;
        Cfg.Save();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Bound to the three-option auto-download select. The stored string is the option value
    /// chosen, not its label.
    /// </summary>
    private Task SetAutoDownload(string p)
    {
        Cfg.Value.AutoDownload = p;
        Cfg.Save();
        return Task.CompletedTask;
    }

    /// <summary>Close the destructive confirm row without change.</summary>
    private void CancelConfirm() => confirmClear = false;

    /// <summary>Show the destructive confirm row; its Yes runs [Clear], No runs [CancelConfirm].</summary>
    private void RequestClear() => confirmClear = true;

    /// <summary>
    /// Passes AppPage.Model to Ui.Go when the model manager button is clicked.
    /// </summary>
    private void OpenManager() => Ui.Go(Syrinix.Services.AppPage.Model);

    /// <summary>
    /// Tries the file named Qa() under the install directory first. Only when that is missing and
    /// AppPaths.DevRoot is a string does it try DevRoot/QB()/Qa(). If both are missing, it falls
    /// through to a notice.
    /// </summary>
    private void OpenCredits()
    {
        var path = Path.Combine(AppPaths.InstallDir, UiText.Qa());
        if (!File.Exists(path) && AppPaths.DevRoot is string root)
            path = Path.Combine(root, UiText.QB(), UiText.Qa());
        if (File.Exists(path))
        {
            LicenseManager.OpenUrl(path);
            return;
        }
        Ui.Notify(UiText.Qb(), UiText.cD(), 4200);
    }

    /// <summary>Open the license panel.</summary>
    private void OpenLicense() => Ui.OpenLicense(null);

    /// <summary>
    /// The lambda reads Cfg.Value each time it renders, so the current colour is fresh on every
    /// pass. Its sequence numbers, 487 to 508, continue past the 0 to 486 used by BuildRenderTree.
    /// Numbers 495 to 499 repeat once per palette entry.
    /// </summary>
    private RenderFragment ColorEditor(string label, bool isFrom) => builder =>
    {
        var current = isFrom ? Cfg.Value.PromptFrom : Cfg.Value.PromptTo;
        builder.OpenElement(487, UiText.bR());
        builder.AddAttribute(488, UiText.br(), UiText.Bei());
        builder.OpenElement(489, UiText.bw());
        builder.AddAttribute(490, UiText.br(), UiText.xb());
        builder.AddContent(491, label);
        builder.CloseElement();
        builder.AddMarkupContent(492, UiText.lz());
        builder.OpenElement(493, UiText.bR());
        builder.AddAttribute(494, UiText.br(), UiText.BeJ());
        foreach (var color in PromptStyles.Palette)
        {
            builder.OpenElement(495, UiText.bt());
            // Comparing ignoring case lets a stored upper-case value match a palette entry written
            // in any case. That swatch then gets the dy() class instead of Bp().
            builder.AddAttribute(496, UiText.br(), UiText.Bej() + (string.Equals(color, current, StringComparison.OrdinalIgnoreCase) ? UiText.dy() : UiText.Bp()));
            builder.AddAttribute(497, UiText.bv(), color);
            builder.AddAttribute(498, UiText.bX(), UiText.Qq() + color);
            // A swatch click goes through SetPromptColor like typed input, so it passes the same
            // trimming, prefix and IsHex checks.
            builder.AddAttribute(499, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPromptColor(isFrom, color)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(500, UiText.lz());
        builder.OpenElement(501, UiText.cV());
        builder.AddAttribute(502, UiText.br(), UiText.BeK());
        builder.AddAttribute(503, UiText.dv(), UiText.Bek());
        builder.AddAttribute(504, UiText.dK(), UiText.dk());
        builder.AddAttribute(505, UiText.du(), UiText.BeL());
        builder.AddAttribute(506, UiText.bv(), UiText.Bel());
        // The text input is filled with the current colour. On change, a non-string value becomes
        // null through the as cast, and SetPromptColor then treats it as empty.
        builder.AddAttribute(507, UiText.dL(), current);
        builder.AddAttribute(508, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPromptColor(isFrom, e.Value as string)));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Each builder call carries a fixed literal sequence number that the renderer uses to match
    /// frames between renders. The numbers rise through the method and repeat only inside loops. A
    /// new call needs its own constant number, and every OpenElement or OpenComponent must be
    /// closed in order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, UiText.bR());
        builder.AddAttribute(1, UiText.br(), UiText.cL());
        builder.OpenElement(2, UiText.bR());
        builder.AddAttribute(3, UiText.br(), UiText.cl());
        builder.AddAttribute(4, UiText.bX(), UiText.Qc());
        builder.AddMarkupContent(5, UiText.QD());
        builder.OpenElement(6, UiText.bR());
        builder.AddAttribute(7, UiText.br(), UiText.cp());

        // Appearance
        builder.OpenElement(8, UiText.cQ());
        builder.AddAttribute(9, UiText.br(), UiText.cq());
        builder.AddMarkupContent(10, UiText.Qd());
        builder.OpenElement(11, UiText.bR());
        builder.AddAttribute(12, UiText.br(), UiText.fp());
        builder.AddMarkupContent(13, UiText.QE());
        builder.OpenElement(14, UiText.bR());
        builder.AddAttribute(15, UiText.br(), UiText.dx());
        // The theme keys are literal strings compared with == against Cfg.Value.Theme. A stored
        // value differing only in case highlights no button.
        var themes = new (string Theme, string Label, string Icon)[]
        {
            ("Auto", UiText.QF(), UiText.Cz()),
            ("Light", UiText.Qf(), UiText.CZ()),
            ("Dark", UiText.QG(), UiText.CS()),
        };
        // The deconstructed theme variable is new on each iteration. Each button's lambda
        // therefore passes its own theme to PickTheme.
        foreach (var (theme, label, icon) in themes)
        {
            builder.OpenElement(16, UiText.bt());
            builder.AddAttribute(17, UiText.br(), Cfg.Value.Theme == theme ? UiText.dy() : UiText.Bp());
            builder.AddAttribute(18, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => PickTheme(theme)));
            builder.OpenComponent<Icon>(19);
            builder.AddComponentParameter(20, UiText.bY(), icon);
            builder.AddComponentParameter(21, UiText.bZ(), 14);
            builder.CloseComponent();
            builder.AddContent(22, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, UiText.OS());

        builder.OpenElement(24, UiText.bR());
        builder.AddAttribute(25, UiText.br(), UiText.fp());
        builder.AddMarkupContent(26, UiText.Qg());
        builder.OpenElement(27, UiText.bR());
        builder.AddAttribute(28, UiText.br(), UiText.dx());
        // A FontSize outside 14 to 17 leaves no size button highlighted, but the stored value is
        // kept until one is clicked.
        var sizes = new (int Size, string Label)[]
        {
            (14, UiText.QH()),
            (15, UiText.Qh()),
            (16, UiText.QI()),
            (17, UiText.Qi()),
        };
        foreach (var (size, label) in sizes)
        {
            builder.OpenElement(29, UiText.bt());
            builder.AddAttribute(30, UiText.br(), Cfg.Value.FontSize == size ? UiText.dy() : UiText.Bp());
            builder.AddAttribute(31, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => PickSize(size)));
            builder.AddContent(32, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, UiText.OS());

        builder.OpenElement(34, UiText.bR());
        builder.AddAttribute(35, UiText.br(), UiText.fp());
        builder.AddMarkupContent(36, UiText.QJ());
        builder.OpenElement(37, UiText.bR());
        builder.AddAttribute(38, UiText.br(), UiText.dx());
        // Widths are keys read from UiText. The middle option reuses the Qh() label that also
        // names font size 15.
        var widths = new (string Width, string Label)[]
        {
            (UiText.Qj(), UiText.QK()),
            (UiText.Qk(), UiText.Qh()),
            (UiText.jB(), UiText.QL()),
        };
        foreach (var (width, label) in widths)
        {
            builder.OpenElement(39, UiText.bt());
            builder.AddAttribute(40, UiText.br(), Cfg.Value.ChatWidth == width ? UiText.dy() : UiText.Bp());
            builder.AddAttribute(41, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetChatWidth(width)));
            builder.AddContent(42, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, UiText.OS());

        // Prompt style
        builder.OpenElement(44, UiText.bR());
        builder.AddAttribute(45, UiText.br(), UiText.fp());
        builder.AddAttribute(46, UiText.bX(), UiText.dB());
        builder.AddMarkupContent(47, UiText.Ql());
        builder.AddMarkupContent(48, UiText.QM());
        builder.OpenElement(49, UiText.bR());
        builder.AddAttribute(50, UiText.br(), UiText.Qm());
        builder.AddAttribute(51, UiText.lp(), UiText.QN());
        builder.AddAttribute(52, UiText.Qn(), UiText.QO());
        // Each preset button is active when PromptStyle equals its Id. That state drives both the
        // class suffix and the Qp() attribute.
        foreach (var preset in PromptStyles.Presets)
        {
            var active = Cfg.Value.PromptStyle == preset.Id;
            builder.OpenElement(53, UiText.bt());
            builder.AddAttribute(54, UiText.br(), UiText.Qo() + (active ? UiText.dy() : UiText.Bp()));
            builder.AddAttribute(55, UiText.lp(), UiText.QP());
            builder.AddAttribute(56, UiText.Qp(), active ? UiText.QQ() : UiText.dk());
            builder.AddAttribute(57, UiText.bv(), preset.Name);
            // The swatch attribute is built by prefixing Qq() to Gradient, using the preset's
            // From, To and optional Mid.
            builder.AddAttribute(58, UiText.bX(), UiText.Qq() + Gradient(preset.From, preset.To, preset.Mid));
            builder.AddAttribute(59, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => PickPreset(preset)));
            if (active)
            {
                builder.OpenElement(60, UiText.bw());
                // Picks one of two styles for the check mark from the luma of preset.Solid. For
                // example, 0.6 is above the 0.42 cut and gives QS(), while 0.3 gives Qr().
                builder.AddAttribute(61, UiText.bX(), UiText.QR() + (PromptStyles.Luma(preset.Solid) > 0.42 ? UiText.QS() : UiText.Qr()));
                builder.OpenComponent<Icon>(62);
                builder.AddComponentParameter(63, UiText.bY(), UiText.ce());
                builder.AddComponentParameter(64, UiText.bZ(), 16);
                builder.AddComponentParameter(65, UiText.Jl(), 2.8);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // The custom-style button follows the presets and is highlighted by the same In() key that
        // SelectPromptStyle writes.
        builder.OpenElement(66, UiText.bt());
        builder.AddAttribute(67, UiText.br(), UiText.Qs() + (Cfg.Value.PromptStyle == UiText.In() ? UiText.dy() : UiText.Bp()));
        builder.AddAttribute(68, UiText.bv(), UiText.QT());
        builder.AddAttribute(69, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, SelectPromptStyle));
        builder.OpenComponent<Icon>(70);
        builder.AddComponentParameter(71, UiText.bY(), UiText.Lu());
        builder.AddComponentParameter(72, UiText.bZ(), 16);
        builder.AddComponentParameter(73, UiText.Jl(), 2.4);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(74, UiText.ln());
        builder.OpenElement(75, UiText.bR());
        builder.AddAttribute(76, UiText.br(), UiText.Qt());
        // Shows the name of the preset found for the stored style. When PromptStyles.Find yields
        // null, QU() is shown instead.
        builder.AddContent(77, PromptStyles.Find(Cfg.Value.PromptStyle)?.Name ?? UiText.QU());
        builder.CloseElement();
        // The colour editors appear only for the custom style. The first editor's label depends on
        // whether the gradient is on, and the second editor, for PromptTo, exists only then.
        if (Cfg.Value.PromptStyle == UiText.In())
        {
            builder.OpenElement(78, UiText.bR());
            builder.AddAttribute(79, UiText.br(), UiText.Qu());
            builder.AddContent(80, ColorEditor(Cfg.Value.PromptGradient ? UiText.Qv() : UiText.QV(), true));
            if (Cfg.Value.PromptGradient)
                builder.AddContent(81, ColorEditor(UiText.QW(), false));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(82, UiText.OS());

        builder.OpenElement(83, UiText.bR());
        builder.AddAttribute(84, UiText.br(), UiText.fp());
        builder.AddMarkupContent(85, UiText.Qw());
        builder.OpenElement(86, UiText.bR());
        builder.AddAttribute(87, UiText.bX(), UiText.QX());
        // The direction buttons are drawn only while the gradient is enabled. Turning the gradient
        // off hides them but keeps the saved PromptAngle.
        if (Cfg.Value.PromptGradient)
        {
            builder.OpenElement(88, UiText.bR());
            builder.AddAttribute(89, UiText.br(), UiText.dx());
            builder.AddAttribute(90, UiText.bv(), UiText.Qx());
            // Directions yields angle and label pairs. Each button saves its own captured angle
            // through PickAngle and is highlighted when that angle equals PromptAngle.
            foreach (var (angle, label) in PromptStyles.Directions)
            {
                builder.OpenElement(91, UiText.bt());
                builder.AddAttribute(92, UiText.br(), Cfg.Value.PromptAngle == angle ? UiText.dy() : UiText.Bp());
                builder.AddAttribute(93, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAngle(angle)));
                builder.AddContent(94, label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(95, UiText.cU());
        builder.AddAttribute(96, UiText.br(), UiText.cu());
        builder.OpenElement(97, UiText.cV());
        builder.AddAttribute(98, UiText.cv(), UiText.cW());
        // The checkbox state comes from PromptGradient. Its change handler SetGradient saves, and
        // the re-render then adds or removes the second colour editor and the direction row.
        builder.AddAttribute(99, UiText.cw(), Cfg.Value.PromptGradient);
        builder.AddAttribute(100, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetGradient));
        builder.CloseElement();
        builder.AddMarkupContent(101, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(102, UiText.OS());

        builder.OpenElement(103, UiText.bR());
        builder.AddAttribute(104, UiText.br(), UiText.fp());
        builder.AddMarkupContent(105, UiText.QY());
        builder.OpenElement(106, UiText.cU());
        builder.AddAttribute(107, UiText.br(), UiText.cu());
        builder.OpenElement(108, UiText.cV());
        builder.AddAttribute(109, UiText.cv(), UiText.cW());
        builder.AddAttribute(110, UiText.cw(), Cfg.Value.MinimizeToTray);
        builder.AddAttribute(111, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetMinimizeToTray));
        builder.CloseElement();
        builder.AddMarkupContent(112, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(113, UiText.@or());

        // Chat behaviour
        builder.OpenElement(114, UiText.cQ());
        builder.AddAttribute(115, UiText.br(), UiText.cq());
        builder.AddMarkupContent(116, UiText.Qy());
        builder.OpenElement(117, UiText.bR());
        builder.AddAttribute(118, UiText.br(), UiText.ED());
        builder.AddAttribute(119, UiText.bX(), UiText.Dr());
        builder.OpenElement(120, UiText.dI());
        builder.AddAttribute(121, UiText.br(), UiText.cV());
        builder.AddAttribute(122, UiText.Ed(), UiText.QZ());
        builder.AddAttribute(123, UiText.dJ(), UiText.dj());
        builder.AddAttribute(124, UiText.du(), UiText.Qz());
        // This is two-way binding written out by hand. FormatValue fills the value attribute, and
        // CreateBinder converts the change payload and calls SetSystemPrompt.
        // SetUpdatesAttributeName marks that attribute as one the element changes itself, so the
        // diff does not overwrite what the user typed.
        builder.AddAttribute(125, UiText.dL(), BindConverter.FormatValue(Cfg.Value.SystemPrompt));
        builder.AddAttribute(126, UiText.cX(), EventCallback.Factory.CreateBinder(this, new Func<string, Task>(SetSystemPrompt), Cfg.Value.SystemPrompt));
        builder.SetUpdatesAttributeName(UiText.dL());
        builder.CloseElement();
        builder.AddMarkupContent(127, UiText.ln());
        builder.AddMarkupContent(128, UiText.qA());
        builder.CloseElement();
        builder.AddMarkupContent(129, UiText.OS());
        builder.AddMarkupContent(130, UiText.qa());

        builder.OpenElement(131, UiText.bR());
        builder.AddAttribute(132, UiText.br(), UiText.fp());
        builder.AddAttribute(133, UiText.bX(), UiText.ER());
        builder.AddMarkupContent(134, UiText.qB());
        builder.OpenElement(135, UiText.EN());
        builder.AddAttribute(136, UiText.br(), UiText.cV());
        builder.AddAttribute(137, UiText.bX(), UiText.qb());
        // The select is bound to MaxTokens through the int binder overload. Its options are the
        // six fixed sizes, each with the raw int as its value and bE()-formatted text as its
        // label.
        builder.AddAttribute(138, UiText.dL(), BindConverter.FormatValue(Cfg.Value.MaxTokens));
        builder.AddAttribute(139, UiText.cX(), EventCallback.Factory.CreateBinder(this, new Func<int, Task>(SetMaxTokens), Cfg.Value.MaxTokens));
        builder.SetUpdatesAttributeName(UiText.dL());
        foreach (var tokens in new[] { 1024, 2048, 4096, 8192, 16384, 32768 })
        {
            builder.OpenElement(140, UiText.Eg());
            builder.AddAttribute(141, UiText.dL(), tokens);
            builder.AddContent(142, tokens.ToString(UiText.bE()));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, UiText.OS());

        builder.OpenElement(144, UiText.bR());
        builder.AddAttribute(145, UiText.br(), UiText.fp());
        builder.OpenElement(146, UiText.bR());
        builder.AddAttribute(147, UiText.br(), UiText.fQ());
        builder.AddMarkupContent(148, UiText.qC());
        builder.OpenElement(149, UiText.bR());
        builder.AddAttribute(150, UiText.br(), UiText.fR());
        // The summary line depends on the Thinking flag as well as the sampling settings, so
        // toggling thinking changes this text on the next render.
        builder.AddContent(151, Cfg.Value.Sampling.Summary(Cfg.Value.Thinking));
        builder.AddContent(152, UiText.qc());
        builder.OpenElement(153, UiText.cy());
        builder.AddContent(154, Cfg.Value.Sampling.Name);
        builder.CloseElement();
        builder.AddContent(155, UiText.qD());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(156, UiText.ln());
        builder.OpenElement(157, UiText.bR());
        builder.AddAttribute(158, UiText.br(), UiText.dx());
        // Only the key and label of each preset tuple are used. The third element is discarded,
        // and ShowSamplingPreset filters the list before any buttons are built.
        foreach (var (key, label, _) in SamplingOptions.Presets.Where(ShowSamplingPreset))
        {
            builder.OpenElement(159, UiText.bt());
            builder.AddAttribute(160, UiText.br(), Cfg.Value.Sampling.Preset == key ? UiText.dy() : UiText.Bp());
            builder.AddAttribute(161, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => PickSampling(key)));
            builder.AddContent(162, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(163, UiText.OS());

        builder.OpenElement(164, UiText.bR());
        builder.AddAttribute(165, UiText.br(), UiText.fp());
        builder.AddMarkupContent(166, UiText.qd());
        builder.OpenElement(167, UiText.cU());
        builder.AddAttribute(168, UiText.br(), UiText.cu());
        builder.OpenElement(169, UiText.cV());
        builder.AddAttribute(170, UiText.cv(), UiText.cW());
        builder.AddAttribute(171, UiText.cw(), Cfg.Value.Refine);
        builder.AddAttribute(172, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetRefine));
        builder.CloseElement();
        builder.AddMarkupContent(173, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(174, UiText.OS());

        builder.OpenElement(175, UiText.bR());
        builder.AddAttribute(176, UiText.br(), UiText.fp());
        builder.AddMarkupContent(177, UiText.qE());
        builder.OpenElement(178, UiText.cU());
        builder.AddAttribute(179, UiText.br(), UiText.cu());
        builder.OpenElement(180, UiText.cV());
        builder.AddAttribute(181, UiText.cv(), UiText.cW());
        builder.AddAttribute(182, UiText.cw(), Cfg.Value.Thinking);
        builder.AddAttribute(183, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetThinking));
        builder.CloseElement();
        builder.AddMarkupContent(184, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(185, UiText.OS());

        builder.OpenElement(186, UiText.bR());
        builder.AddAttribute(187, UiText.br(), UiText.fp());
        builder.AddMarkupContent(188, UiText.qe());
        builder.OpenElement(189, UiText.cU());
        builder.AddAttribute(190, UiText.br(), UiText.cu());
        builder.OpenElement(191, UiText.cV());
        builder.AddAttribute(192, UiText.cv(), UiText.cW());
        builder.AddAttribute(193, UiText.cw(), Cfg.Value.EnterToSend);
        builder.AddAttribute(194, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetEnterSend));
        builder.CloseElement();
        builder.AddMarkupContent(195, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(196, UiText.OS());

        builder.OpenElement(197, UiText.bR());
        builder.AddAttribute(198, UiText.br(), UiText.fp());
        builder.AddMarkupContent(199, UiText.qF());
        builder.OpenElement(200, UiText.cU());
        builder.AddAttribute(201, UiText.br(), UiText.cu());
        builder.OpenElement(202, UiText.cV());
        builder.AddAttribute(203, UiText.cv(), UiText.cW());
        builder.AddAttribute(204, UiText.cw(), Cfg.Value.FollowUps);
        builder.AddAttribute(205, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetFollowUps));
        builder.CloseElement();
        builder.AddMarkupContent(206, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(207, UiText.OS());

        builder.OpenElement(208, UiText.bR());
        builder.AddAttribute(209, UiText.br(), UiText.fp());
        builder.AddMarkupContent(210, UiText.qf());
        builder.OpenElement(211, UiText.cU());
        builder.AddAttribute(212, UiText.br(), UiText.cu());
        builder.OpenElement(213, UiText.cV());
        builder.AddAttribute(214, UiText.cv(), UiText.cW());
        builder.AddAttribute(215, UiText.cw(), Cfg.Value.ShowStats);
        builder.AddAttribute(216, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetStats));
        builder.CloseElement();
        builder.AddMarkupContent(217, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(218, UiText.@or());

        // Web research
        builder.OpenElement(219, UiText.cQ());
        builder.AddAttribute(220, UiText.br(), UiText.cq());
        builder.AddMarkupContent(221, UiText.qG());
        builder.AddMarkupContent(222, UiText.qg());
        builder.OpenElement(223, UiText.bR());
        builder.AddAttribute(224, UiText.br(), UiText.fp());
        builder.OpenElement(225, UiText.bR());
        builder.AddAttribute(226, UiText.br(), UiText.fQ());
        builder.AddMarkupContent(227, UiText.qH());
        builder.OpenElement(228, UiText.bR());
        builder.AddAttribute(229, UiText.br(), UiText.fR());
        builder.AddContent(230, WebDepthSummary());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(231, UiText.ln());
        builder.OpenElement(232, UiText.bR());
        builder.AddAttribute(233, UiText.br(), UiText.dx());
        // The three depth keys are paired with labels here. WebDepthSummary tests only Il() and
        // IM() and leaves EL() to its final fallback.
        var depths = new (string Depth, string Label)[]
        {
            (UiText.Il(), UiText.lA()),
            (UiText.EL(), UiText.El()),
            (UiText.IM(), UiText.lb()),
        };
        foreach (var (depth, label) in depths)
        {
            builder.OpenElement(234, UiText.bt());
            builder.AddAttribute(235, UiText.br(), Cfg.Value.WebDepth == depth ? UiText.dy() : UiText.Bp());
            builder.AddAttribute(236, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetWebDepth(depth)));
            builder.AddContent(237, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(238, UiText.OS());

        builder.OpenElement(239, UiText.bR());
        builder.AddAttribute(240, UiText.br(), UiText.fp());
        builder.OpenElement(241, UiText.bR());
        builder.AddAttribute(242, UiText.br(), UiText.fQ());
        builder.AddMarkupContent(243, UiText.qh());
        builder.OpenElement(244, UiText.bR());
        builder.AddAttribute(245, UiText.br(), UiText.fR());
        // With no browser executable found, qJ() is shown. Otherwise BrowserName is wrapped
        // between qI() and qi().
        builder.AddContent(246, HeadlessBrowser.ExePath == null
            ? UiText.qJ()
            : UiText.qI() + HeadlessBrowser.BrowserName + UiText.qi());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(247, UiText.ln());
        builder.OpenElement(248, UiText.cU());
        builder.AddAttribute(249, UiText.br(), UiText.cu());
        builder.OpenElement(250, UiText.cV());
        builder.AddAttribute(251, UiText.cv(), UiText.cW());
        builder.AddAttribute(252, UiText.cw(), Cfg.Value.WebBrowser);
        // The checkbox is disabled when no browser executable is found, but its checked state
        // still reflects the saved WebBrowser value.
        builder.AddAttribute(253, UiText.eP(), HeadlessBrowser.ExePath == null);
        builder.AddAttribute(254, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetWebBrowser));
        builder.CloseElement();
        builder.AddMarkupContent(255, UiText.cx());
        builder.CloseElement();
        builder.CloseElement();
        // The tab-count select needs both the saved flag and a found executable. A saved true with
        // no browser hides it.
        if (Cfg.Value.WebBrowser && HeadlessBrowser.ExePath != null)
        {
            builder.OpenElement(256, UiText.bR());
            builder.AddAttribute(257, UiText.br(), UiText.fp());
            builder.AddMarkupContent(258, UiText.qj());
            builder.OpenElement(259, UiText.EN());
            builder.AddAttribute(260, UiText.br(), UiText.cV());
            builder.AddAttribute(261, UiText.bX(), UiText.qK());
            builder.AddAttribute(262, UiText.dL(), BindConverter.FormatValue(Cfg.Value.WebTabs));
            builder.AddAttribute(263, UiText.cX(), EventCallback.Factory.CreateBinder(this, new Func<int, Task>(SetWebTabs), Cfg.Value.WebTabs));
            builder.SetUpdatesAttributeName(UiText.dL());
            // The tab options are 2, 4, 6, 8 and 12, each using the number as both value and text.
            // A stored WebTabs outside this set matches no option.
            foreach (var tabs in new[] { 2, 4, 6, 8, 12 })
            {
                builder.OpenElement(264, UiText.Eg());
                builder.AddAttribute(265, UiText.dL(), tabs);
                builder.AddContent(266, tabs);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(267, UiText.@or());

        // Model and GPU
        builder.OpenElement(268, UiText.cQ());
        builder.AddAttribute(269, UiText.br(), UiText.cq());
        builder.AddMarkupContent(270, UiText.qk());
        // StartupChoice is rendered with no parameters.
        builder.OpenComponent<StartupChoice>(271);
        builder.CloseComponent();
        builder.AddMarkupContent(272, UiText.OS());
        builder.OpenElement(273, UiText.bR());
        builder.AddAttribute(274, UiText.br(), UiText.fp());
        builder.OpenElement(275, UiText.bR());
        builder.AddAttribute(276, UiText.br(), UiText.fQ());
        builder.AddMarkupContent(277, UiText.qL());
        builder.OpenElement(278, UiText.bR());
        builder.AddAttribute(279, UiText.br(), UiText.fR());
        builder.AddContent(280, Engine.Model.Name);
        builder.AddMarkupContent(281, UiText.eG());
        // Context size is shown divided by 1024. For example, a ContextFor result of 32768
        // displays as 32, followed by Ja().
        builder.AddContent(282, Cfg.ContextFor(Engine.Model) / 1024);
        builder.AddContent(283, UiText.Ja());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(284, UiText.ln());
        builder.OpenElement(285, UiText.bt());
        builder.AddAttribute(286, UiText.br(), UiText.DB());
        builder.AddAttribute(287, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenManager));
        builder.AddContent(288, UiText.ME());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(289, UiText.OS());

        builder.OpenElement(290, UiText.bR());
        builder.AddAttribute(291, UiText.br(), UiText.fp());
        builder.OpenElement(292, UiText.bR());
        builder.AddAttribute(293, UiText.br(), UiText.fQ());
        builder.AddMarkupContent(294, UiText.ql());
        builder.OpenElement(295, UiText.bR());
        builder.AddAttribute(296, UiText.br(), UiText.fR());
        builder.AddContent(297, GpuStatus());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The property pattern is false for null and for an empty list. In both cases only the
        // status line from GpuStatus is shown.
        if (gpus is { Count: > 0 })
        {
            builder.OpenElement(298, UiText.bR());
            builder.AddAttribute(299, UiText.br(), UiText.qM());
            builder.AddAttribute(300, UiText.lp(), UiText.QN());
            builder.AddAttribute(301, UiText.Qn(), UiText.qm());
            foreach (var gpu in gpus)
            {
                // With selectedGpu null, the null-conditional makes this false for every card.
                var selected = gpu.Uuid == selectedGpu?.Uuid;
                builder.OpenElement(302, UiText.bt());
                // The class joins three parts: a base, a selected or unselected suffix, and after
                // bJ() a suffix that is Bp() for supported GPUs and gP() for unsupported ones.
                builder.AddAttribute(303, UiText.br(), UiText.qN() + (selected ? UiText.dy() : UiText.Bp()) + UiText.bJ() + (gpu.Supported ? UiText.Bp() : UiText.gP()));
                builder.AddAttribute(304, UiText.lp(), UiText.QP());
                builder.AddAttribute(305, UiText.Qp(), selected ? UiText.QQ() : UiText.dk());
                // Unsupported cards are disabled. PickGpu repeats the Supported check, so a click
                // reaching it from such a card still changes nothing.
                builder.AddAttribute(306, UiText.eP(), !gpu.Supported);
                builder.AddAttribute(307, UiText.bv(), gpu.Supported ? UiText.qO() : UiText.qn());
                // The lambda captures the gpu for this iteration, so each card passes its own Uuid
                // to PickGpu.
                builder.AddAttribute(308, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => PickGpu(gpu.Uuid)));
                builder.OpenElement(309, UiText.bw());
                builder.AddAttribute(310, UiText.br(), UiText.qo());
                if (selected)
                {
                    builder.OpenComponent<Icon>(311);
                    builder.AddComponentParameter(312, UiText.bY(), UiText.ce());
                    builder.AddComponentParameter(313, UiText.bZ(), 13);
                    builder.AddComponentParameter(314, UiText.Jl(), 3d);
                    builder.CloseComponent();
                }
                builder.CloseElement();
                builder.AddMarkupContent(315, UiText.MS());
                builder.OpenElement(316, UiText.bw());
                builder.AddAttribute(317, UiText.br(), UiText.qP());
                builder.OpenElement(318, UiText.bw());
                builder.AddAttribute(319, UiText.br(), UiText.Ka());
                builder.AddContent(320, gpu.Name);
                builder.CloseElement();
                builder.AddMarkupContent(321, UiText.ok());
                builder.OpenElement(322, UiText.bw());
                builder.AddAttribute(323, UiText.br(), UiText.qp());
                builder.AddContent(324, UiText.qQ());
                builder.AddContent(325, gpu.Index);
                builder.AddMarkupContent(326, UiText.eG());
                // Total memory is formatted with Cc() and placed after the GPU index and the eG()
                // separator.
                builder.AddContent(327, gpu.MemTotalGb.ToString(UiText.Cc()));
                builder.AddContent(328, UiText.nW());
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(329, UiText.MS());
                builder.OpenElement(330, UiText.bw());
                builder.AddAttribute(331, UiText.br(), UiText.qq());
                // The checks run in order: selected wins over the supported check, and an
                // unsupported card that is not selected shows qR().
                builder.AddContent(332, selected ? UiText.qS() : gpu.Supported ? UiText.qr() : UiText.qR());
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(333, UiText.@or());

        // Downloads
        builder.OpenElement(334, UiText.cQ());
        builder.AddAttribute(335, UiText.br(), UiText.cq());
        builder.AddMarkupContent(336, UiText.qs());
        builder.AddMarkupContent(337, UiText.qT());
        // ModelFolder is rendered with no parameters.
        builder.OpenComponent<ModelFolder>(338);
        builder.CloseComponent();
        builder.AddMarkupContent(339, UiText.OS());
        builder.OpenElement(340, UiText.bR());
        builder.AddAttribute(341, UiText.br(), UiText.fp());
        builder.AddMarkupContent(342, UiText.qt());
        builder.OpenElement(343, UiText.EN());
        builder.AddAttribute(344, UiText.br(), UiText.cV());
        builder.AddAttribute(345, UiText.bX(), UiText.qU());
        // The auto-download select has three string options, qu(), Go() and gP(), and saves the
        // chosen value through SetAutoDownload.
        builder.AddAttribute(346, UiText.dL(), BindConverter.FormatValue(Cfg.Value.AutoDownload));
        builder.AddAttribute(347, UiText.cX(), EventCallback.Factory.CreateBinder(this, new Func<string, Task>(SetAutoDownload), Cfg.Value.AutoDownload));
        builder.SetUpdatesAttributeName(UiText.dL());
        builder.OpenElement(348, UiText.Eg());
        builder.AddAttribute(349, UiText.dL(), UiText.qu());
        builder.AddContent(350, UiText.qV());
        builder.CloseElement();
        builder.AddMarkupContent(351, UiText.mG());
        builder.OpenElement(352, UiText.Eg());
        builder.AddAttribute(353, UiText.dL(), UiText.Go());
        builder.AddContent(354, UiText.qv());
        builder.CloseElement();
        builder.AddMarkupContent(355, UiText.mG());
        builder.OpenElement(356, UiText.Eg());
        builder.AddAttribute(357, UiText.dL(), UiText.gP());
        builder.AddContent(358, UiText.cZ());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(359, UiText.OS());

        builder.OpenElement(360, UiText.bR());
        builder.AddAttribute(361, UiText.br(), UiText.fp());
        builder.AddMarkupContent(362, UiText.qW());
        builder.OpenElement(363, UiText.EN());
        builder.AddAttribute(364, UiText.br(), UiText.cV());
        builder.AddAttribute(365, UiText.bX(), UiText.qU());
        builder.AddAttribute(366, UiText.dL(), BindConverter.FormatValue(Cfg.Value.DownloadConnections));
        builder.AddAttribute(367, UiText.cX(), EventCallback.Factory.CreateBinder(this, new Func<int, Task>(SetConnections), Cfg.Value.DownloadConnections));
        builder.SetUpdatesAttributeName(UiText.dL());
        // The connection options run 1, 2, 4, 6, 8, 12 and 16. A stored count outside this set
        // matches no option.
        foreach (var connections in new[] { 1, 2, 4, 6, 8, 12, 16 })
        {
            builder.OpenElement(368, UiText.Eg());
            builder.AddAttribute(369, UiText.dL(), connections);
            builder.AddContent(370, connections);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(371, UiText.@or());

        // Data
        builder.OpenElement(372, UiText.cQ());
        builder.AddAttribute(373, UiText.br(), UiText.cq());
        builder.AddMarkupContent(374, UiText.qw());
        builder.OpenElement(375, UiText.dF());
        builder.AddAttribute(376, UiText.br(), UiText.df());
        builder.AddContent(377, UiText.qX());
        // The data directory is shown between qX() and Ep(). OpenDataFolder opens that same path.
        builder.AddContent(378, AppPaths.DataDir);
        builder.AddContent(379, UiText.Ep());
        builder.CloseElement();
        builder.AddMarkupContent(380, UiText.OS());
        builder.OpenElement(381, UiText.bR());
        builder.AddAttribute(382, UiText.br(), UiText.cT());
        builder.OpenElement(383, UiText.bt());
        builder.AddAttribute(384, UiText.br(), UiText.ft());
        builder.AddAttribute(385, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenDataFolder));
        builder.OpenComponent<Icon>(386);
        builder.AddComponentParameter(387, UiText.bY(), UiText.ge());
        builder.AddComponentParameter(388, UiText.bZ(), 16);
        builder.CloseComponent();
        builder.AddContent(389, UiText.qx());
        builder.CloseElement();
        builder.AddMarkupContent(390, UiText.ln());
        builder.OpenElement(391, UiText.bt());
        builder.AddAttribute(392, UiText.br(), UiText.ft());
        builder.AddAttribute(393, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ExportChats));
        builder.OpenComponent<Icon>(394);
        builder.AddComponentParameter(395, UiText.bY(), UiText.HK());
        builder.AddComponentParameter(396, UiText.bZ(), 16);
        builder.CloseComponent();
        builder.AddContent(397, UiText.qY());
        builder.CloseElement();
        // The confirm row shows Store.Conversations.Count at render time, so the number is what
        // Clear is about to remove. Both the confirm button and the request button use the qy()
        // class.
        if (confirmClear)
        {
            builder.OpenElement(398, UiText.bt());
            builder.AddAttribute(399, UiText.br(), UiText.qy());
            builder.AddAttribute(400, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddContent(401, UiText.qZ());
            builder.AddContent(402, Store.Conversations.Count);
            builder.AddMarkupContent(403, UiText.qz());
            builder.CloseElement();
            builder.AddMarkupContent(404, UiText.mG());
            builder.OpenElement(405, UiText.bt());
            builder.AddAttribute(406, UiText.br(), UiText.gg());
            builder.AddAttribute(407, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfirm));
            builder.AddContent(408, UiText.ej());
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(409, UiText.bt());
            builder.AddAttribute(410, UiText.br(), UiText.qy());
            builder.AddAttribute(411, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, RequestClear));
            builder.OpenComponent<Icon>(412);
            builder.AddComponentParameter(413, UiText.bY(), UiText.dE());
            builder.AddComponentParameter(414, UiText.bZ(), 16);
            builder.CloseComponent();
            builder.AddContent(415, UiText.RA());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(416, UiText.@or());

        // License
        builder.OpenElement(417, UiText.cQ());
        builder.AddAttribute(418, UiText.br(), UiText.cq());
        builder.AddMarkupContent(419, UiText.Ra());
        builder.OpenElement(420, UiText.bR());
        builder.AddAttribute(421, UiText.br(), UiText.fp());
        builder.OpenElement(422, UiText.bR());
        builder.AddAttribute(423, UiText.br(), UiText.fQ());
        builder.OpenElement(424, UiText.bR());
        builder.AddAttribute(425, UiText.br(), UiText.lS());
        // The licensed heading adds Rb() to PlanName. The unlicensed heading is RB() on its own.
        builder.AddContent(426, License.IsLicensed ? License.PlanName + UiText.Rb() : UiText.RB());
        builder.CloseElement();
        builder.AddMarkupContent(427, UiText.mG());
        builder.OpenElement(428, UiText.bR());
        builder.AddAttribute(429, UiText.br(), UiText.fR());
        string usage;
        // Unlicensed usage shows the remaining free calls formatted with bE(), followed by
        // LicenseManager.FreeApiLimit twice with fixed text around it.
        if (!License.IsLicensed)
        {
            usage = UiText.RC() + License.ApiUsage.Remaining.ToString(UiText.bE()) + UiText.hl()
                + LicenseManager.FreeApiLimit + UiText.Rc() + LicenseManager.FreeApiLimit + UiText.RD();
        }
        else
        {
            // The parentheses make the eG() and Email suffix apply to both branches. Without them,
            // + would bind inside the second branch only. A null ApiLimit or CodeLimit becomes
            // null through ?., and string concatenation treats it as empty.
            usage = (License.ApiUnlimited
                    ? UiText.Re()
                    : License.ApiLimit?.ToString(UiText.bE()) + UiText.Rd() + License.CodeLimit?.ToString(UiText.bE()) + UiText.RE())
                + UiText.eG() + License.Email;
        }
        builder.AddContent(430, usage);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(431, UiText.ln());
        builder.OpenElement(432, UiText.bt());
        builder.AddAttribute(433, UiText.br(), UiText.ft());
        builder.AddAttribute(434, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenLicense));
        // The license button label depends on IsLicensed. Both labels open the same panel through
        // OpenLicense.
        builder.AddContent(435, License.IsLicensed ? UiText.Rf() : UiText.RF());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(436, UiText.@or());

        // Support
        builder.OpenElement(437, UiText.cQ());
        builder.AddAttribute(438, UiText.br(), UiText.RG());
        builder.OpenElement(439, UiText.bR());
        builder.AddAttribute(440, UiText.br(), UiText.Dv());
        builder.AddAttribute(441, UiText.bX(), UiText.Rg());
        builder.OpenElement(442, UiText.bR());
        builder.AddAttribute(443, UiText.br(), UiText.RH());
        builder.OpenComponent<Icon>(444);
        builder.AddComponentParameter(445, UiText.bY(), UiText.Cu());
        builder.AddComponentParameter(446, UiText.bZ(), 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(447, UiText.ln());
        builder.AddMarkupContent(448, UiText.Rh());
        builder.OpenElement(449, UiText.bt());
        builder.AddAttribute(450, UiText.br(), UiText.et());
        // Ui.OpenSupport is wrapped in an Action so that the Action overload of
        // EventCallback.Factory.Create is chosen.
        builder.AddAttribute(451, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Ui.OpenSupport)));
        builder.OpenComponent<Icon>(452);
        builder.AddComponentParameter(453, UiText.bY(), UiText.Cu());
        builder.AddComponentParameter(454, UiText.bZ(), 16);
        builder.CloseComponent();
        builder.AddContent(455, UiText.RI());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(456, UiText.@or());

        // About
        builder.OpenElement(457, UiText.cQ());
        builder.AddAttribute(458, UiText.br(), UiText.cq());
        builder.AddMarkupContent(459, UiText.Ri());
        builder.OpenElement(460, UiText.hw());
        builder.AddAttribute(461, UiText.br(), UiText.hX());
        builder.AddAttribute(462, UiText.bX(), UiText.dM());
        builder.AddMarkupContent(463, UiText.RJ());
        builder.OpenElement(464, UiText.hY());
        builder.AddContent(465, UiText.CW());
        // AppVersion is computed once, while DateTime.Now.Year on the next lines is read on every
        // render.
        builder.AddContent(466, AppVersion);
        builder.AddMarkupContent(467, UiText.Rj());
        builder.AddContent(468, DateTime.Now.Year);
        builder.AddContent(469, UiText.bJ());
        builder.OpenElement(470, UiText.RK());
        builder.AddAttribute(471, UiText.Rk(), UiText.pY());
        // The click goes to OpenWebsite, and the default browser action for that click is
        // suppressed. The opening is then left to LicenseManager.OpenUrl.
        builder.AddAttribute(472, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenWebsite));
        builder.AddEventPreventDefaultAttribute(473, UiText.bV(), true);
        builder.AddContent(474, UiText.RL());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(475, UiText.ln());
        builder.AddMarkupContent(476, UiText.Rl());
        builder.OpenElement(477, UiText.hY());
        // One element is written per entry in ModelCatalog.All, showing its Credits text. The 478
        // and 479 sequence numbers repeat per model.
        foreach (var model in ModelCatalog.All)
        {
            builder.OpenElement(478, UiText.bR());
            builder.AddContent(479, model.Credits);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(480, UiText.ln());
        builder.AddMarkupContent(481, UiText.RM());
        builder.OpenElement(482, UiText.hY());
        builder.OpenElement(483, UiText.bt());
        builder.AddAttribute(484, UiText.br(), UiText.DB());
        // OpenCredits searches the install folder and then DevRoot for the credits file, and shows
        // a notice if neither has it.
        builder.AddAttribute(485, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenCredits));
        builder.AddContent(486, UiText.Rm());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // These three calls close the wrappers opened at the start of the method with sequence
        // numbers 0, 2 and 6.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
