/*
 * Builds a snapshot of server health: processor load, memory and fixed-disk use from WMI, IIS site
 * counts from ServerManager, and counts of hosted databases and mailboxes. Each WMI and IIS probe
 * sits in its own try block, so where one fails that figure stays at zero or empty and the rest
 * are still returned. Memory and disk values are converted to gigabytes.
 */
using System.Management;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.Administration;
using SelneVex.Data;

namespace SelneVex.Services;

public class ServerStatsService : IServerStatsService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IMailService                    _mail;

    public ServerStatsService(IDbContextFactory<AppDbContext> dbf, IMailService mail)
    {
        _dbf  = dbf;
        _mail = mail;
    }

    public async Task<ServerStats> GetStatsAsync()
    {
        double cpu = 0;
        double ramUsed = 0, ramTotal = 0;
        var disks = new List<DiskInfo>();

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
            using var results  = searcher.Get();
            // Each returned processor overwrites cpu, so with several processor entries the last
            // one's load is kept.
            foreach (ManagementObject obj in results)
                using (obj) cpu = Convert.ToDouble(obj["LoadPercentage"] ?? 0);
        }
        catch { /* non-Windows or permissions */ }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            using var results  = searcher.Get();
            foreach (ManagementObject obj in results)
                using (obj)
                {
                    // WMI reports these in kilobytes, so two divisions by 1024 give gigabytes:
                    // 16777216 KB becomes 16.
                    ramTotal = Convert.ToDouble(obj["TotalVisibleMemorySize"]) / 1024.0 / 1024;
                    double free = Convert.ToDouble(obj["FreePhysicalMemory"]) / 1024.0 / 1024;
                    ramUsed = ramTotal - free;
                }
        }
        catch { }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3");
            using var results  = searcher.Get();
            foreach (ManagementObject obj in results)
                using (obj)
                {
                    double total = Convert.ToDouble(obj["Size"])      / 1024.0 / 1024 / 1024;
                    double free  = Convert.ToDouble(obj["FreeSpace"]) / 1024.0 / 1024 / 1024;
                    disks.Add(new DiskInfo(obj["Name"]?.ToString() ?? "?", total - free, total));
                }
        }
        catch { }

        int iisTotalSites = 0, iisRunningSites = 0, iisStoppedSites = 0;
        try
        {
            using var serverManager = new ServerManager();
            // Sites in a state other than Started or Stopped, or whose state throws, count in the
            // total only.
            iisTotalSites = serverManager.Sites.Count;
            foreach (var site in serverManager.Sites)
            {
                try
                {
                    var state = site.State;
                    if (state == ObjectState.Started) iisRunningSites++;
                    else if (state == ObjectState.Stopped) iisStoppedSites++;
                }
                catch { }
            }
        }
        catch { /* IIS not available */ }

        await using var _db = _dbf.CreateDbContext();
        int dbCount    = await _db.HostedDatabases.CountAsync();
        int emailCount;
        try
        {
            // If the mail service throws, the Mailboxes table count is used instead.
            emailCount = await _mail.GetMailboxCountAsync();
        }
        catch
        {
            emailCount = await _db.Mailboxes.CountAsync();
        }

        return new ServerStats(cpu, ramUsed, ramTotal, disks,
            iisTotalSites, iisRunningSites, iisStoppedSites, dbCount, emailCount);
    }
}
