using Copilot;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using Syrinix.Services.Gateway;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>Anywhere: AnywhereController and its companion built as App.OnStartup builds them, over the engine stand-in.</summary>
public class AnywhereTests : IDisposable
{
    readonly EngineTests engineTests = new();
    readonly List<IDisposable> built = [];

    public void Dispose()
    {
        foreach (var d in built) d.Dispose();
        engineTests.Dispose();
    }

    /// <summary>The controller with its services; the day's Anywhere allowance starts unused.</summary>
    async Task<(SettingsService Cfg, LicenseManager Licence, AnywhereController Any)> Program(bool load = true)
    {
        // Deletes every file the Anywhere usage store keeps, so each test starts with none of the
        // allowance used.
        foreach (var path in UsageStoreTests.Copies(new UsageStore(UiText.abB())))
            if (File.Exists(path)) File.Delete(path);
        var (cfg, _, engine) = engineTests.Program();
        // With load false the engine is never started, so every call to it fails.
        if (load)
        {
            engine.Load();
            await EngineTests.Until(() => engine.IsReady);
        }
        var client = new EngineClient(engine);
        var licence = new LicenseManager(engine);
        var any = new AnywhereController(cfg, engine, client, licence, new CopilotService(cfg, engine, client));
        built.Add(licence);
        built.Add(any);
        return (cfg, licence, any);
    }

    [Fact]
    public async Task AVerbOnASelectionStreamsTheAnswerAndEndsDoneCountingTheAllowance()
    {
        var (_, licence, any) = await Program();
        any.StartSession(new AnywhereSession { Selection = "What is 12*7?", AppName = "Notes" });
        var changes = 0;
        // Subscribed after StartSession, so only the verb's own changes are counted.
        any.AddStateChanged(() => changes++);

        await any.RunVerbAsync(AnywhereController.RewriteVerb, null);

        var s = any.Session!;
        Assert.Equal(AnywhereSession.Done, s.Status);
        Assert.Equal("12*7 = 84.", s.Result);
        Assert.True(s.ResultIsRewrite);
        Assert.Null(s.Error);
        Assert.True(changes > 2);
        Assert.Equal(1, licence.GetFeatureUsage(AppFeature.Anywhere).Used);
    }

    [Fact]
    public async Task TheUsersOwnActionsBecomeVerbsWithTheirPrompt()
    {
        var (cfg, _, any) = await Program();
        // The name is trimmed, an action whose prompt is blank gets no verb, and Replace becomes
        // the verb's Rewrite flag.
        cfg.Value.AnywhereActions.Add(new AnywhereAction { Name = " Shout ", Prompt = "Write it in capitals.", Replace = true });
        cfg.Value.AnywhereActions.Add(new AnywhereAction { Name = "Blank", Prompt = " " });
        cfg.Value.AnywhereActions.Add(new AnywhereAction { Name = "Polite", Prompt = "Make it polite." });

        var mine = any.BuildVerbs().Where(v => v.Id.StartsWith("action.")).ToList();

        Assert.Equal(["Shout", "Polite"], mine.Select(v => v.Label));
        Assert.Equal(("Write it in capitals.", true), (mine[0].Instruction, mine[0].Rewrite));
        Assert.False(mine[1].Rewrite);
        Assert.Contains(any.BuildVerbs(), v => v.Id == "translate" && v.Instruction.Contains(any.TranslateTarget));

        any.StartSession(new AnywhereSession { Selection = "2+2" });
        await any.RunVerbAsync(mine[0], null);
        Assert.Equal(("2+2 = 4.", AnywhereSession.Done), (any.Session!.Result, any.Session.Status));
    }

    [Fact]
    public async Task AFailedEngineCallOrAUsedUpAllowanceEndsTheSessionFailedWithItsError()
    {
        var (_, licence, any) = await Program(load: false);
        any.StartSession(new AnywhereSession { Selection = "hello" });

        await any.RunVerbAsync(AnywhereController.RewriteVerb, null);

        Assert.Equal(AnywhereSession.Failed, any.Session!.Status);
        Assert.StartsWith("Cannot reach engine", any.Session.Error);
        Assert.Equal(0, licence.GetFeatureUsage(AppFeature.Anywhere).Used);

        // ConsumeFeature returns false once the day's allowance is gone, so this loop uses it all
        // up.
        while (licence.ConsumeFeature(AppFeature.Anywhere)) { }
        await any.RunVerbAsync(AnywhereController.RewriteVerb, null);
        Assert.Equal(AnywhereSession.Failed, any.Session.Status);
        Assert.Equal(licence.BuildFeatureExhaustedMessage(AppFeature.Anywhere, licence.GetFeatureUsage(AppFeature.Anywhere)), any.Session.Error);
    }

