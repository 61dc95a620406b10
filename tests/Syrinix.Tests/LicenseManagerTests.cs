using Copilot;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>
/// The licence and its daily allowances, with LicenseManager built as App.OnStartup builds it and
/// pointed at the licence-server stand-in, which refuses every call: every test runs on the free plan.
/// </summary>
public class LicenseManagerTests
{
    /// <summary>The engine LicenseManager is given, as App.OnStartup builds it; every counter LicenseManager
    /// keeps starts from nothing, and no licence token is stored.</summary>
    static EngineHost NewEngine()
    {
        foreach (var scope in new[] { UiText.abW(), UiText.CJ(), UiText.abB(), UiText.abb(), UiText.abC() })
            foreach (var path in UsageStoreTests.Copies(new UsageStore(scope)))
                if (File.Exists(path)) File.Delete(path);
        new LicenseStore().B();

        var settings = new SettingsService();
        return new EngineHost(settings, new ModelManager(settings));
    }

    static string ServerPath(string hiddenPath) => "/" + hiddenPath;

    [Fact]
    public void TheFreePlanLetsExactlyItsDailyApiPromptsThroughThenRefuses()
    {
        using var engine = NewEngine();
        using var license = new LicenseManager(engine);
        Assert.False(license.IsLicensed);
        Assert.Equal(LicenseManager.FreeApiLimit, license.ApiLimit);

        for (int i = 0; i < LicenseManager.FreeApiLimit; i++)
            Assert.True(license.TryConsumeApi(out _));
        Assert.False(license.TryConsumeApi(out var message));
        Assert.StartsWith(UiText.aGu() + LicenseManager.FreeApiLimit.ToString(UiText.bE()) + UiText.agf(), message);
        Assert.Equal(0, license.ApiUsage.Remaining);
        Assert.Equal(LicenseManager.FreeApiLimit, license.ApiUsage.Used);

        // The count is on disk: the next start is refused too.
        using var next = new LicenseManager(engine);
        Assert.Equal(LicenseManager.FreeApiLimit, next.ApiUsage.Used);
        Assert.False(next.TryConsumeApi(out _));
    }

    [Fact]
    public void CodeCallsAreCheckedBeforeAndCountedAfterUpToTheFreeLimit()
    {
        using var engine = NewEngine();
        using var license = new LicenseManager(engine);
        Assert.Equal(LicenseManager.FreeCodeLimit, license.CodeLimit);

        // The check alone counts nothing.
        Assert.True(license.TryConsumeCode(out _));
        Assert.True(license.TryConsumeCode(out _));
        Assert.Equal(0, license.CodeUsage.Used);

        for (int i = 0; i < LicenseManager.FreeCodeLimit; i++)
            license.RecordCodeUsage();
        Assert.Equal(LicenseManager.FreeCodeLimit, license.CodeUsage.Used);
        Assert.False(license.TryConsumeCode(out var message));
        Assert.StartsWith(UiText.aGu() + LicenseManager.FreeCodeLimit.ToString(UiText.bE()), message);
        // Further calls stay at the limit.
        license.RecordCodeUsage();
        Assert.Equal(LicenseManager.FreeCodeLimit, license.CodeUsage.Used);
    }

    [Fact]
    public void AClockSetBackRefusesApiPromptsWithItsOwnMessage()
    {
        using var engine = NewEngine();
        using var license = new LicenseManager(engine);
        var now = DateTimeOffset.Now;
        UsageStoreTests.WriteRecord(new UsageStore(UiText.abW()),
            new UsageRecord(now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), 1, now.ToUnixTimeSeconds() + 3 * 3600));

