using System.Net.Http;
using System.Text.Json;

namespace Syrinix.Services;

/// <summary>One event from a streaming completion.</summary>
public sealed record StreamEvent(string? Reasoning = null, string? Content = null, int? Tokens = null,
    double? DecodeMs = null, int? PrefillDone = null, int? PrefillTotal = null, string? Finish = null,
    Timings? Stats = null, string? Error = null,
    string? ErrorCode = null,
    IReadOnlyList<ToolCall>? ToolCalls = null,
    int? Status = null)
{
    /// <summary>Prompt size from the usage block (also when the context was exceeded).</summary>
    public int? PromptTokens { get; init; }
    /// <summary>Cached prompt tokens; when the context was exceeded, the context length.</summary>
    public int? CachedTokens { get; init; }
}
