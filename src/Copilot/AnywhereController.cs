using Syrinix.Services;

namespace Copilot;

/// <summary>Anywhere: the hotkey, the floating window, the verbs, the autopilot and agent runs, and the AI companion it owns.</summary>
internal sealed class AnywhereController
{
    private static readonly object LogLock = new();

    /// <summary>Appends a line to the Anywhere log in the logs folder; a failed write is ignored.</summary>
    public static void Log(string line)
    {
        try { lock (LogLock) File.AppendAllText(Path.Combine(AppPaths.LogsDir, "anywhere.log"), $"{DateTime.Now:u} {line}\n"); }
        catch { }
    }
}
