using System.Security.Cryptography;
using System.Text;
using Syrinix.Services.Gateway;

namespace Copilot;

/// <summary>The machine id the licence server knows this machine by, and its display form.</summary>
internal static class MachineIdentifier
{
    /// <summary>32 upper-case hex characters derived from <see cref="Fingerprint.Get"/>.</summary>
    public static string A() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("machine-id|" + Fingerprint.Get())))[..32];

    /// <summary>The id in groups of four characters joined by dashes, for reading and copying.</summary>
    public static string A(string raw) => string.Join("-", raw.Chunk(4).Select(c => new string(c)));
}
