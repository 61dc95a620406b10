using System.IO.Compression;
using SkiaSharp;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Syrinix.Tests;

/// <summary>The knowledge base as App.OnStartup joins it: KnowledgeService over EngineHost (the engine
/// stand-in, which embeds), EngineClient and ModelManager; the store in the test data folder.</summary>
public class KnowledgeTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test for the source files; the knowledge store itself lives under
    /// AppPaths.DataDir.
    /// </summary>
    readonly string files = Directory.CreateDirectory(Path.Combine(TestData.Root, "kb-" + Guid.NewGuid().ToString("N"))).FullName;
    EngineHost? engine;
    KnowledgeService? kb;

    public void Dispose()
    {
        // The service is disposed before the engine it calls into.
        kb?.Dispose();
        engine?.Dispose();
        // Each test starts from an empty knowledge base.
        try { Directory.Delete(Path.Combine(AppPaths.DataDir, "knowledge"), true); } catch { }
        try { Directory.Delete(files, true); } catch { }
    }

    /// <summary>The service is made before the engine is up, so its worker first waits for it.</summary>
    async Task<KnowledgeService> Start()
    {
        TestModels.Ensure();
        var cfg = new SettingsService();
        // A models folder shared between tests that holds both the chat and the embedding model;
        // Dispose leaves it in place.
        cfg.Value.ModelsDir = TestModels.ChatAndEmbedding.Value;
        cfg.Value.DevPython = "python3";
        var models = new ModelManager(cfg);
        engine = new EngineHost(cfg, models);
        kb = new KnowledgeService(engine, new EngineClient(engine), models);
        // The store opens in the constructor, before the engine is loaded; StoreError is the
        // message shown if it did not.
        Assert.True(kb.Available, kb.StoreError);
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        Assert.Equal("gpu", engine.EmbedStatus);
        return kb;
    }

    string Write(string name, string text) => Write(name, System.Text.Encoding.UTF8.GetBytes(text));
    string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(files, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A minimal .docx: a zip whose word/document.xml holds the paragraphs, (style, text).</summary>
    static byte[] Docx(params (string Style, string Text)[] paragraphs)
    {
        const string w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // Style and text are placed into the XML unescaped, so they must hold no markup
        // characters.
        var body = string.Concat(paragraphs.Select(p =>
            "<w:p>" + (p.Style.Length > 0 ? $"<w:pPr><w:pStyle w:val=\"{p.Style}\"/></w:pPr>" : "") + $"<w:r><w:t>{p.Text}</w:t></w:r></w:p>"));
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. The archive finishes writing
        // only on dispose, so ToArray must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"{w}\"><w:body>{body}</w:body></w:document>");
        return ms.ToArray();
    }

    /// <summary>A PDF with one page per text (Helvetica), and a page holding only the picture when given.</summary>
    static byte[] Pdf(string[] pages, byte[]? png = null)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages) builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(40, 700), font);
        // This page has no text layer, so its words can only be read by OCR.
        if (png is not null) builder.AddPage(PageSize.A4).AddPng(png, new PdfRectangle(40, 500, 490, 600));
        return builder.Build();
    }

    /// <summary>Black lines of text on white, drawn with a font the machine has.</summary>
    static byte[] Picture(params string[] lines)
    {
        // Falls back to the default typeface when the file is missing.
        using var typeface = SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf") ?? SKTypeface.Default;
        // The image is 100 px tall plus 80 per line, with baselines at 90, 170 and so on; two
        // lines give 260 px. With no lines it is a blank 900×100 image.
        using var bitmap = new SKBitmap(900, 100 + 80 * lines.Length);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(typeface, 44))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            for (var i = 0; i < lines.Length; i++) canvas.DrawText(lines[i], 30, 90 + 80 * i, font, paint);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Waits until no document of the collection is pending or being indexed.</summary>
    static async Task<List<KDocument>> Indexed(KnowledgeService kb, long collection, int count)
    {
        // The count must match too, because a list with documents still missing would also pass
        // the All check. The 60 s limit leaves room for OCR and embedding.
        await EngineTests.Until(() => kb.Store!.Documents(collection) is { } d && d.Count == count
                                      && d.All(x => x.Status is DocStatus.Ready or DocStatus.Failed), 60000);
        return kb.Store!.Documents(collection);
    }

    static Task<List<RagHit>> Search(KnowledgeService kb, string query, string scope, int limit = 12) => kb.SearchAsync(query, scope, limit, CancellationToken.None);

    [Fact]
    public async Task TextMarkdownWordAndPdfFilesAreIndexedAndFoundWithLocationAndHeading()
    {
        var kb = await Start();
        var col = kb.Store!.AddCollection("Plant manuals");
        var paths = new[]
        {
            Write("notes.txt", "The lighthouse keeper writes the foghorn schedule in the logbook every evening."),
            Write("brewing.md", "# Brewing\n\n" + string.Join("\n\n", Enumerable.Repeat("Start with fresh water and a clean kettle.", 14))
                                + "\n\n## Grinding coffee beans\n\nA burr grinder gives an even espresso grind."),
            Write("turbines.docx", Docx(("Heading1", "Turbine maintenance"), ("", "Replace the gearbox oil every six months and check the blade bolts."))),
            Write("expedition.pdf", Pdf(["The expedition handbook covers tents, stoves and ropes for every member.",
                                          "The glacier crossing departs from the northern camp at dawn with crampons."])),
        };

        var phases = new List<string>();
        // Every phase reported while indexing must be one of these two.
        kb.Changed += () => { lock (phases) phases.Add(kb.IndexingPhase); };
        var result = kb.Import(paths, col);

        Assert.Equal(4, result.Added);
        var docs = await Indexed(kb, col, 4);
        Assert.All(docs, d => Assert.Equal(DocStatus.Ready, d.Status));
        Assert.All(docs, d => Assert.True(d.Chunks > 0, d.Name));
        Assert.Equal(2, docs.Single(d => d.Name == "expedition.pdf").Pages);
        Assert.Equal(Kinds.Word, docs.Single(d => d.Name == "turbines.docx").Kind);
        // No document is marked as in progress once all of them are Ready.
        Assert.Null(kb.IndexingDoc);
        lock (phases) Assert.Subset(phases.ToHashSet(), new HashSet<string> { "Reading", "Embedding" });

        var pdf = await Search(kb, "glacier crossing crampons", "all");
        Assert.Equal("expedition.pdf", pdf[0].Doc.Name);
        Assert.Equal("Page 2", pdf[0].Location);
        Assert.Contains("northern camp", pdf[0].Text);

        // Scoped to the one collection, unlike the "all" searches around it.
        var docx = await Search(kb, "gearbox oil", KnowledgeService.CollectionScope(col));
        Assert.Equal("turbines.docx", docx[0].Doc.Name);
        Assert.Equal("Turbine maintenance", docx[0].Heading);

        var md = await Search(kb, "burr grinder espresso", "all");
        Assert.Equal("brewing.md", md[0].Doc.Name);
        Assert.Equal("Grinding coffee beans", md[0].Heading);

        Assert.Equal("notes.txt", (await Search(kb, "foghorn logbook", "all"))[0].Doc.Name);
        // A query unrelated to every document returns no hits at all, rather than the nearest
        // passages.
        Assert.Empty(await Search(kb, "volcano", "all"));
    }

    [Fact]
    public async Task AKeywordMatchOutsideTheVectorCandidatesIsFound()
    {
        var kb = await Start();
        var col = kb.Store!.AddCollection("Parts");
        // 45 passages nearer to the query than the target, so the target is not among the 40 vector
        // candidates; only the keyword search brings it (ranked by both, the 45 come first).
        var paths = Enumerable.Range(0, 45).Select(i => Write($"filler-{i:00}.txt", "valve housing")).ToList();
        paths.Add(Write("target.txt", "flange gasket torque"));
        kb.Import(paths, col);
        await Indexed(kb, col, 46);

        const string query = "valve gasket";
        // The limit of 48 is above the 46 documents, so the target is not cut off by the limit.
        var hits = await Search(kb, query, KnowledgeService.CollectionScope(col), 48);

        var target = Assert.Single(hits, h => h.Doc.Name == "target.txt");
        // The query is embedded the same way here so that each side of the search can be checked
        // on its own.
        var q = (await new EngineClient(engine!).EmbedAsync([query], true, CancellationToken.None))[0];
        Assert.DoesNotContain(kb.Store.VectorSearch(q, 40, col), v => v.id == target.ChunkId);
        Assert.Equal(target.ChunkId, kb.Store.KeywordSearch(query, 40, col)[0]);
        Assert.InRange(target.Similarity, 0.3, 0.5);
    }

    [Fact]
    public async Task ACollectionSearchStaysInItsCollectionAndDeleteOrReindexRemoveTheOldRows()
    {
        var kb = await Start();
        var a = kb.Store!.AddCollection("Greenhouse A");
        var b = kb.Store.AddCollection("Greenhouse B");
        kb.Import([Write("a.txt", "Orchids need high humidity in the greenhouse.")], a);
        // The two texts differ only in their last character, so each collection holds a
        // near-identical passage, and a scoped search must still return only its own.
        kb.Import([Write("b.txt", "Orchids need high humidity in the greenhouse!")], b);
        var docA = (await Indexed(kb, a, 1))[0];
        var docB = (await Indexed(kb, b, 1))[0];

        Assert.Equal(2, (await Search(kb, "orchids humidity", "all")).Count);
        Assert.Equal(docA.Id, Assert.Single(await Search(kb, "orchids humidity", KnowledgeService.CollectionScope(a))).Doc.Id);
        var hitB = Assert.Single(await Search(kb, "orchids humidity", KnowledgeService.CollectionScope(b)));
        Assert.Equal(docB.Id, hitB.Doc.Id);

        // Chunk ids are taken before the delete so the vector, keyword and chunk tables can each
        // be checked for them afterwards.
        var oldA = (await Search(kb, "orchids", KnowledgeService.CollectionScope(a))).Select(h => h.ChunkId).ToList();
        kb.Delete(docA.Id);
        Assert.Empty(kb.Store.Vectors(oldA));
        Assert.DoesNotContain(kb.Store.KeywordSearch("orchids humidity", 40, null), oldA.Contains);
        Assert.Empty(kb.Store.Chunks(oldA));
        Assert.False(File.Exists(docA.StoredPath));

        kb.Reindex(docB.Id);
        await EngineTests.Until(() => kb.Store.Document(docB.Id)!.Status == DocStatus.Ready && kb.Store.Document(docB.Id)!.Chunks == 1);
        var newB = Assert.Single(await Search(kb, "orchids humidity", "all"));
        // Reindexing writes new rows with a new id rather than reusing the old one.
        Assert.NotEqual(hitB.ChunkId, newB.ChunkId);
        Assert.Empty(kb.Store.Vectors([hitB.ChunkId]));
        Assert.Equal([newB.ChunkId], kb.Store.KeywordSearch("orchids humidity", 40, null));
        // A document still being indexed when the store closed goes, with its rows and file, when the store opens again.
        kb.Store.SetStatus(docB.Id, DocStatus.Indexing);
        // Opening a second store on the same data runs its startup cleanup; kb.Store sees the
        // result because both use the one database.
        using (new KnowledgeStore()) { }
        Assert.Null(kb.Store.Document(docB.Id));
        Assert.Empty(kb.Store.Vectors([newB.ChunkId]));
        Assert.Empty(kb.Store.KeywordSearch("orchids humidity", 40, null));
        Assert.False(File.Exists(docB.StoredPath));
    }

    [Fact]
    public async Task AFileTheParserCannotReadFailsWithItsErrorAndTheNextIsIndexed()
    {
        var kb = await Start();
        var col = kb.Store!.AddCollection("Mixed");
        // One file each for the Word and PDF parsers that cannot be read, then a readable one, to
        // show a failure does not stop the queue.
        kb.Import([Write("broken.docx", "this is not a zip file"), Write("broken.pdf", "%PDF-1.7 nothing else"),
                   Write("fine.txt", "Saffron is the dried stigma of the crocus flower.")], col);

        var docs = await Indexed(kb, col, 3);

        var broken = docs.Single(d => d.Name == "broken.docx");
        Assert.Equal(DocStatus.Failed, broken.Status);
        Assert.False(string.IsNullOrWhiteSpace(broken.Error));
        Assert.Equal(0, broken.Chunks);
        Assert.Equal(DocStatus.Failed, docs.Single(d => d.Name == "broken.pdf").Status);
        Assert.Equal(DocStatus.Ready, docs.Single(d => d.Name == "fine.txt").Status);
        Assert.Equal("fine.txt", (await Search(kb, "saffron crocus", "all"))[0].Doc.Name);
    }

    [Fact]
    public async Task TextInAPictureAndInAScannedPdfPageIsReadByOcr()
    {
        var kb = await Start();
        var col = kb.Store!.AddCollection("Scans");
        kb.Import([Write("label.png", Picture("Pressure valve 4711", "Maximum load 80 bar")),
                   Write("scan.pdf", Pdf([], Picture("Quarterly turbine report")))], col);

        var docs = await Indexed(kb, col, 2);

        Assert.All(docs, d => Assert.Equal(DocStatus.Ready, d.Status));
        var label = await Search(kb, "pressure valve", "all");
        Assert.Equal("label.png", label[0].Doc.Name);
        Assert.Contains("4711", label[0].Text);
        var scan = await Search(kb, "quarterly turbine report", "all");
        Assert.Equal("scan.pdf", scan[0].Doc.Name);
        Assert.Equal("Page 1", scan[0].Location);
        // An image with no text gives an empty string, not an error.
        Assert.Equal("", await Ocr.RecognizeAsync(Picture()));
    }

    [Fact]
    public void ExcerptsAreNumberedTheWayChatCitesThem()
    {
        static RagHit Hit(long id, string name, string location, string heading, string text)
            => new(id, new KDocument { Id = id, Name = name, StoredPath = "/kb/" + name }, location, heading, text, 0.81234, 0.03);
        var hits = new[]
        {
            Hit(1, "manual.pdf", "Page 2", "Safety", "Wear gloves."),
            Hit(2, "notes.md", "", "", "Check the valve."),
        };

        var (prompt, sources) = KnowledgeService.BuildPrompt("How do I stay safe?", hits, 2000);

        Assert.Contains("[1] manual.pdf, Page 2 — Safety:\nWear gloves.", prompt);
        Assert.Contains("[2] notes.md:\nCheck the valve.", prompt);
        Assert.EndsWith("Question: How do I stay safe?", prompt);
        Assert.Equal([1, 2], sources.Select(s => s.Index));
        Assert.Equal(["manual.pdf", "notes.md"], sources.Select(s => s.Name));
        Assert.Equal("Page 2", sources[0].Location);
        Assert.Equal(0.812, sources[0].Similarity);
        Assert.Equal("/kb/manual.pdf", sources[0].Path);

        // The last argument is the first number used: 4 gives [4] and [5], so these excerpts can
        // follow ones already cited.
        var (block, more) = KnowledgeService.BuildExcerpts(hits, 2000, 4);
        Assert.StartsWith("[4] manual.pdf", block);
        Assert.Contains("[5] notes.md", block);
        Assert.Equal([4, 5], more.Select(s => s.Index));

        // Over the budget only the first excerpt stays; with no hits the question goes out as it is.
        Assert.Single(KnowledgeService.BuildExcerpts(hits, 1).sources);
        Assert.Equal("Just this?", KnowledgeService.BuildPrompt("Just this?", [], 2000).block);
    }
}
