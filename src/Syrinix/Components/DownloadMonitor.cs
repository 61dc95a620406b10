/*
 * Shows live progress for the model download queue as a hand-built Blazor render tree, and
 * re-renders whenever the downloader or the model manager raises Changed. OnInitialized subscribes
 * to those events and Dispose unsubscribes. BuildRenderTree has two exclusive branches. If the
 * queue is non-empty, it draws a header with pause or resume, overall progress, six stat cards, an
 * SVG speed sparkline from Dl.History, and one row per queued pack. Otherwise, if some models are
 * absent and not queued, it offers to enqueue them; if neither holds, it renders nothing. The only
 * mutable state in the component is _hover, set by sparkline mouse callbacks and read on the next
 * render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syrinix.Services;
using UiText = Assets.UiText;

namespace Syrinix.Components;

// In-app view of the model download: overall + per-file progress, live speed/ETA/elapsed,
// pause/resume, per-file retry/remove, and a speed-history sparkline.
public class DownloadMonitor : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services: Cfg supplies the model folder shown in the UI, Models lists every pack
    /// and its presence, and Dl owns the queue, progress counters, speed history and pause, resume,
    /// retry and remove actions.
    /// </summary>
    [Inject] SettingsService Cfg { get; set; } = null!;
    [Inject] ModelManager Models { get; set; } = null!;
    [Inject] ModelDownloader Dl { get; set; } = null!;

    /// <summary>
    /// Subscribes once per component instance; Dispose removes the same handler, so each
    /// subscription is paired with one removal.
    /// </summary>
    protected override void OnInitialized()
    {
        Dl.Changed += OnDlChange;
        Models.Changed += OnDlChange;          // model added/removed → refresh the queued list
    }
    /// <summary>
    /// StateHasChanged must run on the renderer's dispatcher, so the re-render goes through
    /// InvokeAsync even when the event is raised outside it.
    /// </summary>
    void OnDlChange() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// All sparkline geometry is computed in this fixed coordinate space, 600 wide by 110 high, and
    /// the SVG scales it to its rendered size.
    /// </summary>
    const int SparkW = 600, SparkH = 110;
    int? _hover;                               // hovered sparkline sample index

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot, which SVG coordinate and path syntax
    /// require no matter the user's locale.
    /// </summary>
    static string Num(double v) => v.ToString(UiText.Uw(), CultureInfo.InvariantCulture);
    /// <summary>
    /// Shows bytes per second as MB/s with one decimal below 100 MB/s and none above. For example,
    /// 2.5e7 gives "25.0" and 1.5e8 gives "150".
    /// </summary>
    static string Rate(double b) => (b / 1e6).ToString(b >= 1e8 ? "0" : "0.0");   // MB/s
    /// <summary>
    /// Switches to GB at 1e9 bytes. For example, 1.5e9 gives "1.50 GB" and 3e8 gives "300 MB". Both
    /// use decimal units, not binary ones.
    /// </summary>
    static string GB(long b) => b >= 1e9 ? (b / 1e9).ToString("0.00") + " GB" : (b / 1e6).ToString("0") + " MB";
    /// <summary>
    /// A non-positive total yields a dash instead of dividing by zero. For example, d=250 and
    /// t=1000 give "25%".
    /// </summary>
    static string Pct(long d, long t) => t <= 0 ? "—" : (100.0 * d / t).ToString("0") + "%";
    /// <summary>
    /// Rounds to whole seconds, then picks the largest unit. For example, 0.4 gives "under 1s", 42
    /// gives "42s", 125 gives "2m 05s" and 3725 gives "1h 2m". Math.Round rounds halves to even, so
    /// 59.5 becomes 60 and shows "1m 00s".
    /// </summary>
    static string Dur(double s)
    {
        if (s < 1) return "under 1s";
        var ts = TimeSpan.FromSeconds(Math.Round(s));
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds:00}s";
        return ts.Seconds + "s";
    }
    /// <summary>
    /// Shows only the time when the finish falls on today's local date, and otherwise adds day and
    /// month name. Both are formatted with the current culture.
    /// </summary>
    static string FinishStr(DateTime d) => d.Date == DateTime.Today ? d.ToString("HH:mm") : d.ToString("dd MMM HH:mm");

    /// <summary>
    /// Rounds the peak speed up to 1, 2, 5 or 10 times its power of ten, so the axis label is a
    /// round figure. For example, m=3.4e7 gives p=1e7 and returns 5e7. An empty or all-zero history
    /// gives 1e7, which Rate shows as "10.0".
    /// </summary>
    static double NiceMax(double m)
    {
        if (m <= 0) return 10_000_000;
        double p = Math.Pow(10, Math.Floor(Math.Log10(m)));
        foreach (var n in new[] { 1.0, 2, 5, 10 }) if (m <= n * p) return n * p;
        return 10 * p;
    }
    /// <summary>
    /// Spreads samples evenly so the first sits at x=0 and the last at SparkW. For example, n=5 and
    /// i=2 give 300. A single sample sits at 0.
    /// </summary>
    static double X(int i, int n) => n > 1 ? SparkW * (double)i / (n - 1) : 0;
    /// <summary>
    /// Inverts the axis, because SVG y grows downward, and clamps values above max. For example,
    /// v=0 gives 110 and v=max gives 4, which leaves a 4-unit top margin.
    /// </summary>
    static double Y(double v, double max) => SparkH - Math.Min(1, v / max) * (SparkH - 4);

    // straight-segment polyline through every sample, inside the viewBox
    static string Points(IReadOnlyList<double> h, double max) =>
        "M" + string.Join("L", h.Select((v, i) => Num(X(i, h.Count)) + "," + Num(Y(v, max))));
    /// <summary>
    /// Closes the line into a fill by going down to the bottom-right corner, across to the
    /// bottom-left and back to the start. This relies on X putting the first sample at 0 and the
    /// last at SparkW.
    /// </summary>
    static string Area(IReadOnlyList<double> h, double max) => Points(h, max) + $"L{SparkW},{SparkH}L0,{SparkH}Z";

    /// <summary>
    /// Precedence is error, then verifying, then downloading. Any other pack reads "Queued", paused
    /// or not.
    /// </summary>
    string FileStatus(ModelPack p) =>
        p.DownloadError != null ? "Error" : p.Verifying ? "Verifying" : p.Downloading ? "Downloading" :
        Dl.Paused ? "Queued" : "Queued";

    /// <summary>
    /// Without this, the services keep a reference to the component after it leaves the page and
    /// keep requesting renders for it.
    /// </summary>
    public void Dispose() { Dl.Changed -= OnDlChange; Models.Changed -= OnDlChange; }

    /// <summary>
    /// Sequence numbers are fixed per source position. Numbers inside loops repeat on each
    /// iteration, which Blazor's diff accepts as the same source location.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var queue = Dl.Queue;
        // Packs that are absent on disk and not already queued. They feed both the "download the
        // rest" button in the queue view and the standalone prompt below.
        var missing = Models.All.Where(p => !p.Present && !queue.Contains(p)).ToList();

        // Everything in this branch ends with the return below, so the standalone missing-models
        // prompt only appears when nothing is queued.
        if (queue.Count > 0)
        {
            var cur = Dl.Current;
            builder.OpenElement(0, UiText.cQ());
            builder.AddAttribute(1, UiText.br(), UiText.uC());

            // header: title, connections, folder, actions
            builder.OpenElement(2, UiText.bR());
            builder.AddAttribute(3, UiText.br(), UiText.uc());
            builder.OpenElement(4, UiText.bR());
            builder.AddAttribute(5, UiText.bX(), UiText.Dz());
            builder.OpenElement(6, UiText.uD());
            // Title priority is paused, then verifying the current pack, then the default text.
            builder.AddContent(7, Dl.Paused ? UiText.uE() : cur?.Verifying == true ? UiText.ud() : UiText.CC());
            builder.CloseElement();
            builder.AddMarkupContent(8, UiText.bz());
            builder.OpenElement(9, UiText.bR());
            builder.AddAttribute(10, UiText.br(), UiText.df());
            builder.AddMarkupContent(11, UiText.ue());
            // No current pack, or zero active connections, shows a fallback instead of a count.
            builder.AddContent(12, cur == null || cur.ActiveConnections <= 0
                ? UiText.Bp()
                : $"{cur.ActiveConnections}{UiText.uF()}");
            builder.AddContent(13, UiText.uf());
            builder.OpenElement(14, UiText.bw());
            builder.AddAttribute(15, UiText.br(), UiText.MD());
            builder.AddContent(16, Cfg.ModelFolder);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Even while a queue runs, packs that are still missing get a button to enqueue them
            // all, labelled with their combined missing size.
            if (missing.Count > 0)
            {
                builder.OpenElement(17, UiText.bt());
                builder.AddAttribute(18, UiText.br(), UiText.DB());
                builder.AddAttribute(19, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.EnqueueAll()));
                builder.OpenComponent<Icon>(20);
                builder.AddComponentParameter(21, UiText.bY(), UiText.EB());
                builder.AddComponentParameter(22, UiText.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(23, UiText.uG());
                builder.AddContent(24, GB(missing.Sum(p => p.MissingBytes())));
                builder.AddContent(25, UiText.CH());
                builder.CloseElement();
            }

            // Resume is offered whenever the downloader is paused or not active; only a running,
            // unpaused download shows Pause.
            if (Dl.Paused || !Dl.Active)
            {
                builder.OpenElement(26, UiText.bt());
                builder.AddAttribute(27, UiText.br(), UiText.gj());
                builder.AddAttribute(28, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.Resume()));
                builder.OpenComponent<Icon>(29);
                builder.AddComponentParameter(30, UiText.bY(), UiText.HK());
                builder.AddComponentParameter(31, UiText.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(32, UiText.DD());
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(33, UiText.bt());
                builder.AddAttribute(34, UiText.br(), UiText.DB());
                builder.AddAttribute(35, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.Pause()));
                builder.OpenComponent<Icon>(36);
                builder.AddComponentParameter(37, UiText.bY(), UiText.HR());
                builder.AddComponentParameter(38, UiText.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(39, UiText.ug());
                builder.CloseElement();
            }
            builder.CloseElement();

            // overall progress
            builder.AddMarkupContent(40, UiText.cP());
            builder.OpenElement(41, UiText.bR());
            builder.AddAttribute(42, UiText.br(), UiText.uH());
            builder.OpenElement(43, UiText.bR());
            builder.AddAttribute(44, UiText.br(), UiText.uh());
            // Overall fraction shown as a percent, formatted by a UiText pattern with the current
            // culture.
            builder.AddContent(45, (Dl.Fraction * 100).ToString(UiText.Cc()));
            builder.AddMarkupContent(46, UiText.nX());
            builder.CloseElement();
            builder.AddMarkupContent(47, UiText.Cd());
            builder.OpenElement(48, UiText.bR());
            builder.AddAttribute(49, UiText.bX(), UiText.Dz());
            builder.OpenElement(50, UiText.bR());
            builder.AddAttribute(51, UiText.br(), UiText.uI());
            builder.OpenElement(52, UiText.bR());
            // The progress width uses the same fraction but invariant culture, so the number
            // inside the attribute never takes a locale-specific decimal comma.
            builder.AddAttribute(53, UiText.bX(),
                UiText.fA() + (Dl.Fraction * 100).ToString(UiText.eg(), CultureInfo.InvariantCulture) + UiText.CD());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, UiText.bz());
            builder.OpenElement(55, UiText.bR());
            builder.AddAttribute(56, UiText.br(), UiText.ui());
            builder.OpenElement(57, UiText.bw());
            builder.OpenElement(58, UiText.cy());
            builder.AddContent(59, GB(Dl.DoneBytes));
            builder.CloseElement();
            builder.AddContent(60, UiText.hl());
            builder.AddContent(61, GB(Dl.TotalBytes));
            builder.CloseElement();
            // The current-file line appears only while a file is in progress. It shows
            // verification progress while verifying and download progress otherwise, both against
            // the file's size.
            var file = cur?.CurrentFile;
            if (file != null)
            {
                builder.AddMarkupContent(62, UiText.uJ());
                builder.OpenElement(63, UiText.bw());
                builder.AddAttribute(64, UiText.br(), UiText.uj());
                builder.AddContent(65, cur!.Verifying
                    ? UiText.uK() + file.Display + UiText.bJ() + Pct(cur.VerifyDone, file.Size)
                    : file.Display + UiText.bJ() + Pct(cur.CurrentFileDone, file.Size));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // stats: speed, average, peak, ETA, finish, elapsed
            builder.AddMarkupContent(66, UiText.cP());
            builder.OpenElement(67, UiText.bR());
            builder.AddAttribute(68, UiText.br(), UiText.uk());

            builder.OpenElement(69, UiText.bR());
            builder.AddAttribute(70, UiText.br(), UiText.uL());
            builder.AddMarkupContent(71, UiText.ul());
            builder.OpenElement(72, UiText.bR());
            builder.AddAttribute(73, UiText.br(), UiText.Fy());
            builder.AddContent(74, Rate(Dl.Speed));
            builder.AddMarkupContent(75, UiText.uM());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(76, UiText.Cd());

            builder.OpenElement(77, UiText.bR());
            builder.AddAttribute(78, UiText.br(), UiText.uL());
            builder.AddMarkupContent(79, UiText.um());
            builder.OpenElement(80, UiText.bR());
            builder.AddAttribute(81, UiText.br(), UiText.Fy());
            builder.AddContent(82, Rate(Dl.AverageSpeed));
            builder.AddMarkupContent(83, UiText.uM());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, UiText.Cd());

            builder.OpenElement(85, UiText.bR());
            builder.AddAttribute(86, UiText.br(), UiText.uL());
            builder.AddMarkupContent(87, UiText.uN());
            builder.OpenElement(88, UiText.bR());
            builder.AddAttribute(89, UiText.br(), UiText.Fy());
            builder.AddContent(90, Rate(Dl.PeakSpeed));
            builder.AddMarkupContent(91, UiText.uM());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(92, UiText.Cd());

            builder.OpenElement(93, UiText.bR());
            builder.AddAttribute(94, UiText.br(), UiText.un());
            builder.AddMarkupContent(95, UiText.uO());
            builder.OpenElement(96, UiText.bR());
            builder.AddAttribute(97, UiText.br(), UiText.Fy());
            // ETA is replaced by fixed text while paused, and by another fallback when the
            // downloader has no estimate (EtaSeconds is null).
            builder.AddContent(98, Dl.Paused ? UiText.Cb() : Dl.EtaSeconds is double eta ? Dur(eta) : UiText.uo());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, UiText.Cd());

            builder.OpenElement(100, UiText.bR());
            builder.AddAttribute(101, UiText.br(), UiText.uL());
            builder.AddMarkupContent(102, UiText.uP());
            builder.OpenElement(103, UiText.bR());
            builder.AddAttribute(104, UiText.br(), UiText.Fy());
            // The finish time is shown only when running and an estimate exists; paused or unknown
            // falls back to the same text.
            builder.AddContent(105, !Dl.Paused && Dl.FinishAt is DateTime finish ? FinishStr(finish) : UiText.io());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, UiText.Cd());

            builder.OpenElement(107, UiText.bR());
            builder.AddAttribute(108, UiText.br(), UiText.uL());
            builder.AddMarkupContent(109, UiText.up());
            builder.OpenElement(110, UiText.bR());
            builder.AddAttribute(111, UiText.br(), UiText.Fy());
            builder.AddContent(112, Dur(Dl.Elapsed.TotalSeconds));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // speed-history sparkline
            var hist = Dl.History;
            // DefaultIfEmpty(0) stops Max from throwing on an empty history; NiceMax then turns 0
            // into the default 1e7 scale.
            var max = NiceMax(hist.DefaultIfEmpty(0d).Max());
            builder.OpenElement(113, UiText.bR());
            builder.AddAttribute(114, UiText.br(), UiText.uQ());
            builder.OpenElement(115, UiText.bR());
            builder.AddAttribute(116, UiText.br(), UiText.uq());
            builder.AddMarkupContent(117, UiText.uR());
            builder.OpenElement(118, UiText.bw());
            builder.AddAttribute(119, UiText.br(), UiText.da());
            builder.AddContent(120, Rate(max));
            builder.AddContent(121, UiText.Nb());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(122, UiText.Cd());

            builder.OpenElement(123, UiText.Ku());
            builder.AddAttribute(124, UiText.Kv(), UiText.ur() + SparkW.ToString() + UiText.bJ() + SparkH.ToString());
            builder.AddAttribute(125, UiText.uS(), UiText.ka());
            builder.AddAttribute(126, UiText.lp(), UiText.jX());
            builder.AddAttribute(127, UiText.Qn(), UiText.us());
            builder.AddAttribute(128, UiText.uT(), EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hover = null; }));
            // Three horizontal gridlines at a quarter, half and three quarters of the height:
            // y=82.5, 55 and 27.5.
            for (int r = 1; r <= 3; r++)
            {
                builder.OpenElement(129, UiText.ut());
                builder.AddAttribute(130, UiText.br(), UiText.uU());
                builder.AddAttribute(131, UiText.uu(), UiText.Cc());
                builder.AddAttribute(132, UiText.uV(), SparkW);
                builder.AddAttribute(133, UiText.uv(), Num(SparkH - SparkH * r / 4d));
                builder.AddAttribute(134, UiText.uW(), Num(SparkH - SparkH * r / 4d));
                builder.CloseElement();
            }
            // A path needs at least two points; with zero or one sample, only the gridlines and
            // hit areas are drawn.
            if (hist.Count > 1)
            {
                builder.OpenElement(135, UiText.Ud());
                builder.AddAttribute(136, UiText.br(), UiText.uw());
                builder.AddAttribute(137, UiText.fR(), Area(hist, max));
                builder.CloseElement();
                builder.AddMarkupContent(138, UiText.cf());
                builder.OpenElement(139, UiText.Ud());
                builder.AddAttribute(140, UiText.br(), UiText.uX());
                builder.AddAttribute(141, UiText.fR(), Points(hist, max));
                builder.CloseElement();
            }
            // The hover index was stored during an earlier render, so it is range-checked against
            // the current history before it is used to index.
            if (_hover is int hi && hi < hist.Count)
            {
                // The vertical hover line and the marker share the sample's x, and the marker's y
                // comes from the same Y mapping as the plotted line.
                var hx = X(hi, hist.Count);
                builder.OpenElement(142, UiText.ut());
                builder.AddAttribute(143, UiText.br(), UiText.ux());
                builder.AddAttribute(144, UiText.uu(), Num(hx));
                builder.AddAttribute(145, UiText.uV(), Num(hx));
                builder.AddAttribute(146, UiText.uv(), UiText.Cc());
                builder.AddAttribute(147, UiText.uW(), SparkH);
                builder.CloseElement();
                builder.AddMarkupContent(148, UiText.cf());
                builder.OpenElement(149, UiText.KX());
                builder.AddAttribute(150, UiText.br(), UiText.uY());
                builder.AddAttribute(151, UiText.Kx(), Num(hx));
                builder.AddAttribute(152, UiText.Ky(), Num(Y(hist[hi], max)));
                builder.AddAttribute(153, UiText.KZ(), UiText.dj());
                builder.CloseElement();
            }
            // One invisible hit rectangle per sample, as wide as the spacing between samples and
            // centred on it. For example, n=5 gives w=150, and sample 2 spans x 225 to 375. The
            // first and last rectangles reach half a width outside the viewBox.
            for (int i = 0; i < hist.Count; i++)
            {
                // A for-loop variable is shared across iterations, so capturing i directly would
                // leave every handler reading hist.Count. The per-iteration copy pins each handler
                // to its own sample.
                var index = i;
                // Math.Max guards the single-sample case. With n=1 the width is the full 600 and
                // the rectangle starts at -300.
                var w = (double)SparkW / Math.Max(1, hist.Count - 1);
                builder.OpenElement(154, UiText.uy());
                builder.AddAttribute(155, UiText.br(), UiText.uZ());
                builder.AddAttribute(156, UiText.em(), Num(X(i, hist.Count) - w / 2));
                builder.AddAttribute(157, UiText.uz(), UiText.Cc());
                builder.AddAttribute(158, UiText.VA(), Num(w));
                builder.AddAttribute(159, UiText.Va(), SparkH);
                builder.AddAttribute(160, UiText.VB(), EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hover = index; }));
                builder.CloseElement();
            }
            builder.CloseElement();

            // Tooltip for the hovered sample, placed by percent of width. For example, k=2 of n=5
            // gives 50.
            if (_hover is int k && k < hist.Count)
            {
                builder.OpenElement(161, UiText.bR());
                builder.AddAttribute(162, UiText.br(), UiText.Vb());
                builder.AddAttribute(163, UiText.bX(), UiText.jb() + Num(100d * k / Math.Max(1, hist.Count - 1)) + UiText.CD());
                builder.OpenElement(164, UiText.cy());
                builder.AddContent(165, Rate(hist[k]));
                builder.AddContent(166, UiText.Nb());
                builder.CloseElement();
                builder.OpenElement(167, UiText.bw());
                // Counts samples back from the newest. The last sample gives 0 and uses its own
                // label instead of a number.
                var ago = hist.Count - 1 - k;
                builder.AddContent(168, ago != 0 ? $"{ago}{UiText.VC()}" : UiText.Vc());
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // per-file rows
            builder.AddMarkupContent(169, UiText.cP());
            builder.OpenElement(170, UiText.bR());
            builder.AddAttribute(171, UiText.br(), UiText.VD());
            // foreach gives a fresh pack variable per iteration, so the Retry and Remove lambdas
            // each capture their own pack without a manual copy.
            foreach (var pack in queue)
            {
                // Per-pack progress is clamped to at most 1 and falls back to 0 when the pack's
                // download size is zero or unknown.
                var frac = pack.DownloadBytes > 0 ? Math.Min(1, (double)pack.DownloadedBytes / pack.DownloadBytes) : 0;
                builder.OpenElement(172, UiText.bR());
                builder.AddAttribute(173, UiText.br(), UiText.Vd());
                builder.OpenElement(174, UiText.bR());
                builder.AddAttribute(175, UiText.br(), UiText.VE());
                builder.OpenElement(176, UiText.cy());
                builder.AddContent(177, pack.Info.Name);
                builder.CloseElement();
                builder.AddMarkupContent(178, UiText.Dd());
                builder.OpenElement(179, UiText.bw());
                // The status class follows error, then downloading, then a fallback. Verifying
                // does not get its own class here, though FileStatus gives it its own text.
                builder.AddAttribute(180, UiText.br(), UiText.Gk() +
                    (pack.DownloadError != null ? UiText.cD() : pack.Downloading ? UiText.Og() : UiText.Bp()));
                builder.AddMarkupContent(181, UiText.fE());
                builder.AddContent(182, FileStatus(pack));
                builder.CloseElement();
                builder.AddMarkupContent(183, UiText.Jw());
                builder.OpenElement(184, UiText.bw());
                builder.AddAttribute(185, UiText.br(), UiText.Dp());
                builder.AddContent(186, GB(pack.DownloadedBytes));
                builder.AddContent(187, UiText.FZ());
                builder.AddContent(188, GB(pack.DownloadBytes));
                builder.CloseElement();
                // Retry is offered only on a pack with an error; the remove button after it is
                // present on every row.
                if (pack.DownloadError != null)
                {
                    builder.OpenElement(189, UiText.bt());
                    builder.AddAttribute(190, UiText.br(), UiText.DB());
                    builder.AddAttribute(191, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.Retry(pack)));
                    builder.OpenComponent<Icon>(192);
                    builder.AddComponentParameter(193, UiText.bY(), UiText.eR());
                    builder.AddComponentParameter(194, UiText.bZ(), 14);
                    builder.CloseComponent();
                    builder.AddContent(195, UiText.Jx());
                    builder.CloseElement();
                }
                builder.OpenElement(196, UiText.bt());
                builder.AddAttribute(197, UiText.br(), UiText.dD());
                builder.AddAttribute(198, UiText.bv(), UiText.Ve());
                builder.AddAttribute(199, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.Remove(pack)));
                builder.OpenComponent<Icon>(200);
                builder.AddComponentParameter(201, UiText.bY(), UiText.em());
                builder.AddComponentParameter(202, UiText.bZ(), 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(203, UiText.cf());
                builder.OpenElement(204, UiText.bR());
                builder.AddAttribute(205, UiText.br(), UiText.Fz());
                builder.OpenElement(206, UiText.bR());
                builder.AddAttribute(207, UiText.bX(),
                    UiText.fA() + (frac * 100).ToString(UiText.eg(), CultureInfo.InvariantCulture) + UiText.CD());
                builder.CloseElement();
                builder.CloseElement();
                // The pattern match both tests for an error and binds its text for display under
                // the bar.
                if (pack.DownloadError is string err)
                {
                    builder.OpenElement(208, UiText.bR());
                    builder.AddAttribute(209, UiText.br(), UiText.dA());
                    builder.AddAttribute(210, UiText.bX(), UiText.ov());
                    builder.AddContent(211, err);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            // Returning here keeps the queue view and the standalone missing-models prompt
            // mutually exclusive.
            return;
        }

        // Reached only with an empty queue. If no models are missing either, the component renders
        // nothing.
        if (missing.Count > 0)
        {
            // nothing queued, but some models are missing: offer to download them
            builder.OpenElement(212, UiText.cQ());
            builder.AddAttribute(213, UiText.br(), UiText.VF());
            builder.OpenElement(214, UiText.bR());
            builder.AddAttribute(215, UiText.br(), UiText.uc());
            builder.OpenComponent<Icon>(216);
            builder.AddComponentParameter(217, UiText.bY(), UiText.HK());
            builder.AddComponentParameter(218, UiText.bZ(), 20);
            builder.CloseComponent();
            builder.AddMarkupContent(219, UiText.Cd());
            builder.OpenElement(220, UiText.bR());
            builder.AddAttribute(221, UiText.bX(), UiText.Dz());
            builder.OpenElement(222, UiText.uD());
            builder.AddContent(223, missing.Count);
            builder.AddContent(224, UiText.Vf());
            // Picks the singular or plural wording from the count: exactly 1 uses one string, and
            // any other count uses the other.
            builder.AddContent(225, missing.Count == 1 ? UiText.Bp() : UiText.Gt());
            builder.AddContent(226, UiText.VG());
            builder.CloseElement();
            builder.AddMarkupContent(227, UiText.bz());
            builder.OpenElement(228, UiText.bR());
            builder.AddAttribute(229, UiText.br(), UiText.df());
            // Lists every missing pack by name, followed by their combined missing size and the
            // folder they will be written to.
            builder.AddContent(230, string.Join(UiText.lF(), missing.Select(p => p.Info.Name)));
            builder.AddMarkupContent(231, UiText.eG());
            builder.AddContent(232, GB(missing.Sum(p => p.MissingBytes())));
            builder.AddContent(233, UiText.Vg());
            builder.OpenElement(234, UiText.bw());
            builder.AddAttribute(235, UiText.br(), UiText.MD());
            builder.AddContent(236, Cfg.ModelFolder);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(237, UiText.Cd());
            builder.OpenElement(238, UiText.bt());
            builder.AddAttribute(239, UiText.br(), UiText.et());
            // Same action as the smaller button in the queue header: enqueue all missing packs.
            // Once the queue is non-empty, the next Changed event switches this component to the
            // queue view.
            builder.AddAttribute(240, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.EnqueueAll()));
            builder.OpenComponent<Icon>(241);
            builder.AddComponentParameter(242, UiText.bY(), UiText.HK());
            builder.AddComponentParameter(243, UiText.bZ(), 16);
            builder.CloseComponent();
            builder.AddContent(244, UiText.VH());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
