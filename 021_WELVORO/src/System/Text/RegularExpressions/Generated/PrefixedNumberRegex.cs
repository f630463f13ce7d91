/*
 * Implements a fixed regular expression as a Regex subclass whose matching is written out as code
 * instead of being interpreted. Regex creates runners through RunnerFactory. Each Runner's Scan
 * alternates between a quick search for a character that can begin a match and a full match
 * attempt at that position, moving one character forward after each failed attempt. A match is a
 * leading character, an optional whitespace, an optional minus sign, a digit, a run of trailing
 * characters and an optional fraction of a dot and digits.
 */
using System;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.14.37416")]

    internal sealed class PrefixedNumberRegex : System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so callers go through this field.
        /// </summary>
        internal static readonly PrefixedNumberRegex Instance = new();

        private PrefixedNumberRegex()
        {
            pattern = WELVORO.Core.Resources.StringTable.f();
            roptions = System.Text.RegularExpressions.RegexOptions.None;
            // The default timeout is validated before it is stored, so an out-of-range configured
            // default fails here at construction.
            ValidateMatchTimeout(Utilities.s_defaultTimeout);
            internalMatchTimeout = Utilities.s_defaultTimeout;
            factory = new RunnerFactory();
            // One capture slot, for group 0 (the whole match), which the runner fills through
            // Capture(0, ...).
            capsize = 1;
        }

        private sealed class RunnerFactory : System.Text.RegularExpressions.RegexRunnerFactory
        {
            protected override System.Text.RegularExpressions.RegexRunner CreateInstance() => new Runner();

            private sealed class Runner : System.Text.RegularExpressions.RegexRunner
            {
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Ends when no candidate remains (runtextpos is then the input length), when a
                    // match succeeds, or when a failed attempt leaves the position at the end.
                    while (TryFindNextPossibleStartingPosition(inputSpan)
                        && !TryMatchAtCurrentPosition(inputSpan)
                        && runtextpos != inputSpan.Length)
                    {
                        runtextpos++;
                        // The timeout is checked only when one is configured, once per failed
                        // attempt.
                        if (Utilities.s_hasTimeout)
                        {
                            CheckTimeout();
                        }
                    }
                }

                private bool TryFindNextPossibleStartingPosition(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;

                    // A match needs at least two characters.
                    if (pos <= inputSpan.Length - 2)
                    {
                        // Jumps straight to the first character of the candidate set; characters
                        // before it cannot start a match.
                        int i = inputSpan.Slice(pos).IndexOfAny(WELVORO.Core.Resources.StringTable.aHa().AsSpan());
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    // Moving to the end tells Scan that no further attempt is possible.
                    runtextpos = inputSpan.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    global::System.ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // The leading marker character.
                    if (slice.IsEmpty || !IsLeadingChar(slice[0]))
                    {
                        return false;
                    }

                    // An optional whitespace character.
                    if ((uint)slice.Length > 1 && char.IsWhiteSpace(slice[1]))
                    {
                        // After this shift slice[0] is the whitespace, so the following checks
                        // still look at slice[1].
                        slice = slice.Slice(1);
                        pos++;
                    }

                    // An optional minus sign.
                    if ((uint)slice.Length > 1 && slice[1] == '-')
                    {
                        slice = slice.Slice(1);
                        pos++;
                    }

                    // A digit.
                    if ((uint)slice.Length < 2 || !char.IsDigit(slice[1]))
                    {
                        return false;
                    }

                    // slice[1] is the digit, so pos moves past slice[0] and the digit. For a
                    // leading character followed by " -5" at 0, pos goes to 1 (whitespace), then 2
                    // (minus), then 4, just past the 5.
                    pos += 2;
                    slice = inputSpan.Slice(pos);

                    // Any number of following characters of the value.
                    int iteration = 0;
                    // Greedy and never given back; no later step can fail, so no backtracking is
                    // needed.
                    while ((uint)iteration < (uint)slice.Length && IsTrailingChar(slice[iteration]))
                    {
                        iteration++;
                    }

                    slice = slice.Slice(iteration);
                    pos += iteration;

                    // An optional fraction: a dot followed by at least one digit.
                    if (!slice.IsEmpty && slice[0] == '.')
                    {
                        global::System.ReadOnlySpan<char> fraction = inputSpan.Slice(pos + 1);
                        int digits = 0;
                        while ((uint)digits < (uint)fraction.Length && char.IsDigit(fraction[digits]))
                        {
                            digits++;
                        }

                        // A dot with no digits after it stays out of the match, which then ends
                        // before the dot.
                        if (digits != 0)
                        {
                            pos += 1 + digits;
                        }
                    }

                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }

                /// <summary>
                /// For ASCII, ch &gt;&gt; 4 picks one of the table's entries and ch &amp; 0xF the
                /// bit within it; other characters are tested against a class string.
                /// </summary>
                private static bool IsLeadingChar(char ch) =>
                    ch < 128
                        ? (WELVORO.Core.Resources.StringTable.agZ()[ch >> 4] & (1 << (ch & 0xF))) != 0
                        : CharInClass(ch, WELVORO.Core.Resources.StringTable.agy());

                private static bool IsTrailingChar(char ch) =>
                    ch < 128
                        ? (WELVORO.Core.Resources.StringTable.aHA()[ch >> 4] & (1 << (ch & 0xF))) != 0
                        : CharInClass(ch, WELVORO.Core.Resources.StringTable.agz());
            }
        }
    }
}
