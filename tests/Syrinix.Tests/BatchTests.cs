using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Copilot;
using Syrinix.Services;
using Syrinix.Services.Batch;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Refine;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>Batch: BatchJob built as App.OnStartup builds it (EngineClient, Refiner, LicenseManager)
/// over the engine stand-in, on the free plan; BatchTable reading and writing tables.</summary>
public class BatchTests : IDisposable
{
    readonly EngineTests engineTests = new();
    readonly List<IDisposable> built = [];
    /// <summary>
    /// Each test instance gets its own folder, so runs in parallel never share files. Dispose
    /// deletes it.
    /// </summary>
    readonly string files = Directory.CreateDirectory(Path.Combine(TestData.Root, "batch-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // The licence managers were built over the engine, so they are disposed before it.
        foreach (var d in built) d.Dispose();
        engineTests.Dispose();
        // Deleting can fail while a file is still open. Any failure is ignored so that cleanup
        // never fails a test.
        try { Directory.Delete(files, true); } catch { }
    }

    /// <summary>The job with the engine loaded; the day's Batch allowance starts with <paramref name="used"/> rows used.</summary>
    async Task<(LicenseManager Licence, BatchJob Job)> Program(int used = 0)
    {
        var store = new UsageStore(UiText.abC());
        // Every copy the store keeps is removed, so usage from an earlier test never carries into
        // this one.
        foreach (var path in UsageStoreTests.Copies(store))
            if (File.Exists(path)) File.Delete(path);
        if (used > 0)
        {
            // The record is dated with today's local date as yyyy-MM-dd in the invariant culture,
            // so it counts as today's usage. For example, used = limit - 1 leaves exactly one row.
            var now = DateTimeOffset.Now;
            UsageStoreTests.WriteRecord(store, new UsageRecord(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), used, now.ToUnixTimeSeconds()));
        }
        var (_, _, engine) = engineTests.Program();
        // Load returns before the engine is ready, so the job is built only after IsReady.
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        var client = new EngineClient(engine);
        var licence = new LicenseManager(engine);
        built.Add(licence);
        return (licence, new BatchJob(client, new Refiner(client), licence));
    }

    /// <summary>
    /// One output of each type. Choices are separated by semicolons, so "A; B" gives the two
    /// choices A and B.
    /// </summary>
    static BatchTask Task(int refine = 0, bool thinking = false) => new()
    {
        Instruction = "Describe the person in the row.",
        Outputs =
        [
            new BatchOutput { Name = "Summary", Type = BatchOutput.Text },
            new BatchOutput { Name = "Words", Type = BatchOutput.Number },
            new BatchOutput { Name = "Adult", Type = BatchOutput.YesNo },
            new BatchOutput { Name = "Group", Type = BatchOutput.Choice, Choices = "A; B" },
        ],
        Refine = refine,
        Thinking = thinking,
    };

    /// <summary>
    /// A header row name,age, then row i holds "Person i" and age 20 + i. For example, People(3)
    /// gives ages 21, 22 and 23.
    /// </summary>
    static BatchTable People(int n) =>
        BatchTable.FromPaste("name,age\n" + string.Join("\n", Enumerable.Range(1, n).Select(i => "Person " + i + "," + (20 + i))));

