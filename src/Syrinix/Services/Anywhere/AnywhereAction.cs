namespace Syrinix.Services.Anywhere;

/// <summary>A user-defined Anywhere action, kept in settings: its name, what the AI should do, and whether the result replaces the selection.</summary>
public sealed class AnywhereAction
{
    public string Name { get; set; } = "";
    public string Prompt { get; set; } = "";
    /// <summary>True writes over the selection; false shows the answer next to it.</summary>
    public bool Replace { get; set; }
}
