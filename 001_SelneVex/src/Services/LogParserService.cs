/*
 * Streams and summarizes one day of an IIS site's W3C access log, the file u_exYYMMDD.log in that
 * site's W3SVC folder. Both public methods read the file line by line while it stays open for
 * writing. Each takes column positions from every "#Fields:" directive, skips other "#" lines and
 * splits data lines on single spaces. ReadAccessLogAsync yields a fixed seven-column projection
 * per request. GetDailySummaryAsync counts requests and ranks URI stems and client IPs.
 */
namespace SelneVex.Services;

public class LogParserService : ILogParserService
{
    private static string LogDir(int siteId) => $@"C:\inetpub\logs\LogFiles\W3SVC{siteId}";

    public async IAsyncEnumerable<string> ReadAccessLogAsync(int siteId, DateTime date)
    {
        var logFile = Path.Combine(LogDir(siteId), $"u_ex{date:yyMMdd}.log");
        // A missing log file yields an empty sequence rather than an error.
        if (!File.Exists(logFile)) yield break;

        // -1 marks a column as absent, so until a "#Fields:" line is seen every column prints as
        // "-".
        int dateIdx = -1, timeIdx = -1, methodIdx = -1, uriStemIdx = -1, statusIdx = -1, bytesIdx = -1, cipIdx = -1;

        // FileShare.ReadWrite lets this open a log that the web server still holds open for
        // writing.
        using var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
            {
                // Each later "#Fields:" directive replaces all indices, so the lines after it are
                // read with the new layout.
                var fields = line.Substring("#Fields:".Length).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                dateIdx = Array.IndexOf(fields, "date");
                timeIdx = Array.IndexOf(fields, "time");
                methodIdx = Array.IndexOf(fields, "cs-method");
                uriStemIdx = Array.IndexOf(fields, "cs-uri-stem");
                statusIdx = Array.IndexOf(fields, "sc-status");
                bytesIdx = Array.IndexOf(fields, "sc-bytes");
                cipIdx = Array.IndexOf(fields, "c-ip");
                continue;
            }

            if (line.StartsWith("#")) continue;

            var parts = line.Split(' ');
            var d = Column(dateIdx, parts);
            var t = Column(timeIdx, parts);
            var m = Column(methodIdx, parts);
            var s = Column(uriStemIdx, parts);
            var status = Column(statusIdx, parts);
            var bytes = Column(bytesIdx, parts);
            var ip = Column(cipIdx, parts);

            // Every yielded line has seven tokens in the order date, time, method, URI stem,
            // status, bytes sent, client IP, with "-" for any column missing from the header or
            // the line.
            yield return $"{d} {t} {m} {s} {status} {bytes} {ip}";
        }
    }

    public async Task<LogSummary> GetDailySummaryAsync(int siteId, DateTime date)
    {
        var summary = new LogSummary();
        // Keys compare case-insensitively, so "/Home" and "/home" are counted as one page.
        var pageCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var ipCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var logFile = Path.Combine(LogDir(siteId), $"u_ex{date:yyMMdd}.log");

        // A missing file returns the freshly created summary without touching any of its values.
        if (!File.Exists(logFile)) return summary;

        int uriIdx = -1, ipIdx = -1;

        using var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
            {
                var fields = line.Substring("#Fields:".Length).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                uriIdx = Array.IndexOf(fields, "cs-uri-stem");
                ipIdx = Array.IndexOf(fields, "c-ip");
                continue;
            }

            if (line.StartsWith("#")) continue;

            var parts = line.Split(' ');
            // Every line that does not start with "#" counts as a request, even when its URI or IP
            // column is missing.
            summary.TotalRequests++;

            if (uriIdx >= 0 && uriIdx < parts.Length)
            {
                var uri = parts[uriIdx];
                pageCount.TryGetValue(uri, out var pc);
                pageCount[uri] = pc + 1;
            }
            if (ipIdx >= 0 && ipIdx < parts.Length)
            {
                var ip = parts[ipIdx];
                ipCount.TryGetValue(ip, out var ic);
                ipCount[ip] = ic + 1;
            }
        }

        // Only the ten highest counts are kept, so with 12 distinct pages the two least requested
        // ones drop out.
        summary.TopPages = pageCount.OrderByDescending(kv => kv.Value).Take(10)
            .Select(kv => (kv.Key, kv.Value)).ToList();
        summary.TopIps = ipCount.OrderByDescending(kv => kv.Value).Take(10)
            .Select(kv => (kv.Key, kv.Value)).ToList();

        return summary;
    }

    /// <summary>
    /// Checking both bounds keeps a short line from throwing, and "-" is the W3C placeholder for an
    /// empty field.
    /// </summary>
    private static string Column(int idx, string[] parts) => idx >= 0 && idx < parts.Length ? parts[idx] : "-";
}
