using System.Text;

namespace WELVORO.Core.Localization;

internal static class RiskText
{
    /// <summary>Fills a format entry of the table with its arguments.</summary>
    internal static string Format(string format, params object[] args) => string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);

    /// <summary>
    /// Hidden-string table read by the Core code. The text behind it is not part of the
    /// project: nothing assigns Data, Cache or Offsets, so a call into the table fails at run time.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class Tx
    {
        /// <summary>
        /// The UTF-8 bytes of every entry back to back, with no separators. Nothing assigns it.
        /// </summary>
        internal static byte[] Data;
        /// <summary>
        /// One slot per accessor, 15 in all; null until the entry is decoded. Nothing assigns it.
        /// </summary>
        internal static string[] Cache;
        /// <summary>
        /// Entry n runs from Offsets[n] to Offsets[n + 1] in Data (16 bounds). Nothing assigns it.
        /// </summary>
        internal static int[] Offsets;

        private static string Decode(int id)
        {
            string value = Encoding.UTF8.GetString(Data, Offsets[id], Offsets[id + 1] - Offsets[id]);
            Cache[id] = value;
            return value;
        }

        public static string bea() { return Cache[0] ?? Decode(0); }
        public static string beb() { return Cache[1] ?? Decode(1); }
        public static string bec() { return Cache[2] ?? Decode(2); }
        public static string bed() { return Cache[3] ?? Decode(3); }
        public static string bee() { return Cache[4] ?? Decode(4); }
        public static string bef() { return Cache[5] ?? Decode(5); }
        public static string bex() { return Cache[6] ?? Decode(6); }
        public static string bfp() { return Cache[7] ?? Decode(7); }
        public static string bfq() { return Cache[8] ?? Decode(8); }
        public static string bfr() { return Cache[9] ?? Decode(9); }
        public static string bfs() { return Cache[10] ?? Decode(10); }
        public static string bft() { return Cache[11] ?? Decode(11); }
        public static string bfu() { return Cache[12] ?? Decode(12); }
        public static string bfv() { return Cache[13] ?? Decode(13); }
        public static string bfw() { return Cache[14] ?? Decode(14); }
    }
}
