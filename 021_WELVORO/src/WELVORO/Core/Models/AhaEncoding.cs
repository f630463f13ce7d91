using System.Text;

namespace WELVORO.Core.Models;

/// <summary>
/// Hidden-string reader of the order model. The text behind it is not part of the project: it
/// reads the unassigned block of <see cref="WELVORO.Core.Resources.StringTable"/>, and nothing assigns Named, so a call
/// fails at run time.
/// </summary>
internal static class AhaEncoding
{
    /// <summary>Entries read by name. Nothing assigns it.</summary>
    internal static Dictionary<string, string> Named;

    /// <summary>The entry at <paramref name="offset"/> of the block, <paramref name="length"/> bytes long; the other arguments select nothing here.</summary>
    public static string Aha(int offset, int kind, uint a, uint b, uint c, uint d, int length)
    {
        return Encoding.UTF8.GetString(WELVORO.Core.Resources.StringTable.Data, offset, length);
    }

    public static string Adr(string name) { return Named[name]; }
}
