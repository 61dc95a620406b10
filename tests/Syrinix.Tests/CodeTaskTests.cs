using System.Text.Json;
using System.Text.Json.Nodes;
using Copilot;
using Syrinix.Services;
using Syrinix.Services.Code;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Syrinix.Services.Web;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>Code tasks with the agent stand-in, as App.OnStartup joins CodeTaskManager; the engine stand-in through EngineHost.</summary>
public class CodeTaskTests : IDisposable
{
    readonly EngineTests engineTests = new();
    /// <summary>
    /// Each test instance gets its own folder under TestData.Root, named from eight characters of a
    /// new GUID, so tests running side by side never share files.
    /// </summary>
    readonly string project = Path.Combine(TestData.Root, "task-" + Guid.NewGuid().ToString("N")[..8]);
    readonly List<IDisposable> started = [];
    readonly List<IAsyncDisposable> hosts = [];

    public CodeTaskTests() => Directory.CreateDirectory(project);

    /// <summary>
    /// Order matters: the managers come first, because Build puts each one at the front of started,
    /// then the other services, then the async hosts, and the engine last.
    /// </summary>
    public void Dispose()
    {
        foreach (var d in started) d.Dispose();
        // Dispose cannot await, so each host's DisposeAsync is waited on synchronously.
        foreach (var h in hosts) h.DisposeAsync().AsTask().Wait();
        engineTests.Dispose();
        try { Directory.Delete(project, true); } catch { }
    }

    /// <summary>CodeTaskManager with the services it takes, as App.OnStartup builds them, over a loaded engine.</summary>
    async Task<(CodeTaskManager Tasks, Func<CodeTaskManager> Again)> Program()
    {
        // The agent has to be in place before AgentSessionManager is built below, since that is
        // where it looks for it.
        InstallAgent();
        var (cfg, models, engine) = engineTests.Program();
        cfg.Value.ApiEnabled = false;
        engine.Load();
        // The clients and services below are built only once the engine reports ready.
        await EngineTests.Until(() => engine.IsReady);
        var client = new EngineClient(engine);
        var licence = new LicenseManager(engine);
        var knowledge = new KnowledgeService(engine, client, models);
        var web = new WebSearchService(engine, client, cfg);
        var api = new ApiHost(cfg, engine, licence, models, knowledge, web, new Refiner(client));
        var sessions = new AgentSessionManager(cfg, engine, api);
        started.AddRange([licence, knowledge, sessions]);
        hosts.AddRange([web, api]);
        // Build is handed back as Again, so a test can make a second manager over the same
        // services and read back what the first one stored.
        CodeTaskManager Build()
        {
            var tasks = new CodeTaskManager(cfg, engine, api, sessions, client);
            // Inserting at the front means every manager is disposed before the services it was
            // built on.
            started.Insert(0, tasks);
            return tasks;
        }
        return (Build(), Build);
    }

