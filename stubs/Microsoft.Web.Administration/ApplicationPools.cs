// Stand-in for Microsoft.Web.Administration (IIS configuration API), which this machine lacks: only the members SelneVex calls; state kept in a JSON file.
using System.Collections.ObjectModel;

namespace Microsoft.Web.Administration;

/// <summary>The application pools, looked up by name (case-insensitive); a missing name gives null.</summary>
public sealed class ApplicationPoolCollection : Collection<ApplicationPool>
{
    public ApplicationPool? this[string name] =>
        this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public ApplicationPool Add(string name)
    {
        var pool = new ApplicationPool { Name = name };
        Add(pool);
        return pool;
    }
}

public sealed class ApplicationPool
{
    public string Name { get; set; } = "";

    public ObjectState State { get; set; } = ObjectState.Started;

    public string ManagedRuntimeVersion { get; set; } = "v4.0";

    public ManagedPipelineMode ManagedPipelineMode { get; set; } = ManagedPipelineMode.Integrated;

    public bool Enable32BitAppOnWin64 { get; set; }

    public bool AutoStart { get; set; } = true;

    public StartMode StartMode { get; set; } = StartMode.OnDemand;

    public long QueueLength { get; set; } = 1000;

    public ApplicationPoolProcessModel ProcessModel { get; init; } = new();

    public ApplicationPoolRecycling Recycling { get; init; } = new();

    public ApplicationPoolFailure Failure { get; init; } = new();

    public void Start() => State = ObjectState.Started;

    public void Stop() => State = ObjectState.Stopped;

    /// <summary>No worker processes run here, so a recycle leaves the pool started.</summary>
    public void Recycle() => State = ObjectState.Started;
}

public sealed class ApplicationPoolProcessModel
{
    public ProcessModelIdentityType IdentityType { get; set; } = ProcessModelIdentityType.ApplicationPoolIdentity;

    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(20);

    public long MaxProcesses { get; set; } = 1;
}

public sealed class ApplicationPoolRecycling
{
    public ApplicationPoolPeriodicRestart PeriodicRestart { get; init; } = new();
}

public sealed class ApplicationPoolPeriodicRestart
{
    public TimeSpan Time { get; set; } = TimeSpan.FromMinutes(1740);

    /// <summary>Private memory limit in KB; 0 means no limit.</summary>
    public long PrivateMemory { get; set; }
}

public sealed class ApplicationPoolFailure
{
    public bool RapidFailProtection { get; set; } = true;
}
