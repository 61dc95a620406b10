namespace Syrinix.Services.Anywhere;

/// <summary>Values of AppSettings.AutopilotMode.</summary>
public static class AnywhereMode
{
    public const string Ask = "Ask";
    public const string On = "On";
}

/// <summary>Values of AppSettings.CopilotLevel.</summary>
public static class CopilotLevels
{
    public const string Quiet = "Quiet";
    public const string Chatty = "Chatty";
    public const string Generous = "Generous";
}

/// <summary>Values of AppSettings.CopilotStyle.</summary>
public static class CopilotStyles
{
    public const string Bubble = "Bubble";
    public const string Underline = "Underline";
}

/// <summary>Values of AppSettings.CopilotLanguage besides a language name.</summary>
public static class CopilotLanguages
{
    public const string Auto = "Auto";
}

/// <summary>Values of <see cref="Suggestion.InsertMode"/>.</summary>
public static class Commands
{
    public const string Replace = "Replace";
}

/// <summary>Values of <see cref="AnywhereSession.Mode"/>.</summary>
public static class ResultModes
{
    public const string Default = "Default";
}

/// <summary>Kinds of an item column.</summary>
public static class ItemKind
{
    public const string Title = "Title";
}
