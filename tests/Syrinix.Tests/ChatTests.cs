using System.Text.Json.Nodes;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Syrinix.Services.Web;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>ChatRunner as App.OnStartup joins it: EngineHost (the engine stand-in), EngineClient,
/// SettingsService, KnowledgeService, WebSearchService, Refiner and ChatStore.</summary>
public class ChatTests : IDisposable
{
    readonly string files = Directory.CreateDirectory(Path.Combine(TestData.Root, "chat-" + Guid.NewGuid().ToString("N"))).FullName;
    EngineHost? engine;
    KnowledgeService? knowledge;
    WebSearchService? web;

    public void Dispose()
    {
        // Dispose is synchronous, so the async dispose is waited on. The services built over the
        // engine are released before it.
        web?.DisposeAsync().AsTask().Wait();
        knowledge?.Dispose();
        engine?.Dispose();
        // The knowledge folder sits in the shared data folder and is removed so that the next test
        // starts empty.
        try { Directory.Delete(Path.Combine(AppPaths.DataDir, "knowledge"), true); } catch { }
        try { Directory.Delete(files, true); } catch { }
    }

    async Task<(ChatRunner Runner, ChatStore Store)> Start()
    {
        TestModels.Ensure();
        var cfg = new SettingsService();
        cfg.Value.ModelsDir = TestModels.ChatAndEmbedding.Value;
        cfg.Value.DevPython = "python3";
        var models = new ModelManager(cfg);
        engine = new EngineHost(cfg, models);
        var client = new EngineClient(engine);
        var store = new ChatStore();
        knowledge = new KnowledgeService(engine, client, models);
        web = new WebSearchService(engine, client, cfg);
        // Built in the same order as at startup. The engine is loaded only after every service
        // holds it.
        var runner = new ChatRunner(engine, client, cfg, knowledge, web, new Refiner(client), store);
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        return (runner, store);
    }

    /// <summary>A new chat holding one user message, as the Chat page sends it.</summary>
    static Conversation Ask(ChatStore store, string text)
    {
        var c = new Conversation { Title = ChatRunner.FallbackTitle(text) };
        c.Messages.Add(new ChatMessage { Role = UiText.Io(), Content = text });
        store.Add(c);
        return c;
    }

    static ChatRunOptions Options(string knowledge = KnowledgeService.Off, bool web = false, bool json = false, string? schema = null, bool followUps = false)
        => new(false, "", knowledge, web, "", json, schema, new SamplingOptions(), 0, followUps);

    /// <summary>30 words: the stand-in answers "You said: " and them, one token a word.</summary>
    const string Long = "Please repeat these words back to me in the same order: amber birch cedar dahlia elm fern gorse heather iris juniper kale laurel maple nettle oak pine quince rowan sage";

    [Fact]
    public async Task AUserMessageGetsTheEnginesReplyStreamedWithItsStatsAndTheChatIsSaved()
    {
        var (runner, store) = await Start();
        var chat = Ask(store, Long);
        var seen = new List<(string Text, bool Done)>();
        // The handler adds under a lock, because the list is read here after the run. Updates for
        // other chats are ignored.
        runner.Progress += (c, m, done) => { if (c == chat) lock (seen) seen.Add((m.Content, done)); };

        var reply = await runner.GenerateAsync(chat, Options(), _ => { }, CancellationToken.None);

        Assert.Null(reply.Error);
        Assert.Equal("You said: " + Long, reply.Content);
        Assert.Equal(UiText.JJ(), reply.Role);
        Assert.Equal("stop", reply.Finish);
        Assert.False(reply.Streaming);
        // 32 is "You" and "said:" plus the 30 words.
        Assert.Equal(32, reply.Stats!.Tokens);
        Assert.True(reply.Stats.PromptTokens > 0);
        Assert.True(reply.Stats.TokensPerSecond > 0);
        lock (seen)
        {
            // At least one update was partial, which shows the reply was streamed.
            Assert.Contains(seen, s => !s.Done && s.Text.Length > 0 && s.Text.Length < reply.Content.Length);
            Assert.Equal((reply.Content, true), seen[^1]);
        }
        Assert.False(runner.IsBusy(chat));

        var saved = Assert.Single(new ChatStore().Conversations, c => c.Id == chat.Id);
        Assert.Equal([Long, reply.Content], saved.Messages.Select(m => m.Content));
        Assert.Equal(32, saved.Messages[1].Stats!.Tokens);
    }

