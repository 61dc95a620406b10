using System.Globalization;

namespace Syrinix.Components;

/// <summary>Icon names for <see cref="Icon"/> on the knowledge page.</summary>
public static class Glyph
{
    /// <summary>
    /// Each value is the icon's name exactly as it is written.
    /// </summary>
    public const string Book = "Book";
    public const string Delete = "Delete";
    public const string DiskError = "DiskError";
    public const string Download = "Download";
    public const string File = "File";
    public const string FileAdd = "FileAdd";
    public const string Files = "Files";
    public const string Globe = "Globe";
    public const string Image = "Image";
    public const string Layers = "Layers";
    public const string Retry = "Retry";
    public const string Search = "Search";
    public const string Table = "Table";
    public const string Upload = "Upload";
    public const string Warning = "Warning";
}

/// <summary>Text lookup for the licence components: a key stands for its own text.</summary>
public static class Loc
{
    /// <summary>Culture for numbers shown in the plan cards.</summary>
    public static CultureInfo Lang => CultureInfo.CurrentCulture;

    /// <summary>
    /// Returns the key unchanged, so every licence text shows its key name.
    /// </summary>
    public static string _(string key) => key;
}

/// <summary>Keys passed to <see cref="Loc._"/>.</summary>
public static class Keys
{
    /// <summary>Paywall.</summary>
    public static class Pay
    {
        /// <summary>
        /// Values equal their names, and Loc._ returns them as the shown text.
        /// </summary>
        public const string Title = "Title";
        public const string ChangeEmail = "ChangeEmail";
        public const string SeePlans = "SeePlans";
    }

    /// <summary>PlanCard.</summary>
    public static class Pl
    {
        /// <summary>
        /// Values equal their names; Loc._ shows "Plan20" as "Plan20". Numbers use Lang, read anew
        /// at each access.
        /// </summary>
        public const string LicenseModalBuy = "LicenseModalBuy";
        public const string LicenseModalLicense = "LicenseModalLicense";
        public const string LicenseModalUnlocked = "LicenseModalUnlocked";
        public const string Plan20 = "Plan20";
        public const string Plan201 = "Plan201";
        public const string Plan202 = "Plan202";
        public const string Plan203 = "Plan203";
        public const string Plan204 = "Plan204";
        public const string Plan205 = "Plan205";
        public const string Plan206 = "Plan206";
        public const string Plan207 = "Plan207";
        public const string Plan208 = "Plan208";
        public const string Plan209 = "Plan209";
        public const string Plan210 = "Plan210";
        public const string Plan211 = "Plan211";
        public const string Plan212 = "Plan212";
    }
}
