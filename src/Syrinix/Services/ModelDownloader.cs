using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Syrinix.Services;

/// <summary>
/// Installs model packs one after another: one background task walks the
/// queue front to back, downloads each pack, and once a pack is in place
/// loads or restarts the engine that needs it.
///
/// <para>
/// Speed is sampled once a second. The shown speed is the mean of the
/// last three samples, the remaining time uses a slowly smoothed rate,
/// and the last two minutes of samples are kept for a graph. A running
/// total, the average and the session's peak are kept for the panel that
/// shows them.
/// </para>
/// </summary>
public sealed class ModelDownloader : IDisposable
{
    /// Samples kept for <see cref="History"/> (two minutes).
    private const int Window = 120;
    /// Assumed verification throughput in bytes per second, for the
    /// remaining-time estimate.
    private const double VerifyRate = 1.2e9;

    /// All known models.
    private readonly ModelManager _models;
    private readonly SettingsService _cfg;
    private readonly EngineHost _engine;
    private readonly UiState _ui;

    private readonly List<ModelPack> _queue = new();
    /// Per-second download samples, oldest first.
    private readonly LinkedList<double> _speeds = new();
    private readonly object _lock = new();
    private readonly System.Threading.Timer _sampler;
    /// Driver task for the current queue, null when idle.
    private Task? _task;
    /// Pack sampled last, to restart the byte count when it changes.
    private ModelPack? _current;
    /// Slowly smoothed download rate the remaining-time estimate uses.
    private double _avgRate;
    /// Downloaded bytes at the previous sample, -1 when there is none.
    private long _lastBytes = -1;
    /// Count of Start calls, so a driver can tell a resume happened during its download.
    private int _starts;

    /// <summary>
    /// This is raised from the timer thread and the queue task and is not marshalled here, so UI
    /// subscribers must switch to their own thread.
    /// </summary>
    public event Action? Changed;

    public ModelDownloader(ModelManager models, SettingsService cfg,
                           EngineHost engine, UiState ui)
    {
        _models = models;
        _cfg = cfg;
        _engine = engine;
        _ui = ui;
        ui.DownloadRequested += Enqueue;
        // The first sample comes one second after construction, then one every second, even when
        // idle. Sample returns early when nothing downloads.
        _sampler = new(Tick, null, 1000, 1000);
    }

    public IReadOnlyList<ModelPack> Queue
    {
        get
        {
            lock (_lock)
                return _queue.ToList();
        }
    }

    public ModelPack? Current => Queue.FirstOrDefault(p => p.Downloading);

    public bool Active => _task is { IsCompleted: false };

    public bool Paused { get; private set; }

    public bool HasWork => Queue.Count > 0;

    public long TotalBytes => Queue.Sum(p => p.DownloadBytes);

    /// <summary>
    /// Capping each pack at its size keeps Fraction at or below 1.
    /// </summary>
    public long DoneBytes => Queue.Sum(p => Math.Min(p.DownloadBytes, p.DownloadedBytes));

    public double Fraction => TotalBytes <= 0 ? 0 : (double)DoneBytes / TotalBytes;

    /// Bytes per second, averaged over the last three samples.
    public double Speed { get; private set; }

    /// <summary>
    /// Elapsed also counts verification seconds, so verifying lowers this figure. For example, 60
    /// GB in 50 s plus 10 s of verification gives 1 GB/s.
    /// </summary>
    public double AverageSpeed
        => Elapsed.TotalSeconds >= 1 ? SessionBytes / Elapsed.TotalSeconds : 0;

    public double PeakSpeed { get; private set; }

    public long SessionBytes { get; private set; }

    public TimeSpan Elapsed { get; private set; }

    public double? EtaSeconds { get; private set; }

    public DateTime? FinishAt
        => EtaSeconds is double seconds ? DateTime.Now.AddSeconds(seconds) : null;

    public IReadOnlyList<double> History
    {
        get
        {
            lock (_speeds)
                return _speeds.ToList();
        }
    }

    public string? LastError { get; private set; }

    public void Enqueue(ModelPack p)
    {
        if (p.Present)
            return;
        lock (_lock)
        {
            if (!_queue.Contains(p))
                _queue.Add(p);
        }
        // This is cleared before Start, or a new driver would leave its loop at once.
        Paused = false;
        Start();
    }

    public void EnqueueAll()
    {
        foreach (var p in _models.All.Where(p => !p.Present))
            Enqueue(p);
    }

    public void Pause()
    {
        Paused = true;
        Current?.CancelDownload();
        Changed?.Invoke();
    }

    public void Resume()
    {
        Paused = false;
        LastError = null;
        Start();
    }

    /// <summary>
    /// Removing before cancelling lets the driver find the pack gone and move on instead of
    /// pausing.
    /// </summary>
    public void Remove(ModelPack p)
    {
        lock (_lock)
            _queue.Remove(p);
        if (p.Downloading)
            p.CancelDownload();
        Changed?.Invoke();
    }

