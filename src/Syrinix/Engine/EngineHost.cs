using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Syrinix.Services;

namespace Syrinix.Engine;

/// <summary>
/// Runs the local inference engine for the active model and reports what it is doing.
/// The engine is a process on 127.0.0.1 started as
/// <c>&lt;engine&gt; --host 127.0.0.1 --port N --model &lt;weights&gt; --ctx-size N [--embedding-model &lt;weights&gt;]</c>;
/// <c>GET /health</c> answers 503 with <c>progress</c> while it loads and 200 once it serves, and
/// <c>GET /props</c> tells the context, vision and embedding it really has.
/// </summary>
public sealed class EngineHost : IDisposable
{
    private const int LogLines = 400;

    private readonly SettingsService _cfg;
    private readonly ModelManager _models;
    private readonly object _gate = new();
    private readonly LinkedList<string> _log = new();
    private Process? _proc;
    private CancellationTokenSource? _loadCts;
    private DateTime _loadStarted;
    private int _activeRequests;

    /// <summary>Any change of state, progress or message, raised on whatever thread made it.</summary>
    public event Action? Changed;

    public EngineState State { get; private set; }
    public bool IsReady => State == EngineState.Ready;
    public bool IsBusyLoading => State is EngineState.Starting or EngineState.Loading;
    /// <summary>The selected model, whether or not it is loaded.</summary>
    public ModelInfo Model => (_models.Active ?? _models.Packs[0]).Info;
    /// <summary>The model the running engine holds, or null.</summary>
    public ModelInfo? LoadedModel { get; private set; }
    /// <summary>The context the engine is started with.</summary>
    public int RequestedContext => _cfg.ContextFor(Model);
    /// <summary>The context the running engine reports; 0 when none runs.</summary>
    public int MaxContext { get; private set; }
    public double LoadPercent { get; private set; }
    public double LoadSeconds => IsBusyLoading ? (DateTime.UtcNow - _loadStarted).TotalSeconds : 0;
    public string Message { get; private set; } = "";
    public string? ErrorDetail { get; private set; }
    public string VisionStatus { get; private set; } = "";
    public int VisionMaxTokens { get; private set; }
    public bool VisionAvailable => IsReady && VisionMaxTokens > 0;
    public string EmbedStatus { get; private set; } = "";
    public string EmbedWeights { get; private set; } = "";
    /// <summary>The engine's address, without a trailing slash.</summary>
    public string BaseUrl { get; private set; } = "http://127.0.0.1";
    /// <summary>One client for every engine request; replies may stream for minutes, so no timeout.</summary>
    public HttpClient Http { get; }
    public int ActiveRequests => Volatile.Read(ref _activeRequests);

    public EngineHost(SettingsService cfg, ModelManager models)
    {
        _cfg = cfg;
        _models = models;
        Http = new HttpClient(new CountingHandler(this)) { Timeout = Timeout.InfiniteTimeSpan };
        // The startup choice names the model to load when the app starts.
        if (cfg.Value.AutoLoadModel && cfg.Value.StartupModel is { Length: > 0 } startup)
            SwitchTo(startup);
    }

    /// <summary>The last n lines the engine printed.</summary>
    public IEnumerable<string> LogTail(int n)
    {
        lock (_log) return _log.Skip(Math.Max(0, _log.Count - n)).ToList();
    }

    /// <summary>Starts the engine with the active model, unless it is already loading or serving it.</summary>
    public void Load()
    {
        var pack = _models.Active;
        CancellationTokenSource cts;
        lock (_gate)
        {
            if ((IsBusyLoading || IsReady) && LoadedModel?.Id == pack?.Info.Id) return;
            StopProcess();
            if (pack is null || !pack.Present)
            {
                Set(EngineState.NoModel, "The model is not downloaded yet.");
                return;
            }
            cts = _loadCts = new CancellationTokenSource();
            _loadStarted = DateTime.UtcNow;
            LoadedModel = pack.Info;
            LoadPercent = 0;
            ErrorDetail = null;
            lock (_log) _log.Clear();
            try { _proc = StartProcess(pack); }
            catch (Exception e)
            {
                LoadedModel = null;
                ErrorDetail = e.Message;
                Set(EngineState.Error, "The engine could not be started: " + e.Message);
                return;
            }
            Set(EngineState.Starting, "Starting the engine…");
        }
        _ = WaitReadyAsync(_proc, cts.Token);
    }

    /// <summary>Stops the engine, or cancels a load under way.</summary>
    public void Unload()
    {
        lock (_gate)
        {
            StopProcess();
            Set(EngineState.Stopped, "The model is unloaded.");
        }
    }

    /// <summary>Loads again with the current settings (context, card, model).</summary>
    public void Restart()
    {
        lock (_gate) StopProcess();
        Load();
    }

