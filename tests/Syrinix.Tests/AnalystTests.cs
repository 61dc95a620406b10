using System.Runtime.CompilerServices;
using Copilot;
using Syrinix.Services;
using Syrinix.Services.Anywhere;

namespace Syrinix.Tests;

/// <summary>The analyst: LabRunner runs its embedded helper on the Python runtime's stand-in through SandboxLauncher.</summary>
public class AnalystTests : IDisposable
{
    readonly EngineTests engineTests = new();
    /// <summary>
    /// Each test gets its own file, since xUnit builds a new instance per test, so no test reads or
    /// deletes another test's data.
    /// </summary>
    readonly string csv = Path.Combine(TestData.Root, "sales-" + Guid.NewGuid().ToString("N") + ".csv");

    /// <summary>The runtime stand-in goes where LabRunner looks for the bundled runtime before anything builds LabRunner.</summary>
    [ModuleInitializer]
    internal static void InstallRuntime()
    {
        var target = Path.Combine(AppContext.BaseDirectory, Assets.UiText.abX(), Assets.UiText.Ro(), Assets.UiText.aFq());
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Overwrites the copy an earlier run left behind.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "python-runtime", "python"), target, true);
        // The runtime has to be executable to be launched, and SetUnixFileMode throws on Windows,
        // so the mode is only set elsewhere.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute);
    }

    public AnalystTests()
    {
        // Four rows. Bob's row appears twice, identically, with an empty region. Amounts sum to 10
        // + 20.5 + 30 + 20.5 = 81, with three distinct values.
        File.WriteAllText(csv, "name,amount,when,region\nAnn,10,2024-01-05,North\nBob,20.5,2024-02-01,\nCy,30,2024-03-09,North\nBob,20.5,2024-02-01,\n");
    }

    public void Dispose()
    {
        engineTests.Dispose();
        // Deleting is best effort, so a file still held open does not fail the test.
        try { File.Delete(csv); } catch { }
    }

    async Task<EngineClient> Engine()
    {
        var (_, _, engine) = engineTests.Program();
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        return new EngineClient(engine);
    }

    static Dataset Data(string path) => new() { Name = Path.GetFileName(path), Path = path, Description = "sales" };

    [Fact]
    public async Task AQuestionOnACsvRunsTheModelsPythonAndEndsWithItsTableChartAndAnswer()
    {
        var client = await Engine();
        // t.rows[:2] keeps the first two rows, so Rows[1] below is Bob's with its empty region,
        // while the chart takes all four rows in file order.
        var run = new AnalystRun { Question = "Run `t = table(); show(t.rows[:2], t.columns, 'First rows'); chart('Amounts', t.col('name'), t.num('amount')); print('total', np.nansum(t.num('amount')))`" };
        var notified = 0;

        await ChatLoop.RunAnalystAsync(LabRunner.Shared, client, Data(csv), run, run.Question, () => notified++, CancellationToken.None);

        Assert.Equal("Listo", run.Status);
        Assert.True(run.Finished);
        var step = Assert.Single(run.Steps);
        Assert.Null(step.Error);
        Assert.False(step.Running);
        Assert.Equal("total 81.0\n", step.Output);
        var table = Assert.Single(run.Tables);
        Assert.Equal("First rows", table.Title);
        Assert.Equal(["name", "amount", "when", "region"], table.Columns);
        Assert.Equal(["Bob", "20.5", "2024-02-01", ""], table.Rows[1]);
        var chart = Assert.Single(run.Charts);
        Assert.Equal(["Ann", "Bob", "Cy", "Bob"], chart.Labels);
        Assert.Equal([10, 20.5, 30, 20.5], chart.Values);
        Assert.Contains("total 81.0", run.Answer);
        Assert.True(notified > 0);
    }

    [Fact]
    public async Task PythonThatRaisesGivesTheStepsErrorAndTheLoopGoesOn()
    {
        var client = await Engine();
        // The file has no price column, so the KeyError comes after the print has already written
        // its line.
        var run = new AnalystRun { Question = "Run `print('before'); t = table(); t.col('price')`" };

        await ChatLoop.RunAnalystAsync(LabRunner.Shared, client, Data(csv), run, run.Question, () => { }, CancellationToken.None);

        var step = Assert.Single(run.Steps);
        Assert.Equal("before\n", step.Output);
        Assert.StartsWith("KeyError:", step.Error);
        Assert.Contains("(line 1)", step.Error);
        // The error went back to the model, which answered on the next turn.
        Assert.Equal("Listo", run.Status);
        Assert.Contains("KeyError", run.Answer);
    }

    [Fact]
    public async Task ItemExtractionOnPageTextGivesMergedDeduplicatedLinkedRowsAndAFinishedRun()
    {
        var client = await Engine();
        // The page quotes the lines the model gives back (the stand-in answers with them); it is long
        // enough for two overlapping parts, so the kettle at the cut comes back from both, and the
        // first kettle is listed twice.
        var filler = string.Concat(Enumerable.Repeat("Free delivery on orders over twenty pounds. Kettles for every kitchen.\n", 120));
        // Items 1 and 4 share a name and a value, so deduplication leaves three items. Item 2
        // nests its value under "text".
        var page = "Kettles\n{\"id\": 1, \"name\": \"Steel Kettle 1.7 L\", \"value\": \"24 GBP\"}\n"
            + "{\"id\": 2, \"name\": \"Glass Kettle\", \"text\": {\"value\": \"30 GBP\"}}\n"
            + filler + "{\"id\": 3, \"name\": \"Travel Kettle\", \"value\": \"12 GBP\"}\n" + filler
            + "{\"id\": 4, \"name\": \"Steel Kettle 1.7 L\", \"value\": \"24 GBP\"}\n";
        var run = new ItemsRun { What = "kettles", Source = "Shop", Url = "https://shop.example/kettles" };
        // The glass link's text is not the exact item name but still links to it. The travel
        // kettle has no link and gets null.
        var links = new List<PageLink> { new("Glass Kettle (clear)", "https://shop.example/glass"), new("Steel Kettle 1.7 L", "https://shop.example/steel") };

        await ItemExtractor.ExtractAsync(client, LabRunner.Shared, run, page, links, "", () => { }, CancellationToken.None);

        Assert.True(run.Finished);
        Assert.Null(run.Error);
        Assert.Equal(2, run.Parts);
        Assert.Equal(["Steel Kettle 1.7 L", "Glass Kettle", "Travel Kettle"], run.Items.Select(i => i.Name));
        // Index runs 1 to 3, with no gap left by the repeated kettle.
        Assert.Equal([1, 2, 3], run.Items.Select(i => i.Index));
        Assert.Equal("24 GBP", run.Items[0].Show(run.Columns[0]));
        // A value may also come nested under "values" or "text", the form the prompt asks for.
        Assert.Equal("30 GBP", run.Items[1].Show(run.Columns[0]));
        Assert.Equal(["https://shop.example/steel", "https://shop.example/glass", null], run.Items.Select(i => i.Link));
        Assert.True(File.Exists(run.DataPath));
        Assert.Contains("Travel Kettle", File.ReadAllText(run.DataPath!));
        Assert.StartsWith("Item,Value,Link\nSteel Kettle 1.7 L,24 GBP,https://shop.example/steel\n", run.ToCsv());
    }

    [Fact]
    public async Task AProfileGivesEachColumnsTypeEmptiesUniquesAndRange()
    {
        var profile = await LabRunner.Shared.LoadProfileAsync(csv, CancellationToken.None);

        Assert.NotNull(profile);
        Assert.Equal(4, profile.Rows);
        Assert.Equal(1, profile.Duplicates);
        var amount = profile.Columns.Single(c => c.Name == "amount");
        Assert.Equal(("Zahl", 0, 3), (amount.Type, amount.Empty, amount.Unique));
        Assert.Equal((10.0, 30.0, 81.0), (amount.Min, amount.Max, amount.Sum));
        var when = profile.Columns.Single(c => c.Name == "when");
        Assert.Equal("Datum/Zeit", when.Type);
        // Only the first ten characters, the date, are compared, so any time part the profile adds
        // does not matter.
        Assert.Equal(("2024-01-05", "2024-03-09"), (when.First![..10], when.Last![..10]));
        var region = profile.Columns.Single(c => c.Name == "region");
        Assert.True(region.Text);
        Assert.Equal((2, 1), (region.Empty, region.Unique));
        Assert.Equal(("North", 2), region.Top[0]);
        Assert.Contains("4 Zeilen", profile.Describe());
        // The same unchanged file comes from the cache.
        Assert.Same(profile, LabRunner.Shared.GetCachedProfile(csv));
    }
}
