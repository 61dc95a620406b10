/*
 * Reports licensing as never active and exposes one fixed license record.
 */
using Syrinix.Services.Gateway;

namespace Copilot;

internal static class LicenseState
{
    public static bool Active => false;
    public static LicenseRecord License { get; } = new(
        "Sample Studio", "shitblerje", "", DateTimeOffset.UnixEpoch, "");
}
