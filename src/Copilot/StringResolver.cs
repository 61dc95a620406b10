/*
 * Maps names to identifier strings, using fixed lookup tables where an entry exists and otherwise
 * a truncated HMAC-SHA256 digest with a suffix. The HMAC key is assembled lazily, on first use,
 * from four seeded hex strings.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Copilot;

internal static class StringResolver
{
    private static readonly (uint k, string h)[] keySeeds = new (uint, string)[]
    {
        (355945902u, Assets.UiText.ahn()),
        (3637615416u, Assets.UiText.ahO()),
        (1512697226u, Assets.UiText.aho()),
        (2657040887u, Assets.UiText.ahP()),
    };

    /// <summary>
    /// Each hex string's bytes are XORed with bits 16 to 23 of a linear congruential sequence
    /// started at its seed (seed*1103515245+12345, wrapping in uint), and the results are joined in
    /// array order.
    /// </summary>
    private static readonly Lazy<byte[]> hashKey = new Lazy<byte[]>(() =>
    {
        var bb = new List<byte>();
        foreach (var item in keySeeds)
        {
            uint s = item.k;
            string h = item.h;
            uint seed = s;
            foreach (byte b in Convert.FromHexString(h))
            {
                seed = seed * 1103515245u + 12345u;
                bb.Add((byte)(b ^ ((seed >> 16) & 0xFF)));
            }
        }
        return bb.ToArray();
    });

    private static readonly Dictionary<string, string> knownNames = new Dictionary<string, string>
    {
        [Assets.UiText.ahj()] = Assets.UiText.ahp(),
        [Assets.UiText.ahK()] = Assets.UiText.ahQ(),
        [Assets.UiText.aHs()] = Assets.UiText.ahq(),
        [Assets.UiText.ahb()] = Assets.UiText.ahR(),
    };

    private static readonly Dictionary<string, string> legacyNames = new Dictionary<string, string>
    {
        [Assets.UiText.aHs()] = Assets.UiText.ahr(),
        [Assets.UiText.ahb()] = Assets.UiText.ahS(),
    };

    /// <summary>
    /// A name with a legacy entry gets the legacy value first and then the hash; knownNames is not
    /// consulted here.
    /// </summary>
    public static string[] ResolveAll(string name)
        => legacyNames.TryGetValue(name, out var legacy) ? new[] { legacy, ComputeHash(name) } : new[] { ComputeHash(name) };

    public static string Resolve(string name)
        => knownNames.TryGetValue(name, out var known) ? known : ComputeHash(name);

    /// <summary>
    /// A fixed prefix plus the name is hashed, hex-encoded in lowercase, cut to 24 of the 64
    /// characters, then suffixed.
    /// </summary>
    public static string ComputeHash(string name)
        => Convert.ToHexString(HMACSHA256.HashData(hashKey.Value, Encoding.UTF8.GetBytes(Assets.UiText.ahm() + name)))
            .ToLowerInvariant()[..24] + Assets.UiText.ahN();
}
