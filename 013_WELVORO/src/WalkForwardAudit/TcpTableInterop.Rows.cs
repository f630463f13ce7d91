using System.Net;
using System.Runtime.InteropServices;

namespace WalkForwardAudit;

internal static partial class TcpTableInterop
{
    /// <summary>The table keeps a port in the low 16 bits of a DWORD, in network byte order.</summary>
    private static int ToHostPort(int value) => (ushort)IPAddress.NetworkToHostOrder((short)(value & 0xFFFF));

    /// <summary>Compares the address bytes stored at the pointer with the expected ones.</summary>
    private static bool AddressMatches(nint address, byte[] expected)
    {
        for (var index = 0; index < expected.Length; index++)
        {
            if (Marshal.ReadByte(address, index) != expected[index]) return false;
        }
        return true;
    }
}
