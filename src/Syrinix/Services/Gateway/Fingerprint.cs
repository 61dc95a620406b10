namespace Syrinix.Services.Gateway;

/// <summary>
/// A value that stays the same for one user on one machine. UsageStore mixes it into the key of
/// its counter's HMAC, so a counter copied from another machine or user does not verify.
/// </summary>
internal static class Fingerprint
{
    private static readonly string Value = string.Join("|", Environment.MachineName, Environment.UserName, Environment.OSVersion.Platform);

    public static string Get() => Value;
}
