#nullable disable
namespace System.Text.RegularExpressions.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.14.37416")]
    internal sealed partial class DrivePathRegex : global::System.Text.RegularExpressions.Regex
    {
        private DrivePathRegex()
        {
            // Pattern text and its timeout come from WELVORO.Core.Resources.StringTable.d() and K.apu; they are not given
            // inline here.
            pattern = WELVORO.Core.Resources.StringTable.d();
            roptions = global::System.Text.RegularExpressions.RegexOptions.None;
            // Throws before any field is set if K.apu is not a valid match timeout.
            global::System.Text.RegularExpressions.Regex.ValidateMatchTimeout(K.apu);
            internalMatchTimeout = K.apu;
            // Two capture slots: the whole match (group 0) and one more group.
            capsize = 2;
            factory = new DrivePathRegex.RunnerFactory();
        }

        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly DrivePathRegex Instance = new DrivePathRegex();

        /// <summary>Provides a factory for creating <see cref="DrivePathRegex"/> instances.</summary>
        private sealed partial class RunnerFactory : global::System.Text.RegularExpressions.RegexRunnerFactory
        {
            /// <summary>
            /// Runners hold per-match state, so each call returns a new one.
            /// </summary>
            protected override global::System.Text.RegularExpressions.RegexRunner CreateInstance() => new DrivePathRegex.RunnerFactory.Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed partial class Runner : global::System.Text.RegularExpressions.RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Search until we can't find a valid starting position, we find a match, or we reach the end of the input.
                    while (TryFindNextPossibleStartingPosition(inputSpan) &&
                        !TryMatchAtCurrentPosition(inputSpan) &&
                        runtextpos != inputSpan.Length)
                    {
                        // Step one past the rejected candidate. The loop condition stops at the
                        // input's end, so the position never passes the span length.
                        runtextpos++;
                        if (K.apv)
                        {
                            CheckTimeout();
                        }
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>True if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;

                    // Fewer than 10 characters left from pos counts as no possible match. For
                    // example, pos 0 in a 12-char input tests only i = 0..2.
                    if (pos <= inputSpan.Length - 10)
                    {
                        global::System.ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                        for (int i = 0; i < slice.Length - 9; i++)
                        {
                            char c = slice[i];
                            // ASCII letters take the fast path. Other characters are tested
                            // against the class from WELVORO.Core.Resources.StringTable.aGz().
                            bool isLetter = c < 128
                                ? char.IsAsciiLetter(c)
                                : global::System.Text.RegularExpressions.RegexRunner.CharInClass(c, WELVORO.Core.Resources.StringTable.aGz());
                            if (!isLetter)
                            {
                                continue;
                            }

                            int indexOfTag = slice.Slice(i + 1).IndexOf(':');
                            if (indexOfTag < 0)
                            {
                                // No colon in the rest of the slice means no later candidate, so
                                // fall through to the end-of-input result.
                                break;
                            }

                            // Now i + 1 is the colon's index, and the candidate start is the
                            // character just before it.
                            i += indexOfTag;

                            // The uint cast turns the bounds check into one comparison. The
                            // character after the colon must be '/' or '\\'.
                            if ((uint)(i + 2) >= (uint)slice.Length || ((c = slice[i + 2]) != '/' && c != '\\'))
                            {
                                continue;
                            }

                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    // Moving to the end makes the Scan loop stop with no match.
                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Roll back <paramref name="newpos"/> to the previous crawl position.</summary>
                /// <param name="newpos">The new position to crawl to.</param>
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private void Crawl(int newpos)
                {
                    // Undo captures recorded past newpos when backtracking.
                    while (Crawlpos() > newpos)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }
}
