using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Syrinix.Services;

namespace Syrinix.Tests;

/// <summary>One model file the tests serve or put in place: deterministic bytes and their sha256.</summary>
sealed record TestFile(string Name, byte[] Bytes)
{
    public string Sha256 { get; } = Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();

    public static TestFile Make(string name, long size, int seed)
    {
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return new TestFile(name, bytes);
    }
}

/// <summary>
/// The models.json manifest ModelManager reads from AppPaths.InstallDir (the test output), written
/// once per process with the same content every time, so every test that builds a ModelManager sees
/// the same packs: the first catalog chat model with one small file, and the embedding model with a
/// file of two download chunks.
/// </summary>
static class TestModels
{
    public static readonly TestFile Chat = TestFile.Make("test-chat.gguf", 3 << 20, 1);
    public static readonly TestFile Embedding = TestFile.Make("test-embed.gguf", ModelPack.ChunkSize + (1 << 20), 2);
    public static IEnumerable<TestFile> All => [Chat, Embedding];

    static readonly Lazy<string> Manifest = new(() =>
    {
        static JsonObject Entry(string id, TestFile f) => new()
        {
            ["id"] = id,
            ["files"] = new JsonArray(new JsonObject { ["name"] = f.Name, ["size"] = f.Bytes.Length, ["hash"] = f.Sha256 }),
        };
        var json = new JsonObject
        {
            ["models"] = new JsonArray(Entry(ModelCatalog.All[0].Id, Chat), Entry(ModelCatalog.Embedding.Id, Embedding)),
        };
        var path = Path.Combine(AppPaths.InstallDir, "models.json");
        AppPaths.WriteAtomic(path, json.ToJsonString());
        return path;
    });

    /// <summary>One folder with the chat and embedding packs present, shared by the tests that need the
    /// engine to start with embeddings on (never changed by them).</summary>
    public static readonly Lazy<string> ChatAndEmbedding = new(() => Install(Chat, Embedding));

    /// <summary>Writes the manifest if this process has not yet; call before building a ModelManager.</summary>
    public static string Ensure() => Manifest.Value;

    /// <summary>A fresh folder under the test data folder holding the given files, complete: point
    /// <c>Settings.ModelsDir</c> at it to have their packs Present.</summary>
    public static string Install(params TestFile[] files)
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestData.Root, "models-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var f in files) File.WriteAllBytes(Path.Combine(dir, f.Name), f.Bytes);
        return dir;
    }
}
