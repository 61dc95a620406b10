/*
 * Renders a panel for the folder that holds model packs: its path and free disk space, buttons to
 * open, choose or reset the folder, and in the full layout a status line per pack. It also offers
 * to move packs found outside the folder into it. Every render reads its state from the injected
 * settings, model and engine services. OnInitialized subscribes to their Changed events and
 * Dispose removes the same handler, so any service change queues a re-render. The compact and full
 * layouts differ at the top but share the closing sections for move progress, the move offer and
 * the last move error.
 */
using Syrinix.Services;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using UiText = Assets.UiText;

namespace Syrinix.Components;

public class ModelFolder : ComponentBase, IDisposable
{
    [Inject]
    private UiState Ui { get; set; } = null!;

    [Inject]
    private EngineHost Engine { get; set; } = null!;

    [Inject]
    private ModelManager Models { get; set; } = null!;

    [Inject]
    private SettingsService Cfg { get; set; } = null!;

    /// <summary>
    /// When true, BuildRenderTree emits the short layout (sequence numbers 0–19); otherwise it
    /// emits the full layout (20–70).
    /// </summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// True while a move runs or any pack is downloading. It feeds the disabled attribute of the
    /// choose, reset and move buttons, so a folder change cannot start mid-transfer; the
    /// open-folder and cancel buttons are not gated by it.
    /// </summary>
    private bool Busy => Models.Moving || Models.All.Any(d => d.Downloading);

    /// <summary>Free space on the model folder's drive, or nothing when it can't be read.</summary>
    private string Disk()
    {
        // A negative result means the space could not be read and gives an empty string. Otherwise
        // bytes are divided by 1e9 and formatted in the current culture, e.g. 123,456,789,012
        // gives "123.5 GB on the drive".
        var left = ModelManager.FreeSpace(Cfg.ModelFolder);
        return left < 0 ? "" : $"{left / 1e9:0.0} GB on the drive";
    }

    /// <summary>
    /// The folder is handed to the opener only if it is writable or already exists; otherwise a
    /// 4200 ms notification is shown instead.
    /// </summary>
    private void OpenFolder() { if (ModelManager.CanWrite(Cfg.ModelFolder) || Directory.Exists(Cfg.ModelFolder)) Copilot.LicenseManager.OpenUrl(Cfg.ModelFolder); else Ui.Notify("Folder access denied; models traffic blocked.", "", 4200); }

    private async Task ChooseFolder()
    {
        // The picker starts at the current folder only when it exists; otherwise it gets null.
        var picked = await MainWindow.PickFolderAsync("Choose model folder", Directory.Exists(Cfg.ModelFolder) ? Cfg.ModelFolder : null);
        if (picked is null) return;
        // An unwritable pick is rejected before settings change, so the stored folder stays as it
        // was.
        if (!ModelManager.CanWrite(picked)) { Ui.Notify("Folder access denied; models traffic blocked.", "", 4200); return; }
        // Settings are updated before Refresh so the rescan runs against the new path and
        // Elsewhere reflects packs left outside it.
        Cfg.SetModelFolder(picked);
        Models.Refresh();
        Ui.Notify(Models.Elsewhere().Count > 0
            ? "Model moved to the new folder."
            : "Model folder updated to the new path.", "", 4200);
    }

    private void UseDefault()
    {
        // Passing null clears the custom folder, and Refresh rescans against the resulting path.
        Cfg.SetModelFolder(null);
        Models.Refresh();
        Ui.Notify("Restored default folder.", "", 4200);
    }

    private async Task MoveHere()
    {
        // The loaded-or-loading state is captured before the engine is unloaded, so it can be
        // restored after the move.
        var wasLoaded = Engine.LoadedModel != null || Engine.IsBusyLoading;
        if (wasLoaded) Engine.Unload();
        await Models.MoveToModelFolderAsync();
        // On failure the notification shows MoveError with the folder-issue detail; on success it
        // shows MoveStatus with "Moved".
        Ui.Notify(Models.MoveError ?? Models.MoveStatus,
            Models.MoveError == null
                ? "Moved"
                : "Folder issue: drive is full or permissions blocked.", 4200);
        // The engine reloads only if a model had been loaded and the active pack is present
        // afterwards. If the move leaves it absent, the engine stays unloaded.
        if (wasLoaded && Models.Active.Present) Engine.Load();
    }