    [Fact]
    public async Task CancellingMidStreamKeepsThePartialTextAndMarksTheReplyCancelled()
    {
        var (runner, store) = await Start();
        var chat = Ask(store, Long);
        using var stop = new CancellationTokenSource();
        // The Chat page's Stop cancels the token its generation was given.
        runner.Progress += (c, m, done) => { if (!done && m.Content.Length > 0) stop.Cancel(); };

        var reply = await runner.GenerateAsync(chat, Options(followUps: true), _ => { }, stop.Token);

        Assert.Equal(UiText.YW(), reply.Finish);
        Assert.Null(reply.Error);
        Assert.NotEmpty(reply.Content);
        // The kept text is a strict prefix of the full answer.
        Assert.StartsWith(reply.Content, "You said: " + Long);
        Assert.NotEqual("You said: " + Long, reply.Content);
        Assert.False(runner.IsBusy(chat));
        // Follow-ups were asked for, but a cancelled reply leaves none pending.
        Assert.False(reply.FollowUpsPending);
        Assert.Equal(reply.Content, Assert.Single(new ChatStore().Conversations, c => c.Id == chat.Id).Messages[1].Content);
    }

    [Fact]
    public async Task RegenerateReplacesTheLastAnswerAndEditAndResendCutsTheHistoryAtThatMessage()
    {
        var (runner, store) = await Start();
        var chat = Ask(store, "What is 2+3?");
        var first = await runner.GenerateAsync(chat, Options(), _ => { }, CancellationToken.None);

        // Regenerate, as the Chat page does it: the last answer goes and the runner answers again.
        chat.Messages.RemoveAt(chat.Messages.Count - 1);
        var again = await runner.GenerateAsync(chat, Options(), _ => { }, CancellationToken.None);

        Assert.Equal(2, chat.Messages.Count);
        Assert.Same(again, chat.Messages[1]);
        Assert.NotSame(first, again);
        Assert.Equal("2+3 = 5.", again.Content);

        chat.Messages.Add(new ChatMessage { Role = UiText.Io(), Content = "What is 6*7?" });
        var second = await runner.GenerateAsync(chat, Options(), _ => { }, CancellationToken.None);
        Assert.Equal("6*7 = 42.", second.Content);

        // Edit and resend the first question, as the Chat page does it: the history is cut there.
        chat.Messages.RemoveRange(0, chat.Messages.Count);
        chat.Messages.Add(new ChatMessage { Role = UiText.Io(), Content = "What is 9-4?" });
        var edited = await runner.GenerateAsync(chat, Options(), _ => { }, CancellationToken.None);

        Assert.Equal(["What is 9-4?", "9-4 = 5."], chat.Messages.Select(m => m.Content));
        // The shorter history gives fewer prompt tokens.
        Assert.True(edited.Stats!.PromptTokens < second.Stats!.PromptTokens);
        Assert.Equal(2, Assert.Single(new ChatStore().Conversations, c => c.Id == chat.Id).Messages.Count);
    }

    [Fact]
    public async Task FollowUpsAreAskedForAfterAFreeTextAnswerAndNotAfterAJsonOne()
    {
        var (runner, store) = await Start();
        var free = Ask(store, "What is 12*7?");
        var json = Ask(store, "Describe a cat");
        var changes = new List<(Conversation Chat, bool Pending)>();
        runner.FollowUpsChanged += (c, m) => { lock (changes) changes.Add((c, m.FollowUpsPending)); };

        await runner.GenerateAsync(free, Options(followUps: true), _ => { }, CancellationToken.None);
        // Waits for both changes from the free-text reply (pending, then done), so any change from
        // the JSON reply comes after them.
        await EngineTests.Until(() => { lock (changes) return changes.Count == 2; });
        var reply = await runner.GenerateAsync(json, Options(json: true, followUps: true), _ => { }, CancellationToken.None);
        // Gives any follow-up change for the JSON reply time to arrive, since none must.
        await Task.Delay(500);

        lock (changes) Assert.Equal([(free, true), (free, false)], changes);
        Assert.True(reply.Json);
        Assert.Null(reply.FollowUps);
    }

