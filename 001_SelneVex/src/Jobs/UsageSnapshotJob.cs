/*
 * Records usage snapshots under the system context, so no tenant filter hides rows.
 */
using SelneVex.Services;

namespace SelneVex.Jobs;

public class UsageSnapshotJob
{
    private readonly IUsageService _usage;
    private readonly ICurrentUserService _currentUser;

    public UsageSnapshotJob(IUsageService usage, ICurrentUserService currentUser)
    {
        _usage = usage;
        _currentUser = currentUser;
    }

    public async Task ExecuteAsync()
    {
        // Must come first: AppDbContext's query filters read this scope.
        _currentUser.SetSystemContext();
        await _usage.TakeSnapshotAsync();
    }
}
