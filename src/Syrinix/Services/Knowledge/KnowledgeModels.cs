using System;

namespace Syrinix.Services.Knowledge;

/// <summary>A knowledge collection.</summary>
public sealed record Collection(long Id, string Name, int Documents)
{
    /// <summary>The same count as <see cref="Documents"/>, under the name the gateway reads.</summary>
    public int DocumentCount => Documents;
}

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

/// <summary>One retrieved chunk: its document, where it sits, its text, cosine similarity and fused score.</summary>
public sealed record RagHit(long ChunkId, KDocument Doc, string Location, string Heading, string Text, double Similarity, double Score);

/// <summary>A numbered citation under an answer: a knowledge chunk (DocId, Path) or a web page (Url).</summary>
public sealed class SourceRef
{
    public int Index { get; set; }
    public long DocId { get; set; }
    public string Name { get; set; } = "";
    public string Location { get; set; } = "";
    public string? Path { get; set; }
    public double Similarity { get; set; }
    public string Snippet { get; set; } = "";
    /// <summary>Null for a knowledge source.</summary>
    public string? Url { get; set; }
}
