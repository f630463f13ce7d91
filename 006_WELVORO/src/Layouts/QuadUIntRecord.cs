// Purpose: Represent a native record of three unsigned values.

using System.Runtime.InteropServices;

namespace Layouts;

/// <summary>
/// Reserved pads the three values to 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct QuadUIntRecord
{
    public uint FirstValue;
    public uint SecondValue;
    public uint ThirdValue;
    private uint Reserved;
}
