/*
 * Immutable summary of an alert's data source and kind, its algorithm indicators, UTC session
 * starts and warnings.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

public sealed record LiveAlertSourceInfo(
    string DataSource,
    string SourceKind,
    IReadOnlyList<AlgorithmIndicatorInfo> AlgorithmIndicators,
    IReadOnlyList<DateTime> SessionStartsUtc,
    IReadOnlyList<string> Warnings);
