/*
 * Keeps remote devices connected to this PC by two routes. The first is an outbound WebSocket to a
 * relay, which authenticates with a signed challenge, reconnects with backoff and carries many
 * device channels as framed binary messages. The second is an optional Kestrel listener on the LAN
 * that serves one device per WebSocket. Each connection becomes a RemoteSession in _sessions, and
 * relay ones are also indexed by channel id in _dataSessions. Events from chats, code tasks,
 * previews and terminals fan out to the sessions, and a timer pushes engine status only when it
 * changed. Start and StopAsync bracket all of this, and Start does nothing while already running.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Syrinix.Services.Code;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Copilot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Syrinix.Services.Remote;

/// <summary>
/// Pairs devices with this PC and serves them the app, either through a tunnel that we open
/// outbound to the relay or directly over the local network.
/// </summary>
public sealed class RemoteService : IAsyncDisposable
{
  // ------------------------------------------------------------------ wiring

  internal SettingsService Config { get; }
  internal EngineHost Engine { get; }
  internal ChatStore Chats { get; }
  internal ChatRunner Runner { get; }
  internal KnowledgeService Knowledge { get; }
  internal GpuMonitor Gpu { get; }
  internal UiState Ui { get; }
  internal CodeTaskManager CodeTasks { get; }
  internal DevServerHost Previews { get; }
  internal SessionManager Runs { get; }
  internal AgentSessionManager Terminals { get; }
  internal LicenseManager License { get; }
  /// <summary>
  /// Holds the host identity, the paired devices and any pending pairing; its Changed event is
  /// re-raised as this service's Changed.
  /// </summary>
  public RemoteStore Devices { get; } = new();

  public static readonly string AppVersion = typeof(RemoteService).Assembly.GetName().Version?.ToString(3) ?? "1";

  /// <summary>
  /// Counted over open direct sessions only, so a seventeenth concurrent LAN connection is refused
  /// with 503.
  /// </summary>
  private const int MaxDirectSessions = 16;
  /// <summary>
  /// Equals 17 MiB (17 × 1,048,576) for one reassembled message; the relay loop throws and drops
  /// the link, while a direct connection is just ended.
  /// </summary>
  private const int MaxMessageBytes = 17_825_792;
  /// <summary>
  /// Each relay message is one type byte, then a 4-byte big-endian channel id, then the payload.
  /// </summary>
  private const byte FrameOpen = 1, FrameData = 2, FrameClose = 3;
  /// <summary>
  /// Tags each session with its route; used to count direct sessions and passed to Devices.Seen.
  /// </summary>
  private const string ViaRelay = "relay", ViaDirect = "direct";

  public RemoteService(SettingsService cfg, EngineHost engine, ChatStore chats, ChatRunner runner,
    KnowledgeService knowledge, GpuMonitor gpu, UiState ui, IServiceProvider services)
  {
    Config = cfg; Engine = engine; Chats = chats; Runner = runner; Knowledge = knowledge; Gpu = gpu; Ui = ui;
    CodeTasks = (CodeTaskManager)services.GetService(typeof(CodeTaskManager))!;
    Previews = (DevServerHost)services.GetService(typeof(DevServerHost))!;
    Runs = (SessionManager)services.GetService(typeof(SessionManager))!;
    Terminals = (AgentSessionManager)services.GetService(typeof(AgentSessionManager))!;
    License = (LicenseManager)services.GetService(typeof(LicenseManager))!;

    // Subscribed at construction, so these fire even while stopped; they then iterate an empty or
    // closed session list.
    CodeTasks.AddActivityHandler(OnCodeTaskChanged);
    CodeTasks.AddActivityHandler(OnCodeTasksChanged);
    CodeTasks.AddActivityHandler(OnCodeTaskStateChanged);
    Previews.AddSessionChangedHandler(OnPreviewStatus);
    Terminals.AddSessionsChangedHandler(OnTerminalSessionsChanged);
    // Run once here so terminals that already exist get the output hook before any change event.
    OnTerminalSessionsChanged();
    Devices.Changed += RemoteDevicesChanged;
    Runner.Progress += OnChatProgress;
    Runner.FollowUpsChanged += OnSuggestionsReady;
    Chats.Changed += OnChatsChanged;
    // Created disarmed with infinite due time and period; Start arms it at two seconds and
    // StopAsync disarms it.
    _statusTimer = new System.Threading.Timer(_ => PushStatus(), null, Timeout.Infinite, Timeout.Infinite);

    // The toggle is what decides whether the tunnel runs at all; opening the page isn't needed,
    // so a saved "on" setting brings the relay up with the app rather than only after the
    // Settings page has been visited.
    if (cfg.Value.RemoteEnabled) Start();
  }

  [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint esFlags);
  /// <summary>
  /// Win32 execution-state flags: the continuous flag alone clears a previous request, and with the
  /// system-required flag it keeps the machine from idle sleep.
  /// </summary>
  private const uint KeepRunning = 0x80000000, KeepSystemOn = 0x00000001;

  /// <summary>Where the relay lives: the built-in default, or the one set in Settings.</summary>
  public const string DefaultRelay = "https://relay.example";

  public string RelayUrl
  {
    get
    {
      // A value with surrounding spaces and a trailing slash loses both; null or blank falls back
      // to DefaultRelay.
      var custom = Config.Value.RemoteRelay?.Trim();
      return string.IsNullOrWhiteSpace(custom) ? DefaultRelay : custom!.TrimEnd('/');
    }
  }

  public RelayState Relay { get; private set; } = RelayState.Off;
  public string? RelayError { get; private set; }

  /// <summary>Why the direct listener isn't up (port already taken, blocked, etc.) – or null.</summary>
  public string? DirectError { get; private set; }
  /// <summary>
  /// Tracks whether Start has run without a matching StopAsync, not whether the relay is connected.
  /// </summary>
  public bool Running => _cts != null;

  // ------------------------------------------------------------------ state

  private readonly List<RemoteSession> _sessions = new();
  /// <summary>
  /// A snapshot taken under the lock, filtered to open sessions, so callers can enumerate it
  /// freely.
  /// </summary>
  public IReadOnlyList<RemoteSession> Sessions
  { get { lock (_sessions) return _sessions.Where(s => s.IsOpen).ToList(); } }
  /// <summary>
  /// Relay sessions only, keyed by channel id; direct LAN sessions are never in it.
  /// </summary>
  private readonly Dictionary<uint, RemoteSession> _dataSessions = new();
  private CancellationTokenSource? _cts;
  private ClientWebSocket? _socket;
  private WebApplication? _direct;
  /// <summary>
  /// The last status JSON sent, compared as a string to skip duplicate pushes.
  /// </summary>
  private string? _lastStatus;
  /// <summary>
  /// Serializes sends on the shared relay socket, since all channels write through it and a
  /// ClientWebSocket allows one send at a time.
  /// </summary>
  private readonly SemaphoreSlim _sendLock = new(1, 1);
  /// <summary>
  /// Debounce flags of 0 or 1, swapped atomically by OnCodeTasksChanged and OnChatsChanged.
  /// </summary>
  private int _pendingCodeTasks;
  private int _pendingChats;

  /// <summary>Announced once so navigation and buttons track connected devices.</summary>
  public event Action? Changed;
  private void RemoteDevicesChanged() => Changed?.Invoke();

  /// <summary>
  /// Includes closed sessions; the copy lets pushes run without holding the lock.
  /// </summary>
  private List<RemoteSession> AllSessions()
  {
    lock (_sessions) return _sessions.ToList();
  }

  // Terminal tabs open and close from the main window, so a new one is attached to here and
  // every device is told that the list changed.
  private readonly HashSet<int> _helpedTerms = new();
  /// <summary>
  /// Runs on every list change, but the id set makes sure each terminal gets the output handler
  /// once.
  /// </summary>
  private void OnTerminalSessionsChanged()
  {
    foreach (var t in Terminals.Sessions)
      lock (_helpedTerms)
        if (_helpedTerms.Add(t.Id))
          t.AddDataReceived(TerminalOutput);
    foreach (var s in AllSessions()) s.PushTerminalsChanged();
  }

  private void TerminalOutput(TerminalSession term, string text)
  {
    foreach (var s in AllSessions()) s.AppendTerminalOutput(term.Id, text);
  }

  /// <summary>The LAN <c>host:port</c> addresses that serve the UI, best first.
  /// Empty when off.</summary>
  public IReadOnlyList<string> LanAddresses()
  {
    if (!Config.Value.RemoteDirect || _direct == null) return Array.Empty<string>();
    var addrs = new List<string>();
    try
    {
      // The address the local API reports for this PC comes first.
      var asked = ApiHost.GetLocalAddress();
      // A malformed reported address throws into the catch below, which returns whatever was
      // gathered so far.
      if (asked != null && Private(IPAddress.Parse(asked))) addrs.Add(asked);

      // Every connected adapter with a gateway and a private IPv4 address. Loopback and
      // tunnel adapters are left out.
      foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (ni.OperationalStatus != OperationalStatus.Up) continue;
        if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
        var props = ni.GetIPProperties();
        if (props.GatewayAddresses.Count == 0) continue; // ignore internal adapters
        foreach (var a in props.UnicastAddresses)
        {
          if (a.Address.AddressFamily != AddressFamily.InterNetwork || !Private(a.Address)) continue;
          var s = a.Address.ToString();
          if (!addrs.Contains(s)) addrs.Add(s);
        }
      }
    }
    catch { /* no usable network info */ }
    return addrs.Take(3).Select(h => $"{h}:{Config.Value.RemotePort}").ToList();
  }

  /// <summary>
  /// Tests the private IPv4 ranges 10/8, 172.16/12 and 192.168/16, so 172.31.x.x passes and
  /// 172.32.x.x fails; 16-byte IPv6 addresses always fail.
  /// </summary>
  private static bool Private(IPAddress a)
  {
    var b = a.GetAddressBytes();
    if (b.Length != 4) return false;
    return b[0] == 10 ||
           (b[0] == 172 && b[1] >= 16 && b[1] < 32) ||
           (b[0] == 192 && b[1] == 168);
  }

  /// <summary>The pairing link to show as a QR.</summary>
  public string PairingLink(RemoteStore.Pairing p)
  {
    // LAN entries are joined with "~"; with none the segment is empty.
    var lan = string.Join("~", LanAddresses());
    // Fields after "#pair=" are the host id, pairing id, base64url secret and LAN list, separated
    // by dots; the LAN list holds dots itself, so it has to come last.
    return $"{RelayUrl}/#pair={Devices.HostId}.{p.Id}.{Base64Url.Encode(p.Secret)}.{lan}";
  }

  private static Uri ToWebSocketUri(string baseUrl, string path)
  {
    // An https base becomes wss and any other scheme ws, with trailing slashes trimmed before the
    // path is appended.
    var builder = new UriBuilder(baseUrl.TrimEnd('/') + path);
    builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? Uri.UriSchemeWss : Uri.UriSchemeWs;
    return builder.Uri;
  }

  // ------------------------------------------------------------------ lifecycle

  public void Start()
  {
    if (_cts != null) return;
    _cts = new CancellationTokenSource();
    // Fire-and-forget: the loop runs until the token is cancelled and handles its own errors.
    _ = RunLoopAsync(_cts!.Token);
    // A listener failure is recorded in DirectError instead of thrown.
    if (Config.Value.RemoteDirect) _ = StartDirectAsync();
    KeepAwake(Config.Value.RemoteKeepAwake);
    _statusTimer.Change(2000, 2000);
    Changed?.Invoke();
  }

  public async Task StopAsync()
  {
    // Swapping the source out first makes Running false at once and lets a second concurrent call
    // return early.
    var cts = _cts; _cts = null;
    if (cts == null) return;
    cts.Cancel();
    _statusTimer.Change(Timeout.Infinite, Timeout.Infinite);
    // Close phone connections before tearing down the tunnel they ride on.
    foreach (var s in AllSessions()) s.Close("PC remote stopped.");
    // Aborting fails the pending receive, so the relay loop's finally closes any relay channels
    // that remain.
    try { _socket?.Abort(); } catch { }
    await StopDirectAsync().ConfigureAwait(false);
    Relay = RelayState.Off;
    Devices.CancelPairing();
    // Sends only the continuous flag, which drops the earlier keep-awake request.
    KeepAwake(false);
    Changed?.Invoke();
  }

  public async Task RestartAsync()
  {
    // Re-reads RemoteEnabled after stopping, so a restart with the toggle off leaves everything
    // down.
    await StopAsync();
    if (Config.Value.RemoteEnabled) Start();
  }

  // ------------------------------------------------------------------ relay loop

  private async Task RunLoopAsync(CancellationToken ct)
  {
    // Waits between attempts double and are capped at 30 seconds (1, 2, 4, 8, 16, 30, 30…), and go
    // back to one second after a successful handshake.
    var backoff = TimeSpan.FromSeconds(1);
    while (!ct.IsCancellationRequested)
    {
      Relay = RelayState.Connecting;
      Changed?.Invoke();
      ClientWebSocket ws = new ();
      ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
      ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
      ws.Options.SetRequestHeader("User-Agent", "ZENBELIA-Remote/" + AppVersion);
      _socket = ws;
      try
      {
        // Linked to ct so StopAsync also cancels it; its 15-second limit covers the connect and
        // both handshake messages, but not the receive loop that follows.
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
          connectCts.CancelAfter(TimeSpan.FromSeconds(15));
          await ws.ConnectAsync(ToWebSocketUri(RelayUrl, "/api/host"), connectCts.Token);

          // auth: sign the relay's challenge with our private key
          var hello = JsonNode.Parse(await RecvTextAsync(ws, connectCts.Token))!;
          string challenge = (string?)hello["challenge"] ?? throw new InvalidDataException("Relay did not send a challenge.");
          // The challenge is prefixed before signing with the host's identity key using SHA-256;
          // the public key goes in the hello so the relay can check it.
          var sig = Devices.Identity.SignData(Encoding.UTF8.GetBytes("zenbelia-remote-auth:" + challenge),
            HashAlgorithmName.SHA256);
          await SendTextAsync(ws, JsonSerializer.Serialize(new
          {
            t = "hello",
            pub = Base64Url.Encode(Devices.Identity.ExportSubjectPublicKeyInfo()),
            sig = Base64Url.Encode(sig),
            version = AppVersion,
          }), connectCts.Token);

          var ready = JsonNode.Parse(await RecvTextAsync(ws, connectCts.Token))!;
          // The relay must answer "ready" and echo this host's id, otherwise the attempt fails and
          // is retried after backoff.
          if ((string?)ready["t"] != "ready" || (string?)ready["hostId"] != Devices.HostId)
            throw new InvalidDataException("The relay did not acknowledge this device.");
        }

        Relay = RelayState.Online; RelayError = null; backoff = TimeSpan.FromSeconds(1);
        Changed?.Invoke();
        await ReceiveLoopAsync(ws, ct); // returns when the link drops
      }
      catch (Exception ex) when (!ct.IsCancellationRequested)
      {
        // A handshake timeout from connectCts also counts as unreachable here, since ct itself is
        // not cancelled; other errors show their own message.
        RelayError = ex is WebSocketException or HttpRequestException or OperationCanceledException or IOException
          ? $"Can't reach {new Uri(RelayUrl).Host} right now."
          : ex.Message;
      }
      catch { }
      finally
      {
        // Relay channels cannot outlive the socket; the map is cleared before Close so that each
        // session's close callback finds no channel and sends no close frame.
        List<RemoteSession> dropped;
        lock (_dataSessions)
        {
          dropped = _dataSessions.Values.ToList();
          _dataSessions.Clear();
        }
        foreach (var s in dropped) s.Close("PC disconnected.");
        ws.Dispose();
        // Cleared only if no newer socket has replaced it.
        if (ReferenceEquals(_socket, ws)) _socket = null;
      }
      if (ct.IsCancellationRequested) break;
      Relay = RelayState.Offline;
      Changed?.Invoke();
      try { await Task.Delay(backoff, ct); } catch (OperationCanceledException) { break; }
      backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
    }
  }

  private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
  {
    // Fragments are gathered into one stream, which is reset for each message.
    var buf = new byte[65536];
    using var ms = new MemoryStream();
    while (!ct.IsCancellationRequested)
    {
      ms.SetLength(0);
      WebSocketReceiveResult res;
      do
      {
        res = await ws.ReceiveAsync(buf, ct);
        // A close frame from the relay returns normally, which RunLoopAsync treats as a dropped
        // link and reconnects.
        if (res.MessageType == WebSocketMessageType.Close) return;
        ms.Write(buf, 0, res.Count);
        if (ms.Length > MaxMessageBytes) throw new InvalidDataException("Message too large.");
      } while (!res.EndOfMessage);
      // Text messages and anything shorter than the 5-byte header are ignored.
      if (res.MessageType != WebSocketMessageType.Binary || ms.Length < 5) continue;

      var packet = ms.ToArray();
      byte type = packet[0];
      uint chan = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(1, 4));

      RemoteSession? s;
      lock (_dataSessions) _dataSessions.TryGetValue(chan, out s);

      switch (type)
      {
        // Only an unknown channel opens a session; a repeated open for a live channel is ignored.
        case FrameOpen when s == null:
        {
          // The open frame may carry the address of the device on the other end.
          string ip = "";
          try
          {
            ip = (string?)JsonNode.Parse(packet.AsSpan(5))?["by"] ?? "";
          }
          catch { /* older client, or nothing to report */ }
          // The session's sends are wrapped as data frames on this channel, and closing it removes
          // the channel and notifies the relay.
          var fresh = new RemoteSession(this, ViaRelay, ip, p => SendFrameAsync(FrameData, chan, p), reason => CloseChannel(chan));
          lock (_dataSessions) _dataSessions[chan] = fresh;
          lock (_sessions) _sessions.Add(fresh);
          break;
        }
        case FrameData:
          // Data for an unknown channel is dropped.
          s?.Receive(packet[5..]);
          break;
        case FrameClose:
          // Removed before Close so the session's close callback finds nothing and does not send a
          // close frame back.
          lock (_dataSessions) _dataSessions.Remove(chan);
          s?.Close("Closed by the remote device.");
          break;
      }
    }
  }

  /// <summary>Drops a channel from the map so a reconnecting phone is recognized as new,
  /// and tells the relay that the channel is closed.</summary>
  private void CloseChannel(uint chan)
  {
    bool removed;
    lock (_dataSessions) removed = _dataSessions.Remove(chan);
    // A frame goes out only if this call removed the channel and the socket is open; the
    // continuation swallows send failures.
    if (removed && _socket is { State: WebSocketState.Open })
      _ = SendFrameAsync(FrameClose, chan, Array.Empty<byte>()).ContinueWith(_ => { });
  }

  private async Task SendFrameAsync(byte type, uint chan, byte[] payload)
  {
    var ws = _socket ?? throw new IOException("PC disconnected.");
    // E.g. type 2, channel 7, 3-byte payload gives 8 bytes: 02 00 00 00 07 and then the payload.
    var frame = new byte[5 + payload.Length];
    frame[0] = type;
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), chan);
    payload.CopyTo(frame, 5);
    await _sendLock.WaitAsync();
    // No cancellation token, so a frame is never cut off partway through a send on the shared
    // socket.
    try { await ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None); }
    finally { _sendLock.Release(); }
  }

  /// <summary>
  /// Used only for the handshake; control messages over 64 KiB or a close frame abort the attempt.
  /// </summary>
  private static async Task<string> RecvTextAsync(ClientWebSocket ws, CancellationToken ct)
  {
    var buf = new byte[8192]; using var ms = new MemoryStream();
    WebSocketReceiveResult res;
    do
    {
      res = await ws.ReceiveAsync(buf, ct);
      if (res.MessageType == WebSocketMessageType.Close)
        throw new IOException(ws.CloseStatusDescription ?? "Relay connection closed.");
      ms.Write(buf, 0, res.Count);
      if (ms.Length > 65536) throw new InvalidDataException("Control message too large.");
    } while (!res.EndOfMessage);
    return Encoding.UTF8.GetString(ms.ToArray());
  }

  private static Task SendTextAsync(ClientWebSocket ws, string s, CancellationToken ct)
    => ws.SendAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text, true, ct);

  // ------------------------------------------------------------------ health (engine, GPU)

  /// <summary>Live engine and GPU status – not chat content.</summary>
  internal JsonObject BuildStatusJson()
  {
    var e = Engine; var g = Gpu.Current;
    return new JsonObject
    {
      ["engine"] = e.State.ToString().ToLowerInvariant(),
      ["model"] = e.Model.Name,
      ["maxCtx"] = e.MaxContext,
      ["ready"] = e.IsReady,
      ["loading"] = e.IsBusyLoading,
      ["loadPct"] = Math.Round(e.LoadPercent),
      ["message"] = e.Message,
      ["busy"] = e.ActiveRequests > 0,
      ["gpu"] = g == null ? null : new JsonObject
      {
        ["name"] = g.Name.Replace("NVIDIA ", ""),
        ["vramUsedGb"] = Math.Round(g.MemUsedGb, 1),
        ["vramTotalGb"] = Math.Round(g.MemTotalGb, 1),
        ["tempC"] = g.TempC,
        ["utilPct"] = g.UtilPct,
      },
    };
  }

  /// <summary>Push status only when something changed, to the device connections that want it.</summary>
  private void PushStatus()
  {
    // Pairing and closed sessions receive no status.
    var targets = AllSessions().Where(s => s.IsOpen && !s.IsPairing).ToList();
    if (targets.Count == 0) return;
    try
    {
      var status = BuildStatusJson();
      var json = status.ToJsonString();
      if (json == _lastStatus) return;
      _lastStatus = json;
      // Each target gets its own clone, since a JsonNode can belong to only one parent.
      foreach (var s in targets) s.PushPayload(status.DeepClone());
    }
    catch { }
  }

  // ------------------------------------------------------------------ helpers

  internal void OnSessionChanged(RemoteSession session)
  {
    // Records the device as seen together with its route before announcing the change.
    if (session.DeviceId != null) Devices.Seen(session.DeviceId, session.Via);
    Changed?.Invoke();
  }

  internal void RemoveSession(RemoteSession s, bool announce)
  {
    lock (_sessions) _sessions.Remove(s);
    // Callers pass false to remove a session without raising Changed.
    if (announce) Changed?.Invoke();
  }

  internal void OnDevicePaired(RemoteDevice d)
  {
    // A pairing offer ends as soon as one device completes it.
    Devices.CancelPairing();
    Ui.Notify(d.Name + " connected", "Remote access", 8000);
  }

  /// <summary>Forgets one paired device and cuts it off immediately, so the host can abort
  /// remote work without waiting for the phone to notice its key is gone.</summary>
  /// <param name="except">A live connection to leave alone – used when a device is removed from
  /// inside its own tunnel, whose goodbye page is still on the way.</param>
  public void RemoveDevice(string id, RemoteSession? except = null)
  {
    // The store entry goes first, then live sessions of that device are closed, skipping except.
    Devices.RemoveDevice(id);
    foreach (var s in AllSessions().Where(s => s.DeviceId == id && !ReferenceEquals(s, except)))
      s.Close("This device was removed.");
  }

  private readonly System.Threading.Timer _statusTimer;

  private void OnChatProgress(Conversation c, ChatMessage m, bool done)
  {
    foreach (var s in AllSessions()) s.PushMessageDelta(c, m, done);
  }

  private void OnSuggestionsReady(Conversation c, ChatMessage m)
  {
    foreach (var s in AllSessions()) s.PushFollowUps(c, m);
  }
  private void OnChatsChanged()
  {
    // The first change sets the flag and schedules one push 500 ms later; changes in that window
    // return early, so five changes in 200 ms give one push.
    if (Interlocked.Exchange(ref _pendingChats, 1) == 1) return;
    Task.Delay(500).ContinueWith(t =>
    {
      // The flag is cleared before pushing, so a change during the push schedules another one.
      Interlocked.Exchange(ref _pendingChats, 0);
      foreach (var s in AllSessions().Where(x => x.IsOpen && !x.IsPairing)) s.PushConversationsCleared();
    });
  }
  private void OnCodeTasksChanged()
  {
    if (Interlocked.Exchange(ref _pendingCodeTasks, 1) == 1) return;
    // The same debounce at 400 ms, but it pushes to every session, including pairing ones.
    Task.Delay(400).ContinueWith(t =>
    {
      Interlocked.Exchange(ref _pendingCodeTasks, 0);
      foreach (var s in AllSessions()) s.PushCodeTasksChanged();
    });
  }

  private void OnCodeTaskChanged(CodeTask t, JsonObject sum)
  {
    foreach (var s in AllSessions()) s.PushCodeTaskEvent(t, sum);
  }

  private void OnCodeTaskStateChanged(CodeTask t, string prevState, string state, string req)
  {
    foreach (var s in AllSessions()) s.PushCodeOutput(t, prevState, state, req);
  }

  private void OnPreviewStatus(DevServerHost.Session s)
  {
    foreach (var r in AllSessions()) r.PushPreviewUpdate(s);
  }

  // ------------------------------------------------------------------ keeping the PC available

  /// <summary>Toggle system sleep prevention.</summary>
  public void KeepAwake(bool on)
  {
    // SetThreadExecutionState must be called from the UI thread that pumps messages.
    // A method of its own, so the WPF assembly is only loaded on Windows.
    if (OperatingSystem.IsWindows()) OnDispatcher();
    void OnDispatcher()
    {
    // Passing both flags requests keep-awake; passing only the continuous flag releases it.
    try { System.Windows.Application.Current?.Dispatcher.Invoke(() => SetThreadExecutionState(on ? (KeepRunning | KeepSystemOn) : KeepRunning)); }
    catch { }
    }
  }

  // -- Direct: the phone reaches this PC over the LAN ----

  private async Task StartDirectAsync()
  {
    DirectError = null;
    try
    {
      // Logging providers are cleared below, so the listener writes nothing to the console or the
      // log.
      var b = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppPaths.DataDir });
      b.Logging.ClearProviders();
      b.WebHost.ConfigureKestrel(o =>
      {
        o.Limits.MaxRequestBodySize = 1024; // nothing sends a body; never buffer one
        // Binds every local interface on the configured RemotePort.
        o.ListenAnyIP(Config.Value.RemotePort);
      });
      var app = b.Build();
      app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20), KeepAliveTimeout = TimeSpan.FromSeconds(20) });
      app.MapGet("/health", () => Results.Json(new { app = "ZENBELIA", ok = true, mode = "direct" }));
      // Map accepts any HTTP method; ServeSocketAsync rejects anything that is not a WebSocket
      // upgrade.
      app.Map("/remote", ServeSocketAsync);
      await app.StartAsync();
      // Set only after a successful start, so LanAddresses stays empty when the listener failed.
      _direct = app;
    }
    catch (Exception ex)
    {
      // A port conflict shows up as an IOException or wraps a SocketException, and gets the
      // port-specific hint.
      DirectError = ex is IOException or { InnerException: SocketException }
        ? $"Couldn't listen on port {Config.Value.RemotePort} – another program is using it. Try a different Remote port in Settings."
        : ex.Message;
    }
    Changed?.Invoke();
  }

  private async Task ServeSocketAsync(HttpContext ctx)
  {
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    // Counts open direct sessions through the Sessions snapshot.
    if (Sessions.Count(s => s.Via == ViaDirect) >= MaxDirectSessions) { ctx.Response.StatusCode = 503; return; }
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    // Separate from the relay's _sendLock; it serializes sends and the close on this one socket.
    var sendLock = new SemaphoreSlim(1, 1);

    async Task SendBinaryAsync(byte[] data)
    {
      await sendLock.WaitAsync();
      try { await socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None); }
      finally { sendLock.Release(); }
    }

    // Sends the close with the reason cut to 100 characters, then aborts the socket after five
    // seconds if the peer has not finished closing.
    async Task CloseSocketAsync(string reason)
    {
      await sendLock.WaitAsync();
      try
      {
        using var cts = new CancellationTokenSource(2000);
        if (socket.State == WebSocketState.Open)
          await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason.Length > 100 ? reason.Substring(0, 100) : reason, cts.Token);
      }
      catch { }
      finally { sendLock.Release(); }
      _ = Task.Delay(5000).ContinueWith(_ => { if (socket.State != WebSocketState.Closed) socket.Abort(); });
    }

    var session = new RemoteSession(this, ViaDirect, ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "",
      SendBinaryAsync, reason => _ = CloseSocketAsync(reason));
    lock (_sessions) _sessions.Add(session);
    var buf = new byte[65536];
    using var ms = new MemoryStream();
    try
    {
      try
      {
        // CloseSent keeps reading after CloseSocketAsync so the peer's close can arrive.
        while (socket.State is WebSocketState.Open or WebSocketState.CloseSent)
        {
          ms.SetLength(0);
          WebSocketReceiveResult res;
          do
          {
            res = await socket.ReceiveAsync(buf, ctx.RequestAborted);
            if (res.MessageType == WebSocketMessageType.Close) return;
            ms.Write(buf, 0, res.Count);
            // An oversized message ends this connection.
            if (ms.Length > MaxMessageBytes) return;
          } while (!res.EndOfMessage);
          // Messages read after a close was sent are drained but not delivered.
          if (res.MessageType == WebSocketMessageType.Binary && socket.State == WebSocketState.Open)
            session.Receive(ms.ToArray());
        }
      }
      catch { /* the device went away */ }
    }
    finally
    {
      // Runs on every exit path: normal close, oversize, error or request abort.
      session.Close("Connection closed.");
      try
      {
        // CloseReceived is included so a close started by the peer is completed, within one
        // second.
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
          using var cts = new CancellationTokenSource(1000);
          await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Bye", cts.Token);
        }
      }
      catch { }
    }
  }

  private async Task StopDirectAsync()
  {
    // Swapped out first so a second call finds nothing to stop.
    var app = _direct; _direct = null;
    if (app == null) return;
    // Stopping is limited to two seconds; the app is disposed whether or not it stopped cleanly.
    try { using var cts = new CancellationTokenSource(2000); await app.StopAsync(cts.Token).ConfigureAwait(false); } catch { }
    await app.DisposeAsync().ConfigureAwait(false);
  }

  public async ValueTask DisposeAsync()
  {
    // StopAsync does not dispose the timer, so StopAsync and Start can pair up again; DisposeAsync
    // ends it for good.
    await StopAsync().ConfigureAwait(false);
    _statusTimer.Dispose();
  }
}
