/*
 * Holds the chat page's compose, header and sampling state, and the small handlers its markup
 * binds to. Most handlers either store one value, such as an element reference, a text or a flag,
 * or pass straight on to a page method such as EditSampling, SetKnowledge, SetRefinePasses or
 * Regenerate, so the markup can bind a method group instead of an inline lambda.
 * CreateActionButton builds a button fragment in code. The nested sealed classes each hold the
 * page plus one item, so a handler created in a loop acts on its own row.
 */
using Syrinix.Components;
using Syrinix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Web;

namespace Syrinix.Pages;

public partial class ChatPage : ComponentBase, IDisposable
{
    // ---- compose state ----
    private string draftMessage = global::Assets.UiText.Bp();
    /// <summary>
    /// Readonly, so the composer's chip handlers (AttachmentItem, ImageAttachmentRemover) always
    /// remove from the same list instances the page renders.
    /// </summary>
    private readonly List<Attachment> attachments = new();
    private readonly List<ImageAttachment> imageAttachments = new();
    private string placeholderText = global::Assets.UiText.Bp();
    private string schemaDraft = global::Assets.UiText.Bp();

    // ---- header / selection ----
    private string modelName = global::Assets.UiText.Bp();
    private string searchQuery = global::Assets.UiText.Bp();
    private string headerTitle = global::Assets.UiText.Bp();
    private string conversationTitle = global::Assets.UiText.Lq();
    private bool isAutoScroll = true;
    /// <summary>
    /// activeSampling and draftSampling start as two separate default instances, so editing one
    /// does not change the other.
    /// </summary>
    private SamplingOptions activeSampling = new SamplingOptions();
    private SamplingOptions draftSampling = new SamplingOptions();
    /// <summary>
    /// Two slots, both 0 until something assigns them.
    /// </summary>
    private double[] dimensions = new double[2];

    /// <summary>
    /// Each option is a triple of UiText values; the array is static and readonly, so every
    /// ChatPage instance shares these four entries.
    /// </summary>
    private static readonly (string, string, string)[] themeOptions =
    {
        (global::Assets.UiText.CJ(), global::Assets.UiText.LR(), global::Assets.UiText.Lr()),
        (global::Assets.UiText.Cn(), global::Assets.UiText.LS(), global::Assets.UiText.Ls()),
        (global::Assets.UiText.LT(), global::Assets.UiText.Lt(), global::Assets.UiText.LU()),
        (global::Assets.UiText.Lu(), global::Assets.UiText.LV(), global::Assets.UiText.Lv()),
    };

    private static readonly (string, string, string)[] languageOptions =
    {
        (global::Assets.UiText.LW(), global::Assets.UiText.Lw(), global::Assets.UiText.LX()),
        (global::Assets.UiText.Lx(), global::Assets.UiText.LY(), global::Assets.UiText.Ly()),
        (global::Assets.UiText.Lq(), global::Assets.UiText.LZ(), global::Assets.UiText.Lz()),
    };

    private static readonly (string, string, string)[] modelOptions =
    {
        (global::Assets.UiText.Il(), global::Assets.UiText.lA(), global::Assets.UiText.la()),
        (global::Assets.UiText.EL(), global::Assets.UiText.El(), global::Assets.UiText.lB()),
        (global::Assets.UiText.IM(), global::Assets.UiText.lb(), global::Assets.UiText.lC()),
    };

