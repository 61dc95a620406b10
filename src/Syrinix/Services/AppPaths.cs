using System.IO;

namespace Syrinix.Services
{
    /// <summary>Every folder the app reads or writes.</summary>
    public static class AppPaths
    {
        public const string Product = "app.example";
        /// <summary>The display name.</summary>
        public const string Name = "5090AI";
        public const string Company = "Example Vendor Inc";
        public const string CompanyUrl = "https://vendor.example";

        /// <summary>Per-user folder under local app data, writable without elevation.</summary>
        public static string DataDir { get; } = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Assets.UiText.ProductFolder())).FullName;

        /// <summary>
        /// Created on first use of the class. An existing folder is kept as it is.
        /// </summary>
        public static string ChatsDir { get; } = Directory.CreateDirectory(Path.Combine(DataDir, Assets.UiText.ChatsFolder())).FullName;
        public static string LogsDir { get; } = Directory.CreateDirectory(Path.Combine(DataDir, Assets.UiText.LogsFolder())).FullName;

        /// <summary>Per-user model folder inside the data folder.</summary>
        public static string UserModelsDir => Path.Combine(DataDir, Assets.UiText.ModelsFolder());

        /// <summary>The app's own folder.</summary>
        public static string InstallDir { get; } = AppContext.BaseDirectory.TrimEnd('\\');
        /// <summary>
        /// Null when no marker is found within eight levels.
        /// </summary>
        public static string? DevRoot { get; } = FindDevRoot();

        /// <summary>True when the marker file of a packaged install sits under the app's folder.</summary>
        public static bool Packaged { get; } = File.Exists(Path.Combine(InstallDir, Assets.UiText.PackageMarkerDir(), Assets.UiText.PackageMarkerSubDir(), Assets.UiText.PackageMarkerFile()));

        /// <summary>Where models go by default: next to the app, or, for a copy running straight
        /// from a repository, in a folder under that repository so a build finds the models
        /// already there. A folder the user picks overrides it: see <see cref="SettingsService.ModelFolder"/>.</summary>
        public static string DefaultModelsDir { get; } = Packaged || DevRoot == null
            ? Path.Combine(InstallDir, Assets.UiText.ModelsFolder())
            : Path.Combine(DevRoot, Assets.UiText.DevModelsParent(), Assets.UiText.ModelsFolder());

        /// <summary>Canonical, so two spellings of one folder (a trailing slash, a forward
        /// slash, upper case on a case-insensitive volume) are still seen as the same folder.</summary>
        public static string Normalize(string dir) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        public static bool SameDir(string? a, string? b)
        {
            // A null or invalid path makes GetFullPath throw, which counts as different folders.
            // The comparison ignores case on every volume.
            try { return string.Equals(Normalize(a!), Normalize(b!), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        static string? FindDevRoot()
        {
            // Walk up at most eight folders looking for the repository's marker file.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The starting folder counts as the first of the eight levels. The loop stops early at
            // the drive root.
            for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, Assets.UiText.RepoMarkerFile())))
                    return dir.FullName;
            return null;
        }

        /// <summary>Write through a temporary file and an atomic rename, so a crash mid-write
        /// never leaves a chat or setting half-saved.</summary>
        public static void WriteAtomic(string path, string text)
        {
            // The temporary file sits beside the target on the same volume, so the move is a
            // rename rather than a copy.
            var tmp = path + Assets.UiText.TempSuffix();
            File.WriteAllText(tmp, text);
            // overwrite replaces the previous file in one step.
            File.Move(tmp, path, overwrite: true);
        }
    }
}
