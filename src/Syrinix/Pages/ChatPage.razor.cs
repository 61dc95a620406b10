/*
 * Code-behind for the chat page. It holds the per-chat settings (knowledge, web search, JSON mode
 * and schema, sampling, refine passes) in fields. It copies them from a Conversation when one is
 * loaded and writes edits back to the active conversation through ChatStore, and some defaults
 * through SettingsService. Handlers for events from the engine, runner, store, license manager and
 * UiState are attached in OnInitialized and removed in Dispose, and they request renders through
 * InvokeAsync. With no active conversation, edits stay only in the page fields until
 * SaveSystemPrompt builds a Conversation from them. StartGeneration recounts prompt tokens in the
 * background for the context meter and cancels any earlier recount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using Syrinix.Services.Web;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using UiText = Assets.UiText;

namespace Syrinix.Pages;

public partial class ChatPage : ComponentBase, IDisposable
{
    [Inject] private ChatRunner Runner { get; set; } = default!;
    [Inject] private Refiner Refiner { get; set; } = default!;
    [Inject] private WebSearchService WebSearch { get; set; } = default!;
    [Inject] private KnowledgeService Knowledge { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private LicenseManager License { get; set; } = default!;
    [Inject] private SettingsService Cfg { get; set; } = default!;
    [Inject] private ChatStore Store { get; set; } = default!;
    [Inject] private ModelManager Models { get; set; } = default!;
    [Inject] private EngineClient Client { get; set; } = default!;
    [Inject] private EngineHost Engine { get; set; } = default!;

    // ---------------- UI / View state ----------------

    private Conversation? activeConversation;
    private bool isGenerating;
    private bool thinkingEnabled;
    private bool isEditingSystemPrompt;
    private bool webSearchEnabled;
    private bool jsonModeEnabled;
    private bool isDrawerOpen;
    /// <summary>
    /// Holds only 0 or 1, because SetRefinePasses maps any positive count to 1 and the settings
    /// flag maps to 1 or 0.
    /// </summary>
    private int refinePasses;
    private bool isSamplingEditorOpen;
    private bool isStreamingEnabled;
    private string? lastError;
    private ElementReference inputBox;
    private ElementReference knowledgeInputRef;
    private ElementReference scrollAnchor;
    private ElementReference chatContainer;
    private ElementReference menuButton;
    private ElementReference inputRef;

    // JSON schema + web search are session values (each chat has its own)
    private string? savedJsonSchema;
    private string? schemaError;
    private const string SchemaPlaceholder = "e.g.\n{\n  \"type\": \"object\",\n  \"properties\": {\n    \"title\": { \"type\": \"string\" },\n    \"tags\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } }\n  },\n  \"required\": [\"title\", \"tags\"]\n}";
    private Conversation? renamingConversation;
    /// <summary>
    /// While this is non-zero, CanSend returns false.
    /// </summary>
    private int activeRequests;
    private const int MaxAttachmentCount = 8;
    private CancellationTokenSource? backgroundCancellation;
    /// <summary>
    /// Belongs to the background token recount in StartGeneration. Each new recount replaces it
    /// after cancelling the previous one, and Dispose cancels it as well.
    /// </summary>
    private CancellationTokenSource? generationCancellation;
    /// <summary>
    /// Null means the context usage is unknown, either for a new chat or before the first recount
    /// finishes.
    /// </summary>
    private int? contextTokensUsed;
    private ElementReference fileInputRef;
    private ElementReference composerRef;
    private ElementReference headerElement;
    private ElementReference modelPicker;
    private ElementReference knowledgeButton;
    private ElementReference messagesRef;
    private ElementReference scrollAnchorRef;
    private ElementReference messageListRef;
    private DotNetObjectReference<ChatPage>? selfReference;

    /// <summary>
    /// The page counts as busy if it is generating itself, or if the runner is still working on the
    /// open conversation. A background run therefore also locks the UI.
    /// </summary>
    private bool Busy => isGenerating || (activeConversation != null && Runner.IsBusy(activeConversation));

    protected override void OnInitialized()
    {
        // Seeds the page state from saved settings. ResetChat restores most of these same values
        // for a new chat.
        thinkingEnabled = Cfg.Value.Thinking;
        placeholderText = Cfg.Value.Knowledge;
        activeSampling = Cfg.Value.Sampling.Clone();
        refinePasses = Cfg.Value.Refine ? 1 : 0;
        conversationTitle = Cfg.Value.ReasoningEffort;
        isAutoScroll = Cfg.Value.SidebarOpen;
        // Every handler attached here has a matching removal in Dispose. Adding a subscription
        // without removing it there would keep this page alive and let it react after it is gone.
        Engine.Changed += OnEngineChanged;
        License.AddStateChangedHandler(RequestRender);
        Ui.Shortcut += OnShortcut;
        Ui.ConversationRequested += OpenConversation;
        Runner.Progress += OnRunnerProgress;
        Runner.FollowUpsChanged += OnFollowUpsChanged;
        Store.Changed += RequestRender;
    }

    private void OnFollowUpsChanged(Conversation conv, ChatMessage end)
    {
        // Follow-up changes for conversations other than the open one are ignored, because only
        // the open one is rendered in the message list.
        if (!ReferenceEquals(conv, activeConversation))
            return;
        // StateHasChanged is dispatched through InvokeAsync so that it runs on the renderer's
        // context whichever thread raised the event.
        _ = InvokeAsync(StateHasChanged);
    }

    private void DisableFollowUps()
    {
        // Turning follow-ups off is saved globally in settings rather than per conversation, and
        // the user is then shown a notice.
        Cfg.Value.FollowUps = false;
        Cfg.Save();
        Ui.Notify(UiText.If(), UiText.cE(), 4200);
    }

    private void OnRunnerProgress(Conversation conv, ChatMessage live, bool done)
    {
        // While this page drives a generation itself, runner progress does not trigger renders.
        // Otherwise it renders for the open conversation, and for any conversation that finishes,
        // so the sidebar shows the change.
        if (!isGenerating && (ReferenceEquals(conv, activeConversation) || done))
            RequestRender();
    }

    private void OpenConversation(string id) => _ = InvokeAsync(() =>
    {
        // Looks the id up in the store's ordered list. An unknown id does nothing, and loading
        // runs on the renderer's context.
        var conversation = Store.Ordered.FirstOrDefault(c => c.Id == id);
        if (conversation != null)
            LoadConversation(conversation);
    });

    private void RequestRender() => InvokeAsync(StateHasChanged);

    private void OnEngineChanged()
    {
        // A web search warm-up happens only once the engine is ready, so enabling search before
        // the engine starts is made up for here.
        if (webSearchEnabled && Engine.IsReady)
            WebSearch.Warm();
        RequestRender();
    }

    /// React to shortcuts that don't go through the composer's keydown.
    private void OnShortcut(string name) => _ = InvokeAsync(async () =>
    {
        // Only the focus-input shortcut is handled. Any other name returns without effect.
        if (name != UiState.FocusInput) return;
        await JS.InvokeVoidAsync("syrinix.focus", inputRef);
    });

    // ---------------- Attachments ----------------

    private string DescribeImage(ImageAttachment img) =>
        img.Width > 0
            ? $"{img.Name} \u00B7 {img.Width}\u2009\u00D7\u2009{img.Height}{UiText.Ig()}{ImageStore.Tokens(img, Engine.VisionMaxTokens).ToString(UiText.bE())}{UiText.IH()}"
            : img.Name;

    /// <summary>
    /// Called from JavaScript when an attachment fails. The toast is raised inside InvokeAsync so
    /// that it runs on the renderer's context.
    /// </summary>
    [JSInvokable]
    public Task AttachError(string message) => InvokeAsync(() =>
    {
        Ui.Notify(message, ToastVariant.Error, 5500);
    });

    private IEnumerable<IGrouping<string, Conversation>> GroupConversationsByDate()
    {
        var today = DateTime.Today;
        // The open conversation is left out. GroupBy keeps groups in the order their first member
        // appears in Store.Ordered.
        return Store.Ordered.Where(c => c != activeConversation).GroupBy(c =>
        {
            var d = c.Created.ToLocalTime().Date;
            // Being pinned takes precedence over date. Otherwise the local calendar day of Created
            // picks Today, Yesterday or Earlier. For example, a chat created two days ago falls
            // under Earlier.
            return c.Pinned ? "Pinned" : d == today ? "Today"
                : d == today.AddDays(-1) ? "Yesterday" : "Earlier";
        });
    }

    // ---------------- Conversations ----------------

    private void ToggleSidebar()
    {
        // The sidebar state lives in isAutoScroll and is saved as a global setting, so it carries
        // over between sessions.
        isAutoScroll = !isAutoScroll;
        Cfg.Value.SidebarOpen = isAutoScroll;
        Cfg.Save();
    }

    private void SetKnowledge(string v)
    {
        lastError = null;
        // Knowledge is saved both as the default in settings and on the open conversation, if
        // there is one.
        placeholderText = v;
        Cfg.Value.Knowledge = v;
        Cfg.Save();
        if (activeConversation != null)
        {
            activeConversation.Knowledge = v;
            Store.Save(activeConversation);
        }
    }

    private void ToggleWebSearch()
    {
        // The flag is stored per conversation. With no active conversation it lives only in this
        // field until one is created.
        webSearchEnabled = !webSearchEnabled;
        if (activeConversation != null)
        {
            activeConversation.WebSearch = webSearchEnabled;
            Store.Save(activeConversation);
        }
        if (webSearchEnabled && Engine.IsReady)
            WebSearch.Warm();
    }

    private void ToggleJsonMode()
    {
        jsonModeEnabled = !jsonModeEnabled;
        if (activeConversation != null)
        {
            activeConversation.JsonMode = jsonModeEnabled;
            Store.Save(activeConversation);
        }
    }

    private void BeginSchemaEdit()
    {
        lastError = null;
        // The editor opens on a draft copy, so the saved schema changes only through
        // SaveJsonSchema.
        schemaDraft = savedJsonSchema ?? "";
        schemaError = null;
        isDrawerOpen = true;
    }

    private void SaveJsonSchema()
    {
        string? schema = null;
        // A blank draft is not parsed and leads to a null schema, which clears any saved schema.
        if (!string.IsNullOrWhiteSpace(schemaDraft))
        {
            try
            {
                // Only a JSON object is accepted. Arrays, scalars and a literal null give null
                // from this cast and are rejected, leaving the drawer open.
                var node = JsonNode.Parse(schemaDraft) as JsonObject;
                if (node == null)
                {
                    schemaError = "Schema must be a JSON object";
                    return;
                }
                // The schema is stored re-serialized with indentation, not as the raw text the
                // user typed.
                schema = node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }
            catch (JsonException ex)
            {
                // On a parse error the message is shown and nothing is stored or closed.
                schemaError = "Invalid JSON: " + ex.Message;
                return;
            }
        }
        StoreJsonSchema(schema);
        isDrawerOpen = false;
    }

    private void StoreJsonSchema(string? schema)
    {
        lastError = null;
        // Shared by save and clear: a null schema removes the one on the open conversation.
        savedJsonSchema = schema;
        if (activeConversation != null)
        {
            activeConversation.JsonSchema = schema;
            Store.Save(activeConversation);
        }
    }

    private Task ToggleThinking()
    {
        // If thinking is on and the model reports ReasoningEffort, a hint is shown and thinking
        // stays on. In every other case the flag flips.
        if (thinkingEnabled && Engine.Model.ReasoningEffort)
            return ShowHintAsync(UiText.Ii(), inputBox);
        FlipThinking();
        return Task.CompletedTask;
    }

    private Task ShowKnowledgeHint() => ShowHintAsync(UiText.IJ(), knowledgeInputRef);

    private Task ToggleWebSearchWithHint()
    {
        // An enabled search is not switched off here; the user gets a hint instead. Only the
        // off-to-on direction toggles.
        if (webSearchEnabled)
            return ShowHintAsync(UiText.Ij(), scrollAnchor);
        ToggleWebSearch();
        return Task.CompletedTask;
    }

    private Task ToggleJsonModeWithHint()
    {
        // This follows the same pattern as web search: when on, a hint is shown, and when off,
        // JSON mode is switched on.
        if (jsonModeEnabled)
            return ShowHintAsync(UiText.IK(), chatContainer);
        ToggleJsonMode();
        return Task.CompletedTask;
    }

    private Task ShowRefineHint() => ShowHintAsync(UiText.Ik(), menuButton);

    private void SetRefinePasses(int passes)
    {
        lastError = null;
        // Any positive count becomes 1 and zero or less becomes 0. For example, 3 is stored as 1.
        refinePasses = passes > 0 ? 1 : 0;
        if (activeConversation != null)
        {
            activeConversation.RefinePasses = refinePasses;
            Store.Save(activeConversation);
        }
    }

    private void SaveConversation()
    {
        if (activeConversation != null)
            Store.Save(activeConversation);
    }

    /// <summary>
    /// Looks up the label for key in languageOptions and returns the key itself when Item2 is null.
    /// </summary>
    private static string FindPresetLabel(string key) =>
        languageOptions.FirstOrDefault(o => o.Item1 == key).Item2 ?? key;

    /// <summary>
    /// Uses the invariant culture with two decimals. For example, 0.7 becomes "0.70 · thin
    /// creativity".
    /// </summary>
    private static string FormatTemperature(double v) =>
        v.ToString("0.00", CultureInfo.InvariantCulture) + " \u00B7 thin creativity";

    private void SetWebDepth(string v)
    {
        // Only the two depth values from UiText.Il() and UiText.IM() are kept. Anything else is
        // stored as UiText.EL().
        Cfg.Value.WebDepth = v == UiText.Il() || v == UiText.IM() ? v : UiText.EL();
        Cfg.Save();
        lastError = null;
    }

    private void ResetChat()
    {
        // Ignored while generating, so the running conversation is not detached from the page
        // mid-stream.
        if (isGenerating)
            return;
        placeholderText = Cfg.Value.Knowledge;
        webSearchEnabled = false;
        jsonModeEnabled = false;
        savedJsonSchema = null;
        activeSampling = Cfg.Value.Sampling.Clone();
        refinePasses = Cfg.Value.Refine ? 1 : 0;
        // With no active conversation, the next SaveSystemPrompt creates a new Conversation from
        // the field values reset above.
        activeConversation = null;
        draftMessage = "";
        attachments.Clear();
        contextTokensUsed = null;
        _ = JS.InvokeVoidAsync(UiText.Im(), composerRef);
    }

    private void LoadConversation(Conversation conversation)
    {
        // Switching is refused during generation and during a rename. A rename commits through
        // searchQuery against renamingConversation.
        if (isGenerating || renamingConversation != null)
            return;
        activeConversation = conversation;
        placeholderText = conversation.Knowledge;
        webSearchEnabled = conversation.WebSearch;
        jsonModeEnabled = conversation.JsonMode;
        savedJsonSchema = conversation.JsonSchema;
        // A conversation without sampling falls back to a fresh SamplingOptions, not to the saved
        // default sampling.
        activeSampling = conversation.Sampling?.Clone() ?? new SamplingOptions();
        // Stored pass counts go through Refiner.Clamp, while SetRefinePasses maps values to 0 or 1
        // itself.
        refinePasses = Refiner.Clamp(conversation.RefinePasses);
        if (webSearchEnabled && Engine.IsReady)
            WebSearch.Warm();
        var stats = conversation.Messages.LastOrDefault(m => m.Stats != null)?.Stats;
        // The meter starts from the last message with stats. For example, PromptTokens 1200 plus
        // Tokens 300 shows 1500 tokens used; with no stats it is unknown.
        contextTokensUsed = stats == null ? null : stats.PromptTokens + stats.Tokens;
        _ = RenderAndScrollAsync();
    }

    private void DeleteConversation(Conversation conversation)
    {
        // Since && binds tighter than ||, deletion is refused when this page is generating the
        // open conversation, or when the runner is busy with the given one.
        if (isGenerating && ReferenceEquals(conversation, activeConversation) || Runner.IsBusy(conversation))
            return;
        Store.Remove(conversation);
        // Deleting the open chat also detaches it from the page. The other page fields keep their
        // values.
        if (ReferenceEquals(conversation, activeConversation))
            activeConversation = null;
    }

    private void TogglePinned(Conversation conversation)
    {
        conversation.Pinned = !conversation.Pinned;
        Store.Save(conversation);
    }

    private void OnTitleKeyDown(KeyboardEventArgs e)
    {
        // One key from UiText commits the rename and another cancels it. Any other key is ignored.
        if (e.Key == UiText.cK())
        {
            CommitTitle();
            return;
        }
        if (e.Key == UiText.IN())
            renamingConversation = null;
    }

    private void CommitTitle()
    {
        if (renamingConversation == null)
            return;
        // The new title is read from searchQuery and trimmed. A blank title keeps the old one but
        // still saves and ends the rename, and longer titles are cut to 80 characters.
        var title = searchQuery.Trim();
        if (title.Length > 0)
            renamingConversation.Title = title.Length > 80 ? title.Substring(0, 80) : title;
        Store.Save(renamingConversation);
        renamingConversation = null;
    }

    private void FlipThinking()
    {
        thinkingEnabled = !thinkingEnabled;
        // Flipping thinking changes the prompt, so the context token count is recounted.
        StartGeneration();
    }

    private void SaveSystemPrompt()
    {
        // A blank prompt is stored as null rather than as whitespace.
        var v = string.IsNullOrWhiteSpace(headerTitle) ? null : headerTitle.Trim();
        if (activeConversation == null)
        {
            // The new conversation takes the page's current settings, so edits made before the
            // first save are carried into it.
            activeConversation = new Conversation
            {
                Knowledge = placeholderText,
                WebSearch = webSearchEnabled,
                JsonMode = jsonModeEnabled,
                JsonSchema = savedJsonSchema,
                Sampling = activeSampling.Clone(),
                RefinePasses = refinePasses,
            };
            // Add comes before Save so that the store already knows the conversation when it is
            // saved.
            Store.Add(activeConversation);
        }
        activeConversation.SystemPrompt = v;
        Store.Save(activeConversation);
        isEditingSystemPrompt = false;
        StartGeneration();
    }

    private void OpenSamplingEditor()
    {
        // The editor works on a copy. activeSampling changes only in ApplySampling, so closing
        // without applying discards the edits.
        draftSampling = activeSampling.Clone();
        // Reset on every open, so saving as the default must be chosen again each time.
        isStreamingEnabled = false;
        isSamplingEditorOpen = true;
    }

    private void SetSamplingPreset(string preset)
    {
        if (preset == UiText.In())
        {
            var current = draftSampling.Preset;
            // Moving to the UiText.In() preset from any preset other than UiText.In() or
            // UiText.IO() first writes that preset's resolved values, which depend on
            // thinkingEnabled, into the explicit fields. Editing then starts from those numbers.
            if (current != UiText.In() && current != UiText.IO())
            {
                var values = draftSampling.Values(thinkingEnabled);
                (draftSampling.Temperature, draftSampling.TopP, draftSampling.TopK, draftSampling.MinP) =
                    (values.Item1, values.Item2, values.Item3, values.Item4);
                (draftSampling.PresencePenalty, draftSampling.FrequencyPenalty, draftSampling.RepetitionPenalty) =
                    (values.Item5, values.Item6, values.Item7);
            }
        }
        draftSampling.Preset = preset;
    }

    private void EditSampling(Action<SamplingOptions> edit)
    {
        // The preset switch runs before the edit, so the edit is applied on top of the copied
        // preset values and the preset is marked as UiText.In().
        SetSamplingPreset(UiText.In());
        edit(draftSampling);
    }

    private void OnSeedChanged(ChangeEventArgs e)
    {
        var text = e.Value?.ToString()?.Trim() ?? "";
        // The text is parsed with the invariant culture. Empty or unparseable input clears the
        // seed, and only a valid seed switches the preset.
        draftSampling.Seed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed)
            ? seed
            : null;
        if (draftSampling.Seed.HasValue)
            SetSamplingPreset(UiText.In());
    }

    private void ApplySampling()
    {
        // The page, the conversation and, if chosen, the settings default each get their own
        // Clone() result.
        activeSampling = draftSampling.Clone();
        if (activeConversation != null)
        {
            activeConversation.Sampling = activeSampling.Clone();
            Store.Save(activeConversation);
        }
        // When isStreamingEnabled is set in the editor, the applied sampling also becomes the
        // saved default for new chats.
        if (isStreamingEnabled)
        {
            Cfg.Value.Sampling = activeSampling.Clone();
            Cfg.Save();
        }
        isSamplingEditorOpen = false;
    }

    private void OpenSystemPromptEditor()
    {
        // The system prompt is edited in headerTitle and starts from the open conversation's
        // prompt, or empty text.
        headerTitle = activeConversation?.SystemPrompt ?? "";
        isEditingSystemPrompt = true;
    }

    private void Regenerate() => StartGeneration();

    /// <summary>Recounts the prompt tokens of the open chat plus the draft for the context meter.</summary>
    private void StartGeneration()
    {
        // Any earlier recount is cancelled before the checks. A call that returns early still
        // cancels it.
        generationCancellation?.Cancel();
        // Nothing is counted while generating or before the engine is ready. The earlier recount
        // above is still cancelled in those cases.
        if (isGenerating || !Engine.IsReady)
            return;
        generationCancellation = new CancellationTokenSource();
        var ct = generationCancellation.Token;
        // History, including the draft, is captured here on the calling thread before Task.Run.
        // Edits to the draft after this call do not affect this count.
        var history = BuildHistory(activeConversation, includeDraft: true);
        _ = Task.Run(async () =>
        {
            var used = await Client.CountTokensAsync(history, thinkingEnabled, ct);
            // A null result or a cancelled token leaves the meter as it is, so a stale count never
            // overwrites a newer one. The update itself runs through InvokeAsync.
            if (used != null && !ct.IsCancellationRequested)
                await InvokeAsync(() => { contextTokensUsed = used; StateHasChanged(); });
        });
    }

    /// <summary>
    /// Sending needs a ready engine, no request in flight, and either non-blank text, a file
    /// attachment or an image.
    /// </summary>
    private bool CanSend() =>
        Engine.IsReady && activeRequests == 0
        && (draftMessage.Trim().Length > 0 || attachments.Count > 0 || imageAttachments.Count > 0);

    private List<ChatTurn> BuildHistory(Conversation c, bool includeDraft = false)
    {
        // Starts from the runner's history for the conversation. The draft is appended only on
        // request, and only when it has text or attachments.
        var history = Runner.History(c);
        if (includeDraft)
        {
            if (draftMessage.Trim().Length > 0 || attachments.Count > 0 || imageAttachments.Count > 0)
            {
                // The trimmed draft and file attachments are combined through ModelText(). Images
                // travel separately in the turn, and the ToList() calls take a snapshot of the
                // current lists.
                var message = new ChatMessage { Content = draftMessage.Trim(), Attachments = attachments.ToList() };
                history.Add(new ChatTurn(UiText.Io(), message.ModelText(), imageAttachments.ToList()));
            }
        }
        return history;
    }

    private static string MakeFallbackTitle(string text) => ChatRunner.FallbackTitle(text);

    private double GetLiveTokensPerSecond()
    {
        // Uses the most recent message that is streaming or has stats. A streaming message shows
        // its live rate, a finished one its recorded rate, and no such message gives 0.
        var last = activeConversation?.Messages.LastOrDefault(m => m.Streaming || m.Stats != null);
        if (last == null)
            return 0d;
        if (!last.Streaming)
            return last.Stats?.TokensPerSecond ?? 0d;
        return last.LiveTps;
    }

    private string GetEngineStatusText() => Engine.State switch
    {
        EngineState.Ready => Busy ? UiText.IP() : UiText.BL(),
        EngineState.Error => UiText.bo(),
        EngineState.Starting => UiText.bP(),
        EngineState.Loading => UiText.bp(),
        EngineState.NoModel => UiText.bQ(),
        _ => UiText.bq(),
    };

    private string GetContextLabel() => Engine.State switch
    {
        EngineState.Ready => $"{Engine.MaxContext / 1024}{UiText.Ip()}",
        EngineState.Starting or EngineState.Loading => UiText.bp(),
        EngineState.Error => UiText.bo(),
        EngineState.NoModel => UiText.IQ(),
        _ => UiText.Iq(),
    };

    private string GetWebSearchLabel()
    {
        // The engine not being ready takes precedence over the on/off label.
        if (!Engine.IsReady)
            return UiText.IS();
        return webSearchEnabled ? UiText.Ir() : UiText.IR();
    }

    private static string FormatCount(int count)
    {
        // Counts below 1000 are shown as they are. Larger ones are divided by 1000, so 1500
        // becomes 1.5 formatted with UiText.Is() and given the UiText.Ip() suffix.
        if (count < 1000)
            return count.ToString();
        return (count / 1000d).ToString(UiText.Is()) + UiText.Ip();
    }

    private static string FormatBytes(long bytes)
    {
        // Under 1024 bytes are shown whole, under 1 MiB as kibibytes with two decimals (1536
        // becomes 1.50), and above that as mebibytes.
        if (bytes < 1024L * 1024L)
        {
            if (bytes < 1024L)
                return $"{bytes}{UiText.IT()}";
            return (bytes / 1024d).ToString("0.00") + UiText.It();
        }
        return (bytes / (1024d * 1024d)).ToString(UiText.eg()) + UiText.eh();
    }

    public void Dispose()
    {
        Engine.Changed -= OnEngineChanged;
        License.RemoveStateChangedHandler(RequestRender);
        Ui.Shortcut -= OnShortcut;
        Ui.ConversationRequested -= OpenConversation;
        Runner.Progress -= OnRunnerProgress;
        Runner.FollowUpsChanged -= OnFollowUpsChanged;
        Store.Changed -= RequestRender;
        // Cancels background work so that no recount tries to update this component after it is
        // disposed.
        backgroundCancellation?.Cancel();
        generationCancellation?.Cancel();
        selfReference?.Dispose();
    }
}
