/*
 * Keeps a local SQLite record of app-visit moments, the activity events logged during them, and
 * user tasks, and answers timeline, similarity and statistics queries over them. Every public
 * method goes through Exec, Scalar or Query, which build a parameterized command with Cmd and run
 * it under one lock on one open connection. Times are stored as DateTime ticks in INTEGER columns
 * and turned back into DateTime on read. Moment embeddings are stored as raw float bytes and are
 * scored in memory by Similar rather than in SQL.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace Syrinix.Services.Anywhere;

/// <summary>
/// Anywhere 시간 사이트맵 레코드.
///   • Moment        — 앱 방문 구간(프로세스·앱·제목·URL·상황·텍스트).
///   • ActivityEvent — Moment 에 속한 활동 이벤트(종류·태그·라벨·상세).
///   • CopilotTask   — 내 작업 목록(마감·완료·알림 여부).
/// </summary>
public sealed record Moment(long Id, DateTime Start, DateTime End,
    string Process, string App, string Title, string Url, string Situation, string Text)
{
    /// <summary>타임라인 라벨 — 예: "YouTube" / "YouTube › 강의 영상".</summary>
    public string Label => App + (Title.Length > 0 && !Title.Equals(App, StringComparison.OrdinalIgnoreCase) ? " › " + Title : "");
}

/// <summary>
/// MomentId holds a moments.id value, but the schema has no foreign key, so deleting a moment
/// leaves its events in place. Detail comes back as "" when the stored column is NULL.
/// </summary>
public sealed record ActivityEvent(long Id, DateTime Time, long MomentId, string Process,
    string Kind, string Tag, string Label, string Detail);

/// <summary>
/// Due is null when the task has no date. Done and Notified are read from 0/1 integer columns.
/// </summary>
public sealed record CopilotTask(long Id, DateTime Created, DateTime? Due, string Text,
    string Source, bool Done, bool Notified);

/// <summary>
/// The companion's notebook on SQLite: the moments it saw, the events inside them and the tasks it
/// noted. One connection, serialized access (a lock); times are local clock ticks.
/// </summary>
public sealed class TimelineStore : IDisposable
{
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Guards _conn. Each helper takes it around the whole command, so calls from several threads
    /// run one at a time.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Stats also uses this path to find the database and its -wal file on disk.
    /// </summary>
    public string DbPath { get; }

    public TimelineStore(string path)
    {
        DbPath = path;
        // With pooling off, disposing the connection closes the database file rather than handing
        // it back to a pool.
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _conn.Open();
        // WAL mode writes changes to a side file named path + "-wal". Stats counts that file and
        // Forget truncates it.
        Exec("PRAGMA journal_mode=WAL;");
        // Every statement uses IF NOT EXISTS, so opening an existing database is harmless. Only
        // moments has an embedding column, and MomentColumns leaves it out.
        Exec("""
            CREATE TABLE IF NOT EXISTS moments (
                id INTEGER PRIMARY KEY AUTOINCREMENT, start INTEGER NOT NULL, end INTEGER NOT NULL,
                process TEXT NOT NULL, app TEXT NOT NULL, title TEXT NOT NULL, url TEXT NOT NULL,
                situation TEXT NOT NULL, text TEXT NOT NULL, embedding BLOB);
            CREATE INDEX IF NOT EXISTS idx_moments_start ON moments(start);
            CREATE TABLE IF NOT EXISTS events (
                id INTEGER PRIMARY KEY AUTOINCREMENT, time INTEGER NOT NULL, moment_id INTEGER NOT NULL,
                process TEXT NOT NULL, kind TEXT NOT NULL, tag TEXT NOT NULL, label TEXT NOT NULL, detail TEXT);
            CREATE INDEX IF NOT EXISTS idx_events_time ON events(time);
            CREATE TABLE IF NOT EXISTS tasks (
                id INTEGER PRIMARY KEY AUTOINCREMENT, created INTEGER NOT NULL, due INTEGER,
                text TEXT NOT NULL, source TEXT NOT NULL, done INTEGER NOT NULL DEFAULT 0,
                notified INTEGER NOT NULL DEFAULT 0);
            """);
    }

    private void Exec(string sql, params (string Name, object? Value)[]? args)
    { lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); } }
    private object? Scalar(string sql, params (string Name, object? Value)[]? args)
    { lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteScalar(); } }
    /// <summary>
    /// Takes no lock itself. It is only called inside the lock of Exec, Scalar or Query.
    /// </summary>
    private SqliteCommand Cmd(string sql, (string Name, object? Value)[]? args)
    {
        var c = _conn.CreateCommand();
        c.CommandText = sql;
        // A null value becomes DBNull so SQL NULL is bound. For example, a null due date, null
        // detail or null embedding is stored as NULL.
        if (args is not null) foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }
    /// <summary>
    /// Reads every row into a list before the lock is released, so no open reader escapes the lock.
    /// The read delegate runs while the lock is held.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    /// <summary>
    /// The order here fixes the indexes ReadMoment uses, 0 through 8. Similar appends embedding as
    /// index 9, so change these together.
    /// </summary>
    private const string MomentColumns = "id, start, end, process, app, title, url, situation, text";
    private static Moment ReadMoment(SqliteDataReader r) => new(r.GetInt64(0), new DateTime(r.GetInt64(1)), new DateTime(r.GetInt64(2)),
        r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8));
    private const string EventColumns = "id, time, moment_id, process, kind, tag, label, detail";
    /// <summary>
    /// Index 7 is detail, the only nullable event column, so it is checked for NULL before reading.
    /// </summary>
    private static ActivityEvent ReadEvent(SqliteDataReader r) => new(r.GetInt64(0), new DateTime(r.GetInt64(1)), r.GetInt64(2),
        r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.IsDBNull(7) ? "" : r.GetString(7));
    /// <summary>
    /// This method does not use a column-list constant. It relies on the column order written out
    /// in Tasks.
    /// </summary>
    private static CopilotTask ReadTask(SqliteDataReader r) => new(r.GetInt64(0), new DateTime(r.GetInt64(1)),
        r.IsDBNull(2) ? null : new DateTime(r.GetInt64(2)), r.GetString(3), r.GetString(4), r.GetInt64(5) != 0, r.GetInt64(6) != 0);

    // ---- writing -------------------------------------------------------------

    /// <summary>Files a moment; the embedding (if any) is kept for <see cref="Similar"/>.</summary>
    public long AddMoment(DateTime start, DateTime end, string process, string app, string title, string url, string situation, string text, float[]? embedding)
    {
        byte[]? blob = null;
        if (embedding != null)
        {
            // Four bytes per float. For example, 3 floats give a 12-byte blob, copied in the
            // machine's byte order, which Cosine reverses.
            blob = new byte[embedding.Length * 4];
            Buffer.BlockCopy(embedding, 0, blob, 0, blob.Length);
        }
        // RETURNING id makes ExecuteScalar yield the new row's id as a long.
        return (long)Scalar("INSERT INTO moments(start, end, process, app, title, url, situation, text, embedding) " +
            "VALUES(@s, @e, @p, @a, @t, @u, @si, @x, @v) RETURNING id;",
            ("@s", start.Ticks), ("@e", end.Ticks), ("@p", process), ("@a", app), ("@t", title), ("@u", url),
            ("@si", situation), ("@x", text), ("@v", blob))!;
    }

    /// <summary>
    /// The event is stamped with the current local time, not with the moment's own start or end.
    /// </summary>
    public long AddEvent(long momentId, string process, string kind, string tag, string label, string? detail) => (long)Scalar(
        "INSERT INTO events(time, moment_id, process, kind, tag, label, detail) VALUES(@t, @m, @p, @k, @g, @l, @d) RETURNING id;",
        ("@t", DateTime.Now.Ticks), ("@m", momentId), ("@p", process), ("@k", kind), ("@g", tag), ("@l", label), ("@d", detail))!;

    /// <summary>
    /// The created time is the current local time. A null due date is stored as NULL.
    /// </summary>
    public long AddTask(DateTime? due, string text, string source) => (long)Scalar(
        "INSERT INTO tasks(created, due, text, source) VALUES(@c, @d, @x, @s) RETURNING id;",
        ("@c", DateTime.Now.Ticks), ("@d", due?.Ticks), ("@x", text), ("@s", source))!;

    public void SetTaskNotified(long id) => Exec("UPDATE tasks SET notified=1 WHERE id=@id;", ("@id", id));
    public void SetTaskDone(long id, bool done) => Exec("UPDATE tasks SET done=@d WHERE id=@id;", ("@d", done ? 1 : 0), ("@id", id));
    public void DeleteTask(long id) => Exec("DELETE FROM tasks WHERE id=@id;", ("@id", id));

    /// <summary>Drops moments and events older than <paramref name="days"/> days, and finished tasks created before then; 0 or less drops everything.</summary>
    public void Forget(int days)
    {
        // With days <= 0 the cutoff is long.MaxValue, so every stored tick value falls below it.
        // With days = 7, the cutoff is the tick count of now minus seven days.
        long cut = days <= 0 ? long.MaxValue : DateTime.Now.AddDays(-days).Ticks;
        // Events are cut by their own time, independently of their moment. Tasks go only when
        // done, unless @all is 1 because days <= 0.
        Exec("""
            DELETE FROM moments WHERE start < @c;
            DELETE FROM events WHERE time < @c;
            DELETE FROM tasks WHERE created < @c AND (done = 1 OR @all = 1);
            """, ("@c", cut), ("@all", days <= 0 ? 1 : 0));
        // Truncating the checkpoint writes the WAL back into the main file and resets the -wal
        // file to zero bytes.
        Exec("PRAGMA wal_checkpoint(TRUNCATE);");
    }

    // ---- reading -------------------------------------------------------------

    /// <summary>The newest moments first, at most <paramref name="n"/>, started at or after <paramref name="since"/>.</summary>
    public List<Moment> Recent(int n, DateTime? since = null) => Query(
        $"SELECT {MomentColumns} FROM moments WHERE start >= @s ORDER BY start DESC, id DESC LIMIT @n;", ReadMoment,
        ("@s", since?.Ticks ?? 0L), ("@n", n));

    /// <summary>
    /// Returns the newest events first. The list is fully read before it is returned.
    /// </summary>
    public IEnumerable<ActivityEvent> RecentEvents(DateTime since, int n) => Query(
        $"SELECT {EventColumns} FROM events WHERE time >= @s ORDER BY time DESC, id DESC LIMIT @n;", ReadEvent,
        ("@s", since.Ticks), ("@n", n));

    /// <summary>The <paramref name="k"/> moments before <paramref name="before"/> whose embedding is closest (cosine) to <paramref name="v"/>, best first.</summary>
    public List<(Moment, double)> Similar(float[] v, int k, DateTime before)
    {
        // Loads every moment before the cutoff that has an embedding and scores each one in C#, so
        // the work grows with the size of the table.
        var scored = Query($"SELECT {MomentColumns}, embedding FROM moments WHERE start < @b AND embedding IS NOT NULL;",
            r => (Moment: ReadMoment(r), Score: Cosine(v, (byte[])r.GetValue(9))), ("@b", before.Ticks));
        // OrderByDescending is stable, so moments with equal scores keep the order in which SQLite
        // returned them.
        return scored.OrderByDescending(s => s.Score).Take(k).Select(s => (s.Moment, s.Score)).ToList();
    }

    /// <summary>
    /// Compares only the first min(a.Length, b.Length) elements. A zero norm on either side gives
    /// 0, not NaN. For example, a = [1,0] and b = [1,1] give dot 1, na 1, nb 2, so the result is
    /// 1/√2 ≈ 0.707.
    /// </summary>
    private static double Cosine(float[] a, byte[] blob)
    {
        // Integer division drops any trailing bytes that do not make a whole float.
        var b = new float[blob.Length / 4];
        Buffer.BlockCopy(blob, 0, b, 0, b.Length * 4);
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }

    /// <summary>Earlier moments of the same app and window title, newest first, each scored 1.</summary>
    public List<(Moment, double)> SimilarByTitle(string proc, string title, int k, DateTime before) => Query(
        $"SELECT {MomentColumns} FROM moments WHERE process=@p AND title=@t AND start < @b ORDER BY start DESC LIMIT @k;",
        r => (ReadMoment(r), 1.0), ("@p", proc), ("@t", title), ("@b", before.Ticks), ("@k", k));

    /// <summary>The events from the moment's start until <paramref name="within"/> after its end, in time order.</summary>
    public IEnumerable<ActivityEvent> After(Moment moment, TimeSpan within) => Query(
        $"SELECT {EventColumns} FROM events WHERE time >= @s AND time <= @e ORDER BY time, id;", ReadEvent,
        ("@s", moment.Start.Ticks), ("@e", (moment.End + within).Ticks));

    /// <summary>The moment filed right after this one.</summary>
    public Moment? Next(Moment moment) => Query(
        $"SELECT {MomentColumns} FROM moments WHERE start > @s OR (start = @s AND id > @id) ORDER BY start, id LIMIT 1;", ReadMoment,
        ("@s", moment.Start.Ticks), ("@id", moment.Id)).FirstOrDefault();

    /// <summary>Per suggestion kind in this app: how often one was taken, dismissed, and logged at all.</summary>
    public Dictionary<string, (int acc, int dis, int)> KindStats(string proc) => Query(
        "SELECT tag, SUM(kind=@a), SUM(kind=@d), COUNT(*) FROM events WHERE process=@p GROUP BY tag;",
        r => (Tag: r.GetString(0), Acc: r.GetInt32(1), Dis: r.GetInt32(2), All: r.GetInt32(3)),
        ("@a", Assets.UiText.anB()), ("@d", Assets.UiText.aVm()), ("@p", proc))
        .ToDictionary(s => s.Tag, s => (s.Acc, s.Dis, s.All));

    /// <summary>The apps most often opened right after this one, most frequent first.</summary>
    public List<(string App, int Count)> NextApps(string proc, int n) => Query("""
        SELECT nx.app, COUNT(*) AS c FROM moments m
        JOIN moments nx ON nx.id = (SELECT id FROM moments x WHERE x.start > m.start ORDER BY x.start, x.id LIMIT 1)
        WHERE m.process = @p AND nx.process <> @p
        GROUP BY nx.app ORDER BY c DESC, nx.app LIMIT @n;
        """, r => (r.GetString(0), r.GetInt32(1)), ("@p", proc), ("@n", n));

    /// <summary>All tasks, or only the open ones; soonest due first, tasks without a date last.</summary>
    public List<CopilotTask> Tasks(bool all = true) => Query(
        "SELECT id, created, due, text, source, done, notified FROM tasks WHERE @all = 1 OR done = 0 " +
        "ORDER BY due IS NULL, due, created;", ReadTask, ("@all", all ? 1 : 0));

    /// <summary>Events kept, moments kept, bytes on disk, and when the last moment ended.</summary>
    public (long heard, long seen, long bytes, DateTime? last) Stats()
    {
        // COUNT(*) comes back from the provider as a long, and it is never NULL.
        var heard = (long)Scalar("SELECT COUNT(*) FROM events;")!;
        var seen = (long)Scalar("SELECT COUNT(*) FROM moments;")!;
        // On an empty table MAX(end) is NULL. ExecuteScalar then returns DBNull, the pattern
        // fails, and last is null.
        var last = Scalar("SELECT MAX(end) FROM moments;") is long ticks ? new DateTime(ticks) : (DateTime?)null;
        long bytes = 0;
        // The main file plus its WAL side file. A missing file adds 0.
        foreach (var f in new[] { DbPath, DbPath + "-wal" })
            if (File.Exists(f)) bytes += new FileInfo(f).Length;
        return (heard, seen, bytes, last);
    }

    public void Dispose()
    {
        // Taking the lock makes disposal wait for any command still running on the connection.
        lock (_gate) _conn.Dispose();
    }
}
