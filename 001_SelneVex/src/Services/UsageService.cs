/*
 * Measures each domain's disk and bandwidth use and records it as snapshot rows. TakeSnapshotAsync
 * walks every domain, sums the file sizes under its document root and sums the byte columns of its
 * IIS logs for yesterday and today. It then saves all snapshots in one batch. The measuring
 * methods look the domain up through the domain service and return 0 on any exception, so callers
 * get a number instead of an error. IsBandwidthLoggingEnabledAsync reads the newest log's field
 * header to tell whether byte columns are logged.
 */
using SelneVex.Data;
using SelneVex.Models;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public class UsageService : IUsageService
{
    private readonly AppDbContext _db;
    private readonly IDomainService _domainService;
    private readonly IEventLogService _eventLog;

    public UsageService(AppDbContext db, IDomainService domainService, IEventLogService eventLog)
    {
        _db = db;
        _domainService = domainService;
        _eventLog = eventLog;
    }

    public async Task TakeSnapshotAsync()
    {
        // Domains load through the same context the snapshots are added to, so one save at the end
        // writes them all.
        var domains = await _db.Domains.ToListAsync();
        var today = DateTime.UtcNow.Date;

        foreach (var domain in domains)
        {
            try
            {
                var diskMb = await GetDomainDiskUsageMbAsync(domain.Id);
                // The range includes both ends, so the log files for yesterday and today are both
                // read.
                var bandwidthMb = await GetDomainBandwidthMbAsync(domain.Id, today.AddDays(-1), today);

                var snapshot = new UsageSnapshot
                {
                    DomainId = domain.Id,
                    Timestamp = DateTime.UtcNow,
                    DiskUsedMb = diskMb,
                    BandwidthMb = bandwidthMb
                };
                _db.UsageSnapshots.Add(snapshot);
            }
            catch (Exception ex)
            {
                // A failing domain is logged and skipped, so the remaining domains still get
                // snapshots.
                await _eventLog.LogAsync(EventSource.System, EventType.Warning,
                    $"Usage snapshot failed for domain {domain.Name}: {ex.Message}");
            }
        }

        await _db.SaveChangesAsync();
    }

    public async Task<long> GetDomainDiskUsageMbAsync(int domainId)
    {
        try
        {
            var domain = await _domainService.GetDomainAsync(domainId);
            // A domain with no document root, or whose folder no longer exists, counts as 0 MB.
            if (string.IsNullOrEmpty(domain.DocumentRoot) || !Directory.Exists(domain.DocumentRoot))
                return 0;

            var totalBytes = 0L;
            foreach (var file in Directory.EnumerateFiles(domain.DocumentRoot, "*", SearchOption.AllDirectories))
            {
                // A file whose length can't be read is skipped, so one file can't abort the whole
                // total.
                try { totalBytes += new FileInfo(file).Length; } catch { }
            }
            // Integer division truncates: 1,572,864 bytes is 1.5 MB and reports 1, and anything
            // under 1 MB reports 0.
            return totalBytes / 1024 / 1024;
        }
        catch
        {
            return 0;
        }
    }

    public async Task<long> GetDomainBandwidthMbAsync(int domainId, DateTime from, DateTime to)
    {
        try
        {
            var domain = await _domainService.GetDomainAsync(domainId);
            // A site id of 0 or below has no log folder to read.
            if (domain.IisSiteId <= 0) return 0;

            // This is the same folder layout LogParserService reads.
            var logDir = $@"C:\inetpub\logs\LogFiles\W3SVC{domain.IisSiteId}";
            if (!Directory.Exists(logDir)) return 0;

            long totalBytes = 0;
            // Steps one day at a time from from.Date through to.Date, and if from is after to, no
            // file is read.
            for (var date = from.Date; date <= to.Date; date = date.AddDays(1))
            {
                var logFile = Path.Combine(logDir, $"u_ex{date:yyMMdd}.log");
                if (!File.Exists(logFile)) continue;

                // Indices reset for each file because each file carries its own "#Fields:" header.
                int scBytesIdx = -1;
                int csBytesIdx = -1;

                await foreach (var line in ReadLinesAsync(logFile))
                {
                    if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                    {
                        var fields = line.Substring("#Fields:".Length).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        scBytesIdx = Array.IndexOf(fields, "sc-bytes");
                        csBytesIdx = Array.IndexOf(fields, "cs-bytes");
                        continue;
                    }
                    if (line.StartsWith("#")) continue;
                    // Data lines that come before any header, or that follow a header with no byte
                    // columns, are skipped.
                    if (scBytesIdx < 0 && csBytesIdx < 0) continue;

                    var parts = line.Split(' ');
                    if (scBytesIdx >= 0 && scBytesIdx < parts.Length)
                    {
                        // Sent and received bytes are added together, so a line with 2000 sent and
                        // 500 received adds 2500, while a "-" fails to parse and adds nothing.
                        if (long.TryParse(parts[scBytesIdx], out var v)) totalBytes += v;
                    }
                    if (csBytesIdx >= 0 && csBytesIdx < parts.Length)
                    {
                        if (long.TryParse(parts[csBytesIdx], out var v)) totalBytes += v;
                    }
                }
            }

            return totalBytes / 1024 / 1024;
        }
        catch
        {
            return 0;
        }
    }

    public async Task<bool> IsBandwidthLoggingEnabledAsync(int domainId)
    {
        try
        {
            var domain = await _domainService.GetDomainAsync(domainId);
            // A site id of 0 or below is one of only two ways to get false.
            if (domain.IisSiteId <= 0) return false;

            var logDir = $@"C:\inetpub\logs\LogFiles\W3SVC{domain.IisSiteId}";
            if (!Directory.Exists(logDir)) return true; // assume OK, will find out later

            // Find the most recent log file
            var dir = new DirectoryInfo(logDir);
            // The newest file is picked by last write time, not by the date in its name.
            var latestFile = dir.EnumerateFiles("u_ex*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latestFile == null) return true;

            // Check if the log has sc-bytes or cs-bytes in the fields
            await foreach (var line in ReadLinesAsync(latestFile.FullName))
            {
                // Only the first "#Fields:" line of that file decides the answer.
                if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                {
                    var fieldsStr = line.Substring("#Fields:".Length);
                    // This is a substring check, so either byte field anywhere in the header
                    // counts as enabled.
                    return fieldsStr.Contains("sc-bytes", StringComparison.OrdinalIgnoreCase)
                        || fieldsStr.Contains("cs-bytes", StringComparison.OrdinalIgnoreCase);
                }
            }

            // A file with no "#Fields:" line is treated as enabled, like a missing folder, an
            // empty folder or any exception.
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Lines are streamed so large logs are never loaded whole into memory. The file is shared for
    /// writing, so the log the web server still writes can be read.
    /// </summary>
    private static async IAsyncEnumerable<string> ReadLinesAsync(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
            yield return line;
    }
}
