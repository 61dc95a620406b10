/*
 * Keeps an in-memory list of conversations in step with one JSON file per chat in the chats
 * folder. The constructor loads every file once. Save writes a conversation atomically. Remove
 * deletes its file and offers its image ids for cleanup against the images other chats still use.
 * Both Save and Remove raise Changed so listeners can refresh. Chats without messages are neither
 * loaded nor saved. ToMarkdown and ToJson build export text and do not touch the disk.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Syrinix.Services.Refine;

namespace Syrinix.Services;

/// <summary>Loads, saves and deletes conversations (one JSON file per chat).</summary>
public sealed class ChatStore
{
    private readonly List<Conversation> conversations = [];
    public List<Conversation> Conversations => conversations;
    public event Action? Changed;
    private static readonly JsonSerializerOptions CompactJson = new() { WriteIndented = false };

    public ChatStore()
    {
        foreach (string path in Directory.EnumerateFiles(AppPaths.ChatsDir, "*.json"))
        {
            try
            {
                Conversation? c = JsonSerializer.Deserialize<Conversation>(File.ReadAllText(path));
                // A chat with no messages is skipped, but its file stays in place; Save likewise
                // never writes an empty chat.
                if (c != null && c.Messages is { Count: > 0 }) Conversations.Add(c);
            }
            catch
            {
                // A damaged file is renamed to .corrupt rather than deleted — the chat may be
                // recoverable by hand, and it must not block the rest of the history loading.
                try { File.Move(path, path + ".corrupt", true); } catch { }
            }
        }
    }

    /// <summary>
    /// Pinned chats come first, because true sorts above false when descending, and within each
    /// group the most recently updated comes first.
    /// </summary>
    public IEnumerable<Conversation> Ordered => Conversations
        .OrderByDescending(c => c.Pinned).ThenByDescending(c => c.Updated);

    /// <summary>
    /// Adding the same conversation twice keeps one entry; nothing reaches disk until Save is
    /// called.
    /// </summary>
    public void Add(Conversation c) { if (!Conversations.Contains(c)) Conversations.Add(c); }

    public void Remove(Conversation c)
    {
        // The chat must leave the list first, because the reference set below is built from the
        // remaining chats and must not count this chat's own images.
        Conversations.Remove(c);
        // A failed delete is ignored, so the chat still leaves the list even if its file remains.
        try { File.Delete(FilePath(c)); } catch { }
        // Ids come from both attached and reference images; the set passed next holds the ids
        // still used by the remaining chats.
        var detached = c.Messages.SelectMany(m => m.Images.Concat(m.RefImages)).Select(i => i.Id).ToList();
        if (detached.Count > 0)
            ImageStore.DeleteUnreferenced(detached,
                Conversations.SelectMany(x => x.Messages)
                    .SelectMany(m => m.Images.Concat(m.RefImages)).Select(i => i.Id).ToHashSet());
        Changed?.Invoke();
    }

    /// <summary>Delete the whole history — chat files and their images both — so a saved image
    /// cannot outlive the chat that held it.</summary>
    public void RemoveAll()
    {
        // ToList takes a snapshot because Remove changes the list during the loop; Changed fires
        // once per chat.
        foreach (Conversation c in Conversations.ToList()) Remove(c);
    }

    /// <summary>
    /// The name is the Id plus .json, so conversations sharing an Id share a file.
    /// </summary>
    private static string FilePath(Conversation b) => Path.Combine(AppPaths.ChatsDir, b.Id + ".json");

    public void Save(Conversation c)
    {
        if (c.Messages.Count == 0) return;
        // Write failures are swallowed, and Changed still fires afterwards.
        try { AppPaths.WriteAtomic(FilePath(c), JsonSerializer.Serialize(c, CompactJson)); } catch { }
        Changed?.Invoke();
    }

    public static string ToMarkdown(Conversation c)
    {
        StringBuilder b = new();
        b.Append("# ").Append(c.Title).Append("\n\n");
        b.Append("_Recibh ").Append(c.Updated.ToString("dd.MM.yyyy HH:mm")).Append("_\n");
        foreach (ChatMessage m in c.Messages)
        {
            // Any role other than "user" is rendered under the AI heading.
            b.Append(m.Role == "user" ? "\n**Duhet**\n\n" : "\n**AI**\n\n");
            foreach (ImageAttachment img in m.Images) b.Append("*[imazh: ").Append(img.Name).Append("]*  \n");
            if (m.Role == "user") b.Append(m.ModelText());
            else
            {
                if (m.Reasoning.Length > 0)
                    b.Append("<details><summary>Mendimi</summary>\n\n")
                     .Append(m.Reasoning)
                     .Append("\n\n</details>\n\n");
                b.Append(m.Content);
                // The review section appears only when at least one pass was logged.
                if (m.Refine is { Passes.Count: > 0 } log)
                {
                    b.Append("\n\n<details><summary>").Append(log.Headline()).Append("</summary>\n\n");
                    foreach (RefinePass p in log.Passes)
                    {
                        b.Append("**Rishikimi ").Append(p.Number).Append(" — ")
                         .Append(Refiner.VersionName(p.Reviewed))
                         .Append(p.Score is int s ? $" · {s}/100" : "")
                         .Append(" · ").Append(p.Outcome).Append("\n\n");
                        if (p.Summary.Length > 0) b.Append(p.Summary).Append("\n\n");
                        foreach (RefineIssue i in p.Issues)
                            b.Append("- [").Append(i.Severity).Append("] ")
                             .Append(i.Problem).Append(" → ").Append(i.Fix).Append('\n');
                        if (p.Issues.Count > 0) b.Append('\n');
                    }
                    b.Append("</details>");
                }
                // Only sources with a Url are listed, and if none have one the whole heading is
                // left out.
                if (m.Sources is { } src && src.Where(s => s.Url != null).ToList() is { Count: > 0 } named)
                {
                    b.Append("\n\n**Burimet**\n");
                    foreach (var s in named)
                        b.Append(s.Index).Append(". [").Append(s.Name).Append("](")
                         .Append(s.Url).Append(") — ").Append(s.Location).Append('\n');
                }
            }
            b.Append("\n\n");
        }
        return b.ToString();
    }

    /// <summary>
    /// Indented output for export, unlike the compact form that Save writes.
    /// </summary>
    public static string ToJson(Conversation c) => JsonSerializer.Serialize(c,
        new JsonSerializerOptions { WriteIndented = true });
}