    protected override void OnInitialized()
    {
        // One handler serves all three services; Dispose must remove it from exactly these three,
        // or the services keep this component alive.
        Models.Changed += Changed;
        Cfg.Changed += Changed;
        Engine.Changed += Changed;
    }

    /// <summary>
    /// Service events may arrive off the renderer's context, so InvokeAsync marshals
    /// StateHasChanged; the returned task is discarded.
    /// </summary>
    private void Changed() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Models.Changed -= Changed;
        Cfg.Changed -= Changed;
        Engine.Changed -= Changed;
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position so the diff can match nodes across
    /// renders. New markup needs numbers unused elsewhere in this method, while those inside the
    /// pack loop repeat once per item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Compact)
        {
            builder.OpenElement(0, UiText.bR());
            builder.AddAttribute(1, UiText.br(), UiText.ZG());
            builder.OpenComponent<Icon>(2);
            builder.AddComponentParameter(3, UiText.bY(), UiText.ge());
            builder.AddComponentParameter(4, UiText.bZ(), 14);
            builder.CloseComponent();
            builder.AddMarkupContent(5, UiText.Ce());
            builder.OpenElement(6, UiText.bw());
            builder.AddContent(7, UiText.Zg());
            builder.OpenElement(8, UiText.bw());
            builder.AddAttribute(9, UiText.br(), UiText.MD());
            builder.AddAttribute(10, UiText.bX(), UiText.ZH());
            builder.AddContent(11, Cfg.ModelFolder);
            builder.CloseElement();
            builder.AddMarkupContent(12, UiText.eG());
            builder.AddContent(13, Disk());
            builder.CloseElement();
            builder.AddMarkupContent(14, UiText.Ce());
            builder.OpenElement(15, UiText.bt());
            builder.AddAttribute(16, UiText.br(), UiText.DU());
            // Bound to Busy, so choosing a folder is blocked during moves and downloads.
            builder.AddAttribute(17, UiText.eP(), Busy);
            builder.AddAttribute(18, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ChooseFolder));
            builder.AddContent(19, UiText.MY());
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(20, UiText.bR());
            builder.AddAttribute(21, UiText.br(), UiText.fp());

