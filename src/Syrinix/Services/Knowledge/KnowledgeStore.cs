/*
 * Keeps a local SQLite knowledge base of collections, documents and text chunks, with each chunk
 * indexed three ways: as a plain row, as an FTS5 keyword entry, and as a sqlite-vec embedding. The
 * chunk's row id is used as the FTS rowid and as the vector's chunk_id, so ingestion (AddDocument,
 * SetStatus, AddChunks) and removal (ClearChunks, DeleteDocument) must touch all three tables
 * together, inside one transaction. Search returns only chunk ids (VectorSearch, KeywordSearch);
 * Chunks and Vectors then turn those ids back into text, owning documents and embeddings. One
 * connection is shared by every method and guarded by a single lock object.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Syrinix.Services.Knowledge;

/// <summary>
/// SQLite knowledge base. One connection, serialized access (a lock), vectors kept in a sqlite-vec
/// table, keyword search through FTS5.
/// </summary>
public sealed class KnowledgeStore : IDisposable
{
    /// <summary>
    /// Must equal the length of every vector passed to AddChunks and VectorSearch, since it sizes
    /// the vec0 column; the table is created only if missing, so changing this does not resize an
    /// existing database.
    /// </summary>
    public const int Dims = 2560;
    /// <summary>
    /// Written into the meta table on each start-up as the embedding_model entry.
    /// </summary>
    public const string EmbeddingModel = "5090ai_embedding";

    private readonly SqliteConnection _conn;
    /// <summary>
    /// Held by Exec, Scalar and the public query methods; Cmd takes no lock, so code calling Cmd
    /// directly must already hold it.
    /// </summary>
    private readonly object _gate = new();

    public string Dir { get; }
    public string FilesDir { get; }
    public string DbPath { get; }

    public KnowledgeStore()
    {
        Dir = Directory.CreateDirectory(Path.Combine(AppPaths.DataDir, "knowledge")).FullName;
        FilesDir = Directory.CreateDirectory(Path.Combine(Dir, "files")).FullName;
        DbPath = Path.Combine(Dir, "knowledge.db");

        // Pooling is off, so disposing this one connection really closes the database file.
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DbPath,
            Pooling = false
        }.ToString());
        _conn.Open();
        _conn.EnableExtensions(true);
        var extPath = Path.Combine(AppContext.BaseDirectory, "vec0.dll");
        // Loads vec0.dll from the application folder when present, otherwise lets SQLite resolve
        // the bare name "vec0" itself.
        _conn.LoadExtension(File.Exists(extPath) ? extPath : "vec0", null);

        Exec("PRAGMA journal_mode=WAL;");
        Exec($"""
            CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS collections (
                id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, created TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS documents (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                collection_id INTEGER NOT NULL REFERENCES collections(id) ON DELETE CASCADE,
                name TEXT NOT NULL, kind TEXT NOT NULL, size INTEGER NOT NULL,
                stored_path TEXT NOT NULL, source_path TEXT, added TEXT NOT NULL,
                status TEXT NOT NULL, error TEXT, n_chunks INTEGER NOT NULL DEFAULT 0,
                pages INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS chunks (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                doc_id INTEGER NOT NULL REFERENCES documents(id) ON DELETE CASCADE,
                ord INTEGER NOT NULL, location TEXT NOT NULL, heading TEXT NOT NULL,
                text TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS idx_chunks_doc ON chunks(doc_id);
            CREATE VIRTUAL TABLE IF NOT EXISTS fts USING fts5(
                content, heading, source,
                tokenize='unicode61 remove_diacritics 2', prefix='2 3');
            CREATE VIRTUAL TABLE IF NOT EXISTS vec_chunks USING vec0(
                chunk_id INTEGER PRIMARY KEY, embedding float[{Dims}] distance_metric=cosine,
                collection_id INTEGER);
            """);

        // Seeds a "General" collection only when none exist, so a new database always has
        // somewhere to put documents.
        if (Scalar("SELECT COUNT(*) FROM collections;") is long count && count == 0L)
            Exec("INSERT INTO collections(name, created) VALUES('General', @c);", ("@c", Now()));
        Exec("INSERT OR REPLACE INTO meta(key, value) VALUES('embedding_model', @q);", ("@q", EmbeddingModel));
        // Documents still marked "embedding" at start-up were interrupted mid-ingestion; they are
        // removed together with their chunks and stored files.
        foreach (var doc in Documents(status: "embedding")) DeleteDocument(doc.Id);
    }

    private static string Now() => DateTime.UtcNow.ToString("o");
    private void Exec(string sql, params (string Name, object? Value)[]? args)
    { lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); } }
    private object? Scalar(string sql, params (string Name, object? Value)[]? args)
    { lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteScalar(); } }
    private SqliteCommand Cmd(string sql, (string Name, object? Value)[]? args)
    {
        var c = _conn.CreateCommand();
        c.CommandText = sql;
        if (args is not null) foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    // ---- collections ---------------------------------------------------------

    public List<Collection> Collections()
    {
        lock (_gate)
        {
            // The per-collection count includes only documents whose status is 'ready'.
            using var c = Cmd("SELECT c.id, c.name, (SELECT COUNT(*) FROM documents d WHERE d.collection_id=c.id AND d.status='ready') " +
                              "FROM collections c ORDER BY c.name;", null);
            using var r = c.ExecuteReader();
            var list = new List<Collection>();
            while (r.Read()) list.Add(new Collection(r.GetInt64(0), r.GetString(1), r.GetInt32(2)));
            return list;
        }
    }

    /// <summary>
    /// The no-op ON CONFLICT update makes RETURNING yield the existing id for a duplicate name, so
    /// adding "Work " after "Work" returns the first id instead of failing.
    /// </summary>
    public long AddCollection(string name) => (long)Scalar(
        "INSERT INTO collections(name, created) VALUES(@n, @c) ON CONFLICT(name) DO UPDATE SET name=name RETURNING id;",
        ("@n", name.Trim()), ("@c", Now()))!;

    /// <summary>
    /// Names are UNIQUE, so renaming to a name another collection already has fails with a
    /// SqliteException.
    /// </summary>
    public void RenameCollection(long id, string name) => Exec(
        "UPDATE collections SET name=@n WHERE id=@id;", ("@n", name.Trim()), ("@id", id));

    public void DeleteCollection(long id)
    {
        // Documents are removed one by one rather than by cascade, because the fts and vec_chunks
        // tables have no foreign keys and their rows, like the stored files, must be cleared
        // explicitly.
        foreach (var doc in Documents(id)) DeleteDocument(doc.Id);   // removes their vectors too
        Exec("DELETE FROM collections WHERE id=@id;", ("@id", id));
    }

    // ---- documents -----------------------------------------------------------

    public KDocument AddDocument(long collectionId, string name, string kind, long size,
                                 string storedPath, string? sourcePath)
    {
        lock (_gate)
        {
            // New documents start as 'pending' with n_chunks and pages at their defaults of 0.
            using var c = Cmd("""
                INSERT INTO documents(collection_id, name, kind, size, stored_path, source_path, added, status)
                VALUES(@c, @n, @k, @s, @p, @sp, @a, 'pending') RETURNING id;
                """, [("@c", collectionId), ("@n", name), ("@k", kind), ("@s", size),
                      ("@p", storedPath), ("@sp", sourcePath), ("@a", Now())]);
            var id = (long)c.ExecuteScalar()!;
            // Added is local time here, matching what Documents returns after converting the
            // stored UTC text.
            return new KDocument { Id = id, CollectionId = collectionId, Name = name, Kind = kind, Size = size,
                StoredPath = storedPath, SourcePath = sourcePath, Added = DateTime.Now };
        }
    }

    public List<KDocument> Documents(long? collectionId = null, string? status = null)
    {
        lock (_gate)
        {
            // Passing null for either filter makes its "@x IS NULL" test true and disables it.
            // Timestamps are stored as round-trip UTC strings of one fixed format, so ordering by
            // the text also orders by time.
            using var c = Cmd("""
                SELECT id, collection_id, name, kind, size, stored_path, source_path, added, status, error,
                       n_chunks, pages FROM documents
                WHERE (@c IS NULL OR collection_id=@c) AND (@s IS NULL OR status=@s) ORDER BY added;
                """, [("@c", collectionId), ("@s", status)]);
            using var r = c.ExecuteReader();
            var list = new List<KDocument>();
            while (r.Read()) list.Add(new KDocument
            {
                Id = r.GetInt64(0), CollectionId = r.GetInt64(1), Name = r.GetString(2), Kind = r.GetString(3),
                Size = r.GetInt64(4), StoredPath = r.GetString(5),
                SourcePath = r.IsDBNull(6) ? null : r.GetString(6), Added = DateTime.Parse(r.GetString(7)).ToLocalTime(),
                Status = r.GetString(8), Error = r.IsDBNull(9) ? null : r.GetString(9),
                Chunks = r.GetInt32(10), Pages = r.GetInt32(11)
            });
            return list;
        }
    }

    /// <summary>
    /// Loads every document and filters in memory, so each call reads the whole documents table.
    /// </summary>
    public KDocument? Document(long id) => Documents().FirstOrDefault(d => d.Id == id);

    /// <summary>
    /// Treats a file as already present when a document with the same name and byte size exists in
    /// that collection, whatever its status.
    /// </summary>
    public bool HasFile(long collectionId, string name, long size)
        => Scalar("SELECT COUNT(*) FROM documents WHERE collection_id=@c AND name=@n AND size=@s;",
           ("@c", collectionId), ("@n", name), ("@s", size)) is long n && n > 0;

    /// <summary>
    /// The error is always overwritten, so a call without one clears an earlier error; pages keeps
    /// its old value when null is passed, through COALESCE.
    /// </summary>
    public void SetStatus(long id, string status, string? error = null, int? pages = null)
        => Exec("UPDATE documents SET status=@s, error=@e, pages=COALESCE(@p, pages) WHERE id=@id;",
                ("@s", status), ("@e", error), ("@p", pages), ("@id", id));

    /// <summary>Drops a document's chunks (text + vectors + keywords) — used when re-ingesting with a
    /// new chunker, so the vector/keyword/chunk indexes can't drift apart.</summary>
    public void ClearChunks(long docId)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // The vector and keyword deletes find their rows through chunks, so they must run
            // before the chunks rows are deleted; reversed, they would match nothing and leave
            // orphans.
            foreach (var sql in new[]
            {
                "DELETE FROM vec_chunks WHERE chunk_id IN (SELECT id FROM chunks WHERE doc_id=@d);",
                "DELETE FROM fts WHERE rowid IN (SELECT id FROM chunks WHERE doc_id=@d);",
                "DELETE FROM chunks WHERE doc_id=@d;",
                "UPDATE documents SET n_chunks=0 WHERE id=@d;",
            })
            { using var c = Cmd(sql, [("@d", docId)]); c.Transaction = tx; c.ExecuteNonQuery(); }
            tx.Commit();
        }
    }

    public void DeleteDocument(long id)
    {
        // The document is read before its row is deleted, because afterwards its stored path would
        // be lost.
        var doc = Document(id);
        ClearChunks(id);
        Exec("DELETE FROM documents WHERE id=@id;", ("@id", id));
        // Only files under FilesDir, the store's own copies, are deleted; a path elsewhere is left
        // alone, and failures to delete are ignored.
        if (doc is not null && doc.StoredPath.StartsWith(FilesDir, StringComparison.OrdinalIgnoreCase))
            try { File.Delete(doc.StoredPath); } catch { }
    }

    // ---- chunks --------------------------------------------------------------

    public void AddChunks(KDocument doc, int firstOrd, IReadOnlyList<ChunkInput> chunks, IReadOnlyList<float[]> vectors)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            using var ins = Cmd("""
                INSERT INTO chunks(doc_id, ord, location, heading, text) VALUES(@d, @o, @l, @h, @t) RETURNING id;
                """, null);
            using var fts = Cmd("INSERT INTO fts(rowid, content, heading, source) VALUES(@id, @t, @h, @s);", null);
            using var vec = Cmd("""
                INSERT INTO vec_chunks(chunk_id, embedding, collection_id) VALUES(@id, @v, @c);
                """, null);
            foreach (var q in new[] { ins, fts, vec }) q.Transaction = tx;
            // chunks and vectors are parallel lists: vectors[i] is the embedding of chunks[i], and
            // vectors needs at least as many entries as chunks. A chunk's ord is firstOrd + i, so
            // a batch of 16 starting at 32 gets ords 32 to 47.
            for (int i = 0; i < chunks.Count; i++)
            {
                var ch = chunks[i];
                ins.Parameters.Clear();
                ins.Parameters.AddWithValue("@d", doc.Id);
                ins.Parameters.AddWithValue("@o", firstOrd + i);
                ins.Parameters.AddWithValue("@l", ch.Location);
                ins.Parameters.AddWithValue("@h", ch.Heading);
                ins.Parameters.AddWithValue("@t", ch.Text);
                // This generated id becomes the fts rowid and the vec_chunks chunk_id below,
                // linking the three indexes.
                var id = (long)ins.ExecuteScalar()!;

                fts.Parameters.Clear();
                fts.Parameters.AddWithValue("@id", id);
                fts.Parameters.AddWithValue("@t", ch.Text);
                fts.Parameters.AddWithValue("@h", ch.Heading);
                // The document name without its extension is indexed as the source column, so
                // keyword queries can also match a file's name.
                fts.Parameters.AddWithValue("@s", Path.GetFileNameWithoutExtension(doc.Name));
                fts.ExecuteNonQuery();

                vec.Parameters.Clear();
                vec.Parameters.AddWithValue("@id", id);
                vec.Parameters.AddWithValue("@v", Blob(vectors[i]));
                // The collection id is copied onto each vector so VectorSearch can filter without
                // joining.
                vec.Parameters.AddWithValue("@c", doc.CollectionId);
                vec.ExecuteNonQuery();
            }
            // Chunks are added in batches from firstOrd on, so the count is all of them so far.
            using (var up = Cmd("UPDATE documents SET n_chunks = @n WHERE id=@d;",
                	[("@n", firstOrd + chunks.Count), ("@d", doc.Id)])) { up.Transaction = tx; up.ExecuteNonQuery(); }
            // Commits the whole batch at once; if any insert throws, the disposed transaction is
            // rolled back and none of the batch's chunks remain.
            tx.Commit();
        }
    }

    /// <summary>
    /// Copies the floats' raw memory, 4 bytes each in machine byte order; a 2560-value vector
    /// becomes 10240 bytes.
    /// </summary>
    private static byte[] Blob(float[] v)
    {
        var b = new byte[v.Length * 4];
        Buffer.BlockCopy(v, 0, b, 0, b.Length);
        return b;
    }

    private static float[] FromBlob(byte[] b)
    {
        // A length that is not a multiple of 4 loses its trailing bytes.
        var v = new float[b.Length / 4];
        Buffer.BlockCopy(b, 0, v, 0, b.Length);
        return v;
    }

    /// <summary>
    /// The nearest chunks to the query vector as (<c>chunk_id</c>, cosine distance), optionally limited
    /// to one collection.
    /// </summary>
    public List<(long id, double)> VectorSearch(float[] query, int k, long? collectionId)
    {
        lock (_gate)
        {
            // The @c parameter is supplied in both forms but only used by the filtered one.
            // Distance is computed for each candidate row and sorted ascending, so the closest
            // chunks come first; cosine distance runs from 0 for the same direction to 2 for
            // opposite ones.
            using var c = Cmd(collectionId is null ? """
                SELECT chunk_id, vec_distance_cosine(embedding, @q) AS d FROM vec_chunks
                ORDER BY d LIMIT @k;
                """ : """
                SELECT chunk_id, vec_distance_cosine(embedding, @q) AS d FROM vec_chunks
                WHERE collection_id=@c
                ORDER BY d LIMIT @k;
                """, [("@q", Blob(query)), ("@k", k), ("@c", collectionId)]);
            using var r = c.ExecuteReader();
            var list = new List<(long, double)>();
            while (r.Read()) list.Add((r.GetInt64(0), r.GetDouble(1)));
            return list;
        }
    }

    /// <summary>Full-text search; FTS5 syntax from a free-text query.</summary>
    public List<long> KeywordSearch(string query, int k, long? collectionId)
    {
        // FTS5 chokes on punctuation, and a phrase of quoted terms is kinder. Quote each word.
        var words = Regex.Matches(query.ToLowerInvariant(), @"[\p{L}\p{N}][\p{L}\p{N}_\-]*")
            .Select(m => m.Value).Where(w => !StopWords.Contains(w)).Distinct().Take(24).ToList();
        // A query with no usable words returns nothing rather than sending an empty MATCH.
        if (words.Count == 0) return [];
        var fts = string.Join(" OR ", words.Select(w => "\"" + w + "\""));
        lock (_gate)
        {
            // bm25 scores lower for better matches, hence ascending order. fts has no collection
            // column, so the filtered form joins through chunks and documents; under an alias, MATCH
            // and bm25 name the table's hidden column as f.fts (a bare alias is "no such column").
            using var c = Cmd(collectionId is null
                ? "SELECT rowid FROM fts WHERE fts MATCH @q ORDER BY bm25(fts) LIMIT @k;"
                : "SELECT f.rowid FROM fts f JOIN chunks ch ON ch.id = f.rowid JOIN documents d ON d.id = ch.doc_id " +
                  "WHERE f.fts MATCH @q AND d.collection_id=@c ORDER BY bm25(f.fts) LIMIT @k;",
                [("@q", fts), ("@k", k), ("@c", collectionId)]);
            // A query FTS5 still rejects yields an empty result instead of an exception.
            try
            {
                using var r = c.ExecuteReader();
                var list = new List<long>();
                while (r.Read()) list.Add(r.GetInt64(0));
                return list;
            }
            catch (SqliteException) { return []; }
        }
    }

    /// <summary>The embeddings saved for the given chunks.</summary>
    public Dictionary<long, float[]> Vectors(IEnumerable<long> ids)
    {
        // Ids without a stored vector are left out of the map, so callers must not assume every
        // requested id has an entry.
        var map = new Dictionary<long, float[]>();
        lock (_gate)
        {
            using var c = Cmd("SELECT embedding FROM vec_chunks WHERE chunk_id=@id;", null);
            foreach (var id in ids)
            {
                c.Parameters.Clear();
                c.Parameters.AddWithValue("@id", id);
                if (c.ExecuteScalar() is byte[] b) map[id] = FromBlob(b);
            }
        }
        return map;
    }

    /// <summary>
    /// Works in two passes: chunk rows are read under the lock, then each owning document is looked
    /// up once and cached in docs. Chunks whose id is not found, or whose document no longer
    /// exists, are left out of the result.
    /// </summary>
    public Dictionary<long, (ChunkRow Row, KDocument? Doc)> Chunks(IEnumerable<long> ids)
    {
        var docs = new Dictionary<long, KDocument>();
        var chunks = new Dictionary<long, (ChunkRow, KDocument?)>();
        lock (_gate)
        {
            using var c = Cmd("SELECT id, doc_id, location, heading, text FROM chunks WHERE id=@id;", null);
            foreach (var id in ids)
            {
                c.Parameters.Clear();
                c.Parameters.AddWithValue("@id", id);
                using var r = c.ExecuteReader();
                if (!r.Read()) continue;
                var row = new ChunkRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4));
                chunks[id] = (row, null);
            }
        }
        // Keys are copied first because entries are replaced or removed inside the loop.
        foreach (var id in chunks.Keys.ToList())
        {
            var (row, _) = chunks[id];
            if (!docs.TryGetValue(row.DocId, out var d))
                if (Document(row.DocId) is { } found) docs[row.DocId] = d = found;
            if (d is not null) chunks[id] = (row, d); else chunks.Remove(id);
        }
        return chunks;
    }

    /// <summary>Chunk and document counts plus the database's size on disk.</summary>
    public (int Docs, int Chunks, long DiskBytes) Stats()
    {
        // Documents are counted only when ready, but chunks are counted for every document,
        // including ones still being ingested.
        var d = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM documents WHERE status='ready';"));
        var ch = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM chunks;"));
        long disk = 0;
        // The database file and its WAL file are summed; a missing file adds nothing.
        foreach (var p in new[] { DbPath, DbPath + "-wal" })
            if (File.Exists(p)) disk += new FileInfo(p).Length;
        return (d, ch, disk);
    }

    /// <summary>
    /// Taking the lock lets a command already running finish before the connection is closed.
    /// </summary>
    public void Dispose() { lock (_gate) _conn.Dispose(); }

    /// <summary>
    /// Compared ordinally against words that KeywordSearch has already lowercased, so entries must
    /// stay lowercase.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "are", "but", "not", "you", "all", "any", "can",
        "had", "her", "was", "one", "our", "out", "has", "him", "his", "how",
        "its", "may", "new", "now", "old", "see", "two", "who", "did", "get",
        "let", "say", "she", "too", "use", "that", "with", "have", "this", "will",
        "your", "from", "they", "what", "when", "which", "there", "their", "about", "would",
        "into"
    };
}
