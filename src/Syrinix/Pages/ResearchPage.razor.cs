using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Research;
using Assets;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Syrinix.Pages;

/// <summary>
///     The Research workspace: perform a research task and watch it take shape live, and review the
///     completed research.
/// </summary>
/// <remarks>
///     The logic the Razor markup needs -- live state, actions, and the small view helpers such as <c>Label</c>,
///     <c>Progress</c> and <c>CalculateElapsed</c>. The layout lives in <c>ResearchPage.razor</c>.
/// </remarks>
public partial class ResearchPage : ComponentBase, IDisposable
{
    private static readonly string[] examples =
    [
        "How should I use the Money Advisor assistant in the 5090 Lab app for monthly budgeting?",
        "Compare this dedicated app on the web vs a desktop program for privacy and offline use.",
        "Make me a 15-day keto meal plan with a 900-calorie floor, plus groceries and batch-cooking tasks."
    ];

    private string question = UiText.DefaultResearchPrompt;
    private string? gate;
    private bool gated;
    private bool fresh = true;
    private System.Threading.Timer? poller;

    /// <summary>
    /// Changes that arrive while a repaint is pending fold into it, because the one-shot timer is
    /// only created when none is armed. A burst of events therefore costs one render 150 ms after
    /// its first change.
    /// </summary>
    private void OnChanged()
    {
        // A change in the research, the engine or the licence: repaint, at most once per 150 ms.
        poller ??= new(OnRepaint, null, 150, Timeout.Infinite);
    }

    private void OnRepaint(object? _)
    {
        // Clearing the field lets the next change arm a fresh timer.
        poller?.Dispose();
        poller = null;
        // The timer fires on a thread-pool thread, so the render is marshalled onto the
        // component's dispatcher.
        InvokeAsync(StateHasChanged);
    }

    protected override void OnInitialized()
    {
        Science.AddChangedHandler(OnChanged);
        Engine.Changed += OnChanged;
        License.AddStateChangedHandler(OnChanged);
        // The question form shows only when there is no current report and nothing is running.
        // Otherwise the page reopens on the existing research.
        fresh = Science.Current == null && !Science.Running;
    }

    private void SetDepth(string depth)
    {
        Cfg.Value.ResearchDepth = depth;
        Cfg.Save();
    }

    private void SetKnowledge(ChangeEventArgs args)
    {
        Cfg.Value.ResearchKnowledge = args.Value is true;
        Cfg.Save();
    }

    private void StartResearch()
    {
        gate = Science.StartResearch(question, Cfg.Value.ResearchDepth, Cfg.Value.ResearchKnowledge);
        // A non-null gate means the research did not start. The quota notice applies only when a
        // limited licence has used up its Research allowance.
        gated = gate != null && !License.IsFeatureUnlimited(AppFeature.Research) && License.GetFeatureUsage(AppFeature.Research).Exhausted;
        // When blocked, the page stays on the form so the question is not lost.
        if (gate == null) fresh = false;
    }

    private void Start(ResearchReport report)
    {
        question = report.Question;
        fresh = true;
        gate = null;
    }

    private void NewReport()
    {
        fresh = true;
        question = UiText.DefaultResearchPrompt;
        gate = null;
    }

    private void OpenReport(ResearchReport report)
    {
        // Ignored while research runs, so the live report stays selected.
        if (Science.Running) return;
        Science.SelectReport(report);
        fresh = false;
    }

    private async Task DeleteReport(ResearchReport report)
    {
        if (!await MainWindow.ConfirmAsync(UiText.DeleteResearchPrompt + (report.Title.Length > 0 ? report.Title : report.Question) + UiText.DeleteResearchSuffix))
            return;

        Science.DeleteReport(report);
        // Back to the form once deleting leaves nothing to show.
        if (Science.Current == null) fresh = true;
    }

