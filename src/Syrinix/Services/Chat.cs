using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syrinix.Services;

/// <summary>A tool call the model asked for.</summary>
public sealed record ToolCall(string Name, string Arguments);

/// <summary>
/// One finished turn of a conversation, with its images alongside the text.
/// </summary>
public sealed record ChatTurn(string Role, string Content,
    IReadOnlyList<ImageAttachment>? Images = null)
{
    /// <summary>
    /// One message in the form the API takes. Images become <c>image_url</c> parts,
    /// followed by the text. A turn without any is sent as plain text.
    /// </summary>
    public JsonObject ToJson(bool withImages = true)
    {
        // With images off, or with a null or empty list, the content stays a plain string rather
        // than a parts list.
        if (!withImages || Images is not { Count: > 0 })
            return new JsonObject { ["role"] = Role, ["content"] = Content };

        var parts = new JsonArray();
        foreach (var image in Images)
            parts.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject { ["url"] = ImageStore.DataUrl(image) }
            });
        // An image-only turn gets no empty text part. Its images still go out as a list, and the
        // text always comes after them.
        if (Content.Length > 0)
            parts.Add(new JsonObject { ["type"] = "text", ["text"] = Content });
        return new JsonObject { ["role"] = Role, ["content"] = parts };
    }
}