        Assert.False(license.TryConsumeApi(out var message));
        Assert.Equal(UiText.agj(), message);
        Assert.True(license.ApiUsage.ClockTampered);
    }

    [Fact]
    public async Task KeysAreActivatedOnlyByTheServer()
    {
        using var engine = NewEngine();
        using var license = new LicenseManager(engine);
        var activate = "POST " + ServerPath(UiText.BgS());
        int before = LicenceServer.Count(activate);

        // Too short: refused here, no request.
        Assert.Equal((false, UiText.BiW()), await license.ActivateLicenseKeyAsync("  abc-123  "));
        Assert.Equal(before, LicenceServer.Count(activate));

        // Long enough: sent, and the server's refusal is the answer.
        var (ok, message) = await license.ActivateLicenseKeyAsync("abcde-fghij-klmno");
        Assert.False(ok);
        Assert.Equal("the licence server stand-in refuses every request", message);
        Assert.True(LicenceServer.WaitFor(activate, before + 1));
        Assert.False(license.IsLicensed);
    }

    [Fact]
    public async Task APurchaseTheServerRefusesEndsFailed()
    {
        using var engine = NewEngine();
        using var license = new LicenseManager(engine);

        // A plan that is not sold starts nothing.
        await license.BeginPurchaseAsync("no-such-plan", "a@b.example");
        Assert.Equal(PurchaseState.Idle, license.Purchase);

        await license.BeginPurchaseAsync(UiText.wK(), "a@b.example");
        Assert.Equal(PurchaseState.Failed, license.Purchase);
        Assert.False(license.PurchaseBusy);
        Assert.Contains("the licence server stand-in refuses every request", license.PurchaseMessage);
        Assert.Null(license.CheckoutUrl);
        Assert.False(license.IsLicensed);
    }

    [Fact]
    public async Task DeactivationClearsLocallyOnlyWhenNoTokenIsStored()
    {
        using var engine = NewEngine();
        using var license = new LicenseManager(engine);
        var deactivate = "POST " + ServerPath(UiText.Bgu());
        int before = LicenceServer.Count(deactivate);

        Assert.Equal((true, UiText.BJC()), await license.DeactivateLicenseAsync());
        Assert.Equal(before, LicenceServer.Count(deactivate));

        // A stored token is not a licence: nothing verifies it.
        var store = new LicenseStore();
        store.A("token-from-elsewhere", "ABCDE-FGHIJ");
        using var withToken = new LicenseManager(engine);
        Assert.False(withToken.IsLicensed);
        Assert.Equal(LicenseManager.FreeApiLimit, withToken.ApiLimit);

        // The server must release a stored token; it refuses, so the token stays.
        Assert.Equal((false, UiText.BJb()), await withToken.DeactivateLicenseAsync());
        Assert.True(LicenceServer.WaitFor(deactivate, before + 1));
        Assert.Equal("token-from-elsewhere", store.a());
    }

    [Fact]
    public void AFeatureIsCountedPerUseAndRefusedAtItsLimit()
    {
        using var engine = NewEngine();
        using var license = new LicenseManager(engine);
        var limit = license.GetFeatureLimit(AppFeature.Research);
        Assert.Equal(LicenseManager.GetFeatureBaseLimit(AppFeature.Research), limit);
        Assert.True(limit > 0);

        for (int i = 0; i < limit; i++)
        {
            // Checking does not count; using does.
            Assert.True(license.TryConsumeFeature(AppFeature.Research, out _));
            Assert.Equal(i, license.GetFeatureUsage(AppFeature.Research).Used);
            Assert.True(license.ConsumeFeature(AppFeature.Research));
        }
        Assert.Equal(0, license.GetFeatureRemaining(AppFeature.Research));
        Assert.False(license.TryConsumeFeature(AppFeature.Research, out var message));
        Assert.Equal(license.BuildFeatureExhaustedMessage(AppFeature.Research, license.GetFeatureUsage(AppFeature.Research)), message);
        Assert.False(license.ConsumeFeature(AppFeature.Research));
        // Each feature has its own counter.
        Assert.True(license.TryConsumeFeature(AppFeature.Batch, out _));
    }
}
