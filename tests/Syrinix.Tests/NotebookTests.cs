using Syrinix.Services.Anywhere;

namespace Syrinix.Tests;

/// <summary>The companion's notebook (TimelineStore) on a SQLite file in the test data folder.</summary>
public class NotebookTests : IDisposable
{
    /// <summary>
    /// A file name unique to each test instance.
    /// </summary>
    readonly string path = Path.Combine(TestData.Root, "notebook-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose()
    {
        // SQLite's -wal and -shm side files are removed along with the database.
        foreach (var f in new[] { path, path + "-wal", path + "-shm" }) try { File.Delete(f); } catch { }
    }

    [Fact]
    public void EventsAndTasksOutliveTheStoreAndASimilarMomentIsFoundByItsEmbedding()
    {
        var now = DateTime.Now;
        long mail, docs;
        // The store is closed before it is reopened, so everything read back comes from the file.
        using (var store = new TimelineStore(path))
        {
            mail = store.AddMoment(now.AddMinutes(-50), now.AddMinutes(-45), "mail", "Mail", "Inbox", "", "reading mail", "hello", [1f, 0f, 0f]);
            docs = store.AddMoment(now.AddMinutes(-40), now.AddMinutes(-30), "docs", "Docs", "Report", "", "", "draft", [0f, 1f, 0.1f]);
            // This moment has no embedding, so Similar can only ever find the other two.
            store.AddMoment(now.AddMinutes(-29), now.AddMinutes(-28), "mail", "Mail", "Inbox", "", "", "", null);
            store.AddEvent(mail, "mail", Assets.UiText.anB(), "reply", "Answer Ann", null);
            store.AddEvent(mail, "mail", Assets.UiText.aVm(), "reply", "Answer Bob", null);
            store.AddEvent(mail, "mail", Assets.UiText.anB(), "reply", "Answer Cy", "sent");
            store.AddTask(now.AddDays(1), "Send the report", "Mail");
            store.AddTask(null, "Call back", "Phone");
        }

        using var reopened = new TimelineStore(path);
        var tasks = reopened.Tasks();
        Assert.Equal(["Send the report", "Call back"], tasks.Select(t => t.Text));
        Assert.Equal(3, reopened.RecentEvents(now.AddHours(-1), 10).Count());
        // For "reply": 2 U.anB() events, 1 U.aVm() event, 3 in all.
        Assert.Equal((2, 1, 3), reopened.KindStats("mail")["reply"]);
        // Mail was followed once by Docs; the last Mail moment has nothing after it.
        Assert.Equal([("Docs", 1)], reopened.NextApps("mail", 3));

        // The query [0, 0.9, 0] against [0, 1, 0.1] has cosine 0.9 / (0.9·√1.01) ≈ 0.995; against
        // [1, 0, 0] it is 0.
        var (moment, score) = Assert.Single(reopened.Similar([0f, 0.9f, 0f], 1, now));
        Assert.Equal(docs, moment.Id);
        Assert.True(score > 0.99);
        Assert.Equal("Mail", reopened.Next(moment)!.App);
        // Both Mail moments have the title Inbox.
        Assert.Equal(2, reopened.SimilarByTitle("mail", "Inbox", 4, now).Count);

        reopened.SetTaskDone(tasks[0].Id, true);
        Assert.Equal(["Call back"], reopened.Tasks(false).Select(t => t.Text));
        Assert.True(reopened.Tasks().Single(t => t.Text == "Send the report").Done);

        var (heard, seen, bytes, last) = reopened.Stats();
        Assert.Equal((3L, 3L), (heard, seen));
        Assert.True(bytes > 0);
        // Last is the end of the latest moment, −28 min, not its start.
        Assert.Equal(now.AddMinutes(-28), last);
    }

    [Fact]
    public void ForgettingDropsWhatIsOlderThanTheDaysAndZeroDropsEverything()
    {
        using var store = new TimelineStore(path);
        var now = DateTime.Now;
        store.AddMoment(now.AddDays(-10), now.AddDays(-10), "old", "Old", "", "", "", "", null);
        store.AddMoment(now.AddHours(-1), now, "new", "New", "", "", "", "", null);
        var done = store.AddTask(null, "done already", "x");
        store.SetTaskDone(done, true);
        store.AddTask(null, "still open", "x");

        // The 10-day-old moment goes; the two tasks were added now, so both stay whatever their
        // state.
        store.Forget(7);
        Assert.Equal(["New"], store.Recent(10).Select(m => m.App));
        Assert.Equal(2, store.Tasks().Count);

        // Zero days drops every moment and task, open ones included.
        store.Forget(0);
        Assert.Empty(store.Recent(10));
        Assert.Empty(store.Tasks());
        Assert.Equal(0L, store.Stats().heard);
    }
}
