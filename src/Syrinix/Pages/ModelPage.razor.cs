/*
 * Renders the model management page as a hand-built Blazor render tree. It shows a hero panel for
 * the primary pack, a card for each pack, benchmark and speed cards, a retired-file cleanup row,
 * live GPU readings and an optional engine log. Buttons call straight into the injected
 * downloader, engine host, settings and model services, and the page re-renders whenever the
 * engine, model, settings or GPU service raises Changed. RenderModel picks a download, loading,
 * error or idle/ready layout for each pack, and RenderCtx adds a context-window selector that
 * writes back to settings. Subscriptions made in OnInitialized are removed in Dispose, and
 * _clearOnSwitch carries a user-started switch across engine events so that one ready notification
 * appears.
 */
using Syrinix.Components;
using Syrinix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syrinix.Pages;

/// <summary>
/// Implements IDisposable so that the service event handlers attached in OnInitialized can be
/// detached when the page leaves the tree.
/// </summary>
public class ModelPage : ComponentBase, IDisposable
{
    /// <summary>
    /// The services are supplied by dependency injection before OnInitialized runs, which is why
    /// the null-forgiving initialisers are safe to leave in place until first use.
    /// </summary>
    [Inject] private ModelDownloader Dl { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private SettingsService Cfg { get; set; } = null!;
    [Inject] private GpuMonitor Gpu { get; set; } = null!;
    [Inject] private ModelManager Models { get; set; } = null!;
    [Inject] private EngineHost Engine { get; set; } = null!;

    // Total size of retired-classic bytes on disk (measured).
    private long _retiredBytes;
    /// <summary>
    /// _showLog toggles the engine log panel. _clearOnSwitch is set when the user starts a switch
    /// and stays set while the engine keeps loading, so the ready notification fires once, at the
    /// end of that load.
    /// </summary>
    private bool _showLog, _clearOnSwitch;

    /// <summary>
    /// Sequence numbers are hard-coded literals that rise in source order, so the renderer's diff
    /// can match frames between renders. Keep them fixed literals when editing rather than
    /// computing them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "models-page");
        b.OpenElement(2, "div"); b.AddAttribute(3, "class", "pagebody");
        b.OpenElement(4, "div"); b.AddAttribute(5, "class", "pagehead");
        b.OpenComponent<Logo>(6); b.AddComponentParameter(7, "Variant", "mark"); b.AddComponentParameter(8, "Size", 72); b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(9, "<div><h1>Models</h1><p>Two THEATER models ship — each a whole-model pack with its own vLLM engine, its own Start button, and quants inside the pack. <b>But these are transitional.</b> Ranger (Kit Avery) will own this surface — starter models, per-model management, chat-first — and these tiles are expected to be swapped under it when that app takes over the frontend. <b>Unchanged on swap: the theater PROTOCOL</b> (modality-named endpoints, honest served id, same super robot MCP tools, same OpenAI-compat face). Direct model research &amp; downloads belong to Collab Haven — the <a href=\"/haven\">🌴 Haven tab</a>, inherited from the OpenClaw pebble workshop.</p></div>");

        // --- "Your brain" hero: loading progress or the chat route --------------
        b.OpenElement(10, "div"); b.AddAttribute(11, "class", "brainpanel");
        b.OpenElement(12, "div");
        b.AddMarkupContent(13, "<p class=\"eyebrow\">YOUR BRAIN</p>");
        b.OpenElement(14, "h2"); b.AddContent(15, HeroTitle()); b.CloseElement();
        b.CloseElement();
        // Primary is null only when Models.Packs is empty, and in that case the panel shows just
        // the title.
        if (Primary is { } p)
        {
            b.OpenElement(16, "div");
            // The "on" highlight appears when the pack is installed and the engine is neither
            // ready nor loading, which includes the error state.
            b.AddAttribute(17, "class", "brainhero" + (p.Present && !Engine.IsReady && !Engine.IsBusyLoading ? " on" : ""));
            b.AddContent(18, RenderModel(p, hero: true));
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(20, "div"); b.AddAttribute(21, "class", "card modeldlcard");
        b.OpenComponent<DownloadMonitor>(22); b.CloseComponent();
        // Every pack gets a ModelCard, but the primary pack's controls already appear in the hero,
        // so its card gets an empty child fragment instead of a second copy.
        foreach (var pack in Models.Packs)
        {
            b.OpenComponent<ModelCard>(23);
            b.AddComponentParameter(24, "Pack", pack);
            b.AddComponentParameter(25, "Current", IsLoaded(pack));
            b.AddComponentParameter(26, "State", StatusText(pack));
            b.AddComponentParameter(27, "StateClass", StatusTone(pack));
            b.AddAttribute(28, "ChildContent", (RenderFragment)(c =>
            {
                // Comparison is by reference against Primary, which is recomputed on each render
                // from Models.Packs.
                if (pack != Primary) c.AddContent(29, RenderModel(pack));
            }));
            b.CloseComponent();
        }

        b.OpenElement(30, "section"); b.AddAttribute(31, "class", "card");
        b.OpenComponent<SpeedChart>(32); b.CloseComponent();
        b.CloseElement();

        b.OpenElement(34, "section"); b.AddAttribute(35, "class", "card");
        b.OpenComponent<Benchmarks>(36); b.CloseComponent();
        b.CloseElement();

        b.OpenElement(38, "section"); b.AddAttribute(39, "class", "card");
        b.OpenComponent<StreamSpeeds>(40); b.AddComponentParameter(41, "Model", ModelCatalog.Featured); b.CloseComponent();
        b.CloseElement();

        // Cleanup only: classic SWAPS/<#> folders are retired legacy data. The
        // Delete button is the ONLY thing here that deletes, and it asks first.
        b.OpenElement(43, "section"); b.AddAttribute(44, "class", "card speedchart");
        b.OpenComponent<StartupChoice>(45); b.CloseComponent();
        b.OpenElement(47, "div"); b.AddAttribute(48, "class", "swaprow");
        b.OpenElement(49, "div"); b.AddAttribute(50, "class", "swapmain");
        b.OpenComponent<ModelFolder>(51); b.AddComponentParameter(52, "Compact", true); b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        // _retiredBytes is only remeasured in OnInitialized and after a delete, so this row does
        // not react to files changing on disk in between.
        if (_retiredBytes > 0)
        {
            b.OpenElement(53, "div"); b.AddAttribute(54, "class", "swaprow");
            b.OpenElement(55, "div"); b.AddAttribute(56, "class", "swapmain");
            b.AddMarkupContent(57, "<b>Retired classic swaps</b>");
            b.OpenElement(58, "div"); b.AddAttribute(59, "class", "swapnote");
            b.AddMarkupContent(60, "<span>Taking up</span> ");
            b.AddContent(61, Gb(_retiredBytes));
            b.AddContent(62, " from the old scripts — Omadachi, small picks, the Charcoal ranks, the 8.3 GB QuantConv draft (unused). Safe to delete; keep only what you actually run.");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(64, "button"); b.AddAttribute(65, "class", "gx-btn danger");
            // Passing this as the receiver makes the component re-render after the async handler
            // completes, which refreshes the size shown here.
            b.AddAttribute(66, "onclick", EventCallback.Factory.Create(this, DeleteRetiredAsync));
            b.OpenComponent<Icon>(67); b.AddComponentParameter(68, "Name", "od-trash"); b.AddComponentParameter(69, "Size", 16); b.CloseComponent();
            b.AddContent(70, "Free space");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // GPU
        b.OpenElement(72, "section"); b.AddAttribute(73, "class", "card");
        b.AddMarkupContent(74, "<p class=\"eyebrow\">YOUR GPU</p>");
        if (Gpu.Current is { } gi)
        {
            b.OpenElement(75, "h2"); b.AddAttribute(76, "class", "gpuname");
            b.AddContent(77, gi.Name);
            b.AddMarkupContent(78, " &middot; ");
            b.AddContent(79, gi.Driver);
            b.CloseElement();
            b.OpenElement(81, "div"); b.AddAttribute(82, "class", "meters");
            b.OpenElement(83, "div"); b.AddAttribute(84, "class", "metric");
            b.AddMarkupContent(85, "<span>VRAM</span>");
            b.OpenElement(86, "div"); b.AddAttribute(87, "class", "value");
            b.AddContent(88, gi.MemUsedGb.ToString("0.0"));
            b.OpenElement(89, "small");
            b.AddContent(90, " / ");
            b.AddContent(91, gi.MemTotalGb.ToString("0"));
            b.AddContent(92, " GB");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(94, "div"); b.AddAttribute(95, "class", "metric");
            b.AddMarkupContent(96, "<span>Busy</span>");
            b.OpenElement(97, "div"); b.AddAttribute(98, "class", "value");
            b.AddContent(99, gi.UtilPct);
            b.AddMarkupContent(100, "%");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(102, "div"); b.AddAttribute(103, "class", "metric");
            b.AddMarkupContent(104, "<span>Heat</span>");
            b.OpenElement(105, "div"); b.AddAttribute(106, "class", "value");
            b.AddContent(107, gi.TempC);
            b.AddMarkupContent(108, "&#176;C");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(110, "div"); b.AddAttribute(111, "class", "track"); b.AddAttribute(112, "style", "margin-top:8px");
            b.OpenElement(113, "div");
            // Math.Max guards against a zero total; for example, 6.0 used of 24 total gives 25.
            // Invariant culture keeps a dot decimal in the CSS value regardless of the user's
            // locale.
            b.AddAttribute(114, "style", "width:" + (100d * gi.MemUsedGb / Math.Max(1d, gi.MemTotalGb)).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(115, "h2"); b.AddAttribute(116, "class", "gpuname");
            // Until the monitor has a reading, this shows its error text if it has one, and
            // otherwise a placeholder.
            b.AddContent(117, Gpu.Error ?? "reading the card…");
            b.CloseElement();
        }
        b.CloseElement();

        // LOADING MODEL ASSETS INTO THE GPU
        b.OpenElement(119, "section"); b.AddAttribute(120, "class", "card");
        b.OpenElement(121, "div"); b.AddAttribute(122, "class", "loadpipe");
        b.AddMarkupContent(123, "<p class=\"eyebrow\">FOR POWER USERS</p>");
        b.OpenElement(124, "button"); b.AddAttribute(125, "class", "gx-btn ghost");
        b.AddAttribute(126, "onclick", EventCallback.Factory.Create(this, ToggleLog));
        b.AddContent(127, _showLog ? "Hide inside the GPU housing" : "Open inside the GPU housing");
        b.CloseElement();
        b.CloseElement();
        if (_showLog)
        {
            b.OpenElement(128, "div"); b.AddAttribute(129, "class", "faildetail"); b.AddAttribute(130, "style", "margin-top:8px");
            // The last 200 log lines are read fresh on every render while the panel is open, so
            // the panel updates on each Changed-driven re-render.
            b.AddContent(131, string.Join("\n", Engine.LogTail(200)));
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Measures retired files first so the first render already knows whether to show the cleanup
    /// row. Dispose must detach exactly these four handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        RefreshRetiredSize();
        Engine.Changed += OnEngineChanged;
        Models.Changed += OnModelsChanged;
        Cfg.Changed    += OnModelsChanged;
        Gpu.Changed    += OnModelsChanged;
    }

    /// <summary>
    /// Service events may be raised off the renderer's synchronisation context, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnModelsChanged() => InvokeAsync(() => StateHasChanged());

    /// <summary>
    /// With a switch pending, the first event that sees the engine ready posts the notification.
    /// The flag then takes the current IsBusyLoading value, so it only survives while loading
    /// continues.
    /// </summary>
    private void OnEngineChanged() => _ = InvokeAsync(() =>
    {
        if (_clearOnSwitch && Engine.IsReady)
        {
            Ui.Notify(Engine.Model.Name + " is ready. Switch cards can use the mouse click practice loop.", "good", 4200);
        }

        _clearOnSwitch = Engine.IsBusyLoading;
        StateHasChanged();
    });

    /// <summary>
    /// Checks ready before loading, and when nothing is loaded it names the catalogue's featured
    /// model, even if Primary fell back to a different pack.
    /// </summary>
    private string HeroTitle()
    {
        if (Engine.IsReady) return Engine.Model.Name + " is loaded and ready.";
        if (Engine.IsBusyLoading) return "Loading " + Engine.Model.Name + " onto your GPU…";
        return ModelCatalog.Featured.Name + " is not loaded yet.";
    }

    private void ToggleLog() => _showLog = !_showLog;

    /// <summary>
    /// Counts the active pack as loaded in the error state too, so a failed pack keeps its error
    /// layout. A null pack matches only when Models.Active is also null.
    /// </summary>
    private bool IsLoaded(ModelPack? p) =>
        p == Models.Active && (Engine.IsReady || Engine.IsBusyLoading || Engine.State == EngineState.Error);

    private bool IsActivePack(ModelPack p) => p == Models.Active;

    // --- Retired-legacy cleanup (NOT the engine menu -- ModelCatalog is) ----
    private void RefreshRetiredSize() =>
        _retiredBytes = Models.RetiredFiles().Sum(f => f.Length);

    /// <summary>
    /// Uses decimal gigabytes and the current culture; for example, 8_300_000_000 bytes renders as
    /// "8.3 GB".
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1_000_000_000.0).ToString("0.0") + " GB";

    /// <summary>
    /// Does nothing if the confirmation is declined. After deleting, it remeasures, and any bytes
    /// still found switch the message to the partial-failure wording.
    /// </summary>
    private async Task DeleteRetiredAsync()
    {
        if (!await MainWindow.ConfirmAsync(
                "Free " + Gb(_retiredBytes) + " deleting the retired classic swaps (Omadachi, Charcoal, small picks, C4-Full)? "
              + "Only AirLLM-NVMe carries that label in the app now; the Smart 512×1 GB/s pick is 397B+DFlash C4."))
            return;

        // The byte count used in the message is the one DeleteRetired reports, while the remaining
        // total comes from the fresh measurement below.
        long freed = Models.DeleteRetired();
        RefreshRetiredSize();
        Ui.Notify(_retiredBytes > 0
                ? "Cleared " + Gb(freed) + " of retired swaps; some files could not be removed."
                : "Cleared " + Gb(freed) + " of retired swaps.", "gx", 4200);
    }

    // --- Swap / unload -------------------------------------------------------

    private void SwitchTo(ModelPack pack)
    {
        // The flag is set before the engine call so that Changed events raised during the call
        // already see the pending switch.
        _clearOnSwitch = true;
        Engine.SwitchTo(pack.Info.Id);
    }

    private void CancelLoad()
    {
        // The flag is cleared before unloading so that events from the unload cannot produce a
        // ready notification.
        _clearOnSwitch = false;
        Engine.Unload();
        Ui.Notify("Loading stopped — the GPU is free again.", "gx", 4200);
    }

    private string StatusText(ModelPack pack)
    {
        // Checks presence first, then whether the pack is the loaded one, then the engine state.
        // Any state other than Ready or Error on the loaded pack reads as Loading.
        if (!pack.Present) return pack.Downloading ? "Downloading" : "Not installed";
        if (!IsLoaded(pack)) return "Installed";
        return Engine.State switch
        {
            EngineState.Ready => "Ready",
            EngineState.Error => "Error",
            _ => "Loading",
        };
    }

    /// <summary>
    /// Matches on the exact strings returned by StatusText, so renaming a status there also needs
    /// the same change here. Installed and Not installed get no tone class.
    /// </summary>
    private string StatusTone(ModelPack pack) => StatusText(pack) switch
    {
        "Ready" => "good",
        "Loading" or "Downloading" => "busy",
        "Error" => "bad",
        _ => "",
    };

    // --- Rendering -----------------------------------------------------------

    private ModelPack? Primary
    {
        get
        {
            // Falls back from the active pack to the pack whose id matches the featured catalogue
            // model, then to the first pack, and finally to null for an empty list.
            var p = Models.Packs.FirstOrDefault(IsActivePack)
                ?? Models.Packs.FirstOrDefault(x => x.Info.Id == ModelCatalog.Featured.Id)
                ?? Models.Packs.FirstOrDefault();
            return p;
        }
    }

    private RenderFragment RenderModel(ModelPack pack, bool hero = false) => b =>
    {
        var info = pack.Info;

        if (!pack.Present)
        {
            // A missing pack shows progress only while the downloader's queue holds it. Otherwise
            // it gets the Check again and Download buttons.
            if (Dl.Queue.Contains(pack))
            {
                // Math.Max avoids dividing by zero when the total is unknown; for example, 3e9 of
                // 12e9 bytes gives 0.25, shown as 25.0%.
                double pct = (double)pack.DownloadedBytes / Math.Max(1L, pack.DownloadBytes);
                string status = pack.Downloading ? (pack.Verifying ? "Verifying" : "Downloading") : "Waiting";
                b.OpenElement(132, "div"); b.AddAttribute(133, "class","modelrow");
                b.OpenElement(134, "div"); b.AddAttribute(135, "class","modelmetric");
                b.OpenElement(136, "div"); b.AddAttribute(137, "class","modelstatus");
                b.AddContent(138, status); b.AddContent(139, " ");
                b.OpenElement(140, "span"); b.AddAttribute(141, "class","progress"); b.AddMarkupContent(142, "<i></i>"); b.AddContent(143, (pct * 100).ToString("0.0")); b.AddMarkupContent(144,"%");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(146, "div"); b.AddAttribute(147, "class","track");
                // The label above uses the current culture, but the CSS width uses invariant
                // culture so the decimal separator is always a dot.
                b.OpenElement(148, "div"); b.AddAttribute(149, "style","width:" + (pct * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                b.OpenElement(150, "div"); b.AddAttribute(151, "class","modelactions");
                b.OpenElement(152, "button"); b.AddAttribute(153, "class","gx-btn ghost");
                b.AddAttribute(154, "onclick", EventCallback.Factory.Create(this, pack.Refresh));
                b.AddContent(155, "Check again");
                b.CloseElement();
                b.OpenElement(157, "button"); b.AddAttribute(158, "class", "gx-btn");
                // The lambda captures this iteration's pack, so each card's button enqueues its
                // own pack.
                b.AddAttribute(159, "onclick", EventCallback.Factory.Create(this, () => Dl.Enqueue(pack)));
                b.OpenComponent<Icon>(160); b.AddComponentParameter(161, "Name", "od-download"); b.AddComponentParameter(162, "Size", hero ? 20 : 16); b.CloseComponent();
                // Any bytes already downloaded turn the label into Resume; otherwise it shows the
                // missing size in decimal GB, worked out the same way as Gb.
                b.AddContent(163, pack.DownloadedBytes <= 0
                    ? "Download " + (pack.MissingBytes() / 1_000_000_000.0).ToString("0.0") + " GB"
                    : "Resume download");
                b.CloseElement();
                b.CloseElement();
            }
            return;
        }

        // From here on the pack is installed. The three branches below return early in turn:
        // loading, error, then the idle/ready layout.
        bool active = IsLoaded(pack);

        // Elapsed seconds are truncated by the int cast, and LoadPercent is written as a
        // whole-number CSS width.
        if (active && Engine.IsBusyLoading)
        {
            b.OpenElement(164, "div"); b.AddAttribute(165, "class","modelload");
            b.AddMarkupContent(166, "<i class=\"spin\"></i>");
            b.OpenElement(167, "div"); b.AddAttribute(168, "class","modelmetric");
            b.OpenElement(169, "div"); b.AddAttribute(170, "class","modelstatus");
            b.AddContent(171, "Loading onto the GPU");
            b.OpenElement(172, "span"); b.AddAttribute(173, "class","progress"); b.AddMarkupContent(174, "<i></i>");
            b.OpenElement(175, "span"); b.AddAttribute(176, "class","elapsed"); b.AddContent(177, (int)Engine.LoadSeconds); b.AddContent(178, "s");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(180, "div"); b.AddAttribute(181, "class","track");
            b.OpenElement(182, "div"); b.AddAttribute(183, "style","width:" + Engine.LoadPercent.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(185, "div"); b.AddAttribute(186, "class","loadmsg"); b.AddAttribute(187, "title", Engine.Message);
            b.AddContent(188, Engine.Message);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(190, "button"); b.AddAttribute(191, "class","gx-btn"); b.AddAttribute(192, "onclick", EventCallback.Factory.Create(this, CancelLoad));
            b.OpenComponent<Icon>(193); b.AddComponentParameter(194, "Name", "od-x"); b.AddComponentParameter(195, "Size", 15); b.CloseComponent();
            b.AddContent(196, "Cancel");
            b.CloseElement();
            b.CloseElement();
            return;
        }

        // The error layout offers only a restart. In the hero, the context selector moves below
        // the actions into the baseline row, to match the idle layout.
        if (active && Engine.State == EngineState.Error)
        {
            b.OpenElement(197, "div"); b.AddAttribute(198, "class","modelerror");
            b.OpenComponent<Icon>(199); b.AddComponentParameter(200, "Name", "od-alert"); b.AddComponentParameter(201, "Size", 20); b.AddComponentParameter(202, "Class", "bad"); b.CloseComponent();
            b.OpenElement(204, "div"); b.AddAttribute(205, "class","modelmetric");
            b.OpenElement(206, "div"); b.AddAttribute(207, "class","modelstatus");
            b.AddContent(208, Engine.Message);
            b.CloseElement();
            string detail = Engine.ErrorDetail;
            if (!string.IsNullOrEmpty(detail))
            {
                b.OpenElement(209, "pre"); b.AddAttribute(210, "class","errdetail");
                b.AddContent(211, detail);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            if (!hero) b.AddContent(212, RenderCtx(info));
            b.OpenElement(213, "div"); b.AddAttribute(214, "class","modelactions");
            b.OpenElement(215, "button"); b.AddAttribute(216, "class", "gx-btn"); b.AddAttribute(217, "onclick", EventCallback.Factory.Create(this, Engine.Restart));
            b.OpenComponent<Icon>(218); b.AddComponentParameter(219, "Name", "od-refresh"); b.AddComponentParameter(220, "Size", hero ? 20 : 16); b.CloseComponent();
            b.AddContent(221, "Try again");
            b.CloseElement();
            b.CloseElement();
            if (hero)
            {
                b.OpenElement(222, "div"); b.AddAttribute(223, "class","baseline");
                b.AddContent(224, RenderCtx(info));
                b.CloseElement();
            }
            return;
        }

        // Outside the hero, the context selector comes before the action buttons; in the hero, it
        // goes after them.
        if (!hero) b.AddContent(225, RenderCtx(info));
        b.OpenElement(226, "div"); b.AddAttribute(227, "class","modelactions");

        // The three branches are: this pack is running; another pack is running or loading, so
        // offer a switch; or nothing is running, so offer to start this pack.
        if (active && Engine.IsReady)
        {
            // Shown only when the saved context setting differs from what the engine was started
            // with. Applying it means a full engine restart.
            if (Engine.RequestedContext != Cfg.ContextFor(info))
            {
                b.OpenElement(228, "button"); b.AddAttribute(229, "class","gx-btn"); b.AddAttribute(230, "onclick", EventCallback.Factory.Create(this, Engine.Restart));
                // Integer division gives whole kilo-tokens, so for example 32768 is shown as 32k.
                b.AddAttribute(231, "title", "Restart the engine at " + (Engine.MaxContext / 1024) + "k context");
                b.OpenComponent<Icon>(232); b.AddComponentParameter(233, "Name", "od-refresh"); b.AddComponentParameter(234, "Size", 15); b.CloseComponent();
                b.AddContent(235, "Apply context window");
                b.CloseElement();
            }

            b.OpenElement(236, "button"); b.AddAttribute(237, "class","gx-btn ghost"); b.AddAttribute(238, "onclick", EventCallback.Factory.Create(this, Engine.Unload)); b.AddAttribute(239, "title", "Free the GPU's memory");
            b.OpenComponent<Icon>(240); b.AddComponentParameter(241, "Name", "od-unplug"); b.AddComponentParameter(242, "Size", 15); b.CloseComponent();
            b.AddContent(243, "Take off missiles");
            b.CloseElement();
            b.OpenElement(245, "button"); b.AddAttribute(246, "class", "gx-btn"); b.AddAttribute(247, "onclick", EventCallback.Factory.Create(this, () => Ui.Go(AppPage.Chat)));
            b.OpenComponent<Icon>(248); b.AddComponentParameter(249, "Name", "od-chat"); b.AddComponentParameter(250, "Size", hero ? 20 : 16); b.CloseComponent();
            b.AddContent(251, "Open chat");
            b.CloseElement();
        }
        else if (Engine.IsReady || Engine.IsBusyLoading)
        {
            // The title names the engine's current model, which in this branch is a different pack
            // from the one on this card.
            b.OpenElement(252, "button"); b.AddAttribute(253, "class", "gx-btn"); b.AddAttribute(254, "onclick", EventCallback.Factory.Create(this, () => SwitchTo(pack)));
            b.AddAttribute(255, "title", "Summon the " + Engine.Model.Name + " brain to take over this tab");
            b.OpenComponent<Icon>(256); b.AddComponentParameter(257, "Name", "od-refresh"); b.AddComponentParameter(258, "Size", hero ? 20 : 16); b.CloseComponent();
            b.AddContent(259, "Summon turret");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(260, "button"); b.AddAttribute(261, "class", "gx-btn"); b.AddAttribute(262, "onclick", EventCallback.Factory.Create(this, () => SwitchTo(pack)));
            b.AddAttribute(263, "title", "Power up this brain — lock on");
            b.OpenComponent<Icon>(264); b.AddComponentParameter(265, "Name", "od-turret"); b.AddComponentParameter(266, "Size", hero ? 20 : 16); b.CloseComponent();
            b.AddContent(267, hero ? "Power up" : "Spin up (default)");
            b.CloseElement();
        }

        b.CloseElement();  // the status/actions row

        // Only the hero gets the baseline row, because non-hero cards already placed the selector
        // above the actions.
        if (hero)
        {
            b.OpenElement(268, "div"); b.AddAttribute(269, "class","baseline");
            b.AddContent(270, RenderCtx(info));
            b.CloseElement();
        }
    };

    // Fragment for one model's CONTEXT SELECTOR
    private RenderFragment RenderCtx(ModelInfo info) => b =>
    {
        // Builds the selector for one model. Each change is saved through the settings service,
        // and a restart is offered elsewhere once that differs from the running engine.
        b.OpenElement(271, "label"); b.AddAttribute(272, "class","baseselect ctxselect");
        b.AddAttribute(273, "title", info.ContextOnDemand
            ? "The window grows on demand up to the size you pick here"
            : "Preset windows are only options per model; unset follows config/EngineHost default (1024 quality tier, 512 speed tier)");
        b.AddMarkupContent(274, "<span>Context window</span>");
        // The select's value is read from settings on every render, so after a change the next
        // render shows the saved value rather than any local state.
        b.OpenElement(275, "select"); b.AddAttribute(276, "class","modelctl"); b.AddAttribute(277, "value", Cfg.ContextFor(info));
        // Option values are the integers in info.Contexts, which is why the raw value is parsed
        // straight into an int.
        b.AddAttribute(278, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Cfg.SetContext(info, int.Parse(e.Value!.ToString()!))));
        // Each option shows its size in whole kilo-tokens, the estimated VRAM for that context,
        // and a marker on the model's default.
        foreach (int c in info.Contexts) { b.OpenElement(279, "option"); b.AddAttribute(280, "value", c); b.AddContent(281, (c / 1024)); b.AddMarkupContent(282, "k "); b.AddContent(283, (info.ContextOnDemand ? "tokens max (grows on demand)" : "")); b.AddMarkupContent(284,"  ·  ~");
            b.AddContent(285, info.EstVramGb(c).ToString("0.0")); b.AddContent(286, " GB"); b.AddContent(287, (c == info.DefaultContext ? " — previously benched" : "")); b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        // Warns only for on-demand models whose own pack is loaded and ready, and only when the
        // engine came up with less context than was requested. RenderModelPack may return null,
        // which IsLoaded handles.
        if (info.ContextOnDemand && IsLoaded(RenderModelPack(info)) && Engine.IsReady && Engine.MaxContext < Engine.RequestedContext)
        {
            // If the running engine came up smaller than the selection, say so.
            b.OpenElement(288, "span"); b.AddAttribute(289, "class","ctxwarn"); b.AddAttribute(290, "title", "The running engine came up with a smaller window than selected");
            b.AddContent(291, (Engine.MaxContext / 1024));
            b.AddContent(292, "k loaded (your selection is a ceiling, not always the lean default). Press Restart to apply a smaller window — the chat seal needs >= 2048.");
            b.CloseElement();
        }
    };

    /// <summary>
    /// Looks up the pack by model id, so RenderCtx can check the loaded state without being passed
    /// the pack.
    /// </summary>
    private ModelPack? RenderModelPack(ModelInfo info) => Models.Get(info.Id);

    /// <summary>
    /// Detaches the same handlers attached in OnInitialized. Without this, the services would keep
    /// this component reachable and keep asking a removed page to re-render.
    /// </summary>
    public void Dispose()
    {
        Engine.Changed   -= OnEngineChanged;
        Models.Changed   -= OnModelsChanged;
        Cfg.Changed      -= OnModelsChanged;
        Gpu.Changed      -= OnModelsChanged;
    }
}
