/*
 * Archives event-log rows older than a configured number of days to a CSV file and then deletes
 * them from the database. Rows are handled in batches of the oldest 5000. The loop stops when a
 * query finds no more old rows, and a summary entry is logged if anything was removed.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Services;
using SelneVex.Models;

namespace SelneVex.Jobs;

public class EventLogRetentionJob
{
    private readonly AppDbContext      _db;
    private readonly IConfiguration    _config;
    private readonly IEventLogService  _eventLog;

    public EventLogRetentionJob(AppDbContext db, IConfiguration config, IEventLogService eventLog)
    {
        _db       = db;
        _config   = config;
        _eventLog = eventLog;
    }

    public async Task ExecuteAsync()
    {
        // The retention period defaults to 90 days when the setting is missing. For example, a run
        // on 1 June with 90 days gives a cutoff of 3 March.
        int    retentionDays = _config.GetValue<int>("EventLog:RetentionDays", 90);
        var    cutoff        = DateTime.UtcNow.AddDays(-retentionDays);
        string archiveDir    = @"C:\selnevex.com\data\logs\archive";
        Directory.CreateDirectory(archiveDir);
        // The file is named after the cutoff date, e.g. cutoff 2-Mar yields eventlog-…0302.csv. A
        // second run on the same day appends to that file.
        string archivePath   = Path.Combine(archiveDir, $"eventlog-{cutoff:yyyyMMdd}.csv");

        int totalDeleted = 0;
        List<SelneVex.Models.EventLog> batch;
        while (true)
        {
            // Each query fetches the oldest 5000 rows below the cutoff. Because each batch is
            // deleted before the next query, the query keeps moving forward until it returns
            // nothing.
            batch = await _db.EventLogs
                             .Where(e => e.Timestamp < cutoff)
                             .OrderBy(e => e.Timestamp)
                             .Take(5000)
                             .ToListAsync();

            if (batch.Count == 0) break;

            // The first batch creates the file with a header unless it already exists, and later
            // batches append to it.
            await WriteCsvAsync(archivePath, batch, append: totalDeleted > 0 || File.Exists(archivePath));
            // The rows are removed only after the CSV write returns. If the write throws, the rows
            // stay in the database for the next run.
            _db.EventLogs.RemoveRange(batch);
            await _db.SaveChangesAsync();
            totalDeleted += batch.Count;
        }

        if (totalDeleted > 0)
            await _eventLog.LogAsync(EventSource.System, EventType.Info,
                $"EventLog retention: archived and deleted {totalDeleted} entries older than {retentionDays} days.");
    }

    /// <summary>
    /// Writes the header row only when creating a new file, then one quoted line per entry. The
    /// Timestamp is written in round-trip ("O") format.
    /// </summary>
    private static async Task WriteCsvAsync(string path, List<SelneVex.Models.EventLog> logs, bool append = false)
    {
        await using var sw = new StreamWriter(path, append, Encoding.UTF8);
        if (!append)
            await sw.WriteLineAsync("Id,Timestamp,EventType,Source,UserId,IpAddress,Message");

        foreach (var l in logs)
            await sw.WriteLineAsync(
                $"{l.Id},{Esc(l.Timestamp.ToString("O"))},{Esc(l.EventType.ToString())},{Esc(l.Source.ToString())},{Esc(l.UserId)},{Esc(l.IpAddress)},{Esc(l.Message)}");
    }

    /// <summary>
    /// Wraps a value in double quotes and doubles any quotes inside it, as CSV requires. For
    /// example, a"b becomes "a""b", and null becomes "".
    /// </summary>
    internal static string Esc(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
}
