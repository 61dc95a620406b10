using System.Text;
using System.Text.Json.Nodes;
using Copilot;
using Syrinix.Services.Code;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>Code tasks: snapshots and their diffs, static previews, and the terminal's output buffer.</summary>
public class CodeTests : IDisposable
{
    readonly string project = Path.Combine(TestData.Root, "project-" + Guid.NewGuid().ToString("N")[..8]);

    public CodeTests() => Directory.CreateDirectory(project);

    public void Dispose()
    {
        try { Directory.Delete(project, true); } catch { }
    }

    void Put(string name, string text) => File.WriteAllText(Path.Combine(project, name), text);

    [Fact]
    public void ASnapshotPairListsNewChangedDeletedAndBinaryFilesAndRestoreGoesBack()
    {
        Put("keep.txt", "same\n");
        Put("change.txt", "one\ntwo\nthree\n");
        Put("gone.txt", "a\nb\n");
        // The zero bytes are here so the file is compared as binary, with no line counts.
        File.WriteAllBytes(Path.Combine(project, "image.bin"), [1, 0, 2, 0]);
        // Everything under node_modules is left out of the snapshot.
        Directory.CreateDirectory(Path.Combine(project, "node_modules"));
        Put("node_modules/lib.js", "ignored");
        var before = Snapshots.Take(project, null);

        Put("change.txt", "one\nTWO\nthree\nfour\n");
        File.Delete(Path.Combine(project, "gone.txt"));
        Put("new.txt", "x\ny\nz\n");
        File.WriteAllBytes(Path.Combine(project, "image.bin"), [1, 0, 3, 0, 4]);
        var file = Path.Combine(TestData.Root, "snapshot-test.json");
        // The second snapshot goes through Save and Read, so the comparison runs on one read back
        // from disk.
        Snapshots.Save(Snapshots.Take(project, before), file);
        var after = Snapshots.Read(file)!;

        Assert.DoesNotContain("node_modules/lib.js", after.Files.Keys);
        var changes = Snapshots.Compare(before, after);
        // Sorted by path. keep.txt is unchanged and is not listed.
        Assert.Equal(["change.txt", "gone.txt", "image.bin", "new.txt"], changes.Select(c => c.Path));
        // TWO and four come in and two goes out, so 2 added and 1 removed.
        Assert.Equal(new FileChange("change.txt", "修改", 2, 1, false, false), changes[0]);
        Assert.Equal(new FileChange("gone.txt", "删除", 0, 2, false, false), changes[1]);
        Assert.Equal(new FileChange("image.bin", "修改", 0, 0, true, false), changes[2]);
        Assert.Equal(new FileChange("new.txt", "新建", 3, 0, false, false), changes[3]);
        Assert.Equal(("one\nTWO\nthree\nfour\n", false, false), Snapshots.Content(after, "change.txt"));
        // A binary file gives null text with its binary flag set.
        Assert.Equal((null, true, false), Snapshots.Content(before, "image.bin"));
        // A path missing from the snapshot gives empty text, not null.
        Assert.Equal(("", false, false), Snapshots.Content(before, "new.txt"));

        // Four files are touched: new.txt is deleted, gone.txt comes back, and change.txt and
        // image.bin are rewritten.
        var (done, skipped) = Snapshots.Restore(before, Snapshots.Take(project, after));

        Assert.Equal(4, done);
        Assert.Empty(skipped);
        Assert.False(File.Exists(Path.Combine(project, "new.txt")));
        Assert.Equal("a\nb\n", File.ReadAllText(Path.Combine(project, "gone.txt")));
        Assert.Equal("one\ntwo\nthree\n", File.ReadAllText(Path.Combine(project, "change.txt")));
        Assert.Equal([1, 0, 2, 0], File.ReadAllBytes(Path.Combine(project, "image.bin")));
        // After the restore, nothing differs from the first snapshot.
        Assert.Empty(Snapshots.Compare(before, Snapshots.Take(project, null)));
    }

