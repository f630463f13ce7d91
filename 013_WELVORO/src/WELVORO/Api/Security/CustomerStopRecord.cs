/*
 * Serializes the strategies a companion owned at an intentional stop into an indented JSON record
 * under the data root. Write builds the whole document in memory first, then writes it to a
 * temporary file and moves that over the destination, so the record is replaced by one rename
 * rather than written piecemeal.
 */
using System.Text.Json;

namespace WELVORO.Api.Security;

/// <summary>Durable record of the strategies a customer companion owned when it stopped
/// intentionally.</summary>
public static class CustomerStopRecord
{
    public const string FileName = "stopped-strategies.json";

    /// <summary>Persists one record per owned session, including whether it is paused.</summary>
    public static void Write(
        string dataRoot,
        string reason,
        IReadOnlyList<Models.LiveSessionStatusResponse> strategies,
        Func<string, bool> isPaused,
        DateTime stoppedAtUtc)
    {
        // Only dataRoot is checked for blank text; a null reason falls back to "manager_stop"
        // below.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentNullException.ThrowIfNull(strategies);
        ArgumentNullException.ThrowIfNull(isPaused);

        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", 1);
            // SpecifyKind only relabels the value as UTC without converting it, so a local time
            // passed in is written with its clock value unchanged.
            writer.WriteString("stopped_at_utc", DateTime.SpecifyKind(stoppedAtUtc, DateTimeKind.Utc));
            writer.WriteString("reason", reason ?? "manager_stop");
            writer.WriteStartArray("strategies");
            foreach (var s  in strategies)
            {
                // Only the first execution account supplies broker_account_id and label; a session
                // without accounts writes null for label.
                var account = s.ExecutionAccounts.FirstOrDefault();
                writer.WriteStartObject();
                writer.WriteString("session_id", s.Id);
                writer.WriteString("algorithm", s.Algorithm);
                writer.WriteString("symbol", s.Symbol);
                writer.WriteString("data_resolution", s.DataResolution);
                writer.WriteString("status", s.Status);
                writer.WriteBoolean("is_paused", isPaused(s.Id));
                writer.WriteString("broker_id", s.BrokerId);
                writer.WriteString("started_at_utc",
                    DateTime.SpecifyKind(s.StartedAt, DateTimeKind.Utc));
                // Without an account this falls back to AccountId as invariant text, e.g. 42
                // becomes "42"; an AccountId of 0 writes null.
                writer.WriteString(
                    "broker_account_id",
                    account?.BrokerAccountId ?? (s.AccountId != 0 ? s.AccountId.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) : null));
                writer.WriteString("label", account?.Label);
                // is_demo is written in every entry, as null when unknown, so each entry has the
                // same keys.
                if (s.IsDemo.HasValue)
                {
                    writer.WriteBoolean("is_demo", s.IsDemo.Value);
                }
                else
                {
                    writer.WriteNull("is_demo");
                }

                writer.WriteString("portfolio_id", s.PortfolioId);
                writer.WriteString("instance_key", s.InstanceKey);
                writer.WriteString("saved_configuration_name", s.SavedConfigurationName);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dataRoot);
        var destination = Path.Combine(dataRoot, FileName);
        var tmp = destination + ".tmp";
        // Writing to ".tmp" and then moving with overwrite replaces any earlier record with the
        // complete new one.
        File.WriteAllBytes(tmp, ms.ToArray());
        File.Move(tmp, destination, overwrite: true);
    }
}
