using Syrinix.Engine;
using System.Runtime.CompilerServices;

namespace Syrinix.Services.Knowledge;

/// <summary>
/// Parsed document with extracted sections and page count.
/// </summary>
public sealed record ParsedDocument(
    List<Section> Sections,
    int Pages,
    string? Note = null);
