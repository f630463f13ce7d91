/*
 * Turns broker JSON into execution records and error details, decides whether a response reports
 * success, compares execution records, and derives the directory and per-gateway key used for
 * conversation locking. ParseAccountSnapshot and ParseErrorDetails read each field by trying
 * several alternative property names through shared read helpers, and reject input whose values
 * conflict. IsSuccessResponse walks arrays and a wrapping property recursively before checking a
 * status value. The lock directory resolves an override, then an environment-variable root, then a
 * per-user application-data default.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Buy volume stays positive and any other side is negated, so a sell of 500 gives -500; a null
    /// position or one without trade data gives 0.
    /// </summary>
    private static long GetSignedVolume(ProtoOAPosition position) => position?.TradeData is { } tradeData ? tradeData.TradeSide == ProtoOATradeSide.Buy ? tradeData.Volume : -tradeData.Volume : 0L;
    internal static string WebGatewayConversationLockDirectory => ResolveLockDirectory(WebGatewayConversationLockDirectoryOverride, Environment.GetEnvironmentVariable(Resources.Messages.fo()));
    /// <summary>
    /// A non-blank override is returned untrimmed, with nothing appended. Otherwise a non-blank
    /// root is trimmed and two segments are appended. If both are blank, three segments go under
    /// LocalApplicationData.
    /// </summary>
    internal static string ResolveLockDirectory(string? overrideDirectory, string? rootDirectory) => string.IsNullOrWhiteSpace(overrideDirectory) ? string.IsNullOrWhiteSpace(rootDirectory) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.fQ(), Resources.Messages.fP(), Resources.Messages.fp()) : Path.Combine(rootDirectory.Trim(), Resources.Messages.fP(), Resources.Messages.fp()) : overrideDirectory;
    /// <summary>
    /// Reads and writes go straight through ActiveScope, so setting this changes the directory
    /// every caller resolves.
    /// </summary>
    internal static string? WebGatewayConversationLockDirectoryOverride { get => ActiveScope; set => ActiveScope = value; }
    internal string WebGatewayConversationKey => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(httpClient.BaseAddress!.AbsoluteUri.TrimEnd('/')))).ToLowerInvariant();
    /// <summary>
    /// Only the inner exception's message is carried into the new text, wrapped by the operation
    /// name and fixed fragments.
    /// </summary>
    private static LiveBrokerMutationIndeterminateException CreateMutationIndeterminateException(string operation, Exception exception) => new(Resources.Messages.Fy() + operation + Resources.Messages.fi() + exception.Message + Resources.Messages.fJ());
    /// <summary>
    /// Accepts 1 to 128 characters of letters, digits, '_' or '-'; char.IsLetterOrDigit also admits
    /// non-ASCII letters and digits. An empty string is rejected.
    /// </summary>
    private static bool HasOnlyAllowedCharacters(string value) => value.Length > 0 && value.Length <= 128 && value.All(character => char.IsLetterOrDigit(character) || character is '_' or '-');
    private static bool IsSuccessResponse(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            // An array succeeds if any element does; an empty array fails.
            return element.EnumerateArray().Any(IsSuccessResponse);
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // When the wrapping property exists, only its value decides the outcome and the status on
        // this object is ignored.
        if (element.TryGetProperty(Resources.Messages.fj(), out var result))
        {
            return IsSuccessResponse(result);
        }

        var status = ReadOptionalString(element, [Resources.Messages.fK(), Resources.Messages.fk()]);
        if (string.Equals(status, Resources.Messages.Cu(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Two status values count as success, compared case-insensitively; a missing or other
        // status fails.
        return string.Equals(status, Resources.Messages.fL(), StringComparison.OrdinalIgnoreCase);
    }
    private static bool AreEquivalentSnapshots(ExecutionRecord first, ExecutionRecord second)
    {
        // The with-expressions compare every other record member first, so timestamps only decide
        // the outcome when all else matches.
        if (first with { Timestamp = null } != second with { Timestamp = null })
        {
            return false;
        }

        if (first.Timestamp is not { } firstTime || second.Timestamp is not { } secondTime)
        {
            // If either side lacks a timestamp, they match only when both lack one.
            return first.Timestamp == second.Timestamp;
        }

        // Exact millisecond values are compared only when both are exact; otherwise both are cut
        // to whole seconds, so 1_700_000_123 and 1_700_000_999 both become 1_700_000 and match.
        return firstTime.ExactMilliseconds && secondTime.ExactMilliseconds ? firstTime.Value == secondTime.Value : firstTime.Value / 1_000L == secondTime.Value / 1_000L;
    }
    private static ExecutionRecord ParseAccountSnapshot(JsonElement element)
    {
        // Trimmed, non-blank values from two alternative names are deduplicated, so the same value
        // under both names is accepted.
        var candidates = new[]
        {
            Resources.Messages.dG(),
            Resources.Messages.dg()
        }.Select(name => ReadOptionalString(element, [name])).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()).Distinct().ToArray();
        // Two different values are a conflict and throw; no value leaves this member null.
        if (candidates.Length > 1)
        {
            throw new InvalidDataException(Resources.Messages.fq());
        }

        // Arguments are positional, so their order must match the ExecutionRecord constructor.
        // Each group lists the property names tried for one member.
        return new(ReadStringProperty(element, true, [
            Resources.Messages.dF(),
            Resources.Messages.Fj(),
            Resources.Messages.df(),
            Resources.Messages.de(),
            Resources.Messages.FK(),
            Resources.Messages.fR(),
            Resources.Messages.fr()
        ]), GetNullableLongProperty(element, [
            Resources.Messages.DG(),
            Resources.Messages.Dg(),
            Resources.Messages.DH()
        ]), GetNullableLongProperty(element, [
            Resources.Messages.dz(),
            Resources.Messages.Fz()
        ]), ReadStringProperty(element, false, [
            Resources.Messages.FI(),
            Resources.Messages.Fi(),
            Resources.Messages.fS()
        ]), GetNullableLongProperty(element, [
            Resources.Messages.fs(),
            Resources.Messages.fT(),
            Resources.Messages.ft(),
            Resources.Messages.fU()
        ]), candidates.Length == 0 ? null : candidates[0], ReadDecimalProperty(element, [
            Resources.Messages.dl(),
            Resources.Messages.dM()
        ]), ReadDecimalProperty(element, [
            Resources.Messages.Dl(),
            Resources.Messages.fu(),
            Resources.Messages.fV()
        ]), ReadEpochTimestamp(element), ReadDecimalProperty(element, [
            Resources.Messages.fv()
        ]), ReadDecimalProperty(element, [
            Resources.Messages.fW(),
            Resources.Messages.fw()
        ]), ReadStringProperty(element, true, [
            Resources.Messages.DD(),
            Resources.Messages.fX()
        ]), ReadStringProperty(element, true, [
            Resources.Messages.Ef(),
            Resources.Messages.EG()
        ]), ReadStringProperty(element, true, [
            Resources.Messages.fx(),
            Resources.Messages.Dq()
        ]), ReadStringProperty(element, true, [
            Resources.Messages.DS()
        ]));
    }
    private static (string? Series, string[] ProtectionOrders, string AccountsText) ParseErrorDetails(JsonElement element)
    {
        // All four lists start empty so ParseContractDetails can append to them. The buffer is
        // passed by ref, so whatever it fills in is seen here.
        var details = new ContractDetailsBuffer
        {
            Notes = new List<string>(),
            Tags = new List<string>(),
            Keys = new List<string>(),
            Labels = new List<string>()
        };
        ParseContractDetails(element, ref details);
        // Any label marks the exception as a submission rejection before it is thrown. The message
        // joins the labels, the distinct tags and the keys.
        if (details.Labels.Count > 0)
        {
            var rejected = new InteractiveBrokersApiException(Resources.Messages.fl() + string.Join(Resources.Messages.fM(), details.Labels) + Resources.Messages.fm() + string.Join(Resources.Messages.fN(), details.Tags.Distinct()) + Resources.Messages.fn() + string.Join(Resources.Messages.fM(), details.Keys) + Resources.Messages.aE(), null, null);
            LiveBrokerExceptionData.MarkSubmissionRejected(rejected);
            throw rejected;
        }

        // More than one note is ambiguous and throws; zero notes gives a null Series and one note
        // gives that note.
        if (details.Notes.Count > 1)
        {
            throw new InvalidDataException(Resources.Messages.fO() + string.Join(Resources.Messages.fN(), details.Tags.Distinct()) + Resources.Messages.fn() + string.Join(Resources.Messages.fM(), details.Keys) + Resources.Messages.aE());
        }

        // Tags are deduplicated and sorted ordinally, so the order of the returned array is
        // stable. Keys keep their discovery order and duplicates.
        return (details.Notes.SingleOrDefault(), details.Tags.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(), string.Join(Resources.Messages.fM(), details.Keys));
    }
}
