// Stand-in for the remote-access relay: the server a PC keeps a WebSocket open to (RemoteService.RelayUrl
// + "/api/host") and that phones reach to talk to that PC. A loopback Kestrel server, compiled into the
// test project.
//
// Host side, /api/host: sends {"challenge": random}, reads {"t":"hello", pub, sig, version}, checks sig
// (ECDSA P-256, SHA-256, r||s) over "zenbelia-remote-auth:" + challenge against pub (SubjectPublicKeyInfo,
// base64url), and answers {"t":"ready","hostId": base32(sha256(pub)[0..16])}, or closes the socket when
// the signature is wrong. Then it tunnels: binary frames [type:1][channel:u32 big-endian][payload], 1 = a
// phone opened a channel (payload {"by": its address}), 2 = data, 3 = close, in both directions.
// Phone side, /phone: each WebSocket gets a channel; its binary messages reach the host as data frames,
// the host's data frames for that channel come back as binary messages, and either side's close ends it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Syrinix.Stubs;

sealed class RelayStandIn : IAsyncDisposable
{
    const string AuthPrefix = "zenbelia-remote-auth:";
    const string Base32Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

    readonly WebApplication app;
    readonly ConcurrentDictionary<uint, WebSocket> phones = new();
    readonly SemaphoreSlim hostSend = new(1, 1);
    WebSocket? host;
    int nextChannel;

    /// <summary>The address to give the program as its relay, http://127.0.0.1:port.</summary>
    public string Url { get; private set; } = "";
    /// <summary>When set, "ready" names this host id instead of the one derived from the host's key.</summary>
    public string? WrongHostId { get; set; }
    /// <summary>How many times a host has connected to /api/host.</summary>
    public int HostConnections;
    /// <summary>The host id derived from the last host whose signature checked out.</summary>
    public string? HostId { get; private set; }

    RelayStandIn(WebApplication app) => this.app = app;

    public static async Task<RelayStandIn> StartAsync()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0));
        var app = b.Build();
        var relay = new RelayStandIn(app);
        app.UseWebSockets();
        app.Map("/api/host", relay.ServeHostAsync);
        app.Map("/phone", relay.ServePhoneAsync);
        await app.StartAsync();
        relay.Url = app.Urls.First().TrimEnd('/');
        return relay;
    }

    /// <summary>The address a phone connects to.</summary>
    public Uri PhoneUri => new(Url.Replace("http://", "ws://") + "/phone");

    async Task ServeHostAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        Interlocked.Increment(ref HostConnections);
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        await ws.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["challenge"] = challenge }.ToJsonString()), WebSocketMessageType.Text, true, default);
        var (_, helloBytes) = await ReceiveAsync(ws);
        var hello = JsonNode.Parse(helloBytes ?? [])!;
        var pub = FromBase64Url((string)hello["pub"]!);
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(pub, out _);
        if ((string?)hello["t"] != "hello"
            || !key.VerifyData(Encoding.UTF8.GetBytes(AuthPrefix + challenge), FromBase64Url((string)hello["sig"]!), HashAlgorithmName.SHA256))
        {
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "bad signature", default);
            return;
        }
        HostId = Base32(SHA256.HashData(pub).AsSpan(0, 16));
        // The tunnel is open before "ready" goes out, so a phone may connect as soon as the host is online.
        host = ws;
        await ws.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["t"] = "ready", ["hostId"] = WrongHostId ?? HostId }.ToJsonString()), WebSocketMessageType.Text, true, default);
        try
        {
            while (true)
            {
                var (type, frame) = await ReceiveAsync(ws);
                if (frame is null) break;
                if (type != WebSocketMessageType.Binary || frame.Length < 5) continue;
                var chan = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(1, 4));
                if (!phones.TryGetValue(chan, out var phone)) continue;
                if (frame[0] == 2) await phone.SendAsync(frame.AsMemory(5), WebSocketMessageType.Binary, true, default);
                else if (frame[0] == 3 && phones.TryRemove(chan, out _))
                    await phone.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by the host", default);
            }
        }
        catch (WebSocketException) { }
        finally
        {
            if (ReferenceEquals(host, ws)) host = null;
            foreach (var chan in phones.Keys)
                if (phones.TryRemove(chan, out var phone)) phone.Abort();
        }
    }

    async Task ServePhoneAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest || host is null) { ctx.Response.StatusCode = 503; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var chan = (uint)Interlocked.Increment(ref nextChannel);
        phones[chan] = ws;
        await ToHostAsync(1, chan, Encoding.UTF8.GetBytes(new JsonObject { ["by"] = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() }.ToJsonString()));
        try
        {
            while (true)
            {
                var (type, message) = await ReceiveAsync(ws);
                if (message is null) break;
                if (type == WebSocketMessageType.Binary) await ToHostAsync(2, chan, message);
            }
        }
        catch (WebSocketException) { }
        if (phones.TryRemove(chan, out _)) await ToHostAsync(3, chan, []);
    }

    async Task ToHostAsync(byte type, uint chan, byte[] payload)
    {
        var ws = host;
        if (ws is null) return;
        var frame = new byte[5 + payload.Length];
        frame[0] = type;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), chan);
        payload.CopyTo(frame, 5);
        await hostSend.WaitAsync();
        try { await ws.SendAsync(frame, WebSocketMessageType.Binary, true, default); }
        catch (WebSocketException) { }
        finally { hostSend.Release(); }
    }

    /// <summary>One whole message, or null when the other side closed.</summary>
    static async Task<(WebSocketMessageType, byte[]?)> ReceiveAsync(WebSocket ws)
    {
        var buf = new byte[65536];
        using var ms = new MemoryStream();
        WebSocketReceiveResult res;
        do
        {
            res = await ws.ReceiveAsync(buf, default);
            if (res.MessageType == WebSocketMessageType.Close) return (res.MessageType, null);
            ms.Write(buf, 0, res.Count);
        } while (!res.EndOfMessage);
        return (res.MessageType, ms.ToArray());
    }

    static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    static string Base32(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder();
        int buf = 0, bits = 0;
        foreach (var b in data)
        {
            buf = (buf << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5) sb.Append(Base32Alphabet[(buf >> (bits - 5)) & 31]);
        }
        if (bits > 0) sb.Append(Base32Alphabet[(buf << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var phone in phones.Values) phone.Abort();
        host?.Abort();
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
