using System;
using System.Linq;

namespace Syrinix.Services;

/// <summary>
/// The models page 0 offers, in the order they are listed in Settings →
/// Models, with their files, memory needs and measured speeds.
/// <see cref="LlamaBuild"/> is displayed as-is.
/// </summary>
public static class ModelCatalog
{
    /// <summary>
    /// Ids here compare with ordinal, case-sensitive equality in Get, Exists and IsEmbeddingId, so
    /// casing must match exactly. FindApi is the only lookup that ignores case, and it matches
    /// PublicId rather than Id.
    /// </summary>
    public const string Qwen4    = "qwen4-35b-a3b";
    public const string Moe35B   = "qwen3.6-35b-a3b";
    public const string Dense27B = "qwen3.8-27b";

    /// Address of the model download server.
    public const string ModelServer = "https://models.example/";

    /// <summary>
    /// Minimum output length, in tokens, for a speed comparison.
    /// </summary>
    public const int CompareMinTokens = 64;

    /// <summary>
    /// Order matters. Get falls back to All[0], and Featured returns the first featured entry, so
    /// this array must stay non-empty and hold at least one featured entry or those members throw.
    /// Speeds, LlamaSpeeds and ReferenceSpeeds use the same five labels in the same order, so their
    /// rows line up entry by entry. DefaultContext is the largest listed context, 262,144 = 256 ×
    /// 1024 tokens.
    /// </summary>
    public static readonly ModelInfo[] All =
    {
        new()
        {
            // EngineEffort compares against this same UiText id, so this is the entry whose effort
            // values get remapped. Change both together.
            Id   = Assets.UiText.aHm(),
            Name = Assets.UiText.al(),
            ShortName = Assets.UiText.al(),
            BaseModel = Assets.UiText.aHn(),
            ApiId = Assets.UiText.aco(),
            Featured = true,
            Badge = Assets.UiText.aHO(),
            Tagline = Assets.UiText.aHo(),
            Architecture = Assets.UiText.Bp(),
            Quant = Assets.UiText.Bp(),
            Summary = Assets.UiText.aHP(),
            BestFor = new[] { Assets.UiText.aHp(), Assets.UiText.aHQ(), Assets.UiText.aHq() },
            Highlights = new[] { Assets.UiText.aHR(), Assets.UiText.aHr(), Assets.UiText.aHS() },
            Files = new[]
            {
                new ModelFile(Copilot.StringResolver.Resolve(Assets.UiText.aHs()), 37_844_285_920,
                              Assets.UiText.aHT())
                    { Label = Assets.UiText.aHt(), OldNames = Copilot.StringResolver.ResolveAll(Assets.UiText.aHs()) },
            },
            BaseUrl = Assets.UiText.aHU(),
            Contexts = [
                32 * 1024, 64 * 1024,  128 * 1024,
                196_608,                                                       // 192K
                262_144,                                                       // 256K
            ],
            DefaultContext = 262_144,
            VramFixedGb = 24.53,
            VramPerTokenMb = 0.0222,
            ContextOnDemand = true,
            Speeds = new SpeedPoint[]
            {
                new(Assets.UiText.CF(), 616), new(Assets.UiText.aHu(), 629), new(Assets.UiText.aHV(), 609), new(Assets.UiText.aHv(), 379), new(Assets.UiText.aHW(), 820),
            },
            LlamaSpeeds = new SpeedPoint[]
            {
                new(Assets.UiText.CF(), 204), new(Assets.UiText.aHu(), 203), new(Assets.UiText.aHV(), 200), new(Assets.UiText.aHv(), 203), new(Assets.UiText.aHW(), 199),
            },
            LlamaBuild = Assets.UiText.aHw(),
            ReferenceModel = Assets.UiText.sw(),
            ReferenceSpeeds = new SpeedPoint[]
            {
                new(Assets.UiText.CF(), 73), new(Assets.UiText.aHu(), 72), new(Assets.UiText.aHV(), 71), new(Assets.UiText.aHv(), 74), new(Assets.UiText.aHW(), 73),
            },
            ReferenceBuild = Assets.UiText.aHX(),
            CloudModel = Assets.UiText.aHx(),
            CloudSpeed = 84,
            StreamSpeeds = new StreamSpeed[]
            {
                new(8, 1147),
                new(16, 1481),
                new(24, 1588),
                new(32, 1762),
            },
            LlamaParallel = new(8, 400),
            SystemRamGb = 12,
            PromptSpeed = 11100,        // tok/s
            LlamaPromptSpeed = 8705,
            Intelligence = 5,
            IntelligenceNote = Assets.UiText.aHY(),
            Credits = Assets.UiText.aHy(),
            ReasoningEffort = true,
            RagContextTokens = 8000,
            WebContextTokens = 14000,
        },
    };

