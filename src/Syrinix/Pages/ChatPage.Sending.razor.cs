using System.Linq;
using System.Threading.Tasks;
using Syrinix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Syrinix.Pages;

public partial class ChatPage : ComponentBase, IDisposable
{
    // ── Stop, resend & edit ───────────────────────────────────────────
    // Replaces a user message with edited text, drops everything after it
    // and asks the engine again. Images whose files are gone are left out.
    private async Task ResendAsync(int index, string text)
    {
        if (Busy || activeConversation == null || !Engine.IsReady || index < 0 || index >= activeConversation.Messages.Count)
            return;
        var original = activeConversation.Messages[index];
        if (original.Role != global::Assets.UiText.Io())
            return;
        var images = original.Images.Where(ImageStore.Exists).ToList();
        if (text.Trim().Length == 0 && original.Attachments.Count == 0 && images.Count == 0)
            return;

        // Drops the edited message and everything after it, so 5 messages edited at index 2 leave
        // 2.
        activeConversation.Messages.RemoveRange(index, activeConversation.Messages.Count - index);
        activeConversation.Messages.Add(new ChatMessage
        {
            Role = global::Assets.UiText.Io(),
            Content = text.Trim(),
            Attachments = original.Attachments.ToList(),
            Images = images
        });
        // Only retitle when the title is still the one derived from the first prompt.
        if (index == 0)
        {
            // A prompt with only attachments has empty content, so the current title stands in; a
            // custom title never matches and is kept.
            if (activeConversation.Title == MakeFallbackTitle(original.Content.Length > 0 ? original.Content : activeConversation.Title))
                activeConversation.Title = MakeFallbackTitle(text.Trim().Length > 0 ? text.Trim() : activeConversation.Title);
        }
        Store.Save(activeConversation);
        StateHasChanged();
        // Yielding lets the queued render run before script uses the element reference.
        await Task.Yield();
        await JS.InvokeVoidAsync(global::Assets.UiText.Bdv(), messagesRef, true);
        await WarmUpAsync();
    }

    private async Task RenderAndScrollAsync()
    {
        await Task.Yield();
        StateHasChanged();
        await Task.Delay(30);
        await JS.InvokeVoidAsync(global::Assets.UiText.Bdv(), messagesRef, true);
    }

    // Sends the given text (or the composer draft), creating and storing a new
    // conversation with the current settings when none is open yet.
    private async Task SendTextAsync(string? text)
    {
        text = (text ?? draftMessage).Trim();
        // && binds tighter than ||, so this returns when there is nothing to send, or whenever an
        // engine is busy, not ready or still has requests.
        if (text.Length == 0 && attachments.Count == 0 && imageAttachments.Count == 0 || (Busy || !Engine.IsReady || activeRequests > 0))
            return;

        if (activeConversation == null)
        {
            activeConversation = new Conversation
            {
                Knowledge = placeholderText,
                WebSearch = webSearchEnabled,
                JsonMode = jsonModeEnabled,
                JsonSchema = savedJsonSchema,
                Sampling = activeSampling.Clone(),
                RefinePasses = refinePasses
            };
            Store.Add(activeConversation);
        }
        if (activeConversation.Messages.Count == 0)
        {
            activeConversation.Title = MakeFallbackTitle(text.Length > 0
                ? text
                : attachments.Count > 0 ? attachments[0].Name : global::Assets.UiText.BdW() + imageAttachments[0].Name);
        }
        activeConversation.Messages.Add(new ChatMessage
        {
            Role = global::Assets.UiText.Io(),
            Content = text,
            Attachments = attachments.ToList(),
            Images = imageAttachments.ToList()
        });
        attachments.Clear();
        imageAttachments.Clear();
        draftMessage = global::Assets.UiText.Bp();
        StateHasChanged();
        await Task.Yield();
        await JS.InvokeVoidAsync(global::Assets.UiText.Bdw(), composerRef);
        await JS.InvokeVoidAsync(global::Assets.UiText.Bdv(), messagesRef, true);
        await WarmUpAsync();
    }

    // The send button doubles as stop: it cancels a send that is still being
    // prepared, otherwise the running generation, and only sends when idle.
    private async Task StopOrSend()
    {
        // Generation is checked first; Busy alone means the send is still being prepared and is
        // cancelled through the runner.
        if (isGenerating)
        {
            requestCancellation?.Cancel();
            return;
        }
        if (Busy)
        {
            Runner.Cancel(activeConversation!.Id);
            return;
        }
        await SendTextAsync(null);
    }

    private async Task BeginRenameAsync(Conversation conversation)
    {
        renamingConversation = conversation;
        searchQuery = conversation.Title;
        StateHasChanged();
        await Task.Yield();
        await JS.InvokeVoidAsync(global::Assets.UiText.BdX(), scrollAnchorRef);
    }
}
