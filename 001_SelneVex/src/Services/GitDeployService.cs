/*
 * Deploys web content from Git repositories into a domain's document root and records each run.
 * Deploy configs are saved with their credentials encrypted; DeployAsync loads one, decrypts the
 * credentials, clones or pulls into the resolved folder, runs a build or app-pool recycle step
 * chosen by the domain's AppType, and writes the outcome into a DeployLog row. Each public method
 * creates its own short-lived database context from the factory. TestConnectionAsync lists remote
 * refs without touching disk, either from plaintext input or from a saved config.
 */
using System.Diagnostics;
using LibGit2Sharp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.Administration;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class GitDeployService : IGitDeployService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly InputValidationService _validation;
    private readonly PathTraversalGuard _pathGuard;
    private readonly EncryptionService _encryption;
    private readonly IConfiguration _config;

    public GitDeployService(
        IDbContextFactory<AppDbContext> dbf,
        IEventLogService eventLog,
        ICurrentUserService currentUser,
        InputValidationService validation,
        PathTraversalGuard pathGuard,
        EncryptionService encryption,
        IConfiguration config)
    {
        _dbf = dbf;
        _eventLog = eventLog;
        _currentUser = currentUser;
        _validation = validation;
        _pathGuard = pathGuard;
        _encryption = encryption;
        _config = config;
    }

    /// <summary>
    /// Loads configs together with their domain and deploy logs, untracked. Admins get every row;
    /// other roles get only rows whose DomainId matches an entry in the Domains set this context
    /// exposes.
    /// </summary>
    public async Task<List<GitDeployConfig>> GetConfigsAsync()
    {
        await using var _db = _dbf.CreateDbContext();
        var query = _db.GitDeployConfigs
            .AsNoTracking()
            .Include(c => c.Domain)
            .Include(c => c.DeployLogs)
            .AsQueryable();

        if (_currentUser.Role != "Admin")
            query = query.Where(c => _db.Domains.Any(d => d.Id == c.DomainId));

        return await query.ToListAsync();
    }

    /// <summary>
    /// Non-admins must pass the Domains lookup for the target domain. On update they must also pass
    /// it for the domain stored on the existing row, so a config cannot be moved out of a domain
    /// they lack access to.
    /// </summary>
    public async Task<GitDeployConfig> SaveConfigAsync(GitDeployConfig cfg)
    {
        if (!_validation.IsValidGitUrl(cfg.RepoUrl))
            throw new ArgumentException("Invalid or disallowed Git repository URL.");

        await using var _db = _dbf.CreateDbContext();
        if (_currentUser.Role != "Admin")
        {
            var ownsDomain = await _db.Domains.AnyAsync(d => d.Id == cfg.DomainId);
            if (!ownsDomain)
                throw new UnauthorizedAccessException("You do not have access to this domain.");
        }

        // Encrypt PAT / SSH key if they look plain (not already encrypted)
        if (!string.IsNullOrEmpty(cfg.GitPatEncrypted) && !_encryption.IsEncrypted(cfg.GitPatEncrypted))
            cfg.GitPatEncrypted = _encryption.Encrypt(cfg.GitPatEncrypted);

        if (!string.IsNullOrEmpty(cfg.SshKeyEncrypted) && !_encryption.IsEncrypted(cfg.SshKeyEncrypted))
            cfg.SshKeyEncrypted = _encryption.Encrypt(cfg.SshKeyEncrypted);

        if (!string.IsNullOrEmpty(cfg.WebhookSecret) && !_encryption.IsEncrypted(cfg.WebhookSecret))
            cfg.WebhookSecret = _encryption.Encrypt(cfg.WebhookSecret);

        // Set on both insert and update, so the last user to save becomes the owner.
        cfg.OwnerId = _currentUser.UserId;

        // Id 0 means a new entity; any other value is treated as an existing row and fully
        // overwritten by Update.
        if (cfg.Id == 0)
            _db.GitDeployConfigs.Add(cfg);
        else
        {
            if (_currentUser.Role != "Admin")
            {
                // Selecting a nullable int makes a missing row come back as null, which is then
                // rejected like a domain the user cannot access.
                var existingDomainId = await _db.GitDeployConfigs.AsNoTracking()
                    .Where(c => c.Id == cfg.Id).Select(c => (int?)c.DomainId).FirstOrDefaultAsync();
                if (existingDomainId == null || !await _db.Domains.AnyAsync(d => d.Id == existingDomainId))
                    throw new UnauthorizedAccessException("You do not have access to this deploy configuration.");
            }
            _db.GitDeployConfigs.Update(cfg);
        }

        await _db.SaveChangesAsync();
        return cfg;
    }

    // ── Deploy ────────────────────────────────────────────────────────────────

    public async Task DeployAsync(int configId)
    {
        await using var _db = _dbf.CreateDbContext();
        var cfg = await _db.GitDeployConfigs
            .Include(c => c.Domain)
            .FirstOrDefaultAsync(c => c.Id == configId)
            ?? throw new InvalidOperationException($"Git deploy config {configId} not found.");

        if (_currentUser.Role is "Client" or "Reseller")
        {
            var ownsDomain = await _db.Domains.AnyAsync(d => d.Id == cfg.DomainId);
            if (!ownsDomain)
                throw new UnauthorizedAccessException("You do not have access to this deploy configuration.");
        }

        var domain = cfg.Domain ?? await _db.Domains.FindAsync(cfg.DomainId)
            ?? throw new InvalidOperationException($"Domain {cfg.DomainId} not found.");

        if (!_validation.IsValidGitUrl(cfg.RepoUrl))
            throw new ArgumentException("Invalid or disallowed Git repository URL.");

        // An empty DeployPath deploys straight into the document root; otherwise the relative path
        // goes through the traversal guard against that root.
        var safeDeployPath = string.IsNullOrEmpty(cfg.DeployPath)
            ? domain.DocumentRoot
            : _pathGuard.SafeResolvePath(domain.DocumentRoot, cfg.DeployPath);

        // Create deploy log entry
        var log = new DeployLog
        {
            GitDeployConfigId = cfg.Id,
            Branch            = cfg.Branch,
            TriggeredBy       = _currentUser.UserId ?? "system",
            Status            = "Running",
            StartedAt         = DateTime.UtcNow
        };
        // Saved before any Git work so a Running row exists while the deploy is in progress and
        // the same tracked entity can be updated in the finally block.
        _db.DeployLogs.Add(log);
        await _db.SaveChangesAsync();

        var output   = new System.Text.StringBuilder();
        // The exception is held rather than rethrown at once so the finally block can persist the
        // Failed log first; it is rethrown wrapped after the save.
        Exception? failure = null;
        try
        {
            var pat     = !string.IsNullOrEmpty(cfg.GitPatEncrypted) ? _encryption.Decrypt(cfg.GitPatEncrypted) : null;
            var sshKey  = !string.IsNullOrEmpty(cfg.SshKeyEncrypted) ? _encryption.Decrypt(cfg.SshKeyEncrypted) : null;
            var fetchOptions = BuildFetchOptions(cfg.GitUsername, pat, sshKey);
            var cloneOptions = BuildCloneOptions(cfg.Branch, cfg.GitUsername, pat, sshKey);
            var mergeOptions = new MergeOptions { FastForwardStrategy = FastForwardStrategy.FastForwardOnly };

            // Ensures the target exists. If it already holds a repository the code pulls; an empty
            // folder is a valid clone target, while a non-empty non-repository folder makes Clone
            // fail and ends in the catch block.
            Directory.CreateDirectory(safeDeployPath);

            if (Repository.IsValid(safeDeployPath))
            {
                output.AppendLine($"[Git] Pulling {cfg.Branch} in {safeDeployPath}...");
                using var repo = new Repository(safeDeployPath);

                Remote remote = repo.Network.Remotes["origin"];
                repo.Network.Fetch(remote.Name, remote.FetchRefSpecs.Select(r => r.Specification), fetchOptions);

                // The branch may exist only as the remote-tracking origin/<branch> after the
                // fetch; a local branch is then created at that tip.
                var trackingBranch = repo.Branches[cfg.Branch] ?? repo.Branches["origin/" + cfg.Branch];
                if (trackingBranch == null)
                    throw new InvalidOperationException($"Branch '{cfg.Branch}' not found.");

                var localBranch = repo.Branches[cfg.Branch];
                var remoteBranch = repo.Branches["origin/" + cfg.Branch];
                if (localBranch == null)
                    localBranch = repo.CreateBranch(cfg.Branch, trackingBranch.Tip);
                // Pull merges the upstream of the current head, so the local branch needs a
                // tracked branch and must be checked out first.
                if (!localBranch.IsTracking && remoteBranch != null)
                    localBranch = repo.Branches.Update(localBranch, b => b.TrackedBranch = remoteBranch.CanonicalName);
                if (!localBranch.IsCurrentRepositoryHead)
                    Commands.Checkout(repo, localBranch);

                Signature sig = new("SelneVex", "velap@localhost", DateTimeOffset.UtcNow);
                // The merge options allow only fast-forwards, so local commits on the deploy
                // folder are never merged with the remote.
                var pullResult = Commands.Pull(repo, sig, new PullOptions
                {
                    FetchOptions  = fetchOptions,
                    MergeOptions  = mergeOptions
                });

                log.CommitHash = repo.Head.Tip?.Sha ?? "unknown";
                output.AppendLine($"[Git] Merge status: {pullResult.Status}");
            }
            else
            {
                output.AppendLine($"[Git] Cloning {cfg.RepoUrl} branch={cfg.Branch} into {safeDeployPath}...");
                var path = Repository.Clone(cfg.RepoUrl, safeDeployPath, cloneOptions);
                output.AppendLine($"[Git] Cloned to: {path}");
                using var repo = new Repository(safeDeployPath);
                // The commit is read from the freshly cloned HEAD, which is the requested branch
                // set in the clone options.
                log.CommitHash = repo.Head.Tip?.Sha ?? "unknown";
            }

            output.AppendLine($"[Git] Commit: {log.CommitHash}");

            // ── Post-deploy commands ───────────────────────────────────────
            await RunPostDeployAsync(domain, safeDeployPath, output);

            log.Status      = "Success";
            log.CompletedAt = DateTime.UtcNow;
            log.Log         = output.ToString();
            // The hash is cut to eight characters for the event message; a 40-character SHA gives
            // its first 8, while "unknown" (7 characters) is kept whole through Math.Min.
            await _eventLog.LogAsync(EventSource.Git, EventType.Info,
                $"Git deploy succeeded for {domain.Name} (commit {log.CommitHash[..Math.Min(8, log.CommitHash.Length)]})",
                _currentUser.UserId);
        }
        catch (Exception ex)
        {
            log.Status      = "Failed";
            log.CompletedAt = DateTime.UtcNow;
            output.AppendLine($"[ERROR] {ex.Message}");
            log.Log         = output.ToString();
            failure         = ex;
            await _eventLog.LogAsync(EventSource.Git, EventType.Error,
                $"Git deploy failed for {domain.Name}: {ex.Message}", _currentUser.UserId);
        }
        finally
        {
            // Runs on both paths, so the log always ends as Success or Failed with CompletedAt and
            // the collected output.
            _db.DeployLogs.Update(log);
            await _db.SaveChangesAsync();
        }

        if (failure != null)
            throw new InvalidOperationException($"Git deploy failed: {failure.Message}", failure);
    }

    // ── Test connection ───────────────────────────────────────────────────────

    /// <summary>
    /// Tests a git connection without cloning: lists remote refs and reports whether the branch
    /// exists. Lets the admin verify the URL/PAT/SSH key before saving a config.
    /// Credentials are passed in plaintext.
    /// </summary>
    public async Task<GitTestConnectionResult> TestConnectionAsync(
        string repoUrl, string branch, string? username, string? pat, string? sshKey)
    {
        if (!_validation.IsValidGitUrl(repoUrl))
            return new GitTestConnectionResult(false, "Invalid or disallowed Git repository URL.");

        // The Git calls are synchronous, so they run on a pool thread. Every failure becomes a
        // false result rather than an exception; success means the remote answered, even when the
        // branch is missing.
        return await Task.Run(() =>
        {
            try
            {
                var fetchOptions = BuildFetchOptions(username, pat, sshKey);
                var refs = Repository.ListRemoteReferences(repoUrl, fetchOptions.CredentialsProvider).ToList();

                if (refs.Count == 0)
                    return new GitTestConnectionResult(true, "Connected, but the repository has no refs (empty repo?).");

                // Compared case-insensitively against the full ref name, so branch "Main" matches
                // refs/heads/main.
                var branchFound = refs.Any(r =>
                    r.CanonicalName.Equals($"refs/heads/{branch}", StringComparison.OrdinalIgnoreCase));

                return branchFound
                    ? new GitTestConnectionResult(true, $"Connection OK — branch '{branch}' found ({refs.Count} refs total).")
                    : new GitTestConnectionResult(true, $"Connected, but branch '{branch}' was not found ({refs.Count} refs total). Check the branch name.");
            }
            catch (LibGit2SharpException ex)
            {
                return new GitTestConnectionResult(false, $"Connection failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                return new GitTestConnectionResult(false, $"Connection failed: {ex.Message}");
            }
        });
    }

    /// <summary>Test a saved config's connection. Config id is used to load+decrypt credentials.</summary>
    public async Task<GitTestConnectionResult> TestConnectionAsync(int configId)
    {
        await using var _db = _dbf.CreateDbContext();
        var cfg = await _db.GitDeployConfigs.FirstOrDefaultAsync(c => c.Id == configId)
            ?? throw new InvalidOperationException($"Git deploy config {configId} not found.");

        if (_currentUser.Role is "Client" or "Reseller")
        {
            var ownsDomain = await _db.Domains.AnyAsync(d => d.Id == cfg.DomainId);
            if (!ownsDomain)
                throw new UnauthorizedAccessException("You do not have access to this deploy configuration.");
        }

        var pat = !string.IsNullOrEmpty(cfg.GitPatEncrypted) ? _encryption.Decrypt(cfg.GitPatEncrypted) : null;
        var sshKey = !string.IsNullOrEmpty(cfg.SshKeyEncrypted) ? _encryption.Decrypt(cfg.SshKeyEncrypted) : null;
        return await TestConnectionAsync(cfg.RepoUrl, cfg.Branch, cfg.GitUsername, pat, sshKey);
    }

    // ── Post-deploy steps ─────────────────────────────────────────────────────

    private async Task RunPostDeployAsync(Domain domain, string deployPath, System.Text.StringBuilder output)
    {
        // IisSiteName overrides the domain name when set; the result is used both for the pool
        // name and for the site lookup.
        var siteName = domain.IisSiteName ?? domain.Name;

        switch (domain.AppType)
        {
            case AppType.AspNetCore:
                output.AppendLine("[PostDeploy] Running dotnet publish...");
                // Falls back to "dotnet" resolved from PATH when the configuration key is absent.
                // Publishing writes its output into the same folder as the source.
                var dotnetExe = _config["Hosting:AspNetCore:DotnetExePath"] ?? "dotnet";
                await RunProcessAsync(dotnetExe,
                    ["publish", deployPath, "--configuration", "Release", "--output", deployPath],
                    deployPath, output);
                RecyclePool(siteName, output);
                break;

            case AppType.NodeJs:
                output.AppendLine("[PostDeploy] Running npm install...");
                await RunProcessAsync("npm", ["install", "--production"], deployPath, output);
                RecyclePool(siteName, output);
                break;

            case AppType.AspNet:
                // IIS .NET Framework: just recycle the app pool after files are copied
                RecyclePool(siteName, output);
                break;

            case AppType.PHP:
            default:
                // PHP: no build step
                output.AppendLine("[PostDeploy] PHP — no build step needed.");
                break;
        }
    }

    /// <summary>
    /// Runs a process with no shell and appends its stdout and stderr to the log; a non-zero exit
    /// code throws. ArgumentList passes each argument separately, so paths with spaces need no
    /// quoting.
    /// </summary>
    private static async Task RunProcessAsync(string exe, string[] args, string workDir,
        System.Text.StringBuilder output)
    {
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory       = workDir,
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start process: {exe}");

        // Both streams are drained concurrently before waiting for exit; waiting first could block
        // forever once a full pipe buffer stalls the child.
        var stdOutTask = proc.StandardOutput.ReadToEndAsync();
        var stdErrTask = proc.StandardError.ReadToEndAsync();
        await Task.WhenAll(stdOutTask, stdErrTask);
        await proc.WaitForExitAsync();

        var stdOut = stdOutTask.Result;
        var stdErr = stdErrTask.Result;
        if (!string.IsNullOrWhiteSpace(stdOut)) output.AppendLine(stdOut);
        if (!string.IsNullOrWhiteSpace(stdErr)) output.AppendLine($"[STDERR] {stdErr}");

        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"Process '{exe}' exited with code {proc.ExitCode}");
    }

    /// <summary>
    /// Dots in the site name become underscores in the pool name, so site "a.b.c" looks for pool
    /// "SelneVex_a_b_c". Any exception is caught and logged so a recycle problem never fails the
    /// deploy.
    /// </summary>
    private static void RecyclePool(string siteName, System.Text.StringBuilder output)
    {
        try
        {
            using var mgr = new ServerManager();
            var poolName = $"SelneVex_{siteName.Replace('.', '_')}";
            var pool     = mgr.ApplicationPools[poolName];
            if (pool == null)
            {
                // Fall back to the pool of the site's root application
                var site = mgr.Sites[siteName];
                var appPool = site?.Applications["/"]?.ApplicationPoolName;
                if (!string.IsNullOrEmpty(appPool))
                    pool = mgr.ApplicationPools[appPool];
            }
            if (pool != null)
            {
                pool.Recycle();
                output.AppendLine($"[PostDeploy] App pool '{pool.Name}' recycled.");
            }
            else
                output.AppendLine($"[PostDeploy] App pool for site '{siteName}' not found — skipping recycle.");
        }
        catch (Exception ex)
        {
            output.AppendLine($"[PostDeploy] Pool recycle failed: {ex.Message}");
        }
    }

    // ── Git credential helpers ────────────────────────────────────────────────

    private static FetchOptions BuildFetchOptions(string? username, string? pat, string? sshKey)
    {
        var opts = new FetchOptions();
        if (!string.IsNullOrEmpty(pat))
        {
            opts.CredentialsProvider = (_, _, _) => new UsernamePasswordCredentials
            {
                Username = username ?? "x-access-token",
                Password = pat
            };
        }
        return opts;
    }

    /// <summary>
    /// Applies the same PAT credential rule as BuildFetchOptions to the clone's own fetch options
    /// and sets the branch to check out after cloning.
    /// </summary>
    private static CloneOptions BuildCloneOptions(string branch, string? username, string? pat, string? sshKey)
    {
        var opts = new CloneOptions { BranchName = branch };
        if (!string.IsNullOrEmpty(pat))
        {
            opts.FetchOptions.CredentialsProvider = (_, _, _) => new UsernamePasswordCredentials
            {
                Username = username ?? "x-access-token",
                Password = pat
            };
        }
        return opts;
    }
}
