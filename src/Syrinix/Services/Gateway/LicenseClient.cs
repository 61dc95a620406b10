/*
 * Wraps an HttpClient bound to one license server and turns each server call into a plain result
 * for its callers. Request bodies are built from anonymous objects and sent as JSON. Replies are
 * read into private nullable records with the shared serializer options, and required fields are
 * checked before a public result is built. Most methods turn HTTP failures, and the network or
 * parse errors that RetryableNetworkError accepts, into null, false or a failure result, while the
 * two checkout methods throw LicenseException instead. The instance owns its HttpClient and must
 * be disposed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Syrinix.Services.Gateway;

/// <summary>
/// Client for the license server: product catalog, checkout sessions, activation,
/// license status and daily usage.
/// </summary>
internal sealed class LicenseClient : IDisposable
{
    public const string ServerUrl = "https://license.example";

    /// <summary>
    /// Web defaults write property names in camelCase and match them case-insensitively on read.
    /// Snake_case names such as license_key in the request objects already start lowercase, so they
    /// go out unchanged. Null properties are omitted, so a null email is dropped from the body
    /// rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Owned by this instance and released only in Dispose; one client serves every call.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Sent as site in the checkout, session and activation bodies, and escaped into the
    /// product-list query.
    /// </summary>
    private readonly string _product;

    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added back, so a server ending in "/api//"
    /// becomes ".../api/". A relative request URI then resolves under that path instead of
    /// replacing its last segment. The 20-second timeout applies to each request, and on expiry it
    /// surfaces as TaskCanceledException.
    /// </summary>
    public LicenseClient(string server, string product = "5090ai.com")
    {
        _product = product;
        _http = new HttpClient
        {
            BaseAddress = new Uri(server.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(product + Assets.UiText.aba());
    }

    public void Dispose() => _http.Dispose();

    /// <summary>True for transient network trouble. We never swallow user cancellation.</summary>
    private static bool RetryableNetworkError(Exception ex, CancellationToken cancel) =>
        !cancel.IsCancellationRequested &&
        (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException
              or IOException or InvalidOperationException);

    /// <summary>
    /// Used only on non-success responses to pull a server message. A body that is empty,
    /// unparsable or has a blank error yields null, so callers fall back to a message built from
    /// the status code.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(HttpResponseMessage res, CancellationToken cancel)
    {
        try
        {
            var body = await res.Content.ReadFromJsonAsync<ErrorInfo>(Json, cancel).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(body?.Error) ? null : body!.Error;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reports only whether the server answered with a success status. A network or parse failure
    /// the filter accepts also yields false, so callers can't tell a refusal from an outage.
    /// </summary>
    public async Task<bool> DeactivateLicenseAsync(string licenseKey, string token, CancellationToken cancellationToken)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(Assets.UiText.Bgu(),
                new { license_key = licenseKey, token }, Json, cancellationToken).ConfigureAwait(false);
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (RetryableNetworkError(ex, cancellationToken))
        {
            return false;
        }
    }

    /// <summary>
    /// Null means a non-success status, a missing body or product list, or a caught error. Entries
    /// without an id or name are dropped, so a list of {id "a", no name} and {id "b", name "B"}
    /// gives one RefList. A missing currency or price text takes a UiText default, and a missing
    /// price reads as 0.
    /// </summary>
    public async Task<IReadOnlyList<RefList>?> GetProductsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var res = await _http.GetAsync(Assets.UiText.Bgw() + Uri.EscapeDataString(_product) + Assets.UiText.BgX(),
                cancellationToken).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadFromJsonAsync<ProductList>(Json, cancellationToken).ConfigureAwait(false);
            return body?.Products?
                .Where(p => p.Id is not null && p.Name is not null)
                .Select(p => new RefList(p.Id!, p.Name!, p.Description,
                                         p.Price, p.Currency ?? Assets.UiText.Bgr(), p.PriceText ?? Assets.UiText.Bp()))
                .ToList();
        }
        catch (Exception ex) when (RetryableNetworkError(ex, cancellationToken))
        {
            return null;
        }
    }

    /// <summary>Asks the server to create a checkout session and returns its id and hosted URL.</summary>
    public async Task<CheckoutSession> CreateSessionAsync(string key, string name, string email,
                                                          CancellationToken cancellationToken)
    {
        // The send and the reply handling are in separate try blocks. Only send failures are
        // wrapped in LicenseException with the original as inner exception, while the finally
        // disposes the response on every path, including the LicenseException thrown for a bad
        // reply.
        HttpResponseMessage res;
        try
        {
            res = await _http.PostAsJsonAsync(Assets.UiText.Bgx(),
                new { site = _product, product = name, name, key, email },
                Json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (RetryableNetworkError(ex, cancellationToken))
        {
            throw new LicenseException(Assets.UiText.Bgt(), ex);
        }

        try
        {
            if (res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadFromJsonAsync<SessionInfo>(Json, cancellationToken).ConfigureAwait(false);
                // Both the session id and the URL are required; a success status with either
                // missing still throws.
                if (body?.SessionId == null || body.Url == null)
                    throw new LicenseException(Assets.UiText.BgT(), null);
                return new CheckoutSession(body.SessionId, body.Url);
            }
            // The server's error text wins. Otherwise the message embeds the base address and
            // numeric status code, for example 502.
            throw new LicenseException(await ReadErrorAsync(res, cancellationToken).ConfigureAwait(false)
                ?? $"{Assets.UiText.BgY()}{_http.BaseAddress}{Assets.UiText.Bgy()}{(int)res.StatusCode}{Assets.UiText.Ep()}", null);
        }
        finally
        {
            res.Dispose();
        }
    }

    /// <summary>Asks the server for the checkout URL of a license.</summary>
    public async Task<string> GetCheckoutUrlAsync(long licenseId, CancellationToken cancellationToken)
    {
        // Follows the same send, check and dispose pattern as CreateSessionAsync, but only the URL
        // is required in the reply.
        HttpResponseMessage res;
        try
        {
            res = await _http.PostAsJsonAsync(Assets.UiText.BgZ(),
                new { site = _product, license_id = licenseId }, Json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (RetryableNetworkError(ex, cancellationToken))
        {
            throw new LicenseException(Assets.UiText.Bgt(), ex);
        }

        try
        {
            if (res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadFromJsonAsync<SessionInfo>(Json, cancellationToken).ConfigureAwait(false);
                if (body?.Url == null)
                    throw new LicenseException(Assets.UiText.BHA(), null);
                return body.Url;
            }
            throw new LicenseException(await ReadErrorAsync(res, cancellationToken).ConfigureAwait(false)
                ?? $"{Assets.UiText.Bgz()}{_http.BaseAddress}{Assets.UiText.Bgy()}{(int)res.StatusCode}{Assets.UiText.Ep()}", null);
        }
        finally
        {
            res.Dispose();
        }
    }

    /// <summary>
    /// A reply without Day gives null. Used and Limit are plain ints, so when absent from the JSON
    /// they read as 0 rather than null.
    /// </summary>
    public async Task<Usage?> GetUsageAsync(string licenseKey, string token, CancellationToken cancellationToken)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(Assets.UiText.BgU(),
                new { key = licenseKey, token }, Json, cancellationToken).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadFromJsonAsync<UsageInfo>(Json, cancellationToken).ConfigureAwait(false);
            return body?.Day == null ? null : new Usage(body.Day, body.Used, body.Limit);
        }
        catch (Exception ex) when (RetryableNetworkError(ex, cancellationToken))
        {
            return null;
        }
    }

    /// <summary>Looks up the server's status for a license key.</summary>
    public async Task<FulfillResult> GetLicenseStatusAsync(string licenseKey, string email,
                                                           CancellationToken cancellationToken)
    {
        try
        {
            using var res = await _http.GetAsync(
                Assets.UiText.BgV() + Uri.EscapeDataString(licenseKey) +
                Assets.UiText.Bgv() + Uri.EscapeDataString(email),
                cancellationToken).ConfigureAwait(false);
            // 404 is told apart from other failures with its own status value. Every other
            // failure, a null body or a null status collapses to the BgW value.
            if (res.StatusCode == HttpStatusCode.NotFound)
                return new FulfillResult(Assets.UiText.Oi(), null, null);
            if (!res.IsSuccessStatusCode)
                return new FulfillResult(Assets.UiText.BgW(), null, null);
            var body = await res.Content.ReadFromJsonAsync<LicenseStatus>(Json, cancellationToken).ConfigureAwait(false);
            return new FulfillResult(body?.Status ?? Assets.UiText.BgW(), body?.LicenseKey, body?.Token);
        }
        catch (Exception ex) when (RetryableNetworkError(ex, cancellationToken))
        {
            return new FulfillResult(Assets.UiText.BgW(), null, null);
        }
    }

    /// <summary>Activates a license key for an e-mail address.</summary>
    public async Task<ActivationResult> ActivateLicenseAsync(string licenseKey, string email,
                                                             CancellationToken cancellationToken)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(Assets.UiText.BgS(),
                new { site = _product, license_key = licenseKey, email }, Json, cancellationToken).ConfigureAwait(false);
            // The failure message prefers server text, else it is composed around the numeric
            // status code.
            if (!res.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(res, cancellationToken).ConfigureAwait(false)
                    ?? $"{Assets.UiText.Bgs()}{(int)res.StatusCode}{Assets.UiText.pw()}";
                return new ActivationResult(false, null, null, error, null);
            }
            var body = await res.Content.ReadFromJsonAsync<ActivationInfo>(Json, cancellationToken).ConfigureAwait(false);
            // Success hinges only on a token being present; Email and LicenseKey may still be null
            // in a successful result.
            return body?.Token == null
                ? new ActivationResult(false, null, null, Assets.UiText.BgT(), null)
                : new ActivationResult(true, body.Token, body.Email, null, body.LicenseKey);
        }
        catch (Exception ex) when (RetryableNetworkError(ex, cancellationToken))
        {
            return new ActivationResult(false, null, null, Assets.UiText.Bgt(), null);
        }
    }

    /// <summary>
    /// Reply shapes read with the shared options. Reference fields are nullable so missing keys
    /// come back as null, which the methods above check before building results.
    /// </summary>
    private sealed record SessionInfo(string? SessionId, string? Url);
    private sealed record LicenseStatus(string? Status, string? LicenseKey, string? Token);
    private sealed record ActivationInfo(string? Token, string? Email, string? LicenseKey);
    private sealed record UsageInfo(string? Day, int Used, int Limit);
    private sealed record ErrorInfo(string? Error);
    private sealed record ProductList(List<Product>? Products);

    /// <summary>
    /// Price is a non-nullable decimal, so a product sent without a price reads as 0.
    /// </summary>
    private sealed record Product(
        string? Id,
        string? Name,
        string? Description,
        decimal Price,
        string? Currency,
        string? PriceText);
}
