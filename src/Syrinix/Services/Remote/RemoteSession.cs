/*
 * Drives one phone connection from handshake to close. Receive routes each inbound frame by a
 * small state machine (Hello, Authenticating, Open, Closed), and once the session is Open it
 * decrypts the frame and hands it to Dispatch. Dispatch picks a handler by the request's type
 * string and answers with either a reply carrying the request's id or an error object. Every
 * outbound frame, replies and unsolicited notices alike, goes through one unbounded channel
 * drained by the single Outbound loop, so socket writes do not overlap and keep their queue order.
 * Handlers that touch desktop state run through OnUi. The internal Push methods stream chat
 * deltas, code-task events and terminal output, but only for the chat, task or terminals this
 * phone has open and may see.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Syrinix.Services.Code;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Copilot;
using Microsoft.AspNetCore.StaticFiles;
using UiText = Assets.UiText;

namespace Syrinix.Services.Remote;

/// <summary>
/// A single phone's WebSocket. The handshake:
///
///   1. Client → hello with its device id or pairing key, its ephemeral point and a salt
///   2. Server → hello with its own point, salt and MAC, or an error
///   3. Client → verify with its MAC
///   4. Both sides derive record keys.
///
/// From then on every message in either direction is encrypted with the record keys.
/// </summary>
public sealed class RemoteSession
{
    /// <summary>Sanity-cap on images per message.</summary>
    public const int MaxImages = 8;
    /// <summary>Per-image ceiling after base64 decode.</summary>
    public const int MaxImageBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Upper bound on one ReadFile chunk. A request at offset 100 into a 10 MB file gets 4,194,304
    /// bytes and a "more" flag.
    /// </summary>
    private const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Converts to UTC before formatting with a fixed invariant pattern that carries no zone
    /// suffix, so every timestamp sent to the phone is UTC.
    /// </summary>
    private static string T(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The shared service that owns devices, chats, engine and code tools; sessions reach all
    /// desktop state through it.
    /// </summary>
    private readonly RemoteService svc;
    /// <summary>
    /// Writes one finished frame to the socket. Only the Outbound loop calls it, which keeps writes
    /// sequential.
    /// </summary>
    private readonly Func<byte[], Task> send;
    /// <summary>
    /// Closes the transport with a reason. Close invokes it once and ignores anything it throws.
    /// </summary>
    private readonly Action<string> close;

    /// <summary>
    /// Moves Hello → Authenticating in Hello, Authenticating → Open in Verify, and any state →
    /// Closed in Close. Closed is terminal.
    /// </summary>
    private SessionState state = SessionState.Hello;
    /// <summary>
    /// Ephemeral key pair for this handshake only. It is created in Hello and disposed in Verify or
    /// Close.
    /// </summary>
    private ECDiffieHellman? eph;
    /// <summary>
    /// Derived in Hello. Verify refuses to run without it, which is how a second hello or a frame
    /// sent after a rejection ends the session.
    /// </summary>
    private RemoteKeys? keys;
    /// <summary>
    /// Created only in Verify. Outbound dereferences sendCipher only for JSON frames, and
    /// EncryptAndEnqueue queues those only once the state is Open.
    /// </summary>
    private RecordCipher? sendCipher, recvCipher;
    /// <summary>
    /// Id string from the client hello. It is either a device id or a key prefixed with k_, and it
    /// becomes DeviceId after a successful Verify of a non-pairing session.
    /// </summary>
    private string hello = "";
    /// <summary>
    /// Chat the phone is viewing. PushMessageDelta and PushFollowUps drop anything for other chats.
    /// </summary>
    private string? openChatId;
    /// <summary>
    /// Code task whose events PushCodeTaskEvent forwards. It is set by opening or starting a task
    /// and cleared by closing or removing it.
    /// </summary>
    private string? openCodeTaskId;
    /// <summary>
    /// Baseline of what the phone has already received for the streaming message, so deltas carry
    /// only new text.
    /// </summary>
    private readonly SentState sent = new();
    public string Via { get; } = "";
    public string Ip { get; } = "";
    public DateTime Started { get; } = DateTime.Now;

    public string? DeviceId { get; private set; }
    public bool IsPairing { get; private set; }
    public bool IsOpen => state == SessionState.Open;
    /// <summary>
    /// Uses the stored device name, falling back to a default when the device record is gone. A
    /// pairing session shows "new device" and any other session "unknown".
    /// </summary>
    public string Name => DeviceId is { } id ? svc.Devices.Device(id)?.Name ?? UiText.anL() : IsPairing ? "新设备" : "未知";

    public RemoteSession(RemoteService svc, string via, string ip,
                         Func<byte[], Task> send, Action<string> close)
    {
        this.svc = svc;
        Via = via;
        Ip = ip;
        this.send = send;
        this.close = close;
        // The send loop starts at construction, so handshake replies queued by Hello go out
        // without further setup.
        _ = Outbound();
        // Handshake deadline: 20 seconds after construction, a session still in Hello or
        // Authenticating is closed. This also ends sessions whose hello was rejected, if the
        // close-after frame has not already closed them.
        Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => { if (state is SessionState.Hello or SessionState.Authenticating) Close("timeout"); });
    }

    public void Close(string why)
    {
        // Close can be called from Outbound, Receive, the timer and callers elsewhere. The state
        // check makes repeat calls no-ops.
        if (state == SessionState.Closed) return;
        // Captured before the state changes so RemoveSession learns whether this session had
        // counted as open.
        bool wasOpen = IsOpen;
        state = SessionState.Closed;
        // Completing the writer lets Outbound's ReadAllAsync finish once the queue is empty.
        outQueue.Writer.TryComplete();
        eph?.Dispose(); sendCipher?.Dispose(); recvCipher?.Dispose();
        // A throwing transport callback must not stop the session from being unregistered below.
        try { close(why); } catch { }
        svc.RemoveSession(this, wasOpen);
    }

    // ---- outbound -------------------------------------------------------------

    private sealed record OutboundFrame(byte[]? Raw, string? Json, bool CloseAfter = false);

    /// <summary>
    /// Single-reader queue of frames. Raw holds pre-encoded handshake frames sent as is. Json holds
    /// plaintext that Outbound seals just before sending. CloseAfter closes the session after that
    /// frame is written.
    /// </summary>
    private readonly Channel<OutboundFrame> outQueue = Channel.CreateUnbounded<OutboundFrame>(new() { SingleReader = true });

    /// <summary>
    /// Handshake frames are a zero byte followed by UTF-8 JSON, the same layout ParseEnvelope
    /// checks. An object serialized as {"a":1} becomes 8 bytes: 0x00 and then the 7 JSON bytes.
    /// </summary>
    private static byte[] EncodeEnvelope(object plaintext)
    {
        var b = new List<byte> { 0 };
        var payload = JsonSerializer.SerializeToUtf8Bytes(plaintext);
        b.AddRange(payload);
        return b.ToArray();
    }

    /// <summary>
    /// With then set to true, the session closes right after this frame is written. Handshake
    /// rejections use this so the phone gets the error before the socket drops.
    /// </summary>
    private void Enqueue(byte[] raw, bool then = false) => outQueue.Writer.TryWrite(new(raw, null, then));

    /// <summary>
    /// The JSON text is built now but sealed only in Outbound, so encryption happens in the same
    /// order in which frames leave the socket.
    /// </summary>
    private void EncryptAndEnqueue(JsonObject plaintext)
    {
        if (state != SessionState.Open) return;                   // keys not ready; drop rather than send plaintext
        outQueue.Writer.TryWrite(new(null, plaintext.ToJsonString(), false));
    }

    /// <summary>A reply to a request the phone made.</summary>
    private void Send(JsonNode? rid, JsonNode? d)
        => EncryptAndEnqueue(new() { ["id"] = rid?.DeepClone(), [UiText.KZ()] = d });

    /// <summary>
    /// Unsolicited message from host to phone: a type string plus a payload, with an empty object
    /// standing in when d is null.
    /// </summary>
    private void Notice(string t, JsonNode? d)
    {
        var o = new JsonObject { [UiText.anl()] = t };
        o[UiText.fR()] = d ?? new JsonObject();
        EncryptAndEnqueue(o);
    }

    /// <summary>
    /// Drains the queue until Close completes it. Any exception from sealing or sending closes the
    /// session with the error text appended to a reason.
    /// </summary>
    private async Task Outbound()
    {
        try
        {
            await foreach (var (raw, json, closeAfter) in outQueue.Reader.ReadAllAsync())
            {
                // Raw frames are handshake envelopes and go out unencrypted. Everything else is
                // sealed with the host-to-client record key.
                var bytes = raw ?? sendCipher!.Seal(Encoding.UTF8.GetBytes(json!));
                await send(bytes);
                if (closeAfter)
                {
                    Close(UiText.BP());
                    return;
                }
            }
        }
        catch (Exception e) { Close(UiText.Bms() + e.Message); }
    }

    // ---- inbound dispatch ---------------------------------------------------
    public void Receive(byte[] m)
    {
        // Frames after Close are ignored. Empty frames are dropped here, because ParseEnvelope
        // reads m[0] and would otherwise throw and close the session.
        if (state == SessionState.Closed || m.Length == 0) return;
        try
        {
            switch (state)
            {
                case SessionState.Hello:
                    Hello(m);
                    break;
                case SessionState.Authenticating:
                    Verify(m);
                    break;
                case SessionState.Open:
                    // Any authentication failure kills the socket.
                    var d = JsonNode.Parse(recvCipher!.Open(m)) as JsonObject
                            ?? throw new InvalidDataException("不是 JSON");
                    // Not awaited, so several requests can be handled at once and replies may
                    // leave out of order; the phone matches them by id. Dispatch catches its own
                    // exceptions and reports them as error replies.
                    _ = Dispatch(d);
                    break;
            }
        }
        catch (Exception e) { Close("bad message: " + e.Message); }
    }

    /// <summary>
    /// Any frame without the leading zero byte or without a JSON object after it throws. Receive
    /// turns that into Close.
    /// </summary>
    private static JsonObject ParseEnvelope(byte[] m)
    {
        if (m[0] != 0 || JsonNode.Parse(m.AsSpan(1)) is not JsonObject o)
            throw new InvalidDataException("bad envelope");
        return o;
    }

    private void Hello(byte[] m)
    {
        var h = ParseEnvelope(m);
        if (S(h[UiText.lS()]) != UiText.ann()) throw new InvalidDataException("proto");

        // Only wire version 1 is accepted; a missing or non-integer v counts as 0. The error
        // envelope is queued with close-after, and the state advance makes any further frame go to
        // Verify, which throws for want of keys.
        if ((I(h["v"]) ?? 0) != 1)
        {
            Enqueue(EncodeEnvelope(new Envelope3<int, string, string>(1, UiText.TL(), "手机端版本太旧（需要线路协议 1）。请更新手机端。")), then: true);
            state = SessionState.Authenticating; // nothing more will be accepted
            return;
        }

        // The id must be 1 to 64 characters. ct and n must decode to exactly 65 and 16 bytes, the
        // lengths passed to Base64Url.TryDecode.
        hello = S(h["id"]) ?? "";
        if (hello.Length == 0 || hello.Length > 64
            || !Base64Url.TryDecode(S(h["ct"]), 65, out var theirCt)
            || !Base64Url.TryDecode(S(h["n"]), 16, out var theirSalt))
            throw new InvalidDataException("bad hello");

        byte[]? secret;
        // A k_ prefix marks a pairing key: the rest goes to TakePairing, and IsPairing is set only
        // if that returned a secret. Any other id is looked up as an existing device.
        if (hello.StartsWith("k_", StringComparison.Ordinal))
        {
            secret = svc.Devices.TakePairing(hello.Substring(2));
            IsPairing = secret is not null;
        }
        else
        {
            secret = svc.Devices.DeviceSecret(hello);
        }
        if (secret is null)
        {
            // Unknown key AND unknown device look identical except for the message. That's deliberate
            // — the phone should drop back to pairing on either.
            state = SessionState.Authenticating;
            Enqueue(EncodeEnvelope(new Envelope3<int, string, string>(1, UiText.TL(), hello.StartsWith("k_") ? "配对码无效或已过期，请重新配对。" : "此设备已被移除，请重新配对。")), then: true);
            return;
        }

        // Fresh ephemeral key and 16-byte salt per connection. The transcript hash binds the id,
        // both points and both salts into the derived keys.
        eph = RemoteCrypto.NewEphemeral();
        var pub = RemoteCrypto.PublicPoint(eph);
        var ourSalt = RandomNumberGenerator.GetBytes(16);
        var transcript = RemoteCrypto.TranscriptHash(hello, theirCt, theirSalt, pub, ourSalt);
        keys = RemoteCrypto.DeriveKeys(secret, RemoteCrypto.Agree(eph, theirCt), transcript);
        // The long-term secret is wiped as soon as the keys exist. The host MAC sent next lets the
        // phone check the host before it proves itself.
        CryptographicOperations.ZeroMemory(secret);

        state = SessionState.Authenticating;
        Enqueue(EncodeEnvelope(new Envelope5<int, string, string, string, string>(1, UiText.anr(), Base64Url.Encode(pub), Base64Url.Encode(ourSalt), Base64Url.Encode(keys.HostMac()))), false);
    }

    /// <summary>
    /// Second handshake frame. A wrong type, a MAC that is not 32 bytes, or a MAC that MacEquals
    /// rejects throws CryptographicException, and Receive closes the session.
    /// </summary>
    private void Verify(byte[] m)
    {
        if (keys is null) throw new InvalidDataException("no keys");
        var h = ParseEnvelope(m);
        if (S(h[UiText.lS()]) != UiText.aNs() || !Base64Url.TryDecode(S(h[UiText.aNm()]), 32, out var mac) || !RemoteCrypto.MacEquals(mac, keys.ClientMac()))
            throw new CryptographicException("mac");
        sendCipher = new(keys.HostToClientKey);
        recvCipher = new(keys.ClientToHostKey);
        eph?.Dispose(); eph = null;
        state = SessionState.Open;
        // Pairing sessions stay without a DeviceId here. Pair assigns one after creating the
        // device.
        if (!IsPairing) DeviceId = hello;
        svc.OnSessionChanged(this);
    }

    private static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static bool? B(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    private static int? I(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    /// <summary>
    /// Runs f on the WPF dispatcher and completes with its result. Off Windows, an exclusive scheduler
    /// stands in for the UI thread: f, and the continuations of what it starts, run one at a time.
    /// The dispatcher call is a method of its own, so the WPF assembly is only loaded on Windows.
    /// </summary>
    private static Task<TResult> OnUi<TResult>(Func<TResult> f) => OperatingSystem.IsWindows() ? OnDispatcher(f) : Task.Factory.StartNew(f, CancellationToken.None, TaskCreationOptions.None, Ui);
    private static Task<TResult> OnDispatcher<TResult>(Func<TResult> f) => Application.Current.Dispatcher.InvokeAsync(f).Task;
    /// <summary>
    /// Static, so off Windows the UI work of every session runs through this one exclusive
    /// scheduler.
    /// </summary>
    private static readonly TaskScheduler Ui = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;

    // ---- dispatch -----------------------------------------------------------
    private async Task Dispatch(JsonObject f)
    {
        // Cloned once here because a JsonNode can belong to only one parent, and the id is
        // attached to a new reply object.
        var rid = f["id"]?.DeepClone();
        var t = S(f[UiText.aNm()]) ?? "";
        var d = f[UiText.dF()] as JsonObject ?? new JsonObject();

        try
        {
            // A pairing session may only send the two request types that Welcome and Pair handle.
            // Anything else gets a permission-style error.
            if (IsPairing && t != UiText.ann() && t != UiText.BmI())
                throw new StoreException(UiText.@and(), "not-paired");

            JsonNode? result;
            if (t == UiText.ann()) result = await Welcome(d);
            else if (t == UiText.BmI()) result = Pair(d);
            else if (t == UiText.UD()) result = await OnUi<JsonObject>(svc.BuildStatusJson);
            else if (t == UiText.Bmj()) result = await OnUi<JsonNode>(LoadModel);
            else if (t == UiText.BmK()) result = await OnUi<JsonNode>(ChatList);
            else if (t == UiText.Bmk()) result = await OnUi(() => Get(d, rid));
            else if (t == UiText.BmL()) result = await ReadImage(d);
            else if (t == UiText.Bml()) result = await OnUi(() => Pin(d));
            else if (t == UiText.BmM()) result = await SendChat(d, rid);
            else if (t == UiText.Bmm()) result = await OnUi(() => Cancel(d));
            else if (t == UiText.BmN()) result = await OnUi(() => Rename(d));
            else if (t == UiText.Bmn()) result = await OnUi(() => Delete(d));
            else if (t == UiText.BmO()) result = KnowledgeList();
            else if (t == UiText.BmJ()) result = Unpair(rid);
            else if (t.StartsWith(UiText.Bmo(), StringComparison.Ordinal)) result = await CodeCommand(t, d, rid);
            else throw new StoreException(UiText.aNJ(), "未知请求 " + t + "。手机端可能版本过新，请重启 ZENBELIA。");
            // A null result means the handler has already queued its own reply (Get, ExecuteSend)
            // or the reply to Unpair.
            if (result is not null) Send(rid, result);
        }
        catch (Exception e)
        {
            // A StoreException keeps its own code. Malformed input from parsing or base64 decoding
            // shares the bad-request code, and anything else reports "error" with the exception
            // message.
            var (code, msg) = e switch
            {
                StoreException se => (se.Code, se.Message),
                InvalidDataException or FormatException or JsonException => (UiText.aNJ(), e.Message),
                _ => ("error", e.Message),
            };
            EncryptAndEnqueue(new JsonObject { ["id"] = rid, ["err"] = new JsonObject { [UiText.CJ()] = code, ["msg"] = msg } });
        }
    }

    /// <summary>
    /// Marks the device as seen over this session's route, then returns host info, status, the
    /// defaults for a new chat, the image limits that SendChat enforces, LAN addresses and whether
    /// code access is on.
    /// </summary>
    private async Task<JsonNode> Welcome(JsonObject d)
    {
        if (DeviceId is { } did) svc.Devices.Seen(did, Via);
        var status = await OnUi<JsonObject>(svc.BuildStatusJson);
        var cfg = svc.Config.Value;
        return new JsonObject
        {
            ["host"] = Environment.MachineName,
            [UiText.abw()] = RemoteService.AppVersion,
            ["wire"] = 1,
            [UiText.UD()] = status,
            ["defaults"] = new JsonObject { [UiText.Ii()] = cfg.Thinking, [UiText.aCY()] = cfg.ReasoningEffort, [UiText.Ij()] = false, [UiText.BMb()] = cfg.WebDepth, [UiText.IJ()] = cfg.Knowledge, ["refine"] = cfg.Refine != false ? 1 : 0, ["preset"] = cfg.Sampling.Preset },
            [UiText.Bmq()] = new JsonObject { ["images"] = MaxImages, ["imageBytes"] = MaxImageBytes },
            ["lan"] = new JsonArray(svc.LanAddresses().Select(x => (JsonNode?)x).ToArray()),
            [UiText.CJ()] = new JsonObject { [UiText.aNY()] = CodeAllowed },
        };
    }

    /// <summary>
    /// Only a pairing session that has not yet paired can create a device. The new secret travels
    /// once, in this reply, as base64url. IsPairing stays true afterwards, so this connection still
    /// cannot make other requests and the phone has to reconnect with the new id.
    /// </summary>
    private JsonNode Pair(JsonObject d)
    {
        if (!IsPairing) throw new StoreException(UiText.@and(), "请用办公室电脑上显示的 6 位配对码连接。");
        if (DeviceId is not null) throw new StoreException(UiText.@and(), "该连接已完成配对。");
        var (dev, secret) = svc.Devices.AddDevice(S(d["name"]) ?? UiText.anL(), S(d[UiText.anU()]) ?? "");
        DeviceId = dev.Id;
        svc.OnDevicePaired(dev);
        return new JsonObject
        {
            [UiText.anu()] = dev.Id, ["key"] = Base64Url.Encode(secret),
            ["host"] = Environment.MachineName, [UiText.nh()] = svc.Devices.HostId,
            ["lan"] = new JsonArray(svc.LanAddresses().Select(x => (JsonNode?)x).ToArray()),
        };
    }

    /// <summary>
    /// Removes the device and then queues the empty reply directly with close-after, so the socket
    /// closes only once the phone has its answer. Returning null keeps Dispatch from sending a
    /// second reply.
    /// </summary>
    private JsonNode? Unpair(JsonNode? rid)
    {
        var id = DeviceId ?? throw new StoreException(UiText.@and(), "尚未配对");
        svc.RemoveDevice(id, this);
        if (state == SessionState.Open) outQueue.Writer.TryWrite(new(null, new JsonObject { ["id"] = rid?.DeepClone(), [UiText.KZ()] = new JsonObject() }.ToJsonString(), true));
        return null;
    }

    private JsonNode LoadModel()
    {
        var engine = svc.Engine;
        // A default engine state means no model has been chosen. Otherwise loading starts if it is
        // neither ready nor already loading, and the reply returns at once without waiting for the
        // load.
        if (engine.State == default) throw new StoreException(UiText.aNW(), "请在电脑端选择一个模型。");
        if (!engine.IsReady && !engine.IsBusyLoading) engine.Load();
        return new JsonObject();
    }

    /// <summary>
    /// Collection ids are sent as "c:" plus the store id, the same form ExecuteSend checks a chat's
    /// knowledge setting against.
    /// </summary>
    private JsonNode KnowledgeList()
    {
        var knowledge = svc.Knowledge;
        var cols = knowledge.Available ? knowledge.Store.Collections() : new List<Collection>();
        return new JsonObject
        {
            ["embed"] = knowledge.Available && knowledge.EmbeddingInstalled,
            ["collections"] = new JsonArray(cols.Select(c => (JsonNode?)new JsonObject { ["id"] = $"c:{c.Id}", ["name"] = c.Name, ["docs"] = c.Documents }).ToArray()),
        };
    }

    /// <summary>
    /// Accepts only 32 lowercase hex characters or "seed", then a dot and an image extension.
    /// Separators and ".." cannot match, so Path.Combine below stays inside ImageStore.Dir;
    /// "../x.png" is rejected.
    /// </summary>
    static readonly Regex UploadIdRegex = new("^(?:[0-9a-f]{32}|seed)\\.(?:png|jpe?g|gif|webp)$", RegexOptions.Compiled);

    private static async Task<JsonNode> ReadImage(JsonObject d)
    {
        var id = S(d["id"]) ?? "";
        // Validate the shape before touching the disk.
        if (!UploadIdRegex.IsMatch(id)) throw new StoreException(UiText.aNJ(), "非法的图片id。");
        var p = Path.Combine(ImageStore.Dir, id);
        if (!File.Exists(p)) throw new StoreException(UiText.aNI(), "图片已不存在。");
        var bytes = await File.ReadAllBytesAsync(p);
        var ext = Path.GetExtension(id);
        // MIME type by extension, falling back to a default type for any other extension.
        var mime = ext == UiText.aGf() ? UiText.aCJ()
                 : ext == UiText.aGj() ? UiText.aGn()
                 : ext == UiText.aGg() ? UiText.aGO()
                 : ext == UiText.aGH() ? UiText.aGo()
                 : UiText.aGP();
        return new JsonObject { ["mime"] = mime, ["data"] = Convert.ToBase64String(bytes) };
    }

    // ---- chats --------------------------------------------------------------
    private Conversation Find(JsonObject d) => svc.Chats.Conversations.FirstOrDefault(c => c.Id == S(d["id"])) ?? throw new StoreException(UiText.aNI(), "对话已不存在。");

    private JsonNode ChatList() => new JsonObject { ["chats"] = new JsonArray(svc.Chats.Ordered.Select(Brief).ToArray()) };

    /// <summary>
    /// Sets this chat as the streaming baseline before replying with the full conversation, so
    /// later deltas line up with what the reply contained.
    /// </summary>
    private JsonNode? Get(JsonObject d, JsonNode? rid)
    {
        var c = Find(d);
        OpenChat(c);
        Send(rid, new JsonObject { [UiText.Cf()] = Conv(c) });
        return null;
    }

    private JsonNode Rename(JsonObject d)
    {
        var c = Find(d);
        // The title is trimmed and must not be empty; anything over 80 characters is cut to the
        // first 80.
        var title = (S(d["title"]) ?? "").Trim();
        if (title.Length == 0) throw new StoreException(UiText.aNJ(), UiText.aNj());
        c.Title = title.Length > 80 ? title.Substring(0, 80) : title;
        svc.Chats.Save(c);
        return new JsonObject();
    }

    private JsonNode Pin(JsonObject d)
    {
        var c = Find(d);
        // An explicit boolean sets the pin. Without one, the current state is toggled.
        c.Pinned = B(d["pinned"]) ?? !c.Pinned;
        svc.Chats.Save(c);
        return new JsonObject();
    }

    private JsonNode Delete(JsonObject d)
    {
        var c = Find(d);
        // A chat that is generating cannot be removed. Clearing openChatId afterwards stops deltas
        // for the deleted chat.
        if (svc.Runner.IsBusy(c)) throw new StoreException("busy", UiText.aNk());
        svc.Chats.Remove(c);
        if (openChatId == c.Id) openChatId = null;
        return new JsonObject();
    }

    private JsonNode Cancel(JsonObject d)
    {
        svc.Runner.Cancel(S(d["id"]) ?? "");
        return new JsonObject();
    }

    /// <summary>
    /// Handles three modes: regenerate, edit at an index (ignored when regenerating) and a new
    /// message. Images are accepted only for a new message and are decoded and stored off the UI
    /// thread before ExecuteSend runs through OnUi.
    /// </summary>
    private async Task<JsonNode?> SendChat(JsonObject d, JsonNode? rid)
    {
        var text = (S(d[UiText.gz()]) ?? "").Trim();
        var regenerate = B(d[UiText.BMe()]) ?? false;
        var editIndex = regenerate ? null : I(d[UiText.@if()]);
        // Text over 200,000 characters is refused before any image work.
        if (text.Length > 200000) throw new StoreException(UiText.BMF(), "文件太大，不适合在手机上编辑。");

        var images = new List<ImageAttachment>();
        if (!regenerate && editIndex is null && d["images"] is JsonArray list)
        {
            if (list.Count > MaxImages) throw new StoreException(UiText.BMF(), $"{UiText.BMG()}{MaxImages}{UiText.BMg()}");
            foreach (var img in list.OfType<JsonObject>())
            {
                // Invalid base64 throws FormatException, which Dispatch reports with the
                // bad-request code. Size is checked after decoding, against MaxImageBytes.
                var bytes = Convert.FromBase64String(S(img["data"]) ?? "");
                if (bytes.Length > MaxImageBytes) throw new StoreException(UiText.BMF(), $"{UiText.BMH()}{MaxImageBytes / (1024 * 1024)}{UiText.aGm()}");
                var name = S(img["name"]);
                // GetFileName drops any directory part of the name the phone sent.
                var fileName = name is { Length: > 0 } ? Path.GetFileName(name) : UiText.BMh();
                images.Add(await ImageStore.SaveAsync(bytes, fileName));
            }
        }
        // A new message needs text or at least one image. Regenerate and edit are checked against
        // the conversation in ExecuteSend instead.
        if (!regenerate && editIndex is null && text.Length == 0 && images.Count == 0)
            throw new StoreException(UiText.aNJ(), UiText.BMD());

        return await OnUi(() => ExecuteSend(d, rid, text, regenerate, editIndex, images));
    }

    /// <summary>
    /// Runs on the UI thread. It validates the engine and the chat, applies per-request options,
    /// rewrites the message list for the chosen mode, saves, starts generation without awaiting it,
    /// and replies with the full conversation.
    /// </summary>
    private JsonNode? ExecuteSend(JsonObject d, JsonNode? rid, string text, bool regenerate, int? editIndex, List<ImageAttachment> images)
    {
        var engine = svc.Engine;
        if (!engine.IsReady) throw new StoreException(UiText.aNW(), engine.IsBusyLoading ? "模型正在载入。" : "请在电脑端选择一个模型。");
        if (images.Count > 0 && engine.VisionStatus == UiText.ahd()) throw new StoreException(UiText.aNJ(), UiText.BMB());

        var cfg = svc.Config.Value;
        Conversation c;
        var chatId = S(d[UiText.Cf()]);
        // With no chat id, a new conversation takes its knowledge, sampling and refine defaults
        // from config; cfg.Refine is on unless it is exactly false.
        if (chatId is { Length: > 0 }) c = Find(new JsonObject { ["id"] = chatId });
        else c = new Conversation { Knowledge = cfg.Knowledge, Sampling = cfg.Sampling.Clone(), RefinePasses = cfg.Refine != false ? 1 : 0 };
        if (svc.Runner.IsBusy(c)) throw new StoreException("busy", UiText.Bid());

        // Each option falls back to config or to the chat's own value when absent. Effort and
        // depth also fall back when they are not one of their three accepted strings.
        var thinking = B(d[UiText.Ii()]) ?? cfg.Thinking;
        var effortArg = S(d[UiText.aCY()]);
        var effort = effortArg == UiText.LW() || effortArg == UiText.Lx() || effortArg == UiText.Lq() ? effortArg : cfg.ReasoningEffort;
        var web = B(d[UiText.Ij()]) ?? c.WebSearch;
        var depthArg = S(d[UiText.BMb()]);
        var depth = depthArg == UiText.Il() || depthArg == UiText.EL() || depthArg == UiText.IM() ? depthArg : cfg.WebDepth;
        // A present key wins even when its value is null, which clears knowledge. The value is
        // kept only if it is empty, one special value, or "c:" plus the id of an existing
        // collection.
        var knowledge = d.ContainsKey(UiText.IJ()) ? S(d[UiText.IJ()]) ?? "" : c.Knowledge;
        if (knowledge.Length > 0 && knowledge != UiText.Go() && !svc.Knowledge.Store.Collections().Any(col => $"c:{col.Id}" == knowledge))
            knowledge = "";
        // Refine is clamped to 0 or 1: a request for 3 gives 1 and -2 gives 0.
        var refine = Math.Clamp(I(d["refine"]) ?? c.RefinePasses, 0, 1);
        var preset = S(d["preset"]);
        // Only three preset names are accepted. Switching presets replaces Sampling wholesale with
        // just that preset, dropping any other sampling settings of the chat.
        if (preset == UiText.IO() || preset == UiText.EL() || preset == UiText.aiF())
        {
            if (preset != c.Sampling?.Preset) c.Sampling = new SamplingOptions { Preset = preset };
        }
        c.WebSearch = web;
        c.Knowledge = knowledge;
        c.RefinePasses = refine;

        if (regenerate)
        {
            // Regenerate drops one trailing message of a given role, then requires the new last
            // message to have the role new messages are added with at 496; otherwise there is
            // nothing to answer.
            if (c.Messages.Count > 0 && c.Messages[^1].Role == UiText.JJ()) c.Messages.RemoveAt(c.Messages.Count - 1);
            if (c.Messages.Count == 0 || c.Messages[^1].Role != UiText.Io())
                throw new StoreException(UiText.aNJ(), UiText.BMC());
        }
        else if (editIndex is { } idx)
        {
            // The index must point at a message of the role new messages use. Any other index is
            // rejected before the list changes.
            if (idx < 0 || idx >= c.Messages.Count || c.Messages[idx].Role != UiText.Io())
                throw new StoreException(UiText.aNJ(), UiText.BMc());
            var original = c.Messages[idx];
            var kept = original.Images.Where(ImageStore.Exists).ToList();
            if (text.Length == 0 && kept.Count == 0 && original.Attachments.Count == 0)
                throw new StoreException(UiText.aNJ(), UiText.BMD());
            // Truncates from the edited message on. With 6 messages and idx 2, RemoveRange(2, 4)
            // leaves 2 and the replacement makes 3; attachments and images that still exist carry
            // over.
            c.Messages.RemoveRange(idx, c.Messages.Count - idx);
            c.Messages.Add(new ChatMessage { Role = UiText.Io(), Content = text, Attachments = original.Attachments.ToList(), Images = kept });
            // When the first message is edited, the title is recomputed only if it still equals
            // the fallback derived from the old text, so a title the user chose is kept.
            if (idx == 0 && c.Title == ChatRunner.FallbackTitle(original.Content.Length > 0 ? original.Content : c.Title))
                c.Title = ChatRunner.FallbackTitle(text.Length > 0 ? text : c.Title);
        }
        else
        {
            // The first message of a chat names it from its text, or from a prefix plus the first
            // image's name when the text is empty. SendChat guarantees an image exists in that
            // case.
            if (c.Messages.Count == 0) c.Title = ChatRunner.FallbackTitle(text.Length > 0 ? text : UiText.BdW() + images[0].Name);
            c.Messages.Add(new ChatMessage { Role = UiText.Io(), Content = text, Images = images });
        }

        svc.Chats.Add(c);
        svc.Chats.Save(c);
        var options = new ChatRunOptions(thinking, effort, knowledge, web, depth, c.JsonMode, c.JsonSchema, c.Sampling ?? new SamplingOptions(), refine, B(d["fu"]) ?? false);
        // openChatId is cleared before generation starts, so deltas raised during the synchronous
        // part of GenerateAsync are dropped. OpenChat then re-baselines, and the full conversation
        // in the reply carries that state.
        if (openChatId == c.Id) openChatId = null;
        svc.Runner.GenerateAsync(c, options, _ => { }, CancellationToken.None);
        OpenChat(c);
        Send(rid, new JsonObject { [UiText.Cf()] = Conv(c) });
        return null;
    }

    /// <summary>Record this as the chat the phone is looking at, so streaming deltas have a baseline.</summary>
    private void OpenChat(Conversation c)
    {
        openChatId = c.Id;
        // The baseline is taken from the message still streaming, matching the content the phone
        // receives in the reply. Only text appended after this point is sent as deltas.
        var last = c.Messages.LastOrDefault(m => m.Streaming);
        sent.Message = last;
        sent.SentContent = last?.Content ?? "";
        sent.SentReasoning = last?.Reasoning ?? "";
        sent.StatusText = last is null ? null : WebStatus(last);
        // Left null so the next delta always restates the thinking time.
        sent.ThinkSeconds = null;
        sent.RefineJson = last is null ? null : RefineState(last)?.ToJsonString();
    }

    /// <summary>Sends what changed on a message of the chat the phone has open, relative to what
    /// was sent before.</summary>
    internal void PushMessageDelta(Conversation c, ChatMessage m, bool finished)
    {
        // Deltas go only to an open, paired session viewing this chat, and only for messages still
        // in the list.
        if (!IsOpen || IsPairing || c.Id != openChatId) return;
        var index = c.Messages.IndexOf(m);
        if (index < 0) return;

        // If this is a new assistant bubble, nothing the phone has seen applies. Re-baseline on it.
        if (sent.Message != m) { sent.Message = m; sent.SentContent = sent.SentReasoning = ""; sent.StatusText = null; sent.ThinkSeconds = null; sent.RefineJson = null; }

        var o = new JsonObject { [UiText.Cf()] = c.Id, ["index"] = index };
        // Str sends only what changed: with last "Hel" and content "Hello" it sets "c+" to "lo";
        // with content "Hi" it replaces the whole text under "c"; equal text adds nothing.
        Str(o, "c", m.Content, ref sent.SentContent);
        Str(o, UiText.lS(), m.Reasoning, ref sent.SentReasoning);
        var status = WebStatus(m);
        if (status != sent.StatusText) o[UiText.UD()] = sent.StatusText = status;
        // Live throughput, token count and prefill progress are sent with every delta while they
        // are positive, not only when they change.
        if (m.LiveTps  > 0) o["tps"] = Math.Round(m.LiveTps);
        if (m.LiveTokens > 0) o["tok"] = m.LiveTokens;
        if (m.PrefillTotal > 0 && m.PrefillDone < m.PrefillTotal) o["prefill"] = new JsonArray(m.PrefillDone, m.PrefillTotal);
        int? sec = m.ThinkSeconds is { } s ? (int)Math.Round(s) : null;
        // Thinking seconds are rounded and sent when they change to a non-null value.
        if (sec != sent.ThinkSeconds && sec is not null) o["thinkSec"] = sent.ThinkSeconds = sec;
        var refine = RefineState(m);
        var refineJson = refine?.ToJsonString();
        // The refine dock goes out when it changes. On the finishing delta it is sent only if a
        // dock was sent before, because otherwise the full message at 551 carries the outcome.
        if (refine is not null && refineJson != sent.RefineJson && (!finished || sent.RefineJson is not null))
            o["refined"] = refine;
        sent.RefineJson = refineJson;
        // The finishing delta carries the complete message. Clearing sent.Message makes the next
        // delta for any message start a fresh baseline.
        if (finished)
        {
            o[UiText.BP()] = true;
            o[UiText.aNm()] = Msg(m);
            sent.Message = null;
        }
        Notice(UiText.iN(), o);
    }

    /// <summary>
    /// Compares with ordinal StartsWith, so an appended tail goes under key + "+" and anything else
    /// resends the whole value. The ref baseline advances in both cases.
    /// </summary>
    private static void Str(JsonObject o, string k, string v, ref string last) { if (v == last) return; if (v.StartsWith(last, StringComparison.Ordinal)) o[k + "+"] = v.Substring(last.Length); else o[k] = v; last = v; }

    /// <summary>
    /// One status line for a streaming message, chosen in priority order: web progress, a running
    /// refine pass, a knowledge note before any content, then prefill percentage. For example, 300
    /// of 1200 prefilled gives 25% by integer division.
    /// </summary>
    private static string? WebStatus(ChatMessage m)
    {
        if (!m.Streaming) return null;
        if (m.WebStatus is { } s) return m.WebTotal <= 0 ? s : $"{s} · {m.WebDone}/{m.WebTotal}{UiText.CH()}";
        if (m.Refine is { Running: true } r) return r.Passes.Count == 0 ? "校对？" : $"来回第 {r.Passes.Count}{UiText.Gu()}";
        if (m.KnowledgeNote is  { } note && m.Content.Length == 0) return note;
        if (m.PrefillTotal > 0 && m.PrefillDone < m.PrefillTotal) return $"读取 {100 * m.PrefillDone / m.PrefillTotal}%";
        return null;
    }

    /// <summary>The dock the desktop draws under a reply, already decided. Null at rest: a plain
    /// answer travels with no trace of a feature that wasn't used.</summary>
    private static JsonObject? RefineState(ChatMessage m)
    {
        // No dock when refine never ran, or when it is idle with no passes.
        if (m.Refine is not { } l || (!l.Running && l.Passes.Count == 0)) return null;
        var d = RefineDock.Of(l, m.Content);
        var o = new JsonObject
        {
            ["phase"] = d.Done ? UiText.BP() : d.Revising ? "rev" : "chk",
            [UiText.dF()] = Math.Round(d.Progress, 3),
            ["sec"] = (int)d.Elapsed,
            ["title"] = d.Title,
            ["sub"] = d.Sub,
        };
        // Optional fields are added only when set, so the phone can tell absence from false.
        if (d.Tick is { Length: > 0 } tk) o["tick"] = tk;
        if (d.Scanning) o["scanning"] = true;
        // Points the reply is being corrected against, so the phone can list them rather than just
        // saying "checking".
        if (d.Revising && d.Pass?.Issues is { Count: > 0 } iss)
            o["items"] = new JsonArray(iss.Select(x => (JsonNode?)new JsonObject { ["sev"] = x.Severity, [UiText.gz()] = x.Problem }).ToArray());
        // Fixed and kept counts exist only in the done phase.
        if (d.Done) { o["fix"] = d.Fixed; o["kept"] = d.Kept; }
        return o;
    }

    /// <summary>A suggested next question appeared or the follow-up call had nothing to offer.</summary>
    internal void PushFollowUps(Conversation c, ChatMessage m)
    {
        // Same gating as PushMessageDelta. "pending" tells the phone whether suggestions are still
        // coming, and the list is included only when non-empty.
        if (!IsOpen || IsPairing || c.Id != openChatId) return;
        var i = c.Messages.IndexOf(m);
        if (i < 0) return;
        var o = new JsonObject { [UiText.Cf()] = c.Id, ["index"] = i, ["pending"] = m.FollowUpsPending };
        if (m.FollowUps is { Count: > 0 } list) o["list"] = new JsonArray(list.Select(x => (JsonNode?)x).ToArray());
        Notice(UiText.adv(), o);
    }

    /// <summary>Something on the desktop changed and the phone should look again.</summary>
    internal void PushConversationsCleared() => Notice("chats", null);

    /// <summary>
    /// Pushes a new status payload, the same kind of object returned for the status request.
    /// </summary>
    internal void PushPayload(JsonNode w) => Notice(UiText.UD(), w);

    /// <summary>
    /// Full conversation for the chat view, with every message through Msg. Brief below is the
    /// lighter list entry without messages.
    /// </summary>
    private JsonObject Conv(Conversation c) => new()
    {
        ["id"] = c.Id, ["title"] = c.Title, ["pinned"] = c.Pinned, ["updated"] = T(c.Updated),
        ["busy"] = svc.Runner.IsBusy(c),
        [UiText.Ij()] = c.WebSearch, [UiText.IJ()] = c.Knowledge, ["refine"] = c.RefinePasses,
        ["preset"] = c.Sampling?.Preset ?? UiText.IO(),
        ["msgs"] = new JsonArray(c.Messages.Select(m => (JsonNode?)Msg(m)).ToArray()),
    };

    private JsonNode Brief(Conversation c) => new JsonObject
    {
        ["id"] = c.Id, ["title"] = c.Title, ["pinned"] = c.Pinned, ["updated"] = T(c.Updated),
        ["busy"] = svc.Runner.IsBusy(c),
    };

    /// <summary>
    /// Optional fields appear only when they carry data, so a plain answer stays small. Source
    /// snippets over 300 characters are cut to 300 plus a suffix.
    /// </summary>
    private static JsonObject Msg(ChatMessage m)
    {
        var o = new JsonObject
        {
            ["role"] = m.Role, [UiText.gz()] = m.Content, ["time"] = T(m.Time),
        };
        if (m.Reasoning.Length > 0) o[UiText.Ii()] = m.Reasoning;
        if (m.ThinkSeconds is { } s) o["thinkSec"] = Math.Round(s);
        if (m.Images.Count > 0) o["images"] = new JsonArray(m.Images.Select(g => (JsonNode?)new JsonObject { ["id"] = g.Id, ["w"] = g.Width, ["h"] = g.Height, ["name"] = g.Name }).ToArray());
        if (m.Attachments.Count > 0) o["files"] = new JsonArray(m.Attachments.Select(f => (JsonNode?)new JsonObject { ["name"] = f.Name, ["size"] = f.Size }).ToArray());
        if (m.Role == UiText.JJ() && m.Sources is { Count: > 0 } srcs) o["srcs"] = new JsonArray(srcs.Select(x => (JsonNode?)new JsonObject { ["n"] = x.Index, [UiText.cv()] = x.Url == null ? "本地" : UiText.Ij(), ["title"] = x.Name, ["url"] = x.Url, ["loc"] = x.Location, ["snip"] = x.Snippet.Length > 300 ? x.Snippet.Substring(0, 300) + UiText.Gu() : x.Snippet }).ToArray());
        if (m.Role == UiText.JJ() && m.Web is { } w) o[UiText.Ij()] = new JsonObject
        {
            ["queries"] = new JsonArray(w.Queries.Select(x => (JsonNode?)x).ToArray()), ["read"] = w.Read, ["sec"] = Math.Round(w.Seconds, 1), ["note"] = w.Note,
        };
        if (m.KnowledgeNote is { } note && m.Role == UiText.JJ()) o["note"] = note;
        if (m.Stats is { } stats) o["stats"] = new JsonObject
        {
            ["tps"] = Math.Round(stats.TokensPerSecond), ["tok"] = stats.Tokens, ["ptok"] = stats.PromptTokens, ["pms"] = Math.Round(stats.PromptMs),
        };
        if (m.Error is { } e) o["error"] = e;
        if (m.Finish is { } fin) o[UiText.aNs()] = fin;
        if (m.Refine is { Running: false } rr) o["refine"] = rr.Headline();     // running dock travels as `refined`
        if (m.Role == UiText.JJ() && m.FollowUps is { Count: > 0 } fu) o["fu"] = new JsonArray(fu.Select(x => (JsonNode?)x).ToArray());
        if (m.FollowUpsPending) o["fuPending"] = true;
        if (m.Streaming)        o["live"] = true;
        // A live message with refine running also carries the current dock, so a phone opening the
        // chat mid-refine sees it at once.
        if (m.Streaming && m.Refine is { Running: true }
            && RefineState(m) is { } ls) o["refined"] = ls;
        return o;
    }

    // ---- code ----------------------------------------------------------------

    private bool CodeAllowed => DeviceId is { } id && svc.Devices.CodeAllowed(id);
    /// <summary>
    /// Every code command runs this first, so a device without code permission gets a permission
    /// error with its name in the message.
    /// </summary>
    private void RequireCode()
    {
        if (!CodeAllowed) throw new StoreException(UiText.aNu(),
            $"「{Name}」暂无代客开发权限。在电脑的 ZENBELIA「手机」里开启。");
    }

    private void RequireModel()
    {
        var engine = svc.Engine;
        // A mock model set on CodeTaskManager lets code commands proceed even when the engine is
        // not ready.
        if (!engine.IsReady && CodeTaskManager.MockModel == null) throw new StoreException(UiText.aNW(), engine.IsBusyLoading ? "模型正在载入。" : "请在电脑端选择一个模型。");
    }

    private static JsonObject ProjectToJson(FileEntry p) => new()
    {
        ["id"] = p.Id, ["name"] = p.Name, ["path"] = p.Path, ["created"] = p.Created,
    };

    /// <summary>
    /// One snapshot for the phone's code screen: engine state, tool availability, projects, tasks,
    /// usage quota, previews, runs and the terminal count. It is called through OnUi.
    /// </summary>
    private JsonNode CodeList()
    {
        var engine = svc.Engine;
        var L = svc.License;
        var usage = L.CodeUsage;
        return new JsonObject
        {
            [UiText.aNY()] = true,
            ["ready"]   = engine.IsReady,
            [UiText.bp()] = engine.IsBusyLoading,
            [UiText.acP()] = engine.IsReady ? engine.Model.Name : null,
            ["maxCtx"]  = engine.IsReady ? engine.MaxContext : null,
            [UiText.aNy()] = AgentSessionManager.ResolveBundledPath() != null,
            ["cloud"]   = AgentSessionManager.FindGitBashPath() != null,
            ["projects"] = new JsonArray(svc.CodeTasks.ListProjects().Select(p => (JsonNode?)ProjectToJson(p)).ToArray()),
            ["root"]     = svc.CodeTasks.ProjectsRoot,
            ["tasks"]    = new JsonArray(svc.CodeTasks.Tasks.Select(t => (JsonNode?)CodeTaskManager.SerializeTask(t)).ToArray()),
            ["usage"]    = new JsonObject { ["used"] = usage.Used, ["limit"] = usage.Limit, ["unlimited"] = L.CodeUnlimited },
            ["previews"] = new JsonArray(svc.Previews.All.Select(p => (JsonNode?)DevServerHost.SessionToJson(p)).ToArray()),
            ["runs"]     = new JsonArray(svc.Runs.All.Select(r => (JsonNode?)SessionManager.ToJson(r)).ToArray()),
            [UiText.anD()] = svc.Terminals.Sessions.Count,
        };
    }

    /// <summary>
    /// Full terminal list; CodeList sends only the count.
    /// </summary>
    private JsonObject TermList() => new()
    {
        [UiText.anD()] = new JsonArray(svc.Terminals.Sessions.Select(s => (JsonNode?)TerminalToJson(s)).ToArray()),
    };

    private static JsonNode TerminalToJson(TerminalSession t) => new JsonObject
    {
        ["id"] = t.Id, ["title"] = t.Title,
        [UiText.ani()] = t.Kind == SessionKind.Agent ? UiText.aNy() : UiText.bS(),
        ["exited"] = t.Exited,
        ["cols"] = t.Cols, ["rows"] = t.Rows,
        [UiText.ge()] = t.Folder,
        [UiText.BMa()] = T(t.Started),
    };

    /// <summary>
    /// Runs every code and dev-tool command. The nested helpers resolve ids into a task or project
    /// or throw a not-found error, and Offset reads a numeric field as a double so values beyond
    /// int range work, with missing meaning 0.
    /// </summary>
    private async Task<JsonNode?> CodeCommand(string command, JsonObject args, JsonNode? rid)
    {
        RequireCode();
        var tasks = svc.CodeTasks;

        CodeTask ResolveTask() => tasks.FindTaskById(S(args["id"]) ?? "") ?? throw new StoreException(UiText.aNI(), UiText.BMd());
        FileEntry ResolveProject() => tasks.FindProjectById(S(args[UiText.anJ()]) ?? "") ?? throw new StoreException(UiText.aNI(), UiText.BME());
        long Offset(string key) => (long)(args[key]?.GetValue<double>() ?? 0);

        // Failures from the task, preview and run managers are mapped to StoreException codes:
        // missing item, bad request, "busy" for InvalidOperationException, permission, and "error"
        // for I/O, so Dispatch reports them consistently.
        try
        {
            if (command == UiText.BMI()) return await OnUi<JsonNode>(CodeList);
            if (command == UiText.BMK())
            {
                var project = tasks.CreateProject(S(args["name"]) ?? "");
                return new JsonObject { [UiText.anJ()] = ProjectToJson(project) };
            }
            if (command == UiText.BMk())
                return new JsonObject { ["tasks"] = new JsonArray(tasks.Tasks.Select(t => (JsonNode?)CodeTaskManager.SerializeTask(t)).ToArray()) };
            // Opening a task makes it the one whose events PushCodeTaskEvent forwards, and the
            // reply holds its full details.
            if (command == UiText.BMl())
            {
                var task = ResolveTask();
                openCodeTaskId = task.Id;
                return new JsonObject { [UiText.anI()] = tasks.SerializeTaskDetails(task) };
            }
            if (command == UiText.BMm())
            {
                openCodeTaskId = null;
                return new JsonObject();
            }
            // Starting a task needs a model, caps the text at 100,000 characters, falls back to a
            // default mode, and records this device's Name as the requester. The new task becomes
            // the open one.
            if (command == UiText.BMO())
            {
                RequireModel();
                var project = ResolveProject();
                var text = S(args[UiText.gz()]) ?? "";
                if (text.Length > 100000) throw new StoreException(UiText.BMF(), "文件太大，不适合在手机上编辑。");
                var task = await tasks.StartTaskAsync(project.Path, text, S(args[UiText.aRd()]) ?? UiText.rj(), Name);
                openCodeTaskId = task.Id;
                return new JsonObject { [UiText.anI()] = tasks.SerializeTaskDetails(task) };
            }
            // The reply is sent only when RunTurnAsync's task completes. Events raised meanwhile
            // reach the phone through PushCodeTaskEvent because the task is marked open first.
            if (command == UiText.BMp())
            {
                RequireModel();
                var task = ResolveTask();
                var text = S(args[UiText.gz()]) ?? "";
                if (text.Length > 100000) throw new StoreException(UiText.BMF(), "文件太大，不适合在手机上编辑。");
                openCodeTaskId = task.Id;
                await tasks.RunTurnAsync(task, text, false);
                return new JsonObject();
            }
            if (command == UiText.BMQ())
            {
                tasks.CancelTask(ResolveTask());
                return new JsonObject();
            }
            if (command == UiText.BMq())
            {
                tasks.SetTaskMode(ResolveTask(), S(args[UiText.aRd()]) ?? "");
                return new JsonObject();
            }
            if (command == UiText.BMT())
            {
                tasks.RenameTask(ResolveTask(), S(args["title"]) ?? "");
                return new JsonObject();
            }
            if (command == UiText.BMt())
            {
                var task = ResolveTask();
                tasks.RemoveTask(task);
                if (openCodeTaskId == task.Id) openCodeTaskId = null;
                return new JsonObject();
            }
            if (command == UiText.BMv())
            {
                tasks.CompleteRequest(ResolveTask(), S(args[UiText.anj()]) ?? "", S(args[UiText.BMY()]) ?? UiText.TL(), S(args[UiText.acn()]), args[UiText.tT()] as JsonObject);
                return new JsonObject();
            }
            // Diffs are computed on the thread pool; a missing turn index means 0.
            if (command == UiText.BMW())
            {
                var task = ResolveTask();
                return await Task.Run(() => tasks.GetTurnDiff(task, I(args[UiText.Ty()]) ?? 0));
            }
            if (command == UiText.BMi())
            {
                var task = ResolveTask();
                return await Task.Run(() => tasks.GetFileDiff(task, I(args[UiText.Ty()]) ?? 0, S(args["path"]) ?? ""));
            }
            // A path of null restores the whole snapshot and a non-empty path restores one file.
            // Preview sessions of the project are stopped after the restore.
            if (command == UiText.BMJ())
            {
                var task = ResolveTask();
                var path = S(args["path"]);
                var result = await Task.Run(() => tasks.RestoreSnapshot(task, I(args[UiText.Ty()]) ?? 0, path is { Length: > 0 } ? path : null));
                svc.Previews.StopSessionsForProject(task.Project);
                return result;
            }
            if (command == UiText.BMw()) return ProjectInspector.InspectProject(ResolveProject().Path);
            if (command == UiText.BML()) return FileListing(ResolveProject(), S(args["path"]) ?? "");
            if (command == UiText.BMj())
            {
                var project = ResolveProject();
                var path = S(args["path"]) ?? "";
                return await ReadFile(project, path, Offset(UiText.BMy()));
            }
            if (command == UiText.BMX())
            {
                var project = ResolveProject();
                var session = svc.Previews.StartSession(project.Path, S(args[UiText.aW()]), S(args["root"]));
                return new JsonObject { [UiText.tN()] = DevServerHost.SessionToJson(session) };
            }
            if (command == UiText.BMu())
            {
                var session = svc.Previews.FindSession(S(args["id"]) ?? "");
                return new JsonObject { [UiText.tN()] = session != null ? DevServerHost.SessionToJson(session) : null };
            }
            if (command == UiText.BMN())
            {
                svc.Previews.StopSession(S(args["id"]) ?? "");
                return new JsonObject();
            }
            // The optional body arrives base64-encoded. The proxied request is cancelled after 90
            // seconds, and the token source is disposed after the await.
            if (command == UiText.BMx())
            {
                var body = S(args[UiText.xa()]);
                var bytes = body is { Length: > 0 } ? Convert.FromBase64String(body) : null;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                return await svc.Previews.ProxyRequestAsync(S(args["id"]) ?? "", S(args[UiText.Bhc()]) ?? UiText.BIZ(), S(args["path"]) ?? "/", args[UiText.aqv()] as JsonObject, bytes, cts.Token);
            }
            if (command == UiText.BMn()) return svc.Previews.ReadResponseChunk(S(args[UiText.BMZ()]) ?? "", Offset(UiText.BMy()));
            // With no command given, the project inspector's run entry supplies the command, and
            // its kind is used unless the phone gave one. A project with no such entry is a bad
            // request.
            if (command == UiText.BMR())
            {
                var project = ResolveProject();
                var cmd = S(args[UiText.aW()]);
                var kind = S(args[UiText.ani()]);
                if (string.IsNullOrWhiteSpace(cmd))
                {
                    var run = ProjectInspector.InspectProject(project.Path)[UiText.abw()] ?? throw new StoreException(UiText.aNJ(), UiText.BMz());
                    cmd = (string?)run[UiText.aW()];
                    kind ??= (string?)run[UiText.ani()];
                }
                var started = svc.Runs.Start(project.Path, cmd, kind ?? UiText.aQv());
                return new JsonObject { [UiText.lU()] = SessionManager.ToJson(started) };
            }
            // Waits up to 10 seconds for a snapshot. Width defaults to 1280 and is clamped to
            // 320..2560, so 4000 becomes 2560.
            if (command == UiText.BMr())
            {
                var run = svc.Runs.GetSession(S(args["id"]) ?? "") ?? throw new StoreException(UiText.aNI(), UiText.BmA());
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                return await svc.Runs.WaitForSnapshot(run, I(args[UiText.Bma()]) ?? 0, Math.Clamp(I(args[UiText.BmB()]) ?? 1280, 320, 2560), cts.Token);
            }
            // Output is read from the given offset, and the run's state and exit code are added to
            // the same object.
            if (command == UiText.BMo())
            {
                var run = svc.Runs.GetSession(S(args["id"]) ?? "") ?? throw new StoreException(UiText.aNI(), "运行已不存在。");
                var o = svc.Runs.ReadOutput(run, Offset(UiText.alQ()));
                o[UiText.tC()] = run.State;
                o[UiText.aQu()] = run.ExitCode;
                return o;
            }
            // Coordinates are read as doubles, defaulting to 0. A non-null string from SendInput
            // becomes a bad-request error.
            if (command == UiText.BMS())
            {
                var run = svc.Runs.GetSession(S(args["id"]) ?? "") ?? throw new StoreException(UiText.aNI(), UiText.BmA());
                var kind = S(args[UiText.ani()]) ?? UiText.BmC();
                var x = args[UiText.em()]?.GetValue<double>() ?? 0d;
                var y = args[UiText.uz()]?.GetValue<double>() ?? 0d;
                var error = await svc.Runs.SendInput(run, kind, x, y, I(args[UiText.Bmc()]) ?? 0, S(args[UiText.gz()]));
                if (error != null) throw new StoreException(UiText.aNJ(), error);
                return new JsonObject();
            }
            if (command == UiText.BMM())
            {
                svc.Runs.Stop(S(args["id"]) ?? "");
                return new JsonObject();
            }
            if (command == UiText.BMs()) return TermList();
            // Subscribing adds the id to codeSubs so AppendTerminalOutput starts buffering for
            // this session. The reply carries the last 262,144 characters as the starting screen.
            if (command == UiText.BMV())
            {
                var id = I(args["id"]) ?? 0;
                var s  = svc.Terminals.FindById(id) ?? throw new StoreException(UiText.aNI(), "原预览已结束。");
                lock (codeSubs) codeSubs.Add(id);
                return new JsonObject
                {
                    ["id"] = id, ["title"] = s.Title,
                    ["cols"] = s.Cols, ["rows"] = s.Rows,
                    ["exited"] = s.Exited,
                    [UiText.Bmd()] = s.ReadTail(262144),
                };
            }
            if (command == UiText.BMU())
            {
                lock (codeSubs) codeSubs.Remove(I(args["id"]) ?? 0);
                return new JsonObject();
            }
            // Input for a terminal is capped at 65,536 characters before being forwarded.
            if (command == UiText.BMP())
            {
                var s = svc.Terminals.FindById(I(args["id"]) ?? 0) ?? throw new StoreException(UiText.aNI(), "原预览已结束。");
                var given = S(args["data"]) ?? "";
                if (given.Length > 65536) throw new StoreException(UiText.BMF(), "长终端");
                s.ForwardOutput(given);
                return new JsonObject();
            }
        }
        catch (StoreException) { throw; }
        catch (KeyNotFoundException x) { throw new StoreException(UiText.aNI(), x.Message); }
        catch (InvalidDataException x) { throw new StoreException(UiText.aNJ(), x.Message); }
        catch (InvalidOperationException x) { throw new StoreException("busy", x.Message); }
        catch (UnauthorizedAccessException x) { throw new StoreException(UiText.@and(), x.Message); }
        catch (IOException x) { throw new StoreException("error", x.Message); }
        // Reached when no command matched; the same message Dispatch uses for an unknown request
        // type.
        throw new StoreException(UiText.aNJ(), "未知请求 " + command + "。手机端可能版本过新，请重启 ZENBELIA。");
    }

    /// <summary>A running task's event, sent only for the task the phone has open.</summary>
    internal void PushCodeTaskEvent(CodeTask t, JsonObject e)
    {
        // Cloned because Notice attaches the payload to a new object and one event object may be
        // pushed to several sessions.
        if (!IsOpen || IsPairing || openCodeTaskId != t.Id || !CodeAllowed) return;
        Notice(UiText.CJ(), e.DeepClone());
    }

    internal void PushCodeTasksChanged()
    {
        // Task list, output, preview and terminal notices go to every open, paired session with
        // code permission, whichever task it has open.
        if (!IsOpen || IsPairing || !CodeAllowed) return;
        Notice(UiText.anH(), null);
    }

    internal void PushCodeOutput(CodeTask t, string kind, string text, string req)
    {
        if (!IsOpen || IsPairing || !CodeAllowed) return;
        Notice(UiText.anh(), new JsonObject
        {
            [UiText.anI()] = t.Id, ["title"] = t.Title, [UiText.ani()] = kind, [UiText.gz()] = text,
            [UiText.anJ()] = t.ProjectName, [UiText.anj()] = req,
        });
    }

    internal void PushPreviewUpdate(DevServerHost.Session s)
    {
        if (!IsOpen || IsPairing || !CodeAllowed) return;
        Notice(UiText.anK(), DevServerHost.SessionToJson(s));
    }

    internal void PushTerminalsChanged()
    {
        if (!IsOpen || IsPairing || !CodeAllowed) return;
        Notice(UiText.anD(), null);
    }

    // ---- files ------------------------------------------------------------------

    private static string ResolvePath(FileEntry p, string seed)
    {
        // Treats forward slashes as separators and strips leading ones so the seed is read as
        // relative, and lets GetFullPath collapse "..". The result must be the root itself or
        // begin with root plus a separator, so a sibling folder such as root + "2" does not pass
        // the prefix test.
        var root = Path.GetFullPath(p.Path).TrimEnd('\\');
        var full = Path.GetFullPath(Path.Combine(root, seed.Replace('/', '\\').TrimStart('\\')));
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            throw new StoreException(UiText.@and(), "路径不在项目目录内。");
        return full;
    }

    private static JsonObject FileListing(FileEntry p, string rel)
    {
        // The folder must resolve inside the project and exist.
        var abs = ResolvePath(p, rel);
        if (!Directory.Exists(abs)) throw new StoreException(UiText.aNI(), "该文件夹不是要目录。");
        var dir = new DirectoryInfo(abs);
        var items = new JsonArray();
        // Skips one fixed name, lists folders before files, sorts by name ignoring case, and stops
        // at 2000 entries.
        foreach (var x in dir.EnumerateFileSystemInfos().Where(x => x.Name != UiText.aTL()).OrderBy(x => x is FileInfo).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Take(2000))
        {
            items.Add(new JsonObject
            {
                ["name"]  = x.Name,
                ["dir"]   = x is DirectoryInfo,
                ["size"]  = x is FileInfo fi ? fi.Length : null,
                ["mod"]   = T(x.LastWriteTime),
                ["skip"]  = x is DirectoryInfo && Snapshots.IgnoredDirs.Contains(x.Name) ? true : null,
            });
        }
        // The project root is reported as an empty path.
        var relPath = Snapshots.Rel(Path.GetFullPath(p.Path), abs);
        return new JsonObject
        {
            ["path"]    = relPath == UiText.Ep() ? "" : relPath,
            ["items"]   = items,
        };
    }

    /// <summary>Bounded read: the whole file when it is at most 1 MB and no offset is given,
    /// otherwise one chunk from the offset.</summary>
    private static async Task<JsonObject> ReadFile(FileEntry p, string rel, long offset)
    {
        var abs = ResolvePath(p, rel);
        if (!File.Exists(abs)) throw new StoreException(UiText.aNI(), "找不到该文件。");
        var len = new FileInfo(abs).Length;

        // The content type comes from the extension, with octet-stream as the fallback; Markdown
        // is forced to text/markdown.
        var mime = new FileExtensionContentTypeProvider().TryGetContentType(abs, out var t) ? t : "application/octet-stream";
        if (Path.GetExtension(abs).Equals(".md", StringComparison.OrdinalIgnoreCase)) mime = "text/markdown";

        var info = new JsonObject
        {
            ["path"]  = rel,
            ["size"]  = len,
            ["mime"]  = mime,
            ["name"]  = Path.GetFileName(abs),
        };

        // The share flags let other processes keep writing to or deleting the file while it is
        // read.
        await using var stream = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Small files read from offset 0 come back whole: as text when neither the bytes nor the
        // MIME prefix mark them as binary, otherwise as base64 with offset 0.
        if (offset == 0 && len <= 1024 * 1024)
        {
            var buf = new byte[len];
            await stream.ReadExactlyAsync(buf);
            if (!Snapshots.IsBinary(buf) && !mime.StartsWith(UiText.Bmh()))
            {
                info[UiText.gz()] = Snapshots.Text(buf);
                return info;
            }
            info["data"] = Convert.ToBase64String(buf);
            info[UiText.BMy()] = 0;
            return info;
        }
        // Every other read returns one chunk from the offset. At 8 MB into a 10 MB file, n is 2 MB
        // and no "more" flag is set; an offset past the end gives n = 0 and empty data.
        stream.Seek(offset, SeekOrigin.Begin);
        // Clamped to 4 MB so one request can't turn into 2 GB of memory at the end of the file.
        var n = (int)Math.Min(MaxBytes, Math.Max(0L, len - offset));
        var chunk = new byte[n];
        await stream.ReadExactlyAsync(chunk);
        info["data"] = Convert.ToBase64String(chunk);
        info[UiText.BMy()] = offset;
        if (offset + n < len) info["more"] = true;
        return info;
    }

    // ---- terminal pump ----------------------------------------------------

    private readonly HashSet<int> codeSubs = [];
    /// <summary>
    /// Buffered output per subscribed terminal, waiting for the next flush. It is guarded, together
    /// with codeSubs and flushScheduled, by the codeSubs lock.
    /// </summary>
    private readonly Dictionary<int, StringBuilder> pending = [];
    /// <summary>
    /// True while a flush is pending, so a burst of output schedules only one.
    /// </summary>
    private bool flushScheduled;

    /// <summary>
    /// Buffers output only for terminals this session subscribed to. The first append after a flush
    /// schedules FlushTerminals 50 ms later, so 100 small writes within that window produce one
    /// notice per terminal.
    /// </summary>
    internal void AppendTerminalOutput(int id, string text)
    {
        if (!IsOpen || IsPairing || !CodeAllowed) return;
        lock (codeSubs)
        {
            if (!codeSubs.Contains(id)) return;
            if (!pending.TryGetValue(id, out var sb)) pending[id] = sb = new StringBuilder();
            sb.Append(text);
            // Once a buffer passes 524,288 characters, only its last 262,144 are kept, which
            // bounds memory while the phone lags.
            if (sb.Length > 524288) sb.Remove(0, sb.Length - 262144);
            if (flushScheduled) return;
            flushScheduled = true;
        }
        Task.Delay(50).ContinueWith(FlushTerminals);
    }

    /// <summary>
    /// Swaps the buffers out under the lock and sends outside it, so appends are not blocked while
    /// notices are built.
    /// </summary>
    private void FlushTerminals(Task _)
    {
        List<(int Id, string Text)> chunks;
        lock (codeSubs)
        {
            flushScheduled = false;
            chunks = pending.Select(kv => (kv.Key, kv.Value.ToString())).ToList();
            pending.Clear();
        }
        foreach (var (id, text) in chunks)
            Notice(UiText.any(), new JsonObject { ["id"] = id, [UiText.fR()] = text });
    }

    /// <summary>
    /// What the phone last received for the message currently streaming in its open chat;
    /// PushMessageDelta diffs against these values.
    /// </summary>
    private sealed class SentState
    {
        public ChatMessage? Message;
        public string? StatusText;
        public int? ThinkSeconds;
        public string? RefineJson;
        public string SentContent = "";
        public string SentReasoning = "";
    }

    private enum SessionState
    {
        Hello,
        Authenticating,
        Open,
        Closed,
    }
}
