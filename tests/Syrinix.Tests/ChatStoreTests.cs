using System.Text.Json;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>ChatStore as App.OnStartup builds it, on the test data folder.</summary>
public class ChatStoreTests
{
    /// <summary>An image file in the image store, as ImageStore.Save leaves one (its decoding is WPF's).</summary>
    static ImageAttachment StoredImage(string name)
    {
        // A random name, so images from different tests never collide in the shared
        // ImageStore.Dir.
        var id = Guid.NewGuid().ToString("N")[..20] + ".png";
        File.WriteAllBytes(Path.Combine(ImageStore.Dir, id), [0x89, 0x50, 0x4E, 0x47]);
        return new ImageAttachment { Id = id, Name = name, Size = 4 };
    }

    static Conversation Chat(string question, string answer, params ImageAttachment[] images) => new()
    {
        Title = question,
        Messages =
        [
            new ChatMessage { Role = UiText.Io(), Content = question, Images = images.ToList() },
            new ChatMessage { Role = UiText.JJ(), Content = answer },
        ],
    };

    static string ChatFile(Conversation c) => Path.Combine(AppPaths.ChatsDir, c.Id + ".json");

    [Fact]
    public void DeletingAChatRemovesItsFileAndTheImagesNoOtherChatUses()
    {
        // Both chats refer to the shared image, so removing one chat must keep it.
        var shared = StoredImage("shared.png");
        var own = StoredImage("own.png");
        var store = new ChatStore();
        var deleted = Chat("What is on these?", "Two pictures.", shared, own);
        var kept = Chat("And this one?", "One picture.", shared);
        store.Add(deleted);
        store.Add(kept);
        store.Save(deleted);
        store.Save(kept);
        Assert.True(File.Exists(ChatFile(deleted)));

        store.Remove(deleted);

        Assert.False(File.Exists(ChatFile(deleted)));
        Assert.False(ImageStore.Exists(own));
        Assert.True(ImageStore.Exists(shared));
        // A new ChatStore reads the files from disk, so this checks what was saved, not what is
        // held in memory.
        var reloaded = new ChatStore().Conversations;
        Assert.DoesNotContain(reloaded, c => c.Id == deleted.Id);
        Assert.Equal("And this one?", Assert.Single(reloaded, c => c.Id == kept.Id).Messages[0].Content);
    }

    [Fact]
    public void ExportToMarkdownAndJsonContainsTheTurns()
    {
        var chat = Chat("What is 12*7?", "12*7 = 84.");
        chat.Messages[1].Sources =
        [
            new SourceRef { Index = 1, Name = "Times tables", Url = "http://127.0.0.1/tables", Location = "127.0.0.1" },
            new SourceRef { Index = 2, Name = "notes.md", Location = "p. 1" },
        ];

        var markdown = ChatStore.ToMarkdown(chat);
        var json = ChatStore.ToJson(chat);

        // The title comes first, as a level-one heading.
        Assert.StartsWith("# What is 12*7?\n", markdown);
        // The title, then the question's turn.
        Assert.Equal(2, markdown.Split("What is 12*7?").Length - 1);
        Assert.Contains("12*7 = 84.", markdown);
        // Only the source with an address is listed.
        Assert.Contains("1. [Times tables](http://127.0.0.1/tables) — 127.0.0.1", markdown);
        Assert.DoesNotContain("notes.md", markdown);
        var back = JsonSerializer.Deserialize<Conversation>(json)!;
        Assert.Equal(chat.Id, back.Id);
        Assert.Equal(["What is 12*7?", "12*7 = 84."], back.Messages.Select(m => m.Content));
        Assert.Equal([UiText.Io(), UiText.JJ()], back.Messages.Select(m => m.Role));
        Assert.Equal("Times tables", back.Messages[1].Sources[0].Name);
    }
}
