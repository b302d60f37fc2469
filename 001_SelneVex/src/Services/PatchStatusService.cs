using Microsoft.Extensions.Logging;

namespace SelneVex.Services;

/// <summary>
/// Asks the Windows Update Agent (COM "Microsoft.Update.Session") for software updates not yet
/// installed. Where the agent is unavailable the list is empty and a warning is logged.
/// </summary>
public class PatchStatusService : IPatchStatusService
{
    private readonly ILogger<PatchStatusService> _log;

    public PatchStatusService(ILogger<PatchStatusService> log)
    {
        _log = log;
    }

    public async Task<List<string>> GetPendingPatchesAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            _log.LogWarning("Windows Update status is unavailable on this platform; no pending patches reported.");
            return new List<string>();
        }

        try
        {
            // The search talks to the update service and can take a while, so it runs off the caller's thread.
            return await Task.Run(() =>
            {
                var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
                    ?? throw new InvalidOperationException("Windows Update Agent is not registered.");
                dynamic session = Activator.CreateInstance(sessionType)!;
                dynamic searcher = session.CreateUpdateSearcher();
                dynamic result = searcher.Search("IsInstalled=0 and Type='Software'");
                dynamic updates = result.Updates;

                var titles = new List<string>();
                int count = updates.Count;
                for (int i = 0; i < count; i++)
                    titles.Add((string)updates.Item(i).Title);
                return titles;
            });
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read pending patches from Windows Update.");
            return new List<string>();
        }
    }
}