            builder.OpenElement(22, UiText.bR());
            builder.AddAttribute(23, UiText.br(), UiText.fQ());
            builder.OpenElement(24, UiText.bR());
            builder.AddAttribute(25, UiText.br(), UiText.lS());
            builder.AddContent(26, UiText.Zh());
            // The heading text differs depending on whether a custom folder is set.
            builder.AddContent(27, Cfg.CustomModelFolder ? UiText.Bp() : UiText.ZI());
            builder.CloseElement();
            builder.AddMarkupContent(28, UiText.Cd());
            builder.OpenElement(29, UiText.bR());
            builder.AddAttribute(30, UiText.br(), UiText.fR());
            builder.OpenElement(31, UiText.bw());
            builder.AddAttribute(32, UiText.br(), UiText.MD());
            builder.AddAttribute(33, UiText.bX(), UiText.ZH());
            builder.AddContent(34, Cfg.ModelFolder);
            builder.CloseElement();
            builder.AddMarkupContent(35, UiText.eG());
            builder.AddContent(36, Disk());
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(37, UiText.Ce());
            builder.OpenElement(38, UiText.bt());
            builder.AddAttribute(39, UiText.br(), UiText.DU());
            builder.AddAttribute(40, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenFolder));
            builder.AddContent(41, UiText.rn());
            builder.CloseElement();

            // The reset button appears only when a custom folder is in use, since the default
            // needs no reset.
            if (Cfg.CustomModelFolder)
            {
                builder.OpenElement(42, UiText.bt());
                builder.AddAttribute(43, UiText.br(), UiText.DU());
                builder.AddAttribute(44, UiText.eP(), Busy);
                builder.AddAttribute(45, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, UseDefault));
                builder.AddContent(46, UiText.Zi());
                builder.CloseElement();
            }

            builder.OpenElement(47, UiText.bt());
            builder.AddAttribute(48, UiText.br(), UiText.DB());
            builder.AddAttribute(49, UiText.eP(), Busy);
            builder.AddAttribute(50, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ChooseFolder));
            builder.OpenComponent<Icon>(51);
            builder.AddComponentParameter(52, UiText.bY(), UiText.ge());
            builder.AddComponentParameter(53, UiText.bZ(), 15);
            builder.CloseComponent();
            builder.AddMarkupContent(54, UiText.ZJ());
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(55, UiText.Sy());
            builder.OpenElement(56, UiText.hw());
            builder.AddAttribute(57, UiText.br(), UiText.hX());
            builder.AddAttribute(58, UiText.bX(), UiText.DQ());
            // Each pack yields a name element, a markup separator and a status element, in the
            // manager's order.
            foreach (var pack in Models.All)
            {
                builder.OpenElement(59, UiText.hx());
                builder.AddContent(60, pack.Info.Name);
                builder.CloseElement();
                builder.AddMarkupContent(61, UiText.Cd());
                builder.OpenElement(62, UiText.hY());
                // An absent pack shows one of two texts chosen by Downloading. A present pack
                // shows TotalBytes / 1e9 (4,200,000,000 bytes gives 4.2 before formatting), then
                // either its ModelsDir when it lies elsewhere or a fixed text.
                string status = !pack.Present
                    ? (pack.Downloading ? UiText.ZK() : UiText.Zj())
                    : (pack.TotalBytes / 1e9).ToString(UiText.eg()) + UiText.Zk() + (pack.Elsewhere ? pack.ModelsDir : UiText.ZL());
                builder.AddContent(63, status);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The missing-folder warning is shown only for a custom folder; a missing default
            // folder gets no warning.
            if (!Directory.Exists(Cfg.ModelFolder) && Cfg.CustomModelFolder)
            {
                builder.OpenElement(64, UiText.bR());
                builder.AddAttribute(65, UiText.br(), UiText.Hm());
                builder.AddAttribute(66, UiText.bX(), UiText.gd());
                builder.OpenComponent<Icon>(67);
                builder.AddComponentParameter(68, UiText.bY(), UiText.cF());
                builder.AddComponentParameter(69, UiText.bZ(), 17);
                builder.CloseComponent();
                builder.AddMarkupContent(70, UiText.Zl());
                builder.CloseElement();
            }
        }

        if (Models.Moving)
        {
            // Math.Max keeps the divisor at least 1, so a MoveTotal of 0 gives progress 0 instead
            // of NaN; 3e9 of 12e9 bytes gives 0.25, shown as 25.
            double progress = (double)Models.MoveDone / Math.Max(1L, Models.MoveTotal);
            builder.OpenElement(71, UiText.bR());
            builder.AddAttribute(72, UiText.br(), UiText.Dv());
            builder.AddAttribute(73, UiText.bX(), UiText.gd());
            builder.OpenElement(74, UiText.bR());
            builder.AddAttribute(75, UiText.bX(), UiText.Dz());
            builder.OpenElement(76, UiText.bR());
            builder.AddAttribute(77, UiText.br(), UiText.Dp());
            builder.AddAttribute(78, UiText.bX(), UiText.Na());
            builder.AddContent(79, Models.MoveStatus);
            builder.AddMarkupContent(80, UiText.eG());
            // The visible percentage is formatted in the current culture.
            builder.AddContent(81, (progress * 100d).ToString(UiText.eg()));
            builder.AddContent(82, UiText.ZM());
            builder.AddContent(83, (Models.MoveTotal / 1e9).ToString(UiText.eg()));
            builder.AddContent(84, UiText.nW());
            builder.CloseElement();
            builder.AddMarkupContent(85, UiText.Cd());
            builder.OpenElement(86, UiText.bR());
            builder.AddAttribute(87, UiText.br(), UiText.Fz());
            builder.OpenElement(88, UiText.bR());
            // The style value uses the invariant culture so the decimal separator stays a dot
            // inside the CSS regardless of locale.
            builder.AddAttribute(89, UiText.bX(), UiText.fA() + (progress * 100d).ToString(UiText.eg(), CultureInfo.InvariantCulture) + UiText.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(90, UiText.Ce());
            builder.OpenElement(91, UiText.bt());
            builder.AddAttribute(92, UiText.br(), UiText.DB());
            // Cancel calls the manager directly and is never disabled, since Busy is always true
            // while this section shows.
            builder.AddAttribute(93, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Models.CancelMove));
            builder.AddContent(94, UiText.ej());
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Elsewhere is re-evaluated on each render, and the offer is built only when it
            // returns a non-empty list.
            var elsewhere = Models.Elsewhere();
            if (elsewhere != null && elsewhere.Count > 0)
            {
                builder.OpenElement(95, UiText.bR());
                builder.AddAttribute(96, UiText.br(), UiText.Ng());
                builder.AddAttribute(97, UiText.bX(), UiText.Zm());
                builder.OpenComponent<Icon>(98);
                builder.AddComponentParameter(99, UiText.bY(), UiText.cE());
                builder.AddComponentParameter(100, UiText.bZ(), 17);
                builder.CloseComponent();
                builder.AddMarkupContent(101, UiText.Ce());
                builder.OpenElement(102, UiText.bw());
                builder.AddAttribute(103, UiText.bX(), UiText.eS());
                // Pack names are joined into one line, followed by a singular or plural phrase
                // chosen by the count.
                builder.AddContent(104, string.Join(UiText.lF(), elsewhere.Select(p => p.Info.Name)));
                builder.AddContent(105, UiText.bJ());
                builder.AddContent(106, elsewhere.Count == 1 ? UiText.Zn() : UiText.ZN());
                builder.AddMarkupContent(107, UiText.ZO());
                // The combined size of all outside packs, in decimal GB.
                builder.AddContent(108, (elsewhere.Sum(p => p.TotalBytes) / 1e9).ToString(UiText.eg()));
                builder.AddMarkupContent(109, UiText.Zo());
                // The extra text depends on the same loaded-or-loading test that MoveHere uses
                // before unloading the engine.
                builder.AddContent(110, Engine.LoadedModel != null || Engine.IsBusyLoading ? UiText.ZP() : UiText.Bp());
                builder.CloseElement();
                builder.AddMarkupContent(111, UiText.Ce());
                builder.OpenElement(112, UiText.bt());
                builder.AddAttribute(113, UiText.br(), UiText.gj());
                builder.AddAttribute(114, UiText.eP(), Busy);
                builder.AddAttribute(115, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, MoveHere));
                builder.AddContent(116, UiText.Zp());
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The error box appears whenever no move is running and MoveError is set, with MoveStatus
        // shown before the error text.
        if (!Models.Moving && Models.MoveError is { } error)
        {
            builder.OpenElement(117, UiText.bR());
            builder.AddAttribute(118, UiText.br(), UiText.DV());
            builder.AddAttribute(119, UiText.bX(), UiText.gd());
            builder.OpenComponent<Icon>(120);
            builder.AddComponentParameter(121, UiText.bY(), UiText.cF());
            builder.AddComponentParameter(122, UiText.bZ(), 16);
            builder.CloseComponent();
            builder.OpenElement(123, UiText.bw());
            builder.AddContent(124, Models.MoveStatus);
            builder.AddContent(125, UiText.ZQ());
            builder.AddContent(126, error);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
