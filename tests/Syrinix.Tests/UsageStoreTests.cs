using System.Globalization;
using System.Reflection;
using System.Text;
using Syrinix.Services.Gateway;

namespace Syrinix.Tests;

/// <summary>The daily counter: how its copies are merged, rolled over and checked.</summary>
public class UsageStoreTests
{
    static string Day(DateTimeOffset t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The API prompt counter, under the scope LicenseManager gives it, with no copy left from another test.</summary>
    internal static UsageStore FreshApiCounter()
    {
        var store = new UsageStore(Assets.UiText.abW());
        foreach (var path in Copies(store)) if (File.Exists(path)) File.Delete(path);
        return store;
    }

    internal static string[] Copies(UsageStore store) =>
        (string[])typeof(UsageStore).GetField("_filePaths", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!;

    /// <summary>Writes a record into every copy, signed by the store's own encoder: what the store itself
    /// would have written on a day or at a time the test cannot set the clock to.</summary>
    internal static void WriteRecord(UsageStore store, UsageRecord record)
    {
        var blob = (byte[])typeof(UsageStore).GetMethod("EncodeRecord", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(store, new object[] { record })!;
        foreach (var path in Copies(store))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, blob);
        }
    }

    [Fact]
    public void MergingCopiesAndAdvancingTheDay()
    {
        // The latest day wins, then the higher count; the watermark is the highest over all copies.
        Assert.Null(UsageMath.PickLatest(Array.Empty<UsageRecord>()));
        Assert.Equal(new UsageRecord("2026-03-02", 1, 900), UsageMath.PickLatest(new[]
            { new UsageRecord("2026-03-01", 50, 900), new UsageRecord("2026-03-02", 1, 500) }));
        Assert.Equal(new UsageRecord("2026-03-02", 9, 700), UsageMath.PickLatest(new[]
            { new UsageRecord("2026-03-02", 4, 700), new UsageRecord("2026-03-02", 9, 600) }));

        // Nothing stored: today from zero.
        Assert.Equal((new UsageRecord("2026-03-02", 0, 50), false), UsageMath.Advance(null, "2026-03-02", 50));
        // A later day starts from zero; the same day keeps its count.
        Assert.Equal((new UsageRecord("2026-03-02", 0, 20000), false),
            UsageMath.Advance(new UsageRecord("2026-03-01", 100, 10000), "2026-03-02", 20000));
        Assert.Equal((new UsageRecord("2026-03-02", 7, 20000), false),
            UsageMath.Advance(new UsageRecord("2026-03-02", 7, 10000), "2026-03-02", 20000));
        // A clock set back across midnight keeps the stored day and its count.
        Assert.Equal(new UsageRecord("2026-03-02", 7, 10000),
            UsageMath.Advance(new UsageRecord("2026-03-02", 7, 10000), "2026-03-01", 5000).Record);
        // Set back by more than the margin: flagged; by exactly the margin: not.
        Assert.True(UsageMath.Advance(new UsageRecord("2026-03-02", 7, 10000), "2026-03-02", 10000 - UsageMath.WindowSeconds - 1).RolledOver);
        Assert.False(UsageMath.Advance(new UsageRecord("2026-03-02", 7, 10000), "2026-03-02", 10000 - UsageMath.WindowSeconds).RolledOver);
    }

    [Fact]
    public void TheCountSurvivesTheLossOfOneCopy()
    {
        var store = FreshApiCounter();
        var copies = Copies(store);
        Assert.Equal(2, copies.Length);
        for (int i = 0; i < 3; i++) Assert.True(store.TryConsume(100, out _));

        File.Delete(copies[0]);
        var usage = new UsageStore(Assets.UiText.abW()).Current(100);
        Assert.Equal(3, usage.Used);
        Assert.Equal(97, usage.Remaining);
        // The lost copy is written again from the one that was left.
        Assert.Equal(File.ReadAllBytes(copies[1]), File.ReadAllBytes(copies[0]));
    }

    [Fact]
    public void ATamperedCopyIsIgnored()
    {
        var store = FreshApiCounter();
        var copies = Copies(store);
        for (int i = 0; i < 5; i++) Assert.True(store.TryConsume(100, out _));

        // Lower the count in one copy without its signature.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(copies[0]));
        Assert.Contains("\"used\":5", text);
        File.WriteAllBytes(copies[0], Encoding.Latin1.GetBytes(text.Replace("\"used\":5", "\"used\":0")));

        var again = new UsageStore(Assets.UiText.abW());
        Assert.True(again.TryConsume(100, out var usage));
        Assert.Equal(6, usage.Used);
        Assert.Equal(File.ReadAllBytes(copies[1]), File.ReadAllBytes(copies[0]));

        // With every copy tampered the day starts from zero: nothing unverified is read.
        foreach (var path in copies) File.WriteAllBytes(path, Encoding.UTF8.GetBytes("{\"day\":\"2000-01-01\",\"used\":0,\"seen\":0}"));
        Assert.Equal(Day(DateTimeOffset.Now), again.Current(100).Day);
    }

    [Fact]
    public void AFullCountFromYesterdayRollsOverToAFreshDay()
    {
        var store = FreshApiCounter();
        var now = DateTimeOffset.Now;
        WriteRecord(store, new UsageRecord(Day(now.AddDays(-1)), 100, now.ToUnixTimeSeconds() - 60));

        Assert.True(store.TryConsume(100, out var usage));
        Assert.Equal(Day(now), usage.Day);
        Assert.Equal(1, usage.Used);
    }

    [Fact]
    public void AClockSetBackPastTheMarginRefusesWithoutCounting()
    {
        var store = FreshApiCounter();
        var now = DateTimeOffset.Now;

        // The store saw a time an hour ahead of now: within the margin, still counted.
        WriteRecord(store, new UsageRecord(Day(now), 2, now.ToUnixTimeSeconds() + 3600));
        Assert.True(store.TryConsume(100, out var usage));
        Assert.Equal(3, usage.Used);

        // Three hours ahead: the clock was set back past the margin.
        WriteRecord(store, new UsageRecord(Day(now), 2, now.ToUnixTimeSeconds() + 3 * 3600));
        Assert.False(store.TryConsume(100, out usage));
        Assert.True(usage.ClockTampered);
        Assert.True(usage.Exhausted);
        Assert.Equal(2, usage.Used);
        Assert.Equal(2, store.Current(100).Used);
    }
}
