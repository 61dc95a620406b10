using System.Windows.Threading;
using Syrinix.Services.Anywhere;
using Syrinix.Services.Gateway;

namespace Copilot;

/// <summary>The companion's WPF side (Windows): the suggestion popup and the task nudge, on the UI thread.</summary>
internal sealed partial class CopilotService
{
    private Dispatcher UiDispatcher;
    private SuggestionPopup? popup;
    private SuggestionNudge? nudge;

    private void AttachUi()
    {
        UiDispatcher = Dispatcher.CurrentDispatcher;
        taskCallback ??= task => UiDispatcher.BeginInvoke(() =>
        {
            nudge ??= CreateNudge();
            nudge.ShowTask(task, !Dark);
        });
    }

    private bool Dark => settingsService.Value.Theme == "Dark";

    private SuggestionNudge CreateNudge()
    {
        var p = new SuggestionNudge();
        p.ActionChosen += (analysis, suggestion) => Pick(analysis, suggestion);
        p.AnalysisDismissed += Dismiss;
        p.TaskNudgeChosen += (task, _) => Store?.SetTaskNotified(task.Id);
        return p;
    }

    private void ShowPopup(Analysis analysis) => UiDispatcher.BeginInvoke(() =>
    {
        if (popup == null)
        {
            popup = new SuggestionPopup();
            popup.SuggestionChosen += Pick;
            popup.Dismissed += Dismiss;
            popup.CloseRequested += () => popup?.Hide();
        }
        popup.ShowFor(analysis, Dark, analysis.Situation);
    });

    private void Pick(Analysis analysis, Suggestion suggestion) => _ = StartAsync(analysis, analysis.Context, suggestion, null);

    /// <summary>The UI-thread half of Dispose, apart so that Dispose itself needs no WPF assembly where there is none.</summary>
    private void ReleaseHandlesOnUi() => UiDispatcher.Invoke(ReleaseHandles);

    /// <summary>Closes the popups (on the UI thread).</summary>
    private void ReleaseHandles()
    {
        popup?.Close();
        nudge?.Close();
        popup = null;
        nudge = null;
    }
}
