using System;
using System.Text.RegularExpressions;

namespace Syrinix.Services.Gateway
{
    /// <summary>
    /// Matches a heading only when it is the whole input: one to six '#', whitespace, then text up
    /// to the end or a single final '\n'. Group 1 holds the marker and group 2 the text.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class HeadingRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private HeadingRegex()
        {
            pattern = Assets.UiText.q();
            roptions = RegexOptions.None;
            // ValidateMatchTimeout throws for an out-of-range value. The instance is built in a
            // static field initializer, so such a value surfaces as a TypeInitializationException
            // on first use of the type.
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new HeadingRunnerFactory();
            // capsize must be one more than the highest group number passed to Capture: group 0
            // plus groups 1 and 2.
            capsize = 3;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly HeadingRegex HeadingInstance = new HeadingRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class HeadingRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new HeadingRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class HeadingRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    // The pattern is anchored at the start, so there is only one attempt. After a
                    // failure, runtextpos moves to the end so no retry follows.
                    if (TryFindNextPossibleStartingPosition(inputSpan) && !TryMatchAtCurrentPosition(inputSpan))
                    {
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    // Three characters is the shortest heading: one '#', one whitespace character
                    // and one text character. Only a scan starting at 0 is tried.
                    if (pos <= inputSpan.Length - 3 && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    if (pos != 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    // Marker of one to six '#'
                    int markerStart = pos;
                    int markerLength = 0;
                    // The count stops at six. A seventh '#' is then seen by the whitespace test,
                    // which fails, so "#######" never matches.
                    while (markerLength < 6 && (uint)markerLength < (uint)slice.Length && slice[markerLength] == '#')
                    {
                        markerLength++;
                    }

                    if (markerLength == 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    slice = slice.Slice(markerLength);
                    pos += markerLength;
                    Capture(1, markerStart, pos);

                    // Whitespace after the marker, given back one position at a time
                    int spaceMin = pos;
                    int spaceLength = 0;
                    // Here \s includes line breaks, so the run can cross lines. For example,
                    // "#\n\nab" matches, with group 2 "ab".
                    while ((uint)spaceLength < (uint)slice.Length && char.IsWhiteSpace(slice[spaceLength]))
                    {
                        spaceLength++;
                    }

                    if (spaceLength == 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    slice = slice.Slice(spaceLength);
                    pos += spaceLength;
                    int spaceEnd = pos;
                    // At least one whitespace character always stays with the run.
                    spaceMin++;

                    while (true)
                    {
                        int spaceCrawl = Crawlpos();
                        int textStart = pos;
                        int lineLength = slice.IndexOf('\n');
                        if (lineLength < 0)
                        {
                            lineLength = slice.Length;
                        }

                        if (lineLength != 0)
                        {
                            slice = slice.Slice(lineLength);
                            pos += lineLength;
                            // The text must keep at least one character.
                            int textMin = textStart + 1;
                            int textEnd = pos;

                            while (true)
                            {
                                int textCrawl = Crawlpos();
                                Capture(2, textStart, pos);

                                // $
                                if (pos >= inputSpan.Length - 1 && ((uint)pos >= (uint)inputSpan.Length || inputSpan[pos] == '\n'))
                                {
                                    runtextpos = pos;
                                    Capture(0, matchStart, pos);
                                    return true;
                                }

                                UncaptureUntil(textCrawl);
                                if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                                if (textMin >= textEnd)
                                {
                                    break;
                                }

                                // The text is given back one character at a time, but always keeps
                                // its first character.
                                pos = textEnd = textEnd - 1;
                                slice = inputSpan.Slice(pos);
                            }
                        }

                        UncaptureUntil(spaceCrawl);
                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                        // When the text fails, the run is cut back to its last non-'\n' character,
                        // which then starts the text. Each retry searches only before the previous
                        // cut.
                        if (spaceMin >= spaceEnd ||
                            (spaceEnd = inputSpan.Slice(spaceMin, spaceEnd - spaceMin).LastIndexOfAnyExcept('\n')) < 0)
                        {
                            UncaptureUntil(0);
                            return false;
                        }

                        spaceEnd += spaceMin;
                        pos = spaceEnd;
                        slice = inputSpan.Slice(pos);
                    }
                }

                /// <summary>
                /// Pops captures until the crawl stack is back at the given depth. Passing 0 drops
                /// everything this attempt captured.
                /// </summary>
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches each run of tabs and spaces; other whitespace, such as line breaks, is not included.
    /// In "a  \tb" there is one match, at 1 with length 3.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class SpaceRunRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private SpaceRunRegex()
        {
            pattern = Assets.UiText.R();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new SpaceRunRunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly SpaceRunRegex SpaceRunInstance = new SpaceRunRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class SpaceRunRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new SpaceRunRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class SpaceRunRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    // After a failed attempt the start moves on by one character, and the loop
                    // stops once it reaches the end of the input.
                    while (TryFindNextPossibleStartingPosition(inputSpan) &&
                           !TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length)
                    {
                        runtextpos++;
                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if ((uint)pos < (uint)inputSpan.Length)
                    {
                        int i = inputSpan.Slice(pos).IndexOfAny('\t', ' ');
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // [\t ]+
                    int i = slice.IndexOfAnyExcept('\t', ' ');
                    if (i < 0)
                    {
                        i = slice.Length;
                    }

                    // Zero only when the start is not a tab or space, which the search above
                    // normally rules out.
                    if (i == 0)
                    {
                        return false;
                    }

                    pos += i;
                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// A match starts at a '\n' and needs a second '\n' after optional whitespace.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class ParagraphBreakRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private ParagraphBreakRegex()
        {
            pattern = Assets.UiText.r();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new ParagraphBreakRunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly ParagraphBreakRegex ParagraphBreakInstance = new ParagraphBreakRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class ParagraphBreakRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new ParagraphBreakRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class ParagraphBreakRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) &&
                           !TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length)
                    {
                        runtextpos++;
                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    // Fewer than three characters left means no attempt is made.
                    if (pos <= inputSpan.Length - 3)
                    {
                        int i = inputSpan.Slice(pos).IndexOf('\n');
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // \n
                    if (slice.IsEmpty || slice[0] != '\n')
                    {
                        return false;
                    }

                    pos++;
                    slice = inputSpan.Slice(pos);

                    // First whitespace run, given back up to a line break
                    int firstStart = pos;
                    int i = 0;
                    // The first run is greedy and includes line breaks.
                    for (; (uint)i < (uint)slice.Length && char.IsWhiteSpace(slice[i]); i++)
                    {
                    }

                    slice = slice.Slice(i);
                    pos += i;
                    int firstEnd = pos;

                    while (true)
                    {
                        if (!slice.IsEmpty && slice[0] == '\n')
                        {
                            pos++;
                            slice = inputSpan.Slice(pos);

                            // Second whitespace run, given back up to a line break
                            int secondStart = pos;
                            int j = 0;
                            for (; (uint)j < (uint)slice.Length && char.IsWhiteSpace(slice[j]); j++)
                            {
                            }

                            slice = slice.Slice(j);
                            pos += j;
                            int secondEnd = pos;

                            while (true)
                            {
                                // [^\n]
                                int k = !slice.IsEmpty && slice[0] != '\n' ? 1 : 0;
                                if (k < 0)
                                {
                                    k = slice.Length;
                                }

                                if (k != 0)
                                {
                                    pos += k;
                                    runtextpos = pos;
                                    Capture(0, matchStart, pos);
                                    return true;
                                }

                                if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                                // The second run is given back the same way, each time to the last
                                // '\n' before the previous cut.
                                if (secondStart >= secondEnd ||
                                    (secondEnd = inputSpan.Slice(secondStart, secondEnd - secondStart).LastIndexOf('\n')) < 0)
                                {
                                    break;
                                }

                                secondEnd += secondStart;
                                pos = secondEnd;
                                slice = inputSpan.Slice(pos);
                            }
                        }

                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                        // The first run is cut back to its last '\n', so that the required line
                        // break lands on it. For "\n  \n x", the run spans 1..5, 'x' fails the
                        // test, and the last '\n' in [1,5) is at 3, so pos becomes 3.
                        if (firstStart >= firstEnd ||
                            (firstEnd = inputSpan.Slice(firstStart, firstEnd - firstStart).LastIndexOf('\n')) < 0)
                        {
                            // When no '\n' is left inside the first run, this start fails.
                            return false;
                        }

                        firstEnd += firstStart;
                        pos = firstEnd;
                        slice = inputSpan.Slice(pos);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches a whitespace run whose preceding character is in a fixed class. Candidate starts are
    /// located with RegexHelpers.EndValues.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class TrailingSpaceRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private TrailingSpaceRegex()
        {
            pattern = Assets.UiText.S();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new TrailingSpaceRunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly TrailingSpaceRegex TrailingSpaceInstance = new TrailingSpaceRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class TrailingSpaceRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new TrailingSpaceRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class TrailingSpaceRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) &&
                           !TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length)
                    {
                        runtextpos++;
                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if ((uint)pos < (uint)inputSpan.Length)
                    {
                        int i = inputSpan.Slice(pos).IndexOfAny(RegexHelpers.EndValues);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // The timeout is checked once per attempt.
                    if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                    // Lookbehind: the preceding character must be in the class
                    if ((uint)(pos - 1) >= (uint)inputSpan.Length)
                    {
                        return false;
                    }

                    char previous = inputSpan[pos - 1];
                    // ASCII characters are looked up in a bitmap of 16 bits per entry: entry
                    // previous >> 4, bit previous & 15. For 'A' (65) that is entry 4, bit 1. Other
                    // characters are tested against the class string from BSf().
                    bool inClass = previous < 128
                        ? (Assets.UiText.BSG()[previous >> 4] & (1 << (previous & 15))) != 0
                        : CharInClass(previous, Assets.UiText.BSf());
                    if (!inClass)
                    {
                        return false;
                    }

                    // Whitespace run
                    int i = 0;
                    // The run is greedy and includes line breaks. It is never given back, since
                    // nothing follows it.
                    for (; (uint)i < (uint)slice.Length && char.IsWhiteSpace(slice[i]); i++)
                    {
                    }

                    if (i == 0)
                    {
                        return false;
                    }

                    pos += i;
                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive. The whole input must be one of three prefixes, at most one whitespace
    /// character, a single digit, then nothing but an optional final '\n'. Group 1 holds the digit.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class HeadingLevelRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private HeadingLevelRegex()
        {
            pattern = Assets.UiText.s();
            roptions = RegexOptions.IgnoreCase;
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new HeadingLevelRunnerFactory();
            capsize = 2;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly HeadingLevelRegex HeadingLevelInstance = new HeadingLevelRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class HeadingLevelRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new HeadingLevelRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class HeadingLevelRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan) && !TryMatchAtCurrentPosition(inputSpan))
                    {
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    // Six characters is the shortest accepted input: the 'T' alternative's five
                    // characters plus the digit.
                    if (pos <= inputSpan.Length - 6 && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    if (pos != 0 || slice.IsEmpty)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    bool prefixMatched;
                    switch (slice[0])
                    {
                        case 'H':
                        case 'h':
                            // The 7 must equal one plus the length of BSg(). The same rule ties 10
                            // to BSH() and 5 to BSh().
                            prefixMatched = (uint)slice.Length >= 7u &&
                                slice.Slice(1).StartsWith(Assets.UiText.BSg(), StringComparison.OrdinalIgnoreCase);
                            if (prefixMatched)
                            {
                                pos += 7;
                            }
                            break;

                        case 'B':
                        case 'b':
                            prefixMatched = (uint)slice.Length >= 10u &&
                                slice.Slice(1).StartsWith(Assets.UiText.BSH(), StringComparison.OrdinalIgnoreCase);
                            if (prefixMatched)
                            {
                                pos += 10;
                            }
                            break;

                        case 'T':
                        case 't':
                            prefixMatched = (uint)slice.Length >= 5u &&
                                slice.Slice(1).StartsWith(Assets.UiText.BSh(), StringComparison.OrdinalIgnoreCase);
                            if (prefixMatched)
                            {
                                pos += 5;
                            }
                            break;

                        default:
                            prefixMatched = false;
                            break;
                    }

                    if (!prefixMatched)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    slice = inputSpan.Slice(pos);

                    // Optional single whitespace
                    if (!slice.IsEmpty && char.IsWhiteSpace(slice[0]))
                    {
                        slice = slice.Slice(1);
                        pos++;
                    }

                    // Level digit
                    int levelStart = pos;
                    // char.IsDigit accepts any Unicode decimal digit, not only '0' to '9'. Only
                    // one digit is taken, so "10" fails at $.
                    if (slice.IsEmpty || !char.IsDigit(slice[0]))
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    pos++;
                    Capture(1, levelStart, pos);

                    // $
                    if (pos < inputSpan.Length - 1 || ((uint)pos < (uint)inputSpan.Length && inputSpan[pos] != '\n'))
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Anchored at the start: a fixed prefix, a digit run in group 1, a fixed suffix, then at most
    /// a final '\n'.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class RevisionLineRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private RevisionLineRegex()
        {
            pattern = Assets.UiText.T();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new RevisionLineRunnerFactory();
            capsize = 2;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly RevisionLineRegex RevisionLineInstance = new RevisionLineRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class RevisionLineRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new RevisionLineRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class RevisionLineRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan) && !TryMatchAtCurrentPosition(inputSpan))
                    {
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    // 21 is the 16-character prefix plus one digit plus the 4-character suffix.
                    if (pos <= inputSpan.Length - 21 && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    if (pos != 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    // Fixed prefix
                    if (!slice.StartsWith(Assets.UiText.BSI()))
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    // This offset depends on the prefix being exactly 16 characters; changing it
                    // also means changing the 21 above.
                    pos += 16;
                    slice = inputSpan.Slice(pos);

                    // (\d+)
                    int numberStart = pos;
                    int iteration = 0;
                    // The digit run is greedy and is never given back. char.IsDigit accepts
                    // Unicode decimal digits.
                    for (; (uint)iteration < (uint)slice.Length && char.IsDigit(slice[iteration]); iteration++)
                    {
                    }

                    if (iteration == 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    slice = slice.Slice(iteration);
                    pos += iteration;
                    Capture(1, numberStart, pos);

                    // Fixed suffix
                    if (!slice.StartsWith(Assets.UiText.aEJ()))
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    // $
                    if (slice.Length > 5 || (slice.Length > 4 && slice[4] != '\n'))
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    pos += 4;
                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches either a fenced block or, failing that, an inline code span. For a block, group 1 is
    /// the start of input or a '\n', group 2 the opening fence and group 3 the closing part. An
    /// inline span sets no groups.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class CodeFenceRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private CodeFenceRegex()
        {
            pattern = Assets.UiText.t();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new CodeFenceRunnerFactory();
            capsize = 4;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly CodeFenceRegex CodeFenceInstance = new CodeFenceRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class CodeFenceRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new CodeFenceRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class CodeFenceRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) &&
                           !TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length)
                    {
                        runtextpos++;
                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    // Three characters is the fence length, so shorter tails are not tried.
                    if (pos <= inputSpan.Length - 3)
                    {
                        int i = inputSpan.Slice(pos).IndexOfAny(RegexHelpers.AltDelimiterValuesLower);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    int startCrawl = Crawlpos();
                    ReadOnlySpan<char> slice;

                    // Fenced block, at the start of the input or after a line break
                    for (int branch = 0; branch < 2; branch++)
                    {
                        pos = matchStart;
                        slice = inputSpan.Slice(pos);

                        if (branch == 0)
                        {
                            if (pos != 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Captures left by branch 0 are dropped before branch 1 is tried.
                            UncaptureUntil(startCrawl);
                            if (slice.IsEmpty || slice[0] != '\n')
                            {
                                break;
                            }

                            pos++;
                            slice = inputSpan.Slice(pos);
                        }

                        Capture(1, matchStart, pos);

                        // Indentation before the opening fence
                        int indent = slice.IndexOfAnyExcept('\t', ' ');
                        if (indent < 0)
                        {
                            indent = slice.Length;
                        }

                        slice = slice.Slice(indent);
                        pos += indent;

                        // Opening fence
                        int fenceStart = pos;
                        bool opened = false;
                        if (!slice.IsEmpty)
                        {
                            switch (slice[0])
                            {
                                case '`':
                                    opened = slice.Slice(1).StartsWith(Assets.UiText.BSi());
                                    break;

                                case '~':
                                    opened = slice.Slice(1).StartsWith(Assets.UiText.BSJ());
                                    break;
                            }
                        }

                        if (opened)
                        {
                            // The offset of 3 depends on BSi() and BSJ() each being two
                            // characters, after the first '`' or '~'.
                            pos += 3;
                            slice = inputSpan.Slice(pos);
                            Capture(2, fenceStart, pos);

                            // Lazily grow the content until a closing fence or the end of the input follows
                            int lazyPos = pos;
                            while (true)
                            {
                                int lazyCrawl = Crawlpos();
                                int closeStart = pos;
                                bool closed = false;

                                if (!slice.IsEmpty && slice[0] == '\n')
                                {
                                    pos++;
                                    slice = inputSpan.Slice(pos);

                                    int indentMin = pos;
                                    int spaces = slice.IndexOfAnyExcept('\t', ' ');
                                    if (spaces < 0)
                                    {
                                        spaces = slice.Length;
                                    }

                                    slice = slice.Slice(spaces);
                                    pos += spaces;
                                    int indentEnd = pos;

                                    while (true)
                                    {
                                        int indentCrawl = Crawlpos();

                                        // This is a backreference to group 2, compared ordinally,
                                        // so a block is only closed by the same fence text that
                                        // opened it.
                                        if (IsMatched(2))
                                        {
                                            int fenceLength = MatchLength(2);
                                            if (slice.Length >= fenceLength &&
                                                inputSpan.Slice(MatchIndex(2), fenceLength).SequenceEqual(slice.Slice(0, fenceLength)))
                                            {
                                                pos += fenceLength;
                                                slice = inputSpan.Slice(pos);

                                                int trailing = slice.IndexOfAnyExcept('\t', ' ');
                                                if (trailing < 0)
                                                {
                                                    trailing = slice.Length;
                                                }

                                                slice = slice.Slice(trailing);
                                                pos += trailing;

                                                if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                                                // The line break after a closing fence is checked
                                                // but not consumed, so it stays free to open the
                                                // next block through branch 1. For example, two
                                                // fenced blocks separated by a single '\n' both
                                                // match.
                                                if ((!slice.IsEmpty && slice[0] == '\n') ||
                                                    (pos >= inputSpan.Length - 1 && ((uint)pos >= (uint)inputSpan.Length || inputSpan[pos] == '\n')))
                                                {
                                                    closed = true;
                                                    break;
                                                }
                                            }
                                        }

                                        UncaptureUntil(indentCrawl);
                                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                                        if (indentMin >= indentEnd)
                                        {
                                            break;
                                        }

                                        // Indentation before the closing fence is given back one
                                        // character at a time, down to none.
                                        pos = indentEnd = indentEnd - 1;
                                        slice = inputSpan.Slice(pos);
                                    }
                                }

                                if (!closed)
                                {
                                    // With no closing fence here, the content may still end where
                                    // $ holds. A block that is never closed therefore runs to the
                                    // end of the input, or to just before a final '\n', and group
                                    // 3 is then empty.
                                    pos = closeStart;
                                    slice = inputSpan.Slice(pos);
                                    closed = pos >= inputSpan.Length - 1 && ((uint)pos >= (uint)inputSpan.Length || inputSpan[pos] == '\n');
                                }

                                if (closed)
                                {
                                    Capture(3, closeStart, pos);
                                    runtextpos = pos;
                                    Capture(0, matchStart, pos);
                                    return true;
                                }

                                UncaptureUntil(lazyCrawl);
                                if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                                pos = lazyPos;
                                slice = inputSpan.Slice(pos);
                                // Once the content reaches the end of the input, this branch has
                                // failed.
                                if (slice.IsEmpty)
                                {
                                    break;
                                }

                                pos++;
                                slice = inputSpan.Slice(pos);
                                lazyPos = pos;
                            }
                        }

                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();
                    }

                    // Inline code span
                    pos = matchStart;
                    slice = inputSpan.Slice(pos);
                    // For the inline span, any captures from the fenced branches are cleared, so
                    // only group 0 is set.
                    UncaptureUntil(startCrawl);

                    if (slice.IsEmpty || slice[0] != '`')
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    // The span content stops at the first '`' or '\n'. For example, "`ab`" gives
                    // spanLength 2, and the match covers 0..4.
                    int spanLength = slice.Slice(1).IndexOfAny('\n', '`');
                    if (spanLength < 0)
                    {
                        // With no '`' or '\n' after the opening one, the span runs to the end, and
                        // the check below then fails.
                        spanLength = slice.Length - 1;
                    }

                    // Empty content means "``" is not an inline span.
                    if (spanLength == 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    slice = slice.Slice(spanLength);
                    pos += spanLength;

                    // At this point the slice starts one character before the stop character, so
                    // slice[1] is that character. It must be '`'; a '\n' or the end fails.
                    if ((uint)slice.Length < 2u || slice[1] != '`')
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    pos += 2;
                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.15.2216")]
    internal sealed class DoubledDelimiterRegex : Regex
    {
        /// <summary>Initializes the instance.</summary>
        private DoubledDelimiterRegex()
        {
            pattern = Assets.UiText.U();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexHelpers.MatchTimeout);
            internalMatchTimeout = RegexHelpers.MatchTimeout;
            factory = new DoubledDelimiterRunnerFactory();
            capsize = 2;
        }

        /// <summary>Provides a singleton instance of the compiled parser.</summary>
        internal static readonly DoubledDelimiterRegex DoubledDelimiterInstance = new DoubledDelimiterRegex();

        /// <summary>Caches a runner factory.</summary>
        private sealed class DoubledDelimiterRunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override RegexRunner CreateInstance() => new DoubledDelimiterRunner();

            /// <summary>Provides the runner that contains the matching logic.</summary>
            private sealed class DoubledDelimiterRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from <see cref="runtextpos"/> for a match.</summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) &&
                           !TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length)
                    {
                        runtextpos++;
                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();
                    }
                }

                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos for a match.</summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    // Five characters is the minimum: a two-character opening, one content
                    // character and a two-character closing.
                    if (pos <= inputSpan.Length - 5)
                    {
                        int i = inputSpan.Slice(pos).IndexOfAny(RegexHelpers.KeywordStringsA);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Attempts to match the regex starting at the current <see cref="runtextpos"/>.</summary>
                /// <param name="inputSpan">The text being scanned by the regex.</param>
                /// <returns>true if the regex matches at the current <see cref="runtextpos"/>; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // Opening delimiter
                    if (!slice.StartsWith(Assets.UiText.aG()))
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    // This offset depends on aG() being two characters, and the + 2 below depends
                    // on BSj() being two characters.
                    pos += 2;
                    slice = inputSpan.Slice(pos);

                    // Content of at least one character, grown lazily up to the closing delimiter
                    int contentStart = pos;
                    if (slice.IsEmpty)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                    // The first content character is taken unchecked; it may be a line break or
                    // the start of the closing delimiter. A closing delimiter directly after the
                    // opening one is therefore content, not the close.
                    pos++;
                    slice = inputSpan.Slice(pos);
                    int lazyPos = pos;

                    while (true)
                    {
                        int lazyCrawl = Crawlpos();
                        Capture(1, contentStart, pos);

                        if (slice.StartsWith(Assets.UiText.BSj()))
                        {
                            pos += 2;
                            runtextpos = pos;
                            Capture(0, matchStart, pos);
                            return true;
                        }

                        UncaptureUntil(lazyCrawl);
                        if (RegexHelpers.HasMatchTimeout) CheckTimeout();

                        pos = lazyPos;
                        slice = inputSpan.Slice(pos);
                        if (slice.IsEmpty)
                        {
                            UncaptureUntil(0);
                            return false;
                        }

                        pos++;
                        slice = inputSpan.Slice(pos);

                        // Instead of stepping one character at a time, the search jumps to the
                        // next occurrence of the closing delimiter. The content thus ends at the
                        // first closing delimiter after its first character.
                        int next = slice.IndexOf(Assets.UiText.BSj());
                        if (next < 0)
                        {
                            // With no closing delimiter ahead, this start fails, and Scan retries
                            // one character later.
                            UncaptureUntil(0);
                            return false;
                        }

                        pos += next;
                        slice = inputSpan.Slice(pos);
                        lazyPos = pos;
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }
}
