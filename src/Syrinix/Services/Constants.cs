namespace Syrinix.Services;

/// <summary>The pages of the main window.</summary>
public enum AppPage { Model, Chat, Anywhere, Code, Api, Batch, Knowledge, Remote, Research, Settings }

/// <summary>Chat message roles.</summary>
public static class ChatRoles
{
    public const string User = "user";
}

/// <summary>Default labels of new items.</summary>
public static class Strings
{
    public const string NewChat = "NewChat";
}

/// <summary>Toast kinds passed to <see cref="UiState.Notify"/>.</summary>
public static class ToastVariant
{
    public const string Success = "success";
    public static string Error => Assets.UiText.cD(); // the kind UiState.Bad names
}

/// <summary>Message lookup: a key stands for its own text.</summary>
public static class L
{
    public static string T(string key) => key;
}

/// <summary>Status texts of the model-folder move.</summary>
public static class CopyLang
{
    public static class Lang
    {
        public const string Copying = "Copying";
        public const string Moved = "Moved";
        public const string Moved_models_folder = "Moved_models_folder";
        public const string Cancelled = "Cancelled";
        public const string Move_reverted = "Move_reverted";
        public const string __fix_the_settings_by_hand_ = "__fix_the_settings_by_hand_";
        public const string __stopped_at_the_copy = "__stopped_at_the_copy";
    }
}
