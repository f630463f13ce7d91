#nullable enable

using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Text;

namespace WELVORO.Data.Loading
{
    /// <summary>
    /// Shared decisions for administrative zero-size trade prints. Native
    /// Massive replay and .NET cached diagnostics must use the same policy
    /// so a cache cannot avoid the normal fail-run exception.
    /// </summary>
    public static class MassiveTradeArchiveQuality
    {
        public const string AdministrativeZeroReplayPolicy =
            "administrative-zero-size-failrun-v1";

        public static bool IsKnownAdministrativeZero(
            decimal size,
            IReadOnlyList<int>? conditions,
            int? correction)
        {
            // Any nonzero size returns false here, including negatives. The caller rejects those
            // separately.
            if (size != decimal.Zero) return false;
            // A null correction fails this check, and so does a null or empty condition list.
            // Condition 38 must be present, and every listed condition must be administrative, so
            // one other code makes the print a defect.
            return correction == 0 &&
                   conditions != null &&
                   conditions.Count > 0 &&
                   conditions.Contains(38) &&
                   conditions.All(IsAdministrativeCondition);
        }

        private static bool IsAdministrativeCondition(int condition) =>
            condition is 38 or 41 or (>= 57 and <= 60) or (>= 62 and <= 71);

        /// <summary>
        /// Returns false for positive sizes and true for known administrative
        /// zero prints, which are skipped. Unknown zero or negative prints
        /// remain archive defects and cannot be converted into skipped rows.
        /// </summary>
        public static bool ValidateArchiveQuantity(
            decimal size,
            IReadOnlyList<int>? conditions,
            int? correction,
            string symbol)
        {
            if (size > decimal.Zero) return false;
            // Kept skips happen only through this check, so a zero print is skipped only when it
            // fits the administrative rule.
            if (IsKnownAdministrativeZero(size, conditions, correction))
                return true;

            // Unknown zero or negative sizes always throw. They are never turned into skipped
            // rows.
            throw new InvalidDataException(
                StringTable.LoadText784() + symbol + StringTable.LoadText785());
        }
    }
}
