using System.Text.RegularExpressions;

namespace Syrinix.Tests;

public class StartTests
{
    /// <summary>The program's source folder (src/), above the test output.</summary>
    static string Src()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "Syrinix.csproj"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "src");
    }

    [Fact]
    public void TheHostPageHasTheRootsBothWindowsSelectAndTheScriptDefinesEveryFunctionTheComponentsCall()
    {
        // The host page and its files as the program's output carries them (BlazorWebView serves them from there).
        var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        var page = File.ReadAllText(Path.Combine(wwwroot, "index.html"));
        Assert.Contains("_framework/blazor.webview.js", page);
        foreach (Match m in Regex.Matches(page, "(?:src|href)=\"([^\"_/][^\"]*)\""))
            Assert.True(File.Exists(Path.Combine(wwwroot, m.Groups[1].Value)), m.Groups[1].Value);

        // Each window's root component selector names an element of the host page.
        var src = Src();
        foreach (var window in new[] { "Syrinix/MainWindow.xaml", "Launcher/AnywhereWindow.xaml" })
        {
            var xaml = File.ReadAllText(Path.Combine(src, window));
            Assert.Contains("HostPage=\"wwwroot/index.html\"", xaml);
            var selector = Regex.Match(xaml, "Selector=\"#([^\"]+)\"");
            Assert.True(selector.Success, window);
            Assert.Contains($"id=\"{selector.Groups[1].Value}\"", page);
        }

        // Every function the components call by a plain name is defined by the script.
        var script = File.ReadAllText(Path.Combine(wwwroot, "app.js"));
        var names = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".razor"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\.Invoke(?:Void)?Async(?:<[^>]+>)?\(\s*""([^""]+)""")
                .Select(m => m.Groups[1].Value))
            .Distinct().ToList();
        Assert.Contains("a5PageInit", names);
        foreach (var name in names)
        {
            var parts = name.Split('.');
            var defined = parts.Length == 1
                ? Regex.IsMatch(script, $@"window\.{parts[0]} = function")
                : Regex.IsMatch(script, $@"window\.{parts[0]} = \{{(?:(?!\n}};)[\s\S])*\n    {parts[1]}: function");
            Assert.True(defined, name);
        }
    }
}