    /// <summary>
    /// The page-0 embedding sidecar: retrieval only, never a chat model.
    /// Kept out of <see cref="All"/> so the chat model lists never see it;
    /// the downloader reaches it through <see cref="ModelManager.Embedding"/>.
    /// </summary>
    public static readonly ModelInfo Embedding = new()
    {
        Id           = Assets.UiText.aHZ(),
        Name         = Assets.UiText.aHz(),
        Badge        = Assets.UiText.Kl(),
        Architecture = Assets.UiText.ahA(),
        Quant        = Assets.UiText.aha(),
        Summary      = Assets.UiText.ahB(),
        BestFor      = [],
        Files        =
        [
            new ModelFile(Copilot.StringResolver.Resolve(Assets.UiText.ahb()), 4_279_660_224,
                          Assets.UiText.ahC())
            { Label = Assets.UiText.ahc(), OldNames = Copilot.StringResolver.ResolveAll(Assets.UiText.ahb()) },
        ],
        BaseUrl        = Assets.UiText.aHU(),
        Contexts       = [ 8192 ],
        DefaultContext = 8192,
        VramFixedGb    = 0.5,
        VramPerTokenMb = 0,
        Speeds         = [],
        PromptSpeed    = 20_000,
        Intelligence   = 0,
        IntelligenceNote = Assets.UiText.Bp(),
        Perplexity   = 0,
        Credits      = Assets.UiText.ahD(),
    };

    /// <summary>
    /// One further fixed id counts as embedding besides the sidecar's own, both compared
    /// case-sensitively. Get on either returns All[0], because the sidecar is not in All.
    /// </summary>
    public static bool IsEmbeddingId(string id) => id == Embedding.Id || id == Assets.UiText.aHM();

    /// <summary>
    /// The model with this id. An unknown id falls back to the first
    /// known one.
    /// </summary>
    public static ModelInfo Get(string? id)
        => All.FirstOrDefault(c => c.Id == id) ?? All[0];

    /// <summary>Whether <paramref name="id"/> names a catalog model (flag parsing).</summary>
    public static bool Exists(string? id) => All.Any(c => c.Id == id);

    /// <summary>
    /// The model whose <see cref="ModelInfo.PublicId"/> matches a
    /// request's <c>model</c> field, ignoring case. Null for a null id or
    /// one no model carries: the caller falls back to the resident model.
    /// </summary>
    public static ModelInfo? FindApi(string? id)
        => id is null ? null
           : All.FirstOrDefault(m => string.Equals(
                 m.PublicId, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first model marked as featured, the one new users see first.
    /// </summary>
    public static ModelInfo Featured
        => All.First(c => c.Featured);

    /// <summary>
    /// The reasoning-effort value a model family wants. For the qwen4
    /// model two picker values are mapped to the engine's own; elsewhere
    /// the picker value is sent as-is.
    /// </summary>
    public static string? EngineEffort(ModelInfo m, string? effort)
        => m.Id == Assets.UiText.aHm()
           ? effort == Assets.UiText.Lq() ? Assets.UiText.aHN()
             : effort == Assets.UiText.Lx() ? Assets.UiText.Lq()
             : effort
           : effort;
}
