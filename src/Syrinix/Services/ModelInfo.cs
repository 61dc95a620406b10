namespace Syrinix.Services;

/// <summary>
/// One selectable model in the catalogue: its files, context sizes, VRAM needs and
/// measured generation speeds.
/// </summary>
public sealed record ModelInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Badge { get; init; }
    public required string Architecture { get; init; }
    public required string Quant { get; init; }
    public required string Summary { get; init; }
    public required string[] BestFor { get; init; }

    /// <summary>The released file set.</summary>
    public required ModelFile[] Files { get; init; }

    /// <summary>Where the released files live.</summary>
    public required string BaseUrl { get; init; }

    /// <summary>Every context size the model can run at.</summary>
    public required int[] Contexts { get; init; }

    /// <summary>The context it runs at when none has been chosen.</summary>
    public required int DefaultContext { get; init; }

    /// <summary>GGUF file plus compute buffers, before the KV cache.</summary>
    public required double VramFixedGb { get; init; }

    /// <summary>KV cache per token, in MB.</summary>
    public required double VramPerTokenMb { get; init; }

    /// <summary>Measured generation throughput per task.</summary>
    public required SpeedPoint[] Speeds { get; init; }

    /// <summary>Prompt processing speed.</summary>
    public required int PromptSpeed { get; init; }

    /// <summary>The same, for stock llama.cpp.</summary>
    public int LlamaPromptSpeed { get; init; }

    public required int Intelligence { get; init; }

    public required string IntelligenceNote { get; init; }

    public double Perplexity { get; init; }

    public required string Credits { get; init; }

    public bool ReasoningEffort { get; init; }

    public bool Featured { get; init; }

    /// <summary>The model id to use when it differs from <see cref="Id"/>.</summary>
    public string ApiId { get; init; } = "";

    /// <summary><see cref="ApiId"/> when set, otherwise <see cref="Id"/>.</summary>
    public string PublicId => ApiId.Length > 0 ? ApiId : Id;

    public string BaseModel { get; init; } = "";

    /// <summary>Short label for the picker.</summary>
    public string ShortName { get; init; } = "";

    public string[] Highlights { get; init; } = [];

    public string LlamaBuild { get; init; } = "";

    public StreamSpeed[] StreamSpeeds { get; init; } = [];

    public StreamSpeed LlamaParallel { get; init; }

    public int SystemRamGb { get; init; }

    public int RagContextTokens { get; init; }

    public int WebContextTokens { get; init; }

    /// <summary>Throughput of stock llama.cpp on this model, per task.</summary>
    public SpeedPoint[] LlamaSpeeds { get; init; } = [];

    /// <summary>tok/s of stock llama.cpp for one task; 0 when it hasn't been measured.</summary>
    public int LlamaSpeed(string task) => LlamaSpeeds.FirstOrDefault(s => s.Task == task)?.TokensPerSecond ?? 0;

    /// <summary>Typical tok/s of stock llama.cpp, prompt processing excluded. Typical ÷ this = Speedup.</summary>
    public int LlamaTypicalSpeed
    {
        get
        {
            // Prompt processing entries are left out, so the average covers generation tasks only.
            // Math.Round rounds halves to even: speeds of 100 and 141 average 120.5, which gives
            // 120. Returning 0 for an empty array makes TypicalSpeedup report 0 instead of
            // dividing by zero.
            return LlamaSpeeds.Length == 0 ? 0 : (int)Math.Round(
                LlamaSpeeds.Where(s => s.Task != "Prompt processing").Average(s => (double)s.TokensPerSecond));
        }
    }

    /// <summary>Speedup over stock llama.cpp for one task type; 0 when there's no stock comparison.</summary>
    public double Speedup(string task) =>
        LlamaSpeed(task) is > 0 and var l
            ? (double)Speeds.First(s => s.Task == task).TokensPerSecond / l
            : 0;

    public string ReferenceModel { get; init; } = "";

    /// <summary>Throughput of the reference build on this model, per task.</summary>
    public SpeedPoint[] ReferenceSpeeds { get; init; } = [];

    /// <summary>tok/s of the reference build for one task; 0 when it hasn't been measured.</summary>
    public int ReferenceSpeed(string task) =>
        ReferenceSpeeds.FirstOrDefault(s => s.Task == task)?.TokensPerSecond ?? 0;

    public string ReferenceBuild { get; init; } = "";

    public string CloudModel { get; init; } = "";

    public int CloudSpeed { get; init; }

    /// <summary>What this one is for.</summary>
    public string Tagline { get; init; } = "";

    /// <summary>Stated typical tok/s; null to use the measured figure.</summary>
    public int? StatedTypicalSpeed { get; init; }

    /// <summary>Measured typical tok/s.</summary>
    public int MeasuredTypicalSpeed => (int)Math.Round(
        Speeds.Where(s => s.Task != "Prompt processing").Average(s => (double)s.TokensPerSecond));

    /// <summary>Typical tok/s, measured or stated.</summary>
    public int TypicalSpeed => StatedTypicalSpeed ?? MeasuredTypicalSpeed;

    /// <summary>Fastest generation of any task.</summary>
    public int PeakSpeed => Speeds.Where(s => s.Task != "Prompt processing").Max(s => s.TokensPerSecond);

    /// <summary>Speedup over stock llama.cpp.</summary>
    public double TypicalSpeedup => LlamaTypicalSpeed > 0 ? (double)TypicalSpeed / LlamaTypicalSpeed : 0;

    /// <summary>Speedup over stock llama.cpp at the peak.</summary>
    public double PeakSpeedup => Speeds.Max(s => Speedup(s.Task));

    /// <summary>
    /// VramPerTokenMb is in MB, so dividing by 1024 turns the KV cache into GB before it is added
    /// to the fixed part. For example, 10 GB fixed at 0.5 MB per token with a 32768-token context
    /// gives 10 + 16384 / 1024 = 26 GB. The estimate grows linearly with ctx, and a context of 0
    /// gives just VramFixedGb.
    /// </summary>
    public double EstVramGb(int ctx) => VramFixedGb + ctx * VramPerTokenMb / 1024.0;

    public bool ContextOnDemand { get; init; } = false;
}
