namespace Syrinix;

/// <summary>Icon names for <see cref="Syrinix.Components.Icon"/> in the main window; some are also shortcut keys.</summary>
public static class IconName
{
    public const string Beat10 = "Beat10";
    public const string Beat16 = "Beat16";
    public const string Beat18 = "Beat18";
    public const string Bell = "Bell";
    public const string Checkmark = "Checkmark";
    public const string Cog = "Cog";
    public const string Cursor = "Cursor";
    public const string Disc = "Disc";
    public const string Mug = "Mug";
    public const string Phone = "Phone";
    public const string Shield = "Shield";
    public const string Skip = "Skip";
    public const string Undo = "Undo";
    public const string User = "User";
}
