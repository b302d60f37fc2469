using SelneVex.Data;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Log lines are streamed rather than all loaded into memory at once.
/// </summary>
public interface ILogParserService
{
    /// <summary>
    /// Reads the access log for a given site and date as a stream of raw log lines.
    /// </summary>
    IAsyncEnumerable<string> ReadAccessLogAsync(int siteId, DateTime date);

    /// <summary>Request count, top pages and top client addresses of one day's access log.</summary>
    Task<LogSummary> GetDailySummaryAsync(int siteId, DateTime date);
}
