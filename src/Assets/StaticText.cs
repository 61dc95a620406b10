// Placeholders for the hidden labels of the main page (generated: one member a name Main.razor uses).
namespace Syrinix;

/// <summary>
/// Each member returns its own name through nameof, so the label shown is the key itself. Renaming
/// a member changes both that text and the name Main.razor has to use.
/// </summary>
public static class StaticText
{
    public static string main_dl_tip => nameof(main_dl_tip);
    public static string main_license_tip2 => nameof(main_license_tip2);
    public static string main_menu_anywhere => nameof(main_menu_anywhere);
    public static string main_menu_api => nameof(main_menu_api);
    public static string main_menu_batch => nameof(main_menu_batch);
    public static string main_menu_chat => nameof(main_menu_chat);
    public static string main_menu_code => nameof(main_menu_code);
    public static string main_menu_knowledge => nameof(main_menu_knowledge);
    public static string main_menu_model => nameof(main_menu_model);
    public static string main_menu_research => nameof(main_menu_research);
    public static string main_nav_anywhere_tip => nameof(main_nav_anywhere_tip);
    public static string main_nav_anywhere_tip2 => nameof(main_nav_anywhere_tip2);
    public static string main_nav_busy_tip => nameof(main_nav_busy_tip);
    public static string main_support_btn => nameof(main_support_btn);
    public static string main_support_tip_licensed => nameof(main_support_tip_licensed);
}
