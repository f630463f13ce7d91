/*
 * Record of optional screener view settings; each member defaults to null, so callers may name
 * only those they set.
 */
using WELVORO.Api.Services;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

public sealed record ScreenerViewRequest(
    List<ScreenerSortKeyRequest>? SortKeys = null,
    string? InterestedSlug = null,
    int? InitialRenderCount = null,
    int? LoadMoreCount = null,
    ScreenerPresentationState? Presentation = null,
    int? StartIndex = null,
    int? Count = null);
