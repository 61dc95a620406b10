using Copilot;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using U = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>The AI companion (CopilotService) as App.OnStartup builds it, over the engine stand-in.</summary>
public class CompanionTests : IDisposable
{
    readonly EngineTests engineTests = new();
    readonly List<CopilotService> built = [];
    /// <summary>
    /// A unique process name, so the events, moments and tasks looked up by it belong to this test
    /// alone.
    /// </summary>
    readonly string process = "mail-" + Guid.NewGuid().ToString("N")[..6];

    public void Dispose()
    {
        // Services are disposed before the engine they run on.
        foreach (var c in built) c.Dispose();
        engineTests.Dispose();
    }

    async Task<(SettingsService Cfg, CopilotService Copilot)> Program()
    {
        var (cfg, _, engine) = engineTests.Program();
        // Set before the engine loads and the service is built.
        cfg.Value.CopilotEnabled = true;
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        var copilot = new CopilotService(cfg, engine, new EngineClient(engine));
        built.Add(copilot);
        return (cfg, copilot);
    }

    /// <summary>A screen that quotes the lines a model would answer; the stand-in answers the companion with them.
    /// The kinds are ones whose placeholder id is lower case, as the reply's ids are lowered.</summary>
    ScreenContext Screen() => new()
    {
        Process = process, App = "Mail", Title = "Inbox",
        Deep = new DeepContent(),
        Text = string.Join("\n", "Inbox of Ann",
            $"{{\"{U.aYG()}\": \"Reading the mail from Ann\"}}",
            $"{{\"{U.ani()}\": \"{U.aw()}\", \"{U.bv()}\": \"Explain the thread\", \"{U.alt()}\": \"it is long\", \"{U.aYH()}\": 0.7}}",
            $"{{\"{U.ani()}\": \"{U.av()}\", \"{U.bv()}\": \"Key points\", \"{U.alt()}\": \"she asked\", \"{U.aYH()}\": 0.6, \"{U.alx()}\": \"yes\"}}",
            $"{{\"{U.ani()}\": \"no-such-kind\", \"{U.bv()}\": \"Ignored\"}}",
            $"{{\"{U.ani()}\": \"{U.ay()}\", \"{U.bv()}\": \"Questions\", \"{U.aYH()}\": 0.2}}"),
    };

    [Fact]
    public async Task AnAnalysisGivesParsedSuggestionsRescoredByWhatWasTakenBeforeAndRaisesReady()
    {
        var (_, copilot) = await Program();
        // Before: the explanation was dismissed three times in this app, the key points taken twice.
        for (var i = 0; i < 3; i++) copilot.Store!.AddEvent(0, process, U.aVm(), U.aw(), "Explain", null);
        for (var i = 0; i < 2; i++) copilot.Store!.AddEvent(0, process, U.anB(), U.av(), "Key points", null);
        var ready = 0;
        copilot.AddAnalysisReadyHandler(() => ready++);

        var analysis = await copilot.AnalyzeAsync(Screen(), false);

        Assert.NotNull(analysis);
        Assert.Equal(Analysis.Done, analysis.Status);
        Assert.Same(analysis, copilot.Current);
        Assert.Equal("Reading the mail from Ann", analysis.Situation);
        // 0.6 + 2 × 0.05 = 0.7 beats 0.7 − 3 × 0.08 = 0.46; the unknown kind is dropped, and 0.2 falls under 0.3.
        Assert.Equal(["Key points", "Explain the thread"], analysis.Suggestions.Select(s => s.Title));
        // 0.6 + 2 × 0.05 = 0.7. Compared to 6 places, because the sum is not exact in binary
        // floating point.
        Assert.Equal(0.7, analysis.Suggestions[0].Confidence, 6);
        // 0.7 − 3 × 0.08 = 0.46, also compared to 6 places.
        Assert.Equal(0.46, analysis.Suggestions[1].Confidence, 6);
        Assert.Equal("yes", analysis.Suggestions[0].Arg(U.alx()));
        Assert.True(ready > 0);
        // The moment went into the notebook, and the top suggestion is being prepared.
        Assert.Equal(analysis.MomentId, Assert.Single(copilot.Store!.Recent(10), m => m.Process == process).Id);
        Assert.True(analysis.Top!.Prepared);
        // The preparation runs in the background, so its work is awaited before the status is
        // read.
        await analysis.Top.Work!;
        Assert.Equal(Suggestion.Ready, analysis.Top.Status);
        Assert.StartsWith("You said:", analysis.Top.Result);
    }