    /// <summary>Formats the elapsed research time in seconds, or in minutes and seconds from one minute on.</summary>
    private static string CalculateElapsed(double seconds)
    {
        if (seconds < 60)
            return seconds.ToString(UiText.WholeNumberFormat) + UiText.SecondsSuffix;

        // Fractional seconds are truncated. For example, 125.7 gives 2 minutes and 5 seconds.
        return (int)seconds / 60 + UiText.MinutesSuffix + ((int)seconds % 60).ToString(UiText.TwoDigitFormat) + UiText.SecondsSuffix;
    }

    /// <summary>The one-line activity shown for a running report.</summary>
    private static string Progress(ResearchReport report)
    {
        if (report.Status == UiText.StatusPlanning) return UiText.PlanningLabel;
        // Reading shows its activity even when that is empty. Only the other states fall back to a
        // section count.
        if (report.Status == UiText.ResearchResearching) return report.Activity;

        return report.Activity.Length > 0
            ? report.Activity
            : UiText.SectionsPrefix + report.Sections.Count + UiText.SectionsSuffix;
    }

    /// <summary>The status line shown under a section heading.</summary>
    private static string Label(ResearchSection section)
    {
        if (section.Status == UiText.StatusQueued) return UiText.PendingLabel;
        if (section.Status == UiText.StatusSearching) return section.Activity;
        if (section.Status == UiText.StatusWriting)
            return UiText.ReadingPrefix + section.PagesRead + UiText.ReadingSuffix;
        if (section.Status == UiText.StatusDone)
            return section.SourcesUsed + UiText.SourcesPrefix + (section.SourcesUsed == 1 ? UiText.DefaultResearchPrompt : UiText.SecondsSuffix)
                + UiText.SourcesMiddle + section.PagesRead + UiText.SourcesSuffix;

        // Any other status is a failure, shown with its own error when it has one.
        return section.Error.Length > 0 ? section.Error : UiText.FailedLabel;
    }

    /// <summary>Copy the report as Markdown to the clipboard.</summary>
    private async Task CopyMarkdown(ResearchReport report)
    {
        await JS.InvokeVoidAsync(UiText.CopyTextFunction, report.Markdown(links: true));
        Ui.Notify(UiText.CopiedMessage, "ok", 4200);
    }

    /// <summary>Export the report as a file chosen through the system Save dialog, as Markdown or as rendered HTML.</summary>
    private async Task Save(ResearchReport report)
    {
        // Splitting on invalid filename characters and rejoining removes them.
        string name = string.Concat((report.Title.Length > 0 ? report.Title : UiText.DefaultResearchName).Split(Path.GetInvalidFileNameChars())).Trim();
        // Trimmed again because the cut can leave trailing spaces.
        if (name.Length > 80) name = name[..80].Trim();

        string? saved = await MainWindow.SaveTextAsync(name, UiText.MarkdownSaveFilter,
            format => format == UiText.MarkdownFormat ? report.Markdown(links: true) : ResearchService.RenderHtml(report, Md));
        // A null path means nothing was saved, so no notice is shown.
        if (saved != null) Ui.Notify(UiText.SavedPrefix + Path.GetFileName(saved), "ok", 4200);
    }

    /// <summary>Turn a completed research report into a conversation, so it shows up in the sidebar and can be asked follow-up questions.</summary>
    private void OpenInChat(ResearchReport report)
    {
        Conversation conversation = ResearchService.ToConversation(report);
        Store.Add(conversation);
        Store.Save(conversation);
        Ui.OpenConversation(conversation.Id);
    }

    // The page reads its services through these injected properties so the markup can use bare names.
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private MarkdownRenderer Md { get; set; } = default!;
    [Inject] private ChatStore Store { get; set; } = default!;
    [Inject] private SettingsService Cfg { get; set; } = default!;
    [Inject] private LicenseManager License { get; set; } = default!;
    [Inject] private EngineHost Engine { get; set; } = default!;
    [Inject] private ResearchService Science { get; set; } = default!;

    /// <inheritdoc />
    public void Dispose()
    {
        // Unsubscribing keeps the services from calling into a disposed page, and disposing the
        // timer drops a pending repaint.
        Science.RemoveChangedHandler(OnChanged);
        Engine.Changed -= OnChanged;
        License.RemoveStateChangedHandler(OnChanged);
        poller?.Dispose();
    }
}
