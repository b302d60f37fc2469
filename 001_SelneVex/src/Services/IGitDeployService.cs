/*
 * Lists and saves Git deployment configurations, deploys one by id, and tests repository access
 * either from raw fields or from a saved configuration.
 */
using SelneVex.Models;
using SelneVex.Data;

namespace SelneVex.Services;

public interface IGitDeployService
{
    Task<List<GitDeployConfig>> GetConfigsAsync();
    Task<GitDeployConfig> SaveConfigAsync(GitDeployConfig cfg);
    Task DeployAsync(int configId);

    // Overload taking raw fields
    Task<GitTestConnectionResult> TestConnectionAsync(
        string repoUrl, string branch, string username, string pat, string sshKey);

    // Overload taking a saved configuration
    Task<GitTestConnectionResult> TestConnectionAsync(int configId);
}
