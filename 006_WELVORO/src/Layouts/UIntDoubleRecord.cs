// Purpose: Represent a native record of three unsigned values and two scores.

using System.Runtime.InteropServices;

namespace Layouts
{
    /// <summary>
    /// Reserved fills the four bytes after the three uints, so ScoreLow starts at offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct UIntDoubleRecord
    {
        public uint FirstUInt;
        public uint SecondUInt;
        public uint ThirdUInt;
        private uint Reserved;
        public double ScoreLow;
        public double ScoreHigh;
    }
}
