namespace Copilot;

/// <summary>Projekteintrag: Kennung, Anzeigename, Ordnerpfad und ob er neu angelegt wurde.</summary>
internal sealed record FileEntry(string Id, string Name, string Path, bool Created);
