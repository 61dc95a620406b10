using System.Text.Json;
using System.Text.Json.Nodes;
using Syrinix.Services;
using Syrinix.Services.Gateway;

namespace Copilot;

/// <summary>
/// Keeps the licence token and key the server issued, in one file in the data folder.
/// </summary>
internal sealed class LicenseStore
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "license.json");

    /// <summary>
    /// The licence the stored token proves, or null. A token only proves a licence once its
    /// signature is checked, and no verification key is in the program, so no token verifies:
    /// a stored token is never taken on trust, and this returns null.
    /// </summary>
    public LicenseRecord? A() => null;

    /// <summary>Saves the token and the licence key, replacing what was stored.</summary>
    public void A(string token, string? licenseKey)
    {
        var json = new JsonObject { ["token"] = token, ["key"] = licenseKey };
        AtomicFileIo.WriteAllBytesAtomic(FilePath, JsonSerializer.SerializeToUtf8Bytes(json));
    }

    /// <summary>The stored token, or null when none is stored or the file cannot be read.</summary>
    public string? a()
    {
        try
        {
            return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllBytes(FilePath))?["token"]?.GetValue<string>() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Removes the stored token and key.</summary>
    public void B() => File.Delete(FilePath);
}
