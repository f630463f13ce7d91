/*
 * Record pairing a required view revision with optional sort, slug, render-count and presentation
 * settings.
 */
using WELVORO.Api.Services;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

/// <summary>
/// ViewSortRevision defaults to zero when omitted, while every other optional member defaults to
/// null.
/// </summary>
public sealed record ScreenerViewState(
    string ViewRevision,
    long ViewSortRevision = 0,
    List<ScreenerSortKeyRequest>? SortKeys = null,
    string? InterestedSlug = null,
    int? InitialRenderCount = null,
    int? LoadMoreCount = null,
    ScreenerPresentationState? Presentation = null);
