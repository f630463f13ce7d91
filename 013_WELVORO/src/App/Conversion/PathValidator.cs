/*
 * Checks a caller-supplied path to an existing input file and returns its normalised absolute
 * form. Checks run in a fixed order and the first failure throws: blank, not fully qualified, a
 * directory, missing, then wrong extension. Each message joins a shared prefix, the caller's label
 * and a suffix specific to the check.
 */
using System;
using System.IO;

namespace App.Conversion;

internal static class PathValidator
{
    public static string ResolveFullPath(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException(Localization.Messages.Gw() + label + Localization.Messages.GX());
        }

        var trimmed = path.Trim();
        // Relative paths are rejected rather than resolved, so the result never depends on the
        // process's current directory.
        if (!Path.IsPathFullyQualified(trimmed))
        {
            throw new InvalidDataException(Localization.Messages.Gw() + label + Localization.Messages.Gx());
        }

        var fullPath = Path.GetFullPath(trimmed);
        if (Directory.Exists(fullPath))
        {
            throw new InvalidDataException(Localization.Messages.Gw() + label + Localization.Messages.GY());
        }

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException(Localization.Messages.Gw() + label + Localization.Messages.Gy(), fullPath);
        }

        if (!string.Equals(Path.GetExtension(fullPath), Localization.Messages.GZ(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(Localization.Messages.Gw() + label + Localization.Messages.Gz());
        }

        return fullPath;
    }
}
