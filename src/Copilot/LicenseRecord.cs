namespace Copilot;

/// <summary>
/// A loaded license: who it is for, its plan, the e-mail and the time it was issued, and the
/// token it was loaded from.
/// </summary>
public sealed record LicenseRecord(string Name, string Plan, string Email, DateTimeOffset IssuedAt, string Token);
