/*
 * Immutable records holding individual search hits and each engine's collected results, error and
 * timing.
 */
using System.Collections.Generic;

namespace Syrinix.Services.Web;

public sealed record SearchHit(string Url, string Title, string Snippet, string Engine, int Rank, string? Date = null);
public sealed record EngineResult(string Engine, List<SearchHit> Hits, string Error, double Ms);
