/*
 * Builds a CSV export of a factor covariance view, and checks a training covariance matrix for
 * shape, finite values, symmetry and Cauchy–Schwarz bounds. ToCsv writes a header and then one row
 * per ordered factor pair, repeating the snapshot metadata on every row, and FormatCell quotes
 * each cell. The validator sends each failure to Reject with the caller's label as a prefix.
 */
using System.Globalization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public static partial class FactorRiskCovarianceService
{
    public static string ToCsv(FactorRiskCovarianceResponse view)
    {
        var lines = new List<string>
        {
            string.Join(',', new[]
            {
                "Snapshot_ID","Model_Date","Training_Start","Data_Through","Source","Measure","Scale",
                "Units","Daily_Covariance_Multiplier","Row_Factor_ID","Row_Factor_Name",
                "Column_Factor_ID","Column_Factor_Name","Value","Status","Scale_Basis"
            }.Select(FormatCell))
        };
        // With n factors this writes n*n data rows, including both (i,j) and (j,i). For example, 3
        // factors give 9 rows plus the header. Names, Values and Statuses are indexed in the same
        // order as Ids.
        for (int i = 0; i < view.Ids.Count; i++)
        {
            for (int j = 0; j < view.Ids.Count; j++)
            {
                lines.Add(string.Join(',', new object[] {
                    view.SnapshotId, view.ModelDate, view.TrainingStart, view.DataThrough, view.Source,
                    view.Measure, view.Scale, view.Units, view.DailyCovarianceMultiplier,
                    view.Ids[i], view.Names[i], view.Ids[j], view.Names[j],
                    view.Values[i][j], view.Statuses[i][j], view.ScaleBasis
                }.Select(FormatCell)));
            }
        }
        // Rows are joined with "\n" and there is no trailing newline.
        return string.Join("\n", lines);
    }

    private static void ValidateTrainingCovariance(double[][] covariance, string[] factorIds, IReadOnlyList<string>? declaredIds, string? units, string label)
    {
        double tolerance = 0.0;
        if (covariance == null) Reject(label + ": training covariance has no state");
        if (covariance.Length != 0)
        {
            // Factor IDs must be non-blank and distinct under ordinal, case-sensitive comparison.
            if (factorIds.Length == 0 || factorIds.Any(string.IsNullOrWhiteSpace) || factorIds.Distinct(StringComparer.Ordinal).Count() != factorIds.Length)
                Reject(label + ": training covariance factor IDs are incomplete or duplicated");
            if (units != null && units != "daily")
                Reject(label + ": training covariance units are unavailable");
            if (declaredIds != null && !factorIds.SequenceEqual(declaredIds, StringComparer.Ordinal))
                Reject(label + ": training covariance factor order does not match normalized factor returns");
            if (covariance.Length != factorIds.Length || covariance.Any(row => row.Length != factorIds.Length))
                Reject(label + ": training covariance is not square");
            if (covariance.Any(row => row.Any(value => !double.IsFinite(value))))
                Reject(label + ": training covariance has non-finite variance");
            // Tolerance scales with the largest absolute value in the first column. For example, a
            // maximum of 4.0 gives 4e-12. It stays 0 for an empty matrix.
            tolerance = covariance.Max(row => Math.Abs(row[0])) * 1E-12;
        }
        // Only the lower triangle is visited, so each pair is checked once.
        for (int k = 0; k < factorIds.Length; k++)
        {
            if (covariance[k][k] < 0.0) Reject(label + ": training covariance has negative variance");
            for (int l = 0; l < k; l++)
            {
                if (Math.Abs(covariance[k][l] - covariance[l][k]) > tolerance) Reject(label + ": training covariance is not symmetric");
                // For variances 4 and 9 the bound is 2*3=6. A zero variance requires the
                // covariance to be exactly zero, with no tolerance.
                double bound = Math.Sqrt(covariance[k][k]) * Math.Sqrt(covariance[l][l]);
                if (Math.Abs(covariance[k][l]) > bound + tolerance || ((covariance[k][k] == 0.0 || covariance[l][l] == 0.0) && covariance[k][l] != 0.0))
                    Reject(label + ": training covariance violates Cauchy–Schwarz bounds");
            }
        }
    }

    internal static string FormatCell(object value)
    {
        // "R" gives round-trip doubles and dates use ISO format. Everything else is formatted with
        // the invariant culture, and null becomes empty.
        string? str = value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : value is DateOnly date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        // Embedded quotes are doubled, so a"b becomes "a""b".
        return "\"" + (str ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