    [Fact]
    public async Task JsonModeGivesContentThatParsesAndASchemaThatIsNotJsonEndsTheTurnWithItsError()
    {
        var (runner, store) = await Start();
        const string schema = """{"type":"object","properties":{"name":{"type":"string"},"legs":{"type":"integer"}},"required":["name","legs"]}""";
        var chat = Ask(store, "Describe a cat");

        var reply = await runner.GenerateAsync(chat, Options(json: true, schema: schema), _ => { }, CancellationToken.None);

        Assert.Null(reply.Error);
        Assert.True(reply.Json);
        // The response_format keys are hidden strings, so the engine cannot read the schema itself.
        Assert.IsType<JsonObject>(JsonNode.Parse(reply.Content));

        var broken = Ask(store, "Describe a dog");
        // An unreadable schema ends the turn before generating: there is no content and there are
        // no stats.
        var failed = await runner.GenerateAsync(broken, Options(json: true, schema: "{ not json"), _ => { }, CancellationToken.None);

        Assert.NotNull(failed.Error);
        Assert.Empty(failed.Content);
        Assert.Null(failed.Stats);
    }

    [Fact]
    public async Task WithAKnowledgeCollectionTheRequestCarriesTheExcerptsAndTheReplyItsSources()
    {
        var (runner, store) = await Start();
        var col = knowledge!.Store!.AddCollection("Expedition");
        var path = Path.Combine(files, "expedition.txt");
        File.WriteAllText(path, "The glacier crossing departs from the northern camp at dawn with crampons.");
        knowledge.Import([path], col);
        // Import runs in the background, so the test waits up to 60000 ms for the single document
        // to be Ready.
        await EngineTests.Until(() => knowledge.Store.Documents(col) is [{ Status: DocStatus.Ready }], 60000);
        var chat = Ask(store, "Where does the glacier crossing depart from?");

        var reply = await runner.GenerateAsync(chat, Options(knowledge: KnowledgeService.CollectionScope(col)), _ => { }, CancellationToken.None);

        Assert.Null(reply.Error);
        Assert.Null(reply.KnowledgeNote);
        var source = Assert.Single(reply.Sources);
        Assert.Equal("expedition.txt", source.Name);
        Assert.Equal(1, source.Index);
        // The last user turn sent holds the excerpts numbered from [1] and ends with "Question: "
        // and the question.
        var sent = runner.History(chat).Last(t => t.Role == UiText.Io()).Content;
        Assert.Contains("[1] expedition.txt", sent);
        Assert.Contains("northern camp at dawn", sent);
        Assert.EndsWith("Question: Where does the glacier crossing depart from?", sent);
    }

    /// <summary>Every search engine paused, as SearchEngines pauses one after repeated errors, so that a
    /// search asks no site outside this machine.</summary>
    static void PauseSearchEngines(bool paused)
    {
        // PausedUntil is private and static, so it is reached by reflection. Each engine is paused
        // for an hour from now.
        var until = (System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>)typeof(SearchEngines)
            .GetField("PausedUntil", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        foreach (var name in new[] { SearchEngines.DuckDuckGo, SearchEngines.Bing, SearchEngines.Brave, SearchEngines.Google, SearchEngines.Wikipedia, SearchEngines.BingNews })
            if (paused) until[name] = DateTime.UtcNow.AddHours(1);
            else until.TryRemove(name, out _);
    }

    [Fact]
    public async Task WithWebSearchOnAndTheModelCallingTheToolASecondPassRunsWithoutTools()
    {
        var (runner, store) = await Start();
        PauseSearchEngines(true);
        try
        {
            // The stand-in calls the tool it is offered when the question asks to search.
            var chat = Ask(store, "search the tide tables for the north pier");

            var reply = await runner.GenerateAsync(chat, Options(web: true), _ => { }, CancellationToken.None);

            Assert.Null(reply.Error);
            // Searched is set even though every engine is paused.
            Assert.True(reply.Web!.Searched);
            Assert.Equal(["search the tide tables for the north pier"], reply.Web.Queries);
            // The user message holds the same Web result as the reply.
            Assert.Same(reply.Web, chat.Messages[0].Web);
            // Offered the tool again, the stand-in would call it again and write no answer.
            Assert.Equal("stop", reply.Finish);
            // The text before the tool call is reset to the hidden UiText.Bp(), whose placeholder stays in front.
            Assert.EndsWith("You said: search the tide tables for the north pier", reply.Content);
        }
        finally { PauseSearchEngines(false); }
    }
}
