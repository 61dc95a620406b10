/*
 * Detect scans screen text with regular expressions and counts prices, error lines, dates, emails,
 * phones, code-like lines and columnar lines. It then names either a dominant non-Latin script or,
 * for mostly Latin text, a language chosen by stop-word counts. Results go into settable
 * properties on a new ScreenFacts, and LongRead and Code apply thresholds to them. Chips and
 * Describe read a filled instance plus a DeepContent, so Detect (or the setters) must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Syrinix.Services.Anywhere;

/// <summary>
/// 화면 속성(언어, 코드, 가격표, 오류, 메시지 등)을 로컬에서 바로 판단한다.
/// </summary>
public sealed class ScreenFacts
{
    static readonly Regex PricePattern = new(@"₩|\$|€|£|￥|원\b|위안|ريال|\bSAR\b|\bKRW\b|\bJPY\b|\bCNY\b|\bUSD\b", RegexOptions.Compiled);
    /// <summary>
    /// Multiline lets ^ match at each line start; group 2 is the error word, so "ValueError: bad"
    /// matches with group 2 = "Error", and a full-width colon also counts.
    /// </summary>
    static readonly Regex ErrorPattern = new(@"^\s*(\w|\.|동적)*\s*(error|Error|ERROR|exception|Exception|Traceback|오류|에러)[:：]", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds reject a date glued to digits or dots, so "2023-01-05" counts but
    /// "12023-01-05" does not.
    /// </summary>
    static readonly Regex DatePattern = new(@"(?<![\d.])(\d{4}[-./]\d{1,2}[-./]\d{1,2}|\d{1,2}[-./]\d{1,2}[-./]\d{4})(?![\d.])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex VersionPattern = new(@"\.\d|\d\.\d|\bv\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex EmailPattern = new(@"[\w.+-]+@[\w-]+\.[\w.-]+", RegexOptions.Compiled);
    /// <summary>
    /// Example: "+82 10-1234-5678" matches as country code "+82 ", then "10", "1234" and "5678"
    /// joined by hyphens.
    /// </summary>
    static readonly Regex PhonePattern = new(@"(\+\d{1,3}[ -]?)?\(?\d{2,4}\)?[ -]?\d{3,4}[ -]?\d{4}\b", RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive and anchored per line; each keyword needs a trailing space, while the SQL
    /// verbs need only a word boundary.
    /// </summary>
    static readonly Regex CodePattern = new(@"^\s*(def |class |function |fn |impl |pub |使用 |public |private |import |from |package |using |const |let |var |SELECT\b|INSERT\b|UPDATE\b|DELETE\b)", RegexOptions.Multiline | RegexOptions.Compiled);
    static readonly Regex MailHeaderPattern = new(@"보낸 사람\s*[:：]|받는 사람\s*[:：]|From\s*[:：]|To\s*[:：]|Subject\s*[:：]", RegexOptions.Compiled);

    /// <summary>
    /// Seven entries of ten words each; a word listed under two names counts for both. The entry
    /// named by UiText.Fb() is the baseline that DetectLanguage requires a winner to beat.
    /// </summary>
    static readonly (string Name, string[] St)[] StopWords =
    {
        (Assets.UiText.Fb(), new[] { Assets.UiText.alI(), Assets.UiText.alJ(), Assets.UiText.Zn(), Assets.UiText.alK(), Assets.UiText.alk(), Assets.UiText.hp(), Assets.UiText.alp(), Assets.UiText.alN(), Assets.UiText.gW(), Assets.UiText.alv() }),
        (Assets.UiText.FD(), new[] { Assets.UiText.BBT(), Assets.UiText.BBt(), Assets.UiText.BBU(), Assets.UiText.BBu(), Assets.UiText.BBV(), Assets.UiText.BBv(), Assets.UiText.BBW(), Assets.UiText.BBw(), Assets.UiText.BBX(), Assets.UiText.BBx() }),
        (Assets.UiText.Fc(), new[] { Assets.UiText.BBY(), Assets.UiText.BBy(), Assets.UiText.BBZ(), Assets.UiText.BBz(), Assets.UiText.BbA(), Assets.UiText.Bba(), Assets.UiText.BbB(), Assets.UiText.Bbb(), Assets.UiText.BbC(), Assets.UiText.Bbc() }),
        (Assets.UiText.FC(), new[] { Assets.UiText.BbD(), Assets.UiText.Bbd(), Assets.UiText.BbE(), Assets.UiText.uz(), Assets.UiText.Bbe(), Assets.UiText.BbF(), Assets.UiText.Bbf(), Assets.UiText.BbG(), Assets.UiText.Bbg(), Assets.UiText.BbH() }),
        (Assets.UiText.Fd(), new[] { Assets.UiText.Bbh(), Assets.UiText.BbI(), Assets.UiText.Bbi(), Assets.UiText.BbJ(), Assets.UiText.Bbj(), Assets.UiText.BbK(), Assets.UiText.BbF(), Assets.UiText.Bbk(), Assets.UiText.Bbg(), Assets.UiText.BbL() }),
        (Assets.UiText.FE(), new[] { Assets.UiText.Bbl(), Assets.UiText.BbM(), Assets.UiText.Bbm(), Assets.UiText.Bbf(), Assets.UiText.BbN(), Assets.UiText.BbH(), Assets.UiText.Bbn(), Assets.UiText.BbO(), Assets.UiText.Bbo(), Assets.UiText.BbP() }),
        (Assets.UiText.Fe(), new[] { Assets.UiText.Bbp(), Assets.UiText.BbQ(), Assets.UiText.Bbq(), Assets.UiText.aLB(), Assets.UiText.Zn(), Assets.UiText.BbR(), Assets.UiText.Bbr(), Assets.UiText.BbS(), Assets.UiText.Bbs(), Assets.UiText.BbT() }),
    };

    public int Words { get; set; }
    public int Prices { get; set; }
    public int PricedItems { get; set; }
    public int Errors { get; set; }
    public int Dates { get; set; }
    public int Emails { get; set; }
    public int Phones { get; set; }
    public int CodeLines { get; set; }
    public int TableLines { get; set; }
    public int Links { get; set; }
    public bool Listing { get; set; }
    public bool Message { get; set; }
    public bool Form { get; set; }
    public string? Script { get; set; }
    public string? Language { get; set; }
    public string? FirstError { get; set; }
    public string? Currency { get; set; }

    /// <summary>
    /// LongRead is true above 1200 words; Code needs at least 8 matched code lines.
    /// </summary>
    public bool LongRead => Words > 1200;
    public bool Code => CodeLines >= 8;

    /// <summary>
    /// Counts runs of letters or digits, so "a-b c1" gives 3 and an empty string gives 0.
    /// </summary>
    public static int CountWords(string s)
    {
        int n = 0; bool inLetter = false;
        foreach (char c in s)
        {
            bool l = char.IsLetterOrDigit(c);
            if (l && !inLetter) n++;
            inLetter = l;
        }
        return n;
    }

    /// <summary>
    /// screen and ctx are dereferenced, so neither may be null. Words and the price and table scans
    /// use the chosen text, while errors, dates, emails, phones, code and the mail-header test look
    /// only at screen.
    /// </summary>
    public static ScreenFacts Detect(string screen, string? full, ScreenContext ctx)
    {
        // Example: a 500-char screen with a 3000-char full uses full; a null or 200-char full
        // keeps screen.
        string all = full != null && full.Length > 0 && full.Length > screen.Length ? full : screen;
        var f = new ScreenFacts { Words = CountWords(all) };
        string src = all.Length > 400_000 ? all[..400_000] : all;

        var prices = PricePattern.Matches(src);
        f.Prices = prices.Count;
        if (prices.Count > 0)
        {
            // Each trimmed match maps to a key by the first prefix, suffix or contains rule that
            // fits, and zero-length keys are dropped. The most frequent key wins, ties go to the
            // key seen first, and the result is null if none remain.
            f.Currency = prices.Select(m => m.Value.Trim()).Select(v =>
                    v.StartsWith(Assets.UiText.BrL()) || v.StartsWith(Assets.UiText.Brl()) ? Assets.UiText.BrL() :
                    v.StartsWith(Assets.UiText.BrM()) || v.StartsWith(Assets.UiText.Brm()) ? Assets.UiText.BrM() :
                    v.StartsWith(Assets.UiText.Um()) ? Assets.UiText.Um() :
                    v.StartsWith(Assets.UiText.UN()) || v.EndsWith(Assets.UiText.UN()) || v.Contains(Assets.UiText.BrN()) ? Assets.UiText.UN() :
                    v.StartsWith(Assets.UiText.Un()) || v.Contains(Assets.UiText.Brn()) ? Assets.UiText.Un() :
                    v.StartsWith(Assets.UiText.BrO()) ? Assets.UiText.BrO() :
                    v.StartsWith(Assets.UiText.Bro()) ? Assets.UiText.Bro() : Assets.UiText.Bp())
                .Where(c => c.Length > 0).GroupBy(c => c).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        }
        var errs = ErrorPattern.Matches(screen);
        f.Errors = errs.Count;
        if (errs.Count > 0)
        {
            int i = errs[0].Groups[2].Index;
            // Takes the line that holds the error word of the first match. For "ok\nError: x", i = 3,
            // LastIndexOf finds 2 and ls = 3; there is no later newline, so the line runs to the
            // end: "Error: x".
            int ls = screen.LastIndexOf('\n', Math.Max(0, i - 1)) + 1;
            // With no newline after the error word, le is -1 and the line runs to the end of
            // screen.
            int le = screen.IndexOf('\n', i);
            f.FirstError = global::Copilot.NativeMethods.CollapseAndTruncate(screen.Substring(ls, (le < 0 ? screen.Length : le) - ls), 160);
        }
        f.Dates = DatePattern.Matches(screen).Count;
        f.Emails = EmailPattern.Matches(screen).Count;
        f.Phones = PhonePattern.Matches(screen).Count;
        // Code detection reads at most the first 60,000 characters of screen.
        f.CodeLines = CodePattern.Matches(screen.Length > 60_000 ? screen[..60_000] : screen).Count;

        var lines = src.Split('\n');
        // A line counts with two or more tabs, or when splitting on double spaces and tabs yields
        // three pieces; "a  b  c" gives 3, and so does "a    b" because of the empty middle piece.
        f.TableLines = lines.Count(l => l.Count(c => c == '\t') >= 2 || l.Split(new[] { "  ", "\t" }, StringSplitOptions.None).Length >= 3);
        int priced = lines.Count(l => PricePattern.IsMatch(l));
        // priced counts every line with a price; PricedItems also drops lines that look like
        // version numbers.
        f.PricedItems = lines.Count(l => PricePattern.IsMatch(l) && !VersionPattern.IsMatch(l));
        // Example: 10 price matches over 7 lines, 5 of them free of version-like text, sets
        // Listing.
        f.Listing = f.Prices >= 8 && priced >= 6 && f.PricedItems >= 5;

        // Message needs two header hits, or typing into a field whose name matches the
        // UiText.Bax() pattern, ignoring case.
        f.Message = MailHeaderPattern.Matches(screen).Count >= 2 || (ctx.Typing && ctx.FieldName is { } fn && System.Text.RegularExpressions.Regex.IsMatch(fn, Assets.UiText.Bax(), System.Text.RegularExpressions.RegexOptions.IgnoreCase));

        // 언어·스크립트
        int latin = 0, other = 0;
        var stopHits = new Dictionary<string, int>();
        // Only the first 20,000 characters are sampled for script detection.
        var probe = src.Length > 20_000 ? src[..20_000] : src;
        foreach (char ch in probe)
        {
            if (!char.IsLetter(ch)) continue;
            // Code points below 0x250 (Basic Latin through Latin Extended-B) count as Latin.
            if (ch < 0x250) { latin++; continue; }
            other++;
            // Cyrillic, Hebrew, Arabic, Devanagari, Thai, kana, CJK ideographs, Hangul syllables
            // and Greek each get their own name; other non-Latin letters still add to other.
            string sc = (int)ch switch
            {
                >= 0x400 and <= 0x4FF => Assets.UiText.BaY(),
                >= 0x590 and <= 0x5FF => Assets.UiText.Fh(),
                >= 0x600 and <= 0x6FF => Assets.UiText.FH(),
                >= 0x900 and <= 0x97F => Assets.UiText.Bay(),
                >= 0xE00 and <= 0xE7F => Assets.UiText.Fl(),
                >= 0x3040 and <= 0x30FF => Assets.UiText.FK(),
                >= 0x4E00 and <= 0x9FFF => Assets.UiText.BaZ(),
                >= 0xAC00 and <= 0xD7AF => Assets.UiText.Fk(),
                >= 0x370 and <= 0x3FF => Assets.UiText.Fp(),
                _ => Assets.UiText.Bp(),
            };
            if (sc.Length > 0) stopHits[sc] = stopHits.GetValueOrDefault(sc) + 1;
        }
        // Script needs more than 40 non-Latin letters outnumbering Latin ones, e.g. 300 Hangul
        // against 100 Latin. Otherwise more than 200 Latin letters trigger language detection, so
        // at most one of Script and Language is set.
        if (other > 40 && other > latin && stopHits.Count > 0) f.Script = stopHits.MaxBy(kv => kv.Value).Key;
        else if (latin > 200) f.Language = DetectLanguage(src);
        return f;
    }

    static string? DetectLanguage(string f)
    {
        // Takes ASCII letter runs of two or more from the first 20,000 characters, lowercased;
        // fewer than 60 give null.
        var words = System.Text.RegularExpressions.Regex.Matches(f.Length > 20_000 ? f[..20_000] : f, @"[a-zA-Z]{2,}").Select(m => m.Value.ToLowerInvariant()).ToList();
        if (words.Count < 60) return null;
        var hits = StopWords.Select(x => (x.Name, Count: words.Count(w => x.St.Contains(w)))).OrderByDescending(x => x.Count).ToList();
        // The top entry must not be the baseline, needs at least 12 hits and must exceed twice the
        // baseline. Example: 15 against 7 returns it, but 15 against 8 returns null.
        return hits[0].Name != Assets.UiText.Fb() && hits[0].Count > hits.First(c => c.Name == Assets.UiText.Fb()).Count * 2 && hits[0].Count >= 12 ? hits[0].Name : null;
    }

    /// <summary>HUD 설명 칩 — 이미 가지고 있는 요소만.</summary>
    public List<string> Chips(DeepContent d)
    {
        var c = new List<string>();
        // A profile chip is preferred; otherwise the file name gains a suffix while ProfileTask is
        // still running.
        if (d.Profile is { } pr) c.Add($"{pr.Name} · {pr.Chip}");
        else if (d.FilePath != null) c.Add(d.FileName + (d.ProfileTask is { IsCompleted: false } ? " · 분석중" : Assets.UiText.Bp()));
        if (d.FullText != null && (d.FullSource == Assets.UiText.ca() || d.FullSource == "File"))
        {
            // The word-count chip appears only for full text from the UiText.ca() source or
            // "File", and only above 150 words.
            if (Words > 150) c.Add($"{d.FullSource} {Words:N0}단어");
        }
        if (Listing) c.Add($"{PricedItems:N0}개 품목");
        if (Errors > 0) c.Add(Errors == 1 ? Assets.UiText.BBD() : $"{Errors}개 오류");
        // Script takes precedence over Language, matching Detect, which sets at most one of them.
        if (Script is { } sc) c.Add(sc + Assets.UiText.aZq());
        else if (Language is { } ln) c.Add(ln);
        return c;
    }

    /// <summary>
    /// Builds an English summary by appending only the sections whose counts pass their thresholds;
    /// with Listing set, the priced-line summary replaces the plain price count, and columnar lines
    /// need at least 5.
    /// </summary>
    public string Describe(DeepContent d)
    {
        var b = new StringBuilder();
        if (d.FullText != null && (d.FullSource == Assets.UiText.ca() || d.FullSource == "File"))
            b.Append($"{d.FullSource} {Words:N0} words, {(Links > 0 ? $"{Links:N0} links" : Assets.UiText.Bp())}. ");
        if (Listing) b.Append($"{PricedItems:N0} priced lines/entries, {Prices:N0} prices total{(Currency is { } ? ", currency " + Currency : "")}.");
        else if (Prices > 0) b.Append($"{Prices} price mentions.");
        if (Errors > 0) b.Append($"{Errors} error lines (first: {FirstError}).");
        if (Code) b.Append($"{CodeLines} code lines.");
        if (TableLines >= 5) b.Append($"{TableLines} columnar lines.");
        if (Message) b.Append(Assets.UiText.BBL());
        if (Dates > 0) b.Append($"{Dates:N0} dates. ");
        if (Emails + Phones > 0) b.Append($"{Emails} emails/{Phones} phones. ");
        if (Script is { } sc) b.Append($"Script: {sc} (likely CJK-scale text). ");
        else if (Language is { } ln) b.Append($"Language: {ln}. ");
        return b.ToString();
    }
}
