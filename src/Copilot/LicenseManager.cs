/*
 * Tracks this machine's license and the daily allowances for local API prompts, code generations
 * and three features, and runs the purchase and key-activation flows against a license server.
 * Each allowance lives in a UsageStore; checks and consumes reload the license, ask the matching
 * counter for a UsageInfo against a plan-derived limit (int.MaxValue when the plan gives none),
 * cache that snapshot in a property or in _featureUsage, and raise StateChanged. A five-minute
 * timer re-reads everything and raises StateChanged from that path only when something changed. A
 * successful purchase or activation saves a token, reloads all snapshots and notifies the
 * EngineHost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>
/// The app's view of the license for one machine: the daily free allowances for API prompts,
/// code generations and features, the in-app purchase that buys more, and key activation.
/// </summary>
internal sealed class LicenseManager : IDisposable
{
    /// <summary>
    /// Set once by the static constructor, before any instance field initializer passes it to
    /// LicenseClient.
    /// </summary>
    public static readonly string ServerUrl;
    /// <summary>
    /// Product id to display price, shared by all instances and used as its own lock because the
    /// price refresh runs on a thread-pool continuation while UI code reads prices.
    /// </summary>
    private static readonly Dictionary<string, string> _prices;

    /// <summary>
    /// The figure 100 in this text matches FreeApiLimit, so the two must change together.
    /// </summary>
    public const string FreeUseNotice = "Chat in the app is free and unlimited for everyone. The local API includes 100 free prompts a day; anything over 100 API prompts per day is considered commercial use, which needs a one-time license.";

    private readonly EngineHost _engineHost;
    private readonly Timer _refreshTimer;
    /// <summary>
    /// A null value means unlicensed; most check paths reassign it through LoadLicense, so a
    /// license saved or removed elsewhere is picked up on the next check.
    /// </summary>
    private LicenseRecord? _license;
    /// <summary>
    /// Replaced at the start of each purchase; CancelPurchase and Dispose cancel whichever one is
    /// current.
    /// </summary>
    private CancellationTokenSource? _purchaseCts;

    private readonly LicenseStore _store = new LicenseStore();
    /// <summary>
    /// Each counter is keyed by a string; the feature keys below are the same strings FeatureKey
    /// returns for plan-limit lookups, so a feature's counter and its limit stay paired only while
    /// both lists agree.
    /// </summary>
    private readonly UsageStore _apiCounter = new UsageStore(UiText.abW());
    private readonly UsageStore _codeCounter = new UsageStore(UiText.CJ());
    /// <summary>
    /// TryConsumeFeature and ConsumeFeature index this dictionary directly, so an AppFeature
    /// without an entry here throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<AppFeature, UsageStore> _featureCounters = new Dictionary<AppFeature, UsageStore>
    {
        [AppFeature.Anywhere] = new UsageStore(UiText.abB()),
        [AppFeature.Research] = new UsageStore(UiText.abb()),
        [AppFeature.Batch] = new UsageStore(UiText.abC()),
    };
    /// <summary>
    /// Latest usage snapshot per feature; every read and write takes the lock because the refresh
    /// timer writes it off the UI thread.
    /// </summary>
    private readonly Dictionary<AppFeature, UsageInfo> _featureUsage = new Dictionary<AppFeature, UsageInfo>();
    private readonly LicenseClient _client = new LicenseClient(ServerUrl, UiText.abF());
    /// <summary>
    /// Computed on first use and reused for every server call.
    /// </summary>
    private readonly Lazy<string> _machineId = new Lazy<string>(MachineIdentifier.A);

    /// <summary>
    /// Raised from the timer callback and from async continuations, so handlers may run on a
    /// thread-pool thread.
    /// </summary>
    public event Action? StateChanged;
    public void AddStateChangedHandler(Action handler) => StateChanged += handler;
    public void RemoveStateChangedHandler(Action handler) => StateChanged -= handler;

    public static string PriceApi1000 => GetCachedPrice(UiText.wK());

    public static string PriceUnlimited => GetCachedPrice(UiText.Wx());

    /// <summary>
    /// Fixed at 100 regardless of plan; it appears in the API-exhausted message, while the enforced
    /// limit comes from ApiLimit.
    /// </summary>
    public static int FreeApiLimit => 100;

    public string MachineIdRaw => _machineId.Value;

    public string MachineIdDisplay => MachineIdentifier.A(_machineId.Value);

    public bool IsLicensed => _license is not null;

    public string? Plan => _license?.Plan;

    public string PlanName => PlanLabels.b(Plan);

    public int? ApiLimit => PlanLabels.a(Plan);

    /// <summary>
    /// A null limit from the plan lookup means no cap; the counters then receive int.MaxValue
    /// through CounterLimit.
    /// </summary>
    public bool ApiUnlimited => !ApiLimit.HasValue;

    /// <summary>
    /// False only for the plan whose id is also the product id behind PriceUnlimited.
    /// </summary>
    public bool CanUpgrade => Plan != UiText.Wx();

    public string? Email => _license?.Email;

    public DateTimeOffset? LicensedSince => _license?.IssuedAt;

    /// <summary>
    /// A snapshot, refreshed on checks, consumes, syncs and timer ticks rather than read live from
    /// the counter.
    /// </summary>
    public UsageInfo ApiUsage { get; private set; }

    public int? CodeLimit => PlanLabels.B(Plan);

    public bool CodeUnlimited => !CodeLimit.HasValue;

    public static int FreeCodeLimit => 500;

    public UsageInfo CodeUsage { get; private set; }

    public PurchaseState Purchase { get; private set; }

    public string? PurchasePlan { get; private set; }

    public string PurchaseMessage { get; private set; } = UiText.Bp();

    public string? CheckoutUrl { get; private set; }

    public LicenseManager(EngineHost engineHost)
    {
        _engineHost = engineHost;
        // The license loads first because every limit below depends on Plan.
        _license = LoadLicense();
        ApiUsage = _apiCounter.Current(CounterLimit);
        CodeUsage = _codeCounter.Current(CodeCounterLimit);
        RefreshFeatureUsage();
        // The first tick comes five minutes after construction, then every five minutes.
        _refreshTimer = new Timer(OnRefreshTimer, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        // The returned task is discarded, so construction does not wait for the server; the seeded
        // prices apply until it finishes.
        _ = RefreshPricesAsync();
    }

    static LicenseManager()
    {
        var configured = Environment.GetEnvironmentVariable(UiText.agK());
        // A non-empty environment value overrides the built-in address, with any trailing '/'
        // characters removed so paths can be appended with one separator.
        ServerUrl = configured is { Length: > 0 } ? configured.TrimEnd('/') : UiText.agk();
        _prices = new Dictionary<string, string>
        {
            [UiText.wK()] = UiText.agL(),
            [UiText.Wx()] = UiText.agl(),
        };
    }

    public static string GetCachedPrice(string productId)
    {
        lock (_prices)
        {
            // Unknown product ids get the UiText.Bp() text instead of throwing.
            return _prices.TryGetValue(productId, out var price) ? price : UiText.Bp();
        }
    }

    private async Task RefreshPricesAsync()
    {
        var products = await _client.GetProductsAsync(CancellationToken.None).ConfigureAwait(false);
        // A null product list leaves the current prices untouched.
        if (products is null) return;
        lock (_prices)
        {
            foreach (var product in products)
            {
                // Entries with empty price text are skipped so the seeded price survives; ids not
                // seeded are added.
                if (product.PriceText.Length > 0)
                    _prices[product.Id] = product.PriceText;
            }
        }
        // Raised after the lock is released so handlers that read prices do not run while it is
        // held.
        StateChanged?.Invoke();
    }

    /// <summary>
    /// With no plan limit the counter gets int.MaxValue, which in practice never exhausts.
    /// </summary>
    private int CounterLimit => ApiLimit.GetValueOrDefault(int.MaxValue);

    private int CodeCounterLimit => CodeLimit.GetValueOrDefault(int.MaxValue);

    private LicenseRecord? LoadLicense()
    {
        // An active LicenseState record takes precedence over the stored one.
        if (LicenseState.Active) return LicenseState.License;
        try
        {
            return _store.A();
        }
        catch
        {
            // Any failure reading the store is treated as no license.
            return null;
        }
    }

    private void RefreshState()
    {
        // Feature usage joins the comparison as one string so the dictionary's contents, not its
        // reference, are compared.
        var before = (Plan, ApiUsage, CodeUsage, FeatureUsageSummary());
        _license = LoadLicense();
        ApiUsage = _apiCounter.Current(CounterLimit);
        CodeUsage = _codeCounter.Current(CodeCounterLimit);
        RefreshFeatureUsage();
        if (before != (Plan, ApiUsage, CodeUsage, FeatureUsageSummary()))
            StateChanged?.Invoke();
    }

    /// <summary>
    /// Batch and any other value fall to the default branch.
    /// </summary>
    private static string FeatureKey(AppFeature feature) => feature switch
    {
        AppFeature.Anywhere => UiText.abB(),
        AppFeature.Research => UiText.abb(),
        _ => UiText.abC(),
    };

    /// <summary>
    /// Item2 is the name inserted into the exhausted and limit messages.
    /// </summary>
    public static (string, string) GetFeatureLabels(AppFeature feature) => feature switch
    {
        AppFeature.Anywhere => (UiText.aGR(), UiText.cO()),
        AppFeature.Research => (UiText.aGr(), UiText.aGS()),
        _ => (UiText.aGs(), UiText.aGT()),
    };

    /// <summary>
    /// Looks up the limit with a null plan; a missing limit becomes 0 here, not unlimited.
    /// </summary>
    public static int GetFeatureBaseLimit(AppFeature feature) =>
        PlanLabels.A(FeatureKey(feature), null).GetValueOrDefault();

    /// <summary>
    /// Uses the same id as PriceApi1000, so the messages can quote what that upgrade would allow.
    /// </summary>
    public static int GetFeaturePlanLimit(AppFeature feature) =>
        PlanLabels.A(FeatureKey(feature), UiText.wK()).GetValueOrDefault();

    public int? GetFeatureLimit(AppFeature feature) => PlanLabels.A(FeatureKey(feature), Plan);

    public bool IsFeatureUnlimited(AppFeature feature) => !GetFeatureLimit(feature).HasValue;

    public UsageInfo GetFeatureUsage(AppFeature feature)
    {
        lock (_featureUsage)
        {
            // With no cached entry yet, reports zero used against the current limit, or
            // int.MaxValue when unlimited, and not clock-tampered.
            return _featureUsage.TryGetValue(feature, out var usage)
                ? usage
                : new UsageInfo(UiText.Bp(), 0, GetFeatureLimit(feature).GetValueOrDefault(int.MaxValue), false);
        }
    }

    /// <summary>
    /// Unlimited features report int.MaxValue instead of a counter value.
    /// </summary>
    public int GetFeatureRemaining(AppFeature feature) =>
        IsFeatureUnlimited(feature) ? int.MaxValue : GetFeatureUsage(feature).Remaining;

    private int FeatureCounterLimit(AppFeature feature) => GetFeatureLimit(feature).GetValueOrDefault(int.MaxValue);

    private void RefreshFeatureUsage()
    {
        foreach (var (feature, counter) in _featureCounters)
        {
            // The counter is read outside the lock; only the dictionary write is locked.
            var usage = counter.Current(FeatureCounterLimit(feature));
            lock (_featureUsage)
            {
                _featureUsage[feature] = usage;
            }
        }
    }

    private string FeatureUsageSummary()
    {
        lock (_featureUsage)
        {
            // Ordering by key makes equal contents produce equal strings whatever the insertion
            // order; each entry joins Day, Used, Limit and ClockTampered with a separator.
            return string.Join(UiText.UM(), _featureUsage
                .OrderBy(entry => entry.Key)
                .Select(entry => $"{entry.Value.Day}{UiText.Oh()}{entry.Value.Used}{UiText.Oh()}{entry.Value.Limit}{UiText.Oh()}{entry.Value.ClockTampered}"));
        }
    }

    /// <summary>
    /// Only checks the allowance; it reads the counter's current value and never consumes, so the
    /// use is counted separately through ConsumeFeature.
    /// </summary>
    public bool TryConsumeFeature(AppFeature feature, out string message)
    {
        message = UiText.Bp();
        _license = LoadLicense();
        if (IsFeatureUnlimited(feature)) return true;
        var usage = _featureCounters[feature].Current(FeatureCounterLimit(feature));
        lock (_featureUsage)
        {
            _featureUsage[feature] = usage;
        }
        // A passing check updates the cache but raises no StateChanged.
        if (!usage.Exhausted) return true;
        message = BuildFeatureExhaustedMessage(feature, usage);
        StateChanged?.Invoke();
        return false;
    }

    /// <summary>
    /// Uses whatever plan _license holds at this moment; unlike the check, it does not reload it.
    /// </summary>
    public bool ConsumeFeature(AppFeature feature)
    {
        if (IsFeatureUnlimited(feature)) return true;
        // The cache and StateChanged are updated even when the counter refuses, so the UI shows
        // the refused state.
        var consumed = _featureCounters[feature].TryConsume(FeatureCounterLimit(feature), out var usage);
        lock (_featureUsage)
        {
            _featureUsage[feature] = usage;
        }
        StateChanged?.Invoke();
        return consumed;
    }

    public string BuildFeatureExhaustedMessage(AppFeature feature, UsageInfo usage)
    {
        var name = GetFeatureLabels(feature).Item2;
        // A tampered clock takes priority over any upgrade wording.
        if (usage.ClockTampered)
            return UiText.aGt() + name + UiText.aGU();
        // On any plan other than the UiText.wK() one, both upgrades are offered with the plan
        // limit and both prices; on that plan only the unlimited upgrade is offered.
        return Plan != UiText.wK()
            ? UiText.aGu() + usage.Limit.ToString(UiText.bE()) + UiText.aGV() + name + UiText.aGv() + GetFeaturePlanLimit(feature).ToString(UiText.bE()) + UiText.aGW() + PriceApi1000 + UiText.aGw() + UiText.aGX() + PriceUnlimited + UiText.aGx()
            : UiText.aGu() + usage.Limit.ToString(UiText.bE()) + UiText.bJ() + name + UiText.aGY() + PriceUnlimited + UiText.bJ() + UiText.aGy();
    }

    public string BuildFeatureLimitMessage(AppFeature feature, int used)
    {
        var name = GetFeatureLabels(feature).Item2;
        // The used count comes from the caller, while the remaining count is read now from the
        // cache.
        var remaining = GetFeatureRemaining(feature);
        return Plan != UiText.wK()
            ? UiText.aGZ() + used.ToString(UiText.bE()) + UiText.bJ() + name + UiText.mQ() + remaining.ToString(UiText.bE()) + UiText.aGz() + GetFeaturePlanLimit(feature).ToString(UiText.bE()) + UiText.aGW() + PriceApi1000 + UiText.fy() + PriceUnlimited + UiText.agA()
            : UiText.aGZ() + used.ToString(UiText.bE()) + UiText.bJ() + name + UiText.mQ() + remaining.ToString(UiText.bE()) + UiText.aga() + PriceUnlimited + UiText.agB();
    }

    /// <summary>Check the daily code-generation allowance. <paramref name="message"/> receives the upgrade text when it is used up.</summary>
    public bool TryConsumeCode(out string message)
    {
        message = UiText.Bp();
        _license = LoadLicense();
        if (CodeUnlimited) return true;

        // Checks without consuming; RecordCodeUsage counts the generation afterwards.
        var usage = _codeCounter.Current(CodeCounterLimit);
        CodeUsage = usage;
        if (!usage.Exhausted) return true;

        // A tampered clock gets its own text; otherwise the offer depends on the current plan, as
        // in BuildFeatureExhaustedMessage.
        message = usage.ClockTampered
            ? UiText.agF()
            : Plan != UiText.wK()
                ? UiText.aGu() + usage.Limit.ToString(UiText.bE()) + UiText.agb() + PriceApi1000 + UiText.agC() + UiText.agc() + PriceUnlimited + UiText.agD()
                : UiText.aGu() + usage.Limit.ToString(UiText.bE()) + UiText.agd() + PriceUnlimited + UiText.agE() + UiText.age();
        StateChanged?.Invoke();
        return false;
    }

    public void RecordCodeUsage()
    {
        if (CodeUnlimited) return;
        // The counter's result is ignored, but the returned snapshot still replaces CodeUsage.
        _codeCounter.TryConsume(CodeCounterLimit, out var usage);
        CodeUsage = usage;
        StateChanged?.Invoke();
    }

    /// <summary>Count one local API prompt against the daily allowance (<see cref="FreeApiLimit"/> on the free plan).</summary>
    public bool TryConsumeApi(out string message)
    {
        message = UiText.Bp();
        _license = LoadLicense();
        if (ApiUnlimited) return true;

        // Unlike code generations, an API prompt is counted immediately as part of the check.
        var consumed = _apiCounter.TryConsume(CounterLimit, out var usage);
        ApiUsage = usage;
        // Raised before the outcome is known so the UI reflects the new count either way.
        StateChanged?.Invoke();
        if (!consumed)
        {
            message = usage.ClockTampered
                ? UiText.agj()
                : Plan != UiText.wK()
                    ? UiText.aGu() + usage.Limit.ToString(UiText.bE()) + UiText.agf() + FreeApiLimit + UiText.agG() + UiText.agg() + PriceApi1000 + UiText.agH() + PriceUnlimited + UiText.agh() + UiText.agI()
                    : UiText.aGu() + usage.Limit.ToString(UiText.bE()) + UiText.agi() + PriceUnlimited + UiText.agE() + UiText.agJ();
            return false;
        }
        // Runs only after a successful consume, for the day the counter reported; the caller is
        // not held up by the server.
        _ = SyncApiUsageAsync(usage.Day);
        return true;
    }

    private async Task SyncApiUsageAsync(string day)
    {
        try
        {
            var snapshot = await _client.GetUsageAsync(MachineIdRaw, day, CancellationToken.None);
            if (snapshot is null) return;
            // The server's count for that day is handed to the local counter, then the snapshot is
            // re-read under the current limit.
            _apiCounter.ReportUsage(snapshot.Day, snapshot.Used);
            ApiUsage = _apiCounter.Current(CounterLimit);
            StateChanged?.Invoke();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Re-reads each counter's current value without consuming and without reloading the license.
    /// </summary>
    public void ResetUsage()
    {
        ApiUsage = _apiCounter.Current(CounterLimit);
        CodeUsage = _codeCounter.Current(CodeCounterLimit);
        RefreshFeatureUsage();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Failed, Done and Idle all allow a new purchase to start.
    /// </summary>
    public bool PurchaseBusy => Purchase is PurchaseState.Starting or PurchaseState.WaitingForPayment or PurchaseState.Activating;

    /// <summary>
    /// Start a purchase of <paramref name="plan"/>: open the checkout page in the browser and poll
    /// the license server until the payment is confirmed, revoked or cancelled.
    /// </summary>
    public async Task BeginPurchaseAsync(string plan, string email)
    {
        // A second call while busy, or one that PlanLabels.A rejects, returns without changing any
        // state.
        if (PurchaseBusy || !PlanLabels.A(plan)) return;

        // The 60-minute timeout cancels the token like CancelPurchase does, so an abandoned
        // checkout ends as Idle through the cancellation handler.
        _purchaseCts = new CancellationTokenSource(TimeSpan.FromMinutes(60));
        var ct = _purchaseCts.Token;
        PurchasePlan = plan;
        SetPurchase(PurchaseState.Starting, UiText.BJc());

        try
        {
            // A blank or whitespace email is sent as null.
            var trimmedEmail = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
            var checkout = await _client.CreateSessionAsync(MachineIdRaw, plan, trimmedEmail, ct);
            CheckoutUrl = checkout.Url;
            // OpenUrl swallows launch failures, so CheckoutUrl is kept for the UI to offer the
            // link instead.
            OpenUrl(checkout.Url);

            SetPurchase(PurchaseState.WaitingForPayment, UiText.BJD());

            while (!ct.IsCancellationRequested)
            {
                // Polls every three seconds; cancellation during the delay throws and leaves the
                // loop.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                FulfillResult claim;
                try
                {
                    // Rethrowing cancellation ensures a cancel ends the purchase instead of
                    // counting as another pending poll.
                    claim = await _client.GetLicenseStatusAsync(checkout.SessionId, MachineIdRaw, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    // Still pending (or a transient server error) — keep waiting.
                    continue;
                }
                // Activation needs both the matching status and a non-empty token; any other
                // status except the one checked below keeps polling.
                if (claim.Status == UiText.aYM() &&
                    !string.IsNullOrEmpty(claim.Token))
                {
                    SetPurchase(PurchaseState.Activating, UiText.BJd());
                    // Success is judged by whether a license record loads after saving the token.
                    if (!SaveLicense(claim.Token, claim.LicenseKey))
                    {
                        SetPurchase(PurchaseState.Failed, UiText.BJE());
                        return;
                    }
                    // The engine is notified before Done is shown.
                    await _engineHost.NotifyLicenseChangedAsync();
                    // The license key is appended only when the server returned one.
                    SetPurchase(PurchaseState.Done, PlanName + UiText.BJe() + (claim.LicenseKey is { } k
                        ? UiText.bJ() + k
                        : UiText.Bp()) + UiText.BJF());
                    return;
                }
                if (claim.Status == UiText.Oi())
                {
                    SetPurchase(PurchaseState.Failed, UiText.BJf());
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Covers CancelPurchase, the 60-minute timeout and a cancelled delay alike.
            SetPurchase(PurchaseState.Idle, UiText.Bp());
        }
        catch (Exception ex)
        {
            // Any other failure, including one from creating the checkout session, ends as Failed
            // with the exception message.
            SetPurchase(PurchaseState.Failed, UiText.BJG() + ex.Message + UiText.CH());
        }
    }

    public void CancelPurchase()
    {
        _purchaseCts?.Cancel();
        // Sets Idle at once without waiting for the polling task, whose cancellation handler sets
        // Idle again.
        SetPurchase(PurchaseState.Idle, UiText.Bp());
    }

    public void ResetPurchase()
    {
        SetPurchase(PurchaseState.Idle, UiText.Bp());
    }

    /// <summary>
    /// State, message and StateChanged change together so the UI never sees one without the other.
    /// </summary>
    private void SetPurchase(PurchaseState state, string message)
    {
        Purchase = state;
        PurchaseMessage = message;
        StateChanged?.Invoke();
    }

    private bool SaveLicense(string token, string? licenseKey)
    {
        // The token is written first; the reload below then rebuilds every snapshot under the new
        // plan's limits.
        _store.A(token, licenseKey);
        _license = LoadLicense();
        ApiUsage = _apiCounter.Current(CounterLimit);
        CodeUsage = _codeCounter.Current(CodeCounterLimit);
        RefreshFeatureUsage();
        StateChanged?.Invoke();
        return _license is not null;
    }

    /// <summary>Fetch the billing page for an order and open it in the browser. Returns the server's error text, or null.</summary>
    public async Task<string?> OpenBillingPortalAsync(long orderId)
    {
        try
        {
            // Only LicenseException is turned into a returned message; other exceptions reach the
            // caller.
            OpenUrl(await _client.GetCheckoutUrlAsync(orderId, CancellationToken.None));
            return null;
        }
        catch (LicenseException e)
        {
            return e.Message;
        }
    }

    public async Task<(bool Ok, string Message)> ActivateLicenseKeyAsync(string key)
    {
        // For example, " abcd-1234 " becomes "ABCD-1234", whose nine characters fail the local
        // length check without contacting the server.
        key = key.Trim().ToUpperInvariant();
        if (key.Length < 10) return (false, UiText.BiW());

        try
        {
            var result = await _client.ActivateLicenseAsync(key, MachineIdRaw, CancellationToken.None);
            // A failed result or a missing token reports the server's error text, or a fallback
            // when there is none.
            if (!result.Ok || result.Token is null)
                return (false, result.Error ?? UiText.Biw());

            // Falls back to the key as typed when the server returns no license key.
            if (!SaveLicense(result.Token, result.LicenseKey ?? key))
                return (false, UiText.BiX());

            await _engineHost.NotifyLicenseChangedAsync();
            // On a capped plan, any limit that is null renders as nothing, because null?.ToString
            // gives null and concatenating null adds no characters.
            var un = ApiUnlimited
                ? UiText.Bix() + PlanName + UiText.BJa()
                : UiText.Bix() + PlanName + UiText.ZQ() + ApiLimit?.ToString(UiText.bE()) + UiText.wg() + CodeLimit?.ToString(UiText.bE()) +
                  UiText.BiY() + GetFeatureLimit(AppFeature.Anywhere)?.ToString(UiText.bE()) + UiText.bJ() +
                  UiText.Biy() + GetFeatureLimit(AppFeature.Research)?.ToString(UiText.bE()) +
                  UiText.BiZ() + GetFeatureLimit(AppFeature.Batch)?.ToString(UiText.bE()) + UiText.Biz() + UiText.BJA();
            return (true, un);
        }
        catch (Exception ex)
        {
            return (false, UiText.BJB() + ex.Message);
        }
    }

    public async Task<(bool Ok, string Message)> DeactivateLicenseAsync()
    {
        // With no stored token, the server call is skipped and only the local license is cleared.
        var token = _store.a();

        try
        {
            // A refusal or an exception from the server leaves the local license in place.
            if (token is not null && !await _client.DeactivateLicenseAsync(token, MachineIdRaw, CancellationToken.None))
                return (false, UiText.BJb());
        }
        catch (Exception ex)
        {
            return (false, UiText.BJB() + ex.Message);
        }

        // The stored license and the cached record are cleared only after the server step
        // succeeded or was skipped.
        _store.B(); _license = null;
        await _engineHost.NotifyLicenseChangedAsync();
        ApiUsage = _apiCounter.Current(CounterLimit);
        CodeUsage = _codeCounter.Current(CodeCounterLimit);
        RefreshFeatureUsage();
        StateChanged?.Invoke();
        return (true, UiText.BJC());
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // Shell execution hands the URL to the system's default handler; any launch failure is
            // ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Stops further refreshes, ends any purchase polling, then releases the client.
        _refreshTimer.Dispose();
        _purchaseCts?.Cancel();
        _client.Dispose();
    }

    private void OnRefreshTimer(object? state)
    {
        // Runs on a thread-pool thread, which is why the shared dictionaries are locked.
        RefreshState();
    }
}
