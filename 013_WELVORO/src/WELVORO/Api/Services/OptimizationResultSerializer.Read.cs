/*
 * Reads a stored optimization result back from a SQLite connection and throws InvalidDataException
 * as soon as any stored rows disagree with each other. ReadOptimizationResult runs a scalar check
 * and loads the response. It requires Completed status and matching counters, then walks the
 * backtest rows in order, cross-checking each deserialized DTO against its row. When
 * normalizeExistingRows is true, SaveBacktestResults follows: it reparses each backtest response
 * and manifest through a second connection, registers each distinct data hash and chart key once,
 * and checks that model keys match the manifests it saw.
 */
using System.Globalization;
using System.Text.Json;
using Analytics.Series;
using WELVORO.Api.Models;
using Microsoft.Data.Sqlite;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    /// <summary>
    /// Returns the loaded response only after every check passes; the flag decides only whether the
    /// SaveBacktestResults pass runs afterward.
    /// </summary>
    private OptimizationResultResponse ReadOptimizationResult(
        SqliteConnection connection,
        string       resultId,
        bool         normalizeExistingRows)
    {
        a(connection);
        using (var integrityCmd = connection.CreateCommand())
        {
            integrityCmd.CommandText = Resources.ProviderCatalog.aTb();
            // The scalar is converted with invariant culture and compared ordinally to an expected
            // resource string, so any other result stops the read before the response is loaded.
            if (!string.Equals(Convert.ToString(integrityCmd.ExecuteScalar(), CultureInfo.InvariantCulture), Resources.ProviderCatalog.aFW(), StringComparison.Ordinal))
                throw new InvalidDataException(Resources.ProviderCatalog.aTC());
        }

        // A null from LoadResponse is treated as corrupt data, not as a missing result, and
        // throws.
        var result = LoadResponse(connection, resultId, null, null)
            ?? throw new InvalidDataException(Resources.ProviderCatalog.aTc());
        SerializeResponse(result, false);
        // Only Completed results are readable; the status string must match the enum name exactly,
        // case included.
        if (!string.Equals(result.Status, OptimizationJobStatus.Completed.ToString(), StringComparison.Ordinal))
            throw new InvalidDataException(Resources.ProviderCatalog.aTD());
        var completedRows = a(connection, Resources.ProviderCatalog.aQv());
        // The row count must equal CompletedBacktests and also Successful plus Failed; for
        // example, 10 rows with 7 successful and 2 failed throws because 9 is not 10.
        if (completedRows != result.CompletedBacktests
            || completedRows != result.SuccessfulBacktests + result.FailedBacktests)
            throw new InvalidDataException(Resources.ProviderCatalog.aTd());

        using (var backtestCmd = connection.CreateCommand())
        {
            backtestCmd.CommandText = Resources.ProviderCatalog.aTE();
            using var backtestReader = backtestCmd.ExecuteReader();
            // Column 0 must run 0, 1, 2, … with no gap or repeat; rows 0, 1, 3 throw at the third
            // row, where expectedIndex is 2.
            var expectedIndex = 0;
            while (backtestReader.Read())
            {
                if (backtestReader.GetInt32(0) != expectedIndex++)
                    throw new InvalidDataException(Resources.ProviderCatalog.aTe());

                var backtestId = backtestReader.GetString(1);
                // Only the integer 1 in column 3 counts as success; any other value is false.
                var success = backtestReader.GetInt32(3) == 1;
                var dto = SqliteSchemaChecker.A<OptimizationBacktestResultDto>((byte[])backtestReader[Resources.ProviderCatalog.aPT()])
                    ?? throw new InvalidDataException(Resources.ProviderCatalog.aTF() + backtestId + Resources.ProviderCatalog.aQm());
                // The DTO must agree with its own row on id, success flag and target metric
                // (checked by A against column 2) before SerializeBacktest receives it.
                if (!string.Equals(dto.BacktestId, backtestId, StringComparison.Ordinal)
                    || dto.Success != success
                    || !A(dto.TargetMetricValue, backtestReader, 2))
                    throw new InvalidDataException(Resources.ProviderCatalog.aTF() + backtestId + Resources.ProviderCatalog.aTf());
                SerializeBacktest(result, dto);

                // Both parameter columns are required for every row, whether or not the backtest
                // succeeded.
                if (backtestReader.IsDBNull(5) || backtestReader.IsDBNull(6))
                    throw new InvalidDataException(Resources.ProviderCatalog.aTF() + backtestId + Resources.ProviderCatalog.aTG());
                var serializedParameters = backtestReader.GetString(5);
                var rowParameters = ParameterComparer.SerializeParameters(dto.Parameters);
                var canonicalParameters = backtestReader.GetString(6);
                // Column 5 must equal the DTO parameters re-serialized by ParameterComparer, and
                // column 6 must equal ParameterComparer.A of that same string, so either column
                // drifting from the blob fails the read.
                if (!string.Equals(serializedParameters, rowParameters, StringComparison.Ordinal)
                    || !string.Equals(canonicalParameters, ParameterComparer.A(rowParameters), StringComparison.Ordinal))
                    throw new InvalidDataException(Resources.ProviderCatalog.aTF() + backtestId + Resources.ProviderCatalog.aTg());

                // Column 7 is optional, but when present it must be a finite double; NaN, infinity
                // or a value read back as another type throws.
                if (backtestReader.IsDBNull(7))
                    continue;
                if (backtestReader.GetValue(7) is not double metric || !double.IsFinite(metric))
                    throw new InvalidDataException(Resources.ProviderCatalog.aTF() + backtestId + Resources.ProviderCatalog.aTH());
            }
        }

        A(connection, Resources.ProviderCatalog.aTh(), Resources.ProviderCatalog.aTI());
        A(connection, Resources.ProviderCatalog.aTi(), Resources.ProviderCatalog.aTJ());
        A(connection, Resources.ProviderCatalog.aTj(), Resources.ProviderCatalog.aTK());
        // Unlike the surrounding A checks, this one requires the count returned by a to be exactly
        // 1.
        if (a(connection, Resources.ProviderCatalog.aTk()) != 1)
            throw new InvalidDataException(Resources.ProviderCatalog.aTL());
        A(connection, Resources.ProviderCatalog.aTl(), Resources.ProviderCatalog.aTM());
        A(connection, Resources.ProviderCatalog.aTm(), Resources.ProviderCatalog.aTN());
        A(connection, Resources.ProviderCatalog.aTn(), Resources.ProviderCatalog.aTO());
        // Runs only after every check above has passed, so SaveBacktestResults never sees a result
        // that failed validation.
        if (normalizeExistingRows)
            SaveBacktestResults(connection, result);
        return result;
    }

    /// <summary>
    /// The three sets are per call: manifest keys feed the model-key check at the end, while the
    /// hash and chart-key sets make sure each distinct key is registered only once.
    /// </summary>
    private void SaveBacktestResults(SqliteConnection connection, OptimizationResultResponse result)
    {
        using var hashCmd = connection.CreateCommand();
        hashCmd.CommandText = Resources.ProviderCatalog.aTo();
        // If the scalar is not a string, primaryDataHash is null, so every row falls through to
        // the instrument test below.
        var primaryDataHash = hashCmd.ExecuteScalar() as string;
        var manifestKeys = new HashSet<string>(StringComparer.Ordinal);
        var registeredDataHashes = new HashSet<string>(StringComparer.Ordinal);
        var registeredChartKeys = new HashSet<string>(StringComparer.Ordinal);

        // Artifact work goes through a separate connection from C on the same DataSource, because
        // backtestReader keeps the original connection busy until the loop ends.
        using var artifactConnection = C(connection.DataSource);
        using var backtestCmd = connection.CreateCommand();
        backtestCmd.CommandText = Resources.ProviderCatalog.aTP();
        using var backtestReader = backtestCmd.ExecuteReader();
        while (backtestReader.Read())
        {
            var backtestId = backtestReader.GetString(0);
            var dto = A<OptimizationBacktestResultDto>((byte[])backtestReader[Resources.ProviderCatalog.aPT()], Resources.ProviderCatalog.aTp() + backtestId + Resources.ProviderCatalog.CV());
            // Any row whose DTO reports failure aborts the whole pass.
            if (!dto.Success)
                throw new InvalidDataException(Resources.ProviderCatalog.aTQ() + backtestId + Resources.ProviderCatalog.aTq());

            using var responseDocument = A<JsonDocument>((byte[])backtestReader[Resources.ProviderCatalog.apC()], Resources.ProviderCatalog.aTR() + backtestId + Resources.ProviderCatalog.CV());
            var manifestKey = e(responseDocument.RootElement, Resources.ProviderCatalog.aPI());
            using var manifestDocument = b(artifactConnection, responseDocument.RootElement, (SqliteTransaction?)null);
            // The manifest is validated before its key is recorded, so only validated keys can
            // satisfy the model check later.
            ValidateManifest(manifestKey, manifestDocument.RootElement);
            manifestKeys.Add(manifestKey);
            var backtest = ParseBacktestResponse(artifactConnection, responseDocument.RootElement, null);

            if (backtestReader.IsDBNull(2))
                throw new InvalidDataException(Resources.ProviderCatalog.aTr() + backtestId + Resources.ProviderCatalog.aTS());
            var underlyingParameters = A<Dictionary<string, object>>((byte[])backtestReader[Resources.ProviderCatalog.apc()], Resources.ProviderCatalog.aTs() + backtestId + Resources.ProviderCatalog.CV());
            // ValidateResult compares the stored result, the DTO, the reparsed backtest and the
            // underlying parameters read from the row.
            ValidateResult(result, dto, backtest, underlyingParameters);

            var targetHash = backtestReader.GetString(4);
            // A hash other than the primary one is accepted only if at least one instrument
            // matches the apgc selector.
            if (targetHash != primaryDataHash && !backtest.Instruments.Any(DelegateCache2.Selectors.apgc))
                throw new InvalidDataException(Resources.ProviderCatalog.aTT());
            // HashSet.Add is true only the first time, so a hash shared by many backtests is
            // passed to A once.
            if (registeredDataHashes.Add(targetHash))
                A(artifactConnection, targetHash, true, Resources.ProviderCatalog.TJ(), backtest.RunManifest);

            var chartSettings = PriceChartProjector.FromParameters(backtest.Parameters, null);
            var hasChartRows = !backtestReader.IsDBNull(5);
            // Chart rows must exist exactly when the chart type is not Standard; a Standard chart
            // with column 5 set, or a non-Standard chart without it, throws.
            if ((chartSettings.ChartType != PriceChartType.Standard) != hasChartRows)
                throw new InvalidDataException(Resources.ProviderCatalog.aTr() + backtestId + Resources.ProviderCatalog.aTt());
            // Follows the same once-per-key rule; a Renko chart passes a different resource
            // argument.
            if (hasChartRows && registeredChartKeys.Add(backtestReader.GetString(5)))
                A(artifactConnection, backtestReader.GetString(5), false, chartSettings.IsRenko ? Resources.ProviderCatalog.aNW() : Resources.ProviderCatalog.aNo(), backtest.RunManifest);
        }

        using (var modelCmd = connection.CreateCommand())
        {
            modelCmd.CommandText = Resources.ProviderCatalog.aTU();
            using var modelReader = modelCmd.ExecuteReader();
            // Every key this query returns must belong to a manifest seen in the loop above, or
            // the pass throws.
            while (modelReader.Read())
            {
                var modelKey = modelReader.GetString(0);
                if (!manifestKeys.Contains(modelKey))
                    throw new InvalidDataException(Resources.ProviderCatalog.aTu() + modelKey + Resources.ProviderCatalog.CL());
            }
        }

        // This step runs only when A returns 9; the three calls after it always run.
        if (A(connection, (SqliteTransaction?)null) == 9)
            A(connection, Resources.ProviderCatalog.aTV(), Resources.ProviderCatalog.aTv());
        A(connection, Resources.ProviderCatalog.aTW(), Resources.ProviderCatalog.aTw());
        A(connection, Resources.ProviderCatalog.aTX(), Resources.ProviderCatalog.aTx());
        A(connection, Resources.ProviderCatalog.aTY(), Resources.ProviderCatalog.aTy());
    }
}