    [Fact]
    public async Task AnAgentRunRecordsItsStepsWaitsForConsentAndFinishesOrStops()
    {
        var (cfg, _, any) = await Program();
        cfg.Value.AutopilotMode = AnywhereMode.Ask;
        any.StartSession(new AnywhereSession());
        // Not awaited, because the run blocks at the consent point and the test must see that
        // before answering. The remember step runs without asking; only copy waits.
        var running = any.RunVerbAsync(null, "Note it: `remember {\"text\": \"buy oat milk\"}` then `copy {\"text\": \"oat milk\"}`");

        var run = any.Session!.Agent!;
        await EngineTests.Until(() => run.Status == "waiting");
        Assert.Equal("copy", run.Pending!.Tool);
        Assert.Equal(["remember", "copy"], run.Steps.Select(s => s.Tool));
        Assert.Equal("done", run.Steps[0].Status);
        Assert.False(running.IsCompleted);

        // "n" refuses the pending step, which ends blocked, while the run itself still ends done.
        any.CompleteAgentDecision("n");
        await running;

        Assert.Equal("done", run.Status);
        Assert.Equal("blocked", run.Steps[1].Status);
        Assert.Contains("did not allow", run.Answer);
        // The remember step wrote its note to the Copilot store as an event.
        Assert.Contains(any.Copilot.Store!.RecentEvents(DateTime.Now.AddMinutes(-5), 20), e => e.Label == "buy oat milk");

        var asking = any.RunVerbAsync(null, "Ask first: `ask_user {\"question\": \"Which shop?\"}`");
        var second = any.Session.Agent!;
        await EngineTests.Until(() => second.Status == "needs_user");
        Assert.Equal("Which shop?", second.Question);
        // Answering the question with null stops the run.
        any.CompleteAgentDecision(null);
        await asking;
        Assert.Equal("stopped", second.Status);
        Assert.True(second.Finished);
    }

    [Fact]
    public async Task TheAutopilotWaitsAtItsConsentPointThenFinishesOrStopsOnCancel()
    {
        var (cfg, _, any) = await Program();
        cfg.Value.AutopilotMode = AnywhereMode.Ask;
        any.StartSession(new AnywhereSession { Context = new ScreenContext { Browser = true } });
        var running = any.RunVerbAsync(null, "Go: `page_click {\"id\": 3}` `done {\"summary\": \"Clicked it.\"}`");

        var run = any.Session!.Autopilot!;
        await EngineTests.Until(() => run.Status == "CONFIRM");
        var step = Assert.Single(run.Steps);
        Assert.Equal("page_click", step.Action);
        Assert.Equal("RUNNING", step.Status);

        any.SubmitAutopilotDecision(UiText.td());
        await running;

        Assert.Equal("DONE", run.Status);
        Assert.Equal("Clicked it.", run.Summary);
        Assert.NotEqual("RUNNING", step.Status);
        Assert.True(run.Finished);

        any.StartSession(new AnywhereSession { Context = new ScreenContext { Browser = true } });
        var stopping = any.RunVerbAsync(null, "Go: `page_click {\"id\": 1}`");
        var next = any.Session.Autopilot!;
        await EngineTests.Until(() => next.Status == "CONFIRM");
        // Cancelling while the run waits for consent ends it STOPPED.
        any.CancelAutopilot();
        await stopping;
        Assert.Equal("STOPPED", next.Status);
    }

    [Fact]
    public async Task ATableExportReadsBack()
    {
        var (_, _, any) = await Program(load: false);

        // Cells holding a comma or a quote are quoted, with inner quotes doubled. Markdown escapes
        // a pipe inside a cell as \|. Lines end with a bare \n.
        var csv = any.RunNativeCommand("csv", "Prices", [["Item", "Price"], ["Tea, green", "3"], ["Say \"hi\"", "4"]]);
        var md = any.RunNativeCommand("md", "Prices", [["Item", "Price"], ["a|b", "1"]]);

        Assert.Equal("Item,Price\n\"Tea, green\",3\n\"Say \"\"hi\"\"\",4\n", File.ReadAllText(csv));
        Assert.Equal("| Item | Price |\n| --- | --- |\n| a\\|b | 1 |\n", File.ReadAllText(md));
        // A second export with the same title gets a new file, so an earlier export is not
        // overwritten.
        Assert.NotEqual(csv, any.RunNativeCommand("csv", "Prices", [["x"]]));
    }
}
