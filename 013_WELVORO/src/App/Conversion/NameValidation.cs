namespace App.Conversion;

/// <summary>
/// Checks an id that names a job's folder or files: it must be a single, plain file name, so no
/// id can reach outside the folder it is stored in.
/// </summary>
internal static class NameValidation
{
    internal static void ValidateName(string? name, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A name is required.", parameterName);
        if (name != name.Trim() || name is "." or ".."
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains('/') || name.Contains('\\'))
        {
            throw new ArgumentException("'" + name + "' is not a valid name.", parameterName);
        }
    }
}
