/*
 * Defines the crash report kind identifiers as string constants, plus a read-only set of kind
 * strings filled from the string table for lookups.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Core.Diagnostics;

public static class CrashReportKinds
{
    public const string UiError = "ui-error";

    public const string BackendException = "backend-exception";

    public const string BackendExit = "backend-exit";

    public const string NativeCrash = "native-crash";

    /// <summary>
    /// The ordinal comparer makes membership checks case-sensitive and culture-independent.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        WELVORO.Core.Resources.StringTable.abJ(),
        WELVORO.Core.Resources.StringTable.abj(),
        WELVORO.Core.Resources.StringTable.abK(),
        WELVORO.Core.Resources.StringTable.abk()
    };
}
