namespace Syrinix.Services.Anywhere;

/// <summary>One action the engine can perform on the selection.</summary>
public sealed record AnywhereVerb(
    string Id,
    string Label,
    string Icon,
    bool Rewrite,
    bool NeedsText,
    string Instruction);
