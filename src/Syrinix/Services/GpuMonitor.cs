/*
 * Samples one NVIDIA GPU once per second and warns when its free memory runs low. Each tick
 * resolves the selected card from settings when the cached choice is stale. It then reads the card
 * through a native handle or by parsing nvidia-smi CSV output, and publishes the result via
 * Current, Error and Changed. After a model loads, Watch adds a ten-second check with hysteresis
 * that raises LowMemory.
 */
using System.Diagnostics;
using System.Globalization;
using Copilot;

namespace Syrinix.Services;

/// <summary>某张 GPU 的展示数据快照。</summary>
public sealed record GpuInfo(string Name, string Driver, double MemUsedGb, double MemTotalGb,
    int TempC, double PowerW, double PowerLimitW, int UtilPct, int SmClockMhz, int MemClockMhz);

/// <summary>探测到的一张 NVIDIA 卡（用于多卡选择）。</summary>
public sealed record GpuDevice(int Index, string Uuid, string Name, double MemTotalGb, string Driver)
{
    /// <summary>本机只面向 RTX 5090（32GB）；其它型号也显示但标"不支持"，但不强杀。</summary>
    public bool Supported => Name.Contains("5090", StringComparison.OrdinalIgnoreCase)
                             && MemTotalGb >= 31;
}

/// <summary>
/// 每秒采样一次当前选中 GPU 的显存/温度/功耗（NVML 句柄优先，否则退回 nvidia-smi）。
/// 只读探测，从不操作显存。永远不连外网。
/// </summary>
public sealed class GpuMonitor : IDisposable
{
    private readonly SettingsService cfg;
    private readonly System.Threading.Timer timer;
    public GpuInfo? Current { get; private set; }
    public string? Error { get; private set; }
    public event Action? Changed;

    public GpuMonitor(SettingsService cfg)
    {
        this.cfg = cfg;
        // Clearing the cache time makes the next tick re-resolve the card and its handle, so a new
        // GPU choice applies within about a second.
        cfg.Changed += () => devicesAt = default;
        timer = new System.Threading.Timer(_ => Tick(), null, 0, 1000);
    }

