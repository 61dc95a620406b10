using System.Text.Json;
using Copilot;
using Syrinix.Engine;
using Syrinix.Services;
using Syrinix.Services.Gateway;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Research;
using Syrinix.Services.Web;
using UiText = Assets.UiText;

namespace Syrinix.Tests;

/// <summary>
/// Deep research with ResearchService built as App.OnStartup joins it (EngineHost running the engine
/// stand-in, one EngineClient, WebSearchService, KnowledgeService, LicenseManager on the free plan).
/// The plan's schema keywords and keys are hidden strings the stand-in cannot read, so its plan
/// reply holds no sections: a run here ends at the plan and never reaches the web.
/// </summary>
public class ResearchTests : IDisposable
{
    readonly EngineTests engineTests = new();
    readonly List<IDisposable> built = [];

    public void Dispose()
    {
        foreach (var d in built) d.Dispose();
        engineTests.Dispose();
    }

    /// <summary>The service and its licence; the day's Research allowance starts unused.</summary>
    (ResearchService Research, LicenseManager Licence, EngineHost Engine) Program()
    {
        SetResearchUsed(null);
        var (cfg, models, engine) = engineTests.Program();
        var client = new EngineClient(engine);
        var web = new WebSearchService(engine, client, cfg);
        var rag = new KnowledgeService(engine, client, models);
        var licence = new LicenseManager(engine);
        built.Add(rag);
        built.Add(licence);
        return (new ResearchService(engine, client, web, rag, licence), licence, engine);
    }

