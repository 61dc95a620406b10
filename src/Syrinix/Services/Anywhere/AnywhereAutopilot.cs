using System.Text.Json;

namespace Syrinix.Services.Anywhere;

/// <summary>
/// One recorded STEP of the autopilot — the thought behind it, the tool call, and the result.
/// </summary>
public sealed class AutopilotStep
{
    /// <summary>Step number.</summary>
    public int StepNumber { get; init; }

    /// <summary>The model's brief reasoning before this step.</summary>
    public string Thought { get; set; } = "";

    /// <summary>The tool name.</summary>
    public string Action { get; set; } = "";

    /// <summary>A short readable label of the action/arguments.</summary>
    public string Text { get; set; } = "";

    /// <summary>RUNNING while the action is in flight, then its outcome.</summary>
    public string Status { get; set; } = "RUNNING";

    /// <summary>The tool's output.</summary>
    public string Result { get; set; } = "";
}

/// <summary>
/// State of one autopilot run — the goal, the step-by-step trail, and the outcome.
/// </summary>
public sealed class AutopilotRun
{
    /// <summary>What the user asked the anywhere agent to do.</summary>
    public string Goal { get; init; } = "";

    /// <summary>The HWND of the window the autopilot is driving.</summary>
    public nint Target { get; set; }

    /// <summary>The focused app's description.</summary>
    public string App { get; set; } = "";

    /// <summary>The visible trail, one entry per step.</summary>
    public List<AutopilotStep> Steps { get; } = new();

    /// <summary>Current state of the run.</summary>
    public string Status { get; set; } = "RUNNING";

    /// <summary>Final answer (or why it stopped).</summary>
    public string Summary { get; set; } = "";

    /// <summary>Set while waiting for the user's answer.</summary>
    public string Question { get; set; } = "";

    /// <summary>Whether the user allowed all actions for this run.</summary>
    public bool AllowAll { get; set; }

    /// <summary>The in-flight user decision.</summary>
    public System.Threading.Tasks.TaskCompletionSource<string>? Decision { get; set; }

    /// <summary>Elapsed seconds of the run.</summary>
    public double Seconds { get; set; }

    /// <summary>True once the run is no longer active.</summary>
    public bool Finished =>
        this.Status is "DONE" or "STOPPED" or "ERROR";
}
