using System;

namespace Syrinix.Services.Knowledge;

/// <summary>A knowledge collection.</summary>
public sealed record Collection(long Id, string Name, int Documents);

/// <summary>An ingested document (file in a collection). A mutable holder whose status fields are updated in place.</summary>
public sealed class KDocument
{
    /// <summary>
    /// Identity and file details are init-only and are fixed once the object is built.
    /// </summary>
    public long Id { get; init; }
    public long CollectionId { get; init; }
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public long Size { get; init; }
    public string StoredPath { get; init; } = "";
    public string SourcePath { get; init; }
    public DateTime Added { get; init; }
    /// <summary>
    /// Every new document starts as "queued". Status, Error, Chunks and Pages have setters so
    /// progress can be written onto this same instance.
    /// </summary>
    public string Status { get; set; } = "queued";
    public string? Error { get; set; }
    public int Chunks { get; set; }
    public int Pages { get; set; }
}

/// <summary>A stored chunk of a document.</summary>
public sealed record ChunkRow(long Id, long DocId, string Location, string Heading, string Text);

/// <summary>Input for a document chunk.</summary>
public sealed record ChunkInput(string Location, string Heading, string Text);

/// <summary>A retrieval candidate: a chunk id plus its vector rank and keyword rank.</summary>
public sealed record Candidate(long ChunkId, double VectorRank, double KeywordRank);
