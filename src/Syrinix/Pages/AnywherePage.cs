/*
 * A Blazor settings page for the selection shortcut and the companion: each handler writes into
 * the shared settings value, saves it at once and, for companion options, asks the copilot to
 * refresh. OnInitialized subscribes to change events from the controller, copilot, engine and
 * settings, and Dispose removes each one. Those events can arrive off the render thread, so every
 * repaint goes through InvokeAsync. Recording a shortcut is a round trip: StartRecord hands a .NET
 * reference to script, and script calls HotkeyRecorded back with the keys. Questions run one at a
 * time and stream their reply through OnAnswer.
 */
using System.Runtime.InteropServices;
using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Syrinix.Pages;

// Settings for the shortcut that works on the selection in whatever app you're working in,
// and for the companion that walks alongside every app.
public partial class AnywherePage : ComponentBase, IDisposable
{
    /// <summary>
    /// Only the starting value of the editable sample field; edits change the field, never this
    /// constant.
    /// </summary>
    private const string Sample = "hey, just checking if u got a chance to look at the report?? " +
        "we need it by tmrw for the meeting with the client, let me know if theres anything missing or if u need more time thx";

    private const string DefaultHotkey = "Ctrl+Alt+Space";

    private static readonly string[] TranslateTargets =
    [
        "English", "Spanish", "French", "German", "Italian", "Portuguese", "Dutch", "Polish",
        "Swedish", "Danish", "Norwegian", "Finnish", "Czech", "Greek", "Turkish", "Russian",
        "Ukrainian", "Arabic", "Hebrew", "Hindi", "Bengali", "Japanese", "Korean", "Chinese (Simplified)",
        "Chinese (Traditional)", "Vietnamese", "Thai", "Indonesian", "Malay", "Romanian", "Hungarian", "Filipino",
    ];