    /// <summary>The agent stand-in where AgentSessionManager looks for the installed agent, with its vocabulary.</summary>
    static void InstallAgent()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), UiText.aqb(), UiText.aqC());
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, UiText.aqa());
        // Overwrites any copy left by an earlier run.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "agent", "agent.py"), exe, true);
        // Keeps the file's current mode bits and adds owner execute, so the copy can be started as
        // a program.
        File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        var vocab = new Dictionary<string, string>
        {
            ["newline"] = UiText.OB(), ["type"] = UiText.cv(), ["subtype"] = UiText.aQr(), ["success"] = UiText.aQU(),
            ["system"] = UiText.aN(), ["init"] = UiText.aRj(), ["session_id"] = UiText.acp(),
            ["assistant"] = UiText.JJ(), ["user"] = UiText.Io(), ["parent"] = UiText.aQq(), ["message"] = UiText.acn(),
            ["id"] = UiText.Ed(), ["content"] = UiText.aCM(), ["text"] = UiText.gz(),
            ["tool_use"] = UiText.aCq(), ["name"] = UiText.tg(), ["input"] = UiText.cV(), ["write"] = UiText.aRq(), ["file_path"] = UiText.aRU(),
            ["control_request"] = UiText.aQS(), ["control_response"] = UiText.aQt(), ["request_id"] = UiText.aQs(), ["request"] = UiText.aaV(),
            ["response"] = UiText.adU(), ["can_use_tool"] = UiText.arj(), ["tool_name"] = UiText.ark(), ["tool_use_id"] = UiText.aCp(),
            ["behavior"] = UiText.aRE(), ["allow"] = UiText.aRh(), ["updated_input"] = UiText.arl(), ["interrupt"] = UiText.aRF(),
            ["tool_result"] = UiText.arc(), ["is_error"] = UiText.aCO(), ["tool_use_result"] = UiText.arC(), ["create"] = UiText.arh(),
            ["patch"] = UiText.arD(), ["old_start"] = UiText.arE(), ["old_lines"] = UiText.are(), ["new_start"] = UiText.arF(),
            ["new_lines"] = UiText.arf(), ["lines"] = UiText.arH(),
            ["result"] = UiText.aDY(), ["usage"] = UiText.acR(), ["output_tokens"] = UiText.acM(),
        };
        File.WriteAllText(Path.Combine(dir, "vocab.json"), JsonSerializer.Serialize(vocab));
    }

    static JsonObject? Card(CodeTask task, string kind)
    {
        // Returns the last item of that kind, or null if there is none. Items is read under the
        // task's lock.
        lock (task) return task.Items.LastOrDefault(i => (string?)i[UiText.FX()] == kind);
    }

    /// <summary>Messages to the user side: (kind, text, request id).</summary>
    static List<(string Kind, string Text, string? Id)> Watch(CodeTaskManager tasks)
    {
        var seen = new List<(string, string, string?)>();
        // Every add and read of the list is locked, because the handler may run while a test is
        // polling it.
        tasks.AddActivityHandler((CodeTask _, string kind, string text, string? id) => { lock (seen) seen.Add((kind, text, id)); });
        return seen;
    }

    static async Task<string> PermissionAsked(List<(string Kind, string Text, string? Id)> seen, int count)
    {
        // This passes only while the count is exactly count. If a later request has already
        // arrived, the wait does not succeed.
        await EngineTests.Until(() => { lock (seen) return seen.Count(s => s.Kind == UiText.arN()) == count; });
        lock (seen) return seen.Last(s => s.Kind == UiText.arN()).Id!;
    }

    static Task TurnsDone(List<(string Kind, string Text, string? Id)> seen, int count)
        => EngineTests.Until(() => { lock (seen) return seen.Count(s => s.Kind == UiText.BP()) == count; });

    [Fact]
    public async Task AnApprovedTurnChangesTheFileWithItsDiffAndUndoRestoresIt()
    {
        var (tasks, again) = await Program();
        var seen = Watch(tasks);
        var notes = Path.Combine(project, "notes.txt");
        File.WriteAllText(notes, "alpha\nbeta\n");

        var task = await tasks.StartTaskAsync(project, "notes.txt\nalpha\ngamma\ndelta\n", UiText.rj(), "desk");
        var request = await PermissionAsked(seen, 1);

        // The write waits on the permission request, so the file is still unchanged at this point.
        Assert.Equal(1, task.Pending);
        Assert.Equal(UiText.aqY(), task.State);
        Assert.Equal(UiText.lu(), (string?)Card(task, UiText.rj())![UiText.tC()]);
        Assert.Equal("alpha\nbeta\n", File.ReadAllText(notes));

        tasks.CompleteRequest(task, request, UiText.aRh(), null, null);
        await TurnsDone(seen, 1);

        // The prompt reaches the agent trimmed, so the file ends without a line break.
        Assert.Equal("alpha\ngamma\ndelta", File.ReadAllText(notes));
        Assert.Equal(UiText.Sg(), task.State);
        var dir = Path.Combine(CodeTaskManager.Dir, task.Id);
        Assert.True(File.Exists(Path.Combine(dir, UiText.arV() + 1 + UiText.aEj())));
        Assert.True(File.Exists(Path.Combine(dir, UiText.arv() + 1 + UiText.aEj())));
        var turn = Card(task, UiText.Ty())!;
        Assert.True((bool)turn[UiText.td()]!);
        // Beta gives way to gamma and delta: one file, two lines in, one line out.
        Assert.Equal((1, 2, 1), ((int)turn[UiText.GP()]!, (int)turn[UiText.Ts()]!, (int)turn[UiText.ig()]!));
        // The total runs from the baseline written before the first turn.
        Assert.Equal((1, 2, 1), ((int)task.Total![UiText.GP()]!, (int)task.Total[UiText.Ts()]!, (int)task.Total[UiText.ig()]!));

        var change = (JsonObject)Assert.Single(tasks.GetTurnDiff(task, 1)[UiText.GP()]!.AsArray())!;
        Assert.Equal(("notes.txt", 2, 1), ((string)change[UiText.Ud()]!, (int)change[UiText.Ts()]!, (int)change[UiText.ig()]!));
        var hunk = (JsonObject)Assert.Single(tasks.GetFileDiff(task, 1, "notes.txt")[UiText.ary()]!.AsArray())!;
        Assert.Equal((1, 2, 1, 3), ((int)hunk[UiText.RK()]!, (int)hunk[UiText.ali()]!, (int)hunk[UiText.cy()]!, (int)hunk[UiText.arY()]!));
        Assert.Equal([" alpha", "-beta", "+gamma", "+delta"], hunk[UiText.arH()]!.AsArray().Select(l => (string)l!));

        // Rolls back to snapshot 1 and reports one file restored.
        var undo = tasks.RestoreSnapshot(task, 1, null);

        Assert.Equal(1, (int)undo[UiText.aSF()]!);
        Assert.Equal("alpha\nbeta\n", File.ReadAllText(notes));
        Assert.Equal(0, (int)task.Total![UiText.GP()]!);
        Assert.NotNull(task.AgentNote);

        // A fresh manager finds the task by id with the same title, turn, items and note.
        var read = again().FindTaskById(task.Id)!;
        Assert.Equal((task.Title, 1, task.Items.Count, task.AgentNote), (read.Title, read.Turn, read.Items.Count, read.AgentNote));
        Assert.Equal(task.Items.Select(i => (string?)i[UiText.FX()]), read.Items.Select(i => (string?)i[UiText.FX()]));
    }

    [Fact]
    public async Task ARejectedRequestLeavesTheFolderAndACancelEndsTheAgentsTurn()
    {
        var (tasks, _) = await Program();
        var seen = Watch(tasks);
        var notes = Path.Combine(project, "notes.txt");
        File.WriteAllText(notes, "alpha\n");

        var task = await tasks.StartTaskAsync(project, "notes.txt\nchanged\n", UiText.rj(), "desk");
        // The rejection carries the reason "not now". The file has to stay as it was.
        tasks.CompleteRequest(task, await PermissionAsked(seen, 1), UiText.TL(), "not now", null);
        await TurnsDone(seen, 1);

        Assert.Equal("alpha\n", File.ReadAllText(notes));
        Assert.Equal(UiText.TL(), (string?)Card(task, UiText.rj())![UiText.tC()]);
        Assert.Equal(0, (int)Card(task, UiText.Ty())![UiText.GP()]!);
        Assert.Equal(UiText.Sg(), task.State);

        await tasks.RunTurnAsync(task, "other.txt\nx\n");
        await PermissionAsked(seen, 2);
        // The cancel arrives while the second turn's permission request is still open, and the
        // turn still ends.
        tasks.CancelTask(task);
        await TurnsDone(seen, 2);

        Assert.False(File.Exists(Path.Combine(project, "other.txt")));
        Assert.Equal(UiText.Sg(), task.State);
        // A cancel ends the turn without setting an error.
        Assert.Null(task.Error);
        Assert.Equal(UiText.bq(), (string?)Card(task, UiText.rj())![UiText.tC()]);
        var turn = Card(task, UiText.Ty())!;
        Assert.Equal((2, true), ((int)turn[UiText.Ty()]!, (bool)turn[UiText.bq()]!));
        // The agent answered the interrupt with its result and is still there for the next turn.
        Assert.False(task.runner!.HasExited);
    }

}
