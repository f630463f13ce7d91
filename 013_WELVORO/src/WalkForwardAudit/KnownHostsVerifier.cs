/*
 * Checks whether a host key appears in known-hosts files. For each existing file it runs an
 * external program, then parses the program's output line by line. A line whose base64 key field
 * equals the given key counts as a match unless it starts with '@'. If the matching line's first
 * field equals the BWw marker, the method returns false at once, overriding any earlier match.
 * With no file and no match, the result is false.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace WalkForwardAudit;

internal static class KnownHostsVerifier
{
    internal static bool MatchesHostKey(string host, byte[] hostKey, IEnumerable<string>? knownHostsFiles = null)
    {
        // With no list given, two default paths are checked. One lies under the user profile. The
        // other lies under common application data on Windows, or is a fixed path on other
        // systems.
        knownHostsFiles ??= new[]
        {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Localization.Messages.BWJ(),
                Localization.Messages.BWr()),
            OperatingSystem.IsWindows()
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Localization.Messages.BWs(),
                    Localization.Messages.BWT())
                : Localization.Messages.BWS()
        };
        bool matched = false;
        foreach (string path in knownHostsFiles)
            if (!File.Exists(path))
                continue;
            else
            {
                using Process process = Process.Start(new ProcessStartInfo(Localization.Messages.BWt())
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    ArgumentList = { Localization.Messages.BWU(), host, Localization.Messages.BWu(), path }
                }) ?? throw new IOException(Localization.Messages.BWV());
                // Both streams are read before waiting, so a full output pipe cannot stall the
                // child until the timeout.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                // After 10 seconds the child and its descendants are killed and an IOException is
                // raised.
                if (!process.WaitForExit(10 * 1000))
                {
                    process.Kill(true);
                    throw new IOException(Localization.Messages.BWv());
                }
                // Exit codes 0 and 1 are both accepted. Any other code throws, with the trimmed
                // error output appended.
                if (process.ExitCode is not (0 or 1))
                    throw new IOException(Localization.Messages.BWW() + errors.GetAwaiter().GetResult().Trim());
                string[] lines = output.GetAwaiter().GetResult().Split('\n');
                for (int index = 0; index < lines.Length; index++)
                {
                    // Splitting with a null separator splits on any whitespace, and empty entries
                    // are dropped.
                    string[] fields = lines[index].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 3)
                        continue;
                    bool marked = fields[0].StartsWith('@');
                    if (!marked && fields[0].StartsWith('#'))
                        continue;
                    // Lines starting with '@' carry an extra leading field, so "@m host type key"
                    // keeps its key at index 3. Unmarked lines keep it at index 2.
                    int keyIndex = marked ? 3 : 2;
                    if (fields.Length <= keyIndex)
                        continue;
                    byte[] key;
                    try
                    {
                        // Fields that are not valid base64 skip the line rather than fail.
                        key = Convert.FromBase64String(fields[keyIndex]);
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    // FixedTimeEquals compares lengths and contents. Its running time does not
                    // depend on where the bytes differ.
                    if (!CryptographicOperations.FixedTimeEquals(key, hostKey))
                        continue;
                    if (fields[0] == Localization.Messages.BWw())
                        return false;
                    // A matching line with any other '@' marker neither matches nor rejects.
                    if (!marked)
                        matched = true;
                }
            }
        return matched;
    }
}
