/*
 * Finds which process owns a loopback TCP connection by reading the Windows TCP connection table
 * through GetExtendedTcpTable. FindOwnerPid validates and normalizes both endpoints, picks the
 * IPv4 or IPv6 table, sizes and fetches it into unmanaged memory, then hands the buffer to
 * FindPidInTable. FindPidInTable walks the fixed-size rows and returns the PID of the first
 * established row matching both ports and addresses. Any invalid input, non-loopback endpoint or
 * API failure yields null instead of an exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace WalkForwardAudit;

/// <summary>
/// Utilidades de bajo nivel para inspeccionar las conexiones TCP del sistema.
/// Encapsula la invocación a iphlpapi.dll (GetExtendedTcpTable) necesaria para
/// averiguar qué proceso es dueño de una conexión TCP/TCPv6 de loopback.
/// </summary>
internal static partial class TcpTableInterop
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const uint NoError = 0u;
    private const uint ErrorInsufficientBuffer = 122u;

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", ExactSpelling = true)]
    private static extern uint GetExtendedTcpTable(
        nint tcpTable,
        ref int size,
        [MarshalAs(UnmanagedType.Bool)] bool sortedOrder,
        int addressFamily,
        int tableClass,
        uint reserved);

    /// <summary>
    /// Devuelve el PID del proceso dueño de la conexión establecida entre los
    /// extremos indicados. Solo se consideran conexiones de loopback; devuelve
    /// null si no se encuentra o si la tabla de conexiones no se puede leer.
    /// </summary>
    internal static int? FindOwnerPid(IPAddress localAddress, int localPort, IPAddress remoteAddress, int remotePort)
    {
        if (localAddress == null || remoteAddress == null)
        {
            return null;
        }

        if (localPort <= 0 || remotePort <= 0)
        {
            return null;
        }

        if (localAddress.IsIPv4MappedToIPv6)
        {
            localAddress = localAddress.MapToIPv4();
        }

        if (remoteAddress.IsIPv4MappedToIPv6)
        {
            remoteAddress = remoteAddress.MapToIPv4();
        }

        if (!IPAddress.IsLoopback(localAddress) || !IPAddress.IsLoopback(remoteAddress))
        {
            return null;
        }

        // Only one table is queried, so both endpoints must share a family to be found in it.
        if (localAddress.AddressFamily != remoteAddress.AddressFamily)
        {
            return null;
        }

        var addressFamily = localAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? AfInet6
            : AfInet;

        // A call with a null buffer and size 0 only asks for the required size;
        // ErrorInsufficientBuffer is the expected reply here.
        var bufferSize = 0;
        var status = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, addressFamily, TcpTableOwnerPidAll, 0u);
        if (status != ErrorInsufficientBuffer && status != NoError)
        {
            return null;
        }

        // The table can grow between calls; each insufficient-buffer result updates bufferSize, so
        // the next attempt allocates the larger size, and after three failed attempts the method
        // gives up with null.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                status = GetExtendedTcpTable(buffer, ref bufferSize, false, addressFamily, TcpTableOwnerPidAll, 0u);
                if (status == ErrorInsufficientBuffer)
                {
                    continue;
                }

                if (status != NoError)
                {
                    return null;
                }

                return FindPidInTable(
                    buffer,
                    addressFamily,
                    localPort,
                    remotePort,
                    localAddress.GetAddressBytes(),
                    remoteAddress.GetAddressBytes());
            }
            finally
            {
                // Runs on every exit, including continue and the return from FindPidInTable, so
                // each allocation is freed exactly once.
                Marshal.FreeHGlobal(buffer);
            }
        }

        return null;
    }

    private static int? FindPidInTable(
        nint table,
        int addressFamily,
        int localPort,
        int remotePort,
        byte[] localAddress,
        byte[] remoteAddress)
    {
        // The table begins with a 4-byte row count, and the rows follow immediately after it.
        var entryCount = Marshal.ReadInt32(table);
        var rowPointer = table + 4;

        int rowSize;
        int localPortOffset;
        int remotePortOffset;
        int processIdOffset;
        // IPv6 rows are 56 bytes and IPv4 rows 24, with the ports and PID at different fixed
        // offsets in each.
        if (addressFamily == AfInet6)
        {
            rowSize = 56;
            localPortOffset = 20;
            remotePortOffset = 44;
            processIdOffset = 52;
        }
        else
        {
            rowSize = 24;
            localPortOffset = 8;
            remotePortOffset = 16;
            processIdOffset = 20;
        }

        for (var index = 0; index < entryCount; index++, rowPointer += rowSize)
        {
            // Solo interesan las conexiones en estado ESTABLISHED (5).
            var stateOffset = addressFamily == AfInet6 ? 48 : 0;
            if (Marshal.ReadInt32(rowPointer + stateOffset) != 5)
            {
                continue;
            }

            // Ports are stored as 32-bit values and pass through ToHostPort before being compared
            // with the caller's host-order ports.
            if (ToHostPort(Marshal.ReadInt32(rowPointer + localPortOffset)) != localPort)
            {
                continue;
            }

            if (ToHostPort(Marshal.ReadInt32(rowPointer + remotePortOffset)) != remotePort)
            {
                continue;
            }

            // The local address sits at the row start for IPv6 but after the state field for IPv4.
            if (!AddressMatches(rowPointer + (addressFamily == AfInet6 ? 0 : 4), localAddress))
            {
                continue;
            }

            if (!AddressMatches(rowPointer + (addressFamily == AfInet6 ? 24 : 12), remoteAddress))
            {
                continue;
            }

            // Returns the first match, so with duplicate matching rows later ones are ignored.
            return Marshal.ReadInt32(rowPointer + processIdOffset);
        }

        return null;
    }
}
