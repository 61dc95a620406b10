using System;
using System.Collections.Generic;
using System.IO;

namespace Syrinix.Services;

/// <summary>
/// One downloadable weight belonging to the model pack a product needs.
/// The size + sha256 here are the exact bytes of the published file; <see cref="Url"/>
/// is where they can be downloaded from.
/// </summary>
public sealed record ModelFile(
    string Name,      // on-disk / in-request name passed to llama-server
    long   Size,      // bytes
    string Sha256,    // hex, lower-case; verified before the file is adopted
    string? Url = null,   // direct download URL
    bool   Bundled = false) {
    /// <summary>Optional human-readable tag shown alongside the model name (e.g. "128K context").
    /// When null the UI falls back to <see cref="Name"/>.</summary>
    public string? Label { get; init; }

    /// <summary>The label to show for this model pack in the UI.</summary>
    public string Display => Label ?? Name;

    /// <summary>Previous on-disk filenames this entry used to go by. When the
    /// current name isn't present but one of these is (and its size still
    /// matches), <see cref="Locate"/> renames that file into place instead of
    /// re-downloading a multi-gigabyte weight that's already on disk.</summary>
    public IReadOnlyList<string> OldNames { get; init; } = Array.Empty<string>();

    /// <summary>Where this file, if it is already on disk with the right size, lives —
    /// or null when it has to be fetched. One function on purpose: the checks the UI
    /// makes and the downloader acts on have to agree, or "ready" shows on a model that
    /// then re-downloads.</summary>
    /// <remarks>
    /// A renamed entry (<see cref="OldNames"/>) keeps its weights: if the old name is on
    /// disk, the file is moved to the new name rather than re-downloaded. The rename only
    /// happens when the old file's size matches the manifest, so an old copy of a different
    /// size is re-fetched, not adopted. <b>Move, not copy</b> on purpose, so no second copy
    /// of the weight ends up on disk.
    /// </remarks>
    public string? Locate(string dir) {
        string cur = Path.Combine(dir, Name);
        // A current-name file of the wrong size returns null without looking at OldNames, so a
        // partial file under the new name is re-fetched even when an old copy would match.
        if (File.Exists(cur)) {
            // The size check is a completeness gate, not an identity one — a sha256 sweep
            // of a multi-gigabyte file isn't worth doing every run. A same-size corrupt copy
            // is the trade we accept; the sha256 still governs every download and replacement.
            return new FileInfo(cur).Length == Size ? cur : null;
        }

        // OldNames are tried in list order and the first size match wins; later old copies stay
        // where they are.
        foreach (string old in OldNames) {
            string p = Path.Combine(dir, old);
            // A wrong-size old copy is skipped and left on disk, not deleted.
            if (!File.Exists(p) || new FileInfo(p).Length != Size) { continue; }
            try {
                // Reaching here means the current name was absent at the check above.
                File.Move(p, cur); // same volume → atomic; no second copy on disk
                return cur;
            } catch {
                // Can't move it right now (usually a handle we didn't know about); use the
                // file where it is rather than fail the install.
                return p;
            }
        }
        // Null covers an empty OldNames list and a case where no old copy matches the size.
        return null;
    }
}
