namespace Syrinix.Services.Knowledge;

public sealed partial class KnowledgeService
{
    /// <summary>Chunks sent to the engine in one embeddings request.</summary>
    private const int EmbedBatch = 16;

    /// <summary>Parses, chunks and embeds one pending document into the store. It ends ready (with the
    /// parser's note and page count), failed (with the error), or pending again when the engine went
    /// away or the service is closing, so the worker picks it up later.</summary>
    private async Task IndexAsync(KDocument doc)
    {
        var ct = cts.Token;
        var store = Store!;
        try
        {
            store.SetStatus(doc.Id, DocStatus.Indexing);
            Progress(doc.Id, "Reading", 0, 0);

            var parsed = await DocumentParser.ParseAsync(doc.StoredPath, ct);
            var chunks = Chunker.Split(parsed.Sections);
            // A re-run starts clean, so the vector, keyword and chunk rows cannot be left twice.
            store.ClearChunks(doc.Id);
            Progress(doc.Id, "Embedding", 0, chunks.Count);

            for (var first = 0; first < chunks.Count; first += EmbedBatch)
            {
                var batch = chunks.GetRange(first, Math.Min(EmbedBatch, chunks.Count - first));
                var vectors = await engineClient.EmbedAsync(batch.Select(c => c.Text).ToList(), query: false, ct);
                if (vectors.Any(v => v?.Length != KnowledgeStore.Dims))
                    throw new InvalidDataException($"The embedding model did not return {KnowledgeStore.Dims} values for every passage.");
                store.AddChunks(doc, first, batch, vectors);
                // Deleted while it was being embedded: drop what was written and stop.
                if (store.Document(doc.Id) is null) { store.ClearChunks(doc.Id); return; }
                Progress(doc.Id, "Embedding", first + batch.Count, chunks.Count);
            }

            var note = parsed.Note ?? (chunks.Count == 0 ? "No readable text found" : null);
            store.SetStatus(doc.Id, DocStatus.Ready, note, parsed.Pages);
        }
        catch (Exception e) when (ct.IsCancellationRequested || e is HttpRequestException && !engineHost.IsReady)
        {
            Try(() => { store.ClearChunks(doc.Id); store.SetStatus(doc.Id, DocStatus.Pending); });
        }
        catch (Exception e)
        {
            Try(() => { store.ClearChunks(doc.Id); store.SetStatus(doc.Id, DocStatus.Failed, e.Message); });
        }
        finally
        {
            Progress(null, "", 0, 0);
        }
    }

    private void Progress(long? doc, string phase, int done, int total)
    {
        (IndexingDoc, IndexingPhase, IndexingDone, IndexingTotal) = (doc, phase, done, total);
        Changed?.Invoke();
    }

    /// <summary>For the store writes after a failure: the store may be closing with the service.</summary>
    private static void Try(Action write) { try { write(); } catch { } }
}
