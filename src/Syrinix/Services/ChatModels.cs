using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace Syrinix.Services;

// Server-reported inference statistics for one assistant reply.
public sealed class Timings
{
    public int PromptTokens { get; set; }
    public double PromptMs { get; set; }
    public int CachedTokens { get; set; }
    public int Tokens { get; set; }
    public double DecodeMs { get; set; }
    public double TokensPerSecond { get; set; }
    // Decode tokens ÷ decode passes. Above 1.0 when several tokens were produced in one pass
    // (speculative decoding). 0 when the server didn't report it.
    public double TokensPerPass { get; set; }
    /// <summary>
    /// Tokens divided by Passes gives TokensPerPass. For example, 120 tokens over 40 passes is 3.0.
    /// </summary>
    public int Passes { get; set; }
    public int DroppedMessages { get; set; }
}

// A file the user attached: its text is inlined into the message, and its bytes can be
// re-saved later from the chat bubble.
public sealed class Attachment
{
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
    public long Size { get; set; }
}

// A vision image the user attached: its raw bytes are written to the local image store, and
// only this small record travels in the conversation - the bytes are never folded into the
// prompt, because an image is not text.
public sealed class ImageAttachment
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

// One turn of a conversation. Assistant turns may carry the model's reasoning (collapsed
// in the UI, never re-sent as context) and a short note with the timing stats.
public sealed class ChatMessage
{
    public string Role { get; set; } = ChatRoles.User;
    public string Content { get; set; } = "";

    // Files attached to this message.
    public List<Attachment> Attachments { get; set; } = [];

    // Vision images attached to this message - referenced by id, stored offline.
    public List<ImageAttachment> Images { get; set; } = [];

    // Vetted reference images carried on assistant turns (the image-search provider's offerings).
    public List<ImageAttachment> RefImages { get; set; } = [];

    // The turn's images and reference images that still resolve, in order, for the send path.
    public List<ImageAttachment> ModelImages() =>
        Images.Concat(RefImages).Where(ImageStore.Exists).ToList();
    public string Reasoning { get; set; } = "";
    public bool UsedThinking { get; set; }
    public double? ThinkSeconds { get; set; }
    public Timings? Stats { get; set; }
    public string? Model { get; set; }
    public bool Json { get; set; }
    public string? Finish { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// The local time at construction is only a default. When a message is read back from JSON, the
    /// stored time overwrites it.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;

    // The prompt this turn was sent with (a knowledge packet holds its citations, already
    // budget-trimmed); set once, when the reply was sent.
    public string? KnowledgeText { get; set; }

    // Citations for the reply (knowledge chunks and/or web sources); empty when the model
    // answered from its own knowledge.
    public List<Knowledge.SourceRef> Sources { get; set; }

    // Why no citations are shown while the turn sent knowledge or web text (slice miss,
    // empty packet, over budget, …). Turn-local; never inferred later from the panel/toggle.
    public string? KnowledgeNote { get; set; }

    // How the web-search tool ran for this turn (queries, count, time, pages read).
    public Web.WebSearchLog? Web { get; set; }

    // How self-refinement ran for this turn (passes, time, changed or not).
    public Refine.RefineLog? Refine { get; set; }

    // Suggested next prompts, parsed out of the model's reply.
    public List<string>? FollowUps { get; set; }

    // Runtime-only state — not persisted. A mid-stream save must not reload with the spinner
    // still turning and the Send button stuck in its Stop state.
    [JsonIgnore] public bool Streaming { get; set; }
    [JsonIgnore] public bool FollowUpsPending { get; set; }
    [JsonIgnore] public double LiveTps { get; set; }
    [JsonIgnore] public int LiveTokens { get; set; }
    [JsonIgnore] public int PrefillDone { get; set; }
    [JsonIgnore] public int PrefillTotal { get; set; }
    [JsonIgnore] public string? WebStatus { get; set; }
    [JsonIgnore] public int WebDone { get; set; }
    [JsonIgnore] public int WebTotal { get; set; }

    // The model sees the knowledge packet when one was used; the display shows Content.
    public string ModelText() => KnowledgeText ?? PlainText();

    // The full text of a turn — this message's own text plus every attached file — for the
    // places that read the conversation back as text rather than from the UI.
    //
    // Content is stored WITHOUT the attachments inlined, so each attached file is written
    // out here in its own fenced block. When the file itself contains ```, a tilde fence is
    // used instead so the block does not close early.
    public string PlainText()
    {
        // With no attachments the result is exactly Content, so nothing extra is written around
        // it.
        if (Attachments.Count == 0)
            return Content;
        var sb = new StringBuilder();
        foreach (var file in Attachments)
        {
            // A file that contains ``` would end a backtick fence at its first such line, so it
            // gets a tilde fence instead.
            var fence = file.Content.Contains("```") ? "~~~" : "```";
            // Each block starts with a line holding the file name. The fence line carries the
            // language tag, which may be empty.
            sb.Append("“").Append(file.Name).Append('\n')
              .Append(fence).Append(FenceLangFor(file.Name)).Append('\n')
              .Append(file.Content.TrimEnd()).Append('\n').Append(fence).Append("\n\n");
        }
        // The message text always follows every attached file. For example, two files and the text
        // "explain this" give two fenced blocks, then "explain this".
        sb.Append(Content);
        return sb.ToString();
    }

    // The fenced block's language tag, derived from the attachment's extension; empty when
    // the extension is not known.
    private static string FenceLangFor(string name) =>
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".cs" => "csharp",
            ".xaml" => "xml",
            ".xml" or ".csproj" => "xml",
            ".html" or ".htm" => "html",
            ".css" => "css",
            ".js" => "javascript",
            ".ts" => "typescript",
            ".json" => "json",
            ".yml" or ".yaml" => "yaml",
            ".sh" => "bash",
            ".ps1" => "powershell",
            ".py" => "python",
            ".md" => "markdown",
            _ => "",
        };
}

// A saved chat session.
public sealed class Conversation
{
    /// <summary>
    /// A new Guid in "N" format is 32 hex digits with no hyphens. When a saved conversation is
    /// loaded, the stored Id replaces this default, so ids stay stable across saves.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = Strings.NewChat;
    public bool Pinned { get; set; }
    public string SystemPrompt { get; set; }
    public string Knowledge { get; set; } = "";
    public bool WebSearch { get; set; }
    public bool JsonMode { get; set; }
    public string JsonSchema { get; set; }
    public SamplingOptions Sampling { get; set; }
    public int RefinePasses { get; set; }
    /// <summary>
    /// Both default to the same moment of creation. A loaded conversation takes its stored values
    /// instead.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
    public List<ChatMessage> Messages { get; set; } = [];
}