    [Fact]
    public async Task PausingStopsTheAnalysisAndResumingRestartsIt()
    {
        var (_, copilot) = await Program();
        var first = await copilot.AnalyzeAsync(Screen(), false);

        copilot.PauseFor(TimeSpan.FromHours(1));
        Assert.Equal("Paused", copilot.Status);
        Assert.NotNull(copilot.PausedUntil);
        // While paused, an analysis returns null and the current one stays as it was.
        Assert.Null(await copilot.AnalyzeAsync(Screen(), false));
        Assert.Same(first, copilot.Current);

        // Passing null lifts the pause. A new analysis starts on its own, which Until waits for.
        copilot.PauseFor(null);
        Assert.Null(copilot.PausedUntil);
        await EngineTests.Until(() => copilot.Current != first && copilot.Current!.Status == Analysis.Done);
        // The same screen and history give the same two suggestions again.
        Assert.Equal(2, copilot.Current!.Suggestions.Count);
        Assert.Equal("Watching", copilot.Status);
    }

    [Fact]
    public async Task APickedReminderBecomesATaskInTheNotebook()
    {
        var (_, copilot) = await Program();
        var note = "Call Ann back " + process;
        // The due text is read as year-month-day hour:minute, matching the DateTime checked below.
        var reminder = new Suggestion { Kind = U.az(), Title = "Remind me", Args = { [U.anI()] = note, [U.aZY()] = "2031-05-04 09:30" } };

        await copilot.StartAsync(null, Screen(), reminder, null);

        Assert.Equal(Suggestion.Done, reminder.Status);
        var task = Assert.Single(copilot.Store!.Tasks(false), t => t.Text == note);
        Assert.Equal(new DateTime(2031, 5, 4, 9, 30, 0), task.Due);
        // The source joins the app and the window title with an em dash.
        Assert.Equal("Mail — Inbox", task.Source);
        // A reminder finishes at once and leaves no work to await.
        Assert.Null(reminder.Work);
    }

    [Fact]
    public async Task ANotebookThatCannotBeOpenedGivesTheFailedStatusAndItsError()
    {
        var (_, working) = await Program();
        // The first service is disposed so it lets go of the notebook before its files are
        // deleted.
        working.Dispose();
        built.Remove(working);
        var path = Path.Combine(AppPaths.DataDir, "notebook.db");
        // The database goes along with its -wal and -shm side files. File.Delete does not throw
        // when a file is missing.
        foreach (var f in new[] { path, path + "-wal", path + "-shm" }) File.Delete(f);
        // A folder at the database path makes opening the notebook fail.
        Directory.CreateDirectory(path);
        try
        {
            var (_, copilot) = await Program();
            Assert.Null(copilot.Store);
            Assert.Equal(CopilotService.StoreFailed, copilot.Status);
            Assert.False(string.IsNullOrEmpty(copilot.StoreError));
        }
        finally { Directory.Delete(path); }
    }

    [Fact]
    public void TheFirstErrorOnAScreenIsTheLineThatHoldsTheErrorWord()
    {
        // The pattern's leading whitespace may run over the line break before the error line.
        Assert.Equal("Error: x", ScreenFacts.Detect("ok\nError: x", null, new ScreenContext()).FirstError);
        // A leading blank line gives the same first error.
        Assert.Equal("Error: x", ScreenFacts.Detect("\nError: x", null, new ScreenContext()).FirstError);
    }
}