    /// <summary>Today's Research count as the usage store keeps it; null clears it.</summary>
    static void SetResearchUsed(int? used)
    {
        var store = new UsageStore(UiText.abb());
        foreach (var path in UsageStoreTests.Copies(store))
            if (File.Exists(path)) File.Delete(path);
        var now = DateTimeOffset.Now;
        if (used is { } n)
            UsageStoreTests.WriteRecord(store, new UsageRecord(now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), n, now.ToUnixTimeSeconds()));
    }

    static string ReportFile(ResearchReport r) => Path.Combine(AppPaths.DataDir, UiText.Research, r.Id + UiText.Json);

    [Fact]
    public async Task AQuestionIsPlannedByTheEngineAndAPlanWithoutSectionsEndsTheRunFailedUnsavedAndUncharged()
    {
        var (research, licence, engine) = Program();
        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        var changes = 0;
        research.AddChangedHandler(() => Interlocked.Increment(ref changes));

        Assert.Null(research.StartResearch("  How do tide gauges measure the sea level?  ", UiText.Deep, true));
        var report = research.Current!;
        Assert.True(research.Running);
        Assert.Equal("How do tide gauges measure the sea level?", report.Question);
        Assert.Equal(UiText.Deep, report.Depth);
        // Asked for, but the knowledge base holds no documents.
        Assert.False(report.UseKnowledge);
        // A report still being written is not deleted.
        research.DeleteReport(report);
        Assert.Same(report, research.Current);

        await EngineTests.Until(() => !research.Running);

        Assert.Equal(UiText.StatusFailed, report.Status);
        Assert.Equal(UiText.ResearchPlanEmpty, report.Error);
        Assert.Empty(report.Sections);
        Assert.True(changes > 1);
        // The plan call reached the engine and came back without an error.
        var log = File.ReadAllLines(Path.Combine(AppPaths.LogsDir, UiText.ResearchLogFile));
        var run = log[Array.FindLastIndex(log, l => l.Contains(" start ") && l.EndsWith(report.Question))..];
        var call = Assert.Single(run, l => l.Contains(UiText.LogCall + UiText.PlanStage + UiText.LogTokens));
        Assert.DoesNotContain(UiText.LogCallError, call);
        // Nothing was written, so nothing is saved; the allowance is charged once a plan stands.
        Assert.False(File.Exists(ReportFile(report)));
        Assert.Equal(0, licence.GetFeatureUsage(AppFeature.Research).Used);

        // Delete removes the report's file (Save writes it there once anything is written).
        File.WriteAllText(ReportFile(report), JsonSerializer.Serialize(report));
        research.DeleteReport(report);
        Assert.False(File.Exists(ReportFile(report)));
        Assert.Null(research.Current);
    }

    [Fact]
    public async Task AShortQuestionAnEngineNotReadyASpentAllowanceAndASecondStartEachGiveTheirMessageAndStartNothing()
    {
        var (research, licence, engine) = Program();

        Assert.Equal(UiText.ResearchNeedQuestion, research.StartResearch("  sea ", UiText.Standard, false));
        Assert.Equal(UiText.ResearchIdle, research.StartResearch("How do tide gauges work?", UiText.Standard, false));
        Assert.Null(research.Current);
        Assert.False(research.Running);

        engine.Load();
        await EngineTests.Until(() => engine.IsReady);
        var limit = licence.GetFeatureLimit(AppFeature.Research)!.Value;
        SetResearchUsed(limit);
        var denial = research.StartResearch("How do tide gauges work?", UiText.Standard, false);
        Assert.StartsWith(UiText.aGu() + limit.ToString(UiText.bE()), denial);
        Assert.True(licence.GetFeatureUsage(AppFeature.Research).Exhausted);
        Assert.Null(research.Current);
        Assert.False(research.Running);

        SetResearchUsed(null);
        Assert.Null(research.StartResearch("How do tide gauges work?", UiText.Standard, false));
        var report = research.Current;
        Assert.Equal(UiText.ResearchBusy, research.StartResearch("How do radar gauges work?", UiText.Deep, false));
        Assert.Same(report, research.Current);
        await EngineTests.Until(() => !research.Running);
    }

    [Fact]
    public void TheMarkdownAndHtmlExportsCarryTheWrittenSectionsAndTheSourcesAndOpenInChatKeepsTheReportAsAConversation()
    {
        var report = new ResearchReport
        {
            Question = "How do float & radar tide gauges measure the sea level in a harbour, and how far do their readings drift apart?",
            Title = "",
            Summary = "Both gauges measure the water against a fixed datum.",
            Conclusion = "Their readings agree within centimetres.",
            Sections =
            {
                new ResearchSection { Heading = "Float gauges", Content = "A float in a stilling well follows the water [1].", Status = UiText.StatusDone },
                new ResearchSection { Heading = "Radar gauges", Content = "", Status = UiText.StatusFailed },
            },
            Sources =
            {
                new ResearchSource { Index = 1, Title = "Harbour report", Url = "http://127.0.0.1/article", Site = "127.0.0.1" },
                new ResearchSource { Index = 2, Title = "Gauge manual", Site = "page 3", Document = true },
            },
        };

        var md = report.Markdown();
        // No title: the question heads the document.
        Assert.Contains(UiText.aea() + report.Question + UiText.Ym(), md);
        Assert.Contains(report.Summary, md);
        Assert.Contains("Float gauges" + UiText.Ym() + "A float in a stilling well follows the water [1].", md);
        // A section with no text is left out.
        Assert.DoesNotContain("Radar gauges", md);
        Assert.Contains(report.Conclusion, md);
        Assert.Contains("1" + UiText.aml() + UiText.rR() + "Harbour report" + UiText.aek() + "http://127.0.0.1/article" + UiText.CH() + UiText.Ic() + "127.0.0.1", md);
        Assert.Contains("2" + UiText.aml() + "Gauge manual" + UiText.Ic() + "page 3" + UiText.amM(), md);

        var html = ResearchService.RenderHtml(report, new MarkdownRenderer());
        Assert.StartsWith(UiText.HtmlHead + System.Net.WebUtility.HtmlEncode(report.Question) + UiText.HtmlBody, html);
        Assert.Contains("A float in a stilling well follows the water [1].", html);
        Assert.Contains("http://127.0.0.1/article", html);
        Assert.EndsWith(UiText.HtmlEnd, html);

        // Open in chat, as the page does it: the conversation is stored and loads again.
        var store = new ChatStore();
        var chat = ResearchService.ToConversation(report);
        store.Add(chat);
        store.Save(chat);
        var loaded = Assert.Single(new ChatStore().Conversations, c => c.Id == chat.Id);
        Assert.Equal(report.Question[..80].Trim(), loaded.Title);
        Assert.Equal([UiText.RoleUser, UiText.RoleAssistant], loaded.Messages.Select(m => m.Role));
        Assert.Equal(UiText.ResearchPromptPrefix + report.Question, loaded.Messages[0].Content);
        Assert.Equal(md, loaded.Messages[1].Content);
        store.Remove(chat);
    }
}
