using System.Text.Json.Serialization;
using UiText = Assets.UiText;

namespace Syrinix.Services.Remote;

/// <summary>The host's plaintext handshake error: wire version and type under the keys the session reads
/// from the phone ("v" and the type key), and the message under "msg", as the session's error replies name it.</summary>
public sealed record Envelope3<TV, TType, TMsg>(
    [property: JsonPropertyName("v")] TV V,
    [property: JsonIgnore] TType Type,
    [property: JsonPropertyName("msg")] TMsg Msg)
{
    [JsonExtensionData] public Dictionary<string, object?> Keys => new() { [UiText.lS()] = Type };
}

/// <summary>The host's plaintext handshake hello: wire version, type, its ephemeral point, its salt and
/// its MAC, under the keys the session reads from the phone's hello and verify ("v", type, "ct", "n", mac).</summary>
public sealed record Envelope5<TV, TType, TPoint, TSalt, TMac>(
    [property: JsonPropertyName("v")] TV V,
    [property: JsonIgnore] TType Type,
    [property: JsonPropertyName("ct")] TPoint Ct,
    [property: JsonPropertyName("n")] TSalt N,
    [property: JsonIgnore] TMac Mac)
{
    [JsonExtensionData] public Dictionary<string, object?> Keys => new() { [UiText.lS()] = Type, [UiText.aNm()] = Mac };
}
