/*
 * Runs a server health check that yields a HealthReport and a repair pass that yields a
 * RepairReport. Both can be cancelled through a CancellationToken that defaults to none.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.Administration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using SelneVex.Data;
using SelneVex.Models;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using WindowsFirewallHelper;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public interface IHealthCheckService
{
    Task<HealthReport> RunAsync(CancellationToken ct = default);
    Task<RepairReport> RepairAsync(CancellationToken ct = default);
}
