/*
 * Builds a security master under the archive root. It fetches ticker details and holidays, turns
 * the tickers' symbols plus the holidays into schedule JSON, writes the symbols and schedule
 * files, and creates a corporate-actions folder. Any exception from these steps propagates, so a
 * result is returned only after every write has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public async Task<MassiveSecurityMasterResult> DownloadSecurityMasterAsync(
        CancellationToken cancellationToken = default)
    {
        var tickers = await LoadAllTickerDetailsAsync(cancellationToken).ConfigureAwait(false);
        var holidays = await GetHolidaysAsync(cancellationToken).ConfigureAwait(false);
        // Both loads must finish first, because the schedule is built from the tickers and the
        // holidays together.
        var scheduleJson = MassiveMarketCalendarBuilder.BuildJson(tickers.Select(static ticker => ticker.Ticker), holidays);

        var securityMasterFolder = Path.Combine(archiveRoot, MassiveDataLocations.SecurityMasterFolderName);
        var symbolPath = Path.Combine(securityMasterFolder, MassiveDataLocations.SymbolsFileName);
        var schedulePath = Path.Combine(securityMasterFolder, MassiveDataLocations.ScheduleFileName);
        var corporateActionsFolder = Path.Combine(securityMasterFolder, MassiveDataLocations.CorporateActionsFolderName);

        // The folder must exist before either file is written into it.
        Directory.CreateDirectory(securityMasterFolder);
        await WriteTickerDetailsAsync(symbolPath, tickers, cancellationToken)
            .ConfigureAwait(false);
        await WriteTextFileAsync(schedulePath, scheduleJson, cancellationToken)
            .ConfigureAwait(false);
        // This method creates the folder but writes nothing into it.
        Directory.CreateDirectory(corporateActionsFolder);

        // Success is set to true without checks because any failed step throws before this point.
        return new MassiveSecurityMasterResult
        {
            Success = true,
            SymbolCount = tickers.Count,
            SymbolsPath = symbolPath,
            SchedulePath = schedulePath,
            CorporateActionsFolder = corporateActionsFolder
        };
    }
}
