namespace Syrinix.Services.Code;

/// <summary>A workspace inventory taken by <see cref="Snapshots.Take"/>: every file by relative path.</summary>
public sealed class Snapshot
{
    public string Root { get; set; } = "";
    /// <summary>UTC time the inventory was taken.</summary>
    public DateTime At { get; set; }
    /// <summary>Relative path (forward slashes) to file entry; case-insensitive like the Windows file system.</summary>
    public Dictionary<string, SnapFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>True when the walk stopped at <see cref="Snapshots.MaxFiles"/>.</summary>
    public bool Truncated { get; set; }
}

/// <summary>One file in a snapshot: size, last write time (ticks, UTC) and the blob hash of its bytes.</summary>
public sealed class SnapFile
{
    public long Size { get; set; }
    public long Ticks { get; set; }
    /// <summary>Null when the bytes were not stored (too large, over budget or unreadable).</summary>
    public string? Hash { get; set; }
}

/// <summary>One changed file between two snapshots: status, added/removed lines, and whether it is binary or too large to diff.</summary>
public sealed record FileChange(string Path, string Status, int Add, int Del, bool Binary, bool Big);
