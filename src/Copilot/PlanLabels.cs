using UiText = Assets.UiText;

namespace Copilot;

/// <summary>
/// The plans and their daily limits. A null limit means unlimited. No plan (null) is the free
/// plan; a plan this class does not know gets the free plan's limits.
/// </summary>
internal static class PlanLabels
{
    /// <summary>The plan's display name.</summary>
    public static string b(string? plan) =>
        plan is null ? "Free"
        : plan == UiText.wK() ? "API 1000"
        : plan == UiText.Wx() ? "Unlimited"
        : plan;

    /// <summary>API prompts a day.</summary>
    public static int? a(string? plan) =>
        plan == UiText.Wx() ? null
        : plan == UiText.wK() ? 1000
        : LicenseManager.FreeApiLimit;

    /// <summary>Code calls a day.</summary>
    public static int? B(string? plan) =>
        plan == UiText.Wx() ? null
        : plan == UiText.wK() ? 5000
        : LicenseManager.FreeCodeLimit;

    /// <summary>Uses a day of the feature whose counter scope is <paramref name="featureKey"/> (Anywhere, Research or Batch).</summary>
    public static int? A(string featureKey, string? plan)
    {
        if (plan == UiText.Wx()) return null;
        bool paid = plan == UiText.wK();
        if (featureKey == UiText.abB()) return paid ? 200 : 20;   // Anywhere actions
        if (featureKey == UiText.abb()) return paid ? 30 : 3;     // Research runs
        return paid ? 1000 : 50;                                   // Batch rows
    }

    /// <summary>True for the plans that can be bought.</summary>
    public static bool A(string plan) => plan == UiText.wK() || plan == UiText.Wx();
}
