using Syrinix.Services;
using Syrinix.Services.Refine;

namespace Syrinix.Tests;

/// <summary>Refiner as App.OnStartup builds it (on EngineClient), against the engine stand-in.</summary>
public class RefineTests : IDisposable
{
    /// <summary>
    /// Reuses the engine setup and teardown of EngineTests.
    /// </summary>
    readonly EngineTests program = new();

    public void Dispose() => program.Dispose();

    async Task<EngineClient> ReadyClient()
    {
        var (_, _, engine) = program.Program();
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        return new EngineClient(engine);
    }

    [Fact]
    public async Task OnePassRevisesADraftTheReviewRejectsAndKeepsADraftItAccepts()
    {
        var client = await ReadyClient();
        var refiner = new Refiner(client);
        var request = client.ChatBody([new ChatTurn("user", "What is 12*7?")], false, "", 1000);
        var revisions = new List<string>();

        // The draft is wrong, so the review rejects it with score 3 and one issue. The revision
        // becomes version 1; version 0 is the draft.
        var rejected = await refiner.RunAsync(request, "12*7 = 74.", "stop", null, 1,
            new RefineCallbacks { Revision = revisions.Add }, CancellationToken.None);

        var pass = Assert.Single(rejected.Passes);
        Assert.Equal("revise", pass.Verdict);
        Assert.Equal(3, pass.Score);
        Assert.Single(pass.Issues);
        Assert.Equal(RefineVerdicts.Revised, pass.Outcome);
        Assert.Equal(1, rejected.FinalVersion);
        Assert.Equal("12*7 = 84.", rejected.VersionText(rejected.FinalVersion));
        Assert.Equal("12*7 = 84.", revisions[^1]);
        Assert.False(rejected.Running);

        // Empty callbacks are allowed.
        var accepted = await refiner.RunAsync(request, "12*7 = 84.", "stop", null, 1, new RefineCallbacks(), CancellationToken.None);

        pass = Assert.Single(accepted.Passes);
        Assert.Equal("ready", pass.Verdict);
        Assert.Equal(RefineVerdicts.Ready, pass.Outcome);
        Assert.Null(pass.Revision);
        Assert.Equal(0, accepted.FinalVersion);
        Assert.Equal("12*7 = 84.", accepted.VersionText(accepted.FinalVersion));
    }

    [Fact]
    public async Task ARevisionCutOffAtItsLimitIsDiscardedAndACancelledReviewStops()
    {
        var client = await ReadyClient();
        var refiner = new Refiner(client);
        // The review is raised to its own budget; the revision keeps the request's 2 tokens.
        var request = client.ChatBody([new ChatTurn("user", "What is 12*7?")], false, "", 2);

        // The revision hits the 2-token limit, so it is discarded and the draft stays the final
        // version 0.
        var cut = await refiner.RunAsync(request, "12*7 = 74.", "stop", null, 1, new RefineCallbacks(), CancellationToken.None);

        var pass = Assert.Single(cut.Passes);
        Assert.Equal(RefineVerdicts.Discarded, pass.Outcome);
        Assert.Equal(0, cut.FinalVersion);
        Assert.Equal("12*7 = 74.", cut.VersionText(cut.FinalVersion));
        Assert.Contains("cut off", cut.Note);

        // An already-cancelled token still returns a result with one Stopped pass instead of
        // throwing.
        var stopped = await refiner.RunAsync(request, "12*7 = 74.", "stop", null, 1, new RefineCallbacks(), new CancellationToken(true));

        Assert.Equal(RefineVerdicts.Stopped, Assert.Single(stopped.Passes).Outcome);
        Assert.Equal(0, stopped.FinalVersion);
        Assert.StartsWith("Refining was cancelled", stopped.Note);
    }
}
