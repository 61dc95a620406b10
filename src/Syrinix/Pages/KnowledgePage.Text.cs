namespace Syrinix.Pages;

public partial class KnowledgePage
{
    /// <summary>Texts of the knowledge page.</summary>
    private static class Text
    {
        /// <summary>
        /// Each text is its constant's own name.
        /// </summary>
        public const string ResumeDownload = "ResumeDownload";
        public const string PreferenceDownloadOnce = "PreferenceDownloadOnce";
        public const string AlreadyImportedEverything = "AlreadyImportedEverything";
        public const string CollectionAlreadyExists = "CollectionAlreadyExists";
        public const string ImportFailed = "ImportFailed";
        public const string ListSeparator = "ListSeparator";
    }
}
