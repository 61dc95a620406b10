using System.Text.Json.Nodes;
using Syrinix.Services;

namespace Syrinix.Tests;

public class SettingsTests
{
    static string SettingsPath => Path.Combine(AppPaths.DataDir, Assets.UiText.SettingsFile());

    [Fact]
    public void SavedSettingsAreReadBackByANewService()
    {
        File.Delete(SettingsPath);
        var first = new SettingsService();
        Assert.False(string.IsNullOrWhiteSpace(first.Value.ApiKey));
        first.Value.MaxTokens = 12345;
        first.Save();

        var second = new SettingsService();
        Assert.Equal(12345, second.Value.MaxTokens);
        Assert.Equal(first.Value.ApiKey, second.Value.ApiKey);
    }

    [Fact]
    public void AnOldSettingsFileIsMigrated()
    {
        var old = new JsonObject
        {
            ["SettingsVersion"] = 1,
            ["MaxTokens"] = 4096,
            ["FirstRunDone"] = true,
            ["AutoLoadModel"] = true,
            ["DevModelsDir"] = "/models/dev",
        };
        File.WriteAllText(SettingsPath, old.ToJsonString());

        var s = new SettingsService();
        Assert.Equal(32768, s.Value.MaxTokens);
        Assert.False(s.Value.AutoLoadModel);
        Assert.Equal("/models/dev", s.Value.ModelsDir);
        Assert.Null(s.Value.DevModelsDir);
        Assert.Equal(7, s.Value.SettingsVersion);
        // The migration is saved, so it does not run again.
        Assert.Equal(7, (int)JsonNode.Parse(File.ReadAllText(SettingsPath))!["SettingsVersion"]!);
    }

    [Fact]
    public void AMalformedFileStartsFromDefaults()
    {
        File.WriteAllText(SettingsPath, "{ not json");
        var s = new SettingsService();
        Assert.Equal(new AppSettings().MaxTokens, s.Value.MaxTokens);
    }
}
