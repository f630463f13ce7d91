/*
 * Counts and rates for a relay's REST clients, concurrency in use, request throughput and rejected
 * requests.
 */
using System;

namespace WELVORO.Api.Models;
public sealed record RelayMonitorRestMetrics(
    int ActiveClientCount, int ActiveServerOwnedClientCount, int ReadyOrLongPollClientCount,
    int ConcurrencyInUse, double RequestsPerSecond, int RejectedRequestCount, DateTime? LastRejectedAtUtc);
