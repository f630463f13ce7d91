/*
 * Describes what a client asks of the screener viewport: the view state, an optional range of
 * logical row indexes, which columns to show, the sort order and how to display it.
 */
using System.Text.Json;
using WELVORO.Api.Contracts.Screener;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Platform.Contracts;
using WELVORO.Platform.Run;
using WELVORO.Screener;
using WELVORO.Screener.CorporateActions;
using WELVORO.Screener.Interview;
using WELVORO.Screener.MarketData;
using WELVORO.Screener.Models;
using WELVORO.Screener.RefineReport;
using WELVORO.Screener.Scanner;
using WELVORO.Screener.Sessions;
using WELVORO.Screener.Settings;
using WELVORO.Screener.Tca;
using WELVORO.Screener.Views;
using WELVORO.Screener.Workbench;
using WELVORO.Api.Kernel;

namespace WELVORO.Api.Services;

/// <summary>
/// Only ViewState is required. Both logical indexes stay null when omitted, Columns falls back to
/// the shared grid default, TimeMode defaults to "local" and SortDirection defaults to "desc".
/// </summary>
public sealed record ScreenerViewportRequest(
    ScreenerPresentationState ViewState,
    bool IsCatalogOn = false,
    string TimeMode = "local",
    int? FirstLogicalIndex = null,
    int? LastLogicalIndex = null,
    string Columns = ScreenerViewportGridReadModels.DefaultColumns,
    string? HeatMapColumn = null,
    IReadOnlyList<ScreenerSortKeyRequest>? SortKeys = null,
    string SortDirection = "desc");
