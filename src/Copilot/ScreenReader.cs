/*
 * Works out what the window in front of the user shows and, where possible, the file behind it,
 * then labels the page. LoadDeepContentAsync is the main path. It finds a path through
 * FindFilePathAsync, which calls ResolveFilePath to try the address, the shell selection, the
 * title, the process command line, recent shortcuts and a bounded folder search. It then reads the
 * file with ReadDocumentTextAsync or a lab profile, or falls back to UI Automation text from
 * ReadAutomationTextAsync, and finally computes facts and runs DescribePage. Three static
 * dictionaries cache paths, document text and whole results; each is locked on itself and cleared
 * outright once it grows past a fixed count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Automation;
using Syrinix.Services.Anywhere;
using Syrinix.Services.Knowledge;
using UiText = Assets.UiText;

namespace Copilot;

internal static class ScreenReader
{
    /// <summary>
    /// Exclusive upper bound on file size for reading document text; 209,715,200 bytes is 200 ×
    /// 1024 × 1024, so a file of exactly 200 MiB is already skipped.
    /// </summary>
    public const long MaxFileBytes = 209_715_200L;
    /// <summary>
    /// Also used to cut file text in LoadDeepContentAsync, so file text and automation text share
    /// one length ceiling in characters.
    /// </summary>
    public const int UiTextLimit = 600_000;                   // UIA text cap

    /// <summary>
    /// Access right that is enough to query another process's command line without requesting full
    /// query rights.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// Information class that makes NtQueryInformationProcess write a UNICODE_STRING describing the
    /// command line into the buffer, as read in GetCommandLineArgs.
    /// </summary>
    private const int ProcessCommandLineInformation = 60;

    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
    private static extern int NtQueryInformationProcess(nint process, int infoClass, nint buffer, int length, out int returnLength);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Splits a command line with the shell's quoting rules; the returned array must be released
    /// with LocalFree, as GetCommandLineArgs does.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
    private static extern nint CommandLineToArgvW(string commandLine, out int count);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Extensions whose files are worth reading. The set contains every entry of OfficeExtensions,
    /// which is why GetFileKind tests the office set first.
    /// </summary>
    private static readonly HashSet<string> ReadableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        UiText.aPj(), UiText.aPK(), UiText.aol(), UiText.aUl(), UiText.aEj(), UiText.aPk(), UiText.BaW(),
        UiText.aoK(), UiText.aok(), UiText.aoL(), UiText.aon(), UiText.aEA(), UiText.aoN(), UiText.aPm(),
        UiText.aEJ(), UiText.aEk(), UiText.aEe(), UiText.aoO(), UiText.aoM(), UiText.aEL(), UiText.aEi(),
        UiText.aEM(), UiText.aPL(), UiText.aEH(), UiText.adx(), UiText.adY(), UiText.ady(), UiText.adZ(),
        UiText.aEd(), UiText.aEE(), UiText.aEK(), UiText.aEG(), UiText.aEN(), UiText.aEm(), UiText.aEF(),
        UiText.aEB(), UiText.adz(), UiText.aEc(), UiText.aEI(), UiText.aEh(), UiText.aEC(), UiText.aPP(),
        UiText.aEf(), UiText.aPr(), UiText.aEl(), UiText.aPv(), UiText.aPu(), UiText.aPV(), UiText.aPT(),
    };

    /// <summary>
    /// Subset of ReadableExtensions that GetFileKind maps to the office kind.
    /// </summary>
    private static readonly HashSet<string> OfficeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        UiText.adx(), UiText.adY(), UiText.ady(), UiText.adZ(), UiText.aEd(), UiText.aEE(), UiText.aEK(),
        UiText.aEG(), UiText.aEN(), UiText.aEm(), UiText.aEF(), UiText.aEB(), UiText.adz(), UiText.aEc(),
        UiText.aEI(), UiText.aEh(), UiText.aEC(), UiText.aPP(), UiText.aEf(), UiText.aPr(), UiText.aEl(),
        UiText.aEH(), UiText.aPv(),
    };

    /// <summary>
    /// Resolved file path per window key (handle, title, address), stamped with
    /// Environment.TickCount64. Null results are stored too, so a failed lookup is not retried
    /// until its 30-second entry expires.
    /// </summary>
    private static readonly Dictionary<string, (long Stamp, string? Text)> PathCache = new();
    /// <summary>
    /// Whole DeepContent results per window key, reused for up to 60 seconds under the conditions
    /// checked in LoadDeepContentAsync.
    /// </summary>
    private static readonly Dictionary<string, (long Stamp, DeepContent Content)> DeepCache = new();
    /// <summary>
    /// Extracted document text per file path, stamped with the file's last write time so that an
    /// edited file is read again.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Stamp, string Text)> TextCache = new();
    private static readonly Regex ShopUrlPattern = new(@"https?://(?:www\.)?(?:shopping\.naver|smartstore\.naver|brand\.naver|naver\.me|coupang|11st|gmarket|auction|wadiz|tmon|kurly|ohou|coopang|ssg|danawa|ebay|amazon|aliexpress|rakuten|etsy)\.[^\s]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Shopping action words in Korean and English, such as add to cart or checkout. DescribePage
    /// tests them only against the captured window text.
    /// </summary>
    private static readonly Regex CartPattern = new(@"장바구니|위시리스트|wishlist|바로구매|장바구니에 담|수량|배송비|옵션 선택|add to cart|buy now|check.?out",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A price: a currency sign or code followed by at least three digits or commas, or at least
    /// four digits or commas followed by the won character. For example, $ 1,299 and 12,000원 both
    /// match.
    /// </summary>
    private static readonly Regex PricePattern = new(@"(?:₩|￦|KRW|USD|\$)\s?[\d,]{3,}|[\d,]{4,}\s?원",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// An absolute Windows path: drive letter, colon and backslash, then the shortest run of
    /// allowed characters up to a dot and a 2–5 character alphanumeric extension. The extension
    /// must be followed by the end, whitespace, a quote or a pipe, so in C:\Docs\plan.docx | Editor
    /// it matches C:\Docs\plan.docx.
    /// </summary>
    private static readonly Regex FilePathPattern = new(@"[A-Za-z]:\\[^\r\n|*?""<>]*?\.[A-Za-z0-9]{2,5}(?=$|[\s""|])",
        RegexOptions.Compiled);

    /// <summary>
    /// Classifies by extension in priority order: LabRunner's reserved names give "excel", then the
    /// office set, then the readable set, else a default kind. Every office extension is also
    /// readable, so swapping the last two tests would make the office kind unreachable.
    /// </summary>
    public static string GetFileKind(string path)
    {
        string extension = Path.GetExtension(path);
        if (LabRunner.ReservedNames.Contains(extension)) return "excel";
        if (OfficeExtensions.Contains(extension)) return UiText.CJ();
        if (ReadableExtensions.Contains(extension)) return UiText.aCk();
        return UiText.Bbt();
    }

    /// <summary>
    /// Returns a file's text, reusing TextCache while the last write time is unchanged. Files
    /// DocumentParser supports are parsed with a 15-second limit linked to the caller's token, and
    /// their sections are joined; reserved extensions and everything else are read as plain text. A
    /// timeout returns null without logging. A caller cancellation fails the filter, falls into the
    /// general handler and is logged, so it too returns null instead of throwing.
    /// </summary>
    public static async Task<string?> ReadDocumentTextAsync(string path, CancellationToken token)
    {
        try
        {
            // Read before parsing, so the stored stamp is the file as it was when reading began; a
            // write during parsing leaves an older stamp and the next call reads again.
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            lock (TextCache)
            {
                if (TextCache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
                    return cached.Text;
            }

            string text;
            if (DocumentParser.Supported(path)
                && !LabRunner.ReservedNames.Contains(Path.GetExtension(path)))
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(15000);
                ParsedDocument document = await DocumentParser.ParseAsync(path, timeout.Token);
                text = string.Join(UiText.Ym(), document.Sections.Select(section => section.Text));
            }
            else
            {
                text = await File.ReadAllTextAsync(path, token);
            }

            lock (TextCache)
            {
                // Clearing everything once more than 20 entries exist bounds memory without
                // tracking use; the table holds at most 21 paths.
                if (TextCache.Count > 20) TextCache.Clear();
                TextCache[path] = (stamp, text);
            }
            return text;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception)
        {
            AnywhereController.Log(UiText.Brq() + exception.Message);
            return null;
        }
    }

    /// <summary>What the page really contains: its visible text from the UI
    /// Automation TextPattern (covers virtualized/off-screen content the OCR
    /// never sees), and the links the page itself publishes. Capped in time
    /// and size; any failure degrades to whatever completed, then to
    /// nothing - never an exception.</summary>
    public static Task<(string? Text, List<PageLink> Links)> ReadAutomationTextAsync(nint hwnd, bool includeLinks, int timeoutMs)
        => ScreenContextReader.RunWithTimeout<(string?, List<PageLink>)>(() =>
        {
            // Created outside the try so the outer handler can still return links gathered before
            // a failure.
            var links = new List<PageLink>();
            try
            {
                // FromHandle and the search can throw for a window that has closed; the outer
                // catch turns that into no text.
                var document = FindLargestDocument(AutomationElement.FromHandle(hwnd));
                if (document is null || !document.TryGetCurrentPattern(
                        TextPattern.Pattern, out var pattern)) return (null, links);
                // Passing a maximum length stops the provider at UiTextLimit characters instead of
                // transferring the whole document.
                var text = ((TextPattern)pattern).DocumentRange.GetText(UiTextLimit);
                if (includeLinks)
                {
                    try
                    {
                        // One cross-process round trip for every link's name and value.
                        var request = new CacheRequest
                        {
                            TreeScope = TreeScope.Element,
                            AutomationElementMode = AutomationElementMode.None,
                        };
                        // AutomationElementMode.None caches values without a live element
                        // reference. Each hyperlink below can therefore be read only through
                        // Cached and GetCachedPropertyValue; reading Current on it would fail.
                        request.Add(AutomationElement.NameProperty);
                        request.Add(ValuePattern.ValueProperty);
                        // The request applies to FindAll calls made on this thread while it is
                        // active, which is why the search sits inside this using block.
                        using (request.Activate())
                        {
                            var hyperlinks = document.FindAll(TreeScope.Descendants,
                                new PropertyCondition(AutomationElement.ControlTypeProperty,
                                    ControlType.Hyperlink));
                            var seen = new HashSet<string>();
                            foreach (AutomationElement hyperlink in hyperlinks)
                            {
                                // The check runs before adding, so the list never exceeds 3,000
                                // links.
                                if (links.Count >= 3_000) break;
                                string name; string url;
                                try
                                {
                                    // A hyperlink whose cached values cannot be read is skipped
                                    // rather than ending the loop.
                                    name = NativeMethods.CollapseAndTruncate(hyperlink.Cached.Name, 200);
                                    url = hyperlink.GetCachedPropertyValue(ValuePattern.ValueProperty)
                                        as string ?? "";
                                }
                                catch { continue; }
                                // Keeps links whose name has at least two characters and whose
                                // address starts with http, which also admits https. Name and
                                // address are joined by the unit-separator character, so the same
                                // text pointing at two addresses gives two links, while an exact
                                // repeat gives one.
                                if (name.Length < 2
                                    || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                    || !seen.Add(name + "\x1f" + url)) continue;
                                links.Add(new PageLink(name, url));
                            }
                        }
                    }
                    catch { }
                }
                // Normalized to the same limit; a failure in the link pass leaves the text intact
                // because that pass has its own catch.
                return (ScreenContextReader.NormalizeText(text, UiTextLimit), links);
            }
            catch { return (null, links); }
        }, timeoutMs, (null, new List<PageLink>()));

    // The live document is the largest visible one.
    private static AutomationElement? FindLargestDocument(AutomationElement root)
    {
        // Collects every Document element beneath the window, at any depth.
        AutomationElementCollection documents = root.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty,
                ControlType.Document));
        AutomationElement? largest = null;
        double largestArea = 0;
        foreach (AutomationElement element in documents)
        {
            try
            {
                // Offscreen documents are skipped. An element that throws while being read, for
                // example because it vanished, is ignored by the catch.
                if (element.Current.IsOffscreen) continue;
                var bounds = element.Current.BoundingRectangle;
                // An empty rectangle scores zero. Because the test is strictly greater than the
                // running best, a document with no area is never returned, nor is one without
                // TextPattern; ties keep the first one found.
                double area = bounds.IsEmpty ? 0 : bounds.Width * bounds.Height;
                if (area > largestArea && element.TryGetCurrentPattern(
                        TextPattern.Pattern, out _)) { largestArea = area; largest = element; }
            }
            catch { }
        }
        return largest;
    }

    // The file behind the window, cached briefly per window, title and address.
    public static async Task<string?> FindFilePathAsync(ScreenContext context)
    {
        // Same key format that LoadDeepContentAsync uses for DeepCache.
        string key = $"{context.Hwnd}\x1f{context.Title}\x1f{context.Url}";
        long now = Environment.TickCount64;
        lock (PathCache)
        {
            // Entries younger than 30 seconds are returned as they are, including a stored null.
            if (PathCache.TryGetValue(key, out var cached) && now - cached.Stamp < 30_000)
                return cached.Text;
        }

        string? path = null;
        try
        {
            // Resolution touches the file system, another process and COM, so it runs on a pool
            // thread; an exception is logged and treated as no path.
            path = await Task.Run(() => ResolveFilePath(context));
        }
        catch (Exception exception)
        {
            AnywhereController.Log(UiText.BrR() + exception.Message);
        }

        // Re-validates whatever ResolveFilePath found. The file must exist now and carry a
        // readable extension, so a file: address pointing at a file with any other extension is
        // dropped.
        if (path is not null
            && (!File.Exists(path) || !ReadableExtensions.Contains(Path.GetExtension(path))))
            path = null;

        lock (PathCache)
        {
            if (PathCache.Count > 200) PathCache.Clear();
            // The stamp is the time the lookup began, so the 30 seconds count from then.
            PathCache[key] = (now, path);
        }
        return path;
    }

    // The file: from a file address, the shell window's selection, the title,
    // the process command line, recent items, then the usual folders.
    private static string? ResolveFilePath(ScreenContext context)
    {
        string? url = context.Url;
        if (url is { Length: > 0 } && (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || FilePathPattern.IsMatch(url)))
        {
            // A file: address is converted to a local path through Uri. Any other address that
            // merely contains a path is tried whole, so it succeeds only when the entire address
            // is that path.
            string candidate = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                     && Uri.TryCreate(url, UriKind.Absolute, out var fileUri)
                ? fileUri.LocalPath : url;
            if (File.Exists(candidate)) return candidate;
        }
        // When the process matches this value, the shell selection decides alone: its result is
        // returned even when null, and the title-based steps below are not tried.
        if (context.Process == UiText.awo()) return GetSelectedFile(context.Hwnd);

        // Full paths written in the title are tried first, in order of appearance.
        foreach (Match match in FilePathPattern.Matches(context.Title))
            if (File.Exists(match.Value)) return match.Value;

        // Every later step searches by bare file name, so a title with no usable name ends the
        // search.
        List<string> names = ExtractFileNames(context.Title);
        if (names.Count == 0) return null;

        // Index 0 is the program itself. An argument is accepted when it is longer than three
        // characters, ends with one of the title's names and exists. GetFullPath makes a relative
        // argument absolute against this process's current directory.
        foreach (string argument in GetCommandLineArgs(context.Pid).Skip(1))
        {
            string candidate = argument.Trim('"');
            if (candidate.Length > 3
                && names.Any(name => candidate.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                && File.Exists(candidate)) return Path.GetFullPath(candidate);
        }

        // The Recent folder holds shortcuts named after opened files, for example plan.docx.lnk
        // for plan.docx; ResolveShortcut reads the target without the shell.
        string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        foreach (string name in names)
        {
            string shortcut = Path.Combine(recent, name + ".lnk");
            if (!File.Exists(shortcut)) continue;
            string? target = ResolveShortcut(shortcut);
            if (target is not null && File.Exists(target)) return target;
        }

        // An unset environment variable gives an empty string, which Where(Directory.Exists)
        // removes along with any missing folder. Distinct drops a folder that appears twice.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                          "Downloads"),
            Environment.GetEnvironmentVariable("OneDrive") ?? "",
        }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);

        // Across all roots and names, the newest last write wins. The visited counter is shared by
        // reference through every FindFiles call, so the 6,000-directory budget covers the whole
        // search, not each root.
        FileInfo? newest = null;
        int visited = 0;
        foreach (string root in roots)
            foreach (string name in names)
            foreach (FileInfo file in FindFiles(root, name, 2, ref visited))
                if (newest is null || file.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = file;

        return newest?.FullName;
    }

    /// <summary>
    /// Checks for the name directly in the directory, then recurses into subdirectories until depth
    /// runs out; depth 2 covers the root, its children and their children. An exception such as
    /// access denied ends this level early but keeps what was found, including results already
    /// added from deeper calls.
    /// </summary>
    private static List<FileInfo> FindFiles(string directory, string name, int depth, ref int visited)
    {
        var found = new List<FileInfo>();
        try
        {
            var file = new FileInfo(Path.Combine(directory, name));
            if (file.Exists) found.Add(file);
            // Stops descending once the shared counter has passed 6,000, though the direct check
            // above has already run.
            if (depth <= 0 || visited > 6_000) return found;
            foreach (var subdirectory in Directory.EnumerateDirectories(directory))
            {
                if (++visited > 6_000) break;
                string leaf = Path.GetFileName(subdirectory);
                // Dot-prefixed folders, which already include .git, and a few bulky or system
                // folders are not searched.
                if (leaf.StartsWith('.') || leaf is "node_modules" or ".git"
                    or "AppData" or "$Recycle.Bin") continue;
                found.AddRange(FindFiles(subdirectory, name, depth - 1, ref visited));
            }
        }
        catch { }
        return found;
    }

    /// <summary>
    /// Splits a window title on separators set off by spaces (a pipe, hyphen, middle dot or em
    /// dash) and keeps each part that looks like a readable file name. For "● report 2.docx -
    /// Editor", the bullet is stripped and the space-separated number before the extension is
    /// removed, giving report.docx. A name must have 3–200 characters, contain only valid file-name
    /// characters, end with a readable extension and be new, ignoring case.
    /// </summary>
    public static List<string> ExtractFileNames(string title)
    {
        var names = new List<string>();
        foreach (string part in Regex.Split(title, "\\s[|\\-·—]\\s"))
        {
            string name = part.Trim().TrimStart('*', '●', '•', ' ').Trim();

            name = Regex.Replace(name, @"\s+\d+(?=\.[A-Za-z]{2,5}\b)", "",
                               RegexOptions.IgnoreCase).Trim();
            // Trims trailing asterisks and spaces left after the number removal.
            name = name.TrimEnd('*', ' ');
            int length = name.Length;
            if (length >= 3 && length <= 200
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && ReadableExtensions.Contains(Path.GetExtension(name))
                && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// Reads another process's command line and splits it into arguments. Any failure gives an
    /// empty list, or the arguments read before the failure.
    /// </summary>
    public static List<string> GetCommandLineArgs(int processId)
    {
        var arguments = new List<string>();
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero) return arguments;
        // Any nonzero status from the query counts as failure and leaves the list empty.
        nint buffer = Marshal.AllocHGlobal(65536);
        try
        {
            if (NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, 65536, out _) != 0)
                return arguments;
            // The UNICODE_STRING layout is a 16-bit length in bytes, a 16-bit maximum length, then
            // a pointer aligned to pointer size, so the pointer sits at offset IntPtr.Size. The
            // byte length halves to characters, for example 84 bytes to 42 characters.
            ushort length = (ushort)Marshal.ReadInt16(buffer);
            nint text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            if (text == IntPtr.Zero || length == 0) return arguments;
            nint argv = CommandLineToArgvW(Marshal.PtrToStringUni(text, length / 2), out int count);
            if (argv == IntPtr.Zero) return arguments;
            try
            {
                for (int i = 0; i < count; i++)
                    arguments.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size)) ?? "");
            }
            finally
            {
                // The array from CommandLineToArgvW is a single allocation, so one LocalFree also
                // releases the strings.
                LocalFree(argv);
            }
        }
        catch { }
        finally
        {
            // Runs on every path after OpenProcess succeeded, including the early returns inside
            // the try.
            Marshal.FreeHGlobal(buffer);
            CloseHandle(process);
        }
        return arguments;
    }

    /// <summary>
    /// Reads a shell link file's target without COM, following the binary shell-link layout. The
    /// first 32-bit value must be 76, the header size. Flag bit 1 means an item ID list follows,
    /// prefixed by its 16-bit size, and it is skipped; flag bit 2 means a link-info block exists,
    /// and without it there is no path. A malformed or truncated file throws inside and returns
    /// null.
    /// </summary>
    public static string? ResolveShortcut(string path)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 76 || BitConverter.ToInt32(bytes, 0) != 76) return null;
            uint flags = BitConverter.ToUInt32(bytes, 20);
            int offset = 76;
            if ((flags & 1u) != 0u) offset += 2 + BitConverter.ToUInt16(bytes, offset);
            if ((flags & 2u) == 0u) return null;

            int info = offset;
            int headerSize = BitConverter.ToInt32(bytes, info + 4);
            // The link-info flags at offset 8 must mark a local base path; a link without one
            // returns null.
            if ((BitConverter.ToUInt32(bytes, info + 8) & 1u) == 0u) return null;

            string basePath, suffix;
            // A link-info header of at least 36 bytes carries Unicode offsets at 28 and 32;
            // otherwise the ANSI base path at 16 and suffix at 24 are used. The result joins base
            // path and suffix.
            if (headerSize >= 36)
            {
                basePath = ReadUnicode(info + BitConverter.ToInt32(bytes, info + 28));
                suffix = ReadUnicode(info + BitConverter.ToInt32(bytes, info + 32));
            }
            else
            {
                basePath = ReadAnsi(info + BitConverter.ToInt32(bytes, info + 16));
                suffix = ReadAnsi(info + BitConverter.ToInt32(bytes, info + 24));
            }
            return basePath + suffix;

            string ReadAnsi(int start)
            {
                int end = start;
                while (end < bytes.Length && bytes[end] != 0) end++;
                // Reads up to the terminating zero byte or the end of the file.
                return Encoding.Latin1.GetString(bytes, start, end - start);
            }

            string ReadUnicode(int start)
            {
                int end = start;
                while (end + 1 < bytes.Length && (bytes[end] != 0 || bytes[end + 1] != 0)) end += 2;
                return Encoding.Unicode.GetString(bytes, start, end - start);
            }
        }
        catch
        {
            return null;
        }
    }

    // The selected file in the shell window with this handle, read on an STA thread.
    private static string? GetSelectedFile(nint hwnd)
    {
        string? selected = null;
        var thread = new Thread(() =>
        {
            try
            {
                Type? type = Type.GetTypeFromProgID(UiText.Boe());
                if (type is null) return;
                object shell = Activator.CreateInstance(type)!;
                object? windows = CallMethod(shell, UiText.awp());
                // A null anywhere in these chained calls makes CallMethod or GetProperty throw,
                // which the catch below turns into no result.
                int count = Convert.ToInt32(GetProperty(windows, UiText.BrP()));
                for (int i = 0; i < count; i++)
                {
                    object? window = CallMethod(windows, UiText.aUm(), i);
                    if (window is null) continue;
                    long handle;
                    try
                    {
                        handle = Convert.ToInt64(GetProperty(window, UiText.Brp()));
                    }
                    catch { continue; }
                    // Only the window with the caller's handle is inspected; a window whose handle
                    // cannot be read is skipped.
                    if (new IntPtr(handle) != hwnd) continue;

                    object? items = CallMethod(GetProperty(window, UiText.BjD()), UiText.BrQ());
                    int itemCount = Convert.ToInt32(GetProperty(items, UiText.BrP()));
                    // Stops at the first qualifying selected item.
                    for (int j = 0; j < itemCount && selected is null; j++)
                    {
                        string? path = Convert.ToString(GetProperty(CallMethod(items, UiText.aUm(), j), UiText.aQZ()));
                        if (File.Exists(path) && ReadableExtensions.Contains(Path.GetExtension(path)))
                            selected = path;
                    }
                    // The matching window ends the search whether or not it had a qualifying
                    // selection.
                    break;
                }
            }
            catch { }
        }) { IsBackground = true, Name = UiText.BCw() };
        // The apartment state has to be set before Start, and the shell objects are created inside
        // this single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join(1200);
        return selected;
    }

    /// <summary>
    /// Late-bound call by name through reflection; on a COM object it goes through the dispatch
    /// interface. A null target throws.
    /// </summary>
    private static object? CallMethod(object? target, string name, params object[] arguments)
        => target!.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments);

    private static object? GetProperty(object? target, string name)
        => target!.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);

    /// <summary>
    /// Picks the largest binary unit the size reaches: 1,073,741,824 bytes is 1 GiB, 1,048,576 is 1
    /// MiB and 1,024 is 1 KiB. For 1,536 bytes the third branch computes 1536 / 1024 = 1.5 before
    /// formatting; below 1,024 the raw count is shown.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        if (bytes >= 1073741824L) return (bytes / 1073741824d).ToString(UiText.eg()) + UiText.nW();
        if (bytes >= 1048576L) return (bytes / 1048576d).ToString(UiText.eg()) + UiText.eh();
        if (bytes >= 1024L) return (bytes / 1024d).ToString(UiText.Cc()) + UiText.It();
        return bytes + UiText.BCX();
    }

    /// <summary>
    /// Gathers what is known about the window within a time budget, 3.5 seconds by default, and
    /// caches the result per window key for 60 seconds. A cached result is reused only if it has
    /// full text or the captured text is under 2,000 characters, so a long capture that lacked full
    /// text is tried again. A hit updates and returns the cached object itself, so earlier holders
    /// of it see the new facts.
    /// </summary>
    public static async Task<DeepContent> LoadDeepContentAsync(ScreenContext context, LabRunner lab, CancellationToken token, int timeoutMs = 3500)
    {
        string key = $"{context.Hwnd}\x1f{context.Title}\x1f{context.Url}";
        long now = Environment.TickCount64;
        lock (DeepCache)
        {
            if (DeepCache.TryGetValue(key, out var cached) && now - cached.Stamp < 60_000
                && (cached.Content.FullText is not null || context.Text.Length < 2000))
            {
                // Facts depend on the current captured text, which is not part of the key, so they
                // are recomputed on every hit.
                cached.Content.Facts = ScreenFacts.Detect(context.Text, cached.Content.FullText, context);
                cached.Content.Facts.Links = cached.Content.Links.Count;
                if (cached.Content.FileKind == "excel") cached.Content.Facts.Listing = false;
                DescribePage(context, cached.Content);
                return cached.Content;
            }
        }

        var watch = Stopwatch.StartNew();
        var content = new DeepContent();
        try
        {
            content.FilePath = await FindFilePathAsync(context);
            if (content.FilePath is { } path)
            {
                content.FileKind = GetFileKind(path);
                try { content.FileBytes = new FileInfo(path).Length; } catch { }

                // Spreadsheets use the lab profile instead of text; a cached profile is used at
                // once.
                if (content.FileKind == "excel" && lab.Available)
                {
                    content.Profile = lab.GetCachedProfile(path);
                    if (content.Profile is null)
                    {
                        // The profile load runs without cancellation and is kept on ProfileTask,
                        // so it can finish and be picked up after this method returns. The wait is
                        // the remaining budget but at least 200 ms; for example, with 3,500 ms
                        // allowed and 400 ms spent, it waits 3,100 ms.
                        content.ProfileTask = lab.LoadProfileAsync(path, CancellationToken.None);
                        int wait = Math.Max(200, timeoutMs - (int)watch.ElapsedMilliseconds);
                        // A cancelled token completes the delay early. The delay task is not
                        // awaited, so the method continues without the profile instead of
                        // throwing.
                        var first = await Task.WhenAny(content.ProfileTask,
                            Task.Delay(wait, token));
                        if (ReferenceEquals(first, content.ProfileTask))
                            content.Profile = await content.ProfileTask;
                    }
                }
                else if ((content.FileKind == UiText.aCk() || content.FileKind == UiText.CJ())
                    && content.FileBytes is > 0 and < MaxFileBytes
                    && await ReadDocumentTextAsync(path, token) is { Length: > 0 } documentText)
                {
                    // Document text is read only when the size is nonzero and under MaxFileBytes,
                    // and it is cut to UiTextLimit characters.
                    content.FullText = documentText.Length > UiTextLimit ? documentText[..UiTextLimit] : documentText;
                    content.FullSource = "File";
                }
            }

            // Automation text is tried only when no file text was found, the target is not a
            // spreadsheet, and the window is a browser or the capture exceeds 1,500 characters.
            // Links are requested only for browsers, and the timeout is the time left but at least
            // 800 ms.
            if (content.FullText is null && content.FileKind != "excel"
                && (context.Browser || context.Text.Length > 1_500))
            {
                var (text, links) = await ReadAutomationTextAsync(context.Hwnd, context.Browser,
                    Math.Max(800, timeoutMs - (int)watch.ElapsedMilliseconds));
                // Accepted only when it is more than 10% longer than the captured text: with 2,000
                // captured characters it needs more than 2,200. Links are kept either way.
                if (text is { Length: > 0 } && text.Length > context.Text.Length * 1.1)
                {
                    content.FullText = text;
                    content.FullSource = context.Browser ? "browser" : UiText.aCk();
                }
                content.Links = links;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            AnywhereController.Log("Captures facts failed: " + exception.GetType().Name + ": " + exception.Message);
        }

        content.Facts = ScreenFacts.Detect(context.Text, content.FullText, context);
        content.Facts.Links = content.Links.Count;
        // Spreadsheet facts never report a listing.
        if (content.FileKind == "excel") content.Facts.Listing = false;
        DescribePage(context, content);
        content.Ms = watch.Elapsed.TotalMilliseconds;
        lock (DeepCache)
        {
            // Holds at most 31 entries; clearing drops all of them at once.
            if (DeepCache.Count > 30) DeepCache.Clear();
            DeepCache[key] = (now, content);
        }
        return content;
    }

    /// <summary>
    /// Labels the page with a kind, a hint and a subject, testing branches in a fixed priority. A
    /// known file kind comes first, then address checks for search pages, wikis, article sites,
    /// specific site paths and government hosts, then content facts: tables, listings, prices, shop
    /// addresses, cart words, errors, messages and long reads. The first match wins; if none
    /// matches, all three stay empty. The subject is collapsed and cut to 160 characters.
    /// </summary>
    private static void DescribePage(ScreenContext context, DeepContent content)
    {
        ScreenFacts facts = content.Facts;
        string kind = "", hint = "", subject = "";
        Uri? uri = null;
        string? url = context.Url;
        if (url is { Length: > 0 }) Uri.TryCreate(url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? url : "http://" + url, UriKind.Absolute, out uri);
        string host = uri?.Host.ToLowerInvariant().Replace("www.", "") ?? "";
        string path = uri?.AbsolutePath.ToLowerInvariant() ?? "";
        // Content tests prefer the file or automation text over the capture.
        string text = content.FullText ?? context.Text;

        // Reads one query-string value; it is empty when there is no address or no such parameter.
        string Query(string name)
            => uri is null ? "" : HttpUtility.ParseQueryString(uri.Query)[name] ?? "";

        if (content.FileKind == "excel")
        {
            kind = "spreadsheet";
            hint = "Your workbook or set; nothing is changed on it.";
            subject = content.FileName;
        }
        else if (content.FileKind == UiText.aCk() || content.FileKind == UiText.CJ())
        {
            kind = content.FileKind == UiText.CJ() ? UiText.Bbv() : UiText.BbV();
            hint = content.FileKind == UiText.CJ() ? UiText.Bbw() : UiText.BbW();
            subject = content.FileName;
        }
        else if (uri is not null
            && (host.StartsWith("naver.com") && path.StartsWith(UiText.Bbx())
                || host == "blog.naver.com" && path.StartsWith(UiText.Bbx())
                || host == "namu.wiki" && Query(UiText.Bby()).Length > 0
                || host == UiText.BbZ() || host.StartsWith(UiText.Bbz())))
        {
            string query = Query(UiText.Bby());
            // The subject comes from the first parameter, or else from a parameter named query.
            subject = query is { Length: > 0 } ? query : Query("query");
            kind = "search: " + subject + " - ";
            hint = UiText.BCa();
        }
        else if (host.EndsWith(UiText.ala()) && path.StartsWith("/wiki/") || host == "wiki.gg")
        {
            kind = "video game page";
            subject = context.Title.Replace(" - wiki.gg", "");
            hint = "The wiki entry";
        }
        else if (host is "github.com" or "gist.github.com" or "medium.com" or "dev.to"
            || host.StartsWith("arxiv.org")
            || host.EndsWith(UiText.BCF()) && path.Contains(UiText.BCf()))
        {
            kind = "article";
            hint = "The article on the page you next to it.";
        }
        else if (host == UiText.BCg() && Regex.IsMatch(path, UiText.BCH()))
        {
            kind = UiText.BCh();
            hint = UiText.BCI();
            subject = context.Title;
        }
        else if (host == UiText.BCg() && Regex.IsMatch(path, UiText.BCi()))
        {
            kind = UiText.aZa();
            hint = UiText.BCJ();
            subject = path.Trim('/');
        }
        else if (host.EndsWith(".gov") || host.EndsWith(".gov.kr"))
        {
            kind = ".gov page";
            hint = "The page";
            subject = context.Title;
        }
        else if (Regex.IsMatch(host, UiText.BCl())
            && (path.Contains(UiText.BCM()) || text.Contains(UiText.BCm(), StringComparison.Ordinal)))
        {
            kind = UiText.BCN();
            hint = UiText.BCn();
            subject = context.Title;
        }
        else if (host.StartsWith(UiText.BCO()) && path.Contains(UiText.BCo())
            || facts.TableLines >= 12 && !facts.Listing)
        {
            kind = UiText.BCP();
            hint = UiText.BCp();
        }
        else if (facts.Listing && content.FileKind != "excel")
        {
            kind = UiText.BCQ() + facts.PricedItems.ToString(UiText.bE()) + UiText.BBC();
            hint = UiText.BCq();
            subject = context.Title;
        }
        else if (context.Browser && PricePattern.IsMatch(text) && facts.Prices > 0)
        {
            kind = UiText.ayV();
            hint = UiText.BCR();
        }
        else if (context.Browser && ShopUrlPattern.IsMatch(text) && facts.Prices > 0)
        {
            kind = UiText.ayo();
            subject = NativeMethods.CollapseAndTruncate(Regex.Replace(context.Title, UiText.BCr(), ""), 120);
            hint = UiText.BCS();
        }
        else if (context.Browser && CartPattern.IsMatch(context.Text))
        {
            kind = UiText.aZJ();
            hint = UiText.BCs();
        }
        else if (facts.Errors > 0)
        {
            kind = UiText.BBD();
            hint = UiText.BCT();
            subject = facts.FirstError ?? "";
        }
        else if (facts.Message)
        {
            kind = UiText.BCt();
            hint = UiText.BCU();
        }
        else if (context.Browser && (facts.LongRead || content.Words > 700))
        {
            kind = UiText.aZg();
            subject = context.Title;
            hint = UiText.BCu();
        }

        content.PageKind = kind;
        content.PageHint = hint;
        content.Subject = NativeMethods.CollapseAndTruncate(subject, 160);
    }
}
