/*
 * Handles the chat page's attachments, conversation list, export, generation runs and hints. Files
 * and images come from script through the JS-invokable methods, which switch onto the component's
 * dispatcher with InvokeAsync before touching page state. They may then call StartGeneration.
 * WarmUpAsync runs one generation on the active conversation and owns requestCancellation only
 * while that run is in progress. RegenerateAsync reuses WarmUpAsync after trimming the last
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Assets;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Syrinix.Pages;

public partial class ChatPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Set when a WarmUpAsync run starts, then disposed and set back to null in its finally block.
    /// </summary>
    CancellationTokenSource? requestCancellation;

    /// <summary>
    /// The lambda's task is discarded, so the script caller does not wait for the attachment to be
    /// added.
    /// </summary>
    [JSInvokable]
    public void AddAttachment(string name, string content, long size) => InvokeAsync(() =>
    {
        // The cap is 10: with 10 attachments already held, the eleventh is refused with a notice
        // and nothing else changes.
        if (attachments.Count >= 10)
        {
            Ui.Notify(UiText.BdQ(), UiText.cD(), 4200);
            return;
        }
        attachments.Add(new Attachment { Name = name, Content = content, Size = size });
        StateHasChanged();
        StartGeneration();
    });

    [JSInvokable]
    public async Task AddImage(long size, string name, IJSStreamReference stream)
    {
        await InvokeAsync(async () =>
        {
            // The image is refused only when a model is loaded and its VisionStatus equals this
            // value. With no model loaded, images are accepted.
            if (Engine.LoadedModel != null && Engine.VisionStatus == UiText.ahd())
            {
                Ui.Notify(Engine.Model.Name + UiText.BtI(), UiText.cD(), 4200);
                return;
            }
            // Images still being read count toward the cap of 8. With 6 attached and 2 in flight,
            // a ninth is refused.
            if (imageAttachments.Count + activeRequests >= 8)
            {
                Ui.Notify(UiText.BMG() + 8 + UiText.BMg(), UiText.cD(), 4200);
                return;
            }
            // The declared size is checked before reading. The same 40 MiB (41,943,040 bytes)
            // limit is passed to OpenReadStreamAsync below.
            if (size > 40L * 1024 * 1024)
            {
                Ui.Notify(name + UiText.aGM() + 40L + UiText.aGm(), UiText.cD(), 4200);
                return;
            }
            // This is incremented before the first await so that overlapping calls see this read
            // in the cap check.
            activeRequests++;
            StateHasChanged();
            try
            {
                await using var source = await stream.OpenReadStreamAsync(40L * 1024 * 1024, default);
                using var buffer = new MemoryStream();
                await source.CopyToAsync(buffer);
                var image = await ImageStore.SaveAsync(buffer.ToArray(), string.IsNullOrWhiteSpace(name) ? UiText.Bti() : name);
                // If an image with the same Id is already attached, it is not added a second time.
                if (!imageAttachments.Any(i => i.Id == image.Id))
                    imageAttachments.Add(image);
            }
            catch (InvalidDataException ex)
            {
                Ui.Notify(ex.Message, UiText.cD(), 4200);
            }
            catch (Exception ex)
            {
                Ui.Notify(name + UiText.ZQ() + ex.Message, UiText.cD(), 4200);
            }
            finally
            {
                // The finally block always undoes the increment, whether the read succeeds or
                // fails, so the cap never drifts.
                activeRequests--;
                StateHasChanged();
                StartGeneration();
            }
        });
    }

    bool Matches(Conversation conversation)
    {
        // An empty filter matches everything. Otherwise a title hit matches at once, and the
        // message text is searched only on a title miss.
        if (modelName.Length != 0 && !conversation.Title.Contains(modelName, StringComparison.OrdinalIgnoreCase))
            return conversation.Messages.Any(m => m.Content.Contains(modelName, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// The today argument must be a bare date, since it is compared with Updated.Date. The checks
    /// run in order, so a pinned conversation never gets a date label.
    /// </summary>
    static string GroupLabel(Conversation conversation, DateTime today)
    {
        if (conversation.Pinned) return UiText.BdT();
        if (conversation.Updated.Date == today) return UiText.Bds();
        if (conversation.Updated.Date == today.AddDays(-1)) return UiText.BdS();
        // The comparison is strict: updated 7 days ago fails here and falls to the 30-day label,
        // and 6 days ago passes.
        if (conversation.Updated.Date > today.AddDays(-7)) return UiText.Bdr();
        if (conversation.Updated.Date > today.AddDays(-30)) return UiText.BdR();
        return UiText.Bdq();
    }

    async Task ExportConversationAsync(Conversation conversation)
    {
        var path = await MainWindow.SaveTextAsync(
            string.Concat(conversation.Title.Select(SanitizeFileNameChar)) + UiText.aEA(),
            UiText.Bdt(),
            format => format == UiText.aEj() ? ChatStore.ToJson(conversation) : ChatStore.ToMarkdown(conversation));
        // A null path means nothing was saved, so no notice is shown.
        if (path != null)
            Ui.Notify(UiText.BdK() + Path.GetFileName(path), UiText.cd(), 4200);
    }

    /// <summary>A character a file name cannot hold becomes '_'.</summary>
    static char SanitizeFileNameChar(char c) => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c;

    async Task WarmUpAsync()
    {
        // The conversation is captured up front, so the run keeps using it even if
        // activeConversation changes during the await.
        var conversation = activeConversation;
        isGenerating = true;
        generationCancellation?.Cancel();
        requestCancellation = new CancellationTokenSource();
        ChatMessage? reply = null;
        try
        {
            reply = await Runner.GenerateAsync(conversation,
                new ChatRunOptions(thinkingEnabled, conversationTitle, placeholderText, webSearchEnabled, Cfg.Value.WebDepth, jsonModeEnabled, savedJsonSchema, activeSampling, refinePasses, Cfg.Value.FollowUps),
                Refresh, requestCancellation.Token);
        }
        catch (InvalidOperationException ex)
        {
            Ui.Notify(ex.Message, UiText.cD(), 4200);
        }
        finally
        {
            isGenerating = false;
            requestCancellation.Dispose();
            requestCancellation = null;
            var stats = reply?.Stats;
            if (stats != null)
                contextTokensUsed = stats.PromptTokens + stats.Tokens;
            StateHasChanged();
        }
        // This check runs after the finally block, so the page has already left the generating
        // state.
        if (reply?.ErrorCode == UiText.YP())
            Ui.OpenLicense(reply.Error);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Script setup and the object reference happen only once per component.
        if (!firstRender) return;
        selfReference = DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync(UiText.BdU(), messageListRef, composerRef, headerElement, modelPicker, knowledgeButton, selfReference);
    }

    async Task ShowHintAsync(string key, ElementReference anchor)
    {
        // Asking again for the hint already shown clears it instead of measuring again.
        if (lastError == key)
        {
            lastError = null;
            return;
        }
        dimensions = await JS.InvokeAsync<double[]>(UiText.Bdu(), anchor, inputRef, key == UiText.Ik() ? 380 : 300);
        lastError = key;
    }

    async Task InvokeKnowledgeAsync()
    {
        await JS.InvokeVoidAsync(UiText.BdV(), knowledgeButton);
    }

    async Task RegenerateAsync()
    {
        if (Busy || activeConversation == null) return;
        // The last message is removed only when its Role equals this value. Any other last message
        // stays and is sent again as is.
        if (activeConversation.Messages.Count > 0 && activeConversation.Messages[^1].Role == UiText.JJ())
            activeConversation.Messages.RemoveAt(activeConversation.Messages.Count - 1);
        await WarmUpAsync();
    }
}
