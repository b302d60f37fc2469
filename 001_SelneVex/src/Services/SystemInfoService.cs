/*
 * Records holding a server snapshot: CPU percent, RAM and per-disk usage in gigabytes, IIS site
 * totals with running and stopped counts, and active database and email counts.
 */
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using Microsoft.Web.Administration;
using SelneVex.Data;

namespace SelneVex.Services;

public record ServerStats(
    double CpuPercent,
    double RamUsedGb,
    double RamTotalGb,
    List<DiskInfo> Disks,
    int IisTotalSites,
    int IisRunningSites,
    int IisStoppedSites,
    int ActiveDatabaseCount,
    int ActiveEmailCount
);

public record DiskInfo(string Drive, double UsedGb, double TotalGb);