    /// <summary>
    /// The first entry is the Auto value, which SetLanguage also stores when the selection comes
    /// back empty.
    /// </summary>
    private static readonly string[] CopilotLanguageChoices =
    [
        CopilotLanguages.Auto, "English", "Finnish", "Turkish", "Russian", "Ukrainian", "Romanian", "Thai",
        "Dutch", "Indonesian", "French", "German", "Malay", "Czech", "Greek", "Hungarian", "Japanese",
        "Italian", "Arabic", "Hebrew", "Korean", "Vietnamese", "Catalan", "Polish", "Portuguese",
        "Filipino", "Swedish", "Spanish", "Chinese (Traditional)", "Persian", "Bengali", "Norwegian",
        "Danish", "Urdu", "Hindi",
    ];

    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] UiState Ui { get; set; } = null!;
    [Inject] EngineHost Engine { get; set; } = null!;
    [Inject] LicenseManager License { get; set; } = null!;
    [Inject] SettingsService Cfg { get; set; } = null!;
    [Inject] AnywhereController Any { get; set; } = null!;

    /// <summary>
    /// True from StartRecord until script calls HotkeyRecorded back.
    /// </summary>
    private bool recording;
    /// <summary>
    /// Holds the message from registering or changing the shortcut; null means it worked.
    /// </summary>
    private string? error;
    private DotNetObjectReference<AnywherePage>? reference;

    /// <summary>
    /// Guards Ask against starting a second question while one is streaming.
    /// </summary>
    private bool assisting;
    private bool confirming;
    /// <summary>
    /// Cancels the question in flight; it is replaced on each new Ask and cancelled again in
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? shot;
    private string assistAnswer = "";
    private string sample = Sample;
    private string newExcluded = "";
    private string question = "";
    private List<CopilotTask> tasks = [];
    private List<Moment> moments = [];

    protected override void OnInitialized()
    {
        // Each subscription here has a matching removal in Dispose, so the services never keep
        // calling a disposed page.
        Any.AddStateChanged(OnAnyChanged);
        Any.Copilot.AddAnalysisReadyHandler(OnCopilotChanged);
        Engine.Changed += OnAnyChanged;
        Cfg.Changed += OnAnyChanged;
        LoadTasks();
        LoadMoments();
    }

    // Whatever the copilot does, this page reloads its tasks and repaints.
    private void OnCopilotChanged() => InvokeAsync(() =>
    {
        LoadTasks();
        StateHasChanged();
    });

    private void LoadTasks()
    {
        // A missing store or a thrown error both leave an empty list, so the page can still
        // render.
        try { tasks = Any.Copilot.Store?.Tasks() ?? []; }
        catch { tasks = []; }
    }

    private void LoadMoments()
    {
        try { moments = Any.Copilot.Store?.Recent(80) ?? []; }
        catch { moments = []; }
    }

    private void OnLicensed(ChangeEventArgs e)
    {
        // Any value but boolean true, null included, counts as off.
        Cfg.Value.CopilotEnabled = e.Value is true;
        if (Cfg.Value.CopilotEnabled) Cfg.Value.AnywhereScreen = true;
        // This is worked out before AnywhereEnabled is set, so it is true only when this change is
        // what turns the shortcut on.
        var switchedOn = Cfg.Value.CopilotEnabled && !Cfg.Value.AnywhereEnabled;
        if (switchedOn) Cfg.Value.AnywhereEnabled = true;
        Cfg.Save();
        // Switching the copilot on switches the Hey-Siri key on too.
        if (switchedOn) error = Any.RegisterHotkeyOnUi();
        Any.Copilot.Refresh();
        if (Cfg.Value.CopilotEnabled) Ui.Notify("Companion on", "—", 7000);
    }

    /// <summary>
    /// Any level other than Quiet or Generous, null included, shows the middle wording.
    /// </summary>
    private string LevelText => Cfg.Value.CopilotLevel switch
    {
        CopilotLevels.Quiet => "Only when it has something to say",
        CopilotLevels.Generous => "A lot of words",
        _ => "A word here and there",
    };

    private void SetLevel(string value)
    {
        Cfg.Value.CopilotLevel = value;
        Cfg.Save();
        Any.Copilot.Refresh();
    }

    // How the writing looks — the live pop-over or a hollow underline.
    private void SetStyle(string value)
    {
        Cfg.Value.CopilotStyle = value;
        Cfg.Save();
        Any.Copilot.Refresh();
    }

    private void SetLanguage(ChangeEventArgs e)
    {
        var v = e.Value?.ToString();
        Cfg.Value.CopilotLanguage = string.IsNullOrEmpty(v) ? CopilotLanguages.Auto : v;
        Cfg.Save();
        Any.Copilot.Refresh();
    }

    private void SetMode(string value)
    {
        Cfg.Value.AutopilotMode = value;
        Cfg.Save();
    }

    /// <summary>
    /// One handler for plain checkboxes: the caller passes the setter, for example v =&gt;
    /// Cfg.Value.AnywhereScreen = v.
    /// </summary>
    private void Toggle(ChangeEventArgs e, Action<bool> set)
    {
        set(e.Value is true);
        Cfg.Save();
    }

    // "forget conversations after: Off / 7 / 30 / 90 days".
    private void SetHistoryDays(int value)
    {
        Cfg.Value.CopilotHistoryDays = value;
        Cfg.Save();
        // 0 means Off, so nothing is forgotten. 30 calls Forget(30). The moments are reloaded
        // either way.
        if (value > 0) Any.Copilot.Store?.Forget(value);
        LoadMoments();
    }

    // "Forget everything…" — what has already been kept.
    private void ForgetAll()
    {
        // This passes 0, a value SetHistoryDays never sends to Forget.
        Any.Copilot.Store?.Forget(0);
        confirming = false;
        LoadMoments();
        Ui.Notify("Forgotten.", "—", 4200);
    }

    private void AddExcluded()
    {
        var name = newExcluded.Trim();
        if (name.Length == 0) return;
        // The duplicate check ignores case, so "mail" is not added when "Mail" is already listed.
        // The field is still cleared and the settings saved.
        if (!Cfg.Value.CopilotExcluded.Contains(name, StringComparer.OrdinalIgnoreCase))
            Cfg.Value.CopilotExcluded.Add(name);
        newExcluded = "";
        Cfg.Save();
    }

    private void ExcludedKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") AddExcluded();
    }

    private void RemoveExcluded(string name)
    {
        Cfg.Value.CopilotExcluded.Remove(name);
        Cfg.Save();
    }

    // Things we noticed were agreed. The person can mark one done, or remove it.
    private void TaskDone(CopilotTask task)
    {
        Any.Copilot.Store?.SetTaskDone(task.Id, true);
        LoadTasks();
    }

    private void TaskRemove(CopilotTask task)
    {
        Any.Copilot.Store?.DeleteTask(task.Id);
        LoadTasks();
    }

    private async Task AskKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await Ask();
    }

    // A question about what has been kept; the reply streams in as it is written.
    private async Task Ask()
    {
        var text = question.Trim();
        // A blank question, or one asked while a reply is streaming, is ignored.
        if (text.Length == 0 || assisting) return;
        if (!Engine.IsReady)
        {
            assistAnswer = "Turn the AI on first.";
            return;
        }

        // The previous source is cancelled before the new token is made, so an older stream stops
        // feeding OnAnswer.
        shot?.Cancel();
        shot = new CancellationTokenSource();
        assisting = true;
        assistAnswer = "";
        try
        {
            // OnAnswer shows partial text while the reply streams. The finished reply then
            // replaces it, and the second tuple value is discarded.
            var (reply, _) = await Any.Copilot.StreamReplyAsync(text, OnAnswer, shot.Token);
            assistAnswer = reply;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            assistAnswer = "Could not answer: " + ex.Message;
        }
        assisting = false;
    }

    /// <summary>
    /// The streaming callback may run off the render thread, so the update is marshalled with
    /// InvokeAsync.
    /// </summary>
    private void OnAnswer(string text) => InvokeAsync(() =>
    {
        assistAnswer = text;
        StateHasChanged();
    });

    /// <summary>
    /// Verbs whose Id begins with "copilot." are kept out of the visible list.
    /// </summary>
    private static bool IsVisibleVerb(AnywhereVerb verb) => !verb.Id.StartsWith("copilot.");

    private void OnAnyChanged() => InvokeAsync(StateHasChanged);
    private void Commit() => Cfg.Save();

    // --- Settings: Hey Siri ----------------------------------------------------------------

    private void OnAnyEnabled(ChangeEventArgs e)
    {
        Cfg.Value.AnywhereEnabled = e.Value is true;
        Cfg.Save();
        error = Any.RegisterHotkeyOnUi();
    }

    private void OnAnyScreen(ChangeEventArgs e)
    {
        Cfg.Value.AnywhereScreen = e.Value is true;
        Cfg.Save();
    }

    /// <summary>
    /// Script calls this once recording ends. "Delete" is refused with a hint, and an empty string
    /// only stops the recording.
    /// </summary>
    [JSInvokable]
    public Task HotkeyRecorded(string hk) => InvokeAsync(() =>
    {
        recording = false;
        if (hk == "Delete") error = "Use Clear in the Simple tab to remove it.";
        else if (hk.Length > 0) CaptureHotkey(hk);
        StateHasChanged();
    });

    private void CaptureHotkey(string hk)
    {
        // ChangeHotkey returns null on success; only then does the notice show the new key text.
        error = Any.ChangeHotkey(hk);
        if (error == null) Ui.Notify("Hey-Siri is " + Any.HotkeyText, "—", 4200);
    }

    private async Task StartRecord()
    {
        recording = true;
        error = null;
        // The reference is made once and reused for every recording, then disposed in Dispose.
        reference ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("paintAnywhere.beginRecord", reference);
    }

    // --- Settings: Actions -----------------------------------------------------------------

    private void AddAction()
    {
        // A new action with default values is appended and saved straight away.
        Cfg.Value.AnywhereActions.Add(new AnywhereAction());
        Cfg.Save();
    }

    private void RemoveAction(AnywhereAction a)
    {
        Cfg.Value.AnywhereActions.Remove(a);
        Cfg.Save();
    }

    public void Dispose()
    {
        // Stops any question still streaming before the handlers are detached.
        shot?.Cancel();
        Any.Copilot.RemoveAnalysisReadyHandler(OnCopilotChanged);
        Any.RemoveStateChanged(OnAnyChanged);
        Engine.Changed -= OnAnyChanged;
        Cfg.Changed -= OnAnyChanged;
        reference?.Dispose();
    }
}
