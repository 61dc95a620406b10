using System.Runtime.CompilerServices;

// The tests share one data folder, one settings file and one process environment: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrinix.Tests;

/// <summary>Points the program's data folder at a temporary folder before AppPaths fixes it.</summary>
static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "syrinix-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("HOME", Root);
    }
}