    [Fact]
    public void LineHunksGiveTheirRangesWithContextAndJoinNearChanges()
    {
        var old = string.Concat(Enumerable.Range(1, 20).Select(i => $"l{i}\n"));
        // Changes l2, drops l14 and appends x after l20.
        var now = old.Replace("l2\n", "L2\n").Replace("l14\n", "") + "x\n";

        var hunks = LineDiff.Hunks(old, now, 3);

        Assert.Equal(2, hunks.Count);
        Assert.Equal((1, 5, 1, 5), (hunks[0].OldStart, hunks[0].OldCount, hunks[0].NewStart, hunks[0].NewCount));
        Assert.Equal([" l1", "-l2", "+L2", " l3", " l4", " l5"], hunks[0].Lines);
        // The removed l14 and the added last line are six lines apart, twice the context, so they share a hunk.
        Assert.Equal((11, 10, 11, 10), (hunks[1].OldStart, hunks[1].OldCount, hunks[1].NewStart, hunks[1].NewCount));
        Assert.Equal(["-l14", "+x"], hunks[1].Lines.Where(l => l[0] != ' '));
        // Two lines in (L2, x) and two out (l2, l14).
        Assert.Equal((2, 2), LineDiff.Count(old, now));

        var created = Assert.Single(LineDiff.Hunks("", "a\r\nb\r\n", 3));
        Assert.Equal((0, 0, 1, 2), (created.OldStart, created.OldCount, created.NewStart, created.NewCount));
        Assert.Equal(["+a", "+b"], created.Lines);
        // Identical texts give no hunks.
        Assert.Empty(LineDiff.Hunks(old, old, 3));
    }

    [Fact]
    public async Task AStaticPreviewServesTheIndexAndFilesAndAMissingFileIsNotFound()
    {
        // The site's folder is the one ProjectInspector finds the index page in.
        var site = Path.Combine(project, UiText.Bp());
        Directory.CreateDirectory(site);
        File.WriteAllText(Path.Combine(site, UiText.ash()), "<h1>home</h1>");
        File.WriteAllText(Path.Combine(site, "style.css"), "h1{}");
        using var previews = new DevServerHost();
        var session = previews.StartSession(project, "", null);
        Task<JsonObject> Get(string path) => previews.ProxyRequestAsync(session.Id, "GET", path, null, null, CancellationToken.None);
        // The body comes back as base64 and is decoded as UTF-8.
        static (int, string) Read(JsonObject r) => ((int)r[UiText.UD()]!, Encoding.UTF8.GetString(Convert.FromBase64String((string)r[UiText.xa()]!)));

        Assert.Equal(UiText.BL(), session.State);
        var (status, body) = Read(await Get("/"));
        Assert.Equal(200, status);
        Assert.Contains("<h1>home</h1>", body);
        var css = await Get("/style.css");
        Assert.Equal((200, "h1{}"), Read(css));
        // Only the start is checked, since a charset may follow the type.
        Assert.StartsWith("text/css", (string?)css[UiText.aqv()]![UiText.asR()]);
        // A missing file is a 404, not the index page.
        Assert.Equal(404, Read(await Get("/missing.css")).Item1);
    }

    [Fact]
    public void ATerminalKeepsItsOutputAndHandsPendingTextOnce()
    {
        var session = new TerminalSession { Id = 1, Kind = SessionKind.Shell, Title = "shell", Folder = project };
        var seen = new List<string>();
        session.AddDataReceived((_, text) => seen.Add(text));

        // Each write goes to the handlers as its own chunk and is added to the pending text.
        session.Write("hello ");
        session.Write("world");

        Assert.Equal("hello world", session.TakePending());
        // Once the pending text is taken, the next call gives null, not an empty string.
        Assert.Null(session.TakePending());
        Assert.Equal(["hello ", "world"], seen);
        // Gives the last 5 characters of the kept output.
        Assert.Equal("world", session.ReadTail(5));

        session.Write("!");
        Assert.Equal("hello world!", session.Snapshot());
        // The snapshot already holds the text, so it is not pending any more.
        Assert.Null(session.TakePending());

        session.Resize(100, 40);
        Assert.Equal((100, 40), (session.Cols, session.Rows));
    }
}
