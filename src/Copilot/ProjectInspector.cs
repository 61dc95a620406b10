/*
 * Builds a JSON description of how to check and run a project folder, with keys, field names and
 * values taken from UiText. InspectProject reads a manifest at the root and, when it exists,
 * parses it as JSON and chooses entries from its sections. Otherwise it looks for a project file,
 * first by fixed names and then by a pattern search. Later fallbacks (script search, fixed files,
 * a top-level script) fill only a slot that is still empty. ResolveSubfolder and FindFiles are the
 * shared helpers, and FindFiles skips folders listed in IgnoredDirs.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Syrinix.Services.Code.Snapshots;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>
/// Inspects a project folder and describes the commands used to validate and run it.
/// </summary>
internal static class ProjectInspector
{
    /// <summary>
    /// Fills at most two keys, UiText.abw() and UiText.Ij(), each an object with three fields.
    /// Because later steps write only null slots, earlier branches win. Any exception ends the
    /// search and returns what was filled so far.
    /// </summary>
    public static JsonObject InspectProject(string rootPath)
    {
        JsonObject result = new JsonObject();
        try
        {
            if (!Directory.Exists(rootPath)) return result;
            // Returns null both for a missing file and for a read error, so callers treat an
            // unreadable file like an absent one.
            string? ReadFileIfExists(string name)
            {
                try
                {
                    string path = Path.Combine(rootPath, name);
                    return File.Exists(path) ? File.ReadAllText(path) : null;
                }
                catch { return null; }
            }
            string? manifest = ReadFileIfExists(UiText.aSg());
            if (manifest != null)
            {
                JsonObject? package = null;
                // On a parse failure package stays null, so build and keys come out null and
                // empty, and only the subfolder fallback below can set UiText.Ij().
                try { package = JsonNode.Parse(manifest) as JsonObject; } catch { }
                JsonObject? build = package?[UiText.aSH()] as JsonObject;
                // OfType drops section entries that are not JSON objects. Contains on the joined
                // string is a substring test, so it can also match part of a longer key.
                string keys = string.Join(UiText.bJ(), new[] { package?[UiText.aSh()], package?[UiText.aSI()] }.OfType<JsonObject>().SelectMany(o => o.Select(p => p.Key)));
                string prefix = Directory.Exists(Path.Combine(rootPath, UiText.aSi())) ? UiText.Bp() : UiText.aSJ();
                if (keys.Contains(UiText.aSj())) result[UiText.abw()] = new JsonObject { [UiText.ani()] = UiText.aQv(), [UiText.cU()] = UiText.aSK(), [UiText.aW()] = prefix + UiText.aSk() };
                // The first matching build entry wins. The second branch applies only when keys
                // lack UiText.aSj(), so it never repeats the UiText.abw() entry set just above.
                if (build?[UiText.ael()] != null) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSL(), [UiText.cU()] = UiText.aSl(), [UiText.aW()] = prefix + UiText.aSM() };
                else if (build?[UiText.aSm()] != null && !keys.Contains(UiText.aSj())) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSL(), [UiText.cU()] = UiText.aSk(), [UiText.aW()] = prefix + UiText.aSk() };
                else if (build?[UiText.aSN()] != null) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSL(), [UiText.cU()] = UiText.aSn(), [UiText.aW()] = prefix + UiText.aSn() };
                else { string? subfolder = ResolveSubfolder(rootPath); if (subfolder != null) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSO(), [UiText.cU()] = UiText.aSo(), [UiText.anA()] = subfolder }; }
            }
            else
            {
                // Fixed names are tried in array order, and the first file that exists wins.
                string? projectFile = new[] { UiText.aSP(), UiText.aSp(), UiText.aFR(), UiText.aSQ() }.FirstOrDefault(name => File.Exists(Path.Combine(rootPath, name)));
                // Considers only top-level matches (depth 0) and drops some names by
                // case-insensitive prefix, suffix or exact name. It sorts the rest so the pick
                // does not depend on file-system order.
                if (projectFile == null)
                    projectFile = FindFiles(rootPath, UiText.aSq(), 0).Select(Path.GetFileName).Where(name => name != null && !name.StartsWith(UiText.BnV(), System.StringComparison.OrdinalIgnoreCase) && !name.EndsWith(UiText.Bnv(), System.StringComparison.OrdinalIgnoreCase) && name != UiText.BnW() && name != UiText.Bnw()).OrderBy(name => name).FirstOrDefault();
                string content = projectFile != null ? ReadFileIfExists(projectFile) ?? UiText.Bp() : UiText.Bp();
                // Concatenating a null string yields just content, so a missing extra file adds
                // nothing.
                string combined = ReadFileIfExists(UiText.aSR()) + content;
                // An exact name match is checked before the regex tests and takes precedence over
                // them.
                if (projectFile == UiText.aSQ()) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSL(), [UiText.cU()] = UiText.aSr(), [UiText.aW()] = UiText.aSS() };
                else if (projectFile != null && Regex.IsMatch(combined, UiText.aSs())) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSL(), [UiText.cU()] = UiText.aST(), [UiText.aW()] = UiText.aSt() + projectFile + UiText.aSU() };
                else if (projectFile != null && Regex.IsMatch(combined, UiText.aSu(), RegexOptions.IgnoreCase)) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSL(), [UiText.cU()] = UiText.aSV(), [UiText.aW()] = UiText.aSv() + projectFile };
                else { string? subfolder = ResolveSubfolder(rootPath); if (subfolder != null) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSO(), [UiText.cU()] = UiText.aSo(), [UiText.anA()] = subfolder }; }
                // The regex here runs on the project file content alone, not on combined.
                if (projectFile != null && result[UiText.Ij()] == null) { bool matches = Regex.IsMatch(content, UiText.aSW()); result[UiText.abw()] = new JsonObject { [UiText.ani()] = matches ? UiText.aQv() : UiText.aQV(), [UiText.cU()] = matches ? UiText.aSX() : UiText.aSw(), [UiText.aW()] = UiText.aSv() + projectFile }; }
            }
            if (result[UiText.abw()] == null)
            {
                var candidates = FindFiles(rootPath, UiText.aSx(), 2);
                string? chosen = null;
                bool preferred = false;
                foreach (string file in candidates)
                {
                    // This read is not guarded, so one failing file jumps to the outer catch and
                    // skips every later fallback.
                    string text = File.ReadAllText(file);
                    // The first qualifying file is kept and replaced once by the first one
                    // matching UiText.aSZ(). For files A (no match), B (match) and C (match) in
                    // that order, B is chosen.
                    if (!text.Contains(UiText.aSY()) && !Regex.IsMatch(text, UiText.aSy(), RegexOptions.IgnoreCase)) { bool match = Regex.IsMatch(text, UiText.aSZ(), RegexOptions.IgnoreCase); if (chosen == null || match && !preferred) { chosen = file; preferred = match; } }
                }
                // Each candidate is read again, and the first file containing the marker text is
                // taken.
                string? marked = candidates.FirstOrDefault(file => File.ReadAllText(file).Contains(UiText.aSY()));
                if (marked != null && result[UiText.Ij()] == null) result[UiText.Ij()] = new JsonObject { [UiText.ani()] = UiText.aSL(), [UiText.cU()] = UiText.aSz(), [UiText.aW()] = UiText.asA() + Path.GetRelativePath(rootPath, marked) + UiText.TP() };
                if (chosen != null) result[UiText.abw()] = new JsonObject { [UiText.ani()] = preferred ? UiText.aQv() : UiText.aQV(), [UiText.cU()] = preferred ? UiText.asB() : UiText.asa(), [UiText.aW()] = UiText.asA() + Path.GetRelativePath(rootPath, chosen) + UiText.TP() };
            }
            if (result[UiText.abw()] == null && File.Exists(Path.Combine(rootPath, UiText.asb()))) result[UiText.abw()] = new JsonObject { [UiText.ani()] = UiText.aQV(), [UiText.cU()] = UiText.asC(), [UiText.aW()] = UiText.asc() };
            if (result[UiText.abw()] == null && File.Exists(Path.Combine(rootPath, UiText.asD()))) result[UiText.abw()] = new JsonObject { [UiText.ani()] = UiText.aQV(), [UiText.cU()] = UiText.asd(), [UiText.aW()] = UiText.asE() };
            if (result[UiText.abw()] == null)
            {
                // Searches the root and one level down, taking the first match in enumeration
                // order.
                string? script = FindFiles(rootPath, UiText.ase(), 1).FirstOrDefault();
                if (script != null) result[UiText.abw()] = new JsonObject { [UiText.ani()] = UiText.aQv(), [UiText.cU()] = Path.GetFileName(script), [UiText.aW()] = UiText.TP() + Path.GetRelativePath(rootPath, script) + UiText.TP() };
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Returns the matching entry name, not a full path, or null when nothing matches.
    /// </summary>
    public static string? ResolveSubfolder(string rootPath)
    {
        var subfolders = new[] { UiText.Bp(), UiText.asF(), UiText.QB(), UiText.asf(), UiText.asG(), UiText.asg(), UiText.asH(), UiText.jx() };
        foreach (string subfolder in subfolders)
        {
            // An empty entry stands for rootPath itself.
            string folder = subfolder.Length == 0 ? rootPath : Path.Combine(rootPath, subfolder);
            if (File.Exists(Path.Combine(folder, UiText.ash()))) return subfolder;
        }
        // Any top-level match of UiText.asI() makes the result UiText.Bp().
        if (FindFiles(rootPath, UiText.asI(), 0).FirstOrDefault() != null) return UiText.Bp();
        return null;
    }

    /// <summary>
    /// Depth 0 searches only rootPath, and each level down lowers the remaining depth by one. A
    /// folder named in IgnoredDirs is skipped along with its whole subtree.
    /// </summary>
    private static System.Collections.Generic.List<string> FindFiles(string rootPath, string searchPattern, int depth)
    {
        var matches = new System.Collections.Generic.List<string>();
        void Collect(string folder, int remaining)
        {
            try
            {
                // Files are added before the subfolders are listed, so if listing fails, this
                // folder's matches are kept and only its subtree is lost.
                matches.AddRange(Directory.GetFiles(folder, searchPattern));
                if (remaining <= 0) return;
                foreach (string child in Directory.GetDirectories(folder))
                {
                    if (!IgnoredDirs.Contains(Path.GetFileName(child))) Collect(child, remaining - 1);
                }
            }
            catch { }
        }
        Collect(rootPath, depth);
        return matches;
    }
}