    public void AutoStart()
    {
        if (!_cfg.Value.FirstRunDone)
            return;
        var mode = _cfg.Value.AutoDownload;
        if (mode == Assets.UiText.Go())
            EnqueueAll();
        else if (mode != Assets.UiText.gP())
            Enqueue(_models.Active);
    }

    /// <summary>
    /// The driver skips packs that carry a DownloadError, so the error must be cleared first.
    /// </summary>
    public void Retry(ModelPack p)
    {
        p.ClearError();
        Enqueue(p);
    }

    public void Dispose()
    {
        _sampler.Dispose();
    }

    private void Start()
    {
        lock (_lock)
        {
            _starts++;
            if (_task is { IsCompleted: false })
                return;
            _task = Task.Run(RunQueueAsync);
        }
        Changed?.Invoke();
    }

    private async Task RunQueueAsync()
    {
        while (!Paused)
        {
            ModelPack? next;
            int starts;
            lock (_lock)
            {
                next = _queue.FirstOrDefault(p => !p.Present && p.DownloadError == null);
                if (next == null)
                    _task = null;
                starts = _starts;
            }
            if (next == null)
                break;

            await next.DownloadAsync();

            if (next.Present)
            {
                lock (_lock)
                    _queue.Remove(next);
                _ui.Notify(next.Info.Name + Assets.UiText.BJH(), Assets.UiText.cd(), 4200);
                OnInstalled(next);
            }
            else if (next.DownloadError is { } error)
            {
                LastError = next.Info.Name + Assets.UiText.ZQ() + error;
                _ui.Notify(LastError, Assets.UiText.cD(), 4200);
            }
            else if (Queue.Contains(next) && starts == _starts)
            {
                // The pack is not installed, has no error and is still queued, so it was cancelled
                // without Remove, as Pause does. Unless a resume came since, the loop stops here.
                Paused = true;
            }
            Changed?.Invoke();
        }

        lock (_lock)
        {
            // Session figures reset only once the queue is empty. A pause, or a failed pack left
            // in the queue, keeps them for the resumed run.
            if (_queue.Count == 0)
            {
                Elapsed = TimeSpan.Zero;
                SessionBytes = 0;
                PeakSpeed = 0;
                lock (_speeds)
                    _speeds.Clear();
            }
        }
        Speed = 0;
        EtaSeconds = null;
        Changed?.Invoke();
    }

    /// Brings a freshly installed pack into use: loads the engine for the
    /// active model, restarts it for the embedding model.
    private void OnInstalled(ModelPack p)
    {
        if (p == _models.Active)
        {
            var state = _engine.State;
            // Only a stopped or never-started engine is loaded. Otherwise the pack falls through
            // to the embedding check.
            if (state == default || state == EngineState.Stopped)
            {
                _engine.Load();
                return;
            }
        }
        if (p == _models.Embedding && _engine.IsReady && _engine.EmbedStatus == Assets.UiText.ahd())
            _engine.Restart();
    }

    private void Sample()
    {
        var current = Current;
        if (current == null)
        {
            _lastBytes = -1;
            _current = null;
            return;
        }
        if (current != _current)
        {
            _current = current;
            // A new pack restarts the baseline so its byte count is never compared with the
            // previous pack's.
            _lastBytes = -1;
        }

        double delta = 0;
        if (!current.Verifying && _lastBytes >= 0)
        {
            // The first sample of a pack gives 0, and a byte count that drops also gives 0, never
            // a negative value.
            delta = Math.Max(0, current.DownloadedBytes - _lastBytes);
            SessionBytes += (long)delta;
        }
        _lastBytes = current.DownloadedBytes;
        Elapsed += TimeSpan.FromSeconds(1);

        lock (_speeds)
        {
            _speeds.AddLast(delta);
            while (_speeds.Count > Window)
                _speeds.RemoveFirst();
            // This is the mean of up to the three newest samples: 90, 120 and 150 MB give 120
            // MB/s.
            Speed = _speeds.Reverse().Take(3).Average();
        }

        if (!current.Verifying)
        {
            PeakSpeed = Math.Max(PeakSpeed, Speed);
            // Verification seconds would add zeros, so they are left out. With a weight of 0.05, a
            // rate of 100 MB/s and a 200 MB sample give 105 MB/s.
            _avgRate = _avgRate <= 0 ? delta : _avgRate * 0.95 + delta * 0.05;
        }

        long left = Math.Max(0, TotalBytes - DoneBytes);
        long verify = Math.Max(0, Queue.Sum(p => p.VerifyPendingBytes())
                                  - (current.Verifying ? current.VerifyDone : 0));
        // Below 1 KiB/s no estimate is given. Example: 20 GB left at 200 MB/s plus 24 GB to verify
        // at 1.2 GB/s gives 100 + 20 = 120 s.
        if (left == 0)
            EtaSeconds = verify / VerifyRate;
        else if (_avgRate > 1024)
            EtaSeconds = left / _avgRate + verify / VerifyRate;
        else
            EtaSeconds = null;

        Changed?.Invoke();
    }

    private void Tick(object? state)
    {
        Sample();
    }
}
