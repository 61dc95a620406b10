namespace Copilot;

internal sealed partial class CopilotService
{
    /// <summary>Suggestion kinds.</summary>
    private static class Kinds
    {
        /// <summary>
        /// Each value equals its constant's name, so renaming a constant leaves the string it
        /// stands for unchanged.
        /// </summary>
        public const string ActionPrefix = "ActionPrefix";
        public const string Ask = "Ask";
        public const string Explore = "Explore";
        public const string Outline = "Outline";
        public const string Replace = "Replace";
        public const string Reply = "Reply";
        public const string Search = "Search";
        public const string Summarize = "Summarize";
        public const string Translate = "Translate";
        public const string Write = "Write";
    }

    /// <summary>How an answer is delivered.</summary>
    private static class Modes
    {
        /// <summary>
        /// Each value equals its constant's name.
        /// </summary>
        public const string Answer = "Answer";
        public const string Field = "Field";
        public const string Insert = "Insert";
    }

    /// <summary>Keys of <see cref="Syrinix.Services.Anywhere.Suggestion.Args"/>.</summary>
    private static class Args
    {
        /// <summary>
        /// Keys in Suggestion.Args; each value equals its constant's name.
        /// </summary>
        public const string Explorer = "Explorer";
        public const string Language = "Language";
        public const string Note = "Note";
        public const string Prompt = "Prompt";
    }
}
