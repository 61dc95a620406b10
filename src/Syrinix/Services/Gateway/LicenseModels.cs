namespace Syrinix.Services.Gateway;

/// <summary>
/// One day's allowance as a <see cref="UsageStore"/> reads it. RolledOver is the store's
/// suspected-clock-rollback flag (<see cref="UsageMath.Advance"/>); the store refuses every call
/// while it is set, so it counts as exhausted.
/// </summary>
public sealed record UsageInfo(string Day, int Used, int Limit, bool RolledOver)
{
    public int Remaining => Math.Max(0, Limit - Used);
    public bool Exhausted => RolledOver || Used >= Limit;
    public bool ClockTampered => RolledOver;
}

/// <summary>The day's usage the license server reports.</summary>
public sealed record Usage(string Day, int Used, int Limit);

/// <summary>A product from the license server's catalog.</summary>
public sealed record RefList(string Id, string Name, string? Description, decimal Price, string Currency, string PriceText);

/// <summary>A checkout session: its id (polled for the license status) and the hosted payment page.</summary>
public sealed record CheckoutSession(string SessionId, string Url);

/// <summary>The server's status for a license key or checkout session.</summary>
public sealed record FulfillResult(string Status, string? LicenseKey, string? Token);

/// <summary>The outcome of activating a license key: the token on success, else the error.</summary>
public sealed record ActivationResult(bool Ok, string? Token, string? Email, string? Error, string? LicenseKey);

/// <summary>A license server request that failed; the message is shown to the user.</summary>
public sealed class LicenseException : Exception
{
    public LicenseException(string message, Exception? inner) : base(message, inner) { }
}