    string Write(string name, string text)
    {
        var path = Path.Combine(files, name);
        // Creates subfolders, so names like "docs/sub/b.md" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task ACsvPreviewRunsTheFirstRowsThenTheRunFinishesTheRestWithEveryOutputFromTheAnswer()
    {
        var (licence, job) = await Program();
        // CRLF line endings, a quoted cell holding a comma, and seven data rows, of which a
        // preview takes five.
        var csv = Write("people.csv", "name,age,note\r\nAnn,31,\"likes tea, and cake\"\r\nBob,45,x\r\nCid,12,y\r\nDee,60,z\r\nEve,27,w\r\nFay,33,v\r\nGus,8,u\r\n");
        var table = BatchTable.ReadFile(csv, true);
        job.SetTable(table);
        job.SetSpec(Task(refine: 1));

        // The first argument asks for a preview, and the second asks to run only the failed rows.
        await job.RunAsync(true, false, null);

        Assert.True(job.PreviewRun);
        Assert.Equal(5, job.RunTotal);
        Assert.All(table.Rows.Take(5), r => Assert.True(r.Status == BatchRow.Done && r.Preview, r.Error));
        Assert.All(table.Rows.Skip(5), r => Assert.Equal(BatchRow.Pending, r.Status));

        // The full run sends only the two rows still pending. Rows done in the preview are not
        // sent again.
        await job.RunAsync(false, false, null);

        Assert.False(job.Running);
        Assert.Equal(2, job.RunTotal);
        Assert.Equal(7, job.DoneCount);
        Assert.Equal(0, job.Pending + job.Failed);
        Assert.Equal(UiText.cd(), job.MessageKind);
        // Seven is 5 preview rows plus 2 later rows: preview rows are charged too.
        Assert.Equal(7, licence.GetFeatureUsage(AppFeature.Batch).Used);
        foreach (var row in table.Rows)
        {
            // Each row went through one refine pass; the review accepts the draft (no arithmetic to
            // correct), so the draft is the answer kept.
            Assert.Equal(0, row.Refine!.FinalVersion);
            Assert.Equal(row.Refine.VersionText(0), row.Raw);
            var answer = JsonNode.Parse(row.Raw)!;
            Assert.Equal((string)answer["Summary"]!, row.Outputs[0]);
            // Compared as numbers, since the output text is the answer's number formatted again.
            Assert.Equal((double)answer["Words"]!, double.Parse(row.Outputs[1], CultureInfo.InvariantCulture));
            Assert.Equal("yes", row.Outputs[2]);
            Assert.Equal("A", row.Outputs[3]);
            Assert.True(row.Tokens > 0);
        }
        Assert.Contains("likes tea, and cake", BatchJob.FormatRowText(job.Spec, table.Rows[0], table.Columns));

        var (names, rows, numeric) = job.BuildExportTable(false);
        Assert.Equal(["name", "age", "note", "Summary", "Words", "Adult", "Group"], names);
        // Only the Number output is marked numeric. Columns read from the file are not, even age.
        Assert.Equal([false, false, false, false, true, false, false], numeric);
        // An export row is the source cells followed by the outputs, in the order of the spec.
        Assert.Equal(["Ann", "31", "likes tea, and cake", .. table.Rows[0].Outputs], rows[0]);
    }

    [Fact]
    public async Task ARowTheEngineRefusesFailsAndRetryRunsOnlyItWhileCancelKeepsTheRowsDone()
    {
        var (_, job) = await Program();
        var table = People(4);
        // Over the engine's whole context: the engine refuses this row.
        table.Rows[2].Cells[0] = string.Concat(Enumerable.Repeat("word ", 230_000));
        // Index 2 is the third row. Only that row is too long for the engine.
        job.SetTable(table);
        job.SetSpec(Task());

        await job.RunAsync(false, false, null);

        Assert.Equal(3, job.DoneCount);
        var failed = Assert.Single(table.Rows, r => r.Status == BatchRow.Failed);
        Assert.Equal(2, failed.Index);
        Assert.Contains("context", failed.Error);
        Assert.Equal("error", job.MessageKind);

        // The raw answers of the rows already done, so the retry can be shown to leave them alone.
        var kept = table.Rows.Where(r => r.Index != 2).Select(r => r.Raw).ToList();
        failed.Cells[0] = "Person 3";
        await job.RunAsync(false, true, null);

        // The retry sends only the one failed row.
        Assert.Equal(1, job.RunTotal);
        Assert.Equal(4, job.DoneCount);
        Assert.Equal(kept, table.Rows.Where(r => r.Index != 2).Select(r => r.Raw));

        // Cancel: a long run (thinking makes each row slower) stopped after a few rows.
        job.SetTable(People(40));
        job.SetSpec(Task(thinking: true));
        var run = job.RunAsync(false, false, null);
        // Waiting for two rows makes the lower bound of 2 below hold. The upper bound of 39 shows
        // that at least one row was never sent.
        await EngineTests.Until(() => job.RunDone >= 2);
        job.CancelRun();
        await run;

        Assert.False(job.Running);
        Assert.StartsWith("Stopped", job.Message);
        Assert.InRange(job.DoneCount, 2, 39);
        // Cancelling fails no row: every row not done is left Pending.
        Assert.Equal(40, job.DoneCount + job.Pending);
        Assert.All(job.Table!.Rows.Where(r => r.Status == BatchRow.Done), r => Assert.Equal(4, r.Outputs.Length));
        Assert.All(job.Table.Rows.Where(r => r.Status != BatchRow.Done), r => Assert.Equal(BatchRow.Pending, r.Status));
    }

    [Fact]
    public void AnAnswerThatCannotBeReadGivesTheReasonInsteadOfOutputs()
    {
        var spec = Task();
        // Key names and choices match regardless of case. The choice is written as declared ("b"
        // gives "B"), true gives "yes", and 3.0 gives "3".
        Assert.Null(BatchJob.ParseAnswer(spec, """{"summary":"ok","Words":3.0,"Adult":true,"Group":"b"}""", out var outputs));
        Assert.Equal(["ok", "3", "yes", "B"], outputs);

        // The JSON is cut off before its closing brace.
        Assert.Equal("The answer is not a JSON object.", BatchJob.ParseAnswer(spec, """{"Summary":"cut off""", out _));
        Assert.Equal("The answer has no Adult.", BatchJob.ParseAnswer(spec, """{"Summary":"x","Words":1,"Group":"A"}""", out _));
        Assert.StartsWith("Words is not a number", BatchJob.ParseAnswer(spec, """{"Summary":"x","Words":"many","Adult":"no","Group":"A"}""", out _));
        Assert.StartsWith("Group is not one of its choices", BatchJob.ParseAnswer(spec, """{"Summary":"x","Words":1,"Adult":"no","Group":"C"}""", out _));
    }

    [Fact]
    public async Task ValidateRefusesATaskWithoutInstructionOrOutputs()
    {
        var (_, job) = await Program();
        Assert.Equal("Load a table first.", job.Validate());
        job.SetTable(People(2));
        // The default template has no instruction.
        job.SetSpec(BatchJob.FromTemplate(BatchJob.Templates.Single(t => t.Id == BatchPlan.DefaultTemplate)));
        Assert.Equal("Write an instruction.", job.Validate());
        job.Spec.Instruction = "Go.";
        job.Spec.Outputs.Clear();
        Assert.Equal("Add at least one output.", job.Validate());

        // An invalid spec sends no row and leaves the validation message in place.
        await job.RunAsync(false, false, null);
        Assert.Equal(0, job.DoneCount);
        Assert.Equal("Add at least one output.", job.Message);
    }

    [Fact]
    public async Task EveryRowSentIsChargedToTheBatchAllowanceWhichStopsTheRunAtItsLimit()
    {
        int limit = LicenseManager.GetFeatureBaseLimit(AppFeature.Batch);
        // With one less than the limit used, the allowance has room for one row.
        var (licence, job) = await Program(used: limit - 1);
        job.SetTable(People(3));
        job.SetSpec(Task());

        await job.RunAsync(false, false, null);

        // The rows past the limit stay Pending rather than Failed.
        Assert.Equal(1, job.DoneCount);
        Assert.Equal(2, job.Pending);
        Assert.Equal(limit, licence.GetFeatureUsage(AppFeature.Batch).Used);
        Assert.Equal(UiText.hG(), job.MessageKind);
        Assert.StartsWith(UiText.aGu() + limit.ToString(UiText.bE()), job.Message);

        // Used up: the next run is refused before any row is sent.
        await job.RunAsync(false, false, null);
        Assert.Equal(1, job.DoneCount);
        Assert.Equal(limit, licence.GetFeatureUsage(AppFeature.Batch).Used);
        Assert.Equal(UiText.hG(), job.MessageKind);
    }

    [Fact]
    public async Task CsvAndXlsxWrittenByTheTableReadBackWithTheSameCells()
    {
        List<string> names = ["Name", "Score", "Note"];
        // Cells holding quotes, a comma, a line break, and a row blank except for its last cell,
        // all of which must come back unchanged.
        List<string[]> rows = [["Ann", "31.5", "said \"hi\", then left"], ["Bob", "45", "two\nlines"], ["", "", "only a note"]];

        var csv = Write("out.csv", "");
        File.WriteAllBytes(csv, BatchTable.ToCsv(names, rows));
        var xlsx = Path.Combine(files, "out.xlsx");
        // Only Score is flagged numeric, so only its cells are written as numbers.
        File.WriteAllBytes(xlsx, BatchTable.ToXlsx(names, rows, [false, true, false], "Results"));

        foreach (var path in new[] { csv, xlsx })
        {
            var table = BatchTable.ReadFile(path, true);
            Assert.Equal(names, table.Columns);
            Assert.Equal(rows, table.Rows.Select(r => r.Cells));
            // CSV and XLSX report the same Kind.
            Assert.Equal(UiText.gp(), table.Kind);
            // Without a header row, the names are the first row of data.
            Assert.Equal(["Name", "Score", "Note"], BatchTable.ReadFile(path, false).Rows[0].Cells);
        }

        // A real workbook: the score column holds numbers, and DocumentParser reads the sheet too.
        using (var zip = ZipFile.OpenRead(xlsx))
        {
            var sheet = System.Xml.Linq.XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
            var b2 = sheet.Descendants().Single(e => (string?)e.Attribute("r") == "B2");
            // In SpreadsheetML, a cell with no t attribute holds a number.
            Assert.Null(b2.Attribute("t"));
            Assert.Equal("31.5", b2.Value);
        }
        var parsed = await DocumentParser.ParseAsync(xlsx, CancellationToken.None);
        // The sheet comes back as one section, with cells separated by tabs.
        Assert.StartsWith("Name\tScore\tNote", Assert.Single(parsed.Sections).Text);
    }

    [Fact]
    public void PastedTabSeparatedTextAndAFolderOfTextFilesLoadAsTables()
    {
        // Tabs are taken as the separator, and the blank line between the rows is dropped.
        var pasted = BatchTable.FromPaste("city\tpeople\nOslo\t700000\n\nLima\t10000000\n");
        Assert.Equal(["city", "people"], pasted.Columns);
        Assert.Equal([["Oslo", "700000"], ["Lima", "10000000"]], pasted.Rows.Select(r => r.Cells));
        Assert.Equal(UiText.Ee(), pasted.Kind);

        Write("docs/a.txt", "The first note.");
        Write("docs/sub/b.md", "# Second\nnote");
        // This file has no document extension, so it gives no row.
        Write("docs/skip.bin", "not a document");
        var folder = BatchTable.FromFiles([Path.Combine(files, "docs")], "docs");
        Assert.Equal(UiText.GP(), folder.Kind);
        Assert.Equal(["File", UiText.GU()], folder.Columns);
        // Subfolders are read too. The first column holds only the file name, while FilePath keeps
        // the full path.
        Assert.Equal([["a.txt", "The first note."], ["b.md", "# Second\nnote"]], folder.Rows.Select(r => r.Cells));
        Assert.Equal(Path.Combine(files, "docs", "sub", "b.md"), folder.Rows[1].FilePath);
    }
}
