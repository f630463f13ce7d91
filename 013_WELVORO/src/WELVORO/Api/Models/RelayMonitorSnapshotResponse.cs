/*
 * A sampled relay status snapshot that combines its REST metrics with the list of REST clients.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models;
public sealed record RelayMonitorSnapshotResponse(
    string RelayInstanceId, string Status, DateTime SampledAtUtc, RelayMonitorRestMetrics RestMetrics,
    List<RelayMonitorRestClient> RestClients);
