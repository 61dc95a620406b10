using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Syrinix.Services;

namespace Syrinix.Tests;

// MODEL_DS_URL is one per process: tests that set it share this collection, so they run one at a time.
[Collection("MODEL_DS_URL")]
public class DownloadTests : IDisposable
{
    // A fresh model folder for each test, removed after it.
    readonly string dir = TestModels.Install();
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>Serves the test files at /&lt;name&gt; on 127.0.0.1, named to the program by MODEL_DS_URL
    /// while it runs; records each request's Range header.</summary>
    sealed class FileServer : IAsyncDisposable
    {
        readonly WebApplication app;
        public readonly ConcurrentQueue<string> Ranges = new();
        public bool IgnoreRange { get; init; }
        public bool Corrupt { get; init; }

        FileServer(WebApplication app) => this.app = app;

        public static async Task<FileServer> StartAsync(bool ignoreRange = false, bool corrupt = false)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add("http://127.0.0.1:0");
            var server = new FileServer(app) { IgnoreRange = ignoreRange, Corrupt = corrupt };
            app.MapGet("/{name}", (string name, HttpContext ctx) =>
            {
                server.Ranges.Enqueue(ctx.Request.Headers.Range.ToString());
                if (TestModels.All.FirstOrDefault(f => f.Name == name) is not { } f) return Results.NotFound();
                var bytes = f.Bytes;
                // Same size, one byte changed: the size checks pass and only the hash can tell.
                if (server.Corrupt) { bytes = (byte[])bytes.Clone(); bytes[^1] ^= 0xFF; }
                return Results.Bytes(bytes, "application/octet-stream", enableRangeProcessing: !server.IgnoreRange);
            });
            await app.StartAsync();
            Environment.SetEnvironmentVariable("MODEL_DS_URL", app.Urls.First() + "/");
            return server;
        }

        public async ValueTask DisposeAsync()
        {
            Environment.SetEnvironmentVariable("MODEL_DS_URL", null);
            await app.DisposeAsync();
        }
    }

    // The services as App.OnStartup builds them, with the model folder set to this test's. It is set
    // in memory only: other test classes rewrite the shared settings file meanwhile.
    ModelManager Program()
    {
        TestModels.Ensure();
        var cfg = new SettingsService();
        cfg.Value.ModelsDir = dir;
        return new ModelManager(cfg);
    }

    void AssertInstalled(ModelPack pack, TestFile f)
    {
        Assert.Null(pack.DownloadError);
        Assert.Equal(f.Bytes, File.ReadAllBytes(Path.Combine(dir, f.Name)));
        Assert.False(File.Exists(Path.Combine(dir, f.Name + ".part")));
        Assert.False(File.Exists(Path.Combine(dir, f.Name + ".part.chunks")));
        Assert.True(pack.Present);
        Assert.True(AppPaths.SameDir(dir, pack.ModelsDir));
        Assert.Equal(f.Bytes.Length, pack.DownloadedBytes);
        Assert.Equal(0, pack.ActiveConnections);
    }

    static string RangeOf(long start, long end) => $"bytes={start}-{end}";

    [Fact]
    public async Task ARangedServerGetsTheFileInParallelChunks()
    {
        await using var server = await FileServer.StartAsync();
        var models = Program();
        var pack = models.Embedding;
        var f = TestModels.Embedding;

        await pack.DownloadAsync();

        AssertInstalled(pack, f);
        // The probe, then one request per chunk.
        Assert.Equal(RangeOf(0, 0), server.Ranges.First());
        Assert.Equal(
            new[] { RangeOf(0, ModelPack.ChunkSize - 1), RangeOf(ModelPack.ChunkSize, f.Bytes.Length - 1) },
            server.Ranges.Skip(1).Order());
    }

    [Fact]
    public async Task AQueuedPackIsDownloadedAndTheEngineThenLoadsIt()
    {
        await using var server = await FileServer.StartAsync();
        TestModels.Ensure();
        var cfg = new SettingsService();
        cfg.Value.ModelsDir = dir;
        cfg.Value.DevPython = "python3";
        var models = new ModelManager(cfg);
        using var engine = new Syrinix.Engine.EngineHost(cfg, models);
        using var downloader = new ModelDownloader(models, cfg, engine, new UiState());

        downloader.Enqueue(models.Active!);
        await EngineTests.Until(() => engine.IsReady);

        AssertInstalled(models.Active!, TestModels.Chat);
        Assert.False(downloader.HasWork);
    }

    [Fact]
    public async Task AnInterruptedRangedDownloadFetchesOnlyTheMissingChunks()
    {
        await using var server = await FileServer.StartAsync();
        var models = Program();
        var pack = models.Embedding;
        var f = TestModels.Embedding;
        // What an interrupted run leaves: the partial at full size with chunk 0 written, and the
        // chunk map saying so.
        var part = Path.Combine(dir, f.Name + ".part");
        var partial = new byte[f.Bytes.Length];
        Array.Copy(f.Bytes, partial, ModelPack.ChunkSize);
        File.WriteAllBytes(part, partial);
        File.WriteAllText(part + ".chunks", new JsonObject
        {
            ["size"] = f.Bytes.Length, ["chunkSize"] = ModelPack.ChunkSize, ["done"] = Convert.ToBase64String([1]),
        }.ToJsonString());

        await pack.DownloadAsync();

        AssertInstalled(pack, f);
        Assert.Equal(new[] { RangeOf(0, 0), RangeOf(ModelPack.ChunkSize, f.Bytes.Length - 1) }, server.Ranges);
    }

    [Fact]
    public async Task AServerThatIgnoresRangesGetsTheFileByOneStream()
    {
        await using var server = await FileServer.StartAsync(ignoreRange: true);
        var models = Program();
        var pack = models.Get(ModelCatalog.All[0].Id);

        await pack.DownloadAsync();

        AssertInstalled(pack, TestModels.Chat);
        // The probe is answered with the whole file, so the plain stream follows, from byte 0.
        Assert.Equal(new[] { RangeOf(0, 0), "" }, server.Ranges);
    }

    [Fact]
    public async Task AFileWithTheWrongHashLeavesNoFile()
    {
        await using var server = await FileServer.StartAsync(corrupt: true);
        var models = Program();
        var pack = models.Get(ModelCatalog.All[0].Id);

        await pack.DownloadAsync();

        Assert.Contains("checksum", pack.DownloadError);
        Assert.Empty(Directory.GetFiles(dir));
        Assert.False(AppPaths.SameDir(dir, pack.ModelsDir));
        Assert.Equal(0, pack.DownloadedBytes);
    }
}