    private void Tick()
    {
        // Skips this tick while the previous one, such as a slow nvidia-smi call, is still
        // running.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            // Resolves on the first tick, after a settings change, or every 30 seconds while no
            // sample has ever succeeded, since Current is never cleared.
            if (devicesAt == default || (Current == null && DateTime.UtcNow - devicesAt > TimeSpan.FromSeconds(30)))
            {
                devicesAt = DateTime.UtcNow;
                deviceId = Selected(cfg)?.Uuid;
                hNvml = NativeGpuMonitor.FindHandle(deviceId);
            }
            // 句柄开不出来时都退回 nvidia-smi
            GpuInfo? info;
            // Without a handle, nvidia-smi runs on the first fallback tick and every third tick
            // after it.
            if (hNvml != System.IntPtr.Zero) info = NativeGpuMonitor.GetGpuInfo(hNvml);
            else if (nvmlTick++ % 3 != 0) return;    // 退回 smi 时每 3 次才查一次
            else info = Query(deviceId);
            // A failure keeps the last good snapshot; Error is set and Changed raised only on the
            // first failure, so later failures cause no redraw.
            if (info != null) { Current = info; Error = null; }
            else if (Error == null) Error = L.T("gpu.smi.fail");
            else return;                              // 没新数据就别重绘仪表盘
            Changed?.Invoke();
        }
        catch { /* 探测失败保留上一次数据 */ }
        finally { Interlocked.Exchange(ref busy, 0); }
    }

    public static GpuInfo? Query(string? uuid = null)
    {
        // 拉名称/显存/温度/功耗/限额/频率/利用率；-i UUID 时只看这张卡
        string q = "-i " + (uuid is { Length: > 0 } ? uuid : "0");
        var line = Run($"{q} --query-gpu=name,driver_version,memory.used,memory.total,temperature.gpu,power.draw,power.limit,utilization.gpu,clocks.sm,clocks.mem --format=csv,noheader,nounits")
            .FirstOrDefault();
        if (line is null) return null;
        var p = line.Split(',').Select(s => s.Trim()).ToArray();
        if (p.Length < 10) return null;
        // MiB are divided into GB, e.g. 8192 used gives 8.0; any field N cannot parse becomes 0
        // instead of failing the sample.
        return new GpuInfo(p[0], p[1], N(p[2]) / 1024, N(p[3]) / 1024, (int)N(p[4]), N(p[5]), N(p[6]), (int)N(p[7]), (int)N(p[8]), (int)N(p[9]));
    }

    /// <summary>列出所有 GPU，按 nvidia-smi 输出顺序。</summary>
    public static IReadOnlyList<GpuDevice> List()
        => Run("--query-gpu=index,uuid,name,memory.total,driver_version --format=csv,noheader,nounits")
            .Select(l => l.Split(',').Select(s => s.Trim()).ToArray())
            .Where(p => p.Length >= 5)
            .Select(p => new GpuDevice((int)N(p[0]), p[1], p[2], N(p[3]) / 1024, p[4]))
            .ToList();

    /// <summary>当前选中的 GPU：设置里选的那张；没有就退到第一张可用的。</summary>
    public static GpuDevice? Selected(SettingsService cfg, IReadOnlyList<GpuDevice>? gpus = null)
    {
        gpus ??= List();
        // A configured UUID counts only if that card is supported; otherwise the first supported
        // card wins, or null when none is.
        return gpus.FirstOrDefault(g => g.Supported && g.Uuid == cfg.Value.GpuUuid) ?? gpus.FirstOrDefault(g => g.Supported);
    }

    private static double N(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    // 采样状态：设备缓存时间、选中卡的 UUID 和 NVML 句柄。只读驱动计数器，从不碰显存。
    private int busy;
    private DateTime devicesAt;
    private string? deviceId;
    private System.IntPtr hNvml = System.IntPtr.Zero;
    private int nvmlTick;

    private static List<string> Run(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi", args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            using var proc = Process.Start(psi)!;
            var lines = new List<string>();
            while (proc.StandardOutput.ReadLine() is { } ln) if (!string.IsNullOrWhiteSpace(ln)) lines.Add(ln);
            // Reads output to the end, then waits at most 3 seconds for exit; any exception, such
            // as nvidia-smi being absent, yields an empty list.
            proc.WaitForExit(3000);
            return lines;
        }
        catch { return new List<string>(); }
    }

    /// <summary>加载时显存临界线（GB）：低于 1.5 GB 余量视为无法流畅运行。</summary>
    public const double LowFreeGb = 1.5;
    /// <summary>恢复线（GB）：明显高于 LowFreeGb，避免显存在阈值附近时反复触发/恢复。</summary>
    public const double RecoveredFreeGb = 2.5;
    /// <summary>加载完成后显存余量太低时触发（传剩余 GB 数）。</summary>
    public event Action<double>? LowMemory;

    private System.Threading.Timer? memTimer;
    private bool lowMemFired;

    /// <summary>
    /// 模型加载成功后挂载：之后低频（10s）检查 **同一个** 选中的 GPU（优先用 Tick 每秒刷新的
    /// Current），模型仍驻留且余量 &lt; 1.5GB 时触发提示；一旦恢复才重置，允许下一次再次触发。
    /// 进程内只创建一个定时器。
    /// </summary>
    public void Watch(Func<bool> modelLoaded)
    {
        if (memTimer != null) return;
        memTimer = new System.Threading.Timer(_ =>
        {
            // Unloading the model rearms the warning so the next load can trigger it.
            if (!modelLoaded()) { lowMemFired = false; return; }
            double freeGb;
            var live = Current;
            // Prefers the per-second snapshot when its total is nonzero; otherwise asks nvidia-smi
            // for free MiB on the card Tick resolved, or on index 0.
            if (live is { MemTotalGb: > 0 }) freeGb = live.MemTotalGb - live.MemUsedGb;
            else
            {
                var line = Run("-i " + (deviceId is { Length: > 0 } ? deviceId : "0") + " --query-gpu=memory.free --format=csv,noheader,nounits")
                    .FirstOrDefault();
                if (line is null || !double.TryParse(line.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mib)) return;
                freeGb = mib / 1024.0;
            }
            // Hysteresis: 1.2 GB free fires once; 2.0 GB neither fires nor rearms; only 2.5 GB or
            // more rearms, so hovering near 1.5 GB warns once.
            if (freeGb < LowFreeGb && !lowMemFired)
            {
                lowMemFired = true;
                LowMemory?.Invoke(freeGb);
            }
            else if (freeGb >= RecoveredFreeGb)
                lowMemFired = false;
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    public void Dispose()
    {
        timer.Dispose();
        memTimer?.Dispose();
    }
}