    /// <summary>
    /// Returns a fragment rather than markup, so one call site can produce a button per action with
    /// its own label, caption and click handler.
    /// </summary>
    private RenderFragment CreateActionButton(bool showIcon, string label, string caption, Action onClick) => builder =>
    {
        builder.OpenElement(0, global::Assets.UiText.bt());
        // The class value is the UiText.BdP() base with the UiText.dy() part appended only when
        // showIcon is true.
        builder.AddAttribute(1, global::Assets.UiText.br(), global::Assets.UiText.BdP() + (showIcon ? global::Assets.UiText.dy() : global::Assets.UiText.Bp()));
        // Creating the callback with this as receiver lets Blazor re-render the page after onClick
        // runs, without an explicit StateHasChanged.
        builder.AddAttribute(2, global::Assets.UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.OpenElement(3, global::Assets.UiText.bw());
        builder.AddAttribute(4, global::Assets.UiText.br(), global::Assets.UiText.Ka());
        builder.AddContent(5, label);
        // The icon keeps fixed sequence numbers 6 to 8 even when skipped, so the diff matches the
        // caption's 9 to 12 the same way whether or not the icon is shown.
        if (showIcon)
        {
            builder.OpenComponent<Icon>(6);
            builder.AddComponentParameter(7, global::Assets.UiText.bY(), global::Assets.UiText.ce());
            builder.AddComponentParameter(8, global::Assets.UiText.bZ(), 14);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(9, global::Assets.UiText.Cd());
        builder.OpenElement(10, global::Assets.UiText.bw());
        builder.AddAttribute(11, global::Assets.UiText.br(), global::Assets.UiText.Bdp());
        builder.AddContent(12, caption);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The flag is ignored; any call, true or false, only schedules a re-render.
    /// </summary>
    private void Refresh(bool value) => StateHasChanged();

    private void SetModelName(string value) => modelName = value;

    /// <summary>
    /// The reference is stored in messagesRef, not a field named after the method.
    /// </summary>
    private void SetScrollTarget(ElementReference element) => messagesRef = element;

    private void SetSearchQuery(string value) => searchQuery = value;

    /// <summary>
    /// Stores into scrollAnchorRef, which is a different field from the scrollAnchor that
    /// SetScrollAnchor fills.
    /// </summary>
    private void SetTooltipElement(ElementReference element) => scrollAnchorRef = element;

    /// <summary>
    /// OpenModelsPage, ReturnToModelsPage and the three OpenModelsFrom methods all navigate to the
    /// same AppPage.Model.
    /// </summary>
    private void OpenModelsPage() => Ui.Go(AppPage.Model);

    private void SetFocusTarget(ElementReference element) => messageListRef = element;

    private void ReturnToModelsPage() => Ui.Go(AppPage.Model);

    /// <summary>
    /// Passes null as the argument to OpenLicense.
    /// </summary>
    private void OpenLicense() => Ui.OpenLicense(null);

    private void InvokeCurrentAction() => SaveConversation();

    /// <summary>
    /// This does nothing when no generation of this page is running.
    /// </summary>
    private void CancelResponse() => requestCancellation?.Cancel();

    private void SetTitleEditor(ElementReference element) => inputRef = element;

    private void OpenModelsFromMenu() => Ui.Go(AppPage.Model);

    private void OpenModelsFromSidebar() => Ui.Go(AppPage.Model);

    private void OpenModelsFromHeader() => Ui.Go(AppPage.Model);

    private void ClearPendingEdit() => lastError = null;

    /// <summary>
    /// The error is cleared before FlipThinking runs, so any error FlipThinking itself sets stays
    /// visible.
    /// </summary>
    private void ResetPendingEdit()
    {
        lastError = null;
        FlipThinking();
    }

    /// <summary>
    /// ResetFocusTarget and ClearFocusTarget differ only in the UiText value handed to
    /// SetKnowledge.
    /// </summary>
    private void ResetFocusTarget() => SetKnowledge(global::Assets.UiText.Go());

    private void OpenKnowledgeBase()
    {
        lastError = null;
        Ui.Go(AppPage.Knowledge);
    }

    private void ClearFocusTarget() => SetKnowledge(global::Assets.UiText.Bp());

    private void RetryPendingEdit()
    {
        lastError = null;
        ToggleWebSearch();
    }

    /// <summary>
    /// HideEditor and ShowEditor only set the refine pass count, to 0 or 1.
    /// </summary>
    private void HideEditor() => SetRefinePasses(0);

    private void ShowEditor() => SetRefinePasses(1);

    /// <summary>
    /// Hands null to StoreJsonSchema; the title fields are not touched.
    /// </summary>
    private void ClearCurrentTitle() => StoreJsonSchema(null);

    private void SaveEditedText()
    {
        lastError = null;
        ToggleJsonMode();
    }

    private void SetModelPicker(ElementReference element) => modelPicker = element;

    /// <summary>
    /// The draft is assigned before Regenerate starts, and Regenerate is wrapped so that this
    /// method always returns a Task to the binding.
    /// </summary>
    private Task SendDraftAsync(string value)
    {
        draftMessage = value;
        return RuntimeHelpers.InvokeAsynchronousDelegate(Regenerate);
    }

    private void SetSidebarElement(ElementReference element) => composerRef = element;

    private void SetKnowledgeButton(ElementReference element) => knowledgeButton = element;

    private void SetInputBox(ElementReference element) => inputBox = element;

    private void SetSendButton(ElementReference element) => knowledgeInputRef = element;

    private void SetScrollAnchor(ElementReference element) => scrollAnchor = element;

    private void SetChatContainer(ElementReference element) => chatContainer = element;

    private void SetMenuButton(ElementReference element) => menuButton = element;

    private void SetHeaderElement(ElementReference element) => headerElement = element;

    private void CloseDrawer() => isDrawerOpen = false;

    /// <summary>
    /// Writes the schema draft despite its name.
    /// </summary>
    private void SetTagFilter(string value) => schemaDraft = value;

    private void HideDrawer() => isDrawerOpen = false;

    private void CloseSettings() => isSamplingEditorOpen = false;

    private void HideSettings() => isSamplingEditorOpen = false;

    /// <summary>
    /// Each sampling setter passes a one-field change to EditSampling, which decides which
    /// SamplingOptions instance it applies to.
    /// </summary>
    private void SetTemperature(double value) => EditSampling(s => s.Temperature = value);

    private void SetTopP(double value) => EditSampling(s => s.TopP = value);

    /// <summary>
    /// The slider delivers a double, and the cast drops the fraction toward zero, so 40.9 becomes
    /// TopK 40.
    /// </summary>
    private void SetTopK(double value) => EditSampling(s => s.TopK = (int)value);

    private void SetMinP(double value) => EditSampling(s => s.MinP = value);

    private void SetPresencePenalty(double value) => EditSampling(s => s.PresencePenalty = value);

    private void SetFrequencyPenalty(double value) => EditSampling(s => s.FrequencyPenalty = value);

    private void SetRepetitionPenalty(double value) => EditSampling(s => s.RepetitionPenalty = value);

    /// <summary>
    /// e.Value must hold a boxed bool; null or any other type makes the cast throw.
    /// </summary>
    private void SetStreamingEnabled(ChangeEventArgs e) => isStreamingEnabled = (bool)e.Value;

    private void DismissSettings() => isSamplingEditorOpen = false;

    private void CancelPopup() => isEditingSystemPrompt = false;

    private void SetHeaderTitle(string value) => headerTitle = value;

    private void ClosePopup() => isEditingSystemPrompt = false;

    // ---- the small objects the render tree creates per row or option, so that each handler it
    // binds acts on that row's item rather than on whatever the loop variable last held ----

    /// <summary>The actions of one sidebar row.</summary>
    private sealed class ConversationActions
    {
        /// <summary>
        /// default! only silences nullable warnings; the object initializer must set Page, or every
        /// method here throws NullReferenceException.
        /// </summary>
        public ChatPage Page { get; init; } = default!;
        public Conversation Conversation { get; init; } = default!;
        public void Select() => Page.LoadConversation(Conversation);
        public void TogglePinned() => Page.TogglePinned(Conversation);
        public Task RenameAsync() => Page.BeginRenameAsync(Conversation);
        public Task ExportAsync() => Page.ExportConversationAsync(Conversation);
        public void Delete() => Page.DeleteConversation(Conversation);
    }

    /// <summary>Edit-and-resend for the message at <see cref="Index"/>.</summary>
    private sealed class ChatIndexBinder
    {
        public ChatPage Page { get; init; } = default!;
        public int Index { get; init; }
        /// <summary>
        /// Index is fixed when the binder is created, so resending uses that message's position
        /// even if the loop has moved on.
        /// </summary>
        public Task Invoke(string text) => Page.ResendAsync(Index, text);
    }

    /// <summary>A follow-up chip: clicking it sends its text.</summary>
    private sealed class FollowUpItem
    {
        public ChatPage Page { get; init; } = default!;
        public string Title { get; init; } = "";
        public Task SaveAsync() => Page.SendTextAsync(Title);
    }

    /// <summary>A starter card of the welcome view: clicking it sends its text.</summary>
    private sealed class PendingTitleUpdate
    {
        public ChatPage Page { get; init; } = default!;
        public string Title { get; init; } = "";
        public Task SaveTitleAsync() => Page.SendTextAsync(Title);
    }

    /// <summary>A file chip of the composer.</summary>
    private sealed class AttachmentItem
    {
        public ChatPage Page { get; init; } = default!;
        public Attachment Attachment { get; init; } = default!;
        /// <summary>
        /// List.Remove drops only the first element equal to this attachment and does nothing if it
        /// is already gone.
        /// </summary>
        public void Remove() => Page.attachments.Remove(Attachment);
    }

    /// <summary>An image chip of the composer.</summary>
    private sealed class ImageAttachmentRemover
    {
        public ChatPage Page { get; init; } = default!;
        public ImageAttachment Attachment { get; init; } = default!;
        public void Remove() => Page.imageAttachments.Remove(Attachment);
    }

    /// <summary>A knowledge collection in the knowledge panel; <see cref="Key"/> is its scope.</summary>
    private sealed class KnowledgeCollectionItem
    {
        public ChatPage Page { get; init; } = default!;
        public string Key { get; init; } = "";
        /// <summary>
        /// Key is passed unchanged as the knowledge scope.
        /// </summary>
        public void Forward() => Page.SetKnowledge(Key);
    }

    /// <summary>A reasoning-effort option of the thinking panel.</summary>
    private sealed class ModeOptionItem
    {
        public ChatPage Page { get; init; } = default!;
        public string Prompt { get; init; } = "";
        public void Apply()
        {
            // Kept in the settings like the other panels' choices, which OnInitialized reads back.
            Page.conversationTitle = Prompt;
            // conversationTitle receives the same Prompt that is stored as ReasoningEffort here.
            Page.Cfg.Value.ReasoningEffort = Prompt;
            // Saved only after the value is set, so the stored settings hold the newly chosen
            // effort.
            Page.Cfg.Save();
            // Clearing the error last means that choosing an option also dismisses any error shown
            // in the panel.
            Page.lastError = null;
        }
    }

    /// <summary>A web-search depth option.</summary>
    private sealed class ValueForwarder
    {
        public ChatPage Page { get; init; } = default!;
        public string Value { get; init; } = "";
        /// <summary>
        /// The depth string goes to SetWebDepth unchanged.
        /// </summary>
        public void Forward() => Page.SetWebDepth(Value);
    }

    /// <summary>A sampling preset of the sampling editor.</summary>
    private sealed class NameForwarder
    {
        public ChatPage Page { get; init; } = default!;
        public string Name { get; init; } = "";
        /// <summary>
        /// Name is handed to SetSamplingPreset, which decides how the preset changes the sampling
        /// values.
        /// </summary>
        public void Apply() => Page.SetSamplingPreset(Name);
    }
}