    /// <summary>Makes the model active, remembers it, and loads it.</summary>
    public void SwitchTo(string modelId)
    {
        _cfg.Value.ActiveModel = modelId;
        _cfg.Save();
        Restart();
    }

    /// <summary>The licence changed: the UI showing the engine's state refreshes.</summary>
    public Task NotifyLicenseChangedAsync()
    {
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate) StopProcess();
        Http.Dispose();
    }

    private Process StartProcess(ModelPack pack)
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        BaseUrl = "http://127.0.0.1:" + port;

        // A Python set in the settings runs the engine's script directly; otherwise the bundled executable.
        var engineDir = Path.Combine(AppPaths.InstallDir, "engine");
        var psi = string.IsNullOrWhiteSpace(_cfg.Value.DevPython)
            ? new ProcessStartInfo(Path.Combine(engineDir, "llama-server.exe"))
            : new ProcessStartInfo(_cfg.Value.DevPython) { ArgumentList = { Path.Combine(engineDir, "server.py") } };
        foreach (var a in new[] { "--host", "127.0.0.1", "--port", port.ToString(), "--model", Path.Combine(pack.ModelsDir!, pack.Files[0].Name), "--ctx-size", RequestedContext.ToString() })
            psi.ArgumentList.Add(a);
        if (_models.Embedding is { Present: true } embed)
        {
            psi.ArgumentList.Add("--embedding-model");
            psi.ArgumentList.Add(Path.Combine(embed.ModelsDir!, embed.Files[0].Name));
        }
        if (GpuMonitor.Selected(_cfg)?.Uuid is { Length: > 0 } uuid)
            psi.Environment["CUDA_VISIBLE_DEVICES"] = uuid;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        proc.OutputDataReceived += (_, e) => AddLog(e.Data);
        proc.ErrorDataReceived += (_, e) => AddLog(e.Data);
        proc.Exited += (_, _) => OnExited(proc);
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    private async Task WaitReadyAsync(Process proc, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(100, ct);
                HttpResponseMessage resp;
                try { resp = await Http.GetAsync(BaseUrl + "/health", ct); }
                catch (HttpRequestException) { continue; }
                using (resp)
                {
                    if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        var health = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
                        lock (_gate)
                        {
                            if (ct.IsCancellationRequested) return;
                            LoadPercent = Math.Round(100 * ((double?)health?["progress"] ?? 0), 1);
                            Set(EngineState.Loading, "Loading the model…");
                        }
                        continue;
                    }
                    if (!resp.IsSuccessStatusCode) continue;
                }
                var props = JsonNode.Parse(await Http.GetStringAsync(BaseUrl + "/props", ct));
                lock (_gate)
                {
                    if (ct.IsCancellationRequested || proc != _proc) return;
                    MaxContext = (int?)props?["n_ctx"] ?? 0;
                    VisionStatus = (string?)props?["vision"]?["status"] ?? "";
                    VisionMaxTokens = (int?)props?["vision"]?["max_tokens"] ?? 0;
                    EmbedStatus = (string?)props?["embedding"]?["status"] ?? "";
                    EmbedWeights = (string?)props?["embedding"]?["weights"] ?? "";
                    LoadPercent = 100;
                    Set(EngineState.Ready, "Ready");
                }
                return;
            }
        }
        catch (OperationCanceledException) { }
    }

    private void OnExited(Process proc)
    {
        if (proc != _proc) return;
        // Give the output readers a moment to deliver the last lines.
        proc.WaitForExit(1000);
        lock (_gate)
        {
            if (proc != _proc) return;
            _proc = null;
            _loadCts?.Cancel();
            LoadedModel = null;
            MaxContext = 0;
            var tail = LogTail(20).ToList();
            ErrorDetail = string.Join("\n", tail);
            Set(EngineState.Error, tail.LastOrDefault() is { Length: > 0 } last ? last : "The engine stopped (exit code " + proc.ExitCode + ").");
        }
    }

    /// <summary>Forgets the running process, if any, so its exit is not an error, and ends it
    /// without waiting. Called under the lock.</summary>
    private void StopProcess()
    {
        _loadCts?.Cancel();
        _loadCts = null;
        var proc = _proc;
        _proc = null;
        LoadedModel = null;
        MaxContext = 0;
        LoadPercent = 0;
        try { proc?.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    private void Set(EngineState state, string message)
    {
        State = state;
        Message = message;
        Changed?.Invoke();
    }

    private void AddLog(string? line)
    {
        if (line is null) return;
        lock (_log)
        {
            _log.AddLast(line);
            if (_log.Count > LogLines) _log.RemoveFirst();
        }
    }

    /// <summary>Counts the requests in flight to the engine.</summary>
    private sealed class CountingHandler(EngineHost host) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref host._activeRequests);
            try { return await base.SendAsync(request, ct); }
            finally { Interlocked.Decrement(ref host._activeRequests); }
        }
    }
}
