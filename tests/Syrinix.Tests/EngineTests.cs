using Syrinix.Engine;
using Syrinix.Services;

namespace Syrinix.Tests;

/// <summary>The engine stand-in started through EngineHost, as App.OnStartup joins the services.</summary>
public class EngineTests : IDisposable
{
    /// <summary>
    /// Each instance installs its own copy of the chat model, so tests never share or delete each
    /// other's models folder.
    /// </summary>
    readonly string dir = TestModels.Install(TestModels.Chat);
    readonly List<IDisposable> started = [];

    public void Dispose()
    {
        // Engines are disposed before the folder is deleted, so the engine process no longer has
        // its files open. A failed delete is ignored.
        foreach (var d in started) d.Dispose();
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>SettingsService, ModelManager and EngineHost; the engine runs the stand-in's script with python3.</summary>
    internal (SettingsService Cfg, ModelManager Models, EngineHost Engine) Program()
    {
        TestModels.Ensure();
        var cfg = new SettingsService();
        cfg.Value.ModelsDir = dir;
        cfg.Value.DevPython = "python3";
        var models = new ModelManager(cfg);
        var engine = new EngineHost(cfg, models);
        // Kept here so Dispose stops the engine even when an assertion fails first.
        started.Add(engine);
        return (cfg, models, engine);
    }

    internal static async Task Until(Func<bool> done, int ms = 20000)
    {
        // Polls every 50 ms, and the timeout counts sleeps, not wall time, so a slow done()
        // stretches the real wait. The default of 20000 allows about 400 polls.
        for (var t = 0; !done(); t += 50)
        {
            if (t > ms) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task SwitchingLoadsTheModelUntilReadyAndUnloadStopsIt()
    {
        var (cfg, _, engine) = Program();
        var states = new List<EngineState>();
        // Changed may be raised from another thread, so the list is only touched under its lock.
        engine.Changed += () => { lock (states) states.Add(engine.State); };
        var id = ModelCatalog.All[0].Id;

        engine.SwitchTo(id);
        // Waiting for Error as well makes a failed start fail the state assertion below instead of
        // timing out.
        await Until(() => engine.IsReady || engine.State == EngineState.Error);

        Assert.Equal(EngineState.Ready, engine.State);
        Assert.Equal(EngineState.Starting, states[0]);
        Assert.Equal(engine.RequestedContext, engine.MaxContext);
        Assert.Equal(id, engine.LoadedModel?.Id);
        Assert.Contains(engine.LogTail(10), l => l.Contains(TestModels.Chat.Name));
        // A fresh SettingsService reads the stored settings, so this proves SwitchTo persisted the
        // active model.
        Assert.Equal(id, new SettingsService().Value.ActiveModel);

        engine.Unload();
        Assert.Equal(EngineState.Stopped, engine.State);
        Assert.Equal(0, engine.MaxContext);
        Assert.Null(engine.LoadedModel);
    }

    [Fact]
    public async Task AnEngineThatExitsGivesAnErrorWithItsLastOutput()
    {
        var (_, _, engine) = Program();
        // The pack was found present; its weights go before the engine opens them.
        File.Delete(Path.Combine(dir, TestModels.Chat.Name));

        engine.Load();
        await Until(() => engine.State == EngineState.Error);

        Assert.Contains("model file not found", engine.Message);
        Assert.Contains("model file not found", engine.ErrorDetail);
        Assert.False(engine.IsReady);
    }

    [Fact]
    public async Task AStreamedChatReturnsTheEnginesAnswerWithCountsAndTimings()
    {
        var (_, _, engine) = Program();
        engine.Load();
        await Until(() => engine.IsReady);
        var client = new EngineClient(engine);

        var seen = new List<string>();
        // onText receives each streamed piece, so more than one call shows the answer really
        // arrived in parts.
        var reply = await client.CompleteAsync([new ChatTurn("user", "What is 12*7?")], false, "", 100, CancellationToken.None, onText: seen.Add);

        Assert.Null(reply.Error);
        Assert.Equal("12*7 = 84.", reply.Text);
        Assert.True(seen.Count > 1);
        Assert.Equal("stop", reply.Finish);
        Assert.True(reply.Stats!.Tokens > 0);
        Assert.True(reply.Stats.DecodeMs > 0);
        // The request count drops back to zero once the reply is complete.
        Assert.Equal(0, engine.ActiveRequests);

        // A 3-token limit cannot hold the long story, so the finish reason is StopLength.
        var cut = await client.CompleteAsync([new ChatTurn("user", "tell me a long story about the sea and the sky")], false, "", 3, CancellationToken.None);
        Assert.Equal(EngineClient.StopLength, cut.Finish);
    }

    [Fact]
    public async Task AnEngineThatIsNotRunningGivesTheCannotReachError()
    {
        // Load is never called, so the stream yields exactly one event, and that event is an
        // error.
        var (_, _, engine) = Program();
        var events = new List<StreamEvent>();
        await foreach (var e in new EngineClient(engine).StreamChatAsync([new ChatTurn("user", "hi")], false, "", 10, CancellationToken.None))
            events.Add(e);

        Assert.StartsWith("Cannot reach engine", Assert.Single(events).Error);
    }
}
